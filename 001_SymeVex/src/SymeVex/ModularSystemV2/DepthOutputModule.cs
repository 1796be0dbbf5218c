/*
 * Estimates a monocular depth map from the connected input texture with a model read from
 * StreamingAssets and run on a CPU worker. The result goes into a fixed 252x252 single-channel
 * float render texture, which is handed to the output port once at setup. Update starts a run
 * every N idle frames (N clamped to 1..10), advances its scheduled layers up to 256 per frame, and
 * renders the finished output into that buffer. The enable flag and the interval are kept in step
 * across saved data, reactive properties, input ports and the UI slider. A source change or
 * disconnect clears the buffer, and a run whose source no longer matches the current input is
 * discarded.
 */
using System;
using System.Collections;
using System.IO;
using SymeVex.UIToolkit;
using UniRx;
using Unity.InferenceEngine;
using UnityEngine;
using UnityEngine.UIElements;

namespace SymeVex.ModularSystemV2 {
    /// 入力映像から monocular depth（0=遠, 1=近）を推定し、
    /// <see cref="depthOutput"/> に公開する。
    /// 公開値は 0-1 の正規化済み値なので、DepthBlend / DOF / relight にそのまま配線できる。
    
    [NodeCategory("ProFx", "Depth Output", "Monocular depth map (0-1, near=1) for DepthBlend / DOF / relight", 0, "DepthOutput", false, null)]
    public class DepthOutputModule : Module {
        //-------------------------------------------------------------------------------------------
        // Data
        //
        [Serializable]
        public class DepthOutputModuleData : PolymorphicModuleData {
            /// <summary>
            /// Loaded values pass through ApplyDataToState, so an out-of-range saved interval is
            /// clamped into 1..10 rather than rejected.
            /// </summary>
            public bool isUsing = true;
            public int inferenceEveryNFrames = 2;
        }

        //-------------------------------------------------------------------------------------------
        // Nodes
        //
        [InputPort("In", "Input Texture", 0)]
        [FormerPortID("In")] public RenderTextureInput textureInput = new RenderTextureInput();

        [InputPort("Enable", "Enable", 1)]
        public BoolInput enableInput = new BoolInput(true);

        [InputPort("Skip", "Inference Every N Frames", 2)]
        [FormerPortID("InferenceEveryNFrames")] public IntInput skipFramesInput = new IntInput(true);

        [OutputPort("Depth", "Depth Output", 0)]
        [FormerPortID("Depth")] public RenderTextureOutput depthOutput = new RenderTextureOutput();

        /// <summary>
        /// Live state: port subscriptions and the slider write these, and GetDerivedModuleData
        /// copies them back into the data for saving.
        /// </summary>
        public readonly ReactiveProperty<bool> isEnabled = new ReactiveProperty<bool>(true);
        public readonly ReactiveProperty<int> inferenceEveryNFrames = new ReactiveProperty<int>(2);

        [SerializeField] private DepthOutputModuleData depthOutputData;

        //-------------------------------------------------------------------------------------------
        // Internal
        //
        private const int InferenceResolution = 252;

        // 1 フレーム当たりに進める層数。
        private const int LayersPerFrame = 256;
        /// Range of the inference interval in frames.
        /// Skipping 1 means infer every frame.
        private const int SkipFramesMin = 1;
        private const int SkipFramesMax = 10;
        /// <summary>
        /// Created once with a fixed size whatever the source's size, and published as the same
        /// object for the module's life; only its contents change, so downstream bindings stay
        /// valid.
        /// </summary>
        private RenderTexture depthBuffer;

        /// 元の ONNX モデルのアセットパス。実行時は StreamingAssets の `.sentis` を読む。
        public const string OnnxAssetPath =
            "Assets/NewSymeVex/ModularSystemV2/ProFx/Models/depth_anything_v2_small.onnx";

        /// StreamingAssets 相対の配置先。
        public const string SentisRelativePath = "ProFx/depth_anything_v2_small.sentis";

        /// <summary>
        /// Stays null when the model cannot be loaded, and then worker stays null too, which makes
        /// Update return at once.
        /// </summary>
        private Model runtimeModel;
        private Worker worker;
        /// <summary>
        /// Must stay alive while the schedule runs because the worker reads it; it is disposed on
        /// abort, on the next BeginInference and on destroy.
        /// </summary>
        private Tensor<float> inputTensor;
        /// <summary>
        /// Non-null means an inference is in flight; Update either steps it or starts a new one,
        /// never both in one frame.
        /// </summary>
        private IEnumerator scheduleEnumerator;

