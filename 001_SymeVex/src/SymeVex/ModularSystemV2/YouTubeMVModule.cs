/*
 * Plays YouTube search results inside an off-screen Vuplex web view and publishes the picture as a
 * render texture on the output port. OnSetupEvent allocates the output buffer, starts the async
 * web-view setup and wires the ports and reactive properties: a changed query triggers a throttled
 * search, Next/Prev step the result index, and volume and mute are pushed to the page and mirrored
 * into the saved data. The setup builds a camera and canvas that render the web view into
 * cameraRenderTexture, and Update copies that texture each frame into outputBuffer. isInitialized
 * is set only once the web view reports ready, and most calls return early until then. A 500 ms
 * poll reads the playback time from the page into currentTime and duration, which the control
 * panel's labels and seek slider display. Saved settings enter the reactive properties through
 * OnInitializeDerivedModuleData or TryLoadModuleData and are written back by the subscriptions and
 * GetDerivedModuleData.
 */
using System;
using Cysharp.Threading.Tasks;
using Klak.VJUI;
using Newtonsoft.Json;
using SymeVex.UIToolkit;
using UniRx;
using UnityEngine;
using UnityEngine.UIElements;
using Vuplex.WebView;
using Image = UnityEngine.UIElements.Image;
using Label = UnityEngine.UIElements.Label;
using ScaleMode = UnityEngine.ScaleMode;
using Slider = UnityEngine.UIElements.Slider;
using Toggle = UnityEngine.UIElements.Toggle;
using NormalImage = UnityEngine.UI.Image;

namespace SymeVex.ModularSystemV2
{
    [NodeCategory("Source", "YouTube", "YouTubeMV", 3, "YouTubeMV")]
    public class YouTubeMVModule : OfficialPluginModule
    {
        // JSON形式のデータを定義
        [Serializable]
        public class YouTubeMVModuleData : PolymorphicModuleData
        {
            /// <summary>
            /// These defaults match the initial values of the matching reactive properties, so a
            /// new data object and a new module agree before anything is loaded.
            /// </summary>
            public bool isMuted;
            public string searchQuery = "";
            /// <summary>
            /// Multiplier applied to the global output size when the web view is built. For
            /// example, 1920x1080 at 0.5 gives a 960x540 camera texture.
            /// </summary>
            public float resolution = 0.5f;
            public bool autoFullscreen = true;
            public float volume = 1f;
        }

        /// <summary>
        /// This is the same object that is handed back to the base class, so the subscriptions in
        /// OnSetupEvent keep it up to date as values change.
        /// </summary>
        [SerializeField] 
        private YouTubeMVModuleData moduleDataInstance;

        [InputPort("Query", "Search Query", 0)]
        public StringInput queryInput = new StringInput();

        [InputPort("Next", "Next Result", 1)]
        public TriggerInput nextTrigger = new TriggerInput();

        [InputPort("Prev", "Previous Result", 2)]
        public TriggerInput prevTrigger = new TriggerInput();

        [InputPort("Volume", "Volume", 3)]
        [FormerPortID("Volume (0-1)")]
        public FloatInput volumeInput = new FloatInput();

        [OutputPort("Out", "Render Texture", 0)]
        public RenderTextureOutput renderTextureOutput = new RenderTextureOutput();

        protected override string PluginID => "WebModules";
        protected override string PluginName => "Web Modules";

        /// <summary>
        /// These properties are shared by the ports, the node UI, the control panel and the saved
        /// data. Only searchQuery, resolution, autoFullscreen, volume and isMuted are saved; the
        /// title, index and playback times exist only at runtime.
        /// </summary>
        public ReactiveProperty<string> searchQuery = new ReactiveProperty<string>("");
        public ReactiveProperty<float> resolution = new ReactiveProperty<float>(0.5f);
        public ReactiveProperty<bool> autoFullscreen = new ReactiveProperty<bool>(true);
        public ReactiveProperty<string> currentVideoTitle = new ReactiveProperty<string>("");
        public ReactiveProperty<int> currentIndex = new ReactiveProperty<int>(0);
        public ReactiveProperty<float> volume = new ReactiveProperty<float>(1f);
        public ReactiveProperty<float> currentTime = new ReactiveProperty<float>(0f);
        public ReactiveProperty<float> duration = new ReactiveProperty<float>(0f);
        public ReactiveProperty<bool> isMuted = new ReactiveProperty<bool>(false);

