/*
 * Turns one input texture into a set of tracked blobs. Each readback of the source arrives as a
 * square detection grid and goes through these steps: each pixel is scored by the chosen source
 * mode, the scores are thresholded into foreground, the foreground is split into 4-connected
 * components, and the components are filtered by area and count. The survivors go to a
 * BlobTracker, whose result feeds the Blobs, Center, Size, Count and Detected ports and a mask
 * texture. Update issues readbacks, and OnProbeData runs the whole chain in a fixed order because
 * each step reads the buffers the previous one wrote. Source swaps, disconnects and mode changes
 * bump generation counters so late readbacks are dropped, and ClearDetections resets every output.
 * Settings live in reactive properties that stay in sync with the input ports and the serialized
 * data.
 */
using System.Collections.Generic;
using SymeVex.UIToolkit;
using UniRx;
using Unity.Collections;
using UnityEngine;
using UnityEngine.UIElements;

namespace SymeVex.ModularSystemV2
{
    /// <summary>
    /// The class keeps every per-pixel buffer as a field and reuses it across readbacks, so the
    /// pixel passes work on the same arrays until the detection resolution changes.
    /// </summary>
    [NodeCategory("Blob", "Blob Detect", "Detect blobs in a video → BlobData", 0, "BlobDetect")]
    public class BlobDetectModule : Module
    {
        /// <summary>
        /// Serialized settings are stored raw and only clamped when Apply copies them into the
        /// reactive properties, so a saved threshold of 3 loads as 1 and maxBlobs 200 loads as 64.
        /// </summary>
        [System.Serializable]
        public class BlobDetectModuleData : PolymorphicModuleData
        {
            public int source;                // BlobSource（int に固定して新規値の追加を容易にする）
            public int resolution = 128;      // DetectResolution
            public float threshold = 0.5f;
            public float minArea = 0.002f;
            public float maxArea = 1f;
            public int maxBlobs = 16;
            public float smoothing = 0.5f;
            public float moveDistance = 0.2f;
            public int holdTicks = 2;
            public Color keyColor = Color.green;
        }

        // 検出元の入力チャネル。int 連番でシリアライズしているため、新しい値は末尾に追加すること
        // 0-7 は保存済み値の意味を変えないよう、Edge / Background は 8 / 9 に置く
        public enum BlobSource
        {
            Bright,        // 輝度が高い
            Dark,          // 輝度が低い
            ColorKey,      // Key Color との RGB 距離
            Hue,           // Key Color の HSV 色相との距離
            Saturation,    // 彩度
            LowSaturation, // 低彩度（白・黒・灰）
            Motion,        // 前フレームとの差分
            Alpha,         // アルファ（合成済みテクスチャ上のカードの被覆）
            Edge,          // 輪郭線（エッジ検出）
            Background,    // 背景画像 (Input 2) との差分
        }

        // 解析解像度（連結成分は正方形で持つため値は 1 辺のピクセル数）
        public enum DetectResolution
        {
            /// <summary>
            /// Each value is the side length of the readback and of every grid buffer: Mid128 gives
            /// a 128 by 128 grid, so luma, labelOf, floodStack and maskPixels each hold 16384
            /// entries.
            /// </summary>
            Low64 = 64,
            Mid128 = 128,
            High256 = 256,
        }

        // 連結成分 1 つ分の集計値
        private struct Candidate
        {
            /// <summary>
            /// pixels is the component's area in grid pixels, sumX and sumY add up pixel
            /// coordinates so dividing by pixels gives the centroid, and the min/max fields form an
            /// inclusive bounding box.
            /// </summary>
            public int pixels;
            public float sumX;
            public float sumY;
            public int minX;
            public int maxX;
            public int minY;
            public int maxY;
        }

        private const int DecimationFrames = 2;           // 2 フレームに 1 回読み戻し
        private const int BackgroundRefreshFrames = 30;   // Background 参照画像の読み戻し間隔
        private const float MinTriggerInterval = 0.1f;    // 検出トリガーの最小間隔（秒）
        private const int MaxCandidates = 1024;           // 1 Tick あたりの連結成分上限（処理時間の安全弁）

        [SerializeField]
        BlobDetectModuleData detectData;

        [InputPort("In", "In", 0)]
        public RenderTextureInput input = new RenderTextureInput();

        [InputPort("Thresh", "Threshold", 1)]
        public FloatInput thresholdInput = new FloatInput(true);

        [InputPort("Key", "KeyColor", 2)]
        public ColorInput keyColorInput = new ColorInput(true);

        [InputPort("MinArea", "MinArea", 3)]
        public FloatInput minAreaInput = new FloatInput(true);

        [InputPort("Max", "MaxBlobs", 4)]
        public IntInput maxBlobsInput = new IntInput(true);

        [InputPort("Bg", "Background", 5)]
        public RenderTextureInput backgroundInput = new RenderTextureInput();

        [OutputPort("Blobs", "Blobs", 0)]
        public BlobOutput blobsOutput = new BlobOutput();

        [OutputPort("Mask", "Mask", 1)]
        public RenderTextureOutput maskOutput = new RenderTextureOutput();

        [OutputPort("CenterX", "CenterX", 2)]
        public FloatOutput centerXOutput = new FloatOutput();

        [OutputPort("CenterY", "CenterY", 3)]
        public FloatOutput centerYOutput = new FloatOutput();

        [OutputPort("Size", "Size", 4)]
        public FloatOutput sizeOutput = new FloatOutput();

        [OutputPort("Count", "Count", 5)]
        public IntOutput countOutput = new IntOutput();

        [OutputPort("Detected", "Detected", 6)]
        public BoolOutput detectedOutput = new BoolOutput();

        [OutputPort("Appeared", "Appeared", 7)]
        public TriggerOutput appearedTrigger = new TriggerOutput();

        [OutputPort("Lost", "Lost", 8)]
        public TriggerOutput lostTrigger = new TriggerOutput();

