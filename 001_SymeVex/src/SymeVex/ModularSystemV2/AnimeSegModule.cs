/*
 * Cuts a foreground character out of an incoming render texture and publishes the result as a mask
 * texture, plus centroid, coverage and detection outputs. Each inference pass letterboxes the
 * input into a 512 square and runs it through a GPU worker whose schedule is stepped a fixed
 * number of layers per Update. The model output is then cropped back to the content region and
 * finalized with threshold and softness into a mask buffer sized to the global resolution. Small
 * readback probes share state with Update: two compare downscaled signatures so inference reruns
 * only after the picture or its size changes, and one samples the finished mask. Generation
 * counters, bumped on abort and clear, make late readbacks from an earlier source or pass be
 * ignored.
 */
using System;
using System.Collections;
using System.IO;
using Cysharp.Threading.Tasks;
using SymeVex.UIToolkit;
using UniRx;
using Unity.Collections;
using Unity.InferenceEngine;
using UnityEngine;
using UnityEngine.UIElements;

namespace SymeVex.ModularSystemV2
{
    /// <summary>
    /// Graph node that owns the segmentation worker, its render targets and probes, and exposes the
    /// mask and detection results as output ports.
    /// </summary>
    [NodeCategory("ProFx", "Anime Seg", "Anime character cutout (foreground mask)", 2, "AnimeSeg", false, null)]
    public class AnimeSegModule : Module
    {
        /// <summary>
        /// Persisted settings. Values are stored as given and only clamped when Apply copies them
        /// into the live reactive properties.
        /// </summary>
        [Serializable]
        public class AnimeSegModuleData : PolymorphicModuleData
        {
            public bool isUsing = true;
            /// <summary>
            /// Apply clamps this to 1..10. An Update only tries to start a new pass when the frame
            /// counter is a multiple of it.
            /// </summary>
            public int inferenceEveryNFrames = 2;
            public float maskThreshold = 0.5f;
            public float softness = 0.15f;
            /// <summary>
            /// Coverage fraction that must be exceeded to count as detected. Apply clamps it to
            /// 0..DetectAreaMax.
            /// </summary>
            public float detectArea = 0.02f;
            /// <summary>
            /// Minimum number of seconds between Appeared/Lost triggers, compared against
            /// Time.time. Apply clamps it to MinIntervalMin..MinIntervalMax.
            /// </summary>
            public float minInterval = DefaultMinInterval;

        }

        /// <summary>
        /// Current settings object. Loading replaces it, and GetDerivedModuleData writes the live
        /// values back into it.
        /// </summary>
        [SerializeField]
        private AnimeSegModuleData animeSegModuleData;

        [InputPort("In", "In", 0)]
        public RenderTextureInput textureInput = new RenderTextureInput();

        [InputPort("Enable", "Enable", 1)]
        public BoolInput enableInput = new BoolInput(true);

        /// <summary>
        /// Values outside 1..10 arriving here are clamped, and the clamped value is written back to
        /// the port.
        /// </summary>
        [InputPort("Skip", "InferenceEveryNFrames", 2)]
        public IntInput skipFramesInput = new IntInput(true);

        /// <summary>
        /// Carries maskBuffer, which HandleTextureChangeAsync sends after resizing it to the global
        /// resolution.
        /// </summary>
        [OutputPort("Mask", "Mask", 0)]
        public RenderTextureOutput maskOutput = new RenderTextureOutput();

        /// <summary>
        /// Centroid of the sampled mask in 0..1 probe-grid coordinates. It falls back to 0.5 when
        /// the mask is empty or cleared.
        /// </summary>
        [OutputPort("CenterX", "CenterX", 1)]
        public FloatOutput centerXOutput = new FloatOutput();

        [OutputPort("CenterY", "CenterY", 2)]
        public FloatOutput centerYOutput = new FloatOutput();

        /// <summary>
        /// Coverage value taken from the mask probe's latest red channel, clamped to 0..1.
        /// </summary>
        [OutputPort("Size", "Size", 3)]
        public FloatOutput sizeOutput = new FloatOutput();

        [OutputPort("Detected", "Detected", 4)]
        public BoolOutput detectedOutput = new BoolOutput();

        /// <summary>
        /// Edge triggers derived from the detected level. They are rate-limited by
        /// currentMinInterval and resolved in TryResolvePendingTrigger.
        /// </summary>
        [OutputPort("Appeared", "Appeared", 5)]
        public TriggerOutput appearedTrigger = new TriggerOutput();

        [OutputPort("Lost", "Lost", 6)]
        public TriggerOutput lostTrigger = new TriggerOutput();

        /// <summary>
        /// Live settings fed by ports, sliders and MIDI. isEnabled and inferenceEveryNFrames are
        /// mirrored to their input ports in both directions.
        /// </summary>
        public readonly ReactiveProperty<bool> isEnabled = new ReactiveProperty<bool>(true);
        public readonly ReactiveProperty<int> inferenceEveryNFrames = new ReactiveProperty<int>(2);
        public readonly ReactiveProperty<float> maskThreshold = new ReactiveProperty<float>(0.5f);
        public readonly ReactiveProperty<float> softness = new ReactiveProperty<float>(0.15f);
        public readonly ReactiveProperty<float> detectArea = new ReactiveProperty<float>(0.02f);
        public readonly ReactiveProperty<float> currentMinInterval = new ReactiveProperty<float>(AnimeSegModule.DefaultMinInterval);

