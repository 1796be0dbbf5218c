/*
 * Renders a title and artist line as HTML in an offscreen web view and publishes the result as a
 * render texture on the node's output port. Title and artist arrive from the input ports or from
 * the editor text fields and land in reactive properties. Each change writes through to the
 * serialized data object and rebuilds the page through UpdateContent. OnSetupEvent creates the
 * output buffer, starts the web view setup, wires the subscriptions and schedules a single output
 * emission. A dedicated camera renders the web view canvas into cameraRenderTexture, Update copies
 * that into outputBuffer each frame, and OnModuleDestroy tears down the objects and textures.
 */
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.UIElements;
using Cysharp.Threading.Tasks;
using System;
using Vuplex.WebView;
using UniRx;
using SymeVex.UIToolkit;

namespace SymeVex.ModularSystemV2
{
    [NodeCategory("Generator", "Overlay", "TextOverlay", 4, "TextOverlay", false, null)]
    public class TextOverlayModule : OfficialPluginModule
    {
        /// <summary>
        /// Serialized state stored with the module; customCSS holds the full stylesheet text, which
        /// starts as DefaultCSS for a new module.
        /// </summary>
        [System.Serializable]
        public class TextOverlayModuleData : PolymorphicModuleData
        {
            public string title = "";
            public string artist = "";
            public string customCSS = "";
        }

        // UI ports
        [InputPort("Title", "Title Text", 0)]
        public StringInput titleInput = new(false);

        [InputPort("Artist", "Artist Text", 1)]
        public StringInput artistInput = new(false);

        /// <summary>
        /// This port receives the same outputBuffer instance only once; consumers keep seeing new
        /// frames because Update refills that texture in place rather than replacing it.
        /// </summary>
        [OutputPort("Out", "Render Texture", 0)]
        public RenderTextureOutput renderTextureOutput = new();

        // Ê∞∏Á∂öÂåñ„Éá„Éº„Çø
        [SerializeField]
        TextOverlayModuleData moduleDataInstance;

        // Reactive properties
        public ReactiveProperty<string> title = new("");
        /// <summary>
        /// These properties hold the live values, and the data object is synced from them only in
        /// subscriptions and GetDerivedModuleData. UniRx pushes the current value to each new
        /// subscriber and skips assignments equal to the current value.
        /// </summary>
        public ReactiveProperty<string> artist = new("");
        public ReactiveProperty<string> customCSS = new("");

        // WebView
        private CanvasWebViewPrefab canvasWebViewPrefab;
        private Camera webViewCamera;
        private Canvas webViewCanvas;
        private GameObject webViewContainer;
        private RenderTexture cameraRenderTexture;
        private RenderTexture outputBuffer;
        /// <summary>
        /// Turns true only after the web view reports ready, and it gates both UpdateContent and
        /// the per-frame blit in Update.
        /// </summary>
        private bool isInitialized = false;
        /// <summary>
        /// The output size is read from global settings at setup; both textures and the canvas
        /// reference resolution use it.
        /// </summary>
        private int width;
        private int height;

        // Default CSS
        private const string DefaultCSS = @"
body {
    margin: 0;
    padding: 0;
    background: black;
    display: flex;
    flex-direction: column;
    justify-content: center;
    align-items: center;
    height: 100vh;
    font-family: 'Helvetica Neue', Arial, sans-serif;
    color: white;
    overflow: hidden;
}

.container {
    text-align: center;
    padding: 40px;
}

.title {
    font-size: 72px;
    font-weight: bold;
    margin-bottom: 20px;
    text-shadow: 0 0 20px rgba(255,255,255,0.5);
}

.artist {
    font-size: 48px;
    font-weight: 300;
    opacity: 0.8;
}
";

        protected override string PluginID
        {
            get { return "WebModules"; }
        }

        protected override string PluginName
        {
            get { return "Web Modules"; }
        }

        /// <summary>
        /// Builds fresh data for a new module, with an empty title and artist and DefaultCSS. It
        /// then mirrors those values into the reactive properties so the UI and the render start
        /// from the same state.
        /// </summary>
        protected override PolymorphicModuleData OnInitializeDerivedModuleData(string id)
        {
            moduleDataInstance = new TextOverlayModuleData();
            moduleDataInstance.moduleType = ModuleType.Normal;
            moduleDataInstance.moduleID = id;
            moduleDataInstance.title = "";
            moduleDataInstance.artist = "";
            moduleDataInstance.customCSS = DefaultCSS;

            title.Value = moduleDataInstance.title;
            artist.Value = moduleDataInstance.artist;
            customCSS.Value = moduleDataInstance.customCSS;

            return moduleDataInstance;
        }

