/*
 * Presents a screen's RenderTexture in a native output window placed on a chosen display, through
 * DisplayOutputPlugin. Open creates the window handle, Move and Reapply send it to a display id,
 * and Close destroys it. Present pushes the texture to the plugin and runs a CommandBuffer whose
 * single command triggers the plugin's render event. A non-zero handle is the single test of being
 * open.
 */
using System;
using SymeVex.UIToolkit.NativeWindow;
using UnityEngine;
using UnityEngine.Rendering;

namespace SymeVex.Output
{
    /// <summary>
    /// スクリーンの転送をウィンドウモードで行う転送器。
    /// </summary>
    public sealed class DisplayScreenTransport : IScreenTransport, IDisposable
    {
        private readonly string label;
        private CommandBuffer cmd;

        public ScreenDestination Destination { get; private set; } = ScreenDestination.None;

        private IntPtr handle = IntPtr.Zero;
        public bool IsOpen => handle != IntPtr.Zero;

        public DisplayScreenTransport(string label)
        {
            this.label = label;
        }

        /// <summary>開く（開いていたら付け替える）。転送できなかったらfalse。</summary>
        public bool Open(ScreenDestination destination)
        {
            if (!destination.IsDisplay) return false;
            if (IsOpen) return Move(destination);

            // A zero handle means the plugin could not create the window; the transport stays
            // closed.
            var h = DisplayOutputPlugin.DO_OpenOnDisplay(destination.displayId);
            if (h == IntPtr.Zero) return false;
            handle = h;
            Destination = destination;
            // CommandBufferはClearで再利用するので、作るのは最初に開いた時だけ。
            cmd ??= new CommandBuffer { name = $"DisplayOutput-{label}" };
            return true;
        }

        /// <summary>画面が差し替わったらそのディスプレイへ付け替える。</summary>
        public bool Move(ScreenDestination destination)
        {
            if (!destination.IsDisplay) return false;
            // When closed, Move opens instead, so callers can use either method to show on a
            // display.
            if (!IsOpen) return Open(destination);

            // The plugin call's result is not checked, so Move reports true for any Display
            // destination once open.
            DisplayOutputPlugin.DO_MoveToDisplay(handle, destination.displayId);
            Destination = destination;
            return true;
        }

        public void Close()
        {
            if (!IsOpen) return;
            DisplayOutputPlugin.DO_Close(handle);
            handle = IntPtr.Zero;
            Destination = ScreenDestination.None;
        }

        /// <summary>
        /// 転送器のCommandBufferに積んだ転送命令を、Cameraを介さず実行する。
        /// 転送可能状態ではフレーム先頭にCommandBuffer.Clear相当を入れたうえで、
        /// IssuePluginEventAndDataに渡したコールバックを呼ぶCommandだけを積む。
        /// </summary>
        public void Present(RenderTexture source)
        {
            if (!IsOpen || source == null) return;

            var nativeTexture = source.GetNativeTexturePtr();
            if (nativeTexture == IntPtr.Zero) return;

            DisplayOutputPlugin.DO_SetPresentSource(handle, nativeTexture);
            cmd.Clear();
            // Event id 1 with the window handle as data, run immediately through
            // Graphics.ExecuteCommandBuffer without a camera.
            cmd.IssuePluginEventAndData(DisplayOutputPlugin.DO_GetRenderEventFunc(), 1, handle);
            Graphics.ExecuteCommandBuffer(cmd);
        }

        /// <summary>
        /// Sends the current display id again, for example after display layout changes; does
        /// nothing while closed.
        /// </summary>
        public void Reapply()
        {
            // 現在の転送先そのものを渡し直して再適用する。
            if (IsOpen) DisplayOutputPlugin.DO_MoveToDisplay(handle, Destination.displayId);
        }

        /// <summary>
        /// エスケープキーでの解除要求が溜まっていないか。
        /// </summary>
        public bool ConsumeExitShortcut() => IsOpen && DisplayOutputPlugin.DO_ConsumeEscape(handle) == 1;

        /// <summary>
        /// Close runs before the buffer is released; a second call finds both already cleared.
        /// </summary>
        public void Dispose()
        {
            Close();
            cmd?.Release();
            cmd = null;
        }
    }
}
