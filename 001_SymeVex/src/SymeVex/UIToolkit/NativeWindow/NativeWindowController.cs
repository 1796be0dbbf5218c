using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text;
using UnityEngine;
using UnityEngine.UIElements;

namespace SymeVex.UIToolkit.NativeWindow
{
    /// <summary>
    /// One native OS window hosting a live DetachedPanelSurface (the UI crossover) —
    /// the native counterpart of UWC.UWCWindow IpcProvider (the window + surface only).
    /// Pump() ingests OS input up the crossover; Present() carries the surface down
    /// to the native window: GPU path when the plugin supports it (zero per-frame CPU copy —
    /// the RT native pointer rides into plugin event 1), sync/async readback fallback
    /// otherwise.
    /// </summary>
    public sealed class NativeWindowController : IDisposable
    {
        private readonly DetachedPanelSurface _surface;
        private readonly VisualElement _content;

        /// <summary>
        /// Zero means no window exists; every public entry point checks it first, so a failed
        /// create leaves the controller an inert no-op rather than throwing.
        /// </summary>
        private IntPtr _win = IntPtr.Zero;
        private Texture2D _readback;             // fallback path only
        private byte[] _present;                 // pinned RGBA buffer → DIB (fallback path only)
        /// <summary>
        /// Keeps _present at a fixed address so AddrOfPinnedObject can be handed to NW_Present; it
        /// must be freed before _present is replaced or dropped, or the old array stays pinned.
        /// </summary>
        private GCHandle _presentPin;
        private readonly bool _gpu;
        private UnityEngine.Rendering.CommandBuffer _gpuCb;
        private readonly bool _async;
        private UnityEngine.Rendering.AsyncGPUReadbackRequest _req;
        private bool _reqInFlight;
        private bool _havePresentable;
        private int _w, _h;
        private readonly bool _bottomUp;
        /// <summary>
        /// Bit n is set while button n is down, e.g. left plus right held gives 1 | 4 = 5; move
        /// events forward this mask because they carry no button of their own.
        /// </summary>
        private int _buttons;                    // held mouse buttons (bitmask 0..4)

        public bool Valid => _win != IntPtr.Zero;
        public bool CloseRequested => _win != IntPtr.Zero && NativeWindowPlugin.NW_IsCloseRequested(_win) != 0;
        internal IntPtr NativePluginHandle => _win;

        /// <summary>Per-window always-on-top (SetWindowPos HWND_TOPMOST) — the control
        /// window stays visible over the display window while the performer tweaks.</summary>
        public bool AlwaysOnTop
        {
            get => _win != IntPtr.Zero && NativeWindowPlugin.NW_IsAlwaysOnTop(_win) != 0;
            set { if (_win != IntPtr.Zero) NativeWindowPlugin.NW_SetAlwaysOnTop(_win, value ? 1 : 0); }
        }

        /// <summary>Client-area rect on screen (pixels). OSC-controllable surface:
        /// the detached windows own their geometry state here without any UWC seam
        /// (UWC's own window geometry is independent and already OSC-addressable
        /// via ipc-provider-osc). Zero rect when invalid.</summary>
        public RectInt GetNativeRect()
        {
            if (_win == IntPtr.Zero) return new RectInt();
            NativeWindowPlugin.NW_GetWindowRect(_win, out int x, out int y, out int w, out int h);
            return new RectInt(x, y, w, h);
        }

        /// <summary>Move/resize the native window (screen-space pixels, client-area
        /// semantics). No-op when invalid. The plugin move/resize path re-entrancy
        /// case is not hit by this product's window set.</summary>
        public void SetNativeRect(RectInt r)
        {
            if (_win != IntPtr.Zero) NativeWindowPlugin.NW_SetWindowRect(_win, r.x, r.y, r.width, r.height);
        }