        /// <summary>
        /// Null until InitializeWebViewAsync runs, and its WebView stays null until initialization
        /// finishes, which is why the helpers below check both.
        /// </summary>
        private CanvasWebViewPrefab canvasWebViewPrefab;
        private Camera webViewCamera;
        private Canvas webViewCanvas;
        private GameObject webViewContainer;
        private RenderTexture cameraRenderTexture;
        private RenderTexture outputBuffer;
        private WebViewElement webViewElement;
        /// <summary>
        /// Set to true only after the web view is ready, and never cleared afterwards in this
        /// class.
        /// </summary>
        private bool isInitialized;
        /// <summary>
        /// False while a search page loads and true once PlayVideoAtIndex has finished its waits;
        /// the playback-time poll runs only while it is true.
        /// </summary>
        private bool isPlaying;
        /// <summary>
        /// True while the seek slider is held down, which pauses both the poll and the slider's
        /// position updates so the thumb is not pulled back mid-drag.
        /// </summary>
        private bool isSeeking;

        /// <summary>
        /// Computed once when the web view is built, from the resolution value at that moment, and
        /// also passed to WebViewElement.
        /// </summary>
        private int scaledWidth;
        private int scaledHeight;

        /// <summary>
        /// Builds a new data object with defaults and pushes each value into its reactive property,
        /// so the UI and the subscriptions start from the same state as the saved data.
        /// </summary>
        protected override PolymorphicModuleData OnInitializeDerivedModuleData(string id)
        {
            moduleDataInstance = new YouTubeMVModuleData();
            moduleDataInstance.moduleType = ModuleType.Normal;
            moduleDataInstance.moduleID = id;
            moduleDataInstance.searchQuery = "";
            moduleDataInstance.resolution = 0.5f;
            moduleDataInstance.autoFullscreen = true;
            moduleDataInstance.volume = 1f;
            moduleDataInstance.isMuted = false;
            
            searchQuery.Value = moduleDataInstance.searchQuery;
            resolution.Value = moduleDataInstance.resolution;
            autoFullscreen.Value = moduleDataInstance.autoFullscreen;
            volume.Value = moduleDataInstance.volume;
            isMuted.Value = moduleDataInstance.isMuted;
            
            return moduleDataInstance;
        }

        /// <summary>
        /// TryCast decides whether the stored data belongs to this module type. On failure nothing
        /// is changed and false is returned; on success the loaded values replace the current ones.
        /// </summary>
        protected override bool TryLoadModuleData(PolymorphicModuleData baseData, string rawJson)
        {
            if (PolymorphicModuleData.TryCast<YouTubeMVModuleData>(baseData, rawJson, out var loadedData))
            {
                moduleDataInstance = loadedData;
                searchQuery.Value = moduleDataInstance.searchQuery;
                resolution.Value = moduleDataInstance.resolution;
                autoFullscreen.Value = moduleDataInstance.autoFullscreen;
                volume.Value = moduleDataInstance.volume;
                isMuted.Value = moduleDataInstance.isMuted;
                
                // Points the base class's data field at the same object so both sides read and
                // write one instance.
                moduleData = moduleDataInstance;
                return true;
            }
            return false;
        }

        protected override void OnSetupEvent()
        {
            // The output buffer always has the full global size and no depth buffer. The camera
            // texture can be smaller, and Blit scales it up into this buffer.
            int width = GlobalSettings.Instance.Global_x_width;
            int height = GlobalSettings.Instance.Global_y_height;
            
            outputBuffer = new RenderTexture(width, height, 0, RenderTextureFormat.ARGB32);
            outputBuffer.Create();

            // Fire-and-forget: the method returns at its first await, so the subscriptions below
            // are attached while the web view is still loading.
            InitializeWebViewAsync().Forget();

            // Query入力
            queryInput.OnStringChanged.Subscribe(query =>
            {
                // Empty strings from the port are ignored, so clearing the input keeps the last
                // query instead of blanking the search.
                if (!string.IsNullOrEmpty(query))
                {
                    searchQuery.Value = query;
                }
            }).AddTo(this);

            // A query fires only after it has stayed unchanged for 500 ms, so a rapidly changing
            // port value causes one search. A query that arrives before initialization is filtered
            // out here; InitializeWebViewAsync searches the current value once it is ready.
            searchQuery
                .Throttle(TimeSpan.FromMilliseconds(500))
                .Where(q => !string.IsNullOrEmpty(q) && isInitialized)
                .Subscribe(query =>
                {
                    // A new query always starts again from the first result.
                    currentIndex.Value = 0;
                    SearchAndPlay(query).Forget();
                })
                .AddTo(this);

            // Next/Prevトリガー
            nextTrigger.OnTriggerChanged.Subscribe(_ =>
            {
                // Next has no upper bound. Once the index passes the number of results, the page
                // script returns an empty string and the shown title stays unchanged.
                if (isInitialized)
                {
                    currentIndex.Value++;
                    PlayVideoAtIndex(currentIndex.Value).Forget();
                }
            }).AddTo(this);

            prevTrigger.OnTriggerChanged.Subscribe(_ =>
            {
                // Prev stops at index 0, so the index never goes negative through this trigger.
                if (isInitialized && currentIndex.Value > 0)
                {
                    currentIndex.Value--;
                    PlayVideoAtIndex(currentIndex.Value).Forget();
                }
            }).AddTo(this);

            // Only the stored value changes here. The render textures keep the size they were
            // given at setup.
            resolution
                .Subscribe(res =>
                {
                    moduleDataInstance.resolution = res;
                })
                .AddTo(this);

            autoFullscreen
                .Subscribe(auto =>
                {
                    moduleDataInstance.autoFullscreen = auto;
                })
                .AddTo(this);

            // Volume入力をReactivePropertyに接続
            volumeInput.Value = volume.Value;
            
            volumeInput.OnFloatChanged.Subscribe(vol =>
            {
                // Port values are clamped to 0..1, so 1.5 becomes 1 and -0.2 becomes 0.
                volume.Value = Mathf.Clamp01(vol);
            }).AddTo(this);
            
            // The subscription also fires right away with the current value. SetVolume ignores it
            // before initialization, but PlayVideoAtIndex applies volume again after every video,
            // so the saved value still reaches the page.
            volume
                .Subscribe(vol =>
                {
                    SetVolume(vol);
                    moduleDataInstance.volume = vol;
                })
                .AddTo(this);

            // Muting works on the web view's audio rather than on the video element, so it carries
            // over from one page load to the next. It is also applied again after setup and after
            // each video.
            isMuted
                .Subscribe(muted =>
                {
                    SetMuted(muted);
                    moduleDataInstance.isMuted = muted;
                })
                .AddTo(this);

            // 再生時間更新ループ
            Observable.Interval(TimeSpan.FromMilliseconds(500))
                .Where(_ => isInitialized && isPlaying && !isSeeking)
                .Subscribe(_ => UpdatePlaybackInfo())
                .AddTo(this);

            // The texture is published once after a delay. Because Update keeps writing into that
            // same buffer, consumers see new frames without receiving another value.
            OutputTextureAsync().Forget();
        }