        /// <summary>
        /// This is the single instance emitted on the Blobs port in SetupEvent; later ticks pass
        /// this same object to the tracker's Commit and Clear rather than emitting a new one.
        /// </summary>
        private readonly BlobData blobs = new BlobData();
        /// <summary>
        /// Holds the candidate IDs that pass the area filter, sorted largest first and cut to Max
        /// Blobs; SelectCandidates rebuilds it each tick.
        /// </summary>
        private readonly List<int> keptOrder = new List<int>();
        private readonly BlobTracker tracker = new BlobTracker();
        /// <summary>
        /// These hold the last values sent on Count, CenterX, CenterY and Size, so those outputs
        /// fire only on change. Starting at -1 and NaN makes the first publish always emit, since
        /// NaN compares unequal to every value.
        /// </summary>
        private int publishedCount = -1;
        private float publishedCenterX = float.NaN;
        private float publishedCenterY = float.NaN;
        private float publishedSize = float.NaN;

        public readonly ReactiveProperty<BlobSource> currentSource = new ReactiveProperty<BlobSource>(BlobSource.Bright);
        public readonly ReactiveProperty<DetectResolution> currentResolution = new ReactiveProperty<DetectResolution>(DetectResolution.Mid128);
        public readonly ReactiveProperty<float> currentThreshold = new ReactiveProperty<float>(0.5f);
        public readonly ReactiveProperty<float> currentMinArea = new ReactiveProperty<float>(0.002f);
        public readonly ReactiveProperty<float> currentMaxArea = new ReactiveProperty<float>(1f);
        public readonly ReactiveProperty<int> currentMaxBlobs = new ReactiveProperty<int>(16);
        public readonly ReactiveProperty<float> currentSmoothing = new ReactiveProperty<float>(0.5f);
        public readonly ReactiveProperty<float> currentMoveDistance = new ReactiveProperty<float>(0.2f);
        public readonly ReactiveProperty<int> currentHoldTicks = new ReactiveProperty<int>(2);
        public readonly ReactiveProperty<Color> currentKeyColor = new ReactiveProperty<Color>(Color.green);

        // 読み戻し状態
        private RenderTexture sourceTexture;
        private RTProbe probe;
        private int probeSize;
        private int readbackGeneration;       // ソース差し替え・無効化ごとに増える世代。コールバック取り出し時に照合して古い読み戻しを破棄する
        private int issuedReadbackGeneration; // 要求発行時点の世代を保持する

        // 背景参照（Background ソース用）
        private RenderTexture backgroundTexture;
        private RTProbe bgProbe;
        /// <summary>
        /// Holds the background reference at detection resolution, copied from the background
        /// readback; it is only read while hasBackground is true.
        /// </summary>
        private Color32[] bgPixels;
        private bool hasBackground;
        private int bgGeneration;             // 背景ソースの差し替え・無効化ごとに増える世代
        private int issuedBgGeneration;       // 要求発行時点の世代を保持する

        // フレーム再利用バッファ（検出解像度に合わせて作り直す）
        private float[] luma;        // 検出解像度の輝度（Motion は直近の読み戻しとして prevLuma にも保持する）
        private float[] prevLuma;
        private bool hasPrevLuma;
        private int[] labelOf;       // 成分ラベル（-1=前景外, >=0=候補 ID, -2=前景かつ未走査）
        private int[] floodStack;    // フラッドフィル用スタック（最大サイズ 256x256）
        private Candidate[] candidates;
        private int candidateCount;
        /// <summary>
        /// Counts ticks that hit the candidate limit, so the warning is logged on the first such
        /// tick and then on every 150th.
        /// </summary>
        private int overflowWarnTicks;
        /// <summary>
        /// A cached delegate sorts keptOrder by pixel count, largest first; it is created once so
        /// the per-tick Sort does not build a new closure.
        /// </summary>
        private System.Comparison<int> keptComparison;
        private bool[] keepFlag; // 選定済みの成分 ID

        // 時間計測（トラッカーへ渡すフレーム間隔）
        private float lastTickTime;
        /// <summary>
        /// Stays false until the first analysed readback and again after ClearDetections, so the
        /// next tick reports a frame gap of zero instead of measuring across a pause.
        /// </summary>
        private bool hasTickTime;

        // マスク出力
        private Texture2D maskTexture;
        private Color32[] maskPixels;
        private RenderTexture maskBuffer;

        // 検出イベント状態
        private bool lastDetected;             // 出力 Detected に出した現在値
        private bool lastTriggeredDetected;    // Appeared/Lost トリガーに反映済みの値
        /// <summary>
        /// Records the time of the last Appeared or Lost trigger, used for the minimum-interval
        /// check.
        /// </summary>
        private float lastTransitionTime;

        /// <summary>
        /// Creates fresh data for a new module and runs Apply, so the reactive properties and port
        /// values start from the data class defaults.
        /// </summary>
        protected override PolymorphicModuleData OnInitializeDerivedModuleData(string id)
        {
            detectData = new BlobDetectModuleData
            {
                moduleType = ModuleType.Normal,
                moduleID = id
            };
            Apply(detectData);
            return detectData;
        }

        /// <summary>
        /// Returns false when the stored data is not this module's type. On success the loaded
        /// object replaces both detectData and the base moduleData, so later saves write to it.
        /// </summary>
        protected override bool TryLoadModuleData(PolymorphicModuleData baseData, string rawJson)
        {
            if (!PolymorphicModuleData.TryCast<BlobDetectModuleData>(baseData, rawJson, out var d))
            {
                return false;
            }
            detectData = d;
            Apply(detectData);
            moduleData = detectData;
            return true;
        }