        public NativeWindowController(VisualElement content, int width, int height, PanelSettings template,
                                      string title, IReadOnlyList<StyleSheet> inheritedStyles = null,
                                      bool bottomUp = true, VisualElement focusTarget = null)
        {
            // Clamped to at least 1 so the first readback texture and present buffer never have a
            // zero dimension.
            _w = Mathf.Max(1, width); _h = Mathf.Max(1, height);
            _bottomUp = bottomUp;
            _content = content;

            _win = NativeWindowPlugin.NW_CreateWindow(title, _w, _h);
            // On failure the surface, command buffer and buffers are never created; Valid stays
            // false and Pump, Present and Dispose all short-circuit on the zero handle.
            if (_win == IntPtr.Zero)
            {
                return;
            }

            _surface = new DetachedPanelSurface(title, _w, _h, template, null);
            _surface.AddInheritedStyleSheets(inheritedStyles);
            // UWC pattern: the content root IS the panel's visualTree root.
            _surface.SetContent(content, focusTarget);

            // The present path is fixed for the controller's lifetime: either the GPU command
            // buffer or the CPU buffers are allocated, never both.
            _gpu = NativeWindowPlugin.NW_SupportsGpuPresent() != 0;
            if (_gpu)
            {
                // Zero-copy path: the window owns the swap chain + D3D12 queue; it blits
                // the Unity RT's native texture pointer (passed per issue — the RT may be
                // recreated on resize) directly into a back buffer.
                _gpuCb = new UnityEngine.Rendering.CommandBuffer { name = "NativeWindow GPU Present" };
            }
            else
            {
                _async = SystemInfo.supportsAsyncGPUReadback;
                // Only the sync path reads through a Texture2D; the async path receives its bytes
                // straight from the readback request.
                if (!_async) _readback = new Texture2D(_w, _h, TextureFormat.RGBA32, false);
                AllocPresentBuffer();
            }
            SetTitle(title);
        }

        public void SetTitle(string title)
        {
            if (_win == IntPtr.Zero) return;
            // The plugin takes raw bytes, so the title is sent as UTF-8 with an explicit
            // terminating zero; a null title becomes an empty one.
            var bytes = Encoding.UTF8.GetBytes((title ?? string.Empty) + "\0");
            NativeWindowPlugin.NW_SetWindowTitle(_win, bytes);
        }

        private void AllocPresentBuffer()
        {
            if (_presentPin.IsAllocated) _presentPin.Free();
            // Four bytes per RGBA32 pixel, e.g. 400×300 gives 480000 bytes; this must match the _w
            // and _h passed to NW_Present.
            _present = new byte[_w * _h * 4];
            _presentPin = GCHandle.Alloc(_present, GCHandleType.Pinned);
        }