        /// 実行中の推論の入力ソース。映像が切り替わったら推論を捨てて作り直す。
        private RenderTexture inferenceSource;

        /// 深度バッファに公開済みの推論結果の入力ソース。
        /// 同じテクスチャの変更通知を映像の切り替えと区別するのに使う。
        private RenderTexture publishedSource;

        /// <summary>
        /// Counts only idle frames (no run in flight, enabled, source present); a run starts when
        /// it reaches a multiple of N. With N=3: 0 starts a run, then after it finishes 1 and 2 are
        /// skipped and 3 starts. Setting -1 makes the next increment 0, so a run starts on the next
        /// idle frame.
        /// </summary>
        private int frameCounter;

        //=============================================================================================
        // モジュールデータ
        #region module data methods

        protected override PolymorphicModuleData OnInitializeDerivedModuleData(string id) {
            // New data takes the field defaults (enabled, interval 2) and is pushed into state so
            // ports and properties match it.
            depthOutputData = new DepthOutputModuleData {
                moduleType = ModuleType.Normal,
                moduleID = id
            };
            ApplyDataToState(depthOutputData);

            return depthOutputData;
        }

        protected override bool TryLoadModuleData(PolymorphicModuleData baseData, string rawJson) {
            // On a failed cast it returns false and the existing data and state are left
            // untouched.
            if (!PolymorphicModuleData.TryCast<DepthOutputModuleData>(baseData, rawJson, out var depthData))
                return false;

            depthOutputData = depthData;
            ApplyDataToState(depthOutputData);

            // Assigned so the base class holds the loaded object rather than the generic one it
            // passed in.
            moduleData = depthOutputData;
            return true;
        }
        private void ApplyDataToState(DepthOutputModuleData value) {
            isEnabled.Value = value.isUsing;
            // Properties are set first so the ports below receive the clamped value, e.g. a saved
            // 0 becomes 1 on both.
            inferenceEveryNFrames.Value = Mathf.Clamp(value.inferenceEveryNFrames, SkipFramesMin, SkipFramesMax);
            
            enableInput.Value = isEnabled.Value;
            skipFramesInput.Value = inferenceEveryNFrames.Value;
        }

        #endregion

        //=============================================================================================
        // 初期化イベント
        #region initialize event methods

        protected override void SetupEvent() {
            // RFloat gives one float channel per texel, which matches the single-channel depth
            // result.
            depthBuffer = new RenderTexture(
                InferenceResolution, InferenceResolution, 0,
                RenderTextureFormat.RFloat) {
                name = "Depth Estimate Output",
                filterMode = FilterMode.Bilinear,
                wrapMode = TextureWrapMode.Clamp,
                enableRandomWrite = true
            };
            depthBuffer.Create();
            // Starts the buffer at 0 (far) instead of undefined contents.
            ClearDepth();

            // Publish immediately so Depth Blend can bind its depthTex sampler right away.
            depthOutput.OnNext(depthBuffer);

            // Runs after publishing, so the output exists even if the model fails to load.
            InitializeEstimator();

            // main to GPU
            enableInput  // mainToGPU
                .OnBoolChanged
                .Subscribe(v => { isEnabled.Value = v; })
                .AddTo(this);

            // GPU to panel
            isEnabled  // GPUToMainFrame
                .Subscribe(v => { enableInput.Value = v; })
                .AddTo(this);

            // main to GPU
            skipFramesInput  // mainToGPU
                .OnIntChanged
                .Subscribe(v => {
                    // A port value of 15 sets the property to 10 and writes 10 back to the port.
                    var clamped = Mathf.Clamp(v, SkipFramesMin, SkipFramesMax);
                    inferenceEveryNFrames.Value = clamped;
                    if (clamped != v)
                        skipFramesInput.Value = clamped;
                })
                .AddTo(this);

            // GPU to panel
            inferenceEveryNFrames  // GPUToMainFrame
                .Subscribe(v => {
                    // Subscribing replays the current value at once, so this also seeds the port;
                    // an out-of-range write is corrected, and the corrected value re-enters this
                    // subscriber.
                    var clamped = Mathf.Clamp(v, SkipFramesMin, SkipFramesMax);
                    if (clamped != v)
                        inferenceEveryNFrames.Value = clamped;
                    skipFramesInput.Value = clamped;
                })
                .AddTo(this);

            // Input disconnection: abort anything in flight and clear the buffer.
            textureInput  // mainToGPU
                .OnDisconnect
                .Subscribe(_ => {
                    // Unlike a source swap, disconnection aborts immediately since there is
                    // nothing left to infer on.
                    AbortInference();
                    ClearDepth();
                })
                .AddTo(this);

            // Source swap: an in-flight inference is dropped in Update, never inside
            // this subscriber.
            textureInput
                .OnRenderTextureChanged
                .Subscribe(v => {
                    // Same-texture notify is not a switch.
                    if (v == publishedSource) return;
                    // Clear the previous source's depth.
                    ClearDepth();
                    // Estimate on the new source now — without waiting out the skip
                    // interval (which would show the previous image's depth for that long).
                    frameCounter = -1;
                })
                .AddTo(this);
        }