        /// <summary>
        /// Copies serialized values into the reactive properties using the same ranges the UI and
        /// port handlers enforce, then pushes the clamped values onto the four input ports.
        /// </summary>
        private void Apply(BlobDetectModuleData value)
        {
            // Unknown enum numbers fall back to a default instead of being cast through: a saved
            // source of 12 becomes Bright and a resolution of 100 becomes Mid128.
            currentSource.Value = System.Enum.IsDefined(typeof(BlobSource), value.source) ? (BlobSource)value.source : BlobSource.Bright;
            currentResolution.Value = System.Enum.IsDefined(typeof(DetectResolution), value.resolution) ? (DetectResolution)value.resolution : DetectResolution.Mid128;
            currentThreshold.Value = Mathf.Clamp01(value.threshold);
            currentMinArea.Value = Mathf.Clamp(value.minArea, 0f, 0.5f);
            currentMaxArea.Value = Mathf.Clamp01(value.maxArea);
            currentMaxBlobs.Value = Mathf.Clamp(value.maxBlobs, 1, 64);
            currentSmoothing.Value = Mathf.Clamp(value.smoothing, 0f, 0.95f);
            currentMoveDistance.Value = Mathf.Clamp(value.moveDistance, 0.02f, 0.5f);
            currentHoldTicks.Value = Mathf.Clamp(value.holdTicks, 0, 10);
            currentKeyColor.Value = value.keyColor;
            thresholdInput.Value = currentThreshold.Value;
            minAreaInput.Value = currentMinArea.Value;
            maxBlobsInput.Value = currentMaxBlobs.Value;
            keyColorInput.Value = currentKeyColor.Value;
        }

        /// <summary>
        /// Wires three layers: input ports feed the reactive properties, the properties write back
        /// to the ports, and a second set of property subscriptions clamps out-of-range values.
        /// Only Threshold, KeyColor, MinArea and MaxBlobs have ports; the other settings change
        /// only through their properties.
        /// </summary>
        protected override void SetupEvent()
        {
            input.OnRenderTextureChanged
                .Subscribe(rt =>
                {
                    // The first connection only stores the texture. Replacing an existing source
                    // also bumps the readback generation and clears outputs, so a readback pending
                    // for the old texture is dropped and no stale blobs remain.
                    if (rt == sourceTexture) return;
                    bool hadSource = sourceTexture != null;
                    sourceTexture = rt;
                    if (hadSource)
                    {
                        // 差し替え中に発行済みの旧ソースの読み戻しを捨て、直近の値を残さない
                        readbackGeneration++;
                        ClearDetections();
                    }
                })
                .AddTo(this);

            // Disconnecting always invalidates pending readbacks and resets outputs; Update then
            // stops issuing readbacks because sourceTexture is null.
            input.OnDisconnect
                .Subscribe(_ =>
                {
                    sourceTexture = null;
                    readbackGeneration++;
                    ClearDetections();
                })
                .AddTo(this);

            // A new background always discards the stored reference and any pending background
            // readback through bgGeneration. The main readback and outputs are reset only in
            // Background mode, since other modes never read bgPixels.
            backgroundInput.OnRenderTextureChanged
                .Subscribe(rt =>
                {
                    if (rt == backgroundTexture) return;
                    backgroundTexture = rt;
                    hasBackground = false;
                    bgGeneration++;
                    if (currentSource.Value == BlobSource.Background)
                    {
                        readbackGeneration++;
                        ClearDetections();
                    }
                })
                .AddTo(this);

            backgroundInput.OnDisconnect
                .Subscribe(_ =>
                {
                    backgroundTexture = null;
                    hasBackground = false;
                    bgGeneration++;
                    if (currentSource.Value == BlobSource.Background)
                    {
                        readbackGeneration++;
                        ClearDetections();
                    }
                })
                .AddTo(this);

            // 端子入力 → リアクティブプロパティ
            thresholdInput.OnFloatChanged
                .Subscribe(v =>
                {
                    // Port values are clamped before reaching the property. When clamping changed
                    // the value, it is written back so the port shows the effective value; for
                    // example, 1.4 on Threshold becomes 1.
                    float cv = Mathf.Clamp01(v);
                    currentThreshold.Value = cv;
                    if (!Mathf.Approximately(cv, v)) thresholdInput.Value = cv;
                })
                .AddTo(this);

            minAreaInput.OnFloatChanged
                .Subscribe(v =>
                {
                    float cv = Mathf.Clamp(v, 0f, 0.5f);
                    currentMinArea.Value = cv;
                    if (!Mathf.Approximately(cv, v)) minAreaInput.Value = cv;
                })
                .AddTo(this);

            maxBlobsInput.OnIntChanged
                .Subscribe(v =>
                {
                    int cv = Mathf.Clamp(v, 1, 64);
                    currentMaxBlobs.Value = cv;
                    if (cv != v) maxBlobsInput.Value = cv;
                })
                .AddTo(this);

            keyColorInput.OnColorChanged
                .Subscribe(v => currentKeyColor.Value = v)
                .AddTo(this);

            // リアクティブプロパティ → 端子値（UI/MIDI からの変更に追従）
            currentThreshold.Subscribe(v => thresholdInput.Value = v).AddTo(this);
            currentMinArea.Subscribe(v => minAreaInput.Value = v).AddTo(this);
            currentMaxBlobs.Subscribe(v => maxBlobsInput.Value = v).AddTo(this);
            currentKeyColor.Subscribe(v => keyColorInput.Value = v).AddTo(this);

            // 値の範囲補正（手動で値が変えられた場合も範囲に収める）
            currentThreshold.Subscribe(v =>
            {
                var cv = Mathf.Clamp01(v);
                if (!Mathf.Approximately(cv, v)) currentThreshold.Value = cv;
            }).AddTo(this);
            currentMinArea.Subscribe(v =>
            {
                var cv = Mathf.Clamp(v, 0f, 0.5f);
                if (!Mathf.Approximately(cv, v)) currentMinArea.Value = cv;
            }).AddTo(this);
            currentMaxArea.Subscribe(v =>
            {
                var cv = Mathf.Clamp01(v);
                if (!Mathf.Approximately(cv, v)) currentMaxArea.Value = cv;
            }).AddTo(this);
            currentMaxBlobs.Subscribe(v =>
            {
                var cv = Mathf.Clamp(v, 1, 64);
                if (cv != v) currentMaxBlobs.Value = cv;
            }).AddTo(this);
            currentSmoothing.Subscribe(v =>
            {
                var cv = Mathf.Clamp(v, 0f, 0.95f);
                if (!Mathf.Approximately(cv, v)) currentSmoothing.Value = cv;
            }).AddTo(this);
            currentMoveDistance.Subscribe(v =>
            {
                var cv = Mathf.Clamp(v, 0.02f, 0.5f);
                if (!Mathf.Approximately(cv, v)) currentMoveDistance.Value = cv;
            }).AddTo(this);
            currentHoldTicks.Subscribe(v =>
            {
                var cv = Mathf.Clamp(v, 0, 10);
                if (cv != v) currentHoldTicks.Value = cv;
            }).AddTo(this);
            currentSource.Subscribe(v =>
            {
                // A cast from an arbitrary int can put an undefined value in the property; this
                // resets it to the same default Apply uses.
                if (!System.Enum.IsDefined(typeof(BlobSource), v)) currentSource.Value = BlobSource.Bright;
            }).AddTo(this);
            currentResolution.Subscribe(v =>
            {
                if (!System.Enum.IsDefined(typeof(DetectResolution), v)) currentResolution.Value = DetectResolution.Mid128;
            }).AddTo(this);

            // 検出元の切り替えでは古い検出状態（前フレームや背景参照）が誤った差分に混入しないよう初期化する
            currentSource.Skip(1).Subscribe(_ =>
            {
                // Skip(1) ignores the value replayed on subscription, so only a real mode change
                // resets state. Pending readbacks, the background reference and the Motion history
                // belong to the old mode's scoring, so they are dropped before the next tick.
                readbackGeneration++;
                hasBackground = false;
                bgGeneration++;
                ClearDetections();
            }).AddTo(this);

            // Sorts candidate IDs by descending pixel count. It reads the candidates field at call
            // time, so it stays valid after EnsureBuffers replaces the array.
            keptComparison = (a, b) => candidates[b].pixels.CompareTo(candidates[a].pixels);

            // Apply runs again now that the subscriptions exist, so the loaded values also flow
            // through the sync and clamp handlers before the Blobs container is emitted.
            Apply(detectData);
            blobsOutput.OnNext(blobs);

            // 検出解像度の変更時に読み戻し側のバッファを作り直す
            currentResolution.Subscribe(_ => EnsureProbe()).AddTo(this);
            // The resolution subscription above fires at once with the current value, creating the
            // probes and buffers. Outputs then get their idle values: count 0, centre 0.5/0.5,
            // size 0, not detected.
            publishedCount = 0;
            countOutput.OnNext(0);
            PublishFloats(0.5f, 0.5f, 0f);
            detectedOutput.OnNext(false);
        }