        /// <summary>
        /// Square size of the model input and of the raw mask source texture.
        /// </summary>
        private const int InferenceResolution = 512;
        /// <summary>
        /// Upper bound on schedule MoveNext steps per Update. Larger values finish a pass in fewer
        /// frames but cost more per frame.
        /// </summary>
        private const int LayersPerFrame = 256;
        /// <summary>
        /// Edge of the change-detection probe grid. Each signature array holds 3 * 16 * 16 = 768
        /// normalized RGB values.
        /// </summary>
        internal const int ChangeProbeSize = 16;
        /// <summary>
        /// A signature counts as changed only if some channel differs by more than this.
        /// Differences of about two 8-bit levels or less are treated as unchanged.
        /// </summary>
        private const float ChangeEpsilon = 2f / 255f;
        private const int ProbeSize = 16;
        private const float MinIntervalMin = 0.05f;
        private const float MinIntervalMax = 2f;
        private const float DefaultMinInterval = 0.2f;
        /// <summary>
        /// Upper bound for detectArea. The MIDI mapping lerps 0..1 onto 0..0.5.
        /// </summary>
        private const float DetectAreaMax = 0.5f;

        public const string OnnxAssetPath = "Assets/NewSymeVex/ModularSystemV2/ProFx/Models/anime_seg.onnx";
        /// <summary>
        /// LoadBaseModel combines this path with Application.streamingAssetsPath.
        /// </summary>
        public const string SentisRelativePath = "ProFx/anime_seg.sentis";
        public const bool QuantizeWeightsFp16 = true;

        /// <summary>
        /// Latest texture from the input port. It is null after a disconnect, which makes Update
        /// return early.
        /// </summary>
        private RenderTexture currentInputTexture;
        /// <summary>
        /// Final mask at the global resolution (ARGB32), written by FinalizeMask and cleared by
        /// ClearOutputs.
        /// </summary>
        private RenderTexture maskBuffer;
        /// <summary>
        /// 512x512 sRGB letterboxed copy of the source that is converted into the input tensor.
        /// </summary>
        private RenderTexture letterboxInput;
        /// <summary>
        /// Raw single-channel model output at 512x512.
        /// </summary>
        private RenderTexture maskSource;
        /// <summary>
        /// Mask region matching the letterbox content rectangle (innerWidth x innerHeight). It is
        /// recreated when the source size changes.
        /// </summary>
        private RenderTexture maskCrop;
        private Material letterboxMaterial;
        private Material maskFinalizeMaterial;

        private Model runtimeModel;
        private Worker worker;
        private Tensor<float> inputTensor;
        /// <summary>
        /// Non-null while an inference pass is still being stepped. Update then steps it instead of
        /// starting another pass.
        /// </summary>
        private IEnumerator scheduleEnumerator;
        /// <summary>
        /// Bumped by AbortInference. OnProbeData accepts a mask readback only when the generation
        /// recorded at issue time still matches.
        /// </summary>
        private int readbackGeneration;
        private int issuedReadbackGeneration;
        /// <summary>
        /// Pixel size of the content rectangle inside the 512 letterbox. innerScale and innerOffset
        /// give the same rectangle normalized to 0..1.
        /// </summary>
        private int innerWidth = InferenceResolution;
        private int innerHeight = InferenceResolution;
        private Vector2 innerScale = Vector2.one;
        private Vector2 innerOffset = Vector2.zero;
        /// <summary>
        /// Source size the letterbox geometry was last computed for. EnsureLetterbox uses it as its
        /// cache key.
        /// </summary>
        private int fitSourceWidth;
        private int fitSourceHeight;
        private RTProbe probe;
        private int frameCounter;
        /// <summary>
        /// True from ClearOutputs until FinalizeMask writes again. It stops re-finalizing a cleared
        /// mask and stops repeated clearing while disabled.
        /// </summary>
        private bool outputsCleared;

        /// <summary>
        /// Signature of the most recent change probe, and signature captured when the last
        /// inference started.
        /// </summary>
        private readonly float[] latestSignature = new float[3 * ChangeProbeSize * ChangeProbeSize];
        private readonly float[] baselineSignature = new float[3 * ChangeProbeSize * ChangeProbeSize];

        private RTProbe changeProbe;
        private RTProbe baselineProbe;
        /// <summary>
        /// Bumped by ClearOutputs. A baseline readback issued under an older value is discarded.
        /// </summary>
        private int baselineGeneration;
        private int issuedBaselineGeneration;
        /// <summary>
        /// Input size at the last baseline capture. Any size difference forces the change gate
        /// open.
        /// </summary>
        private int baselineSourceWidth;
        private int baselineSourceHeight;
        private bool hasLatestSignature;
        private bool hasBaselineSignature;
        /// <summary>
        /// Gate for starting inference. It starts open and reopens on any signature difference,
        /// size change or clear.
        /// </summary>
        private bool inputChangedSinceInference = true;
        // mask 成功時のみ消す。失敗・停止・resource再生成では保持する。
        private bool refinalizeRequested;
        /// <summary>
        /// Set when a mask readback is issued and cleared when any result arrives or inference is
        /// aborted. If the probe goes idle while it is still set, RetryLostProbeResult requests
        /// another readback.
        /// </summary>
        private bool probeResultPending;
        /// <summary>
        /// Current detected level versus the level last reported through a trigger. The two differ
        /// while a trigger is pending.
        /// </summary>
        private bool lastDetected;
        private bool lastTriggeredDetected;
        /// <summary>
        /// Negative infinity so the first transition is never held back by the minimum interval.
        /// </summary>
        private float lastTransitionTime = float.NegativeInfinity;
        /// <summary>
        /// -1 lies outside every publishable value, so the first PublishFloats call emits all three
        /// outputs.
        /// </summary>
        private float publishedCenterX = -1f;
        private float publishedCenterY = -1f;
        private float publishedSize = -1f;
        /// <summary>
        /// Set at the end of SetupEvent so the first Update runs HandleTextureChangeAsync once.
        /// </summary>
        private bool isChange;