        /// <summary>
        /// The value is formatted with two decimals and the invariant culture, so 0.5 becomes
        /// "0.50" even in locales that would write "0,50" and produce invalid JavaScript. Only the
        /// first video element on the page is affected, and the script's return value is ignored.
        /// </summary>
        private void SetVolume(float vol)
        {
            if (!isInitialized || canvasWebViewPrefab?.WebView == null) return;
            
            string js = $@"
                (function() {{
                    var video = document.querySelector('video');
                    if (video) {{
                        video.volume = {vol.ToString("F2", System.Globalization.CultureInfo.InvariantCulture)};
                        return 'done';
                    }}
                    return 'no_video';
                }})();
            ";
            canvasWebViewPrefab.WebView.ExecuteJavaScript(js);
        }

        /// <summary>
        /// If the web view does not implement IWithMutableAudio, this call has no effect.
        /// </summary>
        private void SetMuted(bool muted)
        {
            if (!isInitialized || canvasWebViewPrefab?.WebView == null) return;
            
            // Vuplex WebViewはSetAudioMuted()メソッドでオーディオを制御
            if (canvasWebViewPrefab.WebView is IWithMutableAudio mutableAudio)
            {
                mutableAudio.SetAudioMuted(muted);
            }
        }

        /// <summary>
        /// Reads the video's time and duration as a JSON string. The result arrives later in the
        /// callback, not before this method returns.
        /// </summary>
        private void UpdatePlaybackInfo()
        {
            if (canvasWebViewPrefab?.WebView == null) return;

            string js = @"
                (function() {
                    var video = document.querySelector('video');
                    if (video) {
                        return JSON.stringify({
                            currentTime: video.currentTime,
                            duration: video.duration || 0
                        });
                    }
                    return 'null';
                })();
            ";

            canvasWebViewPrefab.WebView.ExecuteJavaScript(js, result =>
            {
                if (!string.IsNullOrEmpty(result) && result != "null")
                {
                    try
                    {
                        // If the result comes back as a quoted string with escaped inner quotes,
                        // this turns it back into plain JSON. For example,
                        // "{\"currentTime\":12.5}" becomes {"currentTime":12.5}.
                        string cleanResult = result.Trim('"').Replace("\\\"", "\"");
                        // JsonUtility fills PlaybackData by matching field names, so the keys in
                        // the script must stay currentTime and duration.
                        var data = JsonUtility.FromJson<PlaybackData>(cleanResult);
                        // Before metadata loads, video.duration is NaN and the script sends 0
                        // instead. Such results are skipped, so the last good values stay shown.
                        if (data != null && !float.IsNaN(data.duration) && data.duration > 0)
                        {
                            currentTime.Value = data.currentTime;
                            duration.Value = data.duration;
                        }
                    }
                    catch  {}
                }
            });
        }