        // ---- 読み戻し --------------------------------------------------

        // フレームごとに呼ばれ、2 フレームに 1 回だけ現在ソースの読み戻しを発行する
        private void Update()
        {
            // No readbacks are issued without a source; probes and buffers are left as they are.
            if (sourceTexture == null)
            {
                return;
            }
            EnsureProbe();

            // 背景参照は低頻度で更新する
            if (currentSource.Value == BlobSource.Background && backgroundTexture != null
                && (!hasBackground || Time.frameCount % BackgroundRefreshFrames == 0))
            {
                // The background probe is ticked every frame until reference data has arrived,
                // then refreshed on frames divisible by 30. The generation is recorded only when
                // Tick returns true, so OnBgProbeData can reject results issued before a swap.
                if (bgProbe.Tick(backgroundTexture)) issuedBgGeneration = bgGeneration;
            }

            // With DecimationFrames at 2, the main readback is attempted only on frames 2, 4, 6
            // and so on, halving readback and analysis work.
            if (Time.frameCount % DecimationFrames != 0)
            {
                return;
            }
            // Stores the generation current at issue time; any bump before the callback arrives
            // makes OnProbeData drop the result.
            if (probe.Tick(sourceTexture)) issuedReadbackGeneration = readbackGeneration;
        }

        // 現在の検出解像度に合わせて読み戻しバッファを作る（起動直後は保持している検出解像度、以降は解像度変更時）
        private void EnsureProbe()
        {
            // The enum value is the grid side, so switching from Mid128 to High256 rebuilds both
            // probes and every buffer at 256. Otherwise this returns at once, which is why Update
            // can call it every frame.
            int wanted = (int)currentResolution.Value;
            if (probe != null && probeSize == wanted)
            {
                return;
            }
            // Both handlers are unsubscribed before the old probes are disposed, so a disposed
            // probe can no longer reach them.
            if (probe != null)
            {
                probe.OnRawData -= OnProbeData;
                probe.Dispose();
            }
            if (bgProbe != null)
            {
                bgProbe.OnRawData -= OnBgProbeData;
                bgProbe.Dispose();
            }
            probeSize = wanted;
            probe = new RTProbe(wanted);
            probe.OnRawData += OnProbeData;
            bgProbe = new RTProbe(wanted);
            bgProbe.OnRawData += OnBgProbeData;
            EnsureBuffers(wanted);
        }

        // 検出解像度に依存するバッファを指定サイズで作り直す（起動時と解像度変更時）
        private void EnsureBuffers(int size)
        {
            // Besides reallocating, EnsureBuffers drops the Motion history and the background
            // reference, since both were stored at the old size and no longer line up with the new
            // grid.
            int count = size * size;
            luma = new float[count];
            prevLuma = new float[count];
            hasPrevLuma = false;
            bgPixels = new Color32[count];
            hasBackground = false;
            labelOf = new int[count];
            // Every foreground pixel is pushed at most once, because CollectComponents relabels it
            // before pushing, so one stack slot per pixel is always enough.
            floodStack = new int[count];
            // The candidate tables are sized by MaxCandidates, not by the grid, and
            // CollectComponents stops creating IDs at that limit, so keepFlag and candidates are
            // never indexed past it.
            candidates = new Candidate[MaxCandidates];
            keepFlag = new bool[MaxCandidates];
            maskPixels = new Color32[count];

            // The previous CPU mask texture and GPU mask buffer are destroyed before their
            // replacements are made at the new size.
            if (maskTexture != null) Destroy(maskTexture);
            maskTexture = new Texture2D(size, size, TextureFormat.RGBA32, false) { name = "SR_BlobDetectMask" };
            maskTexture.filterMode = FilterMode.Point;
            maskTexture.wrapMode = TextureWrapMode.Clamp;

            if (maskBuffer != null)
            {
                maskBuffer.Release();
                Destroy(maskBuffer);
            }
            maskBuffer = new RenderTexture(size, size, 0, RenderTextureFormat.ARGB32) { name = "Blob Detect Mask" };
            maskBuffer.filterMode = FilterMode.Point;
            maskBuffer.wrapMode = TextureWrapMode.Clamp;
            maskBuffer.Create();
            ClearMask();
            // The new buffer is emitted on the Mask port, so downstream receives it in place of
            // the released one.
            maskOutput.OnNext(maskBuffer);
        }

