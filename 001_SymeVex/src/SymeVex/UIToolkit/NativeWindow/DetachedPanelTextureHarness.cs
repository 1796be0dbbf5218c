using System;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.UIElements;

namespace SymeVex.UIToolkit.NativeWindow
{
    /// <summary>
    /// Proof on the SYNAPSE-sim (NOT UWC): detach a real UI Toolkit panel to a Unity
    /// RenderTexture, project it onto a uGUI RawImage, and run it interactively via
    /// SetScreenToPanelSpaceFunction. Drag the test boxes in the texture (primary acceptance),
    /// F9 toggles the display canvas.
    /// </summary>
    public sealed class DetachedPanelTextureHarness : MonoBehaviour
    {
        [SerializeField] private int width = 400;
        [SerializeField] private int height = 300;
        [SerializeField] private Vector2 screenOffset = new Vector2(40, 40);
        [SerializeField] private KeyCode toggleKey = KeyCode.F9;
        [Tooltip("0b: drive the panel with synthetic injected events instead of SetScreenToPanelSpaceFunction (the native-window path).")]
        [SerializeField] private bool useInjection = true;

        private DetachedPanelSurface _surface;
        private Canvas _canvas;
        private RawImage _rawImage;
        private RectTransform _rawRect;

        private void Start()
        {
            var template = FindTemplatePanelSettings();
            if (template == null)
            {
                Debug.LogError("[Step0] No PanelSettings found in scene (need one as theme template). Aborting.");
                enabled = false;
                return;
            }

            _surface = new DetachedPanelSurface("Step0", width, height, template, transform);
            _surface.DebugInput = true;
            _surface.SetContent(BuildTestContent(), null);
            BuildDisplayCanvas();

            if (useInjection)
            {
                // Synthetic injection; no screen-space → panel-space function at all.
                Debug.Log("[Step0] Ready (INJECTION / 0b). Drag the boxes; synthetic events drive the panel.");
                return;
            }
            _surface.ConfigureScreenSpaceInput(GetRawImageScreenRect);
            Debug.Log("[Step0] Ready (s2p / 0a). Drag the boxes in the texture; F9 toggles.");
        }

        private void Update()
        {
            if (Input.GetKeyDown(toggleKey) && _canvas != null)
                _canvas.gameObject.SetActive(!_canvas.gameObject.activeSelf);

            if (useInjection) DriveInjection();
        }

        // Hand-written pointer→event injection (the function that becomes PointerDown/
        // Move/Up FORWARDING events when the whole-screen capture goes native). RenderTexture
        // space is PanelSettings' coordinate space here (scaleMode ConstantPixelSize, scale 1),
        // so the panel-space position is just the mouse-over-RawImage u/v scaled to the texture.
        private void DriveInjection()
        {
            if (_canvas == null || !_canvas.gameObject.activeSelf) return;
            // Input is forwarded only while the cursor lies over the visible RawImage; outside it
            // only a button release is passed on, so a drag still ends.
            if (!TryMouseToPanel(out var panelPos))
            {
                if (Input.GetMouseButtonUp(0)) _surface.InjectPointerUp(panelPos, 0, EventModifiers.None);
                return;
            }
            if (Input.GetMouseButtonDown(0)) _surface.InjectPointerDown(panelPos, 0, EventModifiers.None);
            // The move is sent every frame with the left-button mask so a drag follows the cursor
            // between the down and the up.
            _surface.InjectPointerMove(panelPos, Input.GetMouseButton(0) ? 1 : 0, EventModifiers.None);
            if (Input.GetMouseButtonUp(0)) _surface.InjectPointerUp(panelPos, 0, EventModifiers.None);
        }

        private bool TryMouseToPanel(out Vector2 panelPos)
        {
            panelPos = default;
            // The rect is zero while the canvas is hidden, which the size check below turns into a
            // refusal.
            var r = GetRawImageScreenRect(); // zero when hidden → 0-dim guard
            if (r.width <= 0f || r.height <= 0f) return false;
            Vector2 m = Input.mousePosition;
            float u = (m.x - r.xMin) / r.width;
            float v = (m.y - r.yMin) / r.height;
            if (u < 0f || u > 1f || v < 0f || v > 1f) return false;
            // Screen v grows upward but panel y grows downward, hence the flip; e.g. v = 0.25 over
            // a 300-high panel gives y = 225.
            panelPos = new Vector2(u * width, (1f - v) * height);
            return true;
        }

        private void OnDestroy()
        {
            _surface?.Dispose();
            if (_canvas != null) Destroy(_canvas.gameObject);
        }

