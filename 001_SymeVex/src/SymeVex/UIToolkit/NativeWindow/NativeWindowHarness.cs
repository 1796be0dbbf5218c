/*
 * Opens a native OS window that shows a UIToolkit panel and feeds it mouse and keyboard input.
 * Start takes PanelSettings from the first UIDocument that has them, builds a DetachedPanelSurface
 * with test content, allocates a CPU readback texture and creates the native window. Each Update
 * drains the native event queue, scales client coordinates to panel pixels and injects pointer and
 * key events into the surface. Each LateUpdate copies the surface's render texture into the
 * readback texture and passes its pinned bytes to NW_Present. A close request or OnDestroy runs
 * Teardown, and a zero _win stops the per-frame work.
 */
using System;
using UnityEngine;
using UnityEngine.UIElements;

namespace SymeVex.UIToolkit.NativeWindow
{
    /// <summary>
    /// Spike: hosts a Unity UIToolkit panel in a real native window that takes real
    /// input, with Unity as the only renderer.
    ///
    /// Attach to any GameObject in a scene that has a UIDocument with PanelSettings,
    /// press play, and drag the two dark boxes in the native window. They are live
    /// (PointerDown/Move/Up capture), and the text field takes typed characters.
    ///
    /// This rides on Unity's own main loop (Update + LateUpdate).
    /// </summary>
    public sealed class NativeWindowHarness : MonoBehaviour
    {
        /// <summary>
        /// Width and height set the panel size, the readback texture size and the initial native
        /// window size; PumpInput scales client coordinates back onto this size.
        /// </summary>
        [SerializeField] private int width = 400;
        [SerializeField] private int height = 300;
        [SerializeField] private string title = "SymeVex Detached";

        [Tooltip("Flip if the window content appears upside down.")]
        [SerializeField] private bool bottomUp = true;

        [SerializeField] private bool debugKeys = true;

        /// <summary>
        /// Zero means there is no live native window, so Update and LateUpdate do nothing. Teardown
        /// resets it to zero so a later Teardown skips NW_DestroyWindow.
        /// </summary>
        private IntPtr _win = IntPtr.Zero;
        private DetachedPanelSurface _surface;
        private Texture2D _readback;
        /// <summary>
        /// Remembers whether a mouse button is down between events, so move events report 1 while
        /// dragging and 0 otherwise.
        /// </summary>
        private bool _pressed;

        private void Start()
        {
            var settings = FindTemplatePanelSettings();
            if (settings == null)
            {
                Debug.LogError("[Step1] No PanelSettings found in scene. Aborting.");
                enabled = false;
                return;
            }

            // The surface and texture exist before the window is created, so if creation fails
            // below they stay alive until OnDestroy runs Teardown.
            _surface = new DetachedPanelSurface("Step1", width, height, settings, transform);
            _surface.SetContent(BuildTestContent());

            // Same size as the panel in RGBA32 with no mipmaps, so the raw data is width*height*4
            // bytes: 480,000 for 400x300.
            _readback = new Texture2D(width, height, TextureFormat.RGBA32, false);

            try
            {
                // A missing native library surfaces as DllNotFoundException on this first plugin
                // call.
                _win = NativeWindowPlugin.NW_CreateWindow(title, width, height);
            }
            catch (DllNotFoundException)
            {
                Debug.LogError("[Step1] NativeWindow plugin not found. Build Native~ via CMake and put the binary in Plugins/x86_64.");
                enabled = false;
                return;
            }
            if (_win == IntPtr.Zero)
            {
                Debug.LogError("[Step1] NW_CreateWindow returned null.");
                enabled = false;
                return;
            }

            Debug.Log("[Step1] Native window created. Drag the boxes in it.");
        }

        // Native input is polled on Unity's main loop.
        private void Update()
        {
            if (_win == IntPtr.Zero) return;

            // The close check comes before pumping so no input is injected into a surface that
            // Teardown has just disposed.
            if (NativeWindowPlugin.NW_IsCloseRequested(_win) != 0)
            {
                Debug.Log("[Step1] Window close requested.");
                Teardown();
                enabled = false;
                return;
            }

            PumpInput();
        }

