/*
 * Shows the Shazam web page in an offscreen web view, watches it for a recognized song, and
 * publishes the title and artist on three string output ports. On setup, an async routine builds a
 * hidden camera, a layer-7 canvas and a canvas web view that render into a 400×600 RenderTexture.
 * That texture feeds both the node's small preview and the larger control panel element. Once the
 * page has loaded, a one-second timer runs a script in the page, and a new song-page result
 * updates the reactive title and artist, which drive the ports and labels.
 */
using SymeVex.UIToolkit;
using UnityEngine;
using UnityEngine.UIElements;
using UniRx;
using Cysharp.Threading.Tasks;
using Vuplex.WebView;

namespace SymeVex.ModularSystemV2
{
    /// <summary>
    /// Shazam 音楽認識 WebViewモジュール
    /// CanvasWebViewPrefab + RenderTexture方式で UI Toolkit に表示
    /// </summary>
    [NodeCategory("Audio", "Shazam", "Shazam", 1, "Shazam", false, null)]
    public class ShazamModule : OfficialPluginModule
    {
        /// <summary>
        /// Adds no fields to PolymorphicModuleData; it is the type that TryLoadModuleData and
        /// GetDerivedModuleData cast saved data to.
        /// </summary>
        [System.Serializable]
        public class ShazamModuleData : PolymorphicModuleData
        {
        }

        /// <summary>
        /// Assigned by OnInitializeDerivedModuleData, TryLoadModuleData and GetDerivedModuleData,
        /// each time pointing at the same object the base class holds.
        /// </summary>
        [SerializeField] private ShazamModuleData moduleDataInstance;

        // === WebView ===
        private CanvasWebViewPrefab canvasWebViewPrefab;
        /// <summary>
        /// Draws only layer 7 into cameraRenderTexture, which is where the web view's pixels come
        /// from.
        /// </summary>
        private Camera webViewCamera;
        private Canvas webViewCanvas;
        private GameObject webViewContainer;
        private RenderTexture cameraRenderTexture;
        /// <summary>
        /// Null until CreateControlUI runs, which is why the init routine and Update both check it
        /// before use.
        /// </summary>
        private WebViewElement webViewElement;

        // === 状態 ===
        private bool isInitialized = false;

        // === 出力ポート ===
        [OutputPort("Title", "Song Title", 0)]
        public StringOutput titleOutput = new StringOutput();

        [OutputPort("Artist", "Artist Name", 1)]
        public StringOutput artistOutput = new StringOutput();

        /// <summary>
        /// Emits "Title - Artist" only when both parts are non-empty; see UpdateFullOutput.
        /// </summary>
        [OutputPort("Full", "Full Result", 2)]
        [FormerPortID("Full Result (Title - Artist)")]
        public StringOutput fullOutput = new StringOutput();

        // === リアクティブ状態 ===
        public ReactiveProperty<string> currentTitle = new ReactiveProperty<string>("");
        public ReactiveProperty<string> currentArtist = new ReactiveProperty<string>("");
        /// <summary>
        /// Set to "Ready" by initialization and GoHome, and to "Found!" when a new song result
        /// arrives; both UIs mirror it in labels.
        /// </summary>
        public ReactiveProperty<string> status = new ReactiveProperty<string>("Ready");

        /// <summary>
        /// Holds the URL of the last published result so the once-per-second poll publishes a song
        /// page only once; GoHome clears it so the same song can be published again.
        /// </summary>
        private string lastDetectedUrl = "";

        // WebView設定
        private const int WebViewWidth = 400;
        /// <summary>
        /// The 400×600 size is used for the RenderTexture, the camera's orthographic height, the
        /// canvas reference resolution and SetWebView, so changing it keeps them consistent.
        /// </summary>
        private const int WebViewHeight = 600;

        protected override string PluginID => "WebModules";
        protected override string PluginName => "Web Modules";