        /// <summary>
        /// Sets the first video's position in seconds, using the same invariant two-decimal
        /// formatting; for example, 83.456 becomes 83.46.
        /// </summary>
        private void SeekTo(float time)
        {
            if (!isInitialized || canvasWebViewPrefab?.WebView == null) return;

            string js = $@"
                (function() {{
                    var video = document.querySelector('video');
                    if (video) {{
                        video.currentTime = {time.ToString("F2", System.Globalization.CultureInfo.InvariantCulture)};
                        return 'done';
                    }}
                    return 'no_video';
                }})();
            ";
            canvasWebViewPrefab.WebView.ExecuteJavaScript(js);
        }

        /// <summary>
        /// Returns m:ss, or h:mm:ss once there are whole hours. For example, 75 gives "1:15" and
        /// 3725 gives "1:02:05"; NaN and infinity show as "0:00".
        /// </summary>
        private string FormatTime(float seconds)
        {
            if (float.IsNaN(seconds) || float.IsInfinity(seconds))
                return "0:00";
            
            var ts = TimeSpan.FromSeconds(seconds);
            return ts.Hours > 0 ? $"{ts.Hours}:{ts.Minutes:D2}:{ts.Seconds:D2}" : $"{ts.Minutes}:{ts.Seconds:D2}";
        }

        /// <summary>
        /// Its field names must match the keys produced by the JSON.stringify call in
        /// UpdatePlaybackInfo.
        /// </summary>
        [Serializable]
        private class PlaybackData
        {
            public float currentTime;
            public float duration;
        }

        /// <summary>
        /// Builds an off-screen setup under this module: a camera that renders into
        /// cameraRenderTexture, a canvas drawn by that camera, and the web view prefab stretched
        /// across the canvas. After the web view reports ready, it marks the module initialized,
        /// connects any existing control-panel view, applies mute and starts a search if a query is
        /// already set.
        /// </summary>
        private async UniTaskVoid InitializeWebViewAsync()
        {
            int width = GlobalSettings.Instance.Global_x_width;
            int height = GlobalSettings.Instance.Global_y_height;
            
            // For example, a 1920x1080 global size at resolution 0.5 gives 960x540.
            scaledWidth = Mathf.RoundToInt(width * resolution.Value);
            scaledHeight = Mathf.RoundToInt(height * resolution.Value);

            webViewContainer = new GameObject("YouTubeMVContainer");
            webViewContainer.transform.SetParent(transform);

            cameraRenderTexture = new RenderTexture(scaledWidth, scaledHeight, 24, RenderTextureFormat.ARGB32);
            cameraRenderTexture.Create();

            GameObject camObj = new GameObject("YouTubeMVCamera");
            camObj.transform.SetParent(webViewContainer.transform);
            webViewCamera = camObj.AddComponent<Camera>();
            // The mask 1 << 7 selects layer 7, the same layer given to the canvas object below, so
            // this camera draws that canvas.
            webViewCamera.cullingMask = 1 << 7;
            webViewCamera.clearFlags = CameraClearFlags.SolidColor;
            webViewCamera.backgroundColor = Color.black;
            webViewCamera.orthographic = true;
            // Half the pixel height, so the orthographic view is as many units tall as the texture
            // is in pixels.
            webViewCamera.orthographicSize = scaledHeight / 2f;
            webViewCamera.nearClipPlane = 0.1f;
            webViewCamera.farClipPlane = 100f;
            webViewCamera.targetTexture = cameraRenderTexture;
            // This only sets the order relative to other cameras; its output goes only to
            // cameraRenderTexture.
            webViewCamera.depth = -100;

            GameObject canvasObj = new GameObject("YouTubeMVCanvas");
            canvasObj.transform.SetParent(webViewContainer.transform);
            canvasObj.layer = 7;
            
            webViewCanvas = canvasObj.AddComponent<Canvas>();
            // The canvas sits 10 units in front of its camera, inside the 0.1 to 100 clip range
            // set above.
            webViewCanvas.renderMode = RenderMode.ScreenSpaceCamera;
            webViewCanvas.worldCamera = webViewCamera;
            webViewCanvas.planeDistance = 10f;
            
            var canvasScaler = canvasObj.AddComponent<UnityEngine.UI.CanvasScaler>();
            // The reference resolution equals the camera texture size, and 0.5 weighs width and
            // height equally.
            canvasScaler.uiScaleMode = UnityEngine.UI.CanvasScaler.ScaleMode.ScaleWithScreenSize;
            canvasScaler.referenceResolution = new Vector2(scaledWidth, scaledHeight);
            canvasScaler.matchWidthOrHeight = 0.5f;
            canvasObj.AddComponent<UnityEngine.UI.GraphicRaycaster>();

            // CanvasWebViewPrefabのインスタンス化
            canvasWebViewPrefab = CanvasWebViewPrefab.Instantiate();
            canvasWebViewPrefab.transform.SetParent(webViewCanvas.transform, false);
            canvasWebViewPrefab.KeyboardEnabled = false;
            canvasWebViewPrefab.Resolution = 1f;

            // RectTransformを取得してフルスクリーンに設定
            var rectTransform = canvasWebViewPrefab.GetComponent<RectTransform>();
            // Anchors from 0 to 1 with zero offsets make the web view fill the whole canvas.
            rectTransform.anchorMin = Vector2.zero;
            rectTransform.anchorMax = Vector2.one;
            rectTransform.offsetMin = Vector2.zero;
            rectTransform.offsetMax = Vector2.zero;
            rectTransform.localScale = Vector3.one;

            // 初期化完了を待つ
            await canvasWebViewPrefab.WaitUntilInitialized();
            
            // If the web view is still null here, isInitialized stays false. Every guarded method
            // then returns early and Update never blits.
            if (canvasWebViewPrefab.WebView != null)
            {
                isInitialized = true;
                // webViewElement is null if the control panel has not been built yet.
                // CreateControlUI binds the web view itself when it is already ready, so either
                // order works.
                webViewElement?.SetWebView(canvasWebViewPrefab.WebView, scaledWidth, scaledHeight);
                SetMuted(isMuted.Value);
                
                if (!string.IsNullOrEmpty(searchQuery.Value))
                {
                    SearchAndPlay(searchQuery.Value).Forget();
                }
            }
        }