        private void BuildDisplayCanvas()
        {
            var go = new GameObject("Step0DisplayCanvas");
            go.transform.SetParent(transform, false);
            _canvas = go.AddComponent<Canvas>();
            _canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            // Just under the short maximum so the test image sits above other overlay canvases.
            _canvas.sortingOrder = 32760; // top-most (32767 reserved for the cursor)
            go.AddComponent<GraphicRaycaster>();

            var imgGo = new GameObject("RT");
            imgGo.transform.SetParent(go.transform, false);
            _rawImage = imgGo.AddComponent<RawImage>();
            _rawImage.texture = _surface.RenderTexture;
            // The RawImage takes no uGUI raycasts; input reaches the panel only through injection
            // or the screen-space function.
            _rawImage.raycastTarget = false;   // our SetScreenToPanelSpaceFunction handles input

            _rawRect = _rawImage.rectTransform;
            _rawRect.anchorMin = _rawRect.anchorMax = new Vector2(0, 0);
            _rawRect.pivot = new Vector2(0, 0);
            _rawRect.sizeDelta = new Vector2(width, height);
            _rawRect.anchoredPosition = screenOffset;
        }

        private Rect GetRawImageScreenRect()
        {
            if (_rawRect == null || _canvas == null || !_canvas.gameObject.activeSelf) return Rect.zero;
            var c = new Vector3[4];
            _rawRect.GetWorldCorners(c);
            // For Screen Space Overlay canvases, world corners are already screen pixels.
            return new Rect(c[0].x, c[0].y, c[2].x - c[0].x, c[2].y - c[0].y);
        }

        /// <summary>Build the interactive test content: two draggable boxes + a text field.</summary>
        private VisualElement BuildTestContent()
        {
            var root = new VisualElement();
            root.style.backgroundColor = new Color(0.10f, 0.10f, 0.11f, 1f);

            var title = new Label("Detached panel (rendered to texture)");
            title.style.color = Color.white;
            title.style.fontSize = 12;
            title.style.marginLeft = 8; title.style.marginTop = 6;
            root.Add(title);

            AddDraggableBox(root, new Vector2(40, 50), new Color(0.25f, 0.50f, 0.85f), "drag me");
            AddDraggableBox(root, new Vector2(180, 120), new Color(0.85f, 0.40f, 0.35f), "me too");

            var field = new TextField("name");
            field.style.position = Position.Absolute;
            field.style.left = 40; field.style.bottom = 20; field.style.width = 200;
            root.Add(field);

            return root;
        }

        private static void AddDraggableBox(VisualElement parent, Vector2 pos, Color color, string label)
        {
            var box = new VisualElement();
            box.style.position = Position.Absolute;
            box.style.left = pos.x; box.style.top = pos.y;
            box.style.width = 100; box.style.height = 60;
            box.style.backgroundColor = color;
            box.style.borderTopLeftRadius = box.style.borderTopRightRadius =
                box.style.borderBottomLeftRadius = box.style.borderBottomRightRadius = 4;
            var l = new Label(label);
            l.style.color = Color.white; l.style.fontSize = 11;
            l.style.marginLeft = 6; l.style.marginTop = 6;
            box.Add(l);

            bool dragging = false; Vector2 offset = Vector2.zero;
            box.RegisterCallback<PointerDownEvent>(e =>
            {
                Debug.Log($"[Step0] box PointerDown '{label}' local={e.localPosition} pos={e.position}");
                dragging = true;
                // Stored so the box keeps the same grab point under the cursor instead of jumping
                // its corner to it.
                offset = e.localPosition; // grab point within the box
                // Capturing the pointer keeps move and up events coming to this box even when the
                // cursor leaves it during a fast drag.
                box.CapturePointer(e.pointerId);
                box.BringToFront();
                e.StopPropagation();
            });
            box.RegisterCallback<PointerMoveEvent>(e =>
            {
                if (!dragging) return;
                var local = parent.WorldToLocal(e.position); // position is in panel space (RT px)
                box.style.left = local.x - offset.x;
                box.style.top = local.y - offset.y;
            });
            box.RegisterCallback<PointerUpEvent>(e =>
            {
                dragging = false;
                box.ReleasePointer(e.pointerId);
            });
            parent.Add(box);
        }

        private static PanelSettings FindTemplatePanelSettings()
        {
            // The first UIDocument with PanelSettings found serves as the theme template; its
            // choice among several is unspecified.
            foreach (var doc in UnityEngine.Object.FindObjectsByType<UIDocument>(FindObjectsSortMode.None))
                if (doc.panelSettings != null) return doc.panelSettings;
            return null;
        }
    }
}