        // 読み戻し完了：全解析を行う（戻りは検出解像度のバッファのため、サイズ不一致のデータは作り直し中の過渡のため無視する）
        private void OnProbeData(NativeArray<Color32> data, int size)
        {
            // ソースの差し替え・切断で世代が進んでいる場合は以後のコールバックをすべて捨てる
            if (issuedReadbackGeneration != readbackGeneration) return;
            if (sourceTexture == null) return; // 読み戻し中に切断された最終防波堤
            // Data is only analysed at the current detection size; a readback issued before a
            // resolution change comes back with a different size or length and is ignored.
            if (luma == null || size != probeSize || data.Length != size * size)
            {
                return;
            }

            float now = Time.time;
            // The frame gap passed to the tracker is clamped to 0..0.5 seconds: readbacks 0.033 s
            // apart give 0.033, a 2 s stall gives 0.5, and the first tick after a reset gives 0.
            float dt = hasTickTime ? Mathf.Clamp(now - lastTickTime, 0f, 0.5f) : 0f;
            lastTickTime = now;
            hasTickTime = true;

            // BuildLuma runs only for the modes that score from luminance; the other modes score
            // straight from the pixel data and never read luma.
            BlobSource source = currentSource.Value;
            if (source == BlobSource.Bright || source == BlobSource.Dark
                || source == BlobSource.Motion || source == BlobSource.Edge)
            {
                BuildLuma(data);
            }
            // These steps must run in this order: labels feed components, components feed
            // selection, selection fills keptOrder and keepFlag for tracking and the mask, and
            // publishing reads the tracker's result in blobs.
            BuildForegroundLabels(data, size);
            CollectComponents(size);
            SelectCandidates(size);
            UpdateTracking(size, dt);
            PaintMask(size);
            PublishValues(now);

            // Motion は「直近の読み戻し」との差分のため、読み戻し完了ごとに prevLuma を更新する（参照が淀んで Motion が効かない事態を防ぐ）
            if (source == BlobSource.Motion)
            {
                // Swapping the arrays makes prevLuma this tick's luminance without copying; the
                // old prevLuma becomes luma and is overwritten by BuildLuma next tick.
                var tmp = prevLuma;
                prevLuma = luma;
                luma = tmp;
                hasPrevLuma = true;
            }
            else
            {
                // Any other mode drops the history, so the first Motion tick after switching
                // scores every pixel 0 instead of differencing against an unrelated frame.
                hasPrevLuma = false;
            }
        }

        private void OnBgProbeData(NativeArray<Color32> data, int size)
        {
            // Mirrors the checks in OnProbeData for the background probe: results issued before a
            // background swap or mode change, or at a stale size, are discarded.
            if (issuedBgGeneration != bgGeneration) return;
            if (backgroundTexture == null) return; // 読み戻し中に切断された最終防波堤
            if (bgPixels == null || size != probeSize || data.Length != bgPixels.Length)
            {
                return;
            }
            // A copy is kept so Background mode can compare every main readback against it until
            // the next refresh.
            data.CopyTo(bgPixels);
            hasBackground = true;
        }

        // 輝度（0=黒 1=白）を求める
        private void BuildLuma(NativeArray<Color32> data)
        {
            for (int i = 0; i < data.Length; i++)
            {
                Color32 c = data[i];
                // Applies the standard Rec. 601 luma weights to 0..255 channels, scaled to 0..1:
                // pure green (0,255,0) gives 0.587.
                luma[i] = (0.299f * c.r + 0.587f * c.g + 0.114f * c.b) / 255f;
            }
        }