        /// <summary>
        /// Returns false and changes nothing when the stored JSON does not cast to this data type.
        /// On success, an empty stored stylesheet is replaced by DefaultCSS in the reactive
        /// property, and the base moduleData field is pointed at the loaded instance.
        /// </summary>
        protected override bool TryLoadModuleData(PolymorphicModuleData baseData, string rawJson)
        {
            if (PolymorphicModuleData.TryCast<TextOverlayModuleData>(baseData, rawJson, out var dataInstance))
            {
                moduleDataInstance = dataInstance;

                title.Value = moduleDataInstance.title;
                artist.Value = moduleDataInstance.artist;
                customCSS.Value = string.IsNullOrEmpty(moduleDataInstance.customCSS) ? DefaultCSS : moduleDataInstance.customCSS;

                moduleData = moduleDataInstance;
                return true;
            }
            return false;
        }

        protected override void OnSetupEvent()
        {
            width = GlobalSettings.Instance.Global_x_width;
            height = GlobalSettings.Instance.Global_y_height;

            // Create output buffer
            outputBuffer = new RenderTexture(width, height, 0, RenderTextureFormat.ARGB32);
            outputBuffer.Create();

            // Initialize WebView asynchronously
            InitializeWebViewAsync().Forget();

            // „Éù„Éº„ÉàÈñì„ÅÆÊé•Á∂ö„ÇíÁõ£Ë¶ñÔºàInput Port -> ReactivePropertyÔºâ
            titleInput.OnStringChanged
                .Subscribe(t => title.Value = t ?? "")
                .AddTo(this);

            // Null strings from a port become empty strings, so the properties and EscapeHtml
            // never receive null.
            artistInput.OnStringChanged
                .Subscribe(a => artist.Value = a ?? "")
                .AddTo(this);

            // textÂ§âÊõ¥ÊôÇ„ÅÆÂá¶ÁêÜ
            title.Subscribe(t =>
            {
                // Subscribe fires at once with the current value, so each of these three handlers
                // runs right away, which requires moduleDataInstance to be set already.
                // UpdateContent then returns early because the web view is not ready, and
                // InitializeWebViewAsync does the first render instead.
                moduleDataInstance.title = t;
                UpdateContent();
            }).AddTo(this);

            artist.Subscribe(a =>
            {
                moduleDataInstance.artist = a;
                UpdateContent();
            }).AddTo(this);

            customCSS.Subscribe(css =>
            {
                moduleDataInstance.customCSS = css;
                UpdateContent();
            }).AddTo(this);

            // WebView„ÅåÂàùÊúüÂåñ„Åï„Çå„Åü„Çâ„ÄÅ„ÉÜ„ÇØ„Çπ„ÉÅ„É£„ÇíÂá∫Âäõ„Éù„Éº„Éà„Å´Ë®≠ÂÆö
            OutputTextureAsync().Forget();
        }