        /// <summary>
        /// Creates default settings for a new module id and pushes them into the live properties.
        /// </summary>
        protected override PolymorphicModuleData OnInitializeDerivedModuleData(string id)
        {
            animeSegModuleData = new AnimeSegModuleData();
            animeSegModuleData.moduleType = ModuleType.Normal;
            animeSegModuleData.moduleID = id;
            Apply(animeSegModuleData);
            return animeSegModuleData;
        }

        protected override bool TryLoadModuleData(PolymorphicModuleData baseData, string rawJson)
        {
            // On a failed cast it returns false and leaves the current settings untouched.
            if (!PolymorphicModuleData.TryCast(
                baseData, rawJson, out AnimeSegModuleData data))
            {
                return false;
            }

            animeSegModuleData = data;
            Apply(animeSegModuleData);
            moduleData = animeSegModuleData;
            return true;
        }

        /// <summary>
        /// Copies settings into the reactive properties with clamping, for example
        /// inferenceEveryNFrames 0 becomes 1 and minInterval 5 becomes 2. The data object keeps its
        /// raw values until GetDerivedModuleData overwrites them. A null argument is ignored.
        /// </summary>
        private void Apply(AnimeSegModuleData value)
        {
            if (value == null)
            {
                return;
            }

            isEnabled.Value = value.isUsing;
            inferenceEveryNFrames.Value = Mathf.Clamp(value.inferenceEveryNFrames, 1, 10);
            maskThreshold.Value = Mathf.Clamp01(value.maskThreshold);
            softness.Value = Mathf.Clamp01(value.softness);
            detectArea.Value = Mathf.Clamp(value.detectArea, 0f, DetectAreaMax);
            currentMinInterval.Value = Mathf.Clamp(
                value.minInterval, MinIntervalMin, MinIntervalMax);
            // Pushes the clamped values out to the input ports so connected graph state matches.
            enableInput.Value = isEnabled.Value;
            skipFramesInput.Value = inferenceEveryNFrames.Value;
        }

        protected override void SetupEvent()
        {
            // maskBuffer is not explicitly created here. HandleTextureChangeAsync, run from the
            // first Update, creates it at the current global size.
            var globalWidth = GlobalSettings.Instance.Global_x_width;
            var globalHeight = GlobalSettings.Instance.Global_y_height;

            maskBuffer = new RenderTexture(
                globalWidth, globalHeight, 0, RenderTextureFormat.ARGB32);

            letterboxInput = new RenderTexture(
                InferenceResolution, InferenceResolution, 0,
                RenderTextureFormat.ARGB32,
                RenderTextureReadWrite.sRGB)
            {
                filterMode = FilterMode.Bilinear
            };
            letterboxInput.Create();

            // mask 解像度は 512 で固定する。
            maskSource = new RenderTexture(
                InferenceResolution, InferenceResolution, 0,
                RenderTextureFormat.RFloat)
            {
                filterMode = FilterMode.Bilinear,
                enableRandomWrite = true
            };
            maskSource.Create();

            // A missing shader only logs an error. With no letterbox material BeginInference does
            // nothing, and with no finalize material FinalizeMask falls back to a plain copy.
            var letterboxShader = Resources.Load<Shader>("SRLetterbox");
            if (letterboxShader == null)
            {
                Debug.LogError("[AnimeSeg] Resources/SRLetterbox シェーダが見つかりません。");
            }
            else
            {
                letterboxMaterial = new Material(letterboxShader)
                {
                    name = "AnimeSeg Letterbox (Runtime)"
                };
            }

            var finalizeShader = Resources.Load<Shader>("SRMaskFinalize");
            if (finalizeShader == null)
            {
                Debug.LogError("[AnimeSeg] Resources/SRMaskFinalize シェーダが見つかりません。");
            }
            else
            {
                maskFinalizeMaterial = new Material(finalizeShader)
                {
                    name = "AnimeSeg Mask Finalize (Runtime)"
                };
            }

            // Three independent readbacks: the mask probe for stats, and the change and baseline
            // probes for the inference gate.
            probe = new RTProbe(ProbeSize);
            probe.OnRawData += OnProbeData;
            changeProbe = new RTProbe(ChangeProbeSize);
            changeProbe.OnRawData += OnChangeProbeData;
            baselineProbe = new RTProbe(ChangeProbeSize);
            baselineProbe.OnRawData += OnBaselineProbeData;

            // ReactiveProperty emits its current value on subscribe, so a re-finalize is requested
            // from the start. Later edits re-run finalization on the existing crop without a new
            // inference.
            maskThreshold.Subscribe(_ => refinalizeRequested = true).AddTo(this);
            softness.Subscribe(_ => refinalizeRequested = true).AddTo(this);
            detectArea.Subscribe(_ => refinalizeRequested = true).AddTo(this);

            // If the model fails to load, worker stays null and Update returns before doing any
            // work.
            InitializeSegmenter();

            textureInput.OnRenderTextureChanged.Subscribe(value =>
            {
                // A repeated reference is ignored. A new texture drops any in-flight pass and
                // clears outputs so stale results never describe the new source.
                if (ReferenceEquals(value, currentInputTexture)) return;
                currentInputTexture = value;
                AbortInference();
                ClearOutputs();
            }).AddTo(this);

            textureInput.OnDisconnect.Subscribe(_ =>
            {
                currentInputTexture = null;
                AbortInference();
                ClearOutputs();
            }).AddTo(this);

            enableInput.OnBoolChanged.Subscribe(value => isEnabled.Value = value).AddTo(this);

            skipFramesInput.OnIntChanged.Subscribe(value =>
            {
                int clamped = Mathf.Clamp(value, 1, 10);
                inferenceEveryNFrames.Value = clamped;
                if (clamped != value)
                {
                    skipFramesInput.Value = clamped;
                }
            }).AddTo(this);

            // Mirrors property changes back to the ports, completing the two-way link with the
            // subscriptions above.
            isEnabled.Subscribe(v => enableInput.Value = v).AddTo(this);
            inferenceEveryNFrames.Subscribe(v => skipFramesInput.Value = v).AddTo(this);

            // Re-applied after all subscriptions exist so the ports and listeners see the loaded
            // values.
            Apply(animeSegModuleData);
            isChange = true;
        }

