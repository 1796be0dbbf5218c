/*
 * Hosts a browser view inside a UI Toolkit panel. An Image shows whatever texture UpdateTexture
 * pushes in, and pointer, wheel and key callbacks registered in the constructor turn UI events
 * into calls on the IWebView supplied by SetWebView. Pointer positions are converted to 0–1
 * coordinates relative to the image before they are forwarded. Every handler returns early until a
 * live view has been set, so the element can be built and laid out before the browser exists.
 * Layout changes resize the browser to the element's pixel size and report the new size through
 * OnResized.
 */
using UnityEngine;
using UnityEngine.UIElements;
using Vuplex.WebView;
using System;

namespace SymeVex.ModularSystemV2
{
    public class WebViewElement : VisualElement
    {
        // Vuplex Native WebView
        private IWebView webView;
        
        // Display
        private Image image;
        
        // Size tracking for resize
        private int webViewWidth;
        /// <summary>
        /// Width and height above hold the last size given to or sent to the browser;
        /// OnGeometryChanged compares rounded layout sizes against them so that Resize is called
        /// only when the pixel size really changes.
        /// </summary>
        private int webViewHeight;
        
        // Events for module communication
        public Action<string> OnUrlChanged;
        /// <summary>
        /// Raised after the browser has been resized, with the new rounded pixel width and height.
        /// </summary>
        public Action<int, int> OnResized;

        public WebViewElement()
        {
            // UI Setup
            style.flexGrow = 1;
            
            image = new Image();
            // The image fills the element and keeps the texture's aspect ratio inside it through
            // ScaleToFit.
            image.style.flexGrow = 1;
            image.scaleMode = ScaleMode.ScaleToFit;
            
            Add(image);
            
            // Pointer event handling
            RegisterCallback<PointerDownEvent>(OnPointerDown);
            RegisterCallback<PointerMoveEvent>(OnPointerMove);
            RegisterCallback<PointerUpEvent>(OnPointerUp);
            RegisterCallback<WheelEvent>(OnWheel);
            RegisterCallback<KeyDownEvent>(OnKeyDown);
            // GeometryChanged fires after layout, so browser resizing is driven by the element's
            // real on-screen size rather than by any size set in code.
            RegisterCallback<GeometryChangedEvent>(OnGeometryChanged);
            
            // Keyboard capture
            focusable = true;
            // focusable, set above, is what lets Focus() in OnPointerDown make this element the
            // target of later KeyDownEvents.
            AddToClassList("keyboard-capture"); 
        }
        
        // Set Vuplex WebView reference
        public void SetWebView(IWebView webView, int width, int height)
        {
            // Only stores the reference and a baseline size; a later geometry change to exactly
            // this size does not trigger a resize.
            this.webView = webView;
            this.webViewWidth = width;
            this.webViewHeight = height;
        }
        
        // Update texture from render texture
        public void UpdateTexture(RenderTexture texture)
        {
            // A null texture is ignored, so the image keeps showing its last frame instead of
            // going blank.
            if (texture != null)
            {
                image.image = texture;
                // A repaint is requested explicitly so the panel redraws with the texture's latest
                // contents on each call.
                image.MarkDirtyRepaint();
            }
        }
        
        /// <summary>
        /// Calculate normalized coordinates (0-1)
        /// </summary>
        private Vector2 LocalToNormalized(Vector2 localPos)
        {
            // Get display area
            Rect contentRect = image.contentRect;
            // Before the first layout the rect is zero-sized; returning (0,0) avoids dividing by
            // zero and sends input to the top-left corner.
            if (contentRect.width <= 0 || contentRect.height <= 0)
                return Vector2.zero;
            
            // Normalize
            float normalizedX = Mathf.Clamp01(localPos.x / contentRect.width);
            // Y is not flipped, so (0,0) is the image's top-left corner. For example, a point at
            // (300, 150) in a 600×300 rect gives (0.5, 0.5), and points outside the rect are
            // clamped to its edges.
            float normalizedY = Mathf.Clamp01(localPos.y / contentRect.height);
            
            return new Vector2(normalizedX, normalizedY);
        }
        