        /// <summary>
        /// Builds a private render rig under this module: a camera that draws only layer 7 into
        /// cameraRenderTexture, a screen-space-camera canvas on that layer, and a web view
        /// stretched to fill it. Everything before the await runs synchronously in the caller's
        /// frame, so the camera and texture exist as soon as setup returns.
        /// </summary>
        private async UniTaskVoid InitializeWebViewAsync()
        {
            // Create container
            webViewContainer = new GameObject("TextOverlayContainer");
            webViewContainer.transform.SetParent(transform);

            // Create camera for WebView rendering
            cameraRenderTexture = new RenderTexture(width, height, 24, RenderTextureFormat.ARGB32);
            cameraRenderTexture.Create();

            GameObject cameraObj = new GameObject("TextOverlayCamera");
            cameraObj.transform.SetParent(webViewContainer.transform);
            webViewCamera = cameraObj.AddComponent<Camera>();
            // The mask 1 << 7 selects only layer 7, which matches canvasObj.layer below, so this
            // camera sees the overlay canvas and nothing else in the scene.
            webViewCamera.cullingMask = 1 << 7;
            webViewCamera.clearFlags = CameraClearFlags.SolidColor;
            webViewCamera.backgroundColor = Color.black;
            webViewCamera.orthographic = true;
            // This is half the pixel height, for example 540 for a height of 1080, so the view
            // spans as many world units vertically as the texture has pixels.
            webViewCamera.orthographicSize = height / 2f;
            webViewCamera.nearClipPlane = 0.1f;
            webViewCamera.farClipPlane = 100f;
            webViewCamera.targetTexture = cameraRenderTexture;
            webViewCamera.depth = -100;

            // Create canvas
            GameObject canvasObj = new GameObject("TextOverlayCanvas");
            canvasObj.transform.SetParent(webViewContainer.transform);
            canvasObj.layer = 7;
            webViewCanvas = canvasObj.AddComponent<Canvas>();
            webViewCanvas.renderMode = RenderMode.ScreenSpaceCamera;
            webViewCanvas.worldCamera = webViewCamera;
            // The canvas sits 10 units in front of the camera, inside the 0.1 to 100 clip range
            // set above; outside that range nothing would be drawn.
            webViewCanvas.planeDistance = 10f;

            // Set canvas scaler
            var scaler = canvasObj.AddComponent<CanvasScaler>();
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            // With the reference resolution equal to the output size, the scaler's factor is 1
            // when the canvas matches that size.
            scaler.referenceResolution = new Vector2(width, height);
            scaler.matchWidthOrHeight = 0.5f;

            // Add graphic raycaster
            canvasObj.AddComponent<GraphicRaycaster>();

            // Instantiate CanvasWebViewPrefab
            canvasWebViewPrefab = CanvasWebViewPrefab.Instantiate();
            canvasWebViewPrefab.transform.SetParent(webViewCanvas.transform, false);
            canvasWebViewPrefab.KeyboardEnabled = false;
            canvasWebViewPrefab.Resolution = 1.0f;

            // Setup canvas web view
            var rectTransform = canvasWebViewPrefab.GetComponent<RectTransform>();
            // Anchors from 0 to 1 with zero offsets stretch the web view over the whole canvas.
            rectTransform.anchorMin = Vector2.zero;
            rectTransform.anchorMax = Vector2.one;
            rectTransform.offsetMin = Vector2.zero;
            rectTransform.offsetMax = Vector2.zero;
            rectTransform.localScale = Vector3.one;

            // Wait for initialization
            await canvasWebViewPrefab.WaitUntilInitialized();

            // If the web view is still null after waiting, isInitialized stays false, so neither
            // UpdateContent nor Update does anything for this module.
            if (canvasWebViewPrefab.WebView != null)
            {
                isInitialized = true;
                // This first render uses whatever values arrived while waiting, because earlier
                // change notifications were dropped by the isInitialized guard.
                UpdateContent();
            }
        }

        /// <summary>
        /// Regenerates the entire page and reloads it on every change of title, artist or CSS,
        /// rather than patching the existing page. Title and artist are escaped, the CSS goes into
        /// the style element as written, and an empty CSS value falls back to DefaultCSS.
        /// </summary>
        private void UpdateContent()
        {
            if (!isInitialized || canvasWebViewPrefab?.WebView == null)
                return;

            string inTitle = title.Value;
            string inArtist = artist.Value;
            string css = string.IsNullOrEmpty(customCSS.Value) ? DefaultCSS : customCSS.Value;

            // Escape HTML special characters
            string escapedTitle = EscapeHtml(inTitle);
            string escapedArtist = EscapeHtml(inArtist);

            string html = $@"
<!DOCTYPE html>
<html>
<head>
    <meta charset=""UTF-8"">
    <style>
{css}
    </style>
</head>
<body>
    <div class=""container"">
        <div class=""title"">{escapedTitle}</div>
        <div class=""artist"">{escapedArtist}</div>
    </div>
</body>
</html>";

            canvasWebViewPrefab.WebView.LoadHtml(html);
        }

        /// <summary>
        /// Replaces &amp; first so that entities produced by the later replacements are not escaped
        /// again. For example, "A&lt;B &amp; C" becomes "A&amp;lt;B &amp;amp; C", whereas doing
        /// &amp; last would turn &amp;lt; into &amp;amp;lt;. Null and empty input both return an
        /// empty string.
        /// </summary>
        private string EscapeHtml(string text)
        {
            if (string.IsNullOrEmpty(text))
                return "";

            return text
                .Replace("&", "&amp;")
                .Replace("<", "&lt;")
                .Replace(">", "&gt;")
                .Replace("\"", "&quot;")
                .Replace("'", "&#39;");
        }

