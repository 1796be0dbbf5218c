/*
 * Runs a browser as a graph node. A Vuplex canvas prefab sits on a dedicated layer under an
 * offscreen orthographic camera that renders into cameraRenderTexture, and each Update copies that
 * texture into outputBuffer, which is published once on the render-texture port. The URL can come
 * from the input port, the control panel's URL field or saved data; every source goes through
 * currentUrl, which loads the page once the browser has finished initializing. CreateControlUI
 * builds a navigation bar and a WebViewElement that forwards user input to the browser, while
 * InitCustomUI shows the URL and a polled preview on the node. Save and load copy URL and
 * resolution between the reactive properties and WebViewModuleData, and OnModuleDestroy tears down
 * the created objects and textures.
 */
using Cysharp.Threading.Tasks;
using System;
using UnityEngine;
using UnityEngine.UIElements;
using UniRx;
using Vuplex.WebView;
using SymeVex.UIToolkit;

namespace SymeVex.ModularSystemV2
{
    [NodeCategory("Source", "WebView", "WebView", 2)]
    public class WebViewModule : OfficialPluginModule
    {
        [SerializeField] private WebViewModuleData webViewModuleData;
        
        // Input Ports
        [InputPort("URL", "URL", 0)]
        public StringInput urlInput = new StringInput(false);
        
        // Output Ports
        [OutputPort("Out", "Render Texture", 0)]
        public RenderTextureOutput renderTextureOutput = new RenderTextureOutput();
        
        // Runtime properties
        public ReactiveProperty<string> currentUrl = new ReactiveProperty<string>("https://www.shadertoy.com/");
        /// <summary>
        /// Fraction of the global output size used as the browser's render size; it is read when
        /// InitializeWebViewAsync runs, and the control panel's slider limits it to 0.25–1.0.
        /// </summary>
        public ReactiveProperty<float> resolution = new ReactiveProperty<float>(0.5f);
        
        // Vuplex WebView
        private CanvasWebViewPrefab canvasWebViewPrefab;
        
        // Capture camera
        private Camera webViewCamera;
        private Canvas webViewCanvas;
        private GameObject webViewContainer;
        /// <summary>
        /// Camera target at the scaled browser size, with a depth buffer.
        /// </summary>
        private RenderTexture cameraRenderTexture;
        /// <summary>
        /// Full-size texture handed to downstream nodes; Graphics.Blit stretches the smaller camera
        /// texture into it.
        /// </summary>
        private RenderTexture outputBuffer;
        
        // UI Element
        private WebViewElement webViewElement;
        
        // State
        private bool isInitialized = false;
        /// <summary>
        /// Set while a URL change comes from the browser itself, so the currentUrl subscription
        /// does not reload the page it has just navigated to.
        /// </summary>
        private bool suppressUrlLoad = false;
        /// <summary>
        /// Browser render size, computed in InitializeWebViewAsync and reused when a WebViewElement
        /// is attached later.
        /// </summary>
        private int scaledWidth;
        private int scaledHeight;

        protected override string PluginID => "WebModules";
        protected override string PluginName => "Web Modules";

        [Serializable]
        public class WebViewModuleData : PolymorphicModuleData
        {
            public string url = "https://www.google.com/";
            public float resolution = 0.5f;
        }

        /// <summary>
        /// Fills new data with defaults and pushes them into the reactive properties, so the
        /// properties and the saved data start out equal.
        /// </summary>
        protected override PolymorphicModuleData OnInitializeDerivedModuleData(string id)
        {
            webViewModuleData = new WebViewModuleData();
            webViewModuleData.moduleType = ModuleType.Normal;
            webViewModuleData.moduleID = id;
            webViewModuleData.url = "https://www.google.com/";
            webViewModuleData.resolution = 0.5f;
            
            // Before the browser exists, this assignment only records the URL;
            // InitializeWebViewAsync loads whatever currentUrl holds when it finishes.
            currentUrl.Value = webViewModuleData.url;
            resolution.Value = webViewModuleData.resolution;
            
            return webViewModuleData;
        }

        protected override bool TryLoadModuleData(PolymorphicModuleData baseData, string rawJson)
        {
            // Returns false when the stored data is not of this module's type, leaving the current
            // values untouched.
            if (PolymorphicModuleData.TryCast(baseData, rawJson, out WebViewModuleData data))
            {
                webViewModuleData = data;
                currentUrl.Value = webViewModuleData.url;
                resolution.Value = webViewModuleData.resolution;
                moduleData = webViewModuleData;
                return true;
            }
            return false;
        }