        /// <summary>
        /// Creates fresh data for a new module under the given id, typed as Normal, and keeps it in
        /// moduleDataInstance.
        /// </summary>
        protected override PolymorphicModuleData OnInitializeDerivedModuleData(string id)
        {
            moduleDataInstance = new ShazamModuleData();
            moduleDataInstance.moduleType = ModuleType.Normal;
            moduleDataInstance.moduleID = id;
            return moduleDataInstance;
        }

        /// <summary>
        /// On a failed cast both data fields stay as they were and false is returned; on success
        /// the derived and base fields share the loaded object.
        /// </summary>
        protected override bool TryLoadModuleData(PolymorphicModuleData baseData, string rawJson)
        {
            if (TryCast(baseData, rawJson, out ShazamModuleData data))
            {
                moduleDataInstance = data;
                moduleData = moduleDataInstance;
                return true;
            }
            return false;
        }

        /// <summary>
        /// Starts building the web view without awaiting it, so the subscriptions below are set up
        /// right away. ReactiveProperty sends its current value on subscribe, so the ports first
        /// receive empty strings.
        /// </summary>
        protected override void OnSetupEvent()
        {
            InitializeWebViewAsync().Forget();

            // Each change goes to its own port first and then re-evaluates the combined output, so
            // a new title with the old artist still yields a new full string.
            currentTitle.Subscribe(title =>
            {
                titleOutput.OnNext(title);
                UpdateFullOutput();
            }).AddTo(this);

            currentArtist.Subscribe(artist =>
            {
                artistOutput.OnNext(artist);
                UpdateFullOutput();
            }).AddTo(this);

            // Ticks every second from setup, but does nothing until the init routine sets
            // isInitialized.
            Observable.Interval(System.TimeSpan.FromSeconds(1))
                .Where(_ => isInitialized)
                .Subscribe(_ => CheckForResultByUrl())
                .AddTo(this);
        }

        /// <summary>
        /// Example: title "Song" and artist "Band" emit "Song - Band". If either is empty nothing
        /// is emitted, so fullOutput keeps its last value, also after GoHome clears both.
        /// </summary>
        private void UpdateFullOutput()
        {
            if (!string.IsNullOrEmpty(currentTitle.Value) && !string.IsNullOrEmpty(currentArtist.Value))
            {
                fullOutput.OnNext($"{currentTitle.Value} - {currentArtist.Value}");
            }
        }

