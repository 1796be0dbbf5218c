/*
 * Immutable record of one published drag event. Within one session, Enter, Over and Leave carry
 * the same path list instance, and Drop carries a freshly reread list.
 */
using System.Collections.Generic;
using UnityEngine;

namespace SymeVex.NativeDragDrop
{
    /// <summary>
    /// One external drag event published by <see cref="ExternalDragDropService"/>.
    /// </summary>
    public readonly struct ExternalDragEvent
    {
        public ExternalDragEventType Type { get; }

        public int WindowId { get; }

        public Vector2 Position { get; }

        public IReadOnlyList<string> Paths { get; }

        public ExternalDragEvent(ExternalDragEventType type, int windowId, Vector2 position, IReadOnlyList<string> paths)
        {
            Type = type;
            WindowId = windowId;
            Position = position;
            Paths = paths;
        }
    }
}
