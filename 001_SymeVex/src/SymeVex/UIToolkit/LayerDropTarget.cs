using System.Runtime.CompilerServices;
using UnityEngine.UIElements;

namespace SymeVex.UIToolkit
{
    /// <summary>
    /// Marks elements (layer previews, hierarchy rows, player nodes) that accept media dropped from
    /// the browser or the OS for one target id. A marked element also carries the OS drop class so
    /// the native drag scan finds it; ExternalDragDropHandler then routes it here by the layer class.
    /// </summary>
    public static class LayerDropTarget
    {
        public const string TargetClass = "layer-drop-target";
        public const string HoverClass = "layer-drop-target-hover";
        public const string ImportingClass = "layer-drop-target-importing";

        private static readonly ConditionalWeakTable<VisualElement, string> targets = new ConditionalWeakTable<VisualElement, string>();

        public static void Mark(VisualElement element, string targetId)
        {
            if (element == null) return;
            targets.Remove(element);
            targets.Add(element, targetId);
            element.AddToClassList(TargetClass);
            element.AddToClassList(ExternalDragDropHandler.DropTargetClass);
        }

        /// <summary>Finds the nearest marked element at or above <paramref name="picked"/>.</summary>
        public static bool TryResolve(VisualElement picked, out string targetId, out VisualElement target)
        {
            for (var e = picked; e != null; e = e.parent)
            {
                if (targets.TryGetValue(e, out targetId) && !string.IsNullOrEmpty(targetId))
                {
                    target = e;
                    return true;
                }
            }
            targetId = null;
            target = null;
            return false;
        }

        public static void SetHover(VisualElement target, bool hover) => target?.EnableInClassList(HoverClass, hover);

        public static void SetImporting(VisualElement target, bool importing) => target?.EnableInClassList(ImportingClass, importing);
    }
}