        /// <summary>
        /// Builds the render chain first, because the web view prefab is parented under the canvas
        /// and drawn by the camera. It awaits WaitUntilInitialized before touching WebView. If
        /// WebView is still null afterwards, isInitialized stays false and polling never runs.
        /// </summary>
        private async UniTaskVoid InitializeWebViewAsync()
        {
            webViewContainer = new GameObject("ShazamContainer");
            // Parenting under the module's transform makes the container go away with the module's
            // GameObject; OnModuleDestroy also destroys it explicitly.
            webViewContainer.transform.SetParent(transform);

            // ARGB32 with a 24-bit depth buffer, sized to the web view.
            cameraRenderTexture = new RenderTexture(WebViewWidth, WebViewHeight, 24, RenderTextureFormat.ARGB32);
            cameraRenderTexture.Create();

            var cameraObj = new GameObject("ShazamCamera");
            cameraObj.transform.SetParent(webViewContainer.transform);
            webViewCamera = cameraObj.AddComponent<Camera>();
            // The bit mask 1 << 7 matches canvasObj.layer = 7 below, so this camera draws only
            // that canvas; both values must change together.
            webViewCamera.cullingMask = 1 << 7;
            webViewCamera.clearFlags = CameraClearFlags.SolidColor;
            webViewCamera.backgroundColor = Color.black;
            webViewCamera.orthographic = true;
            // Half of the 600 height, 300, so the orthographic view spans exactly the texture's
            // 600 units vertically.
            webViewCamera.orthographicSize = WebViewHeight / 2f;
            webViewCamera.nearClipPlane = 0.1f;
            webViewCamera.farClipPlane = 100f;
            webViewCamera.targetTexture = cameraRenderTexture;
            // A depth of -100 makes this camera render before cameras with a higher depth.
            webViewCamera.depth = -100;

            var canvasObj = new GameObject("ShazamCanvas");
            canvasObj.transform.SetParent(webViewContainer.transform);
            canvasObj.layer = 7;
            webViewCanvas = canvasObj.AddComponent<Canvas>();
            // ScreenSpaceCamera with this worldCamera makes the canvas render through
            // webViewCamera into the texture, placed 10 units out, inside the 0.1–100 clip range.
            webViewCanvas.renderMode = RenderMode.ScreenSpaceCamera;
            webViewCanvas.worldCamera = webViewCamera;
            webViewCanvas.planeDistance = 10f;

            var canvasScaler = canvasObj.AddComponent<UnityEngine.UI.CanvasScaler>();
            // A reference resolution equal to the texture size, with matchWidthOrHeight 0.5,
            // weighs width and height equally when scaling.
            canvasScaler.uiScaleMode = UnityEngine.UI.CanvasScaler.ScaleMode.ScaleWithScreenSize;
            canvasScaler.referenceResolution = new Vector2(WebViewWidth, WebViewHeight);
            canvasScaler.matchWidthOrHeight = 0.5f;

            canvasObj.AddComponent<UnityEngine.UI.GraphicRaycaster>();

            // Passing false to SetParent keeps the prefab's local layout values instead of
            // preserving its world position.
            canvasWebViewPrefab = CanvasWebViewPrefab.Instantiate();
            canvasWebViewPrefab.transform.SetParent(webViewCanvas.transform, false);
            canvasWebViewPrefab.KeyboardEnabled = false;
            canvasWebViewPrefab.Resolution = 1f;

            var rectTransform = canvasWebViewPrefab.GetComponent<RectTransform>();
            // Anchors 0–1 with zero offsets stretch the web view to fill the whole canvas.
            rectTransform.anchorMin = Vector2.zero;
            rectTransform.anchorMax = Vector2.one;
            rectTransform.offsetMin = Vector2.zero;
            rectTransform.offsetMax = Vector2.zero;
            rectTransform.localScale = Vector3.one;

            await canvasWebViewPrefab.WaitUntilInitialized();

            if (canvasWebViewPrefab.WebView != null)
            {
                canvasWebViewPrefab.WebView.LoadUrl("https://www.shazam.com/");

                isInitialized = true;
                status.Value = "Ready";

                // If the control panel was built before the view was ready, it is attached here;
                // otherwise CreateControlUI attaches it.
                if (webViewElement != null)
                {
                    webViewElement.SetWebView(canvasWebViewPrefab.WebView, WebViewWidth, WebViewHeight);
                }
            }
        }

        /// <summary>
        /// Runs every frame and hands the texture to the control panel element once both exist.
        /// </summary>
        void Update()
        {
            if (cameraRenderTexture != null && webViewElement != null)
            {
                webViewElement.UpdateTexture(cameraRenderTexture);
            }
        }

        /// <summary>
        /// Does nothing until WebView exists; otherwise it loads the home page again and resets
        /// status, results and the duplicate guard.
        /// </summary>
        private void GoHome()
        {
            if (canvasWebViewPrefab?.WebView == null) return;

            canvasWebViewPrefab.WebView.LoadUrl("https://www.shazam.com/");
            status.Value = "Ready";
            currentTitle.Value = "";
            currentArtist.Value = "";
            lastDetectedUrl = "";
        }

