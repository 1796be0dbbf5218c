using UnityEngine;
using UnityEngine.UIElements;

namespace SymeVex.UIToolkit
{
    /// <summary>
    /// Custom event dispatched when files are dropped onto a panel
    /// </summary>
    public class FilesDroppedEvent : EventBase<FilesDroppedEvent>
    {
        /// <summary>
        /// Paths of dropped files
        /// </summary>
        public string[] Paths { get; private set; }

        /// <summary>
        /// Create a pooled instance of this event
        /// </summary>
        public static FilesDroppedEvent GetPooled(string[] paths)
        {
            // The instance comes from the event pool, so Paths must be set on every call; Init
            // clears it when the event returns to the pool.
            FilesDroppedEvent evt = GetPooled();
            evt.Paths = paths;
            return evt;
        }

        /// <summary>
        /// Runs when a pooled event is reused, so no stale path array carries over to the next
        /// drop.
        /// </summary>
        protected override void Init()
        {
            base.Init();
            Paths = null;
        }
    }
}