        private void InitializeSegmenter()
        {
            runtimeModel = LoadBaseModel();
            if (runtimeModel == null)
            {
                Debug.LogWarning("[AnimeSeg] アニメ切り抜きモデルをロードできませんでした。推論を停止して縮退運転します。");
                return;
            }

            worker = new Worker(runtimeModel, BackendType.GPUCompute);
            Debug.Log("[AnimeSeg] anime-segmentation を初期化しました");
        }

        private static Model LoadBaseModel()
        {
            var path = Path.Combine(Application.streamingAssetsPath, SentisRelativePath);
            if (!File.Exists(path))
            {
                Debug.LogWarning($"[AnimeSeg] ビルド用の .sentis がありません: {path}");
                return null;
            }

            try
            {
                return ModelLoader.Load(path);
            }
            catch (IOException exception)
            {
                Debug.LogError($"[AnimeSeg] .sentis の読み込みに失敗しました: {exception}");
                return null;
            }
        }

        private void Update()
        {
            // Fire-and-forget resize of the mask buffer. It runs once after setup because only
            // SetupEvent sets isChange.
            if (isChange)
            {
                HandleTextureChangeAsync().Forget();
                isChange = false;
            }

            if (currentInputTexture == null || worker == null)
            {
                return;
            }

            // When disabled, the abort and clear happen once. outputsCleared keeps this from
            // repeating every frame.
            if (!isEnabled.Value)
            {
                if (!outputsCleared)
                {
                    AbortInference();
                    ClearOutputs();
                }
                return;
            }

            // Samples the current input every frame the probe is free, feeding latestSignature.
            // The temporary is released right after Tick returns.
            if (changeProbe.IsIdle)
            {
                var changeSource = BuildSignatureSource();
                changeProbe.Tick(changeSource);
                RenderTexture.ReleaseTemporary(changeSource);
            }
            // Runs before the re-finalize check so a lost readback becomes a re-finalize in the
            // same frame.
            RetryLostProbeResult();
            // FinalizeMask returns false while the mask probe is busy, so the request stays set
            // and is retried next frame.
            if (refinalizeRequested && !outputsCleared &&
                maskCrop != null && maskBuffer != null && maskBuffer.IsCreated() &&
                FinalizeMask())
            {
                refinalizeRequested = false;
            }
            // Called every frame so a trigger held back by the minimum interval fires once time
            // passes, even without new readbacks.
            TryResolvePendingTrigger();

            if (scheduleEnumerator != null)
            {
                StepSchedule();
                return;
            }

            // With N = 2, a new pass is considered only on every second frame that is not stepping
            // a schedule.
            frameCounter++;
            if ((frameCounter % Mathf.Max(1, inferenceEveryNFrames.Value)) != 0)
            {
                return;
            }

            if (currentInputTexture.width != baselineSourceWidth ||
                currentInputTexture.height != baselineSourceHeight)
            {
                inputChangedSinceInference = true;
            }
            if (!inputChangedSinceInference)
            {
                return;
            }
            // The baseline signature must be captured at the same moment inference starts. If the
            // probe is busy or refuses the request, starting waits for a later frame.
            if (!baselineProbe.IsIdle)
            {
                return;
            }
            var baselineSource = BuildSignatureSource();
            bool baselineRequested = baselineProbe.Tick(baselineSource);
            RenderTexture.ReleaseTemporary(baselineSource);
            if (!baselineRequested)
            {
                return;
            }
            // Records the generation so a ClearOutputs during the pass invalidates this baseline.
            issuedBaselineGeneration = baselineGeneration;
            baselineSourceWidth = currentInputTexture.width;
            baselineSourceHeight = currentInputTexture.height;
            BeginInference(currentInputTexture);
        }

