/*
 * Renders a UI Toolkit element tree into an owned RenderTexture instead of the screen. It does
 * this by cloning a template PanelSettings, pointing the clone's targetTexture at that texture and
 * attaching a UIDocument on a new GameObject. SetContent moves an element in, sizes it to the
 * texture and gives it focus, and Resize swaps the texture and re-sizes both the root and the
 * content. Input reaches the panel in one of two ways. ConfigureScreenSpaceInput installs a
 * screen-to-panel mapping through a display rect, while the Inject methods build pooled events and
 * send them to the capturing, picked or focused element. Dispose restores the focusable flag,
 * removes the callback and destroys the GameObject, the texture and the settings clone.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;
using UnityEngine.UIElements;

namespace SymeVex.UIToolkit.NativeWindow
{
    /// <summary>
    /// UI Toolkit を別ウィンドウへ「デタッチ」描画するためのオフスクリーン surface。
    /// メインパネルから退避したコンテントVisualElementを保持し、
    /// RenderTexture を targetTexture に持つ UIDocument を所有する。
    /// 入力は PanelSettings の ScreenToPanelSpaceFunction で差し替えるか、
    /// Inject* でパネル座標のイベントを直接送る。
    ///
    /// Usage:
    /// <code>
    /// var s = new DetachedPanelSurface("Monitor", 1280, 720, panelSettingsTemplate);
    /// s.SetContent(contentVisualElement);          // 退避したVisualElement
    /// s.ConfigureScreenSpaceInput(() => displayRectInScreenSpace);
    /// s.Dispose();
    /// </code>
    /// </summary>
    public sealed class DetachedPanelSurface : IDisposable
    {
        /// <summary>
        /// Every injected pointer event carries this one id, the last valid pointer id, and
        /// Dispatch looks up pointer capture under the same id, so a capture taken during an
        /// injected press also steers later injected moves.
        /// </summary>
        private static readonly int MousePointerId = PointerId.maxPointers - 1;

        /// <summary>
        /// Non-public PanelSettings field names read and written by CopyShaderFields; a name that
        /// does not exist on the running PanelSettings type is skipped.
        /// </summary>
        private static readonly string[] ShaderFields =
        {
            "m_AtlasBlitShader",
            "m_RuntimeShader",
            "m_RuntimeWorldShader",
            "m_SDFShader",
            "m_BitmapShader",
            "m_SpriteShader",
        };

        private readonly GameObject _go;
        private readonly UIDocument _document;
        private readonly PanelSettings _panelSettings;
        private RenderTexture _rt;
        private VisualElement _focusedContent;
        private bool _contentWasFocusable;
        private VisualElement _pointerUpContent;
        private EventCallback<PointerUpEvent> _pointerUpFocusCb;
        /// <summary>
        /// Time.frameCount of the last debug log; it starts at -1 so the very first call can log.
        /// </summary>
        private int _dbgFrame = -1;

        public RenderTexture RenderTexture => _rt;

        public VisualElement Root => _document.rootVisualElement;

        public int Width { get; private set; }

        public int Height { get; private set; }

        public bool DebugInput { get; set; }

        public DetachedPanelSurface(string name, int width, int height, PanelSettings template, Transform parent = null)
        {
            if (template == null)
            {
                throw new ArgumentNullException("template", "DetachedPanelSurface needs a template PanelSettings (for themeStyleSheet).");
            }

            // Sizes are clamped to at least 1 before the texture is created, so a width of 0
            // becomes 1.
            Width = Mathf.Max(1, width);
            Height = Mathf.Max(1, height);
            _rt = CreateRenderTexture(Width, Height);

            // The template is cloned so that it stays untouched; the clone is owned by this
            // surface and destroyed in Dispose.
            _panelSettings = UnityEngine.Object.Instantiate(template);
            _panelSettings.name = "DetachedPanelSettings (" + name + ")";
            _panelSettings.targetTexture = _rt;
            // ConstantPixelSize at scale 1 makes one panel unit equal one texture pixel, which the
            // u * Width mapping in ConfigureScreenSpaceInput relies on.
            _panelSettings.scaleMode = PanelScaleMode.ConstantPixelSize;
            _panelSettings.scale = 1f;
            _panelSettings.sortingOrder = 10000f;
            _panelSettings.clearColor = true;
            _panelSettings.colorClearValue = new Color(0.12f, 0.12f, 0.13f, 1f);
            // Reapplies the template's non-null private shader references onto the clone through
            // reflection.
            CopyShaderFields(template, _panelSettings);

            _go = new GameObject("DetachedSurface (" + name + ")");
            if (parent != null)
            {
                _go.transform.SetParent(parent, false);
            }
            // The UIDocument is added and given the cloned settings while the GameObject is
            // inactive, so the document becomes active only once panelSettings is already set.
            _go.SetActive(false);
            _document = _go.AddComponent<UIDocument>();
            _document.panelSettings = _panelSettings;
            _go.SetActive(true);

            // Until ConfigureScreenSpaceInput runs, every screen position maps to NaN, the same
            // value used for positions outside the display, so real mouse input does not land on
            // this panel.
            _panelSettings.SetScreenToPanelSpaceFunction(_ => new Vector2(float.NaN, float.NaN));

            var root = _document.rootVisualElement;
            root.style.position = Position.Absolute;
            root.style.left = 0f;
            root.style.top = 0f;
            root.style.width = Width;
            root.style.height = Height;
        }

        /// <summary>
        /// A null list does nothing and null entries are skipped; duplicates are not checked.
        /// </summary>
        public void AddInheritedStyleSheets(IReadOnlyList<StyleSheet> sheets)
        {
            if (sheets == null) return;
            foreach (var sheet in sheets)
            {
                if (sheet != null)
                {
                    Root.styleSheets.Add(sheet);
                }
            }
        }

        public void SetContent(VisualElement content, VisualElement focusTarget = null)
        {
            // Detaching first lets the element come from another panel; Root.Clear below then
            // drops any element from an earlier SetContent call.
            content.RemoveFromHierarchy();
            content.style.position = Position.Absolute;
            content.style.left = 0f;
            content.style.top = 0f;
            content.style.width = Width;
            content.style.height = Height;

            Root.Clear();
            Root.Add(content);

            _focusedContent = focusTarget ?? content;
            // The original focusable flag is kept so Dispose can put it back.
            _contentWasFocusable = _focusedContent.focusable;
            _focusedContent.focusable = true;
            // Deferred by 50 ms; EnsureContentFocus does nothing while Root has no panel.
            Root.schedule.Execute(EnsureContentFocus).ExecuteLater(50);

            _pointerUpContent = content;
            // Each pointer-up on the content re-focuses the focus target if nothing on the panel
            // holds focus.
            _pointerUpFocusCb = _ => EnsureContentFocus();
            content.RegisterCallback(_pointerUpFocusCb, TrickleDown.NoTrickleDown);

            // Repaints immediately and once more 100 ms later.
            RefreshReparentedTextures(content);
            Root.schedule.Execute(() => RefreshReparentedTextures(content)).ExecuteLater(100);
        }

        /// <summary>
        /// Focuses the target only when the panel has no focused element, so a focused child such
        /// as a text field keeps its focus.
        /// </summary>
        private void EnsureContentFocus()
        {
            var panel = Root.panel;
            if (panel == null || _focusedContent == null) return;
            if (panel.focusController?.focusedElement == null)
            {
                _focusedContent.Focus();
            }
        }

        /// <summary>
        /// Marks the content and every element returned by the query dirty. It also reassigns each
        /// inline background image as a new StyleBackground from the same render texture, texture,
        /// sprite or vector image, checked in that order, with the first non-null one winning.
        /// </summary>
        private static void RefreshReparentedTextures(VisualElement content)
        {
            content.MarkDirtyRepaint();
            content.Query<VisualElement>().ForEach(e =>
            {
                e.MarkDirtyRepaint();
                var background = e.style.backgroundImage.value;
                if (background.renderTexture != null)
                {
                    e.style.backgroundImage = new StyleBackground(Background.FromRenderTexture(background.renderTexture));
                    return;
                }
                if (background.texture != null)
                {
                    e.style.backgroundImage = new StyleBackground(background.texture);
                    return;
                }
                if (background.sprite != null)
                {
                    e.style.backgroundImage = new StyleBackground(background.sprite);
                    return;
                }
                if (background.vectorImage != null)
                {
                    e.style.backgroundImage = new StyleBackground(background.vectorImage);
                }
            });
        }

        /// <summary>
        /// Returns early when the clamped size is unchanged, so Resize(0, 0) on a 1x1 surface does
        /// nothing.
        /// </summary>
        public void Resize(int width, int height)
        {
            width = Mathf.Max(1, width);
            height = Mathf.Max(1, height);
            if (width == Width && height == Height) return;

            Width = width;
            Height = height;

            var old = _rt;
            _rt = CreateRenderTexture(width, height);
            // The panel is pointed at the new texture before the old one is released, so it never
            // targets a released texture.
            _panelSettings.targetTexture = _rt;
            if (old != null)
            {
                old.Release();
            }
            if (old != null)
            {
                UnityEngine.Object.Destroy(old);
            }

            // The root and the content sized in SetContent are both resized to fill the new
            // texture.
            Root.style.width = Width;
            Root.style.height = Height;
            // Null until SetContent has run, and in that case only the root is resized.
            if (_pointerUpContent != null)
            {
                _pointerUpContent.style.width = Width;
                _pointerUpContent.style.height = Height;
            }
        }

        /// <summary>
        /// The rect delegate is called on every conversion, so the display rect can move between
        /// frames; an empty rect maps everything to NaN.
        /// </summary>
        public void ConfigureScreenSpaceInput(Func<Rect> getDisplayRectScreen)
        {
            _panelSettings.SetScreenToPanelSpaceFunction(screenPos =>
            {
                Rect rect = getDisplayRectScreen();
                if (rect.width <= 0f || rect.height <= 0f)
                {
                    DbgOncePerFrame(() => Debug.Log(string.Format("[Detached] s2p called, screen={0} rect EMPTY", screenPos)));
                    return new Vector2(float.NaN, float.NaN);
                }

                // The position comes in with y pointing down, while the rect is in screen space
                // with y pointing up. Example: with a 1080-high screen and y=1000, flippedY is 80.
                float flippedY = Screen.height - screenPos.y;
                // Example: rect (x 100, y 200, w 640, h 360), Screen.height 1080 and screenPos
                // (420, 700) give flippedY 380, u = 320/640 = 0.5 and v = 180/360 = 0.5, so on a
                // 1280x720 panel the result is (640, 360).
                float u = (screenPos.x - rect.xMin) / rect.width;
                float v = (flippedY - rect.yMin) / rect.height;
                bool inside = u >= 0f && u <= 1f && v >= 0f && v <= 1f;
                // v grows upward while panel y grows downward, so y is flipped back; v = 0.25 on a
                // 720-high panel gives y = 540.
                Vector2 panel = inside
                    ? new Vector2(u * Width, (1f - v) * Height)
                    : new Vector2(float.NaN, float.NaN);

                DbgOncePerFrame(() => Debug.Log(string.Format(
                    "[Detached] s2p screen={0} screenH={1} rect={2} uv=({3:F2},{4:F2}) inside={5} panel={6}",
                    screenPos, Screen.height, rect, u, v, inside, panel)));
                return panel;
            });
        }

        /// <summary>
        /// Logs at most once per frame, and only while DebugInput is true.
        /// </summary>
        private void DbgOncePerFrame(Action log)
        {
            if (!DebugInput) return;
            if (Time.frameCount == _dbgFrame) return;
            _dbgFrame = Time.frameCount;
            log();
        }

        /// <summary>
        /// Restores the NaN mapping set in the constructor, detaching real screen input again.
        /// </summary>
        public void ClearScreenSpaceInput()
        {
            _panelSettings.SetScreenToPanelSpaceFunction(_ => new Vector2(float.NaN, float.NaN));
        }

        /// <summary>
        /// The button value -1 marks a move with no button change, and pressedButtons is passed
        /// through as the caller's bitmask.
        /// </summary>
        public void InjectPointerMove(Vector2 panelPos, int pressedButtons, EventModifiers modifiers = EventModifiers.None)
        {
            var evt = PointerMoveEvent.GetPooled();
            SetPointerFields(evt, panelPos, -1, pressedButtons, modifiers);
            Dispatch(evt, panelPos);
        }

        public void InjectPointerDown(Vector2 panelPos, int button, EventModifiers modifiers = EventModifiers.None)
        {
            var evt = PointerDownEvent.GetPooled();
            // The pressed mask is built from the button index, so button 1 gives 2.
            SetPointerFields(evt, panelPos, button, 1 << button, modifiers);
            Dispatch(evt, panelPos);
        }

        public void InjectPointerUp(Vector2 panelPos, int button, EventModifiers modifiers = EventModifiers.None)
        {
            var evt = PointerUpEvent.GetPooled();
            // Reports no buttons held after the release.
            SetPointerFields(evt, panelPos, button, 0, modifiers);
            Dispatch(evt, panelPos);
        }

        /// <summary>
        /// Built from an IMGUI Event with the delta only on the y axis.
        /// </summary>
        public void InjectWheel(Vector2 panelPos, float delta)
        {
            var systemEvent = new Event
            {
                type = EventType.ScrollWheel,
                mousePosition = panelPos,
                delta = new Vector2(0f, delta),
            };
            Dispatch(WheelEvent.GetPooled(systemEvent), panelPos);
        }

        /// <summary>
        /// The target is, in order, the element capturing MousePointerId, the element picked at
        /// panelPos, or Root. Without a panel the pooled event is disposed instead of sent.
        /// </summary>
        private void Dispatch(EventBase e, Vector2 panelPos)
        {
            var panel = Root.panel;
            if (panel == null)
            {
                e.Dispose();
                return;
            }

            var target = PointerCaptureHelper.GetCapturingElement(panel, MousePointerId) as VisualElement
                         ?? panel.Pick(panelPos)
                         ?? Root;
            target.SendEvent(e);
        }

        /// <summary>
        /// Key events go to the focused element through DispatchToFocus, not to the pointer
        /// position.
        /// </summary>
        public void InjectKeyDown(char character, KeyCode keyCode, EventModifiers modifiers = EventModifiers.None)
        {
            var systemEvent = new Event
            {
                type = EventType.KeyDown,
                character = character,
                keyCode = keyCode,
                modifiers = modifiers,
            };
            DispatchToFocus(KeyDownEvent.GetPooled(systemEvent));
        }

        public void InjectKeyUp(char character, KeyCode keyCode, EventModifiers modifiers = EventModifiers.None)
        {
            var systemEvent = new Event
            {
                type = EventType.KeyUp,
                character = character,
                keyCode = keyCode,
                modifiers = modifiers,
            };
            DispatchToFocus(KeyUpEvent.GetPooled(systemEvent));
        }

        /// <summary>
        /// Returns false and sends nothing unless Control or Command is held, a text-editing
        /// element has focus and the key is X, C, V or A. In that case it sends a ValidateCommand
        /// and then an ExecuteCommand with the matching name, and returns true.
        /// </summary>
        public bool TryInjectTextEditCommand(KeyCode key, EventModifiers modifiers)
        {
            if ((modifiers & (EventModifiers.Control | EventModifiers.Command)) == 0) return false;

            var focused = Root.panel?.focusController?.focusedElement as VisualElement;
            if (focused == null || !IsTextEditing(focused)) return false;

            string command;
            switch (key)
            {
                case KeyCode.X:
                    command = "Cut";
                    break;
                case KeyCode.C:
                    command = "Copy";
                    break;
                case KeyCode.V:
                    command = "Paste";
                    break;
                case KeyCode.A:
                    command = "SelectAll";
                    break;
                default:
                    command = null;
                    break;
            }
            if (command == null) return false;

            focused.SendEvent(ValidateCommandEvent.GetPooled(new Event { type = EventType.ValidateCommand, commandName = command }));
            focused.SendEvent(ExecuteCommandEvent.GetPooled(new Event { type = EventType.ExecuteCommand, commandName = command }));
            return true;
        }

        private static bool IsTextEditing(VisualElement e)
        {
            // Beyond TextField, any type whose name contains TextElement, TextInput or TextField
            // counts as text editing.
            if (e is TextField) return true;
            string typeName = e.GetType().Name;
            return typeName.Contains("TextElement") || typeName.Contains("TextInput") || typeName.Contains("TextField");
        }

        /// <summary>
        /// Falls back to Root's first child, which is the content placed by SetContent, and then to
        /// Root itself; without a panel the event is disposed.
        /// </summary>
        private void DispatchToFocus(EventBase e)
        {
            var panel = Root.panel;
            if (panel == null)
            {
                e.Dispose();
                return;
            }

            var target = panel.focusController?.focusedElement as VisualElement
                         ?? (Root.childCount > 0 ? Root[0] : Root);
            target.SendEvent(e);
        }

        private static void SetPointerFields(EventBase e, Vector2 panelPos, int button, int pressedButtons, EventModifiers modifiers = EventModifiers.None)
        {
            // Both position and localPosition get the panel position with z set to 0.
            var position = new Vector3(panelPos.x, panelPos.y, 0f);
            SetMember(e, "pointerId", MousePointerId);
            SetMember(e, "pointerType", "mouse");
            SetMember(e, "isPrimary", true);
            SetMember(e, "position", position);
            SetMember(e, "localPosition", position);
            SetMember(e, "button", button);
            SetMember(e, "pressedButtons", pressedButtons);
            SetMember(e, "modifiers", modifiers);
        }

        /// <summary>
        /// Walks the type and its base types for a property with any setter, public or not. Failing
        /// that, it looks for a field named m_ plus the capitalised name, so pointerId becomes
        /// m_PointerId, and then for the exact name. If nothing matches, it logs a warning and
        /// leaves the object unchanged.
        /// </summary>
        private static void SetMember(object obj, string name, object value)
        {
            const BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
            Type type = obj.GetType();

            for (Type t = type; t != null; t = t.BaseType)
            {
                var property = t.GetProperty(name, flags);
                if (property != null && property.GetSetMethod(true) != null)
                {
                    property.SetValue(obj, value);
                    return;
                }
            }

            for (Type t = type; t != null; t = t.BaseType)
            {
                var field = t.GetField("m_" + char.ToUpper(name[0]) + name.Substring(1), flags)
                            ?? t.GetField(name, flags);
                if (field != null)
                {
                    field.SetValue(obj, value);
                    return;
                }
            }

            Debug.LogWarning("[Detached] inject: member '" + name + "' not found on " + type.Name);
        }

        /// <summary>
        /// Restores the focusable flag and unregisters the pointer-up callback before destroying
        /// the GameObject, then the texture and the cloned settings.
        /// </summary>
        public void Dispose()
        {
            if (_focusedContent != null)
            {
                _focusedContent.focusable = _contentWasFocusable;
            }
            if (_pointerUpContent != null && _pointerUpFocusCb != null)
            {
                _pointerUpContent.UnregisterCallback(_pointerUpFocusCb, TrickleDown.NoTrickleDown);
            }
            if (_go != null)
            {
                UnityEngine.Object.Destroy(_go);
            }
            if (_rt != null)
            {
                _rt.Release();
                UnityEngine.Object.Destroy(_rt);
            }
            if (_panelSettings != null)
            {
                UnityEngine.Object.Destroy(_panelSettings);
            }
        }

        /// <summary>
        /// Copies only non-null template values, so a null in the template never clears a value
        /// already on the clone.
        /// </summary>
        private static void CopyShaderFields(PanelSettings from, PanelSettings to)
        {
            if (from == null || to == null) return;
            foreach (string fieldName in ShaderFields)
            {
                var field = typeof(PanelSettings).GetField(fieldName, BindingFlags.Instance | BindingFlags.NonPublic);
                if (field == null) continue;
                object value = field.GetValue(from);
                if (value != null)
                {
                    field.SetValue(to, value);
                }
            }
        }

        /// <summary>
        /// ARGB32 colour with a 24-bit depth buffer and no multisampling; Create allocates the
        /// texture right away.
        /// </summary>
        private static RenderTexture CreateRenderTexture(int w, int h)
        {
            var rt = new RenderTexture(w, h, 24, RenderTextureFormat.ARGB32)
            {
                name = "DetachedSurfaceRT",
                antiAliasing = 1,
            };
            rt.Create();
            return rt;
        }
    }
}
