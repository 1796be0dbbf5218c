/*
 * Renders a web page from a configured URL off-screen and turns clicks on local file links in that
 * page into file paths that leave the node through an output port. The setup builds a hidden
 * camera and canvas on layer 7 that draw a Vuplex canvas web view into a RenderTexture. It then
 * loads currentUrl and injects a click script that posts matching link URLs back as messages
 * instead of following them. Those messages become local paths stored in lastFilePath and pushed
 * through filePathOutput. The currentUrl and resolution properties mirror the serialized data on
 * init, load and save. The node body polls the texture as a preview, and the control panel adds
 * navigation, a URL field, an interactive view and a resolution slider.
 */
using System;
using UnityEngine;
using UniRx;
using UnityEngine.UIElements;
using SymeVex.UIToolkit;
using System.IO;
using Vuplex.WebView;
using Cysharp.Threading.Tasks;
using Newtonsoft.Json;

namespace SymeVex.ModularSystemV2
{
    [NodeCategory("I/O", "Everything", "Everything Search", 0, "Everything")]
    public class EverythingModule : OfficialPluginModule
    {
        /// <summary>
        /// Serialized settings for this node; the field defaults match the starting values of the
        /// currentUrl and resolution properties.
        /// </summary>
        [Serializable]
        public class EverythingModuleData : PolymorphicModuleData
        {
            public string everythingUrl = "http://localhost/";
            public float resolution = 0.5f;

            public EverythingModuleData() { }
        }

        /// <summary>
        /// Typed view of the saved data; it is replaced on init, on a successful load and on every
        /// save.
        /// </summary>
        [SerializeField] private EverythingModuleData everythingModuleData = null;

        /// <summary>
        /// ファイル情報の出力（クリック結果）
        /// </summary>
        [OutputPort("FilePath", "File Path", 0)]
        public StringOutput filePathOutput = new();

        /// <summary>
        /// Home URL for the web view; the URL field updates it on Enter, and GetDerivedModuleData
        /// copies it into the saved data.
        /// </summary>
        public ReactiveProperty<string> currentUrl = new ReactiveProperty<string>("http://localhost/");
        /// <summary>
        /// Scale factor applied to the global screen size only when the web view is built, so later
        /// changes reach the saved data but not the existing texture.
        /// </summary>
        public ReactiveProperty<float> resolution = new ReactiveProperty<float>(0.5f);
        /// <summary>
        /// Empty until the first file click, so the label subscribers below can tell "nothing
        /// selected" apart from a real path.
        /// </summary>
        public ReactiveProperty<string> lastFilePath = new ReactiveProperty<string>("");

        protected override string PluginID => "WebModules";
        protected override string PluginName => "Web Modules";

        private CanvasWebViewPrefab canvasWebViewPrefab;
        private Camera webViewCamera;
        private Canvas webViewCanvas;
        private GameObject webViewContainer;
        private RenderTexture cameraRenderTexture;
        private WebViewElement webViewElement;
        private bool isInitialized = false;
        /// <summary>
        /// Computed once during setup, for example a 1920x1080 global size at 0.5 gives 960x540.
        /// </summary>
        private int scaledWidth;
        private int scaledHeight;

        /// <summary>
        /// Builds fresh default data and pushes its values into the reactive properties so the UI
        /// and the web view start from the same URL and scale.
        /// </summary>
        protected override PolymorphicModuleData OnInitializeDerivedModuleData(string id)
        {
            everythingModuleData = new EverythingModuleData();
            everythingModuleData.moduleType = ModuleType.Normal;
            everythingModuleData.moduleID = id;
            everythingModuleData.everythingUrl = "http://localhost/";
            everythingModuleData.resolution = 0.5f;

            currentUrl.Value = everythingModuleData.everythingUrl;
            resolution.Value = everythingModuleData.resolution;

            return everythingModuleData;
        }

        /// <summary>
        /// On a successful cast, copies the loaded values into the reactive properties and makes
        /// the cast data the base moduleData; on failure it returns false and leaves all state
        /// unchanged.
        /// </summary>
        protected override bool TryLoadModuleData(PolymorphicModuleData baseData, string rawJson)
        {
            if (PolymorphicModuleData.TryCast<EverythingModuleData>(baseData, rawJson, out var castedData))
            {
                everythingModuleData = castedData;
                currentUrl.Value = everythingModuleData.everythingUrl;
                resolution.Value = everythingModuleData.resolution;
                moduleData = everythingModuleData;
                return true;
            }
            return false;
        }