        /// <summary>
        /// Downsamples the current input by repeated halving until both sides are at most 32, never
        /// below 16 per step. For example, 1920x1080 goes through 960x540, 480x270, 240x135, 120x68
        /// and 60x34 to 30x17. A small source gets a single copy. The caller owns the returned
        /// temporary and must release it.
        /// </summary>
        private RenderTexture BuildSignatureSource()
        {
            RenderTexture source = currentInputTexture;
            RenderTexture intermediate = null;
            int width = source.width;
            int height = source.height;
            while (Mathf.Max(width, height) > 32)
            {
                width = Mathf.Max(16, (width + 1) / 2);
                height = Mathf.Max(16, (height + 1) / 2);
                var next = RenderTexture.GetTemporary(
                    width, height, 0, RenderTextureFormat.ARGBHalf);
                Graphics.Blit(source, next);
                if (intermediate != null)
                {
                    RenderTexture.ReleaseTemporary(intermediate);
                }
                intermediate = next;
                source = next;
            }

            if (intermediate == null)
            {
                intermediate = RenderTexture.GetTemporary(
                    source.width, source.height, 0, RenderTextureFormat.ARGBHalf);
                Graphics.Blit(source, intermediate);
            }

            return intermediate;
        }

        /// <summary>
        /// Returns true when the largest per-channel absolute difference exceeds ChangeEpsilon.
        /// Both arrays are the 768-value signatures.
        /// </summary>
        private bool HasSignatureDiff(float[] a, float[] b)
        {
            float maxChannelDiff = 0f;
            for (int i = 0; i < a.Length; i++)
            {
                float diff = Mathf.Abs(a[i] - b[i]);
                if (diff > maxChannelDiff) maxChannelDiff = diff;
            }
            return maxChannelDiff > ChangeEpsilon;
        }

        private void OnBaselineProbeData(NativeArray<Color32> data, int size)
        {
            // Drops baselines issued before a clear, and drops readbacks whose size does not match
            // the 16x16 grid.
            if (issuedBaselineGeneration != baselineGeneration || data.Length * 3 != baselineSignature.Length)
            {
                return;
            }
            for (int i = 0; i < data.Length; i++)
            {
                Color32 c = data[i];
                baselineSignature[i * 3] = c.r / 255f;
                baselineSignature[i * 3 + 1] = c.g / 255f;
                baselineSignature[i * 3 + 2] = c.b / 255f;
            }
            hasBaselineSignature = true;
            // This callback only ever closes the gate, and only when the latest live signature
            // matches the baseline, meaning the picture has not moved since the pass started.
            if (hasLatestSignature &&
                !HasSignatureDiff(latestSignature, baselineSignature))
            {
                inputChangedSinceInference = false;
            }
        }

        private void OnChangeProbeData(NativeArray<Color32> data, int size)
        {
            if (data.Length * 3 != latestSignature.Length)
            {
                return;
            }
            for (int i = 0; i < data.Length; i++)
            {
                Color32 c = data[i];
                latestSignature[i * 3] = c.r / 255f;
                latestSignature[i * 3 + 1] = c.g / 255f;
                latestSignature[i * 3 + 2] = c.b / 255f;
            }
            hasLatestSignature = true;
            // This callback only ever opens the gate: with no baseline yet, or on any difference
            // from it.
            if (!hasBaselineSignature || HasSignatureDiff(latestSignature, baselineSignature))
            {
                inputChangedSinceInference = true;
            }
        }

        // RunTime 回帰テスト専用。
        internal bool CertGateOpen => inputChangedSinceInference;
        internal bool CertRefinalizePending => refinalizeRequested;

        /// <summary>
        /// Test hooks that drive the same private callbacks and flags the runtime uses.
        /// </summary>
        internal void CertResetRefinalize()
        {
            refinalizeRequested = false;
        }

        internal void CertMarkProbeResultPending()
        {
            probeResultPending = true;
        }

        internal void CertInjectChangeSignature(Color32[] pixels)
        {
            using var data = new NativeArray<Color32>(pixels, Allocator.Temp);
            OnChangeProbeData(data, ChangeProbeSize);
        }

        internal void CertInjectBaselineSignature(Color32[] pixels, bool asCurrentGeneration)
        {
            // asCurrentGeneration false simulates a stale baseline, which OnBaselineProbeData then
            // ignores.
            issuedBaselineGeneration = asCurrentGeneration
                ? baselineGeneration
                : baselineGeneration - 1;
            using var data = new NativeArray<Color32>(pixels, Allocator.Temp);
            OnBaselineProbeData(data, ChangeProbeSize);
        }

        private async UniTaskVoid HandleTextureChangeAsync()
        {
            // Waits five frames before resizing, then reallocates maskBuffer at the current global
            // size, republishes it and resets all outputs.
            await UniTask.DelayFrame(5);

            var width = GlobalSettings.Instance.Global_x_width;
            var height = GlobalSettings.Instance.Global_y_height;
            if (maskBuffer != null)
            {
                maskBuffer.Release();
                maskBuffer.width = width;
                maskBuffer.height = height;
                maskBuffer.Create();
            }

            maskOutput.OnNext(maskBuffer);
            ClearOutputs();
            Debug.Log($"[AnimeSeg] 出力テクスチャを再生成しました: {width}x{height}");
        }

