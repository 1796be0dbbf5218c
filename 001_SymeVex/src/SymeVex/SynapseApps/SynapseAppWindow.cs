/*
 * Hosts a web page in an editor window and links it to the native app through a message bridge.
 * Opening builds a UI Toolkit window and an offscreen camera, canvas and web view that render into
 * a RenderTexture, which Update copies into the window each frame. Pages ask for native overlays
 * ("surfaces") that show a layer's output or a named texture above their own DOM. The attach,
 * update and detach calls keep one SurfaceBinding per id and place its Image from page
 * coordinates. Pointer input on an overlay is reported to the page, forwarded into another app
 * window's web view, or both.
 */
using System.Collections.Generic;
using System.Linq;
using Cysharp.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SymeVex.Layer;
using SymeVex.ModularSystemV2;
using SymeVex.UIToolkit;
using UnityEngine;
using UnityEngine.UIElements;
using UniRx;
using Vuplex.WebView;

namespace SymeVex.SynapseApps {
    /// <summary>
    /// Each instance owns one web view and its render target. The main window of an app instance
    /// also stops that instance when its UI window is destroyed; windows opened only through Open
    /// do not.
    /// </summary>
    public sealed class SynapseAppWindow : MonoBehaviour, ISynapseSurfaceHost {
        /// <summary>
        /// Fallback window and render size in pixels. They are used when no size was requested or
        /// the content area has not been laid out yet.
        /// </summary>
        private const int DefaultWidth = 980;
        private const int DefaultHeight = 620;
        /// <summary>
        /// The editor window and its content area come from UIManager in OpenAsync. contentArea
        /// stacks the web view element, then the console strip, then the full-size overlay root.
        /// </summary>
        private Window window;
        private VisualElement contentArea;
        private WebViewElement webViewElement;
        /// <summary>
        /// Absolutely positioned layer over the whole content area that holds one Image per
        /// surface. It ignores picking, so only surfaces that opt in catch pointer input.
        /// </summary>
        private VisualElement surfaceOverlayRoot;
        private VisualElement consoleRoot;
        private ScrollView consoleScrollView;
        private Label consoleText;
        /// <summary>
        /// True while the console shows its scroll view; the Console button toggles it.
        /// </summary>
        private bool consoleExpanded;
        /// <summary>
        /// Set by the Debug toggle. When it is on, bridge traffic, load progress and plain page
        /// console logs go to the console; otherwise only page errors and warnings do.
        /// </summary>
        private bool bridgeDebugEnabled;
        /// <summary>
        /// The offscreen camera renders only layer 7, where the canvas holding the web view prefab
        /// sits, into webViewRenderTexture. webViewRoot parents all of these objects so OnDestroy
        /// can remove them in one call.
        /// </summary>
        private CanvasWebViewPrefab webViewPrefab;
        /// <summary>
        /// Created once the web view is ready; null before then and after OnDestroy. HasBridge and
        /// InvokeHostApiAsync rely on that.
        /// </summary>
        private SynapseAppBridge bridge;
        private GameObject webViewRoot;
        private Camera webViewCamera;
        private RenderTexture webViewRenderTexture;
        /// <summary>
        /// Kept so a resize can update the canvas reference resolution to the new texture size.
        /// </summary>
        private UnityEngine.UI.CanvasScaler webViewCanvasScaler;
        // Fixed size requested by the app (synapse.web.createWindow width/height). 0 = track the
        // editor panel size (the default for the app window itself).
        private int requestedWidth;
        private int requestedHeight;
        /// <summary>
        /// False when a fixed size was requested. OnWebViewElementResized and ResizeOutput then do
        /// nothing, and the surface mapping fits the texture into the element instead of using a
        /// plain ratio.
        /// </summary>
        private bool tracksElementSize;
        // Debounce for auto-resize: while the user is dragging the editor split, layout changes flicker
        // between sizes. We only commit a new RT size when the size has been stable for ~200ms.
        private int pendingRtWidth;
        private int pendingRtHeight;
        /// <summary>
        /// hasPendingResize marks a size that is waiting to be committed. pendingResizeAt is the
        /// unscaled time after which Update commits it, and every newer size pushes it forward.
        /// </summary>
        private bool hasPendingResize;
        private float pendingResizeAt;
        private const float ResizeSettleDelay = 0.2f;
        /// <summary>
        /// Set after CreateWebView finishes. Later Open or OpenInstance calls then reuse the
        /// existing window and only load new content.
        /// </summary>
        private bool initialized;
        /// <summary>
        /// Surfaces keyed by surface id. Each entry owns its Image inside surfaceOverlayRoot, and
        /// Image.userData points back to the binding so the pointer handlers can find it.
        /// </summary>
        private readonly Dictionary<string, SurfaceBinding> surfaces = new Dictionary<string, SurfaceBinding>();
        /// <summary>
        /// The app instance that owns this window. It is used for logging, for resolving texture
        /// ids to other windows and for stopping the app when the main window closes.
        /// </summary>
        private SynapseAppInstance instance;
        /// <summary>
        /// Set only by OpenInstance. It gates the instance console subscription and the
        /// stop-on-close hook.
        /// </summary>
        private bool isMainWindow;
        /// <summary>
        /// Stored so OnDestroy can unsubscribe the same delegate. A non-null value also means the
        /// subscription already exists.
        /// </summary>
        private System.Action<AppConsoleEntry> consoleEntryHandler;
        /// <summary>
        /// Makes sure the devicePixelRatio warning is logged once per window, not on every layout
        /// push.
        /// </summary>
        private bool dprWarned;
        /// <summary>
        /// Content requested before the web view existed. Only the latest request is kept, and
        /// OpenAsync loads it after initialization.
        /// </summary>
        private string pendingContentHtml;
        private string pendingContentUrl;
        private bool hasPendingContent;
        /// <summary>
        /// These delegates are kept so UnsubscribeMidiLearnEvents removes exactly what
        /// SubscribeMidiLearnEvents added.
        /// </summary>
        private System.Action<bool> midiAssignModeHandler;
        private System.Action<string> midiSelectionHandler;
        private System.Action<string, MidiMapping> midiMappingCreatedHandler;
        private System.Action<string, MidiMapping> midiMappingDeletedHandler;

        /// <summary>
        /// The live render target. ResizeOutput replaces and destroys it, so read it again after a
        /// resize rather than keeping an old reference.
        /// </summary>
        public RenderTexture OutputTexture => webViewRenderTexture;
        /// <summary>
        /// Meaningful only after initialization; before that it is false even when a fixed size was
        /// requested.
        /// </summary>
        public bool HasFixedOutputSize => initialized && !tracksElementSize;
        public SynapseAppInstance Instance => instance;
        public bool HasBridge => bridge != null;

        // Invoke a host API method through this window's live bridge. The returned task only
        // resolves while the bridge is alive (i.e. the page is loaded).
        public UniTask<JToken> InvokeHostApiAsync(string method, JObject parameters) {
            // Throws right away, instead of returning a faulted task, when the page bridge does
            // not exist yet or has been disposed.
            if (bridge == null) {
                throw SynapseAppApiException.NotFound("app window has no live bridge (is the app running?)", "start the app before invoking bridge methods");
            }
            return bridge.InvokeHostApiAsync(method, parameters);
        }

        public void Show() {
            // Does nothing before OpenAsync has created the window.
            window?.Show();
        }

        /// <summary>
        /// Opens this window as the app instance's main window; the call can be awaited until the
        /// web view is ready. A second call after initialization only shows the window and loads
        /// the new content, so the size, title and id from the first call stay.
        /// </summary>
        public async UniTask OpenInstance(SynapseAppInstance owner, string html, string title, string windowId, string url = null) {
            instance = owner;
            isMainWindow = true;
            if (initialized) {
                window?.Show();
                LoadContent(html, url);
                return;
            }

            await OpenAsync(html, title, windowId, url);
        }

        /// <summary>
        /// Opens an extra window without awaiting it. width and height matter only on the first
        /// open, because CreateWebView reads them once: both above zero give a fixed output size,
        /// and anything else tracks the panel size.
        /// </summary>
        public void Open(SynapseAppInstance owner, string html, string title, string windowId, string url = null, int width = 0, int height = 0) {
            instance = owner;
            requestedWidth = width;
            requestedHeight = height;
            if (initialized) {
                window?.Show();
                LoadContent(html, url);
                return;
            }

            // Fire and forget. An exception inside OpenAsync goes to UniTask's unobserved
            // exception handling instead of reaching the caller.
            OpenAsync(html, title, windowId, url).Forget();
        }

        /// <summary>
        /// Loads new content. If the web view does not exist yet, the request is buffered and
        /// applied when initialization ends.
        /// </summary>
        public void LoadContentPublic(string html, string url = null) {
            LoadContent(html, url);
        }

        private async UniTask OpenAsync(string html, string title, string windowId, string url) {
            // UIManager has to be initialized before it can create windows.
            await UIManager.instance.WaitForInitialize;
            // Example: a requested 400 by 200 gives a 400 by 240 window, because the height plus
            // 30 (230) is raised to the 240 minimum. A request of 1000 by 600 gives 1000 by 630.
            // Without a request the 980 by 620 default is used.
            Vector2 windowSize = requestedWidth > 0 && requestedHeight > 0
                ? new Vector2(Mathf.Max(320, requestedWidth), Mathf.Max(240, requestedHeight + 30))
                : new Vector2(DefaultWidth, DefaultHeight);
            (window, _, contentArea) = UIManager.instance.ShowEmptyWindow(title, new Vector2(160, 120), windowSize, windowId, true, true, true, this);
            // Only the main window stops the instance when its UI window is destroyed. AddTo ties
            // the subscription to this component, so it ends when the component is destroyed.
            if (isMainWindow) {
                window.OnDestroyAsObservable().Subscribe(_ => {
                    var runtime = SynapseAppRuntime.Instance;
                    if (runtime != null && instance != null) {
                        runtime.StopInstanceAsync(instance.InstanceId).Forget();
                    }
                }).AddTo(this);
            }
            // Hidden overflow clips overlays that lie partly outside the content area. The column
            // direction stacks the web view above the console strip.
            contentArea.style.overflow = Overflow.Hidden;
            contentArea.style.flexDirection = FlexDirection.Column;

            // flexGrow 1 lets the web view take all the height the console strip does not use. Its
            // size changes drive OnWebViewElementResized in tracking windows.
            webViewElement = new WebViewElement();
            webViewElement.style.flexGrow = 1;
            contentArea.Add(webViewElement);
            CreateConsoleUi();
            // Runs before the web view exists, so earlier instance log entries appear as soon as
            // the console label is built.
            SubscribeInstanceConsole();

            // Added after the console, so overlays draw above both the web view and the console
            // and stretch over the whole content area.
            surfaceOverlayRoot = new VisualElement();
            surfaceOverlayRoot.style.position = Position.Absolute;
            surfaceOverlayRoot.style.left = 0;
            surfaceOverlayRoot.style.top = 0;
            surfaceOverlayRoot.style.right = 0;
            surfaceOverlayRoot.style.bottom = 0;
            surfaceOverlayRoot.pickingMode = PickingMode.Ignore;
            contentArea.Add(surfaceOverlayRoot);

            // initialized is set only after CreateWebView returns, so HasFixedOutputSize stays
            // false until a render texture exists.
            await CreateWebView(html, url);
            initialized = true;

            // Apply any state that was buffered between creation and initialization.
            if (hasPendingContent) {
                hasPendingContent = false;
                var pendingHtml = pendingContentHtml;
                var pendingUrl = pendingContentUrl;
                pendingContentHtml = null;
                pendingContentUrl = null;
                LoadContent(pendingHtml, pendingUrl);
            }
        }