        private void Update()
        {
            // Nothing is copied until setup is finished and both textures exist.
            if (!isInitialized || cameraRenderTexture == null || outputBuffer == null) return;
            
            // Copies and rescales the camera image into the published buffer every frame.
            Graphics.Blit(cameraRenderTexture, outputBuffer);
            webViewElement?.UpdateTexture(cameraRenderTexture);
        }

        /// <summary>
        /// Opens the results page for the query and then plays the result at currentIndex.
        /// EscapeDataString percent-encodes the query, so "lo fi" becomes "lo%20fi".
        /// </summary>
        private async UniTaskVoid SearchAndPlay(string query)
        {
            if (!isInitialized || canvasWebViewPrefab?.WebView == null) return;
        
            // Stops the playback-time poll while the page changes.
            isPlaying = false;
            currentVideoTitle.Value = "Searching...";
        
            string searchUrl = "https://www.youtube.com/results?search_query=" + Uri.EscapeDataString(query);
            canvasWebViewPrefab.WebView.LoadUrl(searchUrl);
        
            // A fixed 3-second wait gives the results page time to render before its links are
            // clicked.
            await UniTask.Delay(3000);
        
            await PlayVideoAtIndex(currentIndex.Value);
        }

        /// <summary>
        /// Clicks the title link of the result at index on the loaded page, waits, optionally makes
        /// the player fill the view, and then applies volume and mute again to the new video
        /// element. isPlaying becomes true only at the end.
        /// </summary>
        private async UniTask PlayVideoAtIndex(int index)
        {
            if (!isInitialized || canvasWebViewPrefab?.WebView == null) return;
        
            var webView = canvasWebViewPrefab.WebView;
            
            string js = $@"
                (function() {{
                    var videos = document.querySelectorAll('ytd-video-renderer a#video-title, ytd-video-renderer #video-title');
                    if (videos.length > {index}) {{
                        videos[{index}].click();
                        return videos[{index}].textContent.trim();
                    }}
                    return '';
                }})();
            ";
        
            webView.ExecuteJavaScript(js, (result) =>
            {
                if (!string.IsNullOrEmpty(result) && result != "null")
                {
                    // The returned title may be wrapped in quotes, which are removed here.
                    currentVideoTitle.Value = result.Trim('"');
                }
            });
        
            // A fixed 2-second wait gives the watch page time to load before fullscreen, volume
            // and mute are applied.
            await UniTask.Delay(2000);
        
            if (autoFullscreen.Value)
            {
                await MakeFullscreen();
            }
            
            SetVolume(volume.Value);
            SetMuted(isMuted.Value);
            
            isPlaying = true;
        }