        /// <summary>Drain queued OS input into the panel as MouseEvents, then track size.
        /// UWC parity (uWindowCapture.UGUI UGUIScreenPointerDispatcher): EVERY event is
        /// REQUIRED to carry explicit modifier flags — a MouseEvent created bare emits
        /// `Debug.LogError("Modifiers is not defined")` and its IMGUIEvent conversion
        /// throws NullReferenceException, which UIElements catches and RETRIES to its
        /// 10000-iteration cap (Panel.ProcessEvent → stack overflow after ~1.7M frames).
        /// That was the Debug→projection crash: project events (PointerUp etc.) bubble
        /// into this window and started their Unity life un-stamped.</summary>
        public void Pump()
        {
            if (_win == IntPtr.Zero) return;
            // Size is synced before events are drained so the events in this batch map onto a
            // surface of the current client size.
            NativeWindowPlugin.NW_GetClientSize(_win, out int cw, out int ch);
            SyncSize(cw, ch);   // plugin map is identity (1 client px == 1 RT px): sx=sy=1
            while (NativeWindowPlugin.NW_PollEvent(_win, out var ev) != 0)
            {
                switch (ev.type)
                {
                    case 1:   // pointer down
                        _buttons |= 1 << ev.button;
                        _surface.InjectPointerDown(P(ev, 1f, 1f), ev.button, ModifiersFrom(ev.modifiers));
                        break;
                    case 2:   // pointer up
                        _buttons &= ~(1 << ev.button);
                        _surface.InjectPointerUp(P(ev, 1f, 1f), ev.button, ModifiersFrom(ev.modifiers));
                        break;
                    case 0:   // pointer move
                        _surface.InjectPointerMove(P(ev, 1f, 1f), _buttons, ModifiersFrom(ev.modifiers));
                        break;
                    case 6:   // wheel
                        // UWC convention: WM_MOUSEWHEEL +120 (up) → delta.y −3 (content up).
                        _surface.InjectWheel(P(ev, 1f, 1f), -(ev.button / 120f) * 3f);
                        break;
                    case 3:   // key down
                        // UI Toolkit text/navigation is keydown-driven on Windows: its
                        // keypress path is skipped while the IME is enabled (IMGUIEvent.
                        // RequiresImeTextInput), so characters arrive on the IME WM_CHAR.
                        var mods = ModifiersFrom(ev.modifiers);
                        // Order matters: navigation, Return and Escape are claimed before the
                        // shortcut test, so a ctrl+arrow still goes out as navigation.
                        if (TryNavKey(ev.button, out var nav))
                        {
                            _surface.InjectKeyDown('\0', nav, mods | EventModifiers.FunctionKey);
                        }
                        else if (ev.button == 13)   // VK_RETURN — IME WM_CHAR is flaky on some layouts
                        {
                            _surface.InjectKeyDown('\n', KeyCode.Return, mods);
                        }
                        else if (ev.button == 27)   // VK_ESCAPE
                        {
                            _surface.InjectKeyDown('\0', KeyCode.Escape, mods | EventModifiers.FunctionKey);
                        }
                        else if ((mods & (EventModifiers.Control | EventModifiers.Command)) != 0
                                 && TryShortcutKey(ev.button, out var sc))
                        {
                            // UI Toolkit's field editor consumes ctrl/cmd key events for
                            // select-all/copy/paste/cut; native event injection reaches it the
                            // same way it reaches the navigation keys above. A custom editable
                            // element (no text-editing semantics) doesn't implement these — it
                            // gets a plain keydown so its own ctrl-key handling still works.
                            if (!_surface.TryInjectTextEditCommand(sc, mods))
                                _surface.InjectKeyDown('\0', sc, mods);
                        }
                        break;
                    case 5:   // char
                        char c = (char)ev.button;
                        // VK_RETURN arrives here too (IME enabled): suppress the duplicate.
                        if (c >= 0x20) _surface.InjectKeyDown(c, KeyCode.None, EventModifiers.None);
                        break;
                }
            }
        }

        public void Present()
        {
            if (_win == IntPtr.Zero) return;
            if (_gpu) { PresentGpu(); return; }
            if (_async) PresentAsync(); else PresentSync();
        }

        // GPU path: the window blits the RT's native D3D12 texture
        // straight into the window back buffer — no GPU→CPU readback, no pinned byte[],
        // no per-frame StretchDIBits. Ordering is free: the plugin waits on the exact
        // submitted command list (ID3D12Fence).
        private void PresentGpu()
        {
            var rt = _surface.RenderTexture;
            if (rt == null) return;
            IntPtr nativeTex = rt.GetNativeTexturePtr();
            // A zero native pointer means the render texture has no GPU resource yet, so that
            // frame is skipped rather than handing the plugin a null source.
            if (nativeTex == IntPtr.Zero) return;
            // The source is set every frame because the render texture may be recreated on resize
            // and its native pointer can change.
            NativeWindowPlugin.NW_SetPresentSource(_win, nativeTex);
            _gpuCb.Clear();
            _gpuCb.IssuePluginEventAndData(NativeWindowPlugin.NW_GetRenderEventFunc(), 1, _win);
            Graphics.ExecuteCommandBuffer(_gpuCb);
        }

        private void PresentAsync()
        {
            // At most one request is outstanding; a finished one is collected before a new one is
            // issued, so presentation lags the panel by at least one request.
            if (_reqInFlight && _req.done)
            {
                _reqInFlight = false;
                // A failed readback keeps the previous frame on screen instead of presenting
                // incomplete data.
                if (!_req.hasError)
                {
                    _req.GetData<byte>(0).CopyTo(_present);
                    _havePresentable = true;
                }
            }
            // Nothing is presented until the first readback completes, so a new or just-resized
            // window is not shown uninitialised bytes.
            if (_havePresentable)
                NativeWindowPlugin.NW_Present(_win, _presentPin.AddrOfPinnedObject(), _w, _h, _bottomUp ? 1 : 0);
            if (!_reqInFlight)
            {
                _req = UnityEngine.Rendering.AsyncGPUReadback.Request(_surface.RenderTexture, 0, TextureFormat.RGBA32);
                _reqInFlight = true;
            }
        }