        // しきい値を超えた前景画素にラベル -2（ID は未定）を付ける
        private void BuildForegroundLabels(NativeArray<Color32> data, int size)
        {
            BlobSource source = currentSource.Value;
            // Each pixel gets a score in 0..1 for the active mode and becomes foreground only when
            // the score is strictly above the threshold, so a threshold of 1 yields no foreground.
            // The key hue is computed once per tick, not per pixel.
            float threshold = Mathf.Clamp01(currentThreshold.Value);
            Color key = currentKeyColor.Value;
            Color.RGBToHSV(key, out float keyHue, out _, out _);

            for (int i = 0; i < data.Length; i++)
            {
                float score;
                switch (source)
                {
                    case BlobSource.Bright:
                        score = luma[i];
                        break;
                    case BlobSource.Dark:
                        score = 1f - luma[i];
                        break;
                    case BlobSource.Alpha:
                        score = data[i].a / 255f;
                        break;
                    case BlobSource.Motion:
                        // Scores the absolute luminance change against the previous readback.
                        // Until a previous frame exists every pixel scores 0, so nothing is
                        // detected on the first Motion tick.
                        score = hasPrevLuma ? Mathf.Abs(luma[i] - prevLuma[i]) : 0f;
                        break;
                    case BlobSource.Edge:
                        // 中心差分の輝度変化（隣接画素が無い外周は差分 0。境界の額縁を防ぐ）
                        int x = i % size, y = i / size;
                        // Central differences over two pixels are summed as absolute values and
                        // doubled: a step from 0.3 to 0.55 across the horizontal neighbours gives
                        // gx 0.25 and a score of 0.5. The bounds checks also keep the neighbour
                        // index inside the grid.
                        float gx = x > 0 && x < size - 1 ? luma[i + 1] - luma[i - 1] : 0f;
                        float gy = y > 0 && y < size - 1 ? luma[i + size] - luma[i - size] : 0f;
                        score = Mathf.Clamp01((Mathf.Abs(gx) + Mathf.Abs(gy)) * 2f);
                        break;
                    case BlobSource.ColorKey:
                    {
                        Color32 p = data[i];
                        float dr = p.r / 255f - key.r, dg = p.g / 255f - key.g, db = p.b / 255f - key.b;
                        // Takes the RGB distance to the key, doubles it and inverts it, so an
                        // exact match scores 1 and any distance of 0.5 or more scores 0. With the
                        // default green key, a pixel (0, 204, 0) is 0.2 away and scores 0.6.
                        score = 1f - Mathf.Clamp01(Mathf.Sqrt(dr * dr + dg * dg + db * db) * 2f);
                        break;
                    }
                    case BlobSource.Background:
                    {
                        if (!hasBackground)
                        {
                            score = 0f; // 背景未取得時は全検出を抑止する
                            break;
                        }
                        // Unlike ColorKey, the distance is not doubled and a higher score means
                        // more different: a change of 0.6 in one channel scores 0.6, and distances
                        // above 1 are clamped.
                        Color32 cur = data[i], bg = bgPixels[i];
                        float dr = (cur.r - bg.r) / 255f, dg = (cur.g - bg.g) / 255f, db = (cur.b - bg.b) / 255f;
                        score = Mathf.Clamp01(Mathf.Sqrt(dr * dr + dg * dg + db * db));
                        break;
                    }
                    case BlobSource.Hue:
                    case BlobSource.Saturation:
                    case BlobSource.LowSaturation:
                    {
                        Color32 p = data[i];
                        float r = p.r / 255f, g = p.g / 255f, b = p.b / 255f;
                        float max = Mathf.Max(r, Mathf.Max(g, b));
                        float min = Mathf.Min(r, Mathf.Min(g, b));
                        float delta = max - min;
                        // Saturation is HSV range over maximum; black is given 0 to avoid dividing
                        // by zero, so LowSaturation scores it 1.
                        float saturation = max > 0.0001f ? delta / max : 0f;
                        if (source == BlobSource.Saturation)
                        {
                            score = saturation;
                        }
                        else if (source == BlobSource.LowSaturation)
                        {
                            score = 1f - saturation;
                        }
                        else if (delta < 0.0001f || saturation < 0.15f || max < 0.1f)
                        {
                            // Pixels with saturation under 0.15 or value under 0.1 count as
                            // colourless too, not only exact greys.
                            score = 0f; // 白・黒・灰色は色相を持たない
                        }
                        else
                        {
                            float hue;
                            // Hue in 0..1 comes from whichever channel is largest. In the red
                            // branch % keeps the sign, so r=1, g=0, b=0.5 gives -0.5/6, which the
                            // next line lifts to about 0.917.
                            if (Mathf.Approximately(max, r)) hue = ((g - b) / delta % 6f) / 6f;
                            else if (Mathf.Approximately(max, g)) hue = ((b - r) / delta + 2f) / 6f;
                            else hue = ((r - g) / delta + 4f) / 6f;
                            if (hue < 0f) hue += 1f;
                            float d = Mathf.Abs(hue - keyHue);
                            // Hue distance wraps around the circle: hue 0.95 against key 0.05 is
                            // 0.9 apart directly but 0.1 after wrapping, scoring 0.8; the opposite
                            // hue, 0.5 away, scores 0.
                            if (d > 0.5f) d = 1f - d;
                            score = 1f - d * 2f; // 色相の近さを 0..1
                        }
                        break;
                    }
                    default:
                        score = 0f;
                        break;
                }
                // A label of -2 marks unvisited foreground for CollectComponents; -1 is background
                // and never gets an ID.
                labelOf[i] = score > threshold ? -2 : -1;
            }
        }

        // 前景の連結成分（4 近傍）を求める
        private void CollectComponents(int size)
        {
            // Scans in row-major order and flood-fills from each unvisited foreground pixel with
            // an explicit stack, so IDs follow the order of each component's first pixel from the
            // top-left.
            candidateCount = 0;
            int total = size * size;
            for (int i = 0; i < total; i++)
            {
                if (labelOf[i] != -2)
                {
                    continue;
                }
                // Once the limit is reached the scan stops entirely; the remaining foreground
                // stays labelled -2, which PaintMask treats as not kept.
                if (candidateCount >= MaxCandidates)
                {
                    // 上限到達以降の前景は候補化しない（選定テーブルを超えるインデックスを書かないための安全弁。通常のカード検出では到達しない）
                    if ((overflowWarnTicks++ % 150) == 0)
                    {
                        Debug.LogWarning($"[BlobDetect:{moduleData.guidStr}] 連結成分が上限 {MaxCandidates} を超過。残りをスキップ（しきい値か Min Area の見直しを推奨）");
                    }
                    break;
                }

                int id = candidateCount++;
                // The min fields start at int.MaxValue and the max fields at int.MinValue, so the
                // first pixel popped sets the bounding box.
                var cand = new Candidate
                {
                    pixels = 0,
                    sumX = 0f, sumY = 0f,
                    minX = int.MaxValue, maxX = int.MinValue, minY = int.MaxValue, maxY = int.MinValue
                };

                int top = 0;
                floodStack[top++] = i;
                // The seed is labelled before the loop and every neighbour is labelled as it is
                // pushed, so no pixel enters the stack twice.
                labelOf[i] = id;
                while (top > 0)
                {
                    int idx = floodStack[--top];
                    int x = idx % size, y = idx / size;
                    cand.pixels++;
                    cand.sumX += x;
                    cand.sumY += y;
                    if (x < cand.minX) cand.minX = x;
                    if (x > cand.maxX) cand.maxX = x;
                    if (y < cand.minY) cand.minY = y;
                    if (y > cand.maxY) cand.maxY = y;

                    // Uses four-neighbour connectivity, so diagonal touches form separate
                    // components. The x and y checks stop the fill from wrapping across row ends
                    // or leaving the grid.
                    if (x > 0 && labelOf[idx - 1] == -2) { labelOf[idx - 1] = id; floodStack[top++] = idx - 1; }
                    if (x < size - 1 && labelOf[idx + 1] == -2) { labelOf[idx + 1] = id; floodStack[top++] = idx + 1; }
                    if (y > 0 && labelOf[idx - size] == -2) { labelOf[idx - size] = id; floodStack[top++] = idx - size; }
                    if (y < size - 1 && labelOf[idx + size] == -2) { labelOf[idx + size] = id; floodStack[top++] = idx + size; }
                }
                candidates[id] = cand;
            }
        }