        // Pointer down
        private void OnPointerDown(PointerDownEvent evt)
        {
            // Input is ignored until SetWebView has supplied a view, and again once that view has
            // been disposed.
            if (webView == null || webView.IsDisposed) return;
            
            Vector2 normalizedPos = LocalToNormalized(evt.localPosition);
            
            // Views without separate down/up support get nothing on press; OnPointerUp sends them
            // a Click instead.
            if (webView is IWithPointerDownAndUp pointerDownUp)
            {
                pointerDownUp.PointerDown(normalizedPos);
            }
            
            // Taking focus here is what routes later key presses to OnKeyDown. Stopping
            // propagation keeps ancestors from also handling the press.
            Focus();
            evt.StopPropagation();
        }
        
        // Pointer move
        private void OnPointerMove(PointerMoveEvent evt)
        {
            if (webView == null || webView.IsDisposed) return;
            Vector2 normalizedPos = LocalToNormalized(evt.localPosition);

            if (webView is IWithMovablePointer movablePointer)
            {
                // Moves are forwarded on every event, not only while a button is held. The event
                // is not stopped, so ancestors still receive it.
                movablePointer.MovePointer(normalizedPos, false);
            }
        }
        
        // Pointer up
        private void OnPointerUp(PointerUpEvent evt)
        {
            if (webView == null || webView.IsDisposed) return;
            
            Vector2 normalizedPos = LocalToNormalized(evt.localPosition);
            
            // Down/up-capable views complete the press begun in OnPointerDown. Other views get a
            // single Click at the release position, so a drag clicks where the pointer was let go.
            if (webView is IWithPointerDownAndUp pointerDownUp)
            {
                pointerDownUp.PointerUp(normalizedPos);
            }
            else
            {
                webView.Click(normalizedPos);
            }
            
            evt.StopPropagation();
        }
        
        // Scroll
        private void OnWheel(WheelEvent evt)
        {
            if (webView == null || webView.IsDisposed) return;

            Vector2 normalizedPos = LocalToNormalized(evt.localMousePosition);
            // Wheel deltas are scaled down before forwarding; a delta of (0, 3) becomes (0, 0.03).
            Vector2 scrollDelta = new Vector2(evt.delta.x * 0.01f, evt.delta.y * 0.01f);
            webView.Scroll(scrollDelta, normalizedPos);

            evt.StopPropagation();
        }
        
        // Keyboard
        private void OnKeyDown(KeyDownEvent evt)
        {
            if (webView == null || webView.IsDisposed) return;
            
            // F5, or R together with Ctrl or Command, reloads the page instead of sending the key
            // to it.
            if (evt.keyCode == KeyCode.F5 ||
                (evt.keyCode == KeyCode.R && HasActionModifier(evt)))
            {
                webView.Reload();
                evt.StopPropagation();
                return;
            }
            
            // Any modified chord returns here, so Ctrl+letter never falls through as typed text;
            // only Ctrl+Alt (AltGr) with no key name found falls through to the character path.
            if (evt.ctrlKey || evt.commandKey || evt.altKey)
            {
                KeyModifier modifier = ToKeyModifier(evt);
                // Named keys are tried first, then letters and digits. For example, Ctrl+Shift+A
                // gives "A" with Shift|Control, and Ctrl+Left gives "ArrowLeft"; punctuation
                // yields null.
                string modifiedKeyName = ConvertKeyCode(evt.keyCode) ?? PrintableKeyName(evt.keyCode, evt.shiftKey);
                if (!string.IsNullOrEmpty(modifiedKeyName) &&
                    webView is IWithKeyDownAndUp keyDownUp)
                {
                    // Sent as a press followed at once by a release, because no key-up event is
                    // handled by this element.
                    keyDownUp.KeyDown(modifiedKeyName, modifier);
                    keyDownUp.KeyUp(modifiedKeyName, modifier);
                    evt.StopPropagation();
                }
                if (!string.IsNullOrEmpty(modifiedKeyName) || !(evt.ctrlKey && evt.altKey))
                    return;
            }
            
            // Printable characters go in as text, including Shift-produced ones and AltGr
            // characters that fell through above. '\0' and control characters are left to the
            // key-name path below.
            if (evt.character != '\0' && !char.IsControl(evt.character))
            {
                webView.HandleKeyboardInput(evt.character.ToString());
                evt.StopPropagation();
                return;
            }
            
            // Non-printing keys are sent by name; keys with no mapping are dropped and the event
            // keeps propagating.
            string keyName = ConvertKeyCode(evt.keyCode);
            if (!string.IsNullOrEmpty(keyName))
            {
                webView.SendKey(keyName);
                evt.StopPropagation();
            }
        }

