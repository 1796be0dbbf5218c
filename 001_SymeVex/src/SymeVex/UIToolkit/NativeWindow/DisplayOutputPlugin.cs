/*
 * Declares P/Invoke entry points into a native library that lists monitors, opens, moves and
 * closes OS windows on them, and presents pixels or a GPU texture there. GetDisplayName is the
 * only managed logic: it decodes a name from a byte buffer.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;

namespace SymeVex.UIToolkit.NativeWindow
{
    /// <summary>
    /// 外部OSウィンドウ描画用ネイティブプラグイン(SynapseDisplayOut)のP/Invoke薄ラッパ。
    /// </summary>
    public static class DisplayOutputPlugin
    {
        private const string Lib = "SynapseDisplayOut";

        /// <summary>
        /// Sequential layout keeps field order matching the native struct; isPrimary is an int flag
        /// rather than a bool.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct DisplayInfo
        {
            public int id;
            public int x;
            public int y;
            public int w;
            public int h;
            public int isPrimary;
            public float scale;
        }

        [DllImport(Lib)] public static extern int DO_GetDisplayCount();
        [DllImport(Lib)] public static extern int DO_GetDisplayInfo(int index, out DisplayInfo info);
        [DllImport(Lib)] public static extern void DO_GetDisplayName(int index, byte[] utf8Buf, int bufLen);
        [DllImport(Lib)] public static extern IntPtr DO_OpenOnDisplay(int displayId);
        [DllImport(Lib)] public static extern void DO_MoveToDisplay(IntPtr win, int displayId);
        [DllImport(Lib)] public static extern void DO_Close(IntPtr win);
        [DllImport(Lib)] public static extern int DO_ConsumeEscape(IntPtr win);
        [DllImport(Lib)] public static extern int DO_SupportsGpuPresent();
        [DllImport(Lib)] public static extern void DO_SetPresentSource(IntPtr win, IntPtr srcTex);
        /// <summary>GPU描画コールバック関数ポインタ(CommandBuffer.IssuePluginEvent にそのまま渡せる)</summary>
        [DllImport(Lib)] public static extern IntPtr DO_GetRenderEventFunc();
        [DllImport(Lib)] public static extern void DO_Present(IntPtr win, IntPtr rgba, int w, int h, int bottomUp);

        /// <summary>
        /// 表示先モニターの名前を UTF-8 で取得する。
        /// </summary>
        public static string GetDisplayName(int index)
        {
            // Names longer than 255 bytes plus terminator are cut at whatever the native side
            // writes into the 256-byte buffer.
            var buf = new byte[256];
            DO_GetDisplayName(index, buf, buf.Length);
            // Decoding stops at the first zero byte, so a buffer holding "ABC\0..." yields "ABC";
            // with no zero byte the whole buffer is decoded.
            int end = Array.IndexOf(buf, (byte)0);
            if (end < 0) end = buf.Length;
            return Encoding.UTF8.GetString(buf, 0, end);
        }
    }
}