        private void PresentSync()
        {
            // The active render texture is restored afterwards so other rendering that relies on
            // it sees no change.
            var prevActive = RenderTexture.active;
            RenderTexture.active = _surface.RenderTexture;
            _readback.ReadPixels(new Rect(0, 0, _w, _h), 0, 0, false);
            RenderTexture.active = prevActive;
            _readback.GetRawTextureData<byte>().CopyTo(_present);
            NativeWindowPlugin.NW_Present(_win, _presentPin.AddrOfPinnedObject(), _w, _h, _bottomUp ? 1 : 0);
        }

        public void Dispose()
        {
            // The handle is zeroed right after destruction so a second Dispose, or a later Pump or
            // Present, does nothing.
            if (_win != IntPtr.Zero) { NativeWindowPlugin.NW_DestroyWindow(_win); _win = IntPtr.Zero; }
            _surface?.Dispose();
            _gpuCb?.Dispose();
            if (_readback != null) UnityEngine.Object.Destroy(_readback);
            if (_presentPin.IsAllocated) _presentPin.Free();
            _present = null;
        }

        private void SyncSize(int cw, int ch)
        {
            // Zero or negative sizes, such as a minimised window, are ignored so the surface keeps
            // its last valid size.
            if (cw <= 0 || ch <= 0 || (cw == _w && ch == _h)) return;
            _w = cw; _h = ch;
            _surface.Resize(cw, ch);
            _content.style.width = cw;
            _content.style.height = ch;
            if (_gpu) return;   // plugin sized its swap chain/back buffer in its own ResizeSwapChain
            // An in-flight request refers to the old size, so its result is abandoned, and the
            // stale frame is not presented into the new size.
            _reqInFlight = false;
            _havePresentable = false;
            if (!_async)
            {
                if (_readback != null) UnityEngine.Object.Destroy(_readback);
                _readback = new Texture2D(cw, ch, TextureFormat.RGBA32, false);
            }
            AllocPresentBuffer();
        }

        private static Vector2 P(NativeWindowPlugin.InputEvent ev, float sx, float sy)
            => new Vector2(ev.x * sx, ev.y * sy);

        // Modifier flags arrive packed in the plugin event's `modifiers` field (set by
        // Win32.CurrentModifiers() on every pointer/key/wheel event) — UWC parity: there is
        // no platform detection here, the native plugin owns that one GetKeyState probe.
        private static EventModifiers ModifiersFrom(int m)
        {
            EventModifiers em = EventModifiers.None;
            if ((m & 1) != 0) em |= EventModifiers.Shift;     // shift
            if ((m & 2) != 0) em |= EventModifiers.Control;   // control
            if ((m & 4) != 0) em |= EventModifiers.Command;   // win
            if ((m & 8) != 0) em |= EventModifiers.Alt;       // alt
            return em;
        }

        // UI Toolkit shortcut chars (select all / copy / paste / cut): custom UIElements
        // textfields may handle these KeyCodes themselves even without text-editing
        // semantics (unlike navigation keypad keys, which stay excluded per UWC).
        private static bool TryShortcutKey(int vk, out KeyCode key)
        {
            // Letters and digits map to contiguous KeyCode runs, e.g. virtual key 'C' (67) gives
            // KeyCode.A + 2, which is KeyCode.C.
            if (vk >= 'A' && vk <= 'Z') { key = KeyCode.A + (vk - 'A'); return true; }
            if (vk >= '0' && vk <= '9') { key = KeyCode.Alpha0 + (vk - '0'); return true; }
            key = KeyCode.None; return false;
        }

        // VirtualKey codes (Win32 VK_*) → UWC KeyCode parity (KeyCodeConverter._debugTranslate1).
        private static bool TryNavKey(int vk, out KeyCode key)
        {
            switch (vk)
            {
                case 8: key = KeyCode.Backspace; return true;
                case 46: key = KeyCode.Delete; return true;
                case 37: key = KeyCode.LeftArrow; return true;
                case 38: key = KeyCode.UpArrow; return true;
                case 39: key = KeyCode.RightArrow; return true;
                case 40: key = KeyCode.DownArrow; return true;
                case 36: key = KeyCode.Home; return true;
                case 35: key = KeyCode.End; return true;
                default: key = KeyCode.None; return false;
            }
        }
    }
}