        /// <summary>
        /// Builds the offscreen render path, waits for the web view, wires the bridge and event
        /// handlers, and loads the first content. The output size is fixed when the app asked for
        /// one; otherwise it comes from the laid-out content area.
        /// </summary>
        private async UniTask CreateWebView(string html, string url) {
            int width;
            int height;
            if (requestedWidth > 0 && requestedHeight > 0) {
                // Fixed output size requested by the app. Keep width 4-aligned and disable
                // size tracking so OnWebViewElementResized cannot fight the fixed size.
                width = Mathf.Max(4, requestedWidth & ~3);
                height = requestedHeight;
                tracksElementSize = false;
            } else {
                tracksElementSize = true;
                // resolvedStyle is NaN until the first layout pass, so the defaults are used in
                // that case.
                float contentWidthFloat = contentArea.resolvedStyle.width;
                float contentHeightFloat = contentArea.resolvedStyle.height;
                width = float.IsNaN(contentWidthFloat) ? DefaultWidth : Mathf.Max(320, Mathf.RoundToInt(contentWidthFloat));
                height = float.IsNaN(contentHeightFloat) ? DefaultHeight : Mathf.Max(240, Mathf.RoundToInt(contentHeightFloat));
                // A measured size at or below the minimum also falls back. A content area 300 px
                // wide is raised to 320 by Max and then replaced by 980, and the width is then
                // rounded down to a multiple of 4.
                if (width <= 320) width = DefaultWidth;
                if (height <= 240) height = DefaultHeight;
                width &= ~3;
            }
            // All offscreen objects hang under one child of this GameObject, so destroying
            // webViewRoot removes the camera, canvas and web view together.
            webViewRoot = new GameObject("SynapseAppWebView");
            webViewRoot.transform.SetParent(transform, false);

            // 24-bit depth buffer and ARGB32 colour; ResizeOutput uses the same settings when it
            // replaces the texture.
            webViewRenderTexture = new RenderTexture(width, height, 24, RenderTextureFormat.ARGB32) {
                name = "SynapseAppWebViewRT"
            };
            webViewRenderTexture.Create();

            var cameraObject = new GameObject("SynapseAppWebViewCamera");
            cameraObject.transform.SetParent(webViewRoot.transform, false);
            webViewCamera = cameraObject.AddComponent<Camera>();
            // The camera draws only layer 7, the layer the canvas below is put on, into the render
            // texture. The transparent clear colour keeps page transparency in the output.
            webViewCamera.cullingMask = 1 << 7;
            webViewCamera.clearFlags = CameraClearFlags.SolidColor;
            webViewCamera.backgroundColor = Color.clear;
            webViewCamera.orthographic = true;
            // Half the texture height, kept in step with the texture height here and in
            // ResizeOutput.
            webViewCamera.orthographicSize = height / 2f;
            webViewCamera.nearClipPlane = 0.1f;
            webViewCamera.farClipPlane = 100f;
            webViewCamera.targetTexture = webViewRenderTexture;
            // Depth -100 makes this camera render before cameras with a higher depth in the same
            // frame.
            webViewCamera.depth = -100;

            var canvasObject = new GameObject("SynapseAppWebViewCanvas");
            canvasObject.transform.SetParent(webViewRoot.transform, false);
            canvasObject.layer = 7;
            var canvas = canvasObject.AddComponent<Canvas>();
            // Screen-space-camera mode renders the canvas through webViewCamera, 10 units in front
            // of it, which is inside the 0.1 to 100 clip range.
            canvas.renderMode = RenderMode.ScreenSpaceCamera;
            canvas.worldCamera = webViewCamera;
            canvas.planeDistance = 10f;
            var scaler = canvasObject.AddComponent<UnityEngine.UI.CanvasScaler>();
            // Scaling with screen size, with the texture size as the reference resolution, keeps
            // the canvas at a scale of one relative to the texture. ResizeOutput updates the
            // reference whenever the texture changes.
            scaler.uiScaleMode = UnityEngine.UI.CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = new Vector2(width, height);
            scaler.matchWidthOrHeight = 0.5f;
            webViewCanvasScaler = scaler;
            canvasObject.AddComponent<UnityEngine.UI.GraphicRaycaster>();

            // The prefab fills the whole canvas through stretched anchors with zero offsets. It
            // renders at resolution 1, with keyboard input and page console logging turned on.
            webViewPrefab = CanvasWebViewPrefab.Instantiate();
            webViewPrefab.transform.SetParent(canvas.transform, false);
            webViewPrefab.KeyboardEnabled = true;
            webViewPrefab.Resolution = 1f;
            webViewPrefab.LogConsoleMessages = true;

            var rect = webViewPrefab.GetComponent<RectTransform>();
            rect.anchorMin = Vector2.zero;
            rect.anchorMax = Vector2.one;
            rect.offsetMin = Vector2.zero;
            rect.offsetMax = Vector2.zero;
            rect.localScale = Vector3.one;

            // Everything that uses WebView has to wait here. Until this point
            // webViewPrefab.WebView is null, and LoadContent buffers instead of loading.
            await webViewPrefab.WaitUntilInitialized();
            // Registered as a page load script so window.synapse exists on every page the view
            // loads. OnLoadProgressChanged injects the same script again after each load finishes.
            webViewPrefab.WebView.PageLoadScripts.Add(BootstrapJavaScript);
            webViewPrefab.WebView.ConsoleMessageLogged += OnConsoleMessageLogged;
            webViewPrefab.WebView.LoadFailed += OnLoadFailed;
            webViewPrefab.WebView.LoadProgressChanged += OnLoadProgressChanged;
            // The bridge receives the debug-line callback, so its traces appear only while Debug
            // is on. The bridge and the MIDI subscription are in place before LoadContent below
            // starts the first page.
            bridge = new SynapseAppBridge(webViewPrefab.WebView, this, instance, AddBridgeDebugLine);
            SubscribeMidiLearnEvents();
            // The element receives the starting size. Only tracking windows listen for element
            // resizes, so a fixed-size output never follows the panel.
            webViewElement.SetWebView(webViewPrefab.WebView, width, height);
            if (tracksElementSize) {
                webViewElement.OnResized = OnWebViewElementResized;
            }
            AddConsoleLine("webview initialized");
            LoadContent(html, url);
        }

        /// <summary>
        /// Debounces element size changes. Each call records the newest size and pushes the commit
        /// time 0.2 s into the future; Update commits it once no new size has arrived for that
        /// long. A size equal to the current texture is ignored only when nothing is pending, so
        /// going back to the original size still replaces an older pending size.
        /// </summary>
        private void OnWebViewElementResized(int width, int height) {
            // Every call is ignored when the output size is fixed, and so are zero or negative
            // sizes.
            if (!tracksElementSize || width <= 0 || height <= 0) return;
            if (!hasPendingResize && webViewRenderTexture != null
                && webViewRenderTexture.width == width && webViewRenderTexture.height == height) {
                return;
            }
            pendingRtWidth = width;
            pendingRtHeight = height;
            pendingResizeAt = Time.unscaledTime + ResizeSettleDelay;
            hasPendingResize = true;
        }

        /// <summary>
        /// Replaces the render texture with one of the given size, rounded down to a multiple of 4
        /// with a minimum of 4 wide and 1 high; for example, 642 by 0 becomes 640 by 1. Nothing
        /// happens for fixed-size windows, before the camera exists, or when the size already
        /// matches.
        /// </summary>
        public void ResizeOutput(int w, int h) {
            if (!tracksElementSize || webViewCamera == null) return;
            w &= ~3;
            w = Mathf.Max(4, w);
            h = Mathf.Max(1, h);
            if (webViewRenderTexture != null && webViewRenderTexture.width == w && webViewRenderTexture.height == h) return;

            // The new texture is created and given to the camera before the old one is released,
            // so the camera never targets a released texture. webViewElement receives the new
            // texture on the next Update.
            var newRT = new RenderTexture(w, h, 24, RenderTextureFormat.ARGB32) {
                name = "SynapseAppWebViewRT"
            };
            newRT.Create();

            var oldRT = webViewRenderTexture;
            webViewRenderTexture = newRT;
            webViewCamera.orthographicSize = h / 2f;
            webViewCamera.targetTexture = webViewRenderTexture;
            if (webViewCanvasScaler != null) {
                webViewCanvasScaler.referenceResolution = new Vector2(w, h);
            }

            // Release frees the GPU memory, and Destroy removes the texture object itself.
            if (oldRT != null) {
                oldRT.Release();
                Destroy(oldRT);
            }
        }

        /// <summary>
        /// Builds a 26 px strip at the bottom of the content area. It holds the Console button, a
        /// status label, the Debug toggle, and Copy and Clear buttons, above a hidden scroll view
        /// with one Label containing all the log text.
        /// </summary>
        private void CreateConsoleUi() {
            consoleRoot = new VisualElement();
            consoleRoot.style.height = 26;
            consoleRoot.style.minHeight = 26;
            consoleRoot.style.borderTopWidth = 1;
            consoleRoot.style.borderTopColor = new Color(1, 1, 1, 0.16f);
            consoleRoot.style.backgroundColor = new Color(0.03f, 0.04f, 0.055f, 1);

            var toolbar = new VisualElement();
            toolbar.style.flexDirection = FlexDirection.Row;
            toolbar.style.alignItems = Align.Center;
            toolbar.style.paddingLeft = 8;
            toolbar.style.paddingRight = 8;
            toolbar.style.height = 26;
            consoleRoot.Add(toolbar);

            var toggle = new Button(ToggleConsole) { text = "Console" };
            toggle.style.marginRight = 6;
            toolbar.Add(toggle);

            var status = new Label("Closed");
            status.style.flexGrow = 1;
            status.style.opacity = 0.65f;
            toolbar.Add(status);

            var debugToggle = new Toggle("Debug") {
                value = bridgeDebugEnabled
            };
            // Changing the toggle affects only messages logged afterwards; lines already in the
            // console stay.
            debugToggle.RegisterValueChangedCallback(evt => bridgeDebugEnabled = evt.newValue);
            debugToggle.style.marginRight = 8;
            toolbar.Add(debugToggle);

            var copyButton = new Button(CopyConsoleText) { text = "Copy" };
            copyButton.style.marginRight = 6;
            toolbar.Add(copyButton);

            // Clear empties only this label's text. Entries kept by the instance itself are not
            // removed.
            var clearButton = new Button(() => consoleText.text = "") { text = "Clear" };
            toolbar.Add(clearButton);

            consoleScrollView = new ScrollView();
            consoleScrollView.style.flexGrow = 1;
            // Hidden until the console is expanded. The label inside wraps and grows, and the
            // scroll view takes the overflow.
            consoleScrollView.style.display = DisplayStyle.None;
            consoleText = new Label();
            consoleText.style.whiteSpace = WhiteSpace.Normal;
            consoleText.style.fontSize = 11;
            consoleText.style.color = new Color(0.96f, 0.96f, 0.97f, 1);
            consoleText.style.paddingLeft = 8;
            consoleText.style.paddingRight = 8;
            consoleText.style.paddingBottom = 8;
            consoleScrollView.Add(consoleText);
            consoleRoot.Add(consoleScrollView);
            contentArea.Add(consoleRoot);
        }

        /// <summary>
        /// Switches between the 26 px collapsed strip and a 148 px panel with a 92 px minimum, and
        /// shows or hides the log scroll view. The web view above shrinks or grows because it
        /// flexes.
        /// </summary>
        private void ToggleConsole() {
            consoleExpanded = !consoleExpanded;
            consoleRoot.style.height = consoleExpanded ? 148 : 26;
            consoleRoot.style.minHeight = consoleExpanded ? 92 : 26;
            consoleScrollView.style.display = consoleExpanded ? DisplayStyle.Flex : DisplayStyle.None;
        }

        /// <summary>
        /// Mirrors the instance log into this console, but only for the main window and only once.
        /// Existing entries are replayed first, then new ones arrive through ConsoleEntryAdded.
        /// Windows without an instance return early.
        /// </summary>
        private void SubscribeInstanceConsole() {
            if (instance == null || !isMainWindow || consoleEntryHandler != null) return;
            foreach (var entry in instance.Console) {
                RenderConsoleEntry(entry);
            }
            consoleEntryHandler = RenderConsoleEntry;
            instance.ConsoleEntryAdded += consoleEntryHandler;
        }

        private void AddConsoleLine(string message) {
            AddConsoleLine("log", message);
        }

        /// <summary>
        /// With an instance, the message goes only to instance.Log and is not rendered here
        /// directly. The main window shows it through its ConsoleEntryAdded subscription; other
        /// windows of the instance do not show it locally. Without an instance, it is rendered at
        /// once with the local time. Null or empty messages are dropped.
        /// </summary>
        private void AddConsoleLine(string severity, string message) {
            if (string.IsNullOrEmpty(message)) return;
            if (instance != null) {
                instance.Log(severity, message);
                return;
            }

            RenderConsoleEntry(new AppConsoleEntry(System.DateTime.Now, severity, message));
        }

        /// <summary>
        /// Appends one line such as "[14:03:07] warn: message". The scroll to the end is scheduled
        /// rather than done now, so it runs after the label has grown. Entries are dropped while
        /// consoleText is still null.
        /// </summary>
        private void RenderConsoleEntry(AppConsoleEntry entry) {
            if (consoleText == null || entry == null) return;
            consoleText.text += $"[{entry.Time:HH:mm:ss}] {entry.Severity}: {entry.Message}\n";
            consoleScrollView?.schedule.Execute(() => {
                consoleScrollView.scrollOffset = new Vector2(0, float.MaxValue);
            });
        }

