/*
 * Declares what a file-drag source must provide: window attach and detach by integer id, event
 * polling, path reading and the cursor operation. The two enums mirror integers exchanged with the
 * native side, so their values must not change.
 */
using System;

namespace SymeVex.NativeDragDrop
{
    /// <summary>
    /// OS からのファイルドラッグを届ける元（ネイティブプラグイン / なし）。ExternalDragDropService が毎フレーム読む。
    /// </summary>
    public interface IExternalDragDropSource
    {
        bool Initialize();
        void Shutdown();
        int AttachMainWindow();
        int AttachWindow(IntPtr osWindowHandle);
        void DetachWindow(int windowId);
        /// <summary>キューの先頭を取り出す。空なら 0。</summary>
        int PollEvent(out SynapseDragDropPlugin.DDEvent ev);
        /// <summary>
        /// The buffer is passed by ref, so an implementation may replace it with a larger array
        /// that the caller then keeps for the next call.
        /// </summary>
        string[] ReadCurrentPaths(ref byte[] buffer);
        void SetDropOperation(int windowId, int op);
        float GetContentScale(int windowId);
    }

    /// <summary>ドラッグの段階（ネイティブの 1..4 の順）。</summary>
    public enum ExternalDragEventType
    {
        Enter = 1,
        Over = 2,
        Leave = 3,
        Drop = 4,
    }

    /// <summary>カーソルに示す操作（int のままネイティブ DD_SetDropOperation へ渡す。1 = copy, 0 = none）。</summary>
    public enum DropOperation
    {
        None = 0,
        Copy = 1,
    }
}