        /// <summary>
        /// The script returns a JSON string in all three cases: a found result with title, artist
        /// and URL; a song page whose elements were not found; or any other page. Title and artist
        /// lookups try class-name substrings first, then the first h1 or h2.
        /// </summary>
        private void CheckForResultByUrl()
        {
            if (canvasWebViewPrefab?.WebView == null) return;

            string js = @"
                (function() {
                    var url = window.location.href;
                    
                    if (url.includes('/song/')) {
                        var titleEl = document.querySelector('[class*=""trackTitle""]') ||
                                      document.querySelector('[class*=""TrackTitle""]') ||
                                      document.querySelector('h1');
                        
                        var artistEl = document.querySelector('[class*=""artistNameText""]') ||
                                       document.querySelector('[class*=""ArtistLink""]') ||
                                       document.querySelector('h2');
                        
                        if (titleEl && artistEl) {
                            return JSON.stringify({
                                title: titleEl.textContent.trim(),
                                artist: artistEl.textContent.trim(),
                                found: true,
                                url: url
                            });
                        }
                        
                        return JSON.stringify({ found: false, url: url, onSongPage: true });
                    }
                    
                    return JSON.stringify({ found: false, url: url });
                })();
            ";

            // The result may arrive as a quoted JSON string. Example: "{\"found\":true}" loses its
            // outer quotes, then \" becomes ", giving {"found":true}; after that, doubled
            // backslashes are reduced to single ones.
            canvasWebViewPrefab.WebView.ExecuteJavaScript(js, (result) =>
            {
                if (string.IsNullOrEmpty(result) || result == "null") return;

                try
                {
                    string cleanJson = result;
                    if (cleanJson.StartsWith("\"") && cleanJson.EndsWith("\""))
                    {
                        cleanJson = cleanJson.Substring(1, cleanJson.Length - 2);
                    }
                    cleanJson = cleanJson.Replace("\\\"", "\"");
                    cleanJson = cleanJson.Replace("\\\\", "\\");

                    // JsonUtility fills only ShazamResult's public fields, so onSongPage is
                    // dropped and a missing found stays false.
                    var parsed = JsonUtility.FromJson<ShazamResult>(cleanJson);

                    // Only a found result on a URL different from the last one is published.
                    if (parsed != null && parsed.found && parsed.url != lastDetectedUrl)
                    {
                        lastDetectedUrl = parsed.url;
                        Debug.Log($"[Shazam] Found: {parsed.title} - {parsed.artist}");

                        // Title is set before artist, so the title handler runs first and may emit
                        // the new title with the old artist before the artist handler runs.
                        currentTitle.Value = parsed.title;
                        currentArtist.Value = parsed.artist;
                        status.Value = "Found!";
                    }
                }
                catch (System.Exception ex)
                {
                    Debug.LogError($"[Shazam] CheckForResultByUrl error: {ex.Message}");
                }
            });
        }

        /// <summary>
        /// Field names match the keys the page script writes, which JsonUtility requires.
        /// </summary>
        [System.Serializable]
        private class ShazamResult
        {
            public string title;
            public string artist;
            public bool found;
            public string url;
        }

        /// <summary>
        /// Builds the compact node body with a status label, a result label and a texture preview,
        /// each bound through subscriptions tied to this module with AddTo.
        /// </summary>
        public override void InitCustomUI()
        {
            var customUIElement = new VisualElement();
            customUIElement.AddToClassList("non-draggable-node-ui");
            customUIElement.style.flexDirection = FlexDirection.Column;
            customUIElement.style.width = 180;

            Label statusLabel = new Label();
            statusLabel.style.fontSize = 10;
            statusLabel.style.unityTextAlign = TextAnchor.MiddleCenter;
            statusLabel.style.marginBottom = 4;
            status.Subscribe(s => statusLabel.text = s).AddTo(this);
            customUIElement.Add(statusLabel);

            Label resultLabel = new Label();
            resultLabel.style.fontSize = 11;
            resultLabel.style.unityTextAlign = TextAnchor.MiddleCenter;
            resultLabel.style.whiteSpace = WhiteSpace.Normal;
            resultLabel.style.maxWidth = 170;
            resultLabel.style.marginBottom = 8;
            // Both properties already hold values, so CombineLatest fires at once; a non-empty
            // title shows as title and artist on two lines, and an empty title clears the label.
            Observable.CombineLatest(currentTitle, currentArtist, (t, a) => new { t, a })
                .Subscribe(pair =>
                {
                    if (!string.IsNullOrEmpty(pair.t))
                    {
                        resultLabel.text = $"{pair.t}\n{pair.a}";
                    }
                    else
                    {
                        resultLabel.text = "";
                    }
                }).AddTo(this);
            customUIElement.Add(resultLabel);

            var preview = new Image();
            preview.style.width = 180;
            preview.style.height = 120;
            preview.scaleMode = ScaleMode.ScaleToFit;
            preview.style.backgroundColor = new Color(0, 0, 0, 1f);
            
            // Every 100 ms the texture is assigned once it exists; until then the preview shows
            // its black background.
            Observable.Interval(System.TimeSpan.FromMilliseconds(100))
                .Subscribe(_ =>
                {
                    if (cameraRenderTexture != null)
                    {
                        preview.image = cameraRenderTexture;
                        preview.MarkDirtyRepaint();
                    }
                }).AddTo(this);
            customUIElement.Add(preview);

            GeneratedNode.AddContent(customUIElement);
        }

