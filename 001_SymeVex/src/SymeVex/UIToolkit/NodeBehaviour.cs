using UnityEngine;
using UnityEngine.UIElements;

namespace SymeVex.UIToolkit
{
    /// <summary>
    /// Base of every node component. It joins NodeRegistry in Awake, so the caller of AddComponent
    /// reads GeneratedNode at once, and leaves it when disabled (a destroyed component is disabled
    /// first), since Module hides any base OnDestroy.
    /// </summary>
    public abstract class NodeBehaviour : MonoBehaviour, ISelectable
    {
        /// <summary>The view NodeRegistry built for this behaviour; null while unregistered.</summary>
        public Node GeneratedNode { get; set; }

        /// <summary>Title shown on the node; the library name, else the type name.</summary>
        public virtual string NodeTitle => NodeLibrary.GetNodeInfoByType(GetType())?.Name ?? GetType().Name;

        /// <summary>False keeps the node where it is when the graph is tidied or arranged.</summary>
        public virtual bool ParticipatesInAutoLayout => true;

        public bool IsSelected { get; set; }

        /// <summary>True while the node view is attached to a panel, displayed and visible.</summary>
        public bool IsNodeShownInEditor => GeneratedNode != null && IsElementShown(GeneratedNode);

        protected virtual void Awake()
        {
            NodeRegistry.instance?.Register(this);
        }

        protected virtual void OnDisable()
        {
            NodeRegistry.instance?.Unregister(this);
        }

        /// <summary>Null lets NodeRegistry build a GenericNode from the port fields.</summary>
        public virtual Node CreateNode() => null;

        /// <summary>Adds the node's own controls; Module.Init calls it last.</summary>
        public virtual void InitCustomUI() { }

        /// <summary>Called on both ends after a new edge is made.</summary>
        public virtual void OnPortConnected(Port self, Port other, EdgeConnection edge) { }

        public virtual void OnSelected()
        {
            IsSelected = true;
            GeneratedNode?.AddToClassList("selected");
        }

        public virtual void OnDeselected()
        {
            IsSelected = false;
            GeneratedNode?.RemoveFromClassList("selected");
        }

        /// <summary>
        /// True when the element is in a panel and neither it nor an ancestor is hidden, so callers
        /// can skip per-frame drawing of views nobody sees.
        /// </summary>
        public static bool IsElementShown(VisualElement element)
        {
            if (element == null || element.panel == null) return false;
            for (var e = element; e != null; e = e.parent)
            {
                if (e.resolvedStyle.display == DisplayStyle.None || e.resolvedStyle.visibility == Visibility.Hidden) return false;
            }
            return true;
        }
    }
}