        private void CopyConsoleText() {
            // Copies the whole console text to the system clipboard, then logs a confirmation
            // line, so that line is not part of the copied text.
            GUIUtility.systemCopyBuffer = consoleText?.text ?? "";
            AddConsoleLine("console copied to clipboard");
        }

        /// <summary>
        /// Passed to the bridge; messages are dropped unless the Debug toggle is on.
        /// </summary>
        private void AddBridgeDebugLine(string message) {
            if (bridgeDebugEnabled) AddConsoleLine("bridge", message);
        }

        /// <summary>
        /// Maps page console levels to severities: Error to error, Warning to warn, anything else
        /// to log. With Debug off, only errors and warnings get through. The page message's source
        /// and line are appended.
        /// </summary>
        private void OnConsoleMessageLogged(object sender, ConsoleMessageEventArgs eventArgs) {
            if (!bridgeDebugEnabled
                && eventArgs.Level != ConsoleMessageLevel.Error
                && eventArgs.Level != ConsoleMessageLevel.Warning) {
                return;
            }
            var severity = eventArgs.Level == ConsoleMessageLevel.Error
                ? "error"
                : eventArgs.Level == ConsoleMessageLevel.Warning
                    ? "warn"
                    : "log";
            AddConsoleLine(severity, $"{eventArgs.Message} ({eventArgs.Source}:{eventArgs.Line})");
        }

        /// <summary>
        /// Load failures are always logged as errors, with the native error code and the url,
        /// whatever the Debug toggle says.
        /// </summary>
        private void OnLoadFailed(object sender, LoadFailedEventArgs eventArgs) {
            AddConsoleLine("error", $"load failed: {eventArgs.NativeErrorCode} {eventArgs.Url}");
        }

        /// <summary>
        /// Traces every progress step while Debug is on. On the Finished step it runs the bootstrap
        /// again and logs whether window.vuplex and window.synapse exist, together with the page
        /// url.
        /// </summary>
        private void OnLoadProgressChanged(object sender, ProgressChangedEventArgs eventArgs) {
            if (bridgeDebugEnabled) AddConsoleLine("bridge", $"load {eventArgs.Type} {eventArgs.Progress:0.00}");
            if (eventArgs.Type != ProgressChangeType.Finished || webViewPrefab?.WebView == null) return;

            // Inject the bootstrap again as a fallback; its own guard keeps this idempotent if a
            // page load script already ran.
            webViewPrefab.WebView.ExecuteJavaScript(BootstrapJavaScript);
            // This check is a plain log-level message, so it reaches the console only while Debug
            // is on.
            webViewPrefab.WebView.ExecuteJavaScript("console.log('[SynapseApp] bridge status', !!window.vuplex, !!window.synapse, location.href)");
        }

        /// <summary>
        /// Loads content, or buffers it when the web view is not ready. A non-empty url wins over
        /// html. With no url, a null html loads an empty page. Buffering overwrites any earlier
        /// pending request.
        /// </summary>
        private void LoadContent(string html, string url) {
            if (webViewPrefab?.WebView == null) {
                pendingContentHtml = html;
                pendingContentUrl = url;
                hasPendingContent = true;
                return;
            }

            if (!string.IsNullOrEmpty(url)) {
                webViewPrefab.WebView.LoadUrl(url);
                return;
            }

            webViewPrefab.WebView.LoadHtml(html ?? "");
        }

        /// <summary>
        /// Creates a surface for the page, or rebinds an existing one. type defaults to
        /// layer-preview and must be layer-preview or texture. A layer preview needs a layerId that
        /// FindLayer resolves; a texture surface keeps textureId and has no layer. An existing id
        /// reuses its Image. The returned JSON includes the id generated when none was given.
        /// </summary>
        public JObject AttachSurface(JObject parameters) {
            string surfaceId = GetSurfaceId(parameters);
            string type = parameters.Value<string>("type") ?? "layer-preview";
            if (type != "layer-preview" && type != "texture") {
                throw SynapseAppApiException.InvalidParams(
                    "Unsupported surface type: " + type + " (expected 'texture' or 'layer-preview')", null);
            }
            string layerId = parameters.Value<string>("layerId");
            LayerAbstract layer = type == "layer-preview" ? SynapseHostApi.FindLayer(layerId) : null;
            if (type == "layer-preview" && layer == null) {
                throw SynapseAppApiException.NotFound("Layer not found",
                    "list layers with synapse.layers.list() and pass a valid layerId");
            }

            // The binding is stored before layout is applied, so a repeated attach with the same
            // id updates the existing overlay instead of adding a second Image.
            if (!surfaces.TryGetValue(surfaceId, out var binding)) {
                binding = CreateSurfaceBinding(surfaceId);
                surfaces[surfaceId] = binding;
            }
            // The binding stores the layer's CurrentGuid rather than the raw layerId, and
            // UpdateSurface compares against that value later.
            binding.LayerId = layer?.CurrentGuid;
            binding.Layer = layer;
            binding.TextureId = parameters.Value<string>("textureId");
            binding.Type = type;
            // A reloaded page restarts its layout version counter, so an attach starts a new sequence.
            binding.LayoutVersion = 0;
            // Layout, sorting and the first texture lookup run in this order, so the returned JSON
            // already reflects visibility, pointer mode and z order.
            ApplySurfaceLayout(binding, parameters);
            SortSurfaceOverlays();
            UpdateSurfaceTexture(binding);
            return ToSurfaceJson(binding);
        }

        /// <summary>
        /// Changes an existing surface. An unknown id falls back to AttachSurface and its
        /// validation. An empty layerId or textureId keeps the current value, and the surface type
        /// is never changed here. A new layerId must resolve, or NotFound is thrown.
        /// </summary>
        public JObject UpdateSurface(JObject parameters) {
            string surfaceId = GetSurfaceId(parameters);
            if (!surfaces.TryGetValue(surfaceId, out var binding)) {
                return AttachSurface(parameters);
            }

            string layerId = parameters.Value<string>("layerId");
            // The comparison is against the stored CurrentGuid, so passing that same guid again
            // skips the lookup.
            if (!string.IsNullOrEmpty(layerId) && layerId != binding.LayerId) {
                LayerAbstract layer = SynapseHostApi.FindLayer(layerId);
                if (layer == null) {
                    throw SynapseAppApiException.NotFound("Layer not found",
                        "list layers with synapse.layers.list() and pass a valid layerId");
                }
                binding.LayerId = layer.CurrentGuid;
                binding.Layer = layer;
            }

            string textureId = parameters.Value<string>("textureId");
            if (!string.IsNullOrEmpty(textureId)) {
                binding.TextureId = textureId;
            }

            ApplySurfaceLayout(binding, parameters);
            SortSurfaceOverlays();
            UpdateSurfaceTexture(binding);
            return ToSurfaceJson(binding);
        }

        /// <summary>
        /// Removes the overlay Image and its binding. An unknown id is not an error and answers
        /// detached false, so detaching twice is harmless.
        /// </summary>
        public JObject DetachSurface(JObject parameters) {
            string surfaceId = GetSurfaceId(parameters);
            if (!surfaces.TryGetValue(surfaceId, out var binding)) {
                return new JObject { ["detached"] = false };
            }

            binding.Image.RemoveFromHierarchy();
            surfaces.Remove(surfaceId);
            return new JObject {
                ["id"] = surfaceId,
                ["surfaceId"] = surfaceId,
                ["detached"] = true
            };
        }

        /// <summary>
        /// The Image scales its texture to fit while keeping the aspect ratio, and starts out
        /// non-pickable; ApplySurfaceLayout decides picking later. The pointer callbacks are
        /// registered once here and find their binding through userData.
        /// </summary>
        private SurfaceBinding CreateSurfaceBinding(string surfaceId) {
            var image = new Image {
                name = surfaceId,
                scaleMode = ScaleMode.ScaleToFit,
                pickingMode = PickingMode.Ignore
            };
            image.style.position = Position.Absolute;
            image.RegisterCallback<PointerDownEvent>(OnSurfacePointerDown);
            image.RegisterCallback<PointerMoveEvent>(OnSurfacePointerMove);
            image.RegisterCallback<PointerUpEvent>(OnSurfacePointerUp);
            image.RegisterCallback<WheelEvent>(OnSurfaceWheel);
            surfaceOverlayRoot.Add(image);

            var binding = new SurfaceBinding {
                SurfaceId = surfaceId,
                Image = image
            };
            image.userData = binding;
            return binding;
        }

        /// <summary>
        /// Places one overlay from a page layout snapshot. clipRect, falling back to rect, gives
        /// the drawn area, and viewport gives the page size used for the scale; rect and viewport
        /// are both required. The overlay shows only when visible is not false and the clipped area
        /// is non-empty.
        /// </summary>
        private void ApplySurfaceLayout(SurfaceBinding binding, JObject parameters) {
            var rect = parameters["rect"] as JObject;
            var clipRect = parameters["clipRect"] as JObject ?? rect;
            var viewport = parameters["viewport"] as JObject;
            if (rect == null || viewport == null) {
                throw SynapseAppApiException.InvalidParams("surface.attach requires rect and viewport", null);
            }

            // Drop stale, out-of-order pushes. The page stamps each layout snapshot with a monotonic
            // version; a throttled webview can flush an old snapshot after a fresher one landed, and
            // honoring it would snap the overlay back to a stale position.
            // Version 0 / absent = unversioned caller (e.g. synapse.surface.update) — always apply.
            long version = parameters.Value<long?>("version") ?? 0L;
            // Example: after version 7 has been applied, a late version 5 is dropped. Version 0
            // always applies and leaves the stored version unchanged. The stored version only
            // grows until AttachSurface resets it to 0.
            if (version != 0 && version < binding.LayoutVersion) {
                return;
            }
            if (version != 0) {
                binding.LayoutVersion = version;
            }

            var (scale, originX, originY) = ComputePageMapping(viewport);
            bool visible = parameters.Value<bool?>("visible") ?? true;
            // Negative sizes are clamped to 0, so a fully clipped element yields zero and hides
            // the overlay.
            float clipWidth = Mathf.Max(0.0f, clipRect.Value<float?>("width") ?? 0.0f);
            float clipHeight = Mathf.Max(0.0f, clipRect.Value<float?>("height") ?? 0.0f);
            binding.Visible = visible && clipWidth > 0.0f && clipHeight > 0.0f;
            // pointer and zOrder are read again on every push. A missing pointer becomes web, and
            // a missing zOrder becomes 0.
            binding.PointerMode = NormalizePointerMode(parameters.Value<string>("pointer"));
            binding.ZOrder = parameters.Value<int?>("zOrder") ?? 0;

            // Texture surfaces get no backdrop. Layer previews get a 72 percent black backdrop
            // behind the letterboxed image.
            binding.Image.style.backgroundColor = binding.Type == "texture"
                ? Color.clear
                : new Color(0, 0, 0, 0.72f);
            binding.Image.style.display = binding.Visible ? DisplayStyle.Flex : DisplayStyle.None;
            // Every mode except passthrough catches pointers. A web-mode surface does so only when
            // it shows a texture that the instance maps to a live window, since otherwise there is
            // nothing to forward to. While the Image catches pointers, the element underneath does
            // not receive them.
            bool captureOwner = ShouldCaptureSurfacePointer(binding.PointerMode);
            if (captureOwner && binding.PointerMode == "web") {
                bool hasLiveOwner = binding.Type == "texture"
                                    && instance != null
                                    && instance.TryResolveTextureWindow(binding.TextureId, out _);
                captureOwner = hasLiveOwner;
            }
            binding.Image.pickingMode = captureOwner ? PickingMode.Position : PickingMode.Ignore;

            // Layout coords are page CSS px; the overlay lives in contentArea's space with the fitted
            // rect offset (panel-local = page px * scale + origin).
            binding.Image.style.left = originX + clipRect.Value<float?>("x").GetValueOrDefault() * scale;
            binding.Image.style.top = originY + clipRect.Value<float?>("y").GetValueOrDefault() * scale;
            binding.Image.style.width = Mathf.Max(1.0f, clipWidth * scale);
            binding.Image.style.height = Mathf.Max(1.0f, clipHeight * scale);
        }