        // Min/Max Area で絞り、面積の大きい順に Max Blobs 個を採用する
        private void SelectCandidates(int size)
        {
            keptOrder.Clear();
            // Area limits are fractions of the grid. At 128 with minArea 0.002, 0.002 × 16384 =
            // 32.8, which rounds up to 33 pixels. A Max Area of 0.999 or above removes the upper
            // bound.
            float total = size * size;
            // Min Area の下限 2 はノイズ成分の除外
            int minPixels = Mathf.Max(2, Mathf.CeilToInt(Mathf.Clamp(currentMinArea.Value, 0f, 0.5f) * total));
            float maxAreaRatio = Mathf.Clamp01(currentMaxArea.Value);
            int maxPixels = maxAreaRatio >= 0.999f ? int.MaxValue : Mathf.CeilToInt(maxAreaRatio * total);
            for (int i = 0; i < candidateCount; i++)
            {
                // Each flag is cleared as the filter runs, so flags from the previous tick cannot
                // leak; only indices below candidateCount are reset, and those are the only labels
                // PaintMask reads.
                keepFlag[i] = false;
                if (candidates[i].pixels >= minPixels && candidates[i].pixels <= maxPixels)
                {
                    keptOrder.Add(i);
                }
            }
            // Sorts largest first, then cuts to Max Blobs (1..64): with 20 survivors and Max Blobs
            // 16, the four smallest are dropped.
            keptOrder.Sort(keptComparison);
            int maxBlobs = Mathf.Clamp(currentMaxBlobs.Value, 1, 64);
            if (keptOrder.Count > maxBlobs)
            {
                keptOrder.RemoveRange(maxBlobs, keptOrder.Count - maxBlobs);
            }
            for (int i = 0; i < keptOrder.Count; i++)
            {
                // keepFlag lets PaintMask test a label in constant time instead of searching
                // keptOrder.
                keepFlag[keptOrder[i]] = true;
            }
        }

        // 成分を正規化座標のコンテナに変換してトラッカーへ渡す
        private void UpdateTracking(int size, float dt)
        {
            float invSize = 1f / size;
            tracker.BeginTick();
            for (int i = 0; i < keptOrder.Count; i++)
            {
                Candidate cand = candidates[keptOrder[i]];
                float invPixels = 1f / cand.pixels;
                // The centroid is expressed in 0..1 at pixel centres: a single pixel at column 0
                // of a 128 grid gives 0.5/128, and a blob spread evenly over all 128 columns gives
                // 0.5. Width and height use the inclusive bounding box, so one pixel is 1/128
                // wide.
                var center = new Vector2((cand.sumX * invPixels + 0.5f) * invSize, (cand.sumY * invPixels + 0.5f) * invSize);
                var width = (cand.maxX - cand.minX + 1) * invSize;
                var height = (cand.maxY - cand.minY + 1) * invSize;
                // Area is passed as a fraction of the grid: 33 pixels at 128 is about 0.002.
                tracker.Add(center, new Vector2(width, height), cand.pixels * invSize * invSize);
            }
            // The tracker gets the frame gap and the clamped settings along with blobs;
            // PublishValues reads blobs afterwards, not the raw candidates.
            tracker.Commit(dt, currentSmoothing.Value, currentMoveDistance.Value, currentHoldTicks.Value,
                Mathf.Clamp(currentMaxBlobs.Value, 1, 64), blobs);
        }

        // 残した成分を白・それ以外を透明にした 2 値マスクを描画する
        private void PaintMask(int size)
        {
            int total = size * size;
            var white = (Color32)Color.white;
            var clear = (Color32)Color.clear;
            for (int i = 0; i < total; i++)
            {
                int label = labelOf[i];
                // The label >= 0 test excludes both background (-1) and unscanned overflow pixels
                // (-2) before keepFlag is indexed.
                maskPixels[i] = label >= 0 && keepFlag[label] ? white : clear;
            }
            // Uploads the CPU texture and then blits it into the render texture exposed on the
            // Mask port, so downstream sees the same buffer object until the resolution changes.
            maskTexture.SetPixels32(maskPixels);
            maskTexture.Apply(false);
            Graphics.Blit(maskTexture, maskBuffer);
        }

        private void PublishValues(float now)
        {
            // Count and the representative values come from the tracker's output in blobs, not
            // from this tick's raw candidates.
            int count = blobs.Count;
            if (publishedCount != count)
            {
                publishedCount = count;
                countOutput.OnNext(count);
            }
            if (count > 0)
            {
                // 代表値は採用 Blob のうち最大面積のもの
                int primary = 0;
                for (int i = 1; i < count; i++)
                {
                    // The strict comparison keeps the earlier blob on ties.
                    if (blobs.Blobs[i].area > blobs.Blobs[primary].area) primary = i;
                }
                PublishFloats(
                    Mathf.Clamp01(blobs.Blobs[primary].center.x),
                    Mathf.Clamp01(blobs.Blobs[primary].center.y),
                    Mathf.Clamp01(blobs.Blobs[primary].area));
            }
            else
            {
                // With no blobs, the centre falls back to 0.5, 0.5 and the size to 0, the same
                // idle values used at setup and on reset.
                PublishFloats(0.5f, 0.5f, 0f);
            }
            UpdateDetectionEvents(count > 0, now);
        }