        /// <summary>
        /// Starts the web view setup without awaiting it, so the UI can be built before the view
        /// exists.
        /// </summary>
        protected override void OnSetupEvent()
        {
            InitializeWebViewAsync().Forget();

            // A UniRx ReactiveProperty emits its current value on subscribe, so this also writes
            // the present scale into the data at once; AddTo ties the subscription to this
            // component's lifetime.
            resolution.Subscribe(res =>
            {
                everythingModuleData.resolution = res;
            }).AddTo(this);
        }

        private async UniTaskVoid InitializeWebViewAsync()
        {
            int srcWidth = GlobalSettings.Instance.Global_x_width;
            int srcHeight = GlobalSettings.Instance.Global_y_height;
            // Rounded to whole pixels because the RenderTexture and canvas scaler need integer
            // sizes.
            scaledWidth = Mathf.RoundToInt(srcWidth * resolution.Value);
            scaledHeight = Mathf.RoundToInt(srcHeight * resolution.Value);

            // WebView用のコンテナ
            webViewContainer = new GameObject("EverythingWebViewContainer");
            webViewContainer.transform.SetParent(transform);

            // RenderTexture作成
            cameraRenderTexture = new RenderTexture(scaledWidth, scaledHeight, 24, RenderTextureFormat.ARGB32);
            cameraRenderTexture.Create();

            // カメラ作成
            var cameraGo = new GameObject("EverythingWebViewCamera");
            cameraGo.transform.SetParent(webViewContainer.transform);
            webViewCamera = cameraGo.AddComponent<Camera>();
            // Renders only layer 7, which is the layer the canvas below is put on, so no scene
            // objects enter the texture.
            webViewCamera.cullingMask = 1 << 7; // Layer 7をレンダリング
            webViewCamera.clearFlags = CameraClearFlags.SolidColor;
            webViewCamera.backgroundColor = Color.clear;
            webViewCamera.orthographic = true;
            // Half the pixel height, so the orthographic view spans scaledHeight units from top to
            // bottom.
            webViewCamera.orthographicSize = scaledHeight / 2f;
            webViewCamera.nearClipPlane = 0.1f;
            webViewCamera.farClipPlane = 100f;
            webViewCamera.targetTexture = cameraRenderTexture;
            // The camera draws only into its target texture, never to the screen.
            webViewCamera.depth = -100;

            // Canvas作成
            var canvasGo = new GameObject("EverythingWebViewCanvas");
            canvasGo.transform.SetParent(webViewContainer.transform);
            canvasGo.layer = 7;
            webViewCanvas = canvasGo.AddComponent<Canvas>();
            webViewCanvas.renderMode = RenderMode.ScreenSpaceCamera;
            webViewCanvas.worldCamera = webViewCamera;
            // Sits between the near clip of 0.1 and the far clip of 100, so the canvas is not
            // clipped.
            webViewCanvas.planeDistance = 10f;

            // CanvasScalerでCanvasサイズをRenderTextureに合わせる
            var canvasScaler = canvasGo.AddComponent<UnityEngine.UI.CanvasScaler>();
            canvasScaler.uiScaleMode = UnityEngine.UI.CanvasScaler.ScaleMode.ScaleWithScreenSize;
            // Reference resolution equals the texture size, so one canvas unit maps to one texture
            // pixel.
            canvasScaler.referenceResolution = new Vector2(scaledWidth, scaledHeight);
            canvasScaler.matchWidthOrHeight = 0.5f;

            // GraphicRaycaster追加
            canvasGo.AddComponent<UnityEngine.UI.GraphicRaycaster>();

            // WebView作成
            canvasWebViewPrefab = CanvasWebViewPrefab.Instantiate();
            // Passing false keeps the prefab's local layout instead of its world position.
            canvasWebViewPrefab.transform.SetParent(webViewCanvas.transform, false);
            canvasWebViewPrefab.KeyboardEnabled = true;
            canvasWebViewPrefab.Resolution = 1.0f;

            // RectTransform設定（Canvasいっぱいに広げる）
            var rectTransform = canvasWebViewPrefab.GetComponent<RectTransform>();
            rectTransform.anchorMin = Vector2.zero;
            rectTransform.anchorMax = Vector2.one;
            rectTransform.offsetMin = Vector2.zero;
            rectTransform.offsetMax = Vector2.zero;
            rectTransform.localScale = Vector3.one;

            // Everything after this point runs only once Vuplex reports the view is ready; if
            // WebView is still null, no page loads and isInitialized stays false, so Update does
            // nothing.
            await canvasWebViewPrefab.WaitUntilInitialized();

            if (canvasWebViewPrefab.WebView != null)
            {
                // The click script is registered before the first LoadUrl so it is already in
                // place on the first page.
                SetupClickHook();
                canvasWebViewPrefab.WebView.LoadUrl(currentUrl.Value);
                isInitialized = true;
                // Null if the control panel has not been opened yet; in that case CreateControlUI
                // hands the view over when it builds the element.
                webViewElement?.SetWebView(canvasWebViewPrefab.WebView, scaledWidth, scaledHeight);
            }
        }