        // Maps page CSS px onto the panel space of the element that shows the web view:
        //   panel = page * scale + origin.
        private (float scale, float originX, float originY) ComputePageMapping(JObject viewport) {
            // Only the first ratio that differs from 1 by more than 0.001 is reported; the ratio
            // itself takes no part in the mapping.
            float dpr = viewport.Value<float?>("devicePixelRatio") ?? 1.0f;
            if (!dprWarned && Mathf.Abs(dpr - 1.0f) > 0.0010f) {
                dprWarned = true;
                AddConsoleLine("warn", $"surface viewport devicePixelRatio={dpr:0.###} != 1; overlay mapping assumes 1 and may skew");
            }
            float pageViewportWidth = Mathf.Max(1.0f, viewport.Value<float?>("width") ?? 1.0f);
            float pageViewportHeight = Mathf.Max(1.0f, viewport.Value<float?>("height") ?? 1.0f);
            // Uses the web view element when it exists, otherwise the content area. The layout
            // rect is NaN before the first layout pass, so resolvedStyle sizes and zero offsets
            // are used then. Each size is at least 1, which keeps the divisions below finite.
            VisualElement stretchTarget = webViewElement ?? contentArea;
            Rect contentRect = stretchTarget.layout;
            float contentWidth = Mathf.Max(1f, float.IsNaN(contentRect.width) ? stretchTarget.resolvedStyle.width : contentRect.width);
            float contentHeight = Mathf.Max(1f, float.IsNaN(contentRect.height) ? stretchTarget.resolvedStyle.height : contentRect.height);
            float panelOffsetX = float.IsNaN(contentRect.x) ? 0f : contentRect.x;
            float panelOffsetY = float.IsNaN(contentRect.y) ? 0f : contentRect.y;

            if (tracksElementSize || webViewRenderTexture == null) {
                // The tracked element shows the page at its own size, so the plain ratio applies
                // and the origin is the element offset.
                float ratioScale = 0.5f * (contentWidth / pageViewportWidth) + 0.5f * (contentHeight / pageViewportHeight);
                return (ratioScale, panelOffsetX, panelOffsetY);
            }

            // Fixed RT: the texture is fitted into the element, so combine the texture/page ratio
            // with the fit factor and centre the fitted rect.
            float textureWidth = Mathf.Max(1f, webViewRenderTexture.width);
            float textureHeight = Mathf.Max(1f, webViewRenderTexture.height);
            // The geometric mean of the two texture-to-page ratios gives a single uniform factor;
            // for example, a 1920 by 1080 texture of a 960 by 540 page gives 2.
            float compositionFactor = Mathf.Sqrt((textureWidth / pageViewportWidth) * (textureHeight / pageViewportHeight));
            float fitFactor = Mathf.Min(contentWidth / textureWidth, contentHeight / textureHeight);
            float fittedWidth = textureWidth * fitFactor;
            float fittedHeight = textureHeight * fitFactor;
            return (compositionFactor * fitFactor,
                panelOffsetX + (contentWidth - fittedWidth) / 2f,
                panelOffsetY + (contentHeight - fittedHeight) / 2f);
        }

        /// <summary>
        /// Passes MIDI-learn changes to the page as bridge events, and does nothing when no
        /// MidiMappingManager exists. Assign-mode and selection changes both send the full current
        /// state rather than just the changed value.
        /// </summary>
        private void SubscribeMidiLearnEvents() {
            MidiMappingManager manager = MidiMappingManager.instance;
            if (manager == null) return;
            manager.OnAssignModeChanged += midiAssignModeHandler = _ => SendMidiLearnEvent();
            manager.OnSelectionChanged += midiSelectionHandler = _ => SendMidiLearnEvent();
            manager.OnMappingCreated += midiMappingCreatedHandler = (targetId, mapping) => SendMidiMappedEvent(targetId, mapping, false);
            manager.OnMappingDeleted += midiMappingDeletedHandler = (targetId, mapping) => SendMidiMappedEvent(targetId, mapping, true);
        }

        /// <summary>
        /// Removes only handlers that were added, then clears them, so calling it twice or without
        /// an earlier subscribe has no further effect.
        /// </summary>
        private void UnsubscribeMidiLearnEvents() {
            MidiMappingManager manager = MidiMappingManager.instance;
            if (manager != null) {
                if (midiAssignModeHandler != null) manager.OnAssignModeChanged -= midiAssignModeHandler;
                if (midiSelectionHandler != null) manager.OnSelectionChanged -= midiSelectionHandler;
                if (midiMappingCreatedHandler != null) manager.OnMappingCreated -= midiMappingCreatedHandler;
                if (midiMappingDeletedHandler != null) manager.OnMappingDeleted -= midiMappingDeletedHandler;
            }
            midiAssignModeHandler = null;
            midiSelectionHandler = null;
            midiMappingCreatedHandler = null;
            midiMappingDeletedHandler = null;
        }

        /// <summary>
        /// Sends midi.learn with the manager's current assign mode and selected target; the page
        /// shows or hides its learn overlays from it. Nothing is sent before the bridge exists.
        /// </summary>
        private void SendMidiLearnEvent() {
            MidiMappingManager manager = MidiMappingManager.instance;
            if (manager == null) return;
            bridge?.SendEvent(new JObject {
                ["type"] = "midi.learn",
                ["active"] = manager.IsAssignMode,
                ["selectedTargetId"] = manager.SelectedTargetId
            });
        }

        /// <summary>
        /// Sends midi.mapped with the mapping's signal key and whether it was removed. The page
        /// uses it to update the signals and badges of its anchored bindings.
        /// </summary>
        private void SendMidiMappedEvent(string targetId, MidiMapping mapping, bool removed) {
            bridge?.SendEvent(new JObject {
                ["type"] = "midi.mapped",
                ["targetId"] = targetId,
                ["signal"] = MidiMappingManager.GetSignalKey(mapping),
                ["removed"] = removed
            });
        }

        /// <summary>
        /// BringToFront in ascending ZOrder leaves the highest ZOrder last, so that surface draws
        /// on top. The page encodes CSS z-index times 1000000 plus DOM order into zOrder.
        /// </summary>
        private void SortSurfaceOverlays() {
            foreach (var surface in surfaces.Values.OrderBy(surface => surface.ZOrder)) {
                surface.Image.BringToFront();
            }
        }

        /// <summary>
        /// Commits a settled resize, then copies the current render texture into the element and
        /// refreshes every surface's image, because source textures can be replaced at any time.
        /// Until a render texture and element exist, only the resize check runs.
        /// </summary>
        private void Update() {
            if (hasPendingResize && Time.unscaledTime >= pendingResizeAt) {
                hasPendingResize = false;
                ResizeOutput(pendingRtWidth, pendingRtHeight);
            }
            if (webViewRenderTexture == null || webViewElement == null) return;
            webViewElement.UpdateTexture(webViewRenderTexture);
            foreach (var surface in surfaces.Values) {
                UpdateSurfaceTexture(surface);
            }
        }

        /// <summary>
        /// Resolves one surface's image each frame. Texture surfaces ask the runtime by textureId
        /// and show nothing when it cannot resolve; layer previews show the layer's current output
        /// texture. Hidden surfaces are skipped and keep their last image.
        /// </summary>
        private static void UpdateSurfaceTexture(SurfaceBinding binding) {
            if (binding.Image == null || !binding.Visible) return;
            if (binding.Type == "texture") {
                var runtime = SynapseAppRuntime.Instance;
                RenderTexture resolved;
                binding.Image.image = runtime != null && runtime.ResolveTexture(binding.TextureId, out resolved) ? resolved : null;
            } else {
                binding.Image.image = binding.Layer != null ? binding.Layer.GetOutputTexture().Value : null;
            }
            binding.Image.MarkDirtyRepaint();
        }

        /// <summary>
        /// Captures the pointer so move and up events keep reaching this Image after the pointer
        /// leaves it. It then reports to the page, forwards into the target window, or both, as the
        /// mode asks. StopPropagation keeps the press away from elements behind.
        /// </summary>
        private void OnSurfacePointerDown(PointerDownEvent evt) {
            var binding = GetSurfaceBinding(evt);
            if (binding == null || !ShouldCaptureSurfacePointer(binding.PointerMode)) return;
            PointerCaptureHelper.CapturePointer(binding.Image, evt.pointerId);
            if (ShouldEmitSurfacePointer(binding.PointerMode)) EmitSurfacePointer(binding, "down", evt);
            ForwardPointerToWebIfNeeded(binding, "down", evt.position, evt.deltaPosition);
            evt.StopPropagation();
        }

        private void OnSurfacePointerMove(PointerMoveEvent evt) {
            var binding = GetSurfaceBinding(evt);
            if (binding == null || !ShouldCaptureSurfacePointer(binding.PointerMode)) return;
            if (ShouldEmitSurfacePointer(binding.PointerMode)) EmitSurfacePointer(binding, "move", evt);
            ForwardPointerToWebIfNeeded(binding, "move", evt.position, evt.deltaPosition);
            evt.StopPropagation();
        }

        /// <summary>
        /// Releases the capture taken on pointer down, after the up event has been reported and
        /// forwarded.
        /// </summary>
        private void OnSurfacePointerUp(PointerUpEvent evt) {
            var binding = GetSurfaceBinding(evt);
            if (binding == null || !ShouldCaptureSurfacePointer(binding.PointerMode)) return;
            if (ShouldEmitSurfacePointer(binding.PointerMode)) EmitSurfacePointer(binding, "up", evt);
            ForwardPointerToWebIfNeeded(binding, "up", evt.position, evt.deltaPosition);
            PointerCaptureHelper.ReleasePointer(binding.Image, evt.pointerId);
            evt.StopPropagation();
        }

        /// <summary>
        /// Wheel deltas are scaled by 0.01 before forwarding, so a delta of 120 becomes a scroll of
        /// 1.2. The page event carries the unscaled delta.
        /// </summary>
        private void OnSurfaceWheel(WheelEvent evt) {
            var binding = GetSurfaceBinding(evt);
            if (binding == null || !ShouldCaptureSurfacePointer(binding.PointerMode)) return;
            if (ShouldEmitSurfacePointer(binding.PointerMode)) EmitSurfaceWheel(binding, evt);
            if (TryGetSurfaceForwardTarget(binding, evt.mousePosition, out var forwardWindow, out var forwardPoint)) {
                Vector2 webScroll = new Vector2(evt.delta.x * 0.01f, evt.delta.y * 0.01f);
                forwardWindow.ForwardScroll(webScroll, forwardPoint);
            }
            evt.StopPropagation();
        }

        /// <summary>
        /// Returns null for elements that are not surface Images, and every handler treats that as
        /// nothing to do.
        /// </summary>
        private static SurfaceBinding GetSurfaceBinding(EventBase evt) {
            return (evt.currentTarget as VisualElement)?.userData as SurfaceBinding;
        }

        /// <summary>
        /// Pointer mode rules: passthrough catches nothing; none catches but neither reports nor
        /// forwards; surface reports to the page; web forwards to the target window; both does
        /// both.
        /// </summary>
        private static bool ShouldCaptureSurfacePointer(string pointerMode) {
            return pointerMode != "passthrough";
        }

        private static bool ShouldEmitSurfacePointer(string pointerMode) {
            return pointerMode == "surface" || pointerMode == "both";
        }

        private static bool ShouldForwardSurfacePointer(string pointerMode) {
            return pointerMode == "web" || pointerMode == "both";
        }

        /// <summary>
        /// Known modes pass through unchanged and sr is read as surface. Null, empty or any unknown
        /// value becomes web, the same default the page script uses.
        /// </summary>
        private static string NormalizePointerMode(string pointerMode) {
            switch (pointerMode) {
                case "surface":
                case "both":
                case "none":
                case "passthrough":
                case "web":
                    return pointerMode;
                case "sr":
                    return "surface";
                case null:
                case "":
                default:
                    return "web";
            }
        }

        /// <summary>
        /// Forwards one phase when the surface shows a texture owned by a live window and the point
        /// lies on the drawn texture; otherwise the phase is dropped.
        /// </summary>
        private void ForwardPointerToWebIfNeeded(SurfaceBinding binding, string phase, Vector2 panelPosition, Vector2 delta) {
            if (!TryGetSurfaceForwardTarget(binding, panelPosition, out var targetWindow, out var normalizedPoint)) return;
            targetWindow.ForwardPointer(phase, normalizedPoint, delta);
        }

        /// <summary>
        /// Forwarding needs web or both mode, a texture surface, and an instance that maps the
        /// textureId to a window. The point is then normalized to that texture.
        /// </summary>
        private bool TryGetSurfaceForwardTarget(SurfaceBinding binding, Vector2 panelPosition, out SynapseAppWindow targetWindow, out Vector2 normalizedPoint) {
            targetWindow = null;
            normalizedPoint = Vector2.zero;
            if (!ShouldForwardSurfacePointer(binding.PointerMode)
                || binding.Type != "texture"
                || instance == null
                || !instance.TryResolveTextureWindow(binding.TextureId, out targetWindow)) {
                return false;
            }
            return TryGetSurfaceTexturePoint(binding, panelPosition, out normalizedPoint);
        }