        protected override void OnSetupEvent()
        {
            // The output buffer uses the full global size and does not depend on the resolution
            // setting.
            int width = GlobalSettings.Instance.Global_x_width;
            int height = GlobalSettings.Instance.Global_y_height;
            
            // Pre-create output buffer with proper size so it's not null when passed to nodes
            outputBuffer = new RenderTexture(width, height, 0, RenderTextureFormat.ARGB32);
            outputBuffer.Create();
            
            // Initialize Vuplex WebView
            InitializeWebViewAsync().Forget();
            
            // URL input port handler
            urlInput.OnStringChanged.Subscribe(url =>
            {
                // An empty value from the port keeps the current URL.
                if (!string.IsNullOrEmpty(url))
                {
                    currentUrl.Value = url;
                }
            }).AddTo(this);
            
            // Current URL change handler
            currentUrl.Subscribe(url =>
            {
                // ReactiveProperty replays its current value on Subscribe; that first call comes
                // before isInitialized is true and does nothing. Browser-reported changes are
                // skipped through suppressUrlLoad.
                if (isInitialized && !suppressUrlLoad && !string.IsNullOrEmpty(url))
                {
                    canvasWebViewPrefab?.WebView?.LoadUrl(url);
                }
            }).AddTo(this);

            // Resolution change handler
            resolution.Subscribe(res =>
            {
                // Keeps the saved data in step with the slider; the browser's render size is not
                // changed here.
                webViewModuleData.resolution = res;
            }).AddTo(this);

            // Runs alongside initialization and does not wait for it.
            OutputTextureAsync().Forget();
        }
        
        private async UniTaskVoid InitializeWebViewAsync()
        {
             // Use resolution parameter
             int width = GlobalSettings.Instance.Global_x_width;
             int height = GlobalSettings.Instance.Global_y_height;
             // For example, a 1920×1080 global size at resolution 0.5 gives a 960×540 browser
             // render size.
             scaledWidth = Mathf.RoundToInt(width * resolution.Value);
             scaledHeight = Mathf.RoundToInt(height * resolution.Value);
             
             // Create container for all WebView components
             webViewContainer = new GameObject("WebViewContainer");
             // Parenting everything under one object tied to this module lets OnModuleDestroy
             // remove the whole set in one call.
             webViewContainer.transform.SetParent(transform);
             
             // Create output render texture for camera capture
             cameraRenderTexture = new RenderTexture(scaledWidth, scaledHeight, 24, RenderTextureFormat.ARGB32);
             cameraRenderTexture.Create();
             
             // Create capture camera
             var cameraObj = new GameObject("WebViewCamera");
             cameraObj.transform.SetParent(webViewContainer.transform);
             webViewCamera = cameraObj.AddComponent<Camera>();
             
             webViewCamera.cullingMask = 1 << 7; // WebView Layer
             webViewCamera.clearFlags = CameraClearFlags.SolidColor;
             webViewCamera.backgroundColor = Color.clear;
             webViewCamera.orthographic = true;
             // Orthographic size is half the view height in world units, so one unit spans one
             // pixel of the target texture vertically.
             webViewCamera.orthographicSize = scaledHeight / 2f;
             webViewCamera.nearClipPlane = 0.1f;
             webViewCamera.farClipPlane = 100f;
             webViewCamera.targetTexture = cameraRenderTexture;
             // A low depth places this camera early in the camera rendering order.
             webViewCamera.depth = -100;
             
             // Create Canvas for WebView
             var canvasObj = new GameObject("WebViewCanvas");
             canvasObj.transform.SetParent(webViewContainer.transform);
             canvasObj.layer = 7; // WebView Layer
             webViewCanvas = canvasObj.AddComponent<Canvas>();
             // ScreenSpaceCamera makes the canvas fill this camera's view, so it is drawn into
             // cameraRenderTexture rather than onto the game screen.
             webViewCanvas.renderMode = RenderMode.ScreenSpaceCamera;
             webViewCanvas.worldCamera = webViewCamera;
             webViewCanvas.planeDistance = 10f;
             
             var scaler = canvasObj.AddComponent<UnityEngine.UI.CanvasScaler>();
             scaler.uiScaleMode = UnityEngine.UI.CanvasScaler.ScaleMode.ScaleWithScreenSize;
             scaler.referenceResolution = new Vector2(scaledWidth, scaledHeight);
             scaler.matchWidthOrHeight = 0.5f;
             
             canvasObj.AddComponent<UnityEngine.UI.GraphicRaycaster>();
             
             // Create CanvasWebViewPrefab as child of Canvas
             canvasWebViewPrefab = CanvasWebViewPrefab.Instantiate();
             canvasWebViewPrefab.transform.SetParent(webViewCanvas.transform, false);
             canvasWebViewPrefab.KeyboardEnabled = true;
             
             // Configure prefab
             canvasWebViewPrefab.Resolution = 1.0f; // Use canvas resolution
             
             // Set rect transform to fill canvas
             var rectTransform = canvasWebViewPrefab.GetComponent<RectTransform>();
             // Stretched anchors with zero offsets make the prefab fill the whole canvas and so
             // the whole camera texture.
             rectTransform.anchorMin = Vector2.zero;
             rectTransform.anchorMax = Vector2.one;
             rectTransform.offsetMin = Vector2.zero;
             rectTransform.offsetMax = Vector2.zero;
             rectTransform.localScale = Vector3.one;
             
             // Wait for WebView to initialize
             await canvasWebViewPrefab.WaitUntilInitialized();
             
             // Load initial URL
             if (canvasWebViewPrefab.WebView != null)
             {
                 // Loads the URL currentUrl holds now, which covers values set by loaded data or
                 // the port while initialization was pending. If WebView is null, isInitialized
                 // stays false, so neither URL loading nor the Update copy ever starts.
                 canvasWebViewPrefab.WebView.LoadUrl(currentUrl.Value);
                 isInitialized = true;
                 
                 // Update WebViewElement reference if it exists
                 webViewElement?.SetWebView(
                     canvasWebViewPrefab.WebView, 
                     scaledWidth, 
                     scaledHeight
                 );
             }
        }


