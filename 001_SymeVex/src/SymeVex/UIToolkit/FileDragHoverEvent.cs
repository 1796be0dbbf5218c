using UnityEngine;
using UnityEngine.UIElements;

namespace SymeVex.UIToolkit
{
    /// <summary>
    /// Custom event dispatched when files are dragged over a panel (not yet dropped)
    /// </summary>
    public class FileDragHoverEvent : EventBase<FileDragHoverEvent>
    {
        /// <summary>
        /// Whether files are currently being dragged over the panel
        /// </summary>
        public bool Hovering { get; private set; }

        /// <summary>
        /// Create a pooled instance of this event
        /// </summary>
        public static FileDragHoverEvent GetPooled(bool hovering)
        {
            // Pooled instance: Hovering is set on every call because Init puts it back to false on
            // reuse.
            FileDragHoverEvent evt = GetPooled();
            evt.Hovering = hovering;
            return evt;
        }

        /// <summary>
        /// Reset on reuse so a recycled event never reports a hover state from an earlier drag.
        /// </summary>
        protected override void Init()
        {
            base.Init();
            Hovering = false;
        }
    }
}