        /// <summary>
        /// Makes up to 10 attempts. Each attempt clicks an ad skip button if one is present, waits
        /// 300 ms, then restyles the player, and stops as soon as the player element exists.
        /// Otherwise it waits another 500 ms and tries again.
        /// </summary>
        private async UniTask MakeFullscreen()
        {
            if (canvasWebViewPrefab?.WebView == null) return;
            
            var webView = canvasWebViewPrefab.WebView;
            
            int retryCount = 0;
            while (retryCount < 10)
            {
                string skipJs = @"
                    (function() {
                        var skipBtn = document.querySelector('.ytp-ad-skip-button, .ytp-ad-skip-button-modern, .ytp-skip-ad-button, button.ytp-ad-skip-button-modern');
                        if (skipBtn) { skipBtn.click(); return 'skipped'; }
                        return 'no_ad';
                    })();
                ";
                // The skip script's result is not used; it only acts when a matching button is
                // present.
                webView.ExecuteJavaScript(skipJs);
                await UniTask.Delay(300);
                
                // Pins the player to the viewport, resumes a paused video, hides the surrounding
                // page sections and fades out the player controls. It returns "done" only when
                // #movie_player exists.
                string js = @"
                    (function() {
                        var player = document.querySelector('#movie_player');
                        if (!player) return 'not_ready';
                        
                        var video = document.querySelector('video');
                        if (video && video.paused) video.play();
                        
                        player.style.position = 'fixed';
                        player.style.top = '0';
                        player.style.left = '0';
                        player.style.width = '100vw';
                        player.style.height = '100vh';
                        player.style.zIndex = '9999';
                        player.style.backgroundColor = 'black';
                        
                        var hideSelectors = [
                            '#masthead-container',
                            '#secondary', 
                            '#below',
                            '#guide',
                            '#comments',
                            'ytd-watch-flexy[flexy]',
                            '#related',
                            '#info',
                            '#meta',
                            '#chat'
                        ];
                        
                        hideSelectors.forEach(function(sel) {
                            var el = document.querySelector(sel);
                            if (el && el !== player && !player.contains(el)) {
                                el.style.display = 'none';
                            }
                        });
                        
                        document.body.style.overflow = 'hidden';
                        document.body.style.margin = '0';
                        document.body.style.padding = '0';
                        
                        player.classList.add('ytp-autohide');
                        
                        var controls = document.querySelector('.ytp-chrome-bottom');
                        if (controls) {
                            controls.style.opacity = '0';
                        }
                        
                        var gradient = document.querySelector('.ytp-gradient-bottom');
                        if (gradient) {
                            gradient.style.display = 'none';
                        }
                        
                        return 'done';
                    })();
                ";
                
                // Turns the callback into something the loop can await, so the result is known
                // before deciding whether to try again.
                var tcs = new UniTaskCompletionSource<string>();
                webView.ExecuteJavaScript(js, (result) =>
                {
                    // A null result becomes an empty string, which counts as not done.
                    tcs.TrySetResult(result?.Trim('"') ?? "");
                });
                
                var result2 = await tcs.Task;
                if (result2 == "done")
                {
                    Debug.Log("YouTube fullscreen applied");
                    break;
                }
                
                await UniTask.Delay(500);
                retryCount++;
            }
        }

        /// <summary>
        /// Waits 30 frames before publishing the output buffer once.
        /// </summary>
        private async UniTaskVoid OutputTextureAsync()
        {
            await UniTask.DelayFrame(30);            
            renderTextureOutput.OnNext(outputBuffer);
        }

        /// <summary>
        /// Builds the node body: a title line, a live preview, Prev/Next buttons and a one-based
        /// result number.
        /// </summary>
        public override void InitCustomUI()
        {
            VisualElement contentVisualElement = new();
            contentVisualElement.AddToClassList("non-draggable-node-ui");
            contentVisualElement.style.flexDirection = FlexDirection.Column;

            var titleLabel = new Label();
            titleLabel.style.fontSize = 10;
            titleLabel.style.unityTextAlign = TextAnchor.MiddleLeft;
            titleLabel.style.overflow = Overflow.Hidden;
            titleLabel.style.textOverflow = TextOverflow.Ellipsis;
            titleLabel.style.maxWidth = 180;
            titleLabel.style.whiteSpace = WhiteSpace.NoWrap;
            // An empty title is shown as "No video".
            currentVideoTitle.Subscribe(title => titleLabel.text = string.IsNullOrEmpty(title) ? "No video" : title).AddTo(this);
            contentVisualElement.Add(titleLabel);

            var preview = new Image();
            preview.style.width = 180;
            preview.style.height = 100;
            preview.scaleMode = ScaleMode.ScaleToFit;
            preview.style.backgroundColor = new Color(0, 0, 0, 1);
            
            // The camera texture is created asynchronously, so it is polled every 100 ms and
            // assigned to the preview as soon as it exists, with a repaint so new frames appear.
            Observable.Interval(TimeSpan.FromMilliseconds(100)).Subscribe(_ =>
            {
                if (cameraRenderTexture != null)
                {
                    preview.image = cameraRenderTexture;
                    preview.MarkDirtyRepaint();
                }
            }).AddTo(this);
            contentVisualElement.Add(preview);

            var navContainer = new VisualElement();
            navContainer.style.flexDirection = FlexDirection.Row;
            navContainer.style.justifyContent = Justify.Center;
            navContainer.style.marginTop = 4;
            
            // Unlike the Prev trigger, these buttons change the index even before initialization;
            // PlayVideoAtIndex then returns early.
            var prevBtn = new Button(() =>
            {
                if (currentIndex.Value > 0)
                {
                    currentIndex.Value--;
                    PlayVideoAtIndex(currentIndex.Value).Forget();
                }
            }) { text = "◀" };
            prevBtn.style.width = 40;
            navContainer.Add(prevBtn);

            var indexLabel = new Label();
            indexLabel.style.width = 40;
            indexLabel.style.unityTextAlign = TextAnchor.MiddleCenter;
            // Shown one-based, so index 0 appears as "#1".
            currentIndex.Subscribe(i => indexLabel.text = $"#{i + 1}").AddTo(this);
            navContainer.Add(indexLabel);

            var nextBtn = new Button(() =>
            {
                currentIndex.Value++;
                PlayVideoAtIndex(currentIndex.Value).Forget();
            }) { text = "▶" };
            nextBtn.style.width = 40;
            navContainer.Add(nextBtn);
            
            contentVisualElement.Add(navContainer);
            GeneratedNode.AddContent(contentVisualElement);
        }

