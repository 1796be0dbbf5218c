using System;
using System.Collections;
using System.Collections.Generic;
using UniRx;
using UnityEngine;
using UnityEngine.UIElements;
using SymeVex.NativeDragDrop;

namespace SymeVex.UIToolkit.NativeWindow
{
    /// <summary>
    /// Moves a docked Window into its own native OS window, with Unity as the only
    /// renderer: a NativeWindowController renders the window's tree into a cloned panel,
    /// native input is pumped every Update, and every window presents once per frame at
    /// end of frame. A close request from the native window docks it back.
    ///
    /// IsDetached/GetDetachState/RestoreDetached/DockIfDetached/DockAllDetached are the
    /// persistence seam.
    /// </summary>
    public sealed class WindowDetachManager : MonoBehaviour
    {
        /// <summary>
        /// Last Awake wins; no guard against a second manager.
        /// </summary>
        public static WindowDetachManager instance;

        [SerializeField] private KeyCode detachKey = KeyCode.F10;

        [Tooltip("Optional editor PanelSettings ASSET to clone for detached panels. If unset, " +
                 "the live PanelSettings of the source window's panel is used.")]
        [SerializeField] private PanelSettings detachedTemplateAsset;

        /// <summary>One detached window == one native window + one cloned panel.</summary>
        private sealed class Entry
        {
            public Window window;
            public VisualElement container;     // window's original parent
            public int windowIndex;
            public NativeWindowController ctrl;
            public IDisposable titleSub;
            public int dropWindowId;            // external drop target registration (0 = none)
            public readonly List<VisualElement> hiddenChrome = new List<VisualElement>();
        }

        private PanelSettings _template;
        private readonly List<Entry> _entries = new List<Entry>();

        private void Awake()
        {
            instance = this;
        }

        private void Start()
        {
            foreach (var doc in FindObjectsByType<UIDocument>(FindObjectsSortMode.None))
            {
                if (doc.panelSettings != null) { _template = doc.panelSettings; break; }
            }
        }

        // ------------------------------------------------------------------
        // Frame loop. Input is pumped in Update; presenting happens at end of frame.
        // ------------------------------------------------------------------

        private void Update()
        {
            // Detach the selected window via keyboard.
            if (Input.GetKeyDown(detachKey))
            {
                var t = UIManager.instance != null ? UIManager.instance.SelectedWindow : null;
                // A window that is already detached is not detached again.
                if (t != null && Find(t) == null) Detach(t);
            }

            // Pump every controller.
            for (var i = _entries.Count - 1; i >= 0; i--)
            {
                if (i < _entries.Count) _entries[i].ctrl.Pump();
            }

            // A close request from the native window re-docks it.
            for (var i = _entries.Count - 1; i >= 0; i--)
            {
                // Docking removes the entry, so iterating backwards keeps the remaining indices
                // valid.
                if (_entries[i].ctrl.CloseRequested) Dock(_entries[i]);
            }
        }

        private void OnEnable()
        {
            // Restarts on each enable; Unity stops coroutines when the component is disabled, so
            // only one loop runs.
            StartCoroutine(PresentLoop());
        }

        /// <summary>ONE present per frame, at end of frame, for every window.</summary>
        private IEnumerator PresentLoop()
        {
            var endOfFrame = new WaitForEndOfFrame();
            while (true)
            {
                // Presents after all rendering is done, so the read-back panel texture holds this
                // frame's content.
                yield return endOfFrame;

                for (var i = 0; i < _entries.Count; i++) _entries[i].ctrl.Present();
            }
        }

        private void OnDestroy()
        {
            foreach (var e in _entries)
            {
                e.titleSub?.Dispose();
                if (e.dropWindowId != 0)
                {
                    ExternalDragDropService.Instance?.DetachWindow(e.dropWindowId);
                    e.dropWindowId = 0;
                }
                // Disposes controllers without reparenting windows, because the scene is going
                // away.
                e.ctrl.Dispose();
            }
            _entries.Clear();
        }

        // ------------------------------------------------------------------
        // Detach / Dock
        // ------------------------------------------------------------------