        /// <summary>
        /// Builds the larger panel: toolbar, live web view element and result line, all bound to
        /// the same reactive state as the node UI.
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

            var toolbar = new VisualElement();
            toolbar.style.flexDirection = FlexDirection.Row;
            toolbar.style.height = 30;
            toolbar.style.marginBottom = 4;

            var homeBtn = new Button(() => GoHome()) { text = "🏠 Home" };
            homeBtn.style.width = 80;
            toolbar.Add(homeBtn);

            // Reload does nothing while the prefab or its WebView is null.
            var reloadBtn = new Button(() => canvasWebViewPrefab?.WebView?.Reload()) { text = "↻" };
            reloadBtn.style.width = 30;
            toolbar.Add(reloadBtn);

            var statusLabel = new Label();
            statusLabel.style.flexGrow = 1;
            statusLabel.style.unityTextAlign = TextAnchor.MiddleRight;
            statusLabel.style.marginRight = 8;
            status.Subscribe(s => statusLabel.text = s).AddTo(this);
            toolbar.Add(statusLabel);

            root.Add(toolbar);

            // Stored in the field so Update and the init routine can feed it; if the view is
            // already ready it is attached at once.
            webViewElement = new WebViewElement();
            webViewElement.style.flexGrow = 1;
            webViewElement.style.minHeight = 500;
            if (canvasWebViewPrefab?.WebView != null)
            {
                webViewElement.SetWebView(canvasWebViewPrefab.WebView, WebViewWidth, WebViewHeight);
            }
            root.Add(webViewElement);

            var resultLabel = new Label();
            resultLabel.style.fontSize = 14;
            resultLabel.style.marginTop = 8;
            resultLabel.style.marginLeft = 8;
            Observable.CombineLatest(currentTitle, currentArtist, (t, a) => new { t, a })
                .Subscribe(pair =>
                {
                    if (!string.IsNullOrEmpty(pair.t))
                    {
                        resultLabel.text = $"🎵 {pair.t} - {pair.a}";
                    }
                    else
                    {
                        resultLabel.text = "Click the Shazam button to identify music";
                    }
                }).AddTo(this);
            root.Add(resultLabel);

            return root;
        }

        /// <summary>
        /// The direct cast throws InvalidCastException if md is not a ShazamModuleData.
        /// </summary>
        protected override PolymorphicModuleData GetDerivedModuleData(PolymorphicModuleData md)
        {
            moduleDataInstance = (ShazamModuleData)md;
            md = moduleDataInstance;
            return md;
        }

        /// <summary>
        /// Tears down in order: the web view prefab, then the container, which also takes the
        /// camera and canvas children, then the texture's GPU memory before the texture object.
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
                Object.Destroy(webViewContainer);
                webViewContainer = null;
            }

            if (cameraRenderTexture != null)
            {
                cameraRenderTexture.Release();
                Object.Destroy(cameraRenderTexture);
            }
        }
    }
}
