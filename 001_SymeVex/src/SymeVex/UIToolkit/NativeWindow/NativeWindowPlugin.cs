using System;
using System.Runtime.InteropServices;

namespace SymeVex.UIToolkit.NativeWindow
{
    /// <summary>
    /// P/Invoke wrapper of the native window plug-in (SynapseNativeWindow) that hosts a detached
    /// panel in its own OS window. Window handles are the plug-in's own, IntPtr.Zero on failure.
    /// </summary>
    public static class NativeWindowPlugin
    {
        private const string Lib = "SynapseNativeWindow";

        /// <summary>
        /// One queued input event; layout must match the native struct. type: 0 move, 1 down, 2 up,
        /// 3 key down, 5 char, 6 wheel; button carries the mouse button, virtual key, code point or
        /// wheel delta; modifiers: 1 shift, 2 control, 4 command, 8 alt.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct InputEvent
        {
            public int type;
            public int x;
            public int y;
            public int button;
            public int modifiers;
        }

        [DllImport(Lib)] public static extern IntPtr NW_CreateWindow([MarshalAs(UnmanagedType.LPUTF8Str)] string title, int width, int height);
        [DllImport(Lib)] public static extern void NW_DestroyWindow(IntPtr win);
        [DllImport(Lib)] public static extern int NW_IsCloseRequested(IntPtr win);
        [DllImport(Lib)] public static extern int NW_IsAlwaysOnTop(IntPtr win);
        [DllImport(Lib)] public static extern void NW_SetAlwaysOnTop(IntPtr win, int onTop);
        [DllImport(Lib)] public static extern void NW_GetWindowRect(IntPtr win, out int x, out int y, out int w, out int h);
        [DllImport(Lib)] public static extern void NW_SetWindowRect(IntPtr win, int x, int y, int w, int h);
        [DllImport(Lib)] public static extern void NW_GetClientSize(IntPtr win, out int w, out int h);
        /// <summary>Returns 1 and fills ev while events are queued, then 0.</summary>
        [DllImport(Lib)] public static extern int NW_PollEvent(IntPtr win, out InputEvent ev);
        /// <summary>Takes a zero-terminated UTF-8 title.</summary>
        [DllImport(Lib)] public static extern void NW_SetWindowTitle(IntPtr win, byte[] utf8Title);
        /// <summary>The OS handle behind a plug-in window (for drop registration).</summary>
        [DllImport(Lib)] public static extern IntPtr NW_GetNativeOSHandle(IntPtr win);
        [DllImport(Lib)] public static extern int NW_SupportsGpuPresent();
        [DllImport(Lib)] public static extern void NW_SetPresentSource(IntPtr win, IntPtr srcTex);
        /// <summary>GPU render callback for CommandBuffer.IssuePluginEventAndData.</summary>
        [DllImport(Lib)] public static extern IntPtr NW_GetRenderEventFunc();
        /// <summary>Presents a w×h RGBA32 CPU buffer; bottomUp is an int used as a boolean.</summary>
        [DllImport(Lib)] public static extern void NW_Present(IntPtr win, IntPtr rgba, int w, int h, int bottomUp);
    }
}