        /// <summary>
        /// Runs after every Update this frame, so the input pumped there has already been injected
        /// when Present reads back the render texture.
        /// </summary>
        private void LateUpdate()
        {
            if (_win == IntPtr.Zero) return;
            Present();
        }

        private void PumpInput()
        {
            // Client size is read on every pump so a resized window still maps correctly.
            // Mathf.Max guards against a zero-size client. Example: panel 400 wide, client 800
            // wide gives sx = 0.5, so a click at client x 600 lands at panel x 300.
            NativeWindowPlugin.NW_GetClientSize(_win, out var cw, out var ch);
            var sx = width / Mathf.Max(1f, cw);   // client px -> panel px
            var sy = height / Mathf.Max(1f, ch);

            // Drains every queued event this frame before rendering.
            while (NativeWindowPlugin.NW_PollEvent(_win, out var ev) != 0)
            {
                switch (ev.type)
                {
                    case 1: // mouse down
                        _pressed = true;
                        _surface.InjectPointerDown(PanelPos(ev, sx, sy), 0);
                        break;
                    case 2: // mouse up
                        _pressed = false;
                        _surface.InjectPointerUp(PanelPos(ev, sx, sy), 0);
                        break;
                    case 0: // mouse move
                        _surface.InjectPointerMove(PanelPos(ev, sx, sy), _pressed ? 1 : 0);
                        break;
                    case 3: // key
                        // button = Windows virtual-key code.
                        if (TryNavKey(ev.button, out var nav))
                        {
                            if (debugKeys) Debug.Log($"[Step1] nav key {nav} (FunctionKey)");
                            _surface.InjectKeyDown('\0', nav, EventModifiers.FunctionKey);
                        }
                        else if (ev.button == 13) // VK_RETURN
                        {
                            _surface.InjectKeyDown('\n', KeyCode.Return, EventModifiers.None);
                        }
                        break;
                    case 5: // character
                        var chr = (char)ev.button; // codepoint
                        // Codes below 32 are control characters such as backspace, which already
                        // arrive as key events. Filtering them stops a second injection.
                        if (chr >= 32) _surface.InjectKeyDown(chr, KeyCode.None);
                        break;
                }
            }
        }

        /// <summary>
        /// Only scales and does not flip, so y keeps the direction of the native event's
        /// coordinates.
        /// </summary>
        private static Vector2 PanelPos(NativeWindowPlugin.InputEvent ev, float sx, float sy)
        {
            return new Vector2(ev.x * sx, ev.y * sy);
        }

        /// <summary>Windows virtual-key code -> Unity key for navigation keys
        /// (arrows/Home/End/Delete/Backspace).</summary>
        private static bool TryNavKey(int vk, out KeyCode key)
        {
            // Unlisted codes return false with KeyCode.None, so the caller can go on to test for
            // Return.
            switch (vk)
            {
                case 0x08: key = KeyCode.Backspace; return true;
                case 0x2E: key = KeyCode.Delete; return true;
                case 0x25: key = KeyCode.LeftArrow; return true;
                case 0x26: key = KeyCode.UpArrow; return true;
                case 0x27: key = KeyCode.RightArrow; return true;
                case 0x28: key = KeyCode.DownArrow; return true;
                case 0x24: key = KeyCode.Home; return true;
                case 0x23: key = KeyCode.End; return true;
                default: key = KeyCode.None; return false;
            }
        }