        /// <summary>
        /// Starts a pass. It fits the source into the letterbox, converts it to a fresh tensor and
        /// stores the schedule enumerator for StepSchedule. It does nothing without the letterbox
        /// material.
        /// </summary>
        private void BeginInference(Texture source)
        {
            if (letterboxMaterial == null || letterboxInput == null)
            {
                return;
            }

            EnsureLetterbox(source.width, source.height);

            // cover crop + resize は使わず、ソースアスペクトを保って letterbox する。
            letterboxMaterial.SetVector(
                "_UVScale", new Vector4(1f / innerScale.x, 1f / innerScale.y, 0f, 0f));
            letterboxMaterial.SetVector(
                "_UVOffset",
                new Vector4(
                    -innerOffset.x / innerScale.x,
                    -innerOffset.y / innerScale.y,
                    0f, 0f));
            Graphics.Blit(source, letterboxInput, letterboxMaterial);

            // The previous pass's tensor is disposed only when a new one replaces it, or at
            // destroy.
            inputTensor?.Dispose();
            inputTensor = TextureConverter.ToTensor(
                letterboxInput, InferenceResolution, InferenceResolution, 3);
            scheduleEnumerator = worker.ScheduleIterable(inputTensor);
        }

        /// <summary>
        /// Recomputes the letterbox rectangle only when the source size changes or no crop exists.
        /// The longer side fills 512 and the other scales with integer division, so 1920x1080 gives
        /// 512x288 centered with top 112, and 1080x1920 gives 288x512 with left 112.
        /// </summary>
        private void EnsureLetterbox(int sourceWidth, int sourceHeight)
        {
            if (sourceWidth == fitSourceWidth &&
                sourceHeight == fitSourceHeight &&
                maskCrop != null)
            {
                return;
            }

            fitSourceWidth = sourceWidth;
            fitSourceHeight = sourceHeight;
            int safeWidth = Mathf.Max(1, sourceWidth);
            int safeHeight = Mathf.Max(1, sourceHeight);
            if (safeHeight > safeWidth)
            {
                innerHeight = InferenceResolution;
                innerWidth = Mathf.Clamp(
                    InferenceResolution * safeWidth / safeHeight,
                    1, InferenceResolution);
            }
            else
            {
                innerWidth = InferenceResolution;
                innerHeight = Mathf.Clamp(
                    InferenceResolution * safeHeight / safeWidth,
                    1, InferenceResolution);
            }
            int left = (InferenceResolution - innerWidth) / 2;
            int top = (InferenceResolution - innerHeight) / 2;
            innerScale = new Vector2(
                (float)innerWidth / InferenceResolution,
                (float)innerHeight / InferenceResolution);
            innerOffset = new Vector2(
                (float)left / InferenceResolution,
                (float)top / InferenceResolution);

            // The crop texture must match the content rectangle, so it is rebuilt with each new
            // geometry.
            ReleaseBuffer(ref maskCrop);
            maskCrop = new RenderTexture(
                innerWidth, innerHeight, 0, RenderTextureFormat.RFloat)
            {
                filterMode = FilterMode.Bilinear
            };
            maskCrop.Create();
        }

        private void StepSchedule()
        {
            // Steps at most LayersPerFrame times. When the enumerator ends, the pass completes in
            // this same frame.
            for (int i = 0; i < LayersPerFrame; i++)
            {
                if (!scheduleEnumerator.MoveNext())
                {
                    scheduleEnumerator = null;
                    OnInferenceComplete();
                    return;
                }
            }
        }

        private void OnInferenceComplete()
        {
            // Without a float output or the needed textures, it returns and leaves the mask
            // unchanged.
            if (worker.PeekOutput() is not Tensor<float> tensor ||
                maskSource == null || maskCrop == null)
            {
                return;
            }
            if (maskBuffer == null || !maskBuffer.IsCreated())
            {
                return;
            }

            TextureConverter.RenderToTexture(tensor, maskSource);

            // 512 の letterbox から contain 内の領域だけを切り出す。
            Graphics.Blit(maskSource, maskCrop, innerScale, innerOffset);
            // If the mask probe is busy, the mask is already written but unmeasured, so a
            // re-finalize is requested to measure it later.
            if (!FinalizeMask())
            {
                refinalizeRequested = true;
            }
        }

        /// <summary>
        /// Always writes maskBuffer from maskCrop, using threshold and softness when the material
        /// exists. The return value only reports whether the stats readback was accepted.
        /// </summary>
        private bool FinalizeMask()
        {
            if (maskFinalizeMaterial != null)
            {
                maskFinalizeMaterial.SetFloat("_Thresh", maskThreshold.Value);
                maskFinalizeMaterial.SetFloat("_Soft", softness.Value);
                Graphics.Blit(maskCrop, maskBuffer, maskFinalizeMaterial);
            }
            else
            {
                Graphics.Blit(maskCrop, maskBuffer);
            }

            outputsCleared = false;
            // The readback is tagged with the current generation so an abort before it arrives
            // invalidates it.
            if (probe.Tick(maskBuffer))
            {
                issuedReadbackGeneration = readbackGeneration;
                probeResultPending = true;
                return true;
            }
            return false;
        }

        // readback の結果が届かないまま probe が idle に戻った場合に再要求する。
        internal bool RetryLostProbeResult()
        {
            // Returns true only when it turned a lost readback into a re-finalize request.
            if (!probeResultPending || probe == null || !probe.IsIdle)
            {
                return false;
            }
            probeResultPending = false;
            refinalizeRequested = true;
            return true;
        }