        public void Detach(Window window)
        {
            var container = window.parent;
            if (container == null)
            {
                Debug.LogError("[Detach] Window has no container.");
                return;
            }

            // Restore a minimized window before taking it over.
            if (MinimizedWindowManager.Instance != null && MinimizedWindowManager.Instance.IsMinimized(window.WindowId))
                MinimizedWindowManager.Instance.RestoreWindow(window.WindowId);

            // Panel content lives in the "Content" VisualElement.
            var content = window.Q("Content") ?? (VisualElement)window;

            // Template: the explicit asset, else the PanelSettings of the source window's panel.
            var template = detachedTemplateAsset;
            if (template == null)
            {
                template = _template;
                foreach (var doc in FindObjectsByType<UIDocument>(FindObjectsSortMode.None))
                {
                    // Prefers the PanelSettings of the panel that actually holds the window, so
                    // scale and theme match; _template is only the fallback.
                    if (doc.panelSettings != null && doc.rootVisualElement != null && doc.rootVisualElement.panel == window.panel)
                    {
                        template = doc.panelSettings;
                        break;
                    }
                }
            }
            if (template == null) { Debug.LogError("[Detach] No PanelSettings."); return; }

            // Fallback chain window rect -> container -> minimum so a window without a
            // resolved size can't make a zero-size native window.
            int w = Mathf.RoundToInt(window.resolvedStyle.width);
            int h = Mathf.RoundToInt(window.resolvedStyle.height);
            if (w <= 0) w = Mathf.RoundToInt(container.resolvedStyle.width);
            if (h <= 0) h = Mathf.RoundToInt(container.resolvedStyle.height);
            if (w <= 0) w = 600;
            if (h <= 0) h = 400;

            var entry = new Entry
            {
                window = window,
                container = container,
                windowIndex = container.IndexOf(window)
            };

            // Carry over the stylesheets of every ancestor.
            var sheets = new List<StyleSheet>();
            // Sheets are collected nearest ancestor first, up to the root, so the cloned panel can
            // style the window as it is styled when docked.
            for (var p = window.parent; p != null; p = p.parent)
            {
                for (var i = 0; i < p.styleSheets.count; i++) sheets.Add(p.styleSheets[i]);
            }

            string title = window.Title != null ? window.Title.Value : "Detached";

            try
            {
                entry.ctrl = new NativeWindowController(window, w, h, template,
                    string.IsNullOrEmpty(title) ? "Detached" : title, sheets,
                    true, content);
            }
            catch (Exception ex)
            {
                Debug.LogError($"[Detach] native window creation threw ({ex.GetType().Name}: {ex.Message}); window stays docked.");
                return;
            }
            // On failure nothing has been changed yet (no chrome hidden, no subscription), so the
            // window stays fully docked.
            if (entry.ctrl == null || !entry.ctrl.Valid)
            {
                Debug.LogError("[Detach] native window creation failed; window stays docked.");
                entry.ctrl?.Dispose();
                return;
            }

            window.SetPositionLocked(false);

            // Hide the docked-window drag and resize chrome; Dock restores it.
            foreach (var dragArea in window.Query(className: "window-drag-area").ToList())
            {
                entry.hiddenChrome.Add(dragArea);
                dragArea.style.display = DisplayStyle.None;
            }
            foreach (var resizeHandle in window.Query(className: "window-resize-handle").ToList())
            {
                entry.hiddenChrome.Add(resizeHandle);
                resizeHandle.style.display = DisplayStyle.None;
            }

            // Window.Title -> OS title.
            entry.titleSub = window.Title.Subscribe(t => entry.ctrl.SetTitle(t));

            // Files dropped INTO this window.
            entry.dropWindowId = ExternalDragDropService.Instance?.AttachNativeWindow(entry.ctrl) ?? 0;

            _entries.Add(entry);
            Debug.Log($"[Detach] '{title}' window -> native window ({w}x{h}).");
        }

        private void Dock(Entry entry)
        {
            Dock(entry, true);
        }