        /// <summary>
        /// Publishes the buffer once, 30 frames after setup. Consumers receive the same texture
        /// object that Update blits into every frame, so they see new frames without further
        /// notifications.
        /// </summary>
        private async UniTaskVoid OutputTextureAsync()
        {
            // Wait a number of frames before publishing the output buffer
            await UniTask.DelayFrame(30);
            renderTextureOutput.OnNext(outputBuffer);
        }

        void Update()
        {
            // Update output by blitting camera render texture to output buffer
            if (isInitialized && cameraRenderTexture != null && outputBuffer != null)
            {
                // The two textures differ in size, and Blit scales the source to fill the
                // destination.
                Graphics.Blit(cameraRenderTexture, outputBuffer);
                
                // Update WebView element texture
                webViewElement?.UpdateTexture(cameraRenderTexture);
            }
        }

        /// <summary>
        /// Node body with a URL label and a small preview; both subscriptions end with this module
        /// through AddTo.
        /// </summary>
        public override void InitCustomUI()
        {
            var content = new VisualElement();
            content.AddToClassList("non-draggable-node-ui");
            content.style.flexDirection = FlexDirection.Column;
            
            // Display current URL
            var urlLabel = new Label();
            urlLabel.style.fontSize = 10;
            urlLabel.style.unityTextAlign = TextAnchor.MiddleLeft;
            urlLabel.style.overflow = Overflow.Hidden;
            urlLabel.style.textOverflow = TextOverflow.Ellipsis;
            urlLabel.style.maxWidth = 180;
            
            currentUrl.Subscribe(url =>
            {
                urlLabel.text = url;
            }).AddTo(this);
            
            content.Add(urlLabel);
            
            // Live preview
            var preview = new Image();
            preview.style.width = 180;
            preview.style.height = 100;
            preview.scaleMode = ScaleMode.ScaleToFit;
            
            // Refresh preview texture periodically
            Observable.Interval(TimeSpan.FromMilliseconds(100))
                .Subscribe(_ =>
                {
                    // The preview polls every 100 ms rather than every frame and stays empty until
                    // the camera texture exists.
                    if (cameraRenderTexture != null)
                    {
                        preview.image = cameraRenderTexture;
                        preview.MarkDirtyRepaint();
                    }
                })
                .AddTo(this);
            
            content.Add(preview);
            
            GeneratedNode.AddContent(content);
        }
        