        private void PublishFloats(float centerX, float centerY, float size)
        {
            // Changes within Mathf.Approximately's tolerance are not re-emitted.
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

        // Appeared/Lost トリガーと Detected 値（トリガー側は細かい明滅を抑えるため最小間隔を置く）
        private void UpdateDetectionEvents(bool detectedNow, float now)
        {
            // Detected follows the raw state on every tick; the triggers below keep their own last
            // value, so they can lag behind it.
            if (detectedNow != lastDetected)
            {
                lastDetected = detectedNow;
                detectedOutput.OnNext(detectedNow);
            }
            if (detectedNow == lastTriggeredDetected)
            {
                return;
            }
            // A transition within 0.1 s of the previous trigger is deferred, not dropped:
            // lastTriggeredDetected stays unchanged, so the next tick retries. With Appeared at
            // 1.00 s, a loss at 1.05 s and still no blob at 1.12 s, Lost fires at 1.12 s; if the
            // blob returns before then, neither trigger fires.
            if (now - lastTransitionTime < MinTriggerInterval)
            {
                return;
            }
            lastTriggeredDetected = detectedNow;
            lastTransitionTime = now;
            if (detectedNow)
            {
                appearedTrigger.OnNext();
            }
            else
            {
                lostTrigger.OnNext();
            }
        }

        // 検出を無効化する（ソースの切断・差し替え。直近の値を下流に残さない）
        private void ClearDetections()
        {
            // Resets the tracker against the shared blobs container, then pushes idle values only
            // where they differ from what downstream last received.
            tracker.Clear(blobs);
            hasPrevLuma = false;
            hasTickTime = false; // 中断後の最初の 1 回はフレーム差を測らない
            if (publishedCount != 0)
            {
                publishedCount = 0;
                countOutput.OnNext(0);
            }
            PublishFloats(0.5f, 0.5f, 0f);
            if (lastDetected)
            {
                lastDetected = false;
                detectedOutput.OnNext(false);
            }
            lastTriggeredDetected = false;
            // Trigger state returns to not detected, and since Time.time is never negative, now
            // minus this value is at least the interval, so the first detection after a reset
            // fires Appeared at once.
            lastTransitionTime = -MinTriggerInterval;
            ClearMask();
        }

        private void ClearMask()
        {
            if (maskBuffer == null) return;
            // Clears only colour on the GPU buffer and restores the previously active render
            // target afterwards.
            RenderTexture saved = RenderTexture.active;
            RenderTexture.active = maskBuffer;
            GL.Clear(false, true, Color.clear);
            RenderTexture.active = saved;
        }

        public override void InitCustomUI()
        {
            var container = new VisualElement();
            container.Add(ModuleUIHelper.CreateEnumDropdown(currentSource, this));
            container.Add(ModuleUIHelper.CreateEnumDropdown(currentResolution, this));

            var thresholdSlider = ModuleUIHelper.CreateSlider(currentThreshold, this, 0f, 1f);
            thresholdSlider.label = "Threshold";
            container.Add(thresholdSlider);
            // Only Threshold and Smoothing get MIDI mappings; both clamp to the same ranges as
            // their sliders.
            RegisterMidiControl("threshold", v => currentThreshold.Value = Mathf.Clamp01(v), thresholdSlider);

            var smoothingSlider = ModuleUIHelper.CreateSlider(currentSmoothing, this, 0f, 0.95f);
            smoothingSlider.label = "Smoothing";
            container.Add(smoothingSlider);
            RegisterMidiControl("smoothing", v => currentSmoothing.Value = Mathf.Clamp(v, 0f, 0.95f), smoothingSlider);

            var maxAreaSlider = ModuleUIHelper.CreateSlider(currentMaxArea, this, 0f, 1f);
            maxAreaSlider.label = "Max Area";
            container.Add(maxAreaSlider);

            var moveSlider = ModuleUIHelper.CreateSlider(currentMoveDistance, this, 0.02f, 0.5f);
            moveSlider.label = "Move Dist";
            container.Add(moveSlider);

            var holdField = ModuleUIHelper.CreateIntField(currentHoldTicks, this);
            holdField.label = "Hold";
            container.Add(holdField);

            // The preview reads maskBuffer through a lambda, so it follows the buffer that
            // replaces it on a resolution change.
            container.Add(ModuleUIHelper.CreateTexturePreview(() => maskBuffer));

            GeneratedNode.AddContent(container);
        }

        public override void RefreshFromData()
        {
            // Reapplies the stored data through the same clamping path used on load.
            Apply(detectData);
        }

        protected override PolymorphicModuleData GetDerivedModuleData(PolymorphicModuleData md)
        {
            // Adopts the passed object as detectData and overwrites it with the live values,
            // storing the enums as ints.
            detectData = (BlobDetectModuleData)md;
            detectData.source = (int)currentSource.Value;
            detectData.resolution = (int)currentResolution.Value;
            detectData.threshold = currentThreshold.Value;
            detectData.minArea = currentMinArea.Value;
            detectData.maxArea = currentMaxArea.Value;
            detectData.maxBlobs = currentMaxBlobs.Value;
            detectData.smoothing = currentSmoothing.Value;
            detectData.moveDistance = currentMoveDistance.Value;
            detectData.holdTicks = currentHoldTicks.Value;
            detectData.keyColor = currentKeyColor.Value;
            return detectData;
        }

        protected override void OnModuleDestroy()
        {
            // Probes are unsubscribed and disposed, and the GPU and CPU mask textures are released
            // and destroyed, before the ports are disposed.
            if (probe != null)
            {
                probe.OnRawData -= OnProbeData;
                probe.Dispose();
                probe = null;
            }
            if (bgProbe != null)
            {
                bgProbe.OnRawData -= OnBgProbeData;
                bgProbe.Dispose();
                bgProbe = null;
            }
            if (maskBuffer != null)
            {
                maskBuffer.Release();
                Destroy(maskBuffer);
                maskBuffer = null;
            }
            if (maskTexture != null)
            {
                Destroy(maskTexture);
                maskTexture = null;
            }
            input.Dispose();
            backgroundInput.Dispose();
            thresholdInput.Dispose();
            keyColorInput.Dispose();
            minAreaInput.Dispose();
            maxBlobsInput.Dispose();
        }
    }
}