        private void SetupClickHook()
        {
            canvasWebViewPrefab.WebView.PageLoadScripts.Add(@"
                document.addEventListener('click', (e) => {
                    const link = e.target.closest('a');
                    if (link && link.href) {
                        // フォルダアイコンがある場合は通常動作（フォルダを開く）
                        const icon = link.querySelector('img.icon');
                        if (icon && icon.src.endsWith('/folder.gif')) {
                            return;
                        }
                        
                        const url = link.href;
                        // localhost または 127.0.0.1 のリンクかチェック
                        if (url.match(/^https?:\/\/(localhost|127\.0\.0\.1)(:\d+)?\//)) {
                            const path = url.replace(/^https?:\/\/(localhost|127\.0\.0\.1)(:\d+)?\//, '');
                            // ドライブレターで始まる場合はファイルパスとみなす
                            if (/^[A-Za-z]%3A/.test(path) || /^[A-Za-z]:/.test(decodeURIComponent(path))) {
                                e.preventDefault();
                                e.stopPropagation();
                                window.vuplex.postMessage(url);
                            }
                        }
                    }
                }, true);
            ");

            // Each posted URL is converted to a path; empty results are ignored, so neither the
            // label nor the output port changes.
            canvasWebViewPrefab.WebView.MessageEmitted += (_, e) =>
            {
                var url = e.Value;
                var filePath = ConvertUrlToLocalPath(url);

                if (!string.IsNullOrEmpty(filePath))
                {
                    lastFilePath.Value = filePath;
                    filePathOutput.OnNext(filePath);
                    Debug.Log("[EverythingModule] File selected: " + filePath);
                }
            };
        }

        private string ConvertUrlToLocalPath(string url)
        {
            if (string.IsNullOrEmpty(url))
                return null;

            // http://localhost/C:/path/to/file.mp4 → C:/path/to/file.mp4
            // http://localhost/C:%5Cpath%5Cto%5Cfile.mp4 → C:\path\to\file.mp4
            var regex = new System.Text.RegularExpressions.Regex(@"^https?://(localhost|127\.0\.0\.1)(:\d+)?/");
            var path = regex.Replace(url, "");
            return Uri.UnescapeDataString(path);
        }

        /// <summary>
        /// Sends the camera texture to the interactive element every frame once setup has finished.
        /// </summary>
        private void Update()
        {
            if (!isInitialized || cameraRenderTexture == null)
                return;

            // Editor Preview: WebViewElementにテクスチャを送る
            webViewElement?.UpdateTexture(cameraRenderTexture);
        }

        public override void InitCustomUI()
        {
            var container = new VisualElement();
            container.AddToClassList("non-draggable-node-ui");
            container.style.flexDirection = FlexDirection.Column;

            var title = new Label("Everything Search");
            title.style.fontSize = 10;
            title.style.unityFontStyleAndWeight = FontStyle.Bold;
            container.Add(title);

            var pathLabel = new Label();
            pathLabel.style.fontSize = 9;
            pathLabel.style.unityTextAlign = TextAnchor.MiddleLeft;
            pathLabel.style.overflow = Overflow.Hidden;
            pathLabel.style.textOverflow = TextOverflow.Ellipsis;
            pathLabel.style.maxWidth = 180;
            pathLabel.text = "No file selected";
            // Fires at once with the empty start value, which is skipped so the placeholder stays;
            // afterwards only the file name is shown.
            lastFilePath.Subscribe(path =>
            {
                if (!string.IsNullOrEmpty(path))
                {
                    pathLabel.text = System.IO.Path.GetFileName(path);
                }
            }).AddTo(this);
            container.Add(pathLabel);

            // プレビュー用Image（WebViewのテクスチャを常時表示）
            var preview = new Image();
            preview.style.width = 180;
            preview.style.height = 100;
            preview.scaleMode = ScaleMode.ScaleToFit;
            // Polls every 100 ms because the texture is created asynchronously and may not exist
            // when this UI is built.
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
            container.Add(preview);

            GeneratedNode.AddContent(container);
        }

        /// <summary>
        /// Each call builds a new WebViewElement and replaces the field, so Update and setup always
        /// feed the most recently built panel.
        /// </summary>
        public override VisualElement CreateControlUI()
        {
            var container = new VisualElement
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

            var backButton = new Button(() => canvasWebViewPrefab?.WebView?.GoBack()) { text = "←" };
            backButton.style.width = 30;
            navBar.Add(backButton);

            var forwardButton = new Button(() => canvasWebViewPrefab?.WebView?.GoForward()) { text = "→" };
            forwardButton.style.width = 30;
            navBar.Add(forwardButton);

            var refreshButton = new Button(() => canvasWebViewPrefab?.WebView?.Reload()) { text = "↻" };
            refreshButton.style.width = 30;
            navBar.Add(refreshButton);

            // Reloads the stored home URL, not the page currently shown.
            var homeButton = new Button(() => canvasWebViewPrefab?.WebView?.LoadUrl(currentUrl.Value)) { text = "⌂" };
            homeButton.style.width = 30;
            navBar.Add(homeButton);

            var urlField = new TextField();
            urlField.style.flexGrow = 1;
            urlField.value = currentUrl.Value;
            // Only Enter commits the typed text to currentUrl and navigates; edits without Enter
            // are not saved.
            urlField.RegisterCallback<KeyDownEvent>(evt =>
            {
                if (evt.keyCode == KeyCode.Return)
                {
                    currentUrl.Value = urlField.value;
                    canvasWebViewPrefab?.WebView?.LoadUrl(currentUrl.Value);
                }
            });
            navBar.Add(urlField);

            container.Add(navBar);

            // Selected file path
            var pathBar = new VisualElement();
            pathBar.style.flexDirection = FlexDirection.Row;
            pathBar.style.marginBottom = 4;

            var pathLabel = new Label("Selected: ");
            pathLabel.style.width = 60;
            pathBar.Add(pathLabel);

            var pathValueLabel = new Label();
            pathValueLabel.style.flexGrow = 1;
            pathValueLabel.style.overflow = Overflow.Hidden;
            pathValueLabel.style.textOverflow = TextOverflow.Ellipsis;
            lastFilePath.Subscribe(path =>
            {
                pathValueLabel.text = string.IsNullOrEmpty(path) ? "None" : path;
            }).AddTo(this);
            pathBar.Add(pathValueLabel);

            container.Add(pathBar);

            // WebViewElement
            webViewElement = new WebViewElement();
            webViewElement.style.flexGrow = 1;
            webViewElement.style.minHeight = 400;

            // Handles the case where setup finished before the panel opened; otherwise
            // InitializeWebViewAsync makes this call when setup completes.
            if (canvasWebViewPrefab?.WebView != null)
            {
                webViewElement.SetWebView(canvasWebViewPrefab.WebView, scaledWidth, scaledHeight);
            }

            container.Add(webViewElement);

            // The slider is bound to the resolution property over the range 0.25 to 1.0.
            var slider = ModuleUIHelper.CreateSlider(resolution, this, 0.25f, 1.0f);
            slider.label = "Resolution";
            slider.showInputField = true;
            container.Add(slider);

            return container;
        }

        /// <summary>
        /// Copies the live URL and scale into the passed data; the direct cast throws if md is a
        /// different data type.
        /// </summary>
        protected override PolymorphicModuleData GetDerivedModuleData(PolymorphicModuleData md)
        {
            everythingModuleData = (EverythingModuleData)md;
            everythingModuleData.everythingUrl = currentUrl.Value;
            everythingModuleData.resolution = resolution.Value;
            md = everythingModuleData;
            return md;
        }

        /// <summary>
        /// Destroys the web view first, then the container holding the camera and canvas, then
        /// releases the texture's GPU memory before destroying the texture object.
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
                UnityEngine.Object.Destroy(webViewContainer);
                webViewContainer = null;
            }

            if (cameraRenderTexture != null)
            {
                cameraRenderTexture.Release();
                UnityEngine.Object.Destroy(cameraRenderTexture);
            }
        }
    }
}
