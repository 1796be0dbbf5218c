using System;
using System.Collections.Generic;
using UnityEngine;

namespace SymeVex.NativeDragDrop
{
    /// <summary>
    /// Singleton service that hides the plugin's global event queue behind a
    /// handle/session lifetime. It polls native events (expected once per
    /// frame), keeps a drag session per window, and publishes only drag
    /// events that belong to an active session.
    /// </summary>
    public sealed class ExternalDragDropService : IDisposable
    {
        public static ExternalDragDropService Instance { get; private set; }

        /// <summary>
        /// Plugin-assigned id for the Unity main window, or 0 if the native
        /// plugin is unavailable.
        /// </summary>
        public int MainWindowId { get; }

        /// <summary>
        /// False when the backing native plugin is unavailable. Callers may
        /// still subscribe; no events will ever be published.
        /// </summary>
        public bool IsAvailable { get; }

        /// <summary>
        /// Fired on the main thread during <see cref="Pump"/>.
        /// </summary>
        public event Action<ExternalDragEvent> EventReceived;

        private readonly IExternalDragDropSource _source;
        /// <summary>
        /// At most one session per window id; a second Enter for the same window replaces the first
        /// without a Leave.
        /// </summary>
        private readonly Dictionary<int, DragSessionState> _sessions = new Dictionary<int, DragSessionState>();
        private byte[] _pathBuffer = new byte[1024];
        private bool _disposed;

        public ExternalDragDropService(IExternalDragDropSource source)
        {
            _source = source ?? new NullDragDropSource();
            // The newest instance always becomes Instance, even when the plugin turns out to be
            // unavailable.
            Instance = this;

            if (_source.Initialize())
            {
                MainWindowId = _source.AttachMainWindow();
                // Zero or a negative id counts as failure, leaving every other call a no-op.
                IsAvailable = MainWindowId > 0;
            }
        }

        /// <summary>
        /// Attaches a Unity-created OS window (e.g. an ID window) and returns
        /// its plugin window id, or 0 when unavailable/failed.
        /// </summary>
        public int AttachNativeWindow(SymeVex.UIToolkit.NativeWindow.NativeWindowController window)
        {
            if (!IsAvailable || window == null)
            {
                return 0;
            }
            IntPtr handle = window.NativePluginHandle;
            if (handle == IntPtr.Zero)
            {
                return 0;
            }
            // The controller's plugin handle is turned into the OS window handle this plugin
            // attaches to; either being zero returns 0.
            IntPtr osHandle = SymeVex.UIToolkit.NativeWindow.NativeWindowPlugin.NW_GetNativeOSHandle(handle);
            if (osHandle == IntPtr.Zero)
            {
                return 0;
            }
            return _source.AttachWindow(osHandle);
        }

        public void DetachWindow(int windowId)
        {
            if (!IsAvailable)
            {
                return;
            }
            _source.DetachWindow(windowId);
        }

        /// <summary>Content scale for the window (1.0 when unavailable).</summary>
        public float GetContentScale(int windowId)
        {
            if (!IsAvailable)
            {
                return 1f;
            }
            return _source.GetContentScale(windowId);
        }

        public void SetDropOperation(int windowId, DropOperation op)
        {
            if (!IsAvailable)
            {
                return;
            }
            _source.SetDropOperation(windowId, (int)op);
        }

        /// <summary>
        /// Drains all queued native events on the caller's (main) thread and
        /// publishes corresponding managed events. Expected once per frame;
        /// harmless to call extra times.
        /// </summary>
        public void Pump()
        {
            if (!IsAvailable || _disposed)
            {
                return;
            }
            // Events for unknown windows or without a prior Enter are ignored by the handlers, and
            // unknown type codes are dropped.
            while (_source.PollEvent(out SynapseDragDropPlugin.DDEvent ev) != 0)
            {
                switch (ev.type)
                {
                    case 1: // Enter
                        HandleEnter(in ev);
                        break;
                    case 2: // Over
                        HandleOver(in ev);
                        break;
                    case 3: // Leave
                        HandleLeave(in ev);
                        break;
                    case 4: // Drop
                        HandleDrop(in ev);
                        break;
                }
            }
        }

        private void HandleEnter(in SynapseDragDropPlugin.DDEvent ev)
        {
            Vector2 position = new Vector2(ev.x, ev.y);
            // Paths are read once at Enter and reused for Over and Leave, so each Over does not
            // re-query the plugin.
            IReadOnlyList<string> paths = _source.ReadCurrentPaths(ref _pathBuffer);
            _sessions[ev.windowId] = new DragSessionState { Paths = paths, LastPosition = position };
            EventReceived?.Invoke(new ExternalDragEvent(ExternalDragEventType.Enter, ev.windowId, position, paths));
        }

        private void HandleOver(in SynapseDragDropPlugin.DDEvent ev)
        {
            if (!_sessions.TryGetValue(ev.windowId, out DragSessionState state))
            {
                Debug.Log($"[ExternalDragDrop] Over for window {ev.windowId} with no active session; ignored.");
                return;
            }
            Vector2 position = new Vector2(ev.x, ev.y);
            state.LastPosition = position;
            EventReceived?.Invoke(new ExternalDragEvent(ExternalDragEventType.Over, ev.windowId, position, state.Paths));
        }

        private void HandleLeave(in SynapseDragDropPlugin.DDEvent ev)
        {
            if (!_sessions.TryGetValue(ev.windowId, out DragSessionState state))
            {
                Debug.Log($"[ExternalDragDrop] Leave for window {ev.windowId} with no active session; ignored.");
                return;
            }
            Vector2 position = new Vector2(ev.x, ev.y);
            EventReceived?.Invoke(new ExternalDragEvent(ExternalDragEventType.Leave, ev.windowId, position, state.Paths));
            // Removed after publishing so listeners still see the session's paths in the Leave
            // event.
            _sessions.Remove(ev.windowId);
        }

        private void HandleDrop(in SynapseDragDropPlugin.DDEvent ev)
        {
            if (!_sessions.TryGetValue(ev.windowId, out DragSessionState state))
            {
                Debug.Log($"[ExternalDragDrop] Drop for window {ev.windowId} with no active session; ignored.");
                return;
            }
            Vector2 position = new Vector2(ev.x, ev.y);
            // Paths are read again at Drop and replace those captured at Enter.
            IReadOnlyList<string> paths = _source.ReadCurrentPaths(ref _pathBuffer);
            state.Paths = paths;
            EventReceived?.Invoke(new ExternalDragEvent(ExternalDragEventType.Drop, ev.windowId, position, paths));
            _sessions.Remove(ev.windowId);
        }

        public void Dispose()
        {
            if (_disposed)
            {
                return;
            }
            _disposed = true;

            // Publish Leave for any session that never got a matching Drop,
            // detach the windows of those sessions, then shut the plugin down.
            foreach (var pair in _sessions)
            {
                DragSessionState state = pair.Value;
                EventReceived?.Invoke(new ExternalDragEvent(ExternalDragEventType.Leave, pair.Key, state.LastPosition, state.Paths));
            }
            // A second pass so that all Leave events go out before any window is detached.
            foreach (var pair in _sessions)
            {
                _source.DetachWindow(pair.Key);
            }
            _sessions.Clear();
            // Shutdown runs even with no open sessions; later Pump calls return early because
            // _disposed is set.
            _source.Shutdown();

            if (Instance == this)
            {
                Instance = null;
            }
        }

        private sealed class DragSessionState
        {
            public IReadOnlyList<string> Paths;
            public Vector2 LastPosition;
        }
    }
}
