using System;
using UnityEngine;

namespace SymeVex.NativeDragDrop
{
    /// <summary>
    /// Real <see cref="IExternalDragDropSource"/> that forwards every plugin
    /// call to <see cref="SynapseDragDropPlugin"/>. DllNotFoundException /
    /// EntryPointNotFoundException are caught so deployments without the
    /// SynapseDragDrop DLL (including non-Windows platforms) degrade
    /// gracefully instead of throwing during Awake. The caller
    /// (<see cref="ExternalDragDropService"/>) treats a false Initialize as
    /// IsAvailable == false.
    /// </summary>
    public sealed class NativeDragDropSource : IExternalDragDropSource
    {
        public bool Initialize()
        {
            try
            {
                // A zero return from the plugin also counts as unavailable.
                return SynapseDragDropPlugin.DD_Initialize() != 0;
            }
            catch (DllNotFoundException)
            {
                return false;
            }
            catch (EntryPointNotFoundException)
            {
                return false;
            }
        }

        public void Shutdown()
        {
            try
            {
                SynapseDragDropPlugin.DD_Shutdown();
            }
            catch (DllNotFoundException)
            {
            }
            catch (EntryPointNotFoundException)
            {
            }
        }

        /// <summary>
        /// Not wrapped in try/catch: it is only reached after Initialize succeeded, which proves
        /// the DLL loaded.
        /// </summary>
        public int AttachMainWindow()
        {
            return SynapseDragDropPlugin.DD_AttachMainWindow();
        }

        public int AttachWindow(IntPtr osWindowHandle)
        {
            return SynapseDragDropPlugin.DD_AttachWindow(osWindowHandle);
        }

        public void DetachWindow(int windowId)
        {
            SynapseDragDropPlugin.DD_DetachWindow(windowId);
        }

        public int PollEvent(out SynapseDragDropPlugin.DDEvent ev)
        {
            return SynapseDragDropPlugin.DD_PollEvent(out ev);
        }

        public string[] ReadCurrentPaths(ref byte[] buffer)
        {
            int count = SynapseDragDropPlugin.DD_GetPathCount();
            // Zero or negative counts give an empty array, never null.
            if (count <= 0)
            {
                return Array.Empty<string>();
            }
            string[] paths = new string[count];
            for (int i = 0; i < count; i++)
            {
                // GetPath may replace `buffer` with a larger one when a path
                // does not fit, so pass it by ref on every call.
                string path = SynapseDragDropPlugin.GetPath(i, ref buffer);
                // An index that has gone away mid-read becomes an empty string, so the array
                // length always matches count.
                paths[i] = path ?? string.Empty;
            }
            return paths;
        }

        public void SetDropOperation(int windowId, int op)
        {
            SynapseDragDropPlugin.DD_SetDropOperation(windowId, op);
        }

        public float GetContentScale(int windowId)
        {
            return SynapseDragDropPlugin.DD_GetContentScale(windowId);
        }
    }
}
