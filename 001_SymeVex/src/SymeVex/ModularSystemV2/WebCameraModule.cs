/*
 * Captures frames from a chosen webcam and publishes them through a RenderTexture output port.
 * Device name, requested width, height and FPS are reactive properties that the node UI, the
 * control panel and the saved data all read and write. SetupEvent creates the output texture,
 * subscribes to those properties and starts an async step that asks for camera permission and
 * lists devices. A selected device only starts capturing once that step has set devicesReady.
 * Starting a camera raises a flag that Update turns into an async pass, which resizes the texture
 * to the camera's real size before emitting it. After that, each Update copies new camera frames
 * into the texture.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Cysharp.Threading.Tasks;
using SymeVex.UIToolkit;
using UniRx;
using UnityEngine;
using UnityEngine.UIElements;

namespace SymeVex.ModularSystemV2
{
    /// <summary>
    /// Webカメラデバイスから映像を取り込みカスタムノードシステムのRenderTexture出力として出力するモジュール．
    /// </summary>
    [NodeCategory("Source", "WebCamera", "WebCamera", moduleTypeNameAlias: "WebCamera")]
    [DefaultExecutionOrder(-50)]
    public class WebCameraModule : Module
    {
        /// <summary>
        /// WebCameraModuleのデータクラス．
        /// </summary>
        [Serializable]
        public class WebCameraModuleData : PolymorphicModuleData
        {
            /// <summary>
            /// 選択中のカメラデバイス名．
            /// </summary>
            public string deviceName = "";

            /// <summary>
            /// 要求解像度の幅．（Webカメラがこの解像度に完全一致することは保証しない．実際の解像度はカメラが対応するモードに丸められる）
            /// </summary>
            public int requestedWidth = 1280;

            /// <summary>
            /// 要求解像度の高さ．
            /// </summary>
            public int requestedHeight = 720;

            /// <summary>
            /// 要求FPS．
            /// </summary>
            public int requestedFPS = 60;
        }

        /// <summary>
        /// Subscribers get the same outputRT instance each time, because the texture is created
        /// once in SetupEvent and later resized in place rather than replaced.
        /// </summary>
        [OutputPort("Out", "RenderTexture Output")]
        public RenderTextureOutput renderTextureOutput = new RenderTextureOutput();

        /// <summary>
        /// An empty string means no camera is selected. Setting the property to empty stops capture
        /// and pushes a black frame to the output.
        /// </summary>
        [Endpoint("device", "Camera", Options = nameof(DeviceOptions))]
        public ReactiveProperty<string> currentDeviceName = new ReactiveProperty<string>("");

        /// <summary>
        /// Changes after the initial value restart a running camera through RestartWebCamIfNeeded.
        /// The defaults match those in WebCameraModuleData.
        /// </summary>
        public ReactiveProperty<int> requestedWidth = new ReactiveProperty<int>(1280);
        public ReactiveProperty<int> requestedHeight = new ReactiveProperty<int>(720);
        public ReactiveProperty<int> requestedFPS = new ReactiveProperty<int>(60);

        /// <summary>
        /// Filled by RefreshDeviceList, which runs only after authorization or when Refresh is
        /// pressed.
        /// </summary>
        public ReactiveProperty<List<string>> deviceNames = new ReactiveProperty<List<string>>(new List<string>());

        /// <summary>
        /// このモジュールのデータ．
        /// </summary>
        [SerializeField] WebCameraModuleData webCameraModuleData;

        /// <summary>
        /// Null whenever no camera is running; many checks below rely on this to skip work.
        /// </summary>
        WebCamTexture webCamTexture;
        /// <summary>
        /// Sized to the requested resolution at first, then resized to the camera's actual size.
        /// Released in OnModuleDestroy.
        /// </summary>
        RenderTexture outputRT;

        /// <summary>
        /// True only while UpdateDropdownOptions rewrites the dropdown. Both the device-name
        /// subscription and the dropdown callback ignore changes while it is set.
        /// </summary>
        bool disableCallback;
        DropdownField deviceDropdown;
        /// <summary>
        /// Set by StartWebCam and cleared by the next Update, which starts the texture resize pass.
        /// </summary>
        bool isChange;
        /// <summary>
        /// Stays false until the device list is built after camera authorization. If authorization
        /// is denied, it never becomes true.
        /// </summary>
        bool devicesReady;
        Label actualLabel;
        /// <summary>
        /// Number of camera frames copied since measureStartTime; together they form a window of at
        /// least one second.
        /// </summary>
        int measuredUpdates;
        float measureStartTime;

        protected override PolymorphicModuleData OnInitializeDerivedModuleData(string id)
        {
            webCameraModuleData = new WebCameraModuleData
            {
                moduleType = ModuleType.Normal,
                moduleID = id,
                deviceName = "",
                requestedWidth = 1280,
                requestedHeight = 720,
                requestedFPS = 60,
            };

            // The device name is not reset here. Only the numeric settings are pushed into the
            // reactive properties.
            requestedWidth.Value = webCameraModuleData.requestedWidth;
            requestedHeight.Value = webCameraModuleData.requestedHeight;
            requestedFPS.Value = webCameraModuleData.requestedFPS;

            return webCameraModuleData;
        }

        protected override bool TryLoadModuleData(PolymorphicModuleData baseData, string rawJson)
        {
            if (PolymorphicModuleData.TryCast(baseData, rawJson, out WebCameraModuleData decoded))
            {
                webCameraModuleData = decoded;
                requestedWidth.Value = webCameraModuleData.requestedWidth;
                requestedHeight.Value = webCameraModuleData.requestedHeight;
                requestedFPS.Value = webCameraModuleData.requestedFPS;
                // A null saved name becomes "", the "no camera" value. If the device-name
                // subscription is already active, a non-empty name is held until devicesReady is
                // set, and InitDevicesAsync then replays it.
                currentDeviceName.Value = webCameraModuleData.deviceName ?? "";
                moduleData = webCameraModuleData;
                return true;
            }

            return false;
        }

        protected override void SetupEvent()
        {
            // No depth buffer is allocated. This size is provisional: if a 1280x720 request
            // negotiates to 640x480, HandleTextureChangeAsync turns this into a 640x480 texture.
            outputRT = new RenderTexture(requestedWidth.Value, requestedHeight.Value, 0);

            // UI上でデバイスを選択した時の処理
            currentDeviceName
                .Subscribe(name =>
                {
                    // Skips reactions while the dropdown is being rebuilt programmatically.
                    if (disableCallback)
                        return;

                    if (string.IsNullOrEmpty(name))
                    {
                        StopWebCam();
                        if (outputRT != null)
                        {
                            // Clears the output so consumers see black instead of the last
                            // captured frame.
                            Graphics.Blit(Texture2D.blackTexture, outputRT);
                            renderTextureOutput.OnNext(outputRT);
                        }
                        return;
                    }

                    // Before authorization, a non-empty name is kept in the property but not
                    // started. InitDevicesAsync force-notifies it later.
                    if (!devicesReady)
                        return;

                    StartWebCam(name);
                })
                .AddTo(this);

            // 解像度やFPSを変えたら選択中のデバイスでカメラを張り直す（RTはHandleTextureChangeAsync側で差し替える）
            requestedWidth.Skip(1).Subscribe(_ => RestartWebCamIfNeeded()).AddTo(this);
            // Skip(1) drops the current value that ReactiveProperty replays on subscribe. Without
            // it, subscribing would restart the camera three times.
            requestedHeight.Skip(1).Subscribe(_ => RestartWebCamIfNeeded()).AddTo(this);
            requestedFPS.Skip(1).Subscribe(_ => RestartWebCamIfNeeded()).AddTo(this);

            // Runs without being awaited, so SetupEvent returns before authorization completes.
            InitDevicesAsync().Forget();
        }

        /// <summary>
        /// Until a camera delivers its first frame, WebCamTexture reports a placeholder size. This
        /// pass therefore waits for a real frame before sizing the texture.
        /// </summary>
        async UniTaskVoid HandleTextureChangeAsync()
        {
            Debug.Log("[WebCameraModule] HandleTextureChangeAsync START");

            // didUpdateThisFrameになるまで待つ（最大300フレーム）
            int waitCount = 0;
            // Stops early if the camera is stopped, which sets the field to null. After 300 frames
            // without a new camera frame, it continues with whatever size the texture reports if
            // the camera is still playing.
            while (webCamTexture != null && !webCamTexture.didUpdateThisFrame && waitCount < 300)
            {
                await UniTask.DelayFrame(1, PlayerLoopTiming.Update);
                waitCount++;
            }

            Debug.Log($"[WebCameraModule] Wait completed: waitCount={waitCount}, isPlaying={webCamTexture?.isPlaying}");

            if (webCamTexture == null || !webCamTexture.isPlaying)
            {
                Debug.LogWarning("[WebCameraModule] WebCamTexture not ready");
                return;
            }

            // 実測サイズでRTを作り直す(ネゴシエートされた解像度に合わせる)
            int rtWidth = webCamTexture.width;
            int rtHeight = webCamTexture.height;

            Debug.Log($"[WebCameraModule] Creating RT: {rtWidth}x{rtHeight}");

            // A created RenderTexture cannot change its dimensions, so it is released first,
            // resized, then recreated. Keeping the same object means references held downstream
            // stay valid.
            outputRT.Release();
            outputRT.width = rtWidth;
            outputRT.height = rtHeight;
            outputRT.Create();

            Debug.Log($"[WebCameraModule] Sending OnNext: {outputRT}");

            // 解像度が確定してからOnNext
            renderTextureOutput.OnNext(outputRT);

            Debug.Log("[WebCameraModule] HandleTextureChangeAsync END");
        }

        async UniTaskVoid InitDevicesAsync()
        {
            // カメラ認可を要求して結果を待つ．
            // 認可後にWebCamTexture.devicesからデバイス一覧を取得する．
            await Application.RequestUserAuthorization(UserAuthorization.WebCam).ToUniTask();

            // Unity's overloaded null check detects that the module was destroyed during the
            // await.
            if (this == null)
                return;

            if (!Application.HasUserAuthorization(UserAuthorization.WebCam))
            {
                Debug.LogWarning($"[WebCameraModule:{webCameraModuleData?.moduleID}] カメラ認可が拒否されたためデバイスを列挙できない");
                return;
            }

            RefreshDeviceList();
            UpdateDropdownOptions();
            // Set only after the list and dropdown are ready, so that starting a camera can find
            // the device.
            devicesReady = true;

            // データ読み込みなどで認可前に設定され，StartWebCamできなかった保留中のデバイス名を認可後に改めて解決する
            if (!string.IsNullOrEmpty(currentDeviceName.Value))
                currentDeviceName.SetValueAndForceNotify(currentDeviceName.Value);
        }

        /// <summary>
        /// Option list for the "device" endpoint, built from the current name and the known device
        /// names.
        /// </summary>
        List<ControlOption> DeviceOptions => SourceDropdownChoices.BuildOptions(currentDeviceName.Value, deviceNames.Value);

        void RefreshDeviceList()
        {
            var devices = WebCamTexture.devices;
            deviceNames.Value = devices.Select(d => d.name).ToList();
            Debug.Log($"[WebCameraModule] Found {deviceNames.Value.Count} cameras: {string.Join(", ", deviceNames.Value)}");
        }

        /// <summary>
        /// The previous camera is always stopped first. A name that is empty or not found therefore
        /// leaves no camera running.
        /// </summary>
        void StartWebCam(string deviceName)
        {
            StopWebCam();

            if (string.IsNullOrEmpty(deviceName))
                return;

            // 実在するデバイス名かを先に検証する．存在しないデバイス名ではWebCamTextureを生成しない．
            var validDevice = WebCamTexture.devices.FirstOrDefault(d => d.name == deviceName);
            // WebCamDevice is a struct, so FirstOrDefault returns a default value with a null name
            // when nothing matches. That null is caught here.
            if (string.IsNullOrEmpty(validDevice.name))
            {
                Debug.LogWarning($"[WebCameraModule] Device not found: {deviceName}");
                return;
            }

            // The requested width, height and FPS are hints; the camera may choose other values.
            // isChange makes the next Update resize the output to whatever the camera actually
            // delivers.
            webCamTexture = new WebCamTexture(deviceName, requestedWidth.Value, requestedHeight.Value, requestedFPS.Value);
            webCamTexture.Play();
            isChange = true;

            // 実測FPS計測を開始する．actualは1秒経過するまで開始値のまま表示する
            measuredUpdates = 0;
            // Unscaled time keeps the measurement independent of Time.timeScale.
            measureStartTime = Time.unscaledTime;

            if (actualLabel != null)
                actualLabel.text = "actual: starting...";

            Debug.Log($"[WebCameraModule] Started camera: {deviceName}");
        }

        void StopWebCam()
        {
            if (webCamTexture != null)
            {
                webCamTexture.Stop();
                // Destroy frees the texture object; nulling the field makes every null check treat
                // the camera as stopped.
                Destroy(webCamTexture);
                webCamTexture = null;
            }
        }

        /// <summary>
        /// Only restarts when a camera is already running. With no camera running, a new width,
        /// height or FPS is just stored and used at the next start.
        /// </summary>
        void RestartWebCamIfNeeded()
        {
            // 再生中のカメラがあれば要求値で貼り直す
            if (!string.IsNullOrEmpty(currentDeviceName.Value) && webCamTexture != null)
                StartWebCam(currentDeviceName.Value);
        }

        /// <summary>
        /// Update launches the resize pass. The flag is cleared right after launch, so each
        /// StartWebCam triggers one pass even if several run concurrently.
        /// </summary>
        void Update()
        {
            if (isChange)
            {
                HandleTextureChangeAsync().Forget();
                isChange = false;
            }

            // カメラフレームの更新時のみBlitする
            UpdateCaptureTexture();
        }

        void UpdateCaptureTexture()
        {
            // Copies only on frames where the camera delivered new data. measuredUpdates therefore
            // counts camera frames, not app frames.
            if (webCamTexture != null && webCamTexture.isPlaying && webCamTexture.didUpdateThisFrame && outputRT != null)
            {
                Graphics.Blit(webCamTexture, outputRT);
                measuredUpdates++;
            }

            UpdateActualLabel();
        }

        void UpdateActualLabel()
        {
            if (actualLabel == null || webCamTexture == null || !webCamTexture.isPlaying)
                return;

            // The label updates once at least one second has passed. For example, 45 copies over
            // 1.5 s shows "30fps". The count and start time then reset for the next window.
            float elapsed = Time.unscaledTime - measureStartTime;

            if (elapsed < 1f) // 1秒窓で測る
                return;

            float fps = measuredUpdates / elapsed;

            actualLabel.text = $"actual: {webCamTexture.width}x{webCamTexture.height} @ {fps:0.#}fps (req {requestedFPS.Value})";

            measuredUpdates = 0;
            measureStartTime = Time.unscaledTime;
        }

        /// <summary>
        /// Does nothing until InitCustomUI has created the dropdown.
        /// </summary>
        void UpdateDropdownOptions()
        {
            if (deviceDropdown == null) return;

            disableCallback = true;
            // The choices are rebuilt from the current device list, and the displayed value is set
            // without raising the change callback.
            deviceDropdown.choices = SourceDropdownChoices.Build(currentDeviceName.Value, deviceNames.Value);
            deviceDropdown.SetValueWithoutNotify(SourceDropdownChoices.DisplayValue(currentDeviceName.Value));
            disableCallback = false;
        }

        public override void InitCustomUI()
        {
            var root = new VisualElement();
            root.style.flexDirection = FlexDirection.Column;
            root.AddToClassList("non-draggable-node-ui");

            // 更新ボタン
            var refreshButton = new Button(() =>
            {
                RefreshDeviceList();
                UpdateDropdownOptions();
            });
            refreshButton.text = "Refresh";
            refreshButton.style.marginBottom = 4;
            root.Add(refreshButton);

            // カメラデバイス選択
            var choices = SourceDropdownChoices.Build(currentDeviceName.Value, deviceNames.Value);
            // Index 0 is overwritten immediately by SetValueWithoutNotify with the current
            // device's display value.
            deviceDropdown = new DropdownField("Camera", choices, 0);
            SourceDropdownChoices.ConfigureNoneDisplay(deviceDropdown);
            deviceDropdown.SetValueWithoutNotify(SourceDropdownChoices.DisplayValue(currentDeviceName.Value));
            deviceDropdown.RegisterValueChangedCallback(evt =>
            {
                if (disableCallback) return;
                // FromSelection maps the displayed choice back to a device name; the SetupEvent
                // subscription then starts or stops the camera.
                currentDeviceName.Value = SourceDropdownChoices.FromSelection(evt.newValue);
            });
            // Keeps the dropdown in step when the name changes from loading, the control endpoint
            // or InitDevicesAsync. ReactiveProperty also fires once immediately on subscribe.
            currentDeviceName
                .Subscribe(_ => UpdateDropdownOptions())
                .AddTo(this);
            root.Add(deviceDropdown);

            // インスペクタ側のポート位置（ドロップダウン行）
            SymeVex.UIToolkit.ControlEndpointAnchors.Register(this, "device", deviceDropdown);

            // プレビュー
            var previewContainer = new VisualElement();
            previewContainer.style.width = 120;
            previewContainer.style.height = 68;
            previewContainer.style.backgroundColor = new Color(0.1f, 0.1f, 0.1f);
            previewContainer.style.marginTop = 4;
            previewContainer.style.alignSelf = Align.Center;
            previewContainer.style.borderTopLeftRadius = 2;
            previewContainer.style.borderTopRightRadius = 2;
            previewContainer.style.borderBottomLeftRadius = 2;
            previewContainer.style.borderBottomRightRadius = 2;

            // While a camera is playing, the preview background is reassigned from outputRT every
            // frame.
            Observable
                .EveryUpdate()
                .Where(_ => outputRT != null && webCamTexture != null && webCamTexture.isPlaying)
                .Subscribe(_ => {
                    previewContainer.style.backgroundImage =
                        new StyleBackground(Background.FromRenderTexture(outputRT));
                })
                .AddTo(this);

            root.Add(previewContainer);

            // 解像度入力（横並び）
            var resolutionRow = new VisualElement();
            resolutionRow.style.flexDirection = FlexDirection.Row;
            resolutionRow.style.marginTop = 4;

            var widthField = new IntegerField("W", 1000) { name = "width-field" };
            widthField.value = requestedWidth.Value;
            MakeCompactField(widthField, labelWidth: 14f, inputWidth: 52f);
            // Width and height are passed through as typed. The restart they trigger uses the new
            // values immediately.
            widthField.RegisterValueChangedCallback(evt => requestedWidth.Value = evt.newValue);
            // Echoes values set elsewhere back into the field without notifying, which avoids a
            // feedback loop with the callback above.
            requestedWidth
                .Subscribe(v => widthField.SetValueWithoutNotify(v))
                .AddTo(this);
            resolutionRow.Add(widthField);

            var heightField = new IntegerField("H", 1000) { name = "height-field" };
            heightField.value = requestedHeight.Value;
            MakeCompactField(heightField, labelWidth: 14f, inputWidth: 52f);
            heightField.RegisterValueChangedCallback(evt => requestedHeight.Value = evt.newValue);
            requestedHeight
                .Subscribe(v => heightField.SetValueWithoutNotify(v))
                .AddTo(this);
            resolutionRow.Add(heightField);

            var fpsField = new IntegerField("FPS", 1000) { name = "fps-field" };
            fpsField.value = requestedFPS.Value;
            MakeCompactField(fpsField, labelWidth: 28f, inputWidth: 44f);
            // FPS is clamped to at least 1, so typing 0 or -5 stores 1.
            fpsField.RegisterValueChangedCallback(evt => requestedFPS.Value = Mathf.Max(1, evt.newValue));
            requestedFPS
                .Subscribe(v => fpsField.SetValueWithoutNotify(v))
                .AddTo(this);
            resolutionRow.Add(fpsField);

            root.Add(resolutionRow);

            // 実測解像度とFPS
            actualLabel = new Label("actual: -");
            actualLabel.name = "actual-label";
            actualLabel.style.fontSize = 10;
            actualLabel.style.marginTop = 2;
            actualLabel.style.opacity = 0.7f;
            root.Add(actualLabel);

            GeneratedNode.AddContent(root);
        }

        /// <summary>
        /// IntegerFieldの横幅を縮める．ラベルと入力欄の幅を固定してノード幅に収める．
        /// </summary>
        static void MakeCompactField(IntegerField field, float labelWidth, float inputWidth)
        {
            field.style.marginLeft = 0;
            field.style.marginRight = 6;

            var labelElement = field.labelElement;
            labelElement.style.minWidth = labelWidth;
            labelElement.style.width = labelWidth;
            labelElement.style.paddingLeft = 0;
            labelElement.style.paddingRight = 0;
            labelElement.style.marginRight = 2;

            // Looks up the input child by its USS class. If it is not found, only the label sizing
            // is applied.
            var input = field.Q(null, BaseField<int>.inputUssClassName);
            if (input == null)
                return;

            input.style.minWidth = inputWidth;
            input.style.width = inputWidth;
            input.style.flexGrow = 0;
        }

        protected override PolymorphicModuleData GetDerivedModuleData(PolymorphicModuleData md)
        {
            // The cast throws if the data passed in is not WebCameraModuleData. The current
            // reactive values are copied into it for saving.
            webCameraModuleData = (WebCameraModuleData)md;
            webCameraModuleData.deviceName = currentDeviceName.Value;
            webCameraModuleData.requestedWidth = requestedWidth.Value;
            webCameraModuleData.requestedHeight = requestedHeight.Value;
            webCameraModuleData.requestedFPS = requestedFPS.Value;
            md = webCameraModuleData;
            return md;
        }

        /// <summary>
        /// Builds a smaller read-only panel with the device, the requested resolution and a live
        /// preview. Each call adds new subscriptions, which are tied to the module's lifetime.
        /// </summary>
        public override VisualElement CreateControlUI()
        {
            var root = new VisualElement();

            var deviceLabel = new Label();
            currentDeviceName
                .Subscribe(name => deviceLabel.text = "Camera: " + (string.IsNullOrEmpty(name) ? "None" : name))
                .AddTo(this);
            root.Add(deviceLabel);

            var resolutionLabel = new Label();
            // ReactiveProperty emits its current value on subscribe, so CombineLatest fills the
            // label immediately and again whenever either dimension changes.
            requestedWidth
                .CombineLatest(requestedHeight, (w, h) => $"Resolution: {w}x{h}")
                .Subscribe(text => resolutionLabel.text = text)
                .AddTo(this);
            root.Add(resolutionLabel);

            // リアルタイムプレビュー
            var previewContainer = new VisualElement();
            previewContainer.style.width = 160;
            previewContainer.style.height = 90;
            previewContainer.style.backgroundColor = new Color(0.1f, 0.1f, 0.1f);
            previewContainer.style.marginTop = 4;
            previewContainer.style.borderTopLeftRadius = 2;
            previewContainer.style.borderTopRightRadius = 2;
            previewContainer.style.borderBottomLeftRadius = 2;
            previewContainer.style.borderBottomRightRadius = 2;

            Observable
                .EveryUpdate()
                .Where(_ => outputRT != null && webCamTexture != null && webCamTexture.isPlaying)
                .Subscribe(_ => {
                    previewContainer.style.backgroundImage =
                        new StyleBackground(Background.FromRenderTexture(outputRT));
                })
                .AddTo(this);

            root.Add(previewContainer);

            return root;
        }

        protected override void OnModuleDestroy()
        {
            // Stops capture before the output texture is released, so nothing copies into it
            // afterwards.
            StopWebCam();

            if (outputRT != null)
            {
                outputRT.Release();
                Destroy(outputRT);
            }
        }
    }
}