        /// <summary>
        /// Converts a panel position to 0..1 coordinates on the letterboxed texture inside the
        /// Image, using the same fit as ScaleToFit. Example: a 200 by 200 content rect showing a
        /// 400 by 200 texture draws 200 by 100 at y 50. Local (100, 100) then gives (0.5, 0.5),
        /// while local y 20 falls outside and returns false.
        /// </summary>
        private static bool TryGetSurfaceTexturePoint(SurfaceBinding binding, Vector2 panelPosition, out Vector2 normalized) {
            normalized = Vector2.zero;
            var image = binding.Image;
            Rect contentRect = image.contentRect;
            if (contentRect.width <= 0 || contentRect.height <= 0) return false;

            Vector2 local = image.WorldToLocal(panelPosition);
            Texture texture = image.image;
            // Without a texture, the content rect itself is the draw area.
            float textureWidth = texture != null ? texture.width : contentRect.width;
            float textureHeight = texture != null ? texture.height : contentRect.height;
            if (textureWidth <= 0 || textureHeight <= 0) return false;

            float scale = Mathf.Min(contentRect.width / textureWidth, contentRect.height / textureHeight);
            float drawWidth = textureWidth * scale;
            float drawHeight = textureHeight * scale;
            float drawX = contentRect.x + (contentRect.width - drawWidth) / 2f;
            float drawY = contentRect.y + (contentRect.height - drawHeight) / 2f;
            float nx = (local.x - drawX) / drawWidth;
            float ny = (local.y - drawY) / drawHeight;
            if (nx < 0f || nx > 1f || ny < 0f || ny > 1f) return false;

            normalized = new Vector2(nx, ny);
            return true;
        }

        /// <summary>
        /// Replays a forwarded pointer phase on this window's web view at a 0..1 point. Down needs
        /// pointer down/up support and is dropped otherwise. Up falls back to a plain click. Move
        /// is sent only when the pointer actually moved and the web view supports pointer movement.
        /// </summary>
        public void ForwardPointer(string phase, Vector2 normalizedPoint, Vector2 delta) {
            var webView = webViewPrefab?.WebView;
            if (webView == null) return;
            if (phase == "down") {
                if (webView is IWithPointerDownAndUp pointerDown) {
                    pointerDown.PointerDown(normalizedPoint);
                    return;
                }
            } else if (phase == "up") {
                if (webView is IWithPointerDownAndUp pointerUp) {
                    pointerUp.PointerUp(normalizedPoint);
                    return;
                }
                webView.Click(normalizedPoint, false);
                return;
            } else if (phase == "move" && delta.sqrMagnitude > 0f) {
                if (webView is IWithMovablePointer movable) movable.MovePointer(normalizedPoint, false);
            }
        }

        /// <summary>
        /// The scroll delta and point go straight to the web view; nothing happens before the web
        /// view exists.
        /// </summary>
        public void ForwardScroll(Vector2 scrollDelta, Vector2 normalizedPoint) {
            webViewPrefab?.WebView?.Scroll(scrollDelta, normalizedPoint);
        }

        /// <summary>
        /// Sends a surface.pointer event with the local position, the panel position, buttons and
        /// delta. Its 0..1 position is clamped over the whole Image, not the letterboxed texture.
        /// The page dispatches the event to the onPointer handlers registered for that surface id.
        /// </summary>
        private void EmitSurfacePointer(SurfaceBinding binding, string phase, IPointerEvent evt) {
            Vector2 local = binding.Image.WorldToLocal(evt.position);
            Vector2 normalized = SurfaceLocalToNormalized(binding, local);
            bridge?.SendEvent(new JObject {
                ["type"] = "surface.pointer",
                ["surfaceId"] = binding.SurfaceId,
                ["event"] = new JObject {
                    ["phase"] = phase,
                    ["surfaceId"] = binding.SurfaceId,
                    ["surfaceType"] = binding.Type ?? "layer-preview",
                    ["pointer"] = binding.PointerMode ?? "web",
                    ["pointerId"] = evt.pointerId,
                    ["button"] = evt.button,
                    ["pressedButtons"] = evt.pressedButtons,
                    ["position"] = Vector2Json(local),
                    ["normalized"] = Vector2Json(normalized),
                    ["panelPosition"] = Vector2Json(evt.position),
                    ["delta"] = Vector2Json(evt.deltaPosition)
                }
            });
        }

        /// <summary>
        /// The wheel counterpart of EmitSurfacePointer: phase wheel, with the three-component wheel
        /// delta and no pointer id or button fields.
        /// </summary>
        private void EmitSurfaceWheel(SurfaceBinding binding, WheelEvent evt) {
            Vector2 local = binding.Image.WorldToLocal(evt.mousePosition);
            Vector2 normalized = SurfaceLocalToNormalized(binding, local);
            bridge?.SendEvent(new JObject {
                ["type"] = "surface.pointer",
                ["surfaceId"] = binding.SurfaceId,
                ["event"] = new JObject {
                    ["phase"] = "wheel",
                    ["surfaceId"] = binding.SurfaceId,
                    ["surfaceType"] = binding.Type ?? "layer-preview",
                    ["pointer"] = binding.PointerMode ?? "web",
                    ["position"] = Vector2Json(local),
                    ["normalized"] = Vector2Json(normalized),
                    ["panelPosition"] = Vector2Json(evt.mousePosition),
                    ["delta"] = Vector3Json(evt.delta)
                }
            });
        }

        /// <summary>
        /// Example: local (50, 150) in a 100 by 100 rect gives (0.5, 1) after clamping. An empty
        /// rect gives (0, 0).
        /// </summary>
        private static Vector2 SurfaceLocalToNormalized(SurfaceBinding binding, Vector2 local) {
            Rect contentRect = binding.Image.contentRect;
            if (contentRect.width <= 0 || contentRect.height <= 0) return Vector2.zero;
            return new Vector2(Mathf.Clamp01(local.x / contentRect.width), Mathf.Clamp01(local.y / contentRect.height));
        }

        private static JObject Vector2Json(Vector2 value) {
            return new JObject {
                ["x"] = value.x,
                ["y"] = value.y
            };
        }

        private static JObject Vector3Json(Vector3 value) {
            return new JObject {
                ["x"] = value.x,
                ["y"] = value.y,
                ["z"] = value.z
            };
        }

        /// <summary>
        /// Takes surfaceId, then previewId, and otherwise generates "surface:" followed by 32 hex
        /// digits, so each call without an id makes a new surface.
        /// </summary>
        private static string GetSurfaceId(JObject parameters) {
            string surfaceId = parameters.Value<string>("surfaceId") ?? parameters.Value<string>("previewId");
            return !string.IsNullOrEmpty(surfaceId) ? surfaceId : $"surface:{System.Guid.NewGuid():N}";
        }

        /// <summary>
        /// Response shape for attach and update. A missing type or pointer falls back to its
        /// default, and a missing textureId becomes an empty string.
        /// </summary>
        private static JObject ToSurfaceJson(SurfaceBinding binding) {
            return new JObject {
                ["id"] = binding.SurfaceId,
                ["surfaceId"] = binding.SurfaceId,
                ["mode"] = "native-overlay",
                ["type"] = binding.Type ?? "layer-preview",
                ["visible"] = binding.Visible,
                ["pointer"] = binding.PointerMode ?? "web",
                ["zOrder"] = binding.ZOrder,
                ["textureId"] = binding.TextureId ?? "",
                ["layer"] = SynapseHostApi.ToLayerJson(binding.Layer)
            };
        }

        /// <summary>
        /// Teardown order: console and MIDI callbacks are detached and the bridge is disposed
        /// first. The web view, the offscreen objects and finally the render texture are destroyed
        /// after that, so callbacks are gone before the objects they touch.
        /// </summary>
        private void OnDestroy() {
            if (instance != null && consoleEntryHandler != null) {
                instance.ConsoleEntryAdded -= consoleEntryHandler;
                consoleEntryHandler = null;
            }
            UnsubscribeMidiLearnEvents();
            bridge?.Dispose();
            bridge = null;
            if (webViewPrefab != null) {
                webViewPrefab.Destroy();
                webViewPrefab = null;
            }
            if (webViewRoot != null) {
                Destroy(webViewRoot);
                webViewRoot = null;
            }
            if (webViewRenderTexture != null) {
                webViewRenderTexture.Release();
                Destroy(webViewRenderTexture);
                webViewRenderTexture = null;
            }
        }