        /// <summary>
        /// Builds the control panel: search, navigation, mute, seek, a live web view and settings.
        /// Every control writes to the reactive properties, so saving and playback behave the same
        /// as for port input.
        /// </summary>
        public override VisualElement CreateControlUI()
        {
            var container = new VisualElement() { style = { flexDirection = FlexDirection.Column, flexGrow = 1, maxWidth = 400 } };

            var searchRow = new VisualElement();
            searchRow.style.flexDirection = FlexDirection.Row;
            searchRow.style.height = 24;
            searchRow.style.marginBottom = 4;
            
            var searchField = new TextField();
            searchField.style.flexGrow = 1;
            searchField.style.height = 24;
            searchField.value = searchQuery.Value;
            searchField.RegisterCallback<KeyDownEvent>(evt =>
            {
                if (evt.keyCode == KeyCode.Return)
                {
                    // A UniRx ReactiveProperty does not emit when set to its current value, so
                    // submitting an unchanged query does not search again.
                    searchQuery.Value = searchField.value;
                }
            });
            searchRow.Add(searchField);
            
            var searchBtn = new Button(() =>
            {
                searchQuery.Value = searchField.value;
            }) { text = "🔍" };
            searchBtn.style.width = 30;
            searchBtn.style.height = 24;
            searchRow.Add(searchBtn);
            
            container.Add(searchRow);

            var navRow = new VisualElement();
            navRow.style.flexDirection = FlexDirection.Row;
            navRow.style.height = 24;
            navRow.style.marginBottom = 4;
            
            var prevBtn = new Button(() =>
            {
                if (currentIndex.Value > 0)
                {
                    currentIndex.Value--;
                    PlayVideoAtIndex(currentIndex.Value).Forget();
                }
            }) { text = "◀" };
            prevBtn.style.width = 30;
            navRow.Add(prevBtn);
            
            var nextBtn = new Button(() =>
            {
                currentIndex.Value++;
                PlayVideoAtIndex(currentIndex.Value).Forget();
            }) { text = "▶" };
            nextBtn.style.width = 30;
            navRow.Add(nextBtn);
            
            var fullscreenBtn = new Button(() =>
            {
                // Runs the same fullscreen routine on demand, whether or not Auto FS is on.
                MakeFullscreen().Forget();
            }) { text = "⛶" };
            fullscreenBtn.style.width = 30;
            navRow.Add(fullscreenBtn);

            var muteBtn = new Button(() =>
            {
                // Toggling this property applies mute and saves it through the subscription in
                // OnSetupEvent.
                isMuted.Value = !isMuted.Value;
            }) { text = "🔊" };
            muteBtn.style.width = 30;
            isMuted.Subscribe(muted => muteBtn.text = muted ? "🔇" : "🔊").AddTo(this);
            navRow.Add(muteBtn);
            
            var titleLabel = new Label();
            titleLabel.style.flexGrow = 1;
            titleLabel.style.overflow = Overflow.Hidden;
            titleLabel.style.textOverflow = TextOverflow.Ellipsis;
            titleLabel.style.unityTextAlign = TextAnchor.MiddleLeft;
            titleLabel.style.marginLeft = 8;
            titleLabel.style.fontSize = 10;
            currentVideoTitle.Subscribe(title => titleLabel.text = title).AddTo(this);
            navRow.Add(titleLabel);

            container.Add(navRow);

            var playbackRow = new VisualElement();
            playbackRow.style.flexDirection = FlexDirection.Row;
            playbackRow.style.alignItems = Align.Center;
            playbackRow.style.height = 20;
            playbackRow.style.marginBottom = 4;
            
            var currentTimeLabel = new Label("0:00");
            currentTimeLabel.style.width = 40;
            currentTimeLabel.style.fontSize = 10;
            currentTimeLabel.style.unityTextAlign = TextAnchor.MiddleRight;
            currentTime.Subscribe(t => currentTimeLabel.text = FormatTime(t)).AddTo(this);
            playbackRow.Add(currentTimeLabel);
            
            // The slider runs from 0 to 100 as a percentage of the duration, not in seconds.
            var seekSlider = new Slider(0, 100);
            seekSlider.style.flexGrow = 1;
            seekSlider.style.marginLeft = 4;
            seekSlider.style.marginRight = 4;
            seekSlider.value = 0;
            // Registered in the trickle-down phase so seeking is flagged before the slider handles
            // the press.
            seekSlider.RegisterCallback<PointerDownEvent>(evt =>
            {
                isSeeking = true;
            }, TrickleDown.TrickleDown);
            seekSlider.RegisterCallback<PointerUpEvent>(evt =>
            {
                if (duration.Value > 0)
                {
                    // Converts the percentage to seconds. For example, 25 on a 200-second video
                    // seeks to 50 seconds. With a duration of 0, no seek is sent.
                    float seekTime = (seekSlider.value / 100f) * duration.Value;
                    SeekTo(seekTime);
                }
                isSeeking = false;
            }, TrickleDown.TrickleDown);
            
            // The thumb position is current divided by duration times 100; for example, 30 of 120
            // seconds gives 25. SetValueWithoutNotify moves it without firing change callbacks.
            Observable.CombineLatest(currentTime, duration, (current, dur) => new { current, dur })
                .Where(_ => !isSeeking && duration.Value > 0)
                .Subscribe(pair =>
                {
                    float percent = (pair.current / pair.dur) * 100f;
                    seekSlider.SetValueWithoutNotify(percent);
                })
                .AddTo(this);
            
            playbackRow.Add(seekSlider);
            
            var durationLabel = new Label("0:00");
            durationLabel.style.width = 40;
            durationLabel.style.fontSize = 10;
            durationLabel.style.unityTextAlign = TextAnchor.MiddleLeft;
            duration.Subscribe(d => durationLabel.text = FormatTime(d)).AddTo(this);
            playbackRow.Add(durationLabel);
            
            container.Add(playbackRow);

            // The view is bound right away if the web view is ready; otherwise
            // InitializeWebViewAsync binds it later.
            webViewElement = new WebViewElement();
            webViewElement.style.flexGrow = 1;
            webViewElement.style.minHeight = 250;
            if (canvasWebViewPrefab?.WebView != null)
            {
                webViewElement.SetWebView(canvasWebViewPrefab.WebView, scaledWidth, scaledHeight);
            }
            container.Add(webViewElement);

            var settingsRow = new VisualElement();
            settingsRow.style.flexDirection = FlexDirection.Row;
            settingsRow.style.marginTop = 4;
            settingsRow.style.alignItems = Align.Center;

            var autoFsToggle = new Toggle("Auto FS");
            autoFsToggle.style.width = 80;
            autoFsToggle.value = autoFullscreen.Value;
            // Writing autoFullscreen also updates the saved data through the subscription in
            // OnSetupEvent.
            autoFsToggle.RegisterValueChangedCallback(evt => autoFullscreen.Value = evt.newValue);
            settingsRow.Add(autoFsToggle);

            var volLabel = new Label("Vol:");
            volLabel.style.width = 30;
            volLabel.style.unityTextAlign = TextAnchor.MiddleRight;
            settingsRow.Add(volLabel);
            
            var volumeSlider = new Slider(0, 1);
            volumeSlider.style.flexGrow = 1;
            volumeSlider.value = volume.Value;
            volumeSlider.RegisterValueChangedCallback(evt =>
            {
                volume.Value = evt.newValue;
            });
            
            // Reflects volume changes from the port back onto the slider without notifying, so the
            // slider's own callback does not write the value back again.
            volume.Subscribe(v =>
            {
                volumeSlider.SetValueWithoutNotify(v);
            }).AddTo(this);
            
            settingsRow.Add(volumeSlider);

            container.Add(settingsRow);

            return container;
        }

        /// <summary>
        /// Casts the passed object to this module's data type, copies the current property values
        /// into it and returns that same object.
        /// </summary>
        protected override PolymorphicModuleData GetDerivedModuleData(PolymorphicModuleData md)
        {
            moduleDataInstance = (YouTubeMVModuleData)md;
            moduleDataInstance.searchQuery = searchQuery.Value;
            moduleDataInstance.resolution = resolution.Value;
            moduleDataInstance.autoFullscreen = autoFullscreen.Value;
            moduleDataInstance.volume = volume.Value;
            moduleDataInstance.isMuted = isMuted.Value;
            md = moduleDataInstance;
            return md;
        }

        /// <summary>
        /// Destroys the web view prefab, then the container holding the camera and canvas, and
        /// finally releases and destroys both render textures.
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