        private void InitializeEstimator() {
            runtimeModel = LoadBaseModel();
            if (runtimeModel == null) {
                Debug.LogWarning("[DepthOutput] 深度モデルをロードできませんでした。推論を停止して縮退運転します。");
                return;
            }
            // Runs on the CPU backend; results are pulled back through PeekOutput in
            // OnInferenceComplete.
            worker = new Worker(runtimeModel, BackendType.CPU);
            Debug.Log("[DepthOutput] 深度推定を初期化しました");
        }

        #endregion

        //=============================================================================================
        // Model loading (.sentis deserialization only)
        //
        /// 実行時モデルを StreamingAssets の .sentis から読む。
        /// 見つからない・読めない場合は null を返す。
        private static Model LoadBaseModel() {
            var path = Path.Combine(Application.streamingAssetsPath, SentisRelativePath);
            // Missing file gives null rather than an exception, so the module keeps running with a
            // cleared buffer.
            if (!File.Exists(path)) {
                Debug.LogWarning($"[DepthOutput] ビルド用の .sentis がありません: {path}");
                return null;
            }

            try {
                // Only IOException is caught; any other loader exception propagates to the caller.
                return ModelLoader.Load(path);
            }
            catch (IOException e) {
                Debug.LogError($"[DepthOutput] .sentis の読み込みに失敗しました: {e}");
                return null;
            }
        }

        #region oncompute event methods

        private void Update() {
            if (worker == null) return;

            // 進行中の推論が無効化されたか、現在の映像を指していなければ捨てる。
            // 映像の切り替えはここでだけ扱う。
            if (scheduleEnumerator != null) {
                // Disabling also drops a run in progress, so a stale result is not published after
                // re-enabling.
                if (!isEnabled.Value || textureInput.Value != inferenceSource)
                    AbortInference();
            }

            // After an abort above, this falls to the else branch in the same frame, so a new
            // source (frameCounter -1 becomes 0) starts its run immediately.
            if (scheduleEnumerator != null) {
                StepSchedule();
            } else {
                if (!isEnabled.Value) return;
                var source = textureInput.Value;
                if (source == null) return;

                frameCounter++;
                // Skipped frames leave the buffer untouched: the last depth is re-shown.
                if (frameCounter % Mathf.Max(inferenceEveryNFrames.Value, 1) != 0) return;

                BeginInference(source);
            }
        }

        private void BeginInference(RenderTexture source) {
            inputTensor?.Dispose();
            // Resizes the source to 252x252 with 3 channels regardless of its resolution.
            inputTensor = TextureConverter.ToTensor(
                source, InferenceResolution, InferenceResolution, 3);
            inferenceSource = source;
            // Each MoveNext on the returned enumerator schedules further layers; nothing runs
            // until StepSchedule drives it.
            scheduleEnumerator = worker.ScheduleIterable(inputTensor);
        }

        private void AbortInference() {
            scheduleEnumerator = null;
            inferenceSource = null;
            inputTensor?.Dispose();
            inputTensor = null;
        }

