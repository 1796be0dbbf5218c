using System;

namespace SymeVex.NativeDragDrop
{
    /// <summary>
    /// No-op <see cref="IExternalDragDropSource"/> used when no source is
    /// supplied. Initialize returns false, PollEvent always returns 0, and
    /// paths are always empty.
    /// </summary>
    public sealed class NullDragDropSource : IExternalDragDropSource
    {
        /// <summary>
        /// Every call is a harmless default, so the service works unchanged with no plugin present.
        /// </summary>
        public bool Initialize() => false;
        public void Shutdown() { }
        public int AttachMainWindow() => 0;
        public int AttachWindow(IntPtr osWindowHandle) => 0;
        public void DetachWindow(int windowId) { }
        public int PollEvent(out SynapseDragDropPlugin.DDEvent ev)
        {
            ev = default;
            return 0;
        }
        public string[] ReadCurrentPaths(ref byte[] buffer) => Array.Empty<string>();
        public void SetDropOperation(int windowId, int op) { }
        /// <summary>
        /// 1 matches the service's own fallback scale when unavailable.
        /// </summary>
        public float GetContentScale(int windowId) => 1f;
    }
}