        private void Present()
        {
            var rt = _surface.RenderTexture;

            var prev = RenderTexture.active;
            // ReadPixels reads from the active render texture, so the surface's texture is bound
            // briefly and the previous one is put back afterwards.
            RenderTexture.active = rt;
            _readback.ReadPixels(new Rect(0, 0, width, height), 0, 0, false);
            _readback.Apply(false);
            RenderTexture.active = prev;

            // Pins the byte array so the garbage collector cannot move it while native code reads
            // it. The finally frees the handle even if NW_Present throws.
            var handle = System.Runtime.InteropServices.GCHandle.Alloc(
                _readback.GetRawTextureData(), System.Runtime.InteropServices.GCHandleType.Pinned);
            try
            {
                // bottomUp is sent as 1 or 0 and tells the native side which row order to use when
                // it draws the bytes.
                NativeWindowPlugin.NW_Present(_win, handle.AddrOfPinnedObject(), width, height, bottomUp ? 1 : 0);
            }
            finally
            {
                handle.Free();
            }
        }

        private void OnDestroy()
        {
            Teardown();
        }

        private void Teardown()
        {
            // Destroys the native window first and zeroes the handle, then releases the surface
            // and texture. The null checks cover a Start that stopped early.
            if (_win != IntPtr.Zero)
            {
                NativeWindowPlugin.NW_DestroyWindow(_win);
                _win = IntPtr.Zero;
            }
            _surface?.Dispose();
            if (_readback != null) Destroy(_readback);
        }

        // ------------------------------------------------------------------
        // Test content
        // ------------------------------------------------------------------

        private VisualElement BuildTestContent()
        {
            var root = new VisualElement
            {
                style =
                {
                    flexGrow = 1,
                    backgroundColor = new Color(0.10f, 0.10f, 0.11f)
                }
            };

            // The first box spans x 40–140 and the second x 180–280, so they start apart.
            AddBox(root, new Vector2(40, 50), new Color(0.25f, 0.50f, 0.85f), "drag me");
            AddBox(root, new Vector2(180, 120), new Color(0.85f, 0.40f, 0.35f), "me too");

            // A live text field: clicking it focuses it and typing goes in.
            var field = new TextField("name");
            field.style.position = Position.Absolute;
            field.style.left = 40;
            field.style.bottom = 20;
            field.style.width = 200;
            root.Add(field);

            return root;
        }

        private static void AddBox(VisualElement parent, Vector2 pos, Color color, string label)
        {
            var box = new VisualElement();
            box.style.position = Position.Absolute;
            box.style.left = pos.x;
            box.style.top = pos.y;
            box.style.width = 100;
            box.style.height = 60;
            box.style.backgroundColor = color;

            var text = new Label(label);
            text.style.color = Color.white;
            text.style.fontSize = 11;
            text.style.marginLeft = 6;
            text.style.marginTop = 6;
            box.Add(text);

            // These captured locals are separate for each call, so each box keeps its own drag
            // state.
            bool dragging = false;
            Vector2 offset = Vector2.zero;

            box.RegisterCallback<PointerDownEvent>(e =>
            {
                dragging = true;
                // Stores where inside the box the press happened, so moves keep that point under
                // the pointer. Example: press at local (30,20), pointer later at container
                // (200,100) gives left 170 and top 80.
                offset = e.localPosition;
                // Capture keeps move and up events coming to this box after the pointer leaves it.
                // BringToFront draws it above its sibling. StopPropagation keeps the press from
                // reaching the parent.
                box.CapturePointer(e.pointerId);
                box.BringToFront();
                e.StopPropagation();
            });
            box.RegisterCallback<PointerMoveEvent>(e =>
            {
                if (!dragging) return;
                // Container-space position of the pointer.
                var p = parent.WorldToLocal(e.position);
                box.style.left = p.x - offset.x;
                box.style.top = p.y - offset.y;
            });
            box.RegisterCallback<PointerUpEvent>(e =>
            {
                dragging = false;
                box.ReleasePointer(e.pointerId);
            });

            parent.Add(box);
        }

        // ------------------------------------------------------------------

        private static PanelSettings FindTemplatePanelSettings()
        {
            // Returns the first UIDocument found that has PanelSettings. With
            // FindObjectsSortMode.None, which one comes first is unspecified.
            foreach (var doc in FindObjectsByType<UIDocument>(FindObjectsSortMode.None))
            {
                if (doc.panelSettings != null) return doc.panelSettings;
            }
            return null;
        }
    }
}