        /// <summary>
        /// Once initialized, copies the camera's target into outputBuffer every frame. The camera
        /// target carries a 24-bit depth buffer and the published texture has none, so this blit is
        /// what fills the texture that consumers see.
        /// </summary>
        private void Update()
        {
            if (!isInitialized || cameraRenderTexture == null || outputBuffer == null)
                return;

            // Blit camera texture to output buffer
            Graphics.Blit(cameraRenderTexture, outputBuffer);
        }

        /// <summary>
        /// Hands outputBuffer to the port only once, after a fixed 30-frame delay that does not
        /// wait on isInitialized; later frames reach consumers through that same texture.
        /// </summary>
        private async UniTaskVoid OutputTextureAsync()
        {
            await UniTask.DelayFrame(30);

            renderTextureOutput.OnNext(outputBuffer);
        }

        /// <summary>
        /// Builds the node body: two truncating labels bound to title and artist, which show
        /// placeholders when empty, and a small preview refreshed every 100 ms.
        /// </summary>
        public override void InitCustomUI()
        {
            var mainUiContainer = new VisualElement();
            mainUiContainer.AddToClassList("non-draggable-node-ui");
            mainUiContainer.style.flexDirection = FlexDirection.Column;
            mainUiContainer.style.width = 180;

            // „É©„Éô„É´Ë°®Á§∫ÔºàReactiveProperty„ÅÆ„ÅøÔºâ
            var titleLabel = new Label();
            titleLabel.style.fontSize = 12;
            titleLabel.style.unityFontStyleAndWeight = FontStyle.Bold;
            titleLabel.style.unityTextAlign = TextAnchor.MiddleCenter;
            titleLabel.style.overflow = Overflow.Hidden;
            titleLabel.style.textOverflow = TextOverflow.Ellipsis;
            titleLabel.style.maxWidth = 180;
            titleLabel.style.whiteSpace = WhiteSpace.NoWrap;
            title.Subscribe(t => titleLabel.text = string.IsNullOrEmpty(t) ? "(No Title)" : t)
                .AddTo(this);
            mainUiContainer.Add(titleLabel);

            var artistLabel = new Label();
            artistLabel.style.fontSize = 10;
            artistLabel.style.unityTextAlign = TextAnchor.MiddleCenter;
            artistLabel.style.overflow = Overflow.Hidden;
            artistLabel.style.textOverflow = TextOverflow.Ellipsis;
            artistLabel.style.maxWidth = 180;
            artistLabel.style.whiteSpace = WhiteSpace.NoWrap;
            artistLabel.style.marginBottom = 4;
            artist.Subscribe(a => artistLabel.text = string.IsNullOrEmpty(a) ? "(No Artist)" : a)
                .AddTo(this);
            mainUiContainer.Add(artistLabel);


            var preview = new UnityEngine.UIElements.Image();
            preview.style.width = 180;
            preview.style.height = 100;
            preview.scaleMode = ScaleMode.ScaleToFit;
            preview.style.backgroundColor = new StyleColor(new Color(0, 0, 0, 1));

            // Polling assigns cameraRenderTexture, the camera's own target, rather than
            // outputBuffer; the null check covers the time before InitializeWebViewAsync creates
            // it.
            Observable.Interval(System.TimeSpan.FromMilliseconds(100))
                .Subscribe(_ =>
                {
                    if (cameraRenderTexture != null)
                    {
                        preview.image = cameraRenderTexture;
                        preview.MarkDirtyRepaint();
                    }
                })
                .AddTo(this);

            mainUiContainer.Add(preview);

            GeneratedNode.AddContent(mainUiContainer);
        }