        private void OnProbeData(NativeArray<Color32> data, int size)
        {
            // Cleared before the generation check so even a stale result ends the pending state.
            probeResultPending = false;
            if (issuedReadbackGeneration != readbackGeneration ||
                currentInputTexture == null)
            {
                return;
            }
            if (data.Length != size * size)
            {
                return;
            }

            float coverageSum = 0f;
            float centerSumX = 0f;
            float centerSumY = 0f;
            // Mask-weighted centroid on the probe grid. For example, index 17 on a 16-wide grid is
            // column 1 and row 1, weighted at x = y = 1.5 / 16 = 0.09375.
            for (int i = 0; i < data.Length; i++)
            {
                float mask = data[i].r / 255f;
                coverageSum += mask;
                centerSumX += mask * ((i % size) + 0.5f) / size;
                centerSumY += mask * ((i / size) + 0.5f) / size;
            }

            // Published size and the detection test use the probe's latest red value, not
            // coverageSum. An empty mask publishes center 0.5 and size 0.
            float normalizedCoverage = Mathf.Clamp01(probe.Latest.r);
            if (coverageSum <= Mathf.Epsilon)
            {
                PublishFloats(0.5f, 0.5f, 0f);
            }
            else
            {
                PublishFloats(
                    Mathf.Clamp01(centerSumX / coverageSum),
                    Mathf.Clamp01(centerSumY / coverageSum),
                    normalizedCoverage);
            }

            UpdateDetectionEvents(normalizedCoverage > detectArea.Value);
        }

        private void PublishFloats(float centerX, float centerY, float size)
        {
            // Each output emits only when its value differs approximately from the last one sent.
            if (!Mathf.Approximately(publishedCenterX, centerX))
            {
                publishedCenterX = centerX;
                centerXOutput.OnNext(centerX);
            }

            if (!Mathf.Approximately(publishedCenterY, centerY))
            {
                publishedCenterY = centerY;
                centerYOutput.OnNext(centerY);
            }

            if (!Mathf.Approximately(publishedSize, size))
            {
                publishedSize = size;
                sizeOutput.OnNext(size);
            }
        }

        private void UpdateDetectionEvents(bool detectedNow)
        {
            // The detected output follows the level immediately. Triggers go through the rate
            // limit.
            if (detectedNow != lastDetected)
            {
                lastDetected = detectedNow;
                detectedOutput.OnNext(detectedNow);
            }
            TryResolvePendingTrigger();
        }

        // 最小インターバル中に OFF→ON→OFF と戻った場合は、
        // edge は「最後に発行済みの状態」との差分で決めるため、
        // 往復は両方とも握り潰し、True のまま残った端では遅延後に 1 回だけ保留発火する。
        private void TryResolvePendingTrigger()
        {
            if (lastDetected == lastTriggeredDetected)
            {
                return;
            }
            // Example with a 0.2 s interval: Appeared fires at t = 1.0 and the level drops at 1.1.
            // If it returns by 1.15, nothing fires. If it stays off, Lost fires on the first call
            // at or after 1.2.
            if (Time.time - lastTransitionTime < currentMinInterval.Value)
            {
                return;
            }

            lastTriggeredDetected = lastDetected;
            lastTransitionTime = Time.time;
            if (lastDetected)
            {
                appearedTrigger.OnNext();
            }
            else
            {
                lostTrigger.OnNext();
            }
        }

        private void AbortInference()
        {
            // Drops the schedule so no result from this pass is used. Bumping the generation makes
            // any in-flight mask readback be ignored.
            scheduleEnumerator = null;
            readbackGeneration++;
            probeResultPending = false;
        }

        private void ClearOutputs()
        {
            // Clears the mask to transparent, then restores the previously active render target.
            if (maskBuffer != null && maskBuffer.IsCreated())
            {
                var previous = RenderTexture.active;
                RenderTexture.active = maskBuffer;
                GL.Clear(true, true, Color.clear);
                RenderTexture.active = previous;
            }

            outputsCleared = true;
            PublishFloats(0.5f, 0.5f, 0f);
            // Detected is forced false directly. Because lastTriggeredDetected is also reset, no
            // Lost trigger fires for this.
            if (lastDetected)
            {
                lastDetected = false;
                detectedOutput.OnNext(false);
            }

            // 旧ソース由来の保留発火は握り潰し、baseline 署名は generation を進めて旧測定を拒否する。
            lastTriggeredDetected = false;
            lastTransitionTime = float.NegativeInfinity;
            // Forgets the baseline and reopens the gate so the next eligible frame starts a fresh
            // pass.
            hasBaselineSignature = false;
            inputChangedSinceInference = true;
            baselineGeneration++;
        }

        /// <summary>
        /// Builds the in-node panel. Each control is registered for MIDI with its own mapping of
        /// the incoming value.
        /// </summary>
        public override void InitCustomUI()
        {
            var root = new VisualElement();
            root.style.flexDirection = FlexDirection.Column;
            root.AddToClassList("non-draggable-node-ui");

            var thresholdSlider = CreateThresholdSlider();
            root.Add(thresholdSlider);
            RegisterMidiControl(
                "maskThreshold",
                v => maskThreshold.Value = Mathf.Clamp01(v),
                thresholdSlider);

            var softnessSlider = CreateSoftnessSlider();
            root.Add(softnessSlider);
            RegisterMidiControl(
                "softness",
                v => softness.Value = Mathf.Clamp01(v),
                softnessSlider);

            var detectAreaSlider = CreateDetectAreaSlider();
            root.Add(detectAreaSlider);
            // MIDI values are lerped into range. For example, 0.5 gives detectArea 0.25 and
            // minInterval 1.025.
            RegisterMidiControl(
                "detectArea",
                v => detectArea.Value = Mathf.Lerp(0f, DetectAreaMax, v),
                detectAreaSlider);

            var minIntervalSlider = CreateMinIntervalSlider();
            root.Add(minIntervalSlider);
            RegisterMidiControl(
                "minInterval",
                v => currentMinInterval.Value = Mathf.Lerp(
                    MinIntervalMin, MinIntervalMax, v),
                minIntervalSlider);

            // The skip slider has no MIDI mapping and is added last.
            root.Add(CreateSkipSlider());

            GeneratedNode.AddContent(root);
        }