        /// <param name="reactivate">True to dock and show the window again, False to only
        /// put it back into its container.</param>
        private void Dock(Entry entry, bool reactivate)
        {
            var w = entry.window;

            // 1. Silence feeds.
            entry.titleSub?.Dispose();
            entry.titleSub = null;

            // 2. Drop target off; destroy native window.
            if (entry.dropWindowId != 0)
            {
                ExternalDragDropService.Instance?.DetachWindow(entry.dropWindowId);
                entry.dropWindowId = 0;
            }
            // The window is pulled out of the cloned panel before the controller is disposed, so
            // it outlives that panel.
            w.RemoveFromHierarchy();
            entry.ctrl.Dispose();

            // Persistence path: the window goes back into its container as it is, without
            // repositioning, showing or centering.
            if (!reactivate)
            {
                foreach (var hidden in entry.hiddenChrome)
                    hidden.style.display = StyleKeyword.Null;
                if (entry.container != null)
                {
                    // A stored index equal to childCount is a valid Insert position (the end);
                    // larger values, after siblings were removed, fall back to Add.
                    if (entry.windowIndex >= 0 && entry.windowIndex <= entry.container.childCount)
                        entry.container.Insert(entry.windowIndex, w);
                    else
                        entry.container.Add(w);
                }
                _entries.Remove(entry);
                return;
            }

            // Normal position for the docked panel.
            w.style.position = Position.Absolute;
            w.style.left = 0;
            w.style.top = 0;

            if (entry.container != null)
            {
                // The container takes the window's inline size, so the docked area fits the window
                // again.
                entry.container.style.width = w.style.width;
                entry.container.style.height = w.style.height;
            }

            // Restore hidden chrome.
            foreach (var hidden in entry.hiddenChrome)
                hidden.style.display = StyleKeyword.Null;

            // Reattach to the docking area.
            if (entry.container != null)
            {
                if (entry.windowIndex >= 0 && entry.windowIndex <= entry.container.childCount)
                    entry.container.Insert(entry.windowIndex, w);
                else
                    entry.container.Add(w);
            }

            if (MinimizedWindowManager.Instance != null && MinimizedWindowManager.Instance.IsMinimized(w.WindowId))
                MinimizedWindowManager.Instance.RestoreWindow(w.WindowId);

            // Show after reparenting to force a layout pass
            w.Show();

            // Center it
            if (UIManager.instance != null)
            {
                var win = w;
                // Delayed 50 ms so layout has resolved the window's size before centering.
                win.schedule.Execute(() => UIManager.instance.CenterWindow(win)).ExecuteLater(50);
            }

            _entries.Remove(entry);
        }

        private Entry Find(Window w)
        {
            foreach (var e in _entries) if (e.window == w) return e;
            return null;
        }

        /// <summary>Returns the window whose native window owns the given drop target
        /// registration.</summary>
        public bool TryGetDropContext(int dropWindowId, out VisualElement windowRoot)
        {
            if (dropWindowId != 0)
            {
                foreach (var e in _entries)
                {
                    if (e.dropWindowId == dropWindowId) { windowRoot = e.window; return true; }
                }
            }
            windowRoot = null;
            return false;
        }

        // ------------------------------------------------------------------
        // Persistence seam.
        // ------------------------------------------------------------------

        public void DockIfDetached(Window w)
        {
            var e = Find(w);
            if (e != null) Dock(e, false);
        }

        public void DockAllDetached()
        {
            // Iterates over a copy because Dock removes from _entries.
            foreach (var e in _entries.ToArray()) Dock(e, true);
        }

        public bool IsDetached(Window w) => Find(w) != null;

        public void GetDetachState(Window w, out bool detached, out RectInt rect, out bool alwaysOnTop)
        {
            var e = Find(w);
            if (e != null && e.ctrl.Valid)
            {
                detached = true;
                rect = e.ctrl.GetNativeRect();
                alwaysOnTop = e.ctrl.AlwaysOnTop;
            }
            else
            {
                detached = false; rect = default; alwaysOnTop = false;
            }
        }

        public void RestoreDetached(Window w, RectInt rect, bool alwaysOnTop)
        {
            if (w == null) return;

            // Detach may fail and log; the second Find then returns null and the call ends
            // quietly.
            if (Find(w) == null) Detach(w);

            var e = Find(w);
            if (e == null || !e.ctrl.Valid) return;

            // A non-positive size keeps the size chosen at Detach.
            if (rect.width > 0 && rect.height > 0) e.ctrl.SetNativeRect(rect);
            e.ctrl.AlwaysOnTop = alwaysOnTop;
        }
    }
}