        /// <summary>
        /// Builds the editor panel. Each text field writes its property on change, and each
        /// property pushes back with SetValueWithoutNotify, so port-driven or reset changes appear
        /// in the field without firing the callback again and looping.
        /// </summary>
        public override VisualElement CreateControlUI()
        {
            var controlUI = new VisualElement()
            {
                style =
                {
                    flexDirection = FlexDirection.Column,
                    flexGrow = 1,
                    maxWidth = 500,
                }
            };

            // Title Input
            var titleRow = new VisualElement();
            titleRow.style.flexDirection = FlexDirection.Row;
            titleRow.style.height = 24;
            titleRow.style.marginBottom = 4;

            var titleLabel = new Label("Title:");
            titleLabel.style.width = 50;
            titleLabel.style.unityTextAlign = TextAnchor.MiddleRight;
            titleLabel.style.marginRight = 8;
            titleRow.Add(titleLabel);

            var titleField = new TextField();
            titleField.style.flexGrow = 1;
            titleField.value = title.Value;
            titleField.RegisterValueChangedCallback((evt) =>
            {
                title.Value = evt.newValue;
            });
            title.Subscribe(t => titleField.SetValueWithoutNotify(t)).AddTo(this);
            titleRow.Add(titleField);

            controlUI.Add(titleRow);

            // Artist Input
            var artistRow = new VisualElement();
            artistRow.style.flexDirection = FlexDirection.Row;
            artistRow.style.height = 24;
            artistRow.style.marginBottom = 8;

            var artistLabel = new Label("Artist:");
            artistLabel.style.width = 50;
            artistLabel.style.unityTextAlign = TextAnchor.MiddleRight;
            artistLabel.style.marginRight = 8;
            artistRow.Add(artistLabel);

            var artistField = new TextField();
            artistField.style.flexGrow = 1;
            artistField.value = artist.Value;
            artistField.RegisterValueChangedCallback((evt) =>
            {
                artist.Value = evt.newValue;
            });
            artist.Subscribe(a => artistField.SetValueWithoutNotify(a)).AddTo(this);
            artistRow.Add(artistField);

            controlUI.Add(artistRow);

            var preview = new UnityEngine.UIElements.Image();
            preview.style.width = 400;
            preview.style.height = 225; // 16:9
            preview.scaleMode = ScaleMode.ScaleToFit;
            preview.style.backgroundColor = new StyleColor(new Color(0, 0, 0, 1));
            preview.style.marginBottom = 8;

            Observable.Interval(System.TimeSpan.FromMilliseconds(100))
                .Subscribe(_ =>
                {
                    if (cameraRenderTexture != null)
                    {
                        preview.image = cameraRenderTexture;
                        preview.MarkDirtyRepaint();
                    }
                })
                .AddTo(this);

            controlUI.Add(preview);

            // Custom CSS
            var cssLabel = new Label("Custom CSS:");
            cssLabel.style.marginBottom = 4;
            controlUI.Add(cssLabel);

            var cssField = new TextField();
            cssField.multiline = true;
            cssField.style.flexGrow = 1;  // ‚Üê  Ë¶™„ÅÆ controlUI „Çí flexGrow=1 „Å´„Åï„Åß„Å´Ë®≠ÂÆö„Åó„Å¶„ÅÑ„ÇãÁÇ∫
            cssField.style.minHeight = 200;
            cssField.style.whiteSpace = WhiteSpace.Normal;
            cssField.value = customCSS.Value;
            cssField.RegisterValueChangedCallback((evt) =>
            {
                customCSS.Value = evt.newValue;
            });
            customCSS.Subscribe(css => cssField.SetValueWithoutNotify(css)).AddTo(this);
            controlUI.Add(cssField);

            // Reset CSS button
            var resetButton = new UnityEngine.UIElements.Button(() =>
            {
                // Restoring the default triggers the customCSS subscriptions, so the field, the
                // stored data and the rendered page all update; if the value already equals
                // DefaultCSS, nothing fires.
                customCSS.Value = DefaultCSS;
            });
            resetButton.text = "Reset CSS to Default";
            resetButton.style.marginTop = 8;
            controlUI.Add(resetButton);

            return controlUI;
        }

        /// <summary>
        /// Copies the live reactive values into the data object passed in and adopts it as
        /// moduleDataInstance, so later writes from the subscriptions go to that same object. The
        /// cast throws if md is not a TextOverlayModuleData.
        /// </summary>
        protected override PolymorphicModuleData GetDerivedModuleData(PolymorphicModuleData md)
        {
            moduleDataInstance = (TextOverlayModuleData)md;

            moduleDataInstance.title = title.Value;
            moduleDataInstance.artist = artist.Value;
            moduleDataInstance.customCSS = customCSS.Value;

            md = moduleDataInstance;

            return md;
        }

        /// <summary>
        /// Tears down in dependency order: the web view first, then the container that holds the
        /// camera and canvas, then both textures. Each texture's GPU memory is freed with Release
        /// before the object itself is destroyed.
        /// </summary>
        protected override void OnModuleDestroy()
        {
            if (canvasWebViewPrefab != null)
            {
                canvasWebViewPrefab.Destroy();
                canvasWebViewPrefab = null;
            }

            if (webViewContainer != null)
            {
                Destroy(webViewContainer);
                webViewContainer = null;
            }

            if (cameraRenderTexture != null)
            {
                cameraRenderTexture.Release();
                Destroy(cameraRenderTexture);
            }

            if (outputBuffer != null)
            {
                outputBuffer.Release();
                Destroy(outputBuffer);
            }
        }
    }
}
