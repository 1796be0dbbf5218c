using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.UIElements;

namespace SymeVex.UIToolkit
{
    public static class PopupClamp
    {
        // The clamp callback currently registered on each popup, so it can be replaced.
        private static readonly ConditionalWeakTable<VisualElement, EventCallback<GeometryChangedEvent>> s_Handlers =
            new ConditionalWeakTable<VisualElement, EventCallback<GeometryChangedEvent>>();
        /// <summary>
        /// Positions a popup against its parent but keeps it inside both the parent's
        /// bounds and the panel's visible area, with the given margin.
        /// </summary>
        public static void KeepInside(VisualElement box, Vector2 desired, float margin = 6f)
        {
            if (box == null) return;

            // The popup's size isn't known until after layout; clamp whenever its
            // geometry changes.
            EventCallback<GeometryChangedEvent> handler = _ =>
            {
                VisualElement parent = box.parent;
                if (parent == null) return;

                // Bounds in the parent's local coordinate space.
                float prefWidth = parent.resolvedStyle.width;
                float prefHeight = parent.resolvedStyle.height;
                float boxWidth = box.resolvedStyle.width;
                float boxHeight = box.resolvedStyle.height;

                float minLeft = margin;
                // Max keeps the range non-empty when the box is wider than the parent: it pins to
                // the margin.
                float maxLeft = Mathf.Max(margin, prefWidth - boxWidth - margin);
                float minTop = margin;
                float maxTop = Mathf.Max(margin, prefHeight - boxHeight - margin);

                VisualElement panelRoot = box.panel?.visualTree;
                if (panelRoot != null)
                {
                    // Project the panel's world bounds into the parent's local space using
                    // the ratio between the parent's world and local sizes.
                    Rect panelWorld = panelRoot.worldBound;
                    Rect localWorld = parent.worldBound;
                    // World-to-local scale of the parent, e.g. a 200 px wide parent drawn 400 px
                    // wide in world space gives ratio 2. Zero or negative sizes fall back to 1.
                    float ratioX = prefWidth > 0f ? (localWorld.width / prefWidth) : 1f;
                    float ratioY = prefHeight > 0f ? (localWorld.height / prefHeight) : 1f;
                    if (ratioX <= 0f) ratioX = 1f;
                    if (ratioY <= 0f) ratioY = 1f;

                    // Panel edges in parent-local units, already inset by the margin and, for
                    // right and bottom, by the box size, so they bound the box's left and top.
                    float panelLeft = ((panelWorld.xMin - localWorld.xMin) / ratioX) + margin;
                    float panelRight = (panelWorld.xMax - localWorld.xMin) / ratioX - boxWidth - margin;
                    float panelTop = ((panelWorld.yMin - localWorld.yMin) / ratioY) + margin;
                    float panelBottom = (panelWorld.yMax - localWorld.yMin) / ratioY - boxHeight - margin;

                    // Intersect the parent bounds with the panel bounds; if the
                    // intersection is empty on an axis, use the panel bounds alone.
                    float clampMinLeft = Mathf.Max(minLeft, panelLeft);
                    float clampMaxLeft = Mathf.Min(maxLeft, panelRight);
                    float clampMinTop = Mathf.Max(minTop, panelTop);
                    float clampMaxTop = Mathf.Min(maxTop, panelBottom);
                    // If parent and panel ranges don't overlap on an axis, the panel range alone
                    // is used so the popup stays visible.
                    minLeft = clampMinLeft <= clampMaxLeft ? clampMinLeft : panelLeft;
                    maxLeft = clampMinLeft <= clampMaxLeft ? clampMaxLeft : panelRight;
                    minTop = clampMinTop <= clampMaxTop ? clampMinTop : panelTop;
                    maxTop = clampMinTop <= clampMaxTop ? clampMaxTop : panelBottom;
                }

                // Max guards against an inverted range, since Mathf.Clamp needs min no greater
                // than max.
                box.style.left = Mathf.Clamp(desired.x, minLeft, Mathf.Max(minLeft, maxLeft));
                box.style.top = Mathf.Clamp(desired.y, minTop, Mathf.Max(minTop, maxTop));
            };
            if (s_Handlers.TryGetValue(box, out EventCallback<GeometryChangedEvent> previous))
            {
                box.UnregisterCallback(previous);
                s_Handlers.Remove(box);
            }
            box.RegisterCallback(handler);
            s_Handlers.Add(box, handler);
        }
    }
}