        /// <summary>
        /// Page script that defines window.synapse once per page and returns early if it already
        /// exists, so running it from both the page load script and the load-finished hook is
        /// harmless. Requests get increasing string ids and wait in a pending table until the
        /// matching reply resolves or rejects them; before vuplexready they are queued. Host pushes
        /// are routed by type. attachSurface watches resizes, mutations, intersections and
        /// scrolling, merges bursts into one microtask push, stamps each push with a version, and
        /// skips unchanged layouts.
        /// </summary>
        private const string BootstrapJavaScript = @"
(function() {
  if (window.synapse) return;

  const pending = {};
  const surfaceBindings = {};
  const surfacePointerHandlers = {};
  const controlChangeHandlers = {};
  // C2: render.player.end events (loop point / final end reached), dispatched to per-player handlers
  // registered via playerHandle.onEnd(fn), keyed by playerId (mirrors surfacePointerHandlers).
  const playerEndHandlers = {};
  // M9 app-state restore: the host emits an 'app.restore' event once, after app.ready(), when the
  // project was reopened with saved state. The app registers a handler via synapse.app.onRestore(fn).
  // If the event arrives BEFORE a handler is registered (common — restore fires the instant ready()
  // resolves, and the app may register onRestore afterward), cache it and deliver on registration so
  // the app can never miss it due to ordering.
  const restoreHandlers = [];
  let cachedRestoreState;
  let hasCachedRestore = false;
  let seq = 1;
  // Process-wide monotonic version stamped on every surface layout push so the host can drop stale,
  // out-of-order updates (see attachSurface sync / SynapseAppWindow.ApplySurfaceLayout).
  let surfaceLayoutVersion = 0;

  // window.synapse is published before window.vuplex exists in some load orders (PageLoadScripts can
  // run first), and the template SDK calls app.ping() as soon as it sees window.synapse — so requests
  // made before 'vuplexready' must be queued, not posted (a direct postMessage would TypeError and
  // fail the first boot). init() flushes the queue once the bridge object exists.
  const preInitQueue = [];
  function post(json) {
    if (window.vuplex) {
      window.vuplex.postMessage(json);
    } else {
      preInitQueue.push(json);
    }
  }

  function send(method, params) {
    return new Promise((resolve, reject) => {
      const id = String(seq++);
      pending[id] = { resolve, reject, method };
      post(JSON.stringify({ id, method, params: params || {} }));
    });
  }

  // Builds a readable one-line rejection message from a structured {code, message, method, hint}
  // error (see Bridge/SynapseAppError.cs), and attaches the full object as err.synapse so an app (or
  // a human/AI reading a stack trace) can inspect code/hint programmatically without re-parsing the
  // message string.
  function createSynapseError(method, error) {
    error = error || {};
    const code = error.code || 'internal';
    const message = error.message || 'Synapse request failed';
    const parts = [`synapse ${method || error.method || '?'} failed [${code}]: ${message}`];
    if (error.hint) parts.push(`hint: ${error.hint}`);
    const err = new Error(parts.join(' - '));
    err.synapse = {
      code,
      message,
      method: error.method || method,
      hint: error.hint || null
    };
    return err;
  }

  function handleMessage(event) {
    let message = event.data;
    if (typeof message === 'string') {
      try { message = JSON.parse(message); } catch (_) { return; }
    }

    if (message && message.type === 'surface.pointer') {
      const handlers = surfacePointerHandlers[message.surfaceId] || [];
      for (const handler of handlers) {
        try { handler(message.event); } catch (error) { console.error(error); }
      }
      window.dispatchEvent(new CustomEvent('synapse:surface-pointer', { detail: message }));
      return;
    }

    if (message && message.type === 'render.player.end') {
      const handlers = playerEndHandlers[message.playerId] || [];
      for (const handler of handlers) {
        try { handler({ playerId: message.playerId, kind: message.kind }); } catch (error) { console.error(error); }
      }
      window.dispatchEvent(new CustomEvent('synapse:render-player-end', { detail: message }));
      return;
    }

    if (message && message.type === 'control.update') {
      const handlers = controlChangeHandlers[message.controlId] || [];
      for (const handler of handlers) {
        try { handler(message.value, message.control); } catch (error) { console.error(error); }
      }
      window.dispatchEvent(new CustomEvent('synapse:control-update', { detail: message }));
      return;
    }

    if (message && message.type === 'app.restore') {
      deliverRestore(message.state);
      window.dispatchEvent(new CustomEvent('synapse:app-restore', { detail: message }));
      return;
    }

    if (message && message.type === 'midi.learn') {
      midiLearn.active = !!message.active;
      midiLearn.selected = message.selectedTargetId || null;
      midiLearnSynced = true;
      syncMidiLearnLayer();
      window.dispatchEvent(new CustomEvent('synapse:midi-learn', { detail: message }));
      return;
    }

    if (message && message.type === 'midi.mapped') {
      for (const id of Object.keys(midiAnchors)) {
        const entry = midiAnchors[id];
        if (entry.targetId !== message.targetId) continue;
        if (message.removed) {
          entry.signals = (entry.signals || []).filter(s => s !== message.signal);
        } else if ((entry.signals || []).indexOf(message.signal) < 0) {
          entry.signals = (entry.signals || []).concat([message.signal]);
        }
      }
      updateMidiBadges();
      window.dispatchEvent(new CustomEvent('synapse:midi-mapped', { detail: message }));
      return;
    }

    if (!message || !message.id || !pending[message.id]) return;

    const request = pending[message.id];
    delete pending[message.id];

    if (message.ok) request.resolve(message.result);
    else request.reject(createSynapseError(request.method, message.error));
  }

  function init() {
    window.vuplex.addEventListener('message', handleMessage);
    // Flush requests queued before the bridge existed (their pending entries are already
    // registered, so responses resolve the original promises as usual).
    while (preInitQueue.length) {
      window.vuplex.postMessage(preInitQueue.shift());
    }
  }

  function createId(prefix) {
    return prefix + ':' + Math.random().toString(36).slice(2) + Date.now().toString(36);
  }

  // M9: deliver a restore payload to every registered handler, and cache it so a handler registered
  // later still receives it exactly once.
  function deliverRestore(state) {
    cachedRestoreState = state;
    hasCachedRestore = true;
    for (const handler of restoreHandlers.slice()) {
      try { handler(state); } catch (error) { console.error(error); }
    }
  }

  // synapse.app.onRestore(fn): register a handler for saved app state after a project round-trip. If
  // the restore event already fired, the handler is invoked immediately with the cached state. Returns
  // an unsubscribe function.
  function onRestore(handler) {
    if (typeof handler !== 'function') return function () {};
    restoreHandlers.push(handler);
    if (hasCachedRestore) {
      try { handler(cachedRestoreState); } catch (error) { console.error(error); }
    }
    return function () {
      const index = restoreHandlers.indexOf(handler);
      if (index >= 0) restoreHandlers.splice(index, 1);
    };
  }

  function intersect(a, b) {
    const left = Math.max(a.left, b.left);
    const top = Math.max(a.top, b.top);
    const right = Math.min(a.right, b.right);
    const bottom = Math.min(a.bottom, b.bottom);
    return {
      left,
      top,
      right,
      bottom,
      width: Math.max(0, right - left),
      height: Math.max(0, bottom - top)
    };
  }

  function readClipRect(element, rect) {
    let clip = {
      left: 0,
      top: 0,
      right: window.innerWidth,
      bottom: window.innerHeight,
      width: window.innerWidth,
      height: window.innerHeight
    };

    for (let parent = element.parentElement; parent; parent = parent.parentElement) {
      const style = window.getComputedStyle(parent);
      const clipsX = style.overflowX !== 'visible' && style.overflowX !== 'clip' ? true : style.overflowX === 'clip';
      const clipsY = style.overflowY !== 'visible' && style.overflowY !== 'clip' ? true : style.overflowY === 'clip';
      if (!clipsX && !clipsY) continue;

      const parentRect = parent.getBoundingClientRect();
      clip = intersect(clip, {
        left: clipsX ? parentRect.left : clip.left,
        top: clipsY ? parentRect.top : clip.top,
        right: clipsX ? parentRect.right : clip.right,
        bottom: clipsY ? parentRect.bottom : clip.bottom
      });
    }

    return intersect(clip, {
      left: rect.left,
      top: rect.top,
      right: rect.right,
      bottom: rect.bottom
    });
  }

  function readDomOrder(element) {
    const walker = document.createTreeWalker(document.documentElement, NodeFilter.SHOW_ELEMENT);
    let index = 0;
    let current = walker.currentNode;
    while (current) {
      if (current === element) return index;
      current = walker.nextNode();
      index++;
    }
    return index;
  }

  function readZOrder(element, style) {
    const parsedZIndex = Number.parseInt(style.zIndex, 10);
    const zIndex = Number.isFinite(parsedZIndex) ? parsedZIndex : 0;
    return zIndex * 1000000 + readDomOrder(element);
  }

  function readSurfaceTarget(target, options) {
    const element = typeof target === 'string' ? document.querySelector(target) : target;
    if (!element) throw new Error('Surface target not found');

    const rect = element.getBoundingClientRect();
    const clipRect = readClipRect(element, rect);
    const style = window.getComputedStyle(element);
    return Object.assign({}, options || {}, {
      surfaceId: (options && (options.surfaceId || options.previewId)) || element.dataset.synapseSurface || null,
      type: (options && options.type) || element.dataset.synapseSurfaceType || 'layer-preview',
      pointer: (options && options.pointer) || element.dataset.synapsePointer || 'web',
      zOrder: readZOrder(element, style),
      rect: {
        x: rect.left,
        y: rect.top,
        width: rect.width,
        height: rect.height
      },
      clipRect: {
        x: clipRect.left,
        y: clipRect.top,
        width: clipRect.width,
        height: clipRect.height
      },
      viewport: {
        width: window.innerWidth,
        height: window.innerHeight,
        devicePixelRatio: window.devicePixelRatio || 1
      },
      visible: clipRect.width > 0 && clipRect.height > 0 && style.visibility !== 'hidden' && style.display !== 'none'
    });
  }

  function layoutKey(payload) {
    const r = payload.rect;
    const c = payload.clipRect;
    const v = payload.viewport;
    return [
      Math.round(r.x), Math.round(r.y), Math.round(r.width), Math.round(r.height),
      Math.round(c.x), Math.round(c.y), Math.round(c.width), Math.round(c.height),
      Math.round(v.width), Math.round(v.height), payload.visible ? 1 : 0,
      payload.layerId || '', payload.type || '', payload.pointer || '', payload.zOrder || 0
    ].join('|');
  }

  function attachSurface(target, options) {
    options = Object.assign({}, options || {});
    const element = typeof target === 'string' ? document.querySelector(target) : target;
    if (!element) throw new Error('Surface target not found');

    const surfaceId = options.surfaceId || options.previewId || element.dataset.synapseSurface || createId('surface');
    options.surfaceId = surfaceId;
    element.dataset.synapseSurface = surfaceId;

    if (surfaceBindings[surfaceId]) {
      surfaceBindings[surfaceId].dispose();
      delete surfaceBindings[surfaceId];
    }

    let disposed = false;
    let dirty = true;
    let lastKey = '';
    let observer = null;
    let mutationObserver = null;
    let intersectionObserver = null;
    let raf = 0;
    let flushScheduled = false;

    const sync = (method) => {
      if (!element.isConnected) {
        return detach();
      }

      const payload = readSurfaceTarget(element, options);
      const key = layoutKey(payload);
      if (method === 'surface.update' && key === lastKey) {
        return Promise.resolve(surfaceBindings[surfaceId] && surfaceBindings[surfaceId].handle);
      }

      lastKey = key;
      // Monotonic, process-wide version so the host can drop a stale, out-of-order update (e.g. a
      // throttled webview flushing an old layout after a fresher one already landed).
      payload.version = ++surfaceLayoutVersion;
      return send(method, payload).then(handle => {
        if (surfaceBindings[surfaceId]) surfaceBindings[surfaceId].handle = handle;
        return handle;
      });
    };

    // Flush any pending layout immediately (microtask-coalesced): observer/scroll callbacks can fire in
    // bursts, so we mark dirty and schedule a single flush on the microtask queue rather than waiting
    // for the next rAF tick. This keeps overlays glued to the page even when rAF is throttled (hidden
    // tab / offscreen), which the plain rAF loop could not.
    const flush = () => {
      if (disposed) return;
      if (!element.isConnected) {
        detach().catch(console.warn);
        return;
      }
      sync('surface.update').catch(console.warn);
    };

    const markDirty = () => {
      dirty = true;
      if (flushScheduled) return;
      flushScheduled = true;
      Promise.resolve().then(() => {
        flushScheduled = false;
        if (dirty) {
          dirty = false;
          flush();
        }
      });
    };

    const tick = () => {
      if (disposed) return;
      if (!element.isConnected) {
        detach().catch(console.warn);
        return;
      }

      if (dirty) {
        dirty = false;
        sync('surface.update').catch(console.warn);
      }
      raf = window.requestAnimationFrame(tick);
    };

    if (window.ResizeObserver) {
      observer = new ResizeObserver(markDirty);
      observer.observe(element);
    }

    if (window.MutationObserver) {
      mutationObserver = new MutationObserver(markDirty);
      mutationObserver.observe(document.documentElement, { attributes: true, childList: true, subtree: true });
    }

    // A hidden->visible transition (or the webview being un-throttled) can leave the host showing a
    // stale overlay because no resize/mutation fired while hidden. Re-push on any intersection change so
    // becoming visible re-sends the current layout.
    if (window.IntersectionObserver) {
      intersectionObserver = new IntersectionObserver(markDirty);
      intersectionObserver.observe(element);
    }

    window.addEventListener('resize', markDirty);
    window.addEventListener('scroll', markDirty, true);

    const dispose = () => {
      disposed = true;
      if (observer) observer.disconnect();
      if (mutationObserver) mutationObserver.disconnect();
      if (intersectionObserver) intersectionObserver.disconnect();
      window.removeEventListener('resize', markDirty);
      window.removeEventListener('scroll', markDirty, true);
      if (raf) window.cancelAnimationFrame(raf);
    };

    const detach = () => {
      dispose();
      delete surfaceBindings[surfaceId];
      return send('surface.detach', { surfaceId });
    };

    surfaceBindings[surfaceId] = { dispose, detach, handle: null };
    raf = window.requestAnimationFrame(tick);

    return sync('surface.attach').then(handle => {
      handle.detach = detach;
      surfaceBindings[surfaceId].handle = handle;
      return handle;
    });
  }

  // ---- MIDI learn UI (in-page) ------------------------------------------------------------------
  // bindings.midi({anchor: '#selector' | Element}) makes the page itself render the MIDI-learn UI
  // over that control — pixel-perfect by construction, since the page knows its own rects (the host
  // never maps page coordinates). The host forwards learn-mode state as midi.learn / midi.mapped
  // events and takes selections back through bindings.midiSelect. While learn mode is active a
  // fixed, pointer-transparent layer holds one clickable overlay per anchored binding, repositioned
  // per animation frame (learn mode is transient, so the rAF loop only runs while it is on).
  const midiAnchors = {};                        // bindingId -> {element, targetId, signals, overlay?, badge?}
  const midiLearn = { active: false, selected: null };
  let midiLearnSynced = false;
  let midiLearnLayer = null;
  let midiLearnRaf = 0;

  function armMidiBinding(options) {
    options = Object.assign({}, options || {});
    const target = options.anchor;
    let element = null;
    if (typeof target === 'string') {
      element = document.querySelector(target);
      if (!element) throw new Error('MIDI anchor element not found: ' + target);
    } else if (target && typeof target.getBoundingClientRect === 'function') {
      element = target;
    }

    // The host only needs to know the page owns the learn visuals for this binding.
    options.anchor = !!element;
    return send('bindings.midi', options).then(handle => {
      if (element) {
        const existing = midiAnchors[handle.id];
        midiAnchors[handle.id] = {
          element,
          targetId: handle.targetId,
          signals: handle.signals || [],
          badge: existing ? existing.badge : null
        };
        syncMidiLearnState();
        syncMidiLearnLayer();
        updateMidiBadges();
      }
      return handle;
    });
  }

  // One-time pull so a page that arms its first binding AFTER the user entered learn mode still
  // shows overlays immediately; live changes arrive as midi.learn events.
  function syncMidiLearnState() {
    if (midiLearnSynced) return;
    midiLearnSynced = true;
    send('bindings.midiState').then(state => {
      midiLearn.active = !!state.learnMode;
      midiLearn.selected = state.selectedTargetId || null;
      syncMidiLearnLayer();
    }).catch(() => { midiLearnSynced = false; });
  }

  function syncMidiLearnLayer() {
    const wantsLayer = midiLearn.active && Object.keys(midiAnchors).length > 0;
    if (!wantsLayer) {
      if (midiLearnLayer) { midiLearnLayer.remove(); midiLearnLayer = null; }
      if (midiLearnRaf) { window.cancelAnimationFrame(midiLearnRaf); midiLearnRaf = 0; }
      for (const id of Object.keys(midiAnchors)) midiAnchors[id].overlay = null;
      return;
    }

    if (!midiLearnLayer) {
      midiLearnLayer = document.createElement('div');
      midiLearnLayer.style.cssText =
        'position:fixed;left:0;top:0;right:0;bottom:0;z-index:2147483647;pointer-events:none;';
      document.documentElement.appendChild(midiLearnLayer);
    }

    midiLearnLayer.textContent = '';
    for (const id of Object.keys(midiAnchors)) {
      const entry = midiAnchors[id];
      if (!entry.element.isConnected) { delete midiAnchors[id]; continue; }
      const overlay = document.createElement('div');
      overlay.style.cssText =
        'position:absolute;pointer-events:auto;cursor:pointer;border-radius:4px;box-sizing:border-box;';
      overlay.addEventListener('click', (evt) => {
        evt.stopPropagation();
        send('bindings.midiSelect', { id }).catch(console.warn);
      });
      entry.overlay = overlay;
      midiLearnLayer.appendChild(overlay);
    }

    positionMidiLearnOverlays();
    if (!midiLearnRaf) midiLearnRaf = window.requestAnimationFrame(midiLearnTick);
  }

  function positionMidiLearnOverlays() {
    for (const id of Object.keys(midiAnchors)) {
      const entry = midiAnchors[id];
      if (!entry.overlay) continue;
      if (!entry.element.isConnected) { entry.overlay.remove(); delete midiAnchors[id]; continue; }
      const rect = entry.element.getBoundingClientRect();
      const selected = midiLearn.selected && midiLearn.selected === entry.targetId;
      entry.overlay.style.left = (rect.left - 3) + 'px';
      entry.overlay.style.top = (rect.top - 3) + 'px';
      entry.overlay.style.width = Math.max(1, rect.width + 6) + 'px';
      entry.overlay.style.height = Math.max(1, rect.height + 6) + 'px';
      // Native MidiAssignOverlay colors: blue = selectable, red = selected.
      entry.overlay.style.background = selected ? 'rgba(230,51,51,0.55)' : 'rgba(51,102,230,0.55)';
      entry.overlay.style.border = '1.5px solid ' + (selected ? 'rgb(230,51,51)' : 'rgb(51,102,230)');
      entry.overlay.style.display = rect.width > 0 && rect.height > 0 ? 'block' : 'none';
    }
  }

  function midiLearnTick() {
    if (!midiLearn.active || !midiLearnLayer) { midiLearnRaf = 0; return; }
    positionMidiLearnOverlays();
    midiLearnRaf = window.requestAnimationFrame(midiLearnTick);
  }

  // ---- MIDI badge (optional, always-visible affordance) ------------------------------------------
  // synapse.bindings.badge(handle | bindingId, host?) — a small chip that shows 'MIDI' (unmapped) or
  // the learned signal ('CC 7 ch1'); clicking it in learn mode selects the binding, same as the
  // overlay. Apps that place it are visibly MIDI-capable without entering learn mode.
  function formatMidiSignal(signal) {
    const parts = String(signal).split(':');
    if (parts[0] === 'midi' && parts.length >= 4) {
      return (parts[1] === 'cc' ? 'CC ' : 'Note ') + parts[3] + ' ch' + (Number(parts[2]) + 1);
    }
    if (parts[0] === 'key') return 'KEY';
    if (parts[0] === 'osc') return 'OSC';
    return String(signal);
  }

  function updateMidiBadges() {
    for (const id of Object.keys(midiAnchors)) {
      const entry = midiAnchors[id];
      if (!entry.badge) continue;
      const mapped = entry.signals && entry.signals.length > 0;
      entry.badge.textContent = mapped ? formatMidiSignal(entry.signals[0]) : 'MIDI';
      entry.badge.style.background = mapped ? 'rgba(29,158,117,0.18)' : 'rgba(51,102,230,0.16)';
      entry.badge.style.color = mapped ? 'rgb(93,202,165)' : 'rgb(133,183,235)';
      entry.badge.style.borderColor = mapped ? 'rgba(29,158,117,0.5)' : 'rgba(51,102,230,0.45)';
    }
  }

  function createMidiBadge(handleOrId, host) {
    const id = handleOrId && handleOrId.id ? handleOrId.id : handleOrId;
    const entry = midiAnchors[id];
    if (!entry) throw new Error('No anchored MIDI binding with id: ' + id);

    if (entry.badge) entry.badge.remove();
    const badge = document.createElement('span');
    badge.style.cssText =
      'display:inline-block;font-size:10px;line-height:1.7;padding:0 6px;border-radius:3px;' +
      'border:1px solid;cursor:pointer;vertical-align:middle;user-select:none;font-family:sans-serif;';
    badge.addEventListener('click', (evt) => {
      evt.stopPropagation();
      send('bindings.midiSelect', { id }).catch(console.warn);
    });

    const hostEl = typeof host === 'string' ? document.querySelector(host) : host;
    (hostEl || entry.element.parentElement || document.body).appendChild(badge);
    entry.badge = badge;
    updateMidiBadges();
    return badge;
  }

  function createControlHandle(control) {
    const handle = Object.assign({}, control);
    handle.setValue = (value) => send('controls.setValue', {
      controlId: handle.id,
      value,
      origin: 'web'
    }).then(updated => {
      Object.assign(handle, updated);
      return updated;
    });
    handle.onChange = (handler) => {
      if (!controlChangeHandlers[handle.id]) controlChangeHandlers[handle.id] = [];
      const wrappedHandler = (value, updated) => {
        Object.assign(handle, updated || { value });
        handler(value, updated);
      };
      controlChangeHandlers[handle.id].push(wrappedHandler);
      return () => {
        const handlers = controlChangeHandlers[handle.id] || [];
        const index = handlers.indexOf(wrappedHandler);
        if (index >= 0) handlers.splice(index, 1);
      };
    };
    return handle;
  }

  function addControlChangeHandler(controlId, handler) {
    if (!controlChangeHandlers[controlId]) controlChangeHandlers[controlId] = [];
    controlChangeHandlers[controlId].push(handler);
    return () => {
      const handlers = controlChangeHandlers[controlId] || [];
      const index = handlers.indexOf(handler);
      if (index >= 0) handlers.splice(index, 1);
    };
  }

  function createRenderPlayerHandle(player) {
    const handle = Object.assign({}, player);
    handle.load = (assetId) => send('render.player.load', {
      playerId: handle.id,
      assetId
    }).then(updated => {
      Object.assign(handle, updated);
      return handle;
    });
    // C2 playback controls. play/pause/seek/setRate/setLoop/status resolve to a status object
    // { playerId, playing, position, duration, rate, loop, muted, path, type }. Audio is MUTED by
    // default; seek position is normalized 0..1; setLoop is simple looping only (no beat sync).
    handle.play = () => send('render.player.play', { playerId: handle.id });
    handle.pause = () => send('render.player.pause', { playerId: handle.id });
    handle.seek = (position) => send('render.player.seek', { playerId: handle.id, position });
    handle.setRate = (rate) => send('render.player.setRate', { playerId: handle.id, rate });
    handle.setLoop = (loop) => send('render.player.setLoop', { playerId: handle.id, loop });
    handle.status = () => send('render.player.status', { playerId: handle.id });
    // onEnd(handler): fires with { playerId, kind: 'loop' | 'end' } when playback reaches the loop
    // point / final end. Returns an unsubscribe function. Client-side dispatch keyed by playerId.
    handle.onEnd = (handler) => {
      if (!playerEndHandlers[handle.id]) playerEndHandlers[handle.id] = [];
      playerEndHandlers[handle.id].push(handler);
      return () => {
        const handlers = playerEndHandlers[handle.id] || [];
        const index = handlers.indexOf(handler);
        if (index >= 0) handlers.splice(index, 1);
      };
    };
    return handle;
  }

  function createRenderMixerHandle(mixer) {
    const handle = Object.assign({}, mixer);
    handle.setValue = (value) => send('render.mixer.setValue', {
      mixerId: handle.id,
      value
    }).then(updated => {
      Object.assign(handle, updated);
      return handle;
    });
    // Host-side binding sugar addressed at this mixer's mix parameter ({moduleId, path:'mixValue'}).
    // The richer `.value.set/get/bindMidi/...` value handle lives in the SDK layer (synapse-sdk.js);
    // on the raw bridge handle the bind methods sit directly on the handle to avoid clashing with the
    // numeric `.value` field the JSON result carries.
    const target = { moduleId: handle.moduleId, path: 'mixValue' };
    handle.bindMidi = (options) => send('bindings.midi', Object.assign({ target }, options || {}));
    handle.lfo = (options) => send('bindings.lfo', Object.assign({ target }, options || {}));
    handle.follow = (options) => send('bindings.follow', Object.assign({ target }, options || {}));
    handle.unbind = (id) => send('bindings.remove', { id });
    return handle;
  }

  function createRenderLayerHandle(layer) {
    // C4 offscreen layer handle. output (textureId) → mixer inputs / FxChain / output.publish /
    // surface.attach; moduleId is the bindings target (e.g. { moduleId: bg.moduleId, path: 'opacity' }).
    // The layer is texture-only and blend-free; it never appears in layers.list or on screen.
    const handle = Object.assign({}, layer);
    handle.play = (assetId) => send('render.layer.play', {
      layerId: handle.id,
      assetId
    }).then(updated => {
      Object.assign(handle, updated);
      return handle;
    });
    // Partial updates; each resolves to a status object
    // { layerId, moduleId, opacity, rotationZ, position:{x,y}, scale:{x,y}, width, height, output }.
    handle.setOpacity = (v) => send('render.layer.set', { layerId: handle.id, opacity: v });
    handle.setRotationZ = (v) => send('render.layer.set', { layerId: handle.id, rotationZ: v });
    handle.setPosition = (position) => send('render.layer.set', { layerId: handle.id, position });
    handle.setScale = (scale) => send('render.layer.set', { layerId: handle.id, scale });
    handle.status = () => send('render.layer.status', { layerId: handle.id });
    return handle;
  }

  function createRenderStackHandle(stack) {
    // C5 MixerN handle. output (textureId) → mixer inputs / FxChain / output.publish / surface.attach.
    // Composites up to 8 sources bottom-up (inputs[0] = bottom). setInput(index, {...}) does a partial
    // per-slot update; moduleId is the bindings target (e.g. { moduleId: stack.moduleId, path: 'opacity2' }).
    const handle = Object.assign({}, stack);
    handle.setInput = (index, options) => send('render.stack.setInput', Object.assign(
      { stackId: handle.id, index }, options || {}
    )).then(updated => {
      Object.assign(handle, updated);
      return handle;
    });
    return handle;
  }

  function createRenderTextHandle(text) {
    // C6 TextRender handle. output (textureId) → mixer/stack inputs / FxChain / output.publish /
    // surface.attach; renders a text string to a transparent RT (re-rendered only on change, not per
    // frame). moduleId is the bindings target (e.g. { moduleId: text.moduleId, path: 'fontSize' }).
    const handle = Object.assign({}, text);
    // Partial update: pass any of { text?, size?, color?:{r,g,b,a}?, align? }. Resolves to full text JSON.
    handle.set = (options) => send('render.text.set', Object.assign(
      { textId: handle.id }, options || {}
    )).then(updated => {
      Object.assign(handle, updated);
      return handle;
    });
    // Sugar for the common case of just changing the string.
    handle.setText = (t) => handle.set({ text: t });
    return handle;
  }

  function createRenderChainHandle(chain) {
    // C7 FxChain handle. output (textureId) → mixer/stack inputs / another chain's source / output.publish /
    // surface.attach. NOT a new renderer: it applies a series of the product's EXISTING FxShader effects to
    // the `source` texture, source → fx1 → fx2 → … → output. effects[] carries each effect's moduleId, so
    // an effect param is bindable via { moduleId: chain.effects[i].moduleId, ... } (or set() below). The
    // chain STRUCTURE (which effects, order) is not update-in-place: re-call render.createChain with the
    // same id and a changed effects list to rebuild; same list → params re-applied, source rewired.
    const handle = Object.assign({}, chain);
    // set(index, params): update ONE effect's shader params (sugar over render.chain.set). params keys are
    // the effect's shader property names (e.g. { _Amount: 0.5 } or { _Color: {r,g,b,a} }) — see the
    // effect's modules.types() / NODE_CATALOG.md entry. Resolves to the full chain JSON.
    handle.set = (index, params) => send('render.chain.set', {
      chainId: handle.id, index, params: params || {}
    }).then(updated => {
      Object.assign(handle, updated);
      return handle;
    });
    return handle;
  }

  function createRenderShaderFxHandle(shaderFx) {
    // ShaderFx (Preview) handle. Runs ONE FxStudio effect bundle (fxconv output: binding.json +
    // .hlsl/.metal) on `source` via the native shader runtime. output (textureId) → mixer/stack
    // inputs / a chain's source / output.publish / surface.attach. The result's `params` array
    // carries the bundle's ui metadata (name/type/label/default/min/max/step) for building
    // parameter UI without re-reading the bundle. set({name: value}) updates params by their
    // binding.json field names (number / bool / [x,y,...] / {r,g,b,a}).
    const handle = Object.assign({}, shaderFx);
    handle.set = (params) => send('render.shaderfx.set', {
      shaderFxId: handle.id, params: params || {}
    }).then(updated => {
      Object.assign(handle, updated);
      return handle;
    });
    return handle;
  }

  function createRenderSessionHandle(session) {
    const handle = Object.assign({}, session);
    handle.createPlayer = (options) => send('render.createPlayer', Object.assign({}, options || {}, {
      sessionId: handle.id
    })).then(createRenderPlayerHandle);
    handle.createMixer = (options) => send('render.createMixer', Object.assign({}, options || {}, {
      sessionId: handle.id
    })).then(createRenderMixerHandle);
    handle.createStack = (options) => send('render.createStack', Object.assign({}, options || {}, {
      sessionId: handle.id
    })).then(createRenderStackHandle);
    handle.createText = (options) => send('render.createText', Object.assign({}, options || {}, {
      sessionId: handle.id
    })).then(createRenderTextHandle);
    handle.createChain = (options) => send('render.createChain', Object.assign({}, options || {}, {
      sessionId: handle.id
    })).then(createRenderChainHandle);
    handle.createShaderFx = (options) => send('render.createShaderFx', Object.assign({}, options || {}, {
      sessionId: handle.id
    })).then(createRenderShaderFxHandle);
    return handle;
  }

  if (window.vuplex) init();
  else window.addEventListener('vuplexready', init);

  window.synapse = {
    request: send,
    app: {
      ping: () => send('app.ping'),
      // Call once boot-time setup is done. Idempotent host-side (SynapseAppInstance.MarkReady); M4
      // uses this as the reload-settle signal (see SynapseAppRuntimeV0Spec.md risk #5). M9: when the
      // project was reopened with saved state, the host emits app.restore right after ready() resolves.
      ready: () => send('app.ready'),
      // M9: push the app's latest state to the host. It is saved WITH the project (not immediately);
      // keep calling it whenever your state changes. `state` is any JSON-serializable value.
      setState: (state) => send('app.setState', { state: state === undefined ? null : state }),
      // M9: register a handler for saved state delivered after a project round-trip. Fires once, after
      // app.ready(); if registered late it still receives the cached state immediately. Returns an
      // unsubscribe function.
      onRestore
    },
    layers: {
      list: () => send('layers.list'),
      selected: () => send('layers.selected'),
      setOpacity: (layerId, value) => send('layers.setOpacity', { layerId, value }),
      setRotation: (layerId, rotation) => send('layers.setRotation', { layerId, rotation }),
      setRotationZ: (layerId, z) => send('layers.setRotationZ', { layerId, z }),
      play: (layerId, assetId) => send('layers.play', { layerId, assetId }),
      createTextureSource: (layerId, options) => send('layers.createTextureSource', Object.assign({}, options || {}, { layerId }))
    },
    assets: {
      importPath: (path) => send('assets.importPath', { path }),
      download: (url) => send('assets.download', { url }),
      // Native OS file dialog (web file inputs cannot expose absolute paths to JS).
      pickFile: (options) => send('assets.pickFile', options || {})
    },
    render: {
      createSession: (options) => send('render.createSession', options || {}).then(createRenderSessionHandle),
      // Also callable directly with an explicit sessionId (the session handle's bound
      // createPlayer/createMixer are sugar over these). synapse-sdk.js app.mixer depends on this.
      createPlayer: (options) => send('render.createPlayer', options || {}).then(createRenderPlayerHandle),
      createMixer: (options) => send('render.createMixer', options || {}).then(createRenderMixerHandle),
      // C4 offscreen layer: session-independent, keyed get-or-create. Returns a handle with
      // play/setOpacity/setRotationZ/setPosition/setScale/status, exposing output + moduleId.
      createLayer: (options) => send('render.createLayer', options || {}).then(createRenderLayerHandle),
      // C5 MixerN: composite up to 8 sources bottom-up with per-slot opacity + blend mode. Keyed
      // get-or-create. Returns a handle with setInput(index, {source?, opacity?, blend?}), exposing
      // output + moduleId.
      createStack: (options) => send('render.createStack', options || {}).then(createRenderStackHandle),
      // C6 TextRender: render a text string to a transparent RT (re-rendered only on change). Keyed
      // get-or-create. Returns a handle with set({text?, size?, color?, align?}) + setText(t) sugar,
      // exposing output + moduleId. Bindable member paths: fontSize, colorR/colorG/colorB/colorA.
      createText: (options) => send('render.createText', options || {}).then(createRenderTextHandle),
      // C7 FxChain: apply a series of the product's EXISTING FxShader effects to a source texture,
      // source → fx1 → fx2 → … → output. Keyed get-or-create. Returns a handle with set(index, params)
      // to update one effect's shader params; exposes output + effects[] (each with its moduleId for
      // bindings). Same effects list on re-claim → reuse in place (params re-applied); CHANGED effects
      // list → the chain is torn down and rebuilt (structure is not update-in-place). Effect ids + their
      // param names come from modules.types() / NODE_CATALOG.md.
      createChain: (options) => send('render.createChain', options || {}).then(createRenderChainHandle),
      // ShaderFx (Preview): run ONE FxStudio effect bundle (fxconv output) on a source texture via
      // the native shader runtime. Keyed get-or-create; a re-claim whose bundle CONTENT changed
      // reloads the effect in place (module GUID + wiring survive). `bundle` is a directory
      // (containing binding.json) relative to the app folder, or absolute. Returns a handle with
      // set({name: value}) for param updates; exposes output + moduleId + the bundle's params
      // metadata. See SHADER_EFFECTS.md for the authoring workflow.
      createShaderFx: (options) => send('render.createShaderFx', options || {}).then(createRenderShaderFxHandle)
    },
    shader: {
      // ShaderFx (Preview): runtime GLSL → effect-bundle conversion via the bundled fxconv
      // converter (child process, fully offline). `frag` is mainImage-style GLSL source, `meta`
      // the .shader.json metadata object. Resolves { bundle, name } — pass `bundle` to
      // render.createShaderFx. Compile failures reject with the compiler's own output verbatim.
      fromGLSL: (frag, meta) => send('shader.fromGLSL', { frag, meta })
    },
    modules: {
      create: (definition) => send('modules.create', definition || {}),
      get: (moduleId) => send('modules.get', { moduleId }),
      set: (moduleId, path, value) => send('modules.set', { moduleId, path, value }),
      connect: (fromModuleId, fromPort, toModuleId, toPort) => send('modules.connect', {
        fromModuleId,
        fromPort,
        toModuleId,
        toPort
      }),
      list: () => send('modules.list'),
      // Full node-type catalog (id/title/category/ports/settable paths) — what modules.create
      // accepts and what modules.set / bindings can drive. Same data as templates/NODE_CATALOG.md.
      types: () => send('modules.types')
    },
    output: {
      publish: (options) => send('output.publish', options || {}),
      publishSyphon: (options) => send('output.publishSyphon', options || {}),
      publishSpout: (options) => send('output.publishSpout', options || {})
    },
    web: {
      createWindow: (options) => send('web.createWindow', options || {})
    },
    surface: {
      attach: attachSurface,
      update: (target, options) => send('surface.update', readSurfaceTarget(target, options || {})),
      onPointer: (surfaceId, handler) => {
        if (!surfacePointerHandlers[surfaceId]) surfacePointerHandlers[surfaceId] = [];
        surfacePointerHandlers[surfaceId].push(handler);
        return () => {
          const handlers = surfacePointerHandlers[surfaceId] || [];
          const index = handlers.indexOf(handler);
          if (index >= 0) handlers.splice(index, 1);
        };
      },
      detach: (surfaceId) => {
        const binding = surfaceBindings[surfaceId];
        if (binding) return binding.detach();
        return send('surface.detach', { surfaceId });
      }
    },
    controls: {
      // midi: true + an associated element auto-arms a MIDI-learn binding on the control, so the
      // app's own UI is NATURALLY a learn target — no separate bindings.midi call, no arm button.
      // The element comes from an `anchor` option (selector/Element) or a DOM node carrying
      // data-synapse-control='<id>'. midi: true WITHOUT an element stays registry metadata only
      // (arm explicitly via bindings.midi if you want the edge-chip fallback).
      register: (definition) => {
        definition = Object.assign({}, definition || {});
        const anchorOption = definition.anchor;
        delete definition.anchor; // client-side concern; the host registry stores no elements
        return send('controls.register', definition).then(control => {
          const handle = createControlHandle(control);
          if (definition.midi) {
            let element = null;
            if (typeof anchorOption === 'string') {
              element = document.querySelector(anchorOption);
            } else if (anchorOption && typeof anchorOption.getBoundingClientRect === 'function') {
              element = anchorOption;
            }
            if (!element) {
              element = document.querySelector('[data-synapse-control=\'' + control.id + '\']');
            }
            if (element) {
              armMidiBinding({
                id: 'midi:control:' + control.id,
                target: { controlId: control.id },
                min: definition.min,
                max: definition.max,
                anchor: element
              }).catch(console.warn);
            }
          }
          return handle;
        });
      },
      setValue: (controlId, value) => send('controls.setValue', { controlId, value, origin: 'web' }),
      list: () => send('controls.list'),
      onChange: addControlChangeHandler
    },
    // M8 host-side parameter bindings. These declare modulation that runs natively (MIDI/LFO/audio-
    // follow); JS never drives the value per frame. All keyed get-or-create on `id` (default derived
    // from the target). `target` is {moduleId, path} or {controlId}. See SYNAPSE_API.md.
    bindings: {
      // `anchor` (optional): a CSS selector or Element — the MIDI-learn UI is then rendered in-page
      // right on that control (no edge chip). See the MIDI learn UI section above.
      midi: (options) => armMidiBinding(options),
      lfo: (options) => send('bindings.lfo', options || {}),
      follow: (options) => send('bindings.follow', options || {}),
      remove: (id) => {
        const entry = midiAnchors[id];
        if (entry) {
          if (entry.overlay) entry.overlay.remove();
          if (entry.badge) entry.badge.remove();
          delete midiAnchors[id];
        }
        return send('bindings.remove', { id });
      },
      list: () => send('bindings.list'),
      // Always-visible MIDI chip for an anchored binding ('MIDI' -> 'CC 7 ch1' once learned).
      badge: createMidiBadge
    },
    preview: {
      attach: (target, options) => attachSurface(target, Object.assign({ type: 'layer-preview' }, options || {})),
      detach: (previewId) => window.synapse.surface.detach(previewId)
    },
    // M9 per-app key-value storage, persisted OUTSIDE any project (presets, caches). Values survive
    // Start/Stop/Reload and are shared across projects. Distinct from app.setState (which saves WITH the
    // project). See SYNAPSE_API.md.
    storage: {
      get: (key) => send('storage.get', { key }),
      set: (key, value) => send('storage.set', { key, value: value === undefined ? null : value }),
      delete: (key) => send('storage.delete', { key }),
      list: () => send('storage.list')
    }
  };
})();";