        private static KeyModifier ToKeyModifier(KeyDownEvent evt)
        {
            KeyModifier modifier = KeyModifier.None;
            if (evt.shiftKey) modifier |= KeyModifier.Shift;
            if (evt.ctrlKey) modifier |= KeyModifier.Control;
            if (evt.altKey) modifier |= KeyModifier.Alt;
            if (evt.commandKey) modifier |= KeyModifier.Meta;
            return modifier;
        }

        /// <summary>
        /// Ctrl and Command both count as the action modifier, so the shortcut works with either
        /// key layout.
        /// </summary>
        private static bool HasActionModifier(KeyDownEvent evt)
        {
            return evt.ctrlKey || evt.commandKey;
        }

        /// <summary>
        /// Letters map by offset from A: KeyCode.C minus KeyCode.A is 2, giving 'c', or "C" when
        /// Shift is held. Top-row digits ignore Shift, so Ctrl+Shift+1 stays "1". Keypad digits and
        /// everything else return null.
        /// </summary>
        private static string PrintableKeyName(KeyCode keyCode, bool shift)
        {
            if (keyCode >= KeyCode.A && keyCode <= KeyCode.Z)
            {
                char letter = (char)('a' + (keyCode - KeyCode.A));
                return shift ? char.ToUpperInvariant(letter).ToString() : letter.ToString();
            }
            if (keyCode >= KeyCode.Alpha0 && keyCode <= KeyCode.Alpha9)
            {
                char digit = (char)('0' + (keyCode - KeyCode.Alpha0));
                return digit.ToString();
            }

            return null;
        }
        
        // KeyCode to Vuplex Key Name conversion
        private string ConvertKeyCode(KeyCode keyCode)
        {
            // Vuplex key names
            return keyCode switch
            {
                KeyCode.Backspace => "Backspace",
                KeyCode.Delete => "Delete",
                KeyCode.Tab => "Tab",
                KeyCode.Return => "Enter",
                KeyCode.Escape => "Escape",
                KeyCode.LeftArrow => "ArrowLeft",
                KeyCode.RightArrow => "ArrowRight",
                KeyCode.UpArrow => "ArrowUp",
                KeyCode.DownArrow => "ArrowDown",
                KeyCode.Home => "Home",
                KeyCode.End => "End",
                KeyCode.PageUp => "PageUp",
                KeyCode.PageDown => "PageDown",
                _ => null
            };
        }
        
        // Render size change
        private void OnGeometryChanged(GeometryChangedEvent evt)
        {
            // Geometry changes that arrive before SetWebView are skipped, so the browser keeps the
            // size passed to SetWebView until the layout changes again.
            if (webView == null || webView.IsDisposed) return;
            
            Rect newRect = evt.newRect;
            
            // Ignore small or invalid sizes
            if (newRect.width < 10f || newRect.height < 10f) return;
            
            // Layout sizes are fractional; a 640.4×360.6 rect becomes 640×361.
            int newWidth = Mathf.RoundToInt(newRect.width);
            int newHeight = Mathf.RoundToInt(newRect.height);
            
            // Resize only if changed
            if (newWidth != webViewWidth || newHeight != webViewHeight)
            {
                webViewWidth = newWidth;
                webViewHeight = newHeight;
                webView.Resize(newWidth, newHeight);
                OnResized?.Invoke(newWidth, newHeight);
            }
        }

        // UXML factory for use in UI Builder
        public new class UxmlFactory : UxmlFactory<WebViewElement, VisualElement.UxmlTraits>
        {

        }
    }
}
