using System;
using System.Runtime.InteropServices;
using System.Text;

namespace SymeVex.NativeDragDrop
{
    /// <summary>
    /// C# wrapper for the native SynapseDragDrop plugin. It attaches OS
    /// windows as drop targets, queues Enter/Over/Leave/Drop events and
    /// exposes the dragged file paths.
    /// </summary>
    public static class SynapseDragDropPlugin
    {
        public const string Dll = "SynapseDragDrop";

        /// <summary>
        /// Must match the native exports' calling convention or the stack is corrupted on return.
        /// </summary>
        const CallingConvention CC = CallingConvention.Cdecl;

        /// <summary>
        /// One queued drag event. Layout must match struct DDEvent in the plugin
        /// header (Sequential, 4-byte fields, no implicit padding).
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct DDEvent
        {
            /// <summary>
            /// 1 Enter, 2 Over, 3 Leave, 4 Drop, as handled by the service and harness.
            /// </summary>
            public int type;
            public int windowId;
            public float x;
            public float y;
            public int fileCount;
            public int flags;
            public int reserved;
        }

        [DllImport(Dll, CallingConvention = CC)]
        public static extern int DD_Initialize();

        [DllImport(Dll, CallingConvention = CC)]
        public static extern void DD_Shutdown();

        [DllImport(Dll, CallingConvention = CC)]
        public static extern int DD_AttachMainWindow();

        [DllImport(Dll, CallingConvention = CC)]
        public static extern int DD_AttachWindow(IntPtr osWindowHandle);

        [DllImport(Dll, CallingConvention = CC)]
        public static extern void DD_DetachWindow(int windowId);

        [DllImport(Dll, CallingConvention = CC)]
        public static extern int DD_PollEvent(out DDEvent ev);

        [DllImport(Dll, CallingConvention = CC)]
        public static extern int DD_GetPathCount();

        [DllImport(Dll, CallingConvention = CC)]
        public static extern int DD_GetPath(int index, byte[] utf8Buf, int bufSize);

        [DllImport(Dll, CallingConvention = CC)]
        public static extern void DD_SetDropOperation(int windowId, int op);

        [DllImport(Dll, CallingConvention = CC)]
        public static extern float DD_GetContentScale(int windowId);

        /// <summary>
        /// Decodes the index-th pending drag path from the plugin's UTF-8 output,
        /// growing the buffer if a path does not fit. Returns null when the index
        /// is unavailable or the native call does not yield a valid fit. The caller
        /// owns the buffer and reuses it to avoid per-call allocation.
        /// </summary>
        public static string GetPath(int index, ref byte[] buffer)
        {
            // rc is the UTF-8 byte count including the trailing NUL, so
            // rc > buffer.Length means the path does not fit.
            int rc = DD_GetPath(index, buffer, buffer.Length);
            // Zero or negative means the index cannot be read right now.
            if (rc <= 0)
            {
                return null; // drag no longer active or path unavailable
            }
            if (rc > buffer.Length)
            {
                // The buffer is resized to the exact size reported, and the caller keeps it for
                // later calls through the ref.
                buffer = new byte[rc];
                rc = DD_GetPath(index, buffer, buffer.Length);
                // The second call can still report a larger size if the path changed in between;
                // that case returns null rather than looping.
                if (rc <= 0 || rc > buffer.Length)
                {
                    return null; // drag ended between the two calls
                }
            }
            // rc - 1 drops the trailing NUL; e.g. rc 6 decodes 5 bytes.
            return Encoding.UTF8.GetString(buffer, 0, rc - 1);
        }
    }
}