        /// <summary>
        /// State for one overlay image. Type is "layer-preview" or "texture". Layer is used only
        /// for layer previews and TextureId only for textures. LayoutVersion is the highest version
        /// applied since the last attach.
        /// </summary>
        private sealed class SurfaceBinding {
            /// <summary>
            /// Key in the surfaces table; also used as the Image name and as the id echoed back to
            /// the page.
            /// </summary>
            public string SurfaceId;
            public string Type;
            /// <summary>
            /// Holds the layer's CurrentGuid, which may differ from the id the page sent.
            /// </summary>
            public string LayerId;
            public string TextureId;
            /// <summary>
            /// Always one of the normalized modes once the first layout push has been applied.
            /// </summary>
            public string PointerMode;
            /// <summary>
            /// Sort key for SortSurfaceOverlays; higher values draw above lower ones.
            /// </summary>
            public int ZOrder;
            public Image Image;
            /// <summary>
            /// Starts true but is recomputed on every layout push. When it is false, the Image is
            /// hidden and its texture is no longer refreshed.
            /// </summary>
            public bool Visible = true;
            public long LayoutVersion;
            /// <summary>
            /// Read each frame by UpdateSurfaceTexture for layer previews; null for texture
            /// surfaces.
            /// </summary>
            public LayerAbstract Layer;
        }
    }
}