        private void StepSchedule() {
            for (var i = 0; i < LayersPerFrame; i++) {
                // When the enumerator ends, the result is handled at once and the loop stops, so
                // leftover steps of the 256 are not used.
                if (!scheduleEnumerator.MoveNext()) {
                    scheduleEnumerator = null;
                    OnInferenceComplete();
                    break;
                }
            }
        }

        private void OnInferenceComplete() {
            // 推論中に入力が外れたか切り替わった場合は結果を捨てる。
            if (textureInput.Value == null || textureInput.Value != inferenceSource) return;

            // PeekOutput は出力テンソルを返す。
            if (!(worker.PeekOutput() is Tensor<float> output)) return;
            // Guards against a buffer that was released or never created.
            if (depthBuffer == null || !depthBuffer.IsCreated()) return;

            TextureConverter.RenderToTexture(output, depthBuffer);
            // Remembered so that a later change notification naming this same texture is not
            // treated as a switch.
            publishedSource = inferenceSource;
        }

        /// 深度バッファを黒（0 = 遠）で塗りつぶし、公開済みソースを忘れる。
        private void ClearDepth() {
            // Cleared even when there is no buffer, so the next change notification always counts
            // as a switch.
            publishedSource = null;
            if (depthBuffer == null) return;
            // The previous active target is restored because GL.Clear acts on whatever target is
            // active.
            var prev = RenderTexture.active;
            RenderTexture.active = depthBuffer;
            GL.Clear(true, true, Color.black);
            RenderTexture.active = prev;
        }

        #endregion

        //=============================================================================================
        // GUI methods
        #region gui methods

        public override VisualElement CreateControlUI() {
            var root = new VisualElement();

            // Enable
            var enableToggle = ModuleUIHelper.CreateToggle(isEnabled, this, "Enable Depth");
            root.Add(enableToggle);

            // Skip Frames
            var skipFramesContainer = new VisualElement();
            skipFramesContainer.style.flexDirection = FlexDirection.Row;
            skipFramesContainer.style.alignItems = Align.Center;
            skipFramesContainer.style.marginTop = 4;

            var skipLabel = new Label("Skip Frames:");
            skipLabel.style.width = 80;
            skipFramesContainer.Add(skipLabel);

            // The slider's own range is 1..10, so its writes never need the property clamp.
            var skipSlider = new SliderInt(SkipFramesMin, SkipFramesMax, SliderDirection.Horizontal) {
                value = inferenceEveryNFrames.Value,
                style = { flexGrow = 1 }
            };
            skipSlider.RegisterValueChangedCallback(evt => {
                inferenceEveryNFrames.Value = evt.newValue;
            });
            // SetValueWithoutNotify keeps the property update from re-firing the slider callback;
            // the subscription lives as long as the module, and each call adds one more.
            inferenceEveryNFrames.Subscribe(v => {
                skipSlider.SetValueWithoutNotify(v);
            }).AddTo(this);
            skipFramesContainer.Add(skipSlider);

            root.Add(skipFramesContainer);

            return root;
        }

        #endregion

        //=============================================================================================
        // モジュールメソッド
        #region module methods

        public override void RefreshFromData() {
            // Nothing to apply before data has been created or loaded.
            if (depthOutputData == null) return;
            ApplyDataToState(depthOutputData);
        }

        protected override PolymorphicModuleData GetDerivedModuleData(PolymorphicModuleData md) {
            // The direct cast throws InvalidCastException if md is another data type.
            depthOutputData = (DepthOutputModuleData)md;
            depthOutputData.isUsing = isEnabled.Value;
            depthOutputData.inferenceEveryNFrames = inferenceEveryNFrames.Value;

            return depthOutputData;
        }

        protected override void OnModuleDestroy() {
            // The enumerator is dropped and the tensor and worker disposed before the render
            // texture is released.
            scheduleEnumerator = null;
            inputTensor?.Dispose();
            worker?.Dispose();
            // ワーカー Dispose 後にレンダーテクスチャを解放する。
            if (depthBuffer != null) {
                depthBuffer.Release();
                UnityEngine.Object.Destroy(depthBuffer);
                depthBuffer = null;
            }

            // Ports are disposed last, after their consumers above are torn down.
            textureInput.Dispose();
            enableInput.Dispose();
            skipFramesInput.Dispose();
        }

        #endregion
    }
}