        /// <summary>
        /// Builds a new panel on each call and replaces webViewElement, so only the newest panel
        /// gets texture updates and the late SetWebView from InitializeWebViewAsync.
        /// </summary>
        public override VisualElement CreateControlUI()
        {
            var root = new VisualElement
            {
                style = 
                {
                    flexDirection = FlexDirection.Column,
                    flexGrow = 1
                }
            };
            
            // Navigation bar
            var navBar = new VisualElement();
            navBar.style.flexDirection = FlexDirection.Row;
            navBar.style.height = 30;
            navBar.style.marginBottom = 4;
            
            // Back button
            var backButton = new Button(() => canvasWebViewPrefab?.WebView?.GoBack())
            {
                text = "←"
            };
            backButton.style.width = 30;
            navBar.Add(backButton);
            
            // Forward button
            var forwardButton = new Button(() => canvasWebViewPrefab?.WebView?.GoForward())
            {
                text = "→"
            };
            forwardButton.style.width = 30;
            navBar.Add(forwardButton);
            
            // Reload button
            var reloadButton = new Button(() => canvasWebViewPrefab?.WebView?.Reload())
            {
                text = "↻"
            };
            reloadButton.style.width = 30;
            navBar.Add(reloadButton);
            
            // URL input
            var urlField = new TextField()
            {
                style = { flexGrow = 1 }
            };
            // The field starts with the current URL; the subscription below keeps it in step
            // without raising its own change events.
            urlField.value = currentUrl.Value;
            
            // Load URL on Enter key
            urlField.RegisterCallback<KeyDownEvent>(evt =>
            {
                // Only Enter commits the typed text, which loads through the currentUrl
                // subscription. Entering the same URL again does not reload, because
                // ReactiveProperty skips equal values.
                if (evt.keyCode == KeyCode.Return)
                {
                    currentUrl.Value = urlField.value;
                }
            });
            
            currentUrl.Subscribe(url =>
            {
                urlField.SetValueWithoutNotify(url);
            }).AddTo(this);
            
            navBar.Add(urlField);
            
            root.Add(navBar);
            
            // WebView display using WebViewElement
            webViewElement = new WebViewElement();
            webViewElement.style.flexGrow = 1;
            webViewElement.style.minHeight = 400;
            
            // Set WebView reference if initialized
            if (canvasWebViewPrefab?.WebView != null)
            {
                // If the browser is already up it is attached now; otherwise
                // InitializeWebViewAsync attaches it when it finishes.
                webViewElement.SetWebView(
                    canvasWebViewPrefab.WebView, 
                    scaledWidth, 
                    scaledHeight
                );
            }
            
            // Update URL bar when WebView navigates
            webViewElement.OnUrlChanged = (newUrl) =>
            {
                // Marks the change as browser-originated so the URL display updates without
                // loading the same page again; the finally block clears the flag even if a
                // subscriber throws.
                suppressUrlLoad = true;
                try
                {
                    currentUrl.Value = newUrl;
                }
                finally
                {
                    suppressUrlLoad = false;
                }
            };
            
            root.Add(webViewElement);

            // Resolution Slider
            var sliderRow = ModuleUIHelper.CreateSlider(resolution, this, 0.25f, 1.0f);
            sliderRow.label = "Resolution";
            sliderRow.showInputField = true;
            root.Add(sliderRow);
            
            return root;
        }

        // Save current url
        protected override PolymorphicModuleData GetDerivedModuleData(PolymorphicModuleData md)
        {
            // The cast requires md to be this module's data type. URL and resolution are copied
            // from the live properties, so saving captures the page currently shown.
            webViewModuleData = (WebViewModuleData)md;
            webViewModuleData.url = currentUrl.Value;
            webViewModuleData.resolution = resolution.Value;
            md = webViewModuleData;
            return md;
        }
        
        protected override void OnModuleDestroy()
        {
            // Destroy Vuplex WebView
            if (canvasWebViewPrefab != null)
            {
                // Nulling the field after Destroy turns the navigation buttons' null-conditional
                // calls into no-ops.
                canvasWebViewPrefab.Destroy();
                canvasWebViewPrefab = null;
            }
            
            // Destroy container and all child objects
            if (webViewContainer != null)
            {
                UnityEngine.Object.Destroy(webViewContainer);
                webViewContainer = null;
            }
            
            // Release render textures
            if (cameraRenderTexture != null)
            {
                // Release frees the texture's GPU memory at once, before the object itself is
                // destroyed.
                cameraRenderTexture.Release();
                UnityEngine.Object.Destroy(cameraRenderTexture);
            }
            if (outputBuffer != null)
            {
                outputBuffer.Release();
                UnityEngine.Object.Destroy(outputBuffer);
            }
        }
    }
}