        /// <summary>
        /// Builds the compact control panel. It has an enable toggle and no min-interval slider.
        /// </summary>
        public override VisualElement CreateControlUI()
        {
            var root = new VisualElement();

            root.Add(ModuleUIHelper.CreateToggle(
                isEnabled, this, "Enable Cutout"));
            root.Add(CreateThresholdSlider());
            root.Add(CreateSoftnessSlider());
            root.Add(CreateDetectAreaSlider());
            root.Add(CreateSkipSlider());

            return root;
        }

        private Slider CreateThresholdSlider()
        {
            var slider = ModuleUIHelper.CreateSlider(
                maskThreshold, this, 0f, 1f);
            slider.label = "Mask Threshold";
            slider.showInputField = true;
            return slider;
        }

        private Slider CreateSoftnessSlider()
        {
            var slider = ModuleUIHelper.CreateSlider(softness, this, 0f, 1f);
            slider.label = "Softness";
            slider.showInputField = true;
            return slider;
        }

        private Slider CreateDetectAreaSlider()
        {
            var slider = ModuleUIHelper.CreateSlider(
                detectArea, this, 0f, DetectAreaMax);
            slider.label = "Detect Area";
            slider.showInputField = true;
            return slider;
        }

        private Slider CreateMinIntervalSlider()
        {
            var slider = ModuleUIHelper.CreateSlider(
                currentMinInterval, this, MinIntervalMin, MinIntervalMax);
            slider.label = "Min Interval";
            slider.showInputField = true;
            return slider;
        }

        /// <summary>
        /// Two-way bound to inferenceEveryNFrames. SetValueWithoutNotify updates the slider without
        /// raising its change callback again.
        /// </summary>
        private SliderInt CreateSkipSlider()
        {
            var slider = new SliderInt(1, 10);
            slider.label = "Skip Frames";
            slider.value = inferenceEveryNFrames.Value;
            slider.RegisterValueChangedCallback(evt =>
            {
                inferenceEveryNFrames.Value = evt.newValue;
            });

            inferenceEveryNFrames.Subscribe(v => slider.SetValueWithoutNotify(v))
                .AddTo(this);
            return slider;
        }

        /// <summary>
        /// Re-applies the stored settings, clamping them into the live properties.
        /// </summary>
        public override void RefreshFromData()
        {
            Apply(animeSegModuleData);
        }

        protected override PolymorphicModuleData GetDerivedModuleData(
            PolymorphicModuleData md)
        {
            // The cast throws InvalidCastException if md is another data type. The live,
            // already-clamped values are then written into the data for saving.
            animeSegModuleData = (AnimeSegModuleData)md;
            animeSegModuleData.isUsing = isEnabled.Value;
            animeSegModuleData.inferenceEveryNFrames = inferenceEveryNFrames.Value;
            animeSegModuleData.maskThreshold = maskThreshold.Value;
            animeSegModuleData.softness = softness.Value;
            animeSegModuleData.detectArea = detectArea.Value;
            animeSegModuleData.minInterval = currentMinInterval.Value;
            return animeSegModuleData;
        }

        protected override void OnModuleDestroy()
        {
            // Aborts first so any readback arriving during teardown is ignored. Handlers are
            // detached before each probe is disposed.
            AbortInference();

            if (probe != null)
            {
                probe.OnRawData -= OnProbeData;
                probe.Dispose();
            }
            if (changeProbe != null)
            {
                changeProbe.OnRawData -= OnChangeProbeData;
                changeProbe.Dispose();
            }
            if (baselineProbe != null)
            {
                baselineProbe.OnRawData -= OnBaselineProbeData;
                baselineProbe.Dispose();
            }

            // The worker and tensor are disposed before the render targets and runtime materials
            // are released.
            inputTensor?.Dispose();
            worker?.Dispose();

            ReleaseBuffer(ref maskBuffer);
            ReleaseBuffer(ref letterboxInput);
            ReleaseBuffer(ref maskSource);
            ReleaseBuffer(ref maskCrop);
            if (letterboxMaterial != null)
            {
                UnityEngine.Object.Destroy(letterboxMaterial);
            }
            if (maskFinalizeMaterial != null)
            {
                UnityEngine.Object.Destroy(maskFinalizeMaterial);
            }

            textureInput.Dispose();
            enableInput.Dispose();
            skipFramesInput.Dispose();
        }

        /// <summary>
        /// Releases and destroys the texture, then nulls the caller's field, so a second call on
        /// the same field does nothing.
        /// </summary>
        private void ReleaseBuffer(ref RenderTexture buffer)
        {
            if (buffer == null)
            {
                return;
            }

            buffer.Release();
            UnityEngine.Object.Destroy(buffer);
            buffer = null;
        }
    }
}
