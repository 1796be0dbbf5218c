/*
 * Turns the silhouette of an incoming render texture, read from its alpha or luma, into an
 * extruded mesh and publishes that one Mesh instance on the Mesh output. Parameter changes only
 * raise bakeRequested, and Update then runs a fixed sequence: it watches the source size, collects
 * a finished job, counts down empty-result retries, clears the mesh when asked, and issues at most
 * one GPU readback. TryIssueReadback shrinks the source into a low-res texture and requests an
 * AsyncGPUReadback. OnReadback checks that request against the runner generation and source size,
 * then hands the conversion, contour trace and extrusion to the runner as one job. While Live is
 * on, a new readback is issued whenever the runner and readback are idle, and the shared field and
 * pixel buffers are kept between bakes instead of being freed.
 */
using System;
using System.IO;
using System.Collections.Generic;
using UniRx;
using UnityEngine;
using UnityEngine.UIElements;
using UnityEngine.Rendering;
using SymeVex.UIToolkit;
using SymeVex.Render3D;

namespace SymeVex.ModularSystemV2
{
    [NodeCategory("3D", "Image Extrude", "Extrude an image silhouette (alpha / luma) into a solid mesh — async bake", 17, "ImageExtrude")]
    public class ImageExtrudeModule : Module
    {
        /// <summary>
        /// The persisted settings object; Apply pushes it into the ports and GetDerivedModuleData
        /// writes the current port values back into it.
        /// </summary>
        [SerializeField]
        private ImageExtrudeModuleData imageExtrudeData;

        /// <summary>
        /// Source and resolution are stored as plain ints and only checked against their enums in
        /// Apply, so out-of-range saved values fall back to Alpha and 512.
        /// </summary>
        [Serializable]
        public class ImageExtrudeModuleData : PolymorphicModuleData
        {
            public int source;
            /// <summary>
            /// Must equal one of the BakeResolution values; for example 300 is not defined, so
            /// Apply restores Res512.
            /// </summary>
            public int resolution = 512;
            public bool live;
            public float threshold = 0.5f;
            public float depth = 1f;
            public float size = 20f;
            public float simplify = 0.3f;
            public float bevel;
            public int bevelSegments = 1;
            public float smooth = 0.25f;
            public bool frontFace = true;
            public bool backFace = true;
        }

        /// <summary>
        /// Alpha reads the pixel's alpha channel; Luma mixes RGB with the Rec. 601 weights in
        /// ConvertPixels.
        /// </summary>
        public enum SilhouetteSource
        {
            Alpha,
            Luma
        }

        /// <summary>
        /// The numeric values are pixel counts, cast to int in TryIssueReadback as the cap on the
        /// analysis grid's long side.
        /// </summary>
        public enum BakeResolution
        {
            Res256 = 256,
            Res512 = 512,
            Res1024 = 1024,
            Res2048 = 2048
        }

        // ── Ports ──
        [InputPort("In", "Render Texture", 0)]
        public RenderTextureInput inInput = new RenderTextureInput();
        /// <summary>
        /// Each parameter port's handler in SetupEvent only clamps and flags a bake; values are
        /// read later in BuildSettings or OnReadback when the job is dispatched.
        /// </summary>
        [InputPort("Threshold", "Threshold", 1)]
        public FloatInput thresholdInput = new FloatInput(true);
        [InputPort("Depth", "Depth", 2)]
        public FloatInput depthInput = new FloatInput(true);
        [InputPort("Size", "Size", 3)]
        public FloatInput sizeInput = new FloatInput(true);
        [InputPort("Simplify", "Simplify", 4)]
        public FloatInput simplifyInput = new FloatInput(true);
        [InputPort("Bevel", "Bevel", 5)]
        public FloatInput bevelInput = new FloatInput(true);
        [InputPort("Segments", "Bevel Segments", 6)]
        public IntInput bevelSegmentsInput = new IntInput(true);
        [InputPort("Smooth", "Smooth", 7)]
        public FloatInput smoothInput = new FloatInput(true);
        [InputPort("Front Face", "FrontFace", 8)]
        public BoolInput frontFaceInput = new BoolInput(true);
        [InputPort("Back Face", "BackFace", 9)]
        public BoolInput backFaceInput = new BoolInput(true);
        /// <summary>
        /// A trigger goes through RequestBakeExplicitly, which also resets the readback failure
        /// count.
        /// </summary>
        [InputPort("Bake", "Bake", 10)]
        public TriggerInput bakeInput = new TriggerInput(true);
        [InputPort("Live", "Live", 11)]
        public BoolInput liveInput = new BoolInput(true);
        /// <summary>
        /// The same Mesh object is emitted after every apply, so downstream nodes receive updates
        /// in place.
        /// </summary>
        [OutputPort("Mesh", "Mesh", 0)]
        public MeshOutput meshOutput = new MeshOutput();

        // ── State ──
        public readonly ReactiveProperty<SilhouetteSource> currentSource = new ReactiveProperty<SilhouetteSource>(SilhouetteSource.Alpha);
        public readonly ReactiveProperty<BakeResolution> currentResolution = new ReactiveProperty<BakeResolution>(BakeResolution.Res512);
        public readonly ReactiveProperty<bool> currentLive = new ReactiveProperty<bool>(false);

        /// <summary>
        /// The tracer, extruder and path are used inside the runner job; outside it they are
        /// touched only when the runner reports no running bake, as in ClearMesh's caller and the
        /// disconnect handler.
        /// </summary>
        private readonly ContourTracer tracer = new ContourTracer();
        private readonly PolygonExtruder extruder = new PolygonExtruder();
        private readonly PathData path = new PathData();
        private readonly MeshBakeRunner runner = new MeshBakeRunner("ImageExtrude");

        /// <summary>
        /// Passed to the extruder as maxVertices on every bake.
        /// </summary>
        private const int BakeMaxVertices = 16384;

        private Mesh mesh;
        private RenderTexture sourceTexture;
        /// <summary>
        /// Sized gridCols × gridRows; Graphics.Blit scales the source into it before the readback.
        /// </summary>
        private RenderTexture lowresRT;
        private int gridCols, gridRows;
        /// <summary>
        /// For a 512 × 288 grid this holds 514 × 290 floats, with the outer ring left at zero.
        /// </summary>
        private float[] sampleField;   // padded ((cols+2) × (rows+2))
        /// <summary>
        /// Receives the readback bytes, one Color32 per grid cell, rows in the order the GPU
        /// returns them.
        /// </summary>
        private Color32[] pixelBuffer;
        /// <summary>
        /// Written by extruder.Build inside the job and copied to lastBakeStatus only when the
        /// result is applied.
        /// </summary>
        private string workerStatus;

        // AsyncGPUReadback は解析の 2~4 フレーム後に完了し、その間に入力値が変わる
        // → Update では要求だけを記録し、チェーン完走後に最新値で GPU 要求を発行する（Defer）。
        private bool bakeRequested;             // 現在の source + value を一度は解析させたい
        private int readbackFailures;           // GPU readback 連続失敗回数（無限リトライでログ洪水にしない）
        /// <summary>
        /// Once readbackFailures reaches this, TryIssueReadback stops issuing until
        /// RequestBakeExplicitly resets the count.
        /// </summary>
        private const int MaxReadbackFailures = 3;
        private string readbackFailureStatus;   // status 表示へ出す失敗理由
        // source が来たタイミングで GPU readback が間に合っていないと mesh が空になる。
        // source 到来時だけ数回 bake し直して救済する（値変更時の状態表示は変えない）。
        private const int AutoBakeEmptyRetries = 5;
        /// <summary>
        /// Frames to wait after an empty automatic bake before flagging the next attempt.
        /// </summary>
        private const int AutoBakeRetryFrames = 15;
        private int autoBakeRetriesLeft;
        private int autoBakeRetryCountdown;
        private bool clearRequested;            // disconnect / 空輪郭に戻すための mesh クリア
        /// <summary>
        /// Keeps only one readback outstanding; cleared at the top of OnReadback whatever the
        /// outcome.
        /// </summary>
        private bool readbackInFlight;
        /// <summary>
        /// Snapshot of runner.Generation at request time; OnReadback drops the result if the runner
        /// generation has moved on.
        /// </summary>
        private int issuedGeneration;
        /// <summary>
        /// Source size at request time, compared in OnReadback so a readback taken from a resized
        /// texture is not traced.
        /// </summary>
        private int issuedSourceWidth;
        private int issuedSourceHeight;
        /// <summary>
        /// Last size Update saw, used to detect a texture that is rebuilt at a new size behind the
        /// same reference.
        /// </summary>
        private int observedSourceWidth;
        private int observedSourceHeight;
        private string lastBakeStatus;

        // ── Preview ──
        private VisualElement previewContainer;
        /// <summary>
        /// Created lazily in LateUpdate and disposed in OnModuleDestroy.
        /// </summary>
        private MiniPreviewRenderer preview;
        /// <summary>
        /// Null until InitCustomUI runs, so UpdateStatus does nothing before the UI exists.
        /// </summary>
        private Label statusLabel;

        /// <summary>
        /// A fresh data object keeps the field defaults, and Apply copies them into the ports.
        /// </summary>
        protected override PolymorphicModuleData OnInitializeDerivedModuleData(string id)
        {
            imageExtrudeData = new ImageExtrudeModuleData
            {
                moduleType = ModuleType.Normal,
                moduleID = id
            };
            Apply(imageExtrudeData);
            return imageExtrudeData;
        }

        protected override bool TryLoadModuleData(PolymorphicModuleData baseData, string rawJson)
        {
            // On a failed cast the current data and ports are left untouched.
            if (!PolymorphicModuleData.TryCast(baseData, rawJson, out ImageExtrudeModuleData data))
            {
                return false;
            }
            imageExtrudeData = data;
            Apply(imageExtrudeData);
            // Stores the loaded object on the base class as well, so later saves start from the
            // same instance.
            moduleData = imageExtrudeData;
            return true;
        }

        /// <summary>
        /// Sanitises saved values before they reach the ports; for example bevelSegments 12 becomes
        /// 8, threshold −0.2 becomes 0, and an undefined source becomes Alpha.
        /// </summary>
        private void Apply(ImageExtrudeModuleData value)
        {
            currentSource.Value = Enum.IsDefined(typeof(SilhouetteSource), value.source) ? (SilhouetteSource)value.source : SilhouetteSource.Alpha;
            currentResolution.Value = Enum.IsDefined(typeof(BakeResolution), value.resolution) ? (BakeResolution)value.resolution : BakeResolution.Res512;
            currentLive.Value = value.live;
            // Live is written to both the ReactiveProperty and the port, so the mirror
            // subscriptions find them already equal.
            liveInput.Value = value.live;
            thresholdInput.Value = Mathf.Clamp01(value.threshold);
            depthInput.Value = value.depth;
            sizeInput.Value = value.size;
            simplifyInput.Value = Mathf.Clamp01(value.simplify);
            bevelInput.Value = Mathf.Max(0f, value.bevel);
            bevelSegmentsInput.Value = Mathf.Clamp(value.bevelSegments, 1, 8);
            smoothInput.Value = Mathf.Clamp01(value.smooth);
            frontFaceInput.Value = value.frontFace;
            backFaceInput.Value = value.backFace;
        }

        protected override void SetupEvent()
        {
            // Created here rather than at field initialisation, and destroyed in OnModuleDestroy.
            mesh = new Mesh { name = "SR_ImageExtrude" };
            // bake ごとに頂点数が変わるので Vertex/Index バッファ更新を動的キーに
            mesh.MarkDynamic();

            inInput.OnRenderTextureChanged
                .Subscribe(rt =>
                {
                    // 同一 RT の Set が繰り返し届いても bake を無効化しない。
                    // 無効化すると生成途中の pixelBuffer を捨てて TryStart が空振りし、
                    // 4096 で大きい画像ほど「Bake を握り続けないと出ない」現象になる。
                    if (rt == sourceTexture) return;
                    // Invalidating before swapping the source lets OnReadback's generation check
                    // reject a readback issued for the previous texture.
                    runner.Invalidate();
                    sourceTexture = rt;
                    // Recording the size now keeps Update from treating the new texture as a
                    // resize on the next frame.
                    observedSourceWidth = rt != null ? rt.width : 0;
                    observedSourceHeight = rt != null ? rt.height : 0;
                    // A null texture does not clear the mesh; only the disconnect handler requests
                    // a clear.
                    if (rt != null) RequestBakeAutomatically();
                })
                .AddTo(this);
            // Buffers are freed here only when no job is using them; otherwise CollectFinishedBake
            // frees them once the job finishes, because sourceTexture is then null.
            inInput.OnDisconnect.Subscribe(_ =>
            {
                runner.Invalidate();
                sourceTexture = null;
                bakeRequested = false;
                CancelAutoBakeRetry();
                if (!runner.IsRunning) ReleaseBakeBuffers();
                // The clear waits in Update until the runner is idle, so a finished job cannot
                // overwrite the emptied mesh afterwards.
                clearRequested = true;
            }).AddTo(this);

            thresholdInput.OnFloatChanged.Subscribe(v =>
            {
                // Out-of-range values are written back clamped so the port shows the value
                // BuildSettings will use.
                float clamped = Mathf.Clamp01(v);
                if (!Mathf.Approximately(clamped, v)) thresholdInput.Value = clamped;
                bakeRequested = true;
            }).AddTo(this);
            simplifyInput.OnFloatChanged.Subscribe(v =>
            {
                float clamped = Mathf.Clamp01(v);
                if (!Mathf.Approximately(clamped, v)) simplifyInput.Value = clamped;
                bakeRequested = true;
            }).AddTo(this);
            bevelInput.OnFloatChanged.Subscribe(v =>
            {
                float clamped = Mathf.Max(0f, v);
                if (!Mathf.Approximately(clamped, v)) bevelInput.Value = clamped;
                bakeRequested = true;
            }).AddTo(this);
            bevelSegmentsInput.OnIntChanged.Subscribe(v =>
            {
                int clamped = Mathf.Clamp(v, 1, 8);
                if (clamped != v) bevelSegmentsInput.Value = clamped;
                bakeRequested = true;
            }).AddTo(this);
            smoothInput.OnFloatChanged.Subscribe(v =>
            {
                float clamped = Mathf.Clamp01(v);
                if (!Mathf.Approximately(clamped, v)) smoothInput.Value = clamped;
                bakeRequested = true;
            }).AddTo(this);
            // Depth, faces and size need no clamping here; BuildSettings floors size at 0.1 and
            // passes depth through unchanged.
            depthInput.OnFloatChanged.Subscribe(_ => bakeRequested = true).AddTo(this);
            frontFaceInput.OnBoolChanged.Subscribe(_ => bakeRequested = true).AddTo(this);
            backFaceInput.OnBoolChanged.Subscribe(_ => bakeRequested = true).AddTo(this);
            // size は mesh サイズに焼き込まれるため GPU 解析のやり直しが必要
            sizeInput.OnFloatChanged.Subscribe(_ => bakeRequested = true).AddTo(this);
            // A UniRx ReactiveProperty emits its current value on subscribe, so these two lines
            // also flag a bake during setup.
            currentSource.Subscribe(_ => bakeRequested = true).AddTo(this);
            currentResolution.Subscribe(_ => bakeRequested = true).AddTo(this);
            bakeInput.OnTriggerChanged.Subscribe(_ => RequestBakeExplicitly()).AddTo(this);

            // Live ↔ BoolInput ミラー
            liveInput.OnBoolChanged.Subscribe(v => { if (currentLive.Value != v) currentLive.Value = v; }).AddTo(this);
            currentLive.Subscribe(v => { if (liveInput.Value != v) liveInput.Value = v; }).AddTo(this);

            Apply(imageExtrudeData);
            // An empty build gives the mesh zero vertices and publishes it, so downstream nodes
            // get a valid mesh before the first bake.
            extruder.Build(null, BuildSettings(2, 1f), out _);
            extruder.Apply(mesh);
            meshOutput.OnNext(mesh);
        }

        private void Update()
        {
            // Generator relay は現在の RT 参照だけを転送し、中身が別サイズへ作り替わっても
            // Buffer/Blur/Copy 内部では参照が変わらない。入力サイズを軽量観測して
            // source が別解像度へ変わった場合に Extrude を再解析する。
            if (sourceTexture != null
                && (sourceTexture.width != observedSourceWidth || sourceTexture.height != observedSourceHeight))
            {
                // A resize is treated like a new source: pending work is invalidated and the
                // empty-result retries are re-armed.
                observedSourceWidth = sourceTexture.width;
                observedSourceHeight = sourceTexture.height;
                runner.Invalidate();
                RequestBakeAutomatically();
            }

            // Collecting before issuing means a job that finished this frame frees the runner for
            // a new readback in the same Update.
            CollectFinishedBake();
            TickAutoBakeRetry();

            // A deferred clear from the disconnect handler runs only once no job can still write
            // the extruder.
            if (clearRequested && !runner.IsRunning)
            {
                clearRequested = false;
                ClearMesh();
            }

            TryIssueReadback();
            UpdateStatus();
        }

        private void CollectFinishedBake()
        {
            // Returns when TryCollect reports nothing; buffers are released before the collected
            // check, so they are freed even when the method returns without applying the result.
            if (!runner.TryCollect(out bool collected)) return;
            // Live でない、または切断済みなら解析用バッファを解放
            if (!currentLive.Value || sourceTexture == null)
            {
                ReleaseBakeBuffers();
                ReleaseLowres();
            }
            if (collected) return;

            // Moves the extruder's last build into the mesh on this thread and republishes it.
            extruder.Apply(mesh);
            lastBakeStatus = workerStatus;
            meshOutput.OnNext(mesh);
            // Only automatic bakes retry an empty mesh, and only while not Live, since Live
            // already re-issues every idle frame.
            if (mesh.vertexCount == 0 && autoBakeRetriesLeft > 0 && sourceTexture != null && !currentLive.Value)
            {
                autoBakeRetriesLeft--;
                autoBakeRetryCountdown = AutoBakeRetryFrames;
            }
            else
            {
                autoBakeRetriesLeft = 0;
            }
        }

        private void TickAutoBakeRetry()
        {
            // For example, a countdown of 15 reaches zero on the fifteenth call and raises
            // bakeRequested exactly once.
            if (autoBakeRetryCountdown <= 0) return;
            autoBakeRetryCountdown--;
            if (autoBakeRetryCountdown == 0)
            {
                bakeRequested = true;
            }
        }

        /// <summary>
        /// Zeroing both stops any pending retry and keeps CollectFinishedBake from arming a new
        /// one.
        /// </summary>
        private void CancelAutoBakeRetry()
        {
            autoBakeRetriesLeft = 0;
            autoBakeRetryCountdown = 0;
        }

        private void RequestBakeAutomatically()
        {
            // RequestBakeExplicitly zeroes the retry counters, so the retry budget must be set
            // after it.
            RequestBakeExplicitly();
            autoBakeRetriesLeft = AutoBakeEmptyRetries;
            autoBakeRetryCountdown = 0;
        }

        private void TryIssueReadback()
        {
            // One readback or job at a time; new requests stay flagged until both are idle.
            if (runner.IsRunning || readbackInFlight) return;
            if (sourceTexture == null) return;
            // Live skips the bakeRequested check, so a readback follows every idle frame while it
            // is on.
            if (!bakeRequested && !currentLive.Value) return;

            // Both give-up paths clear the flag and free buffers so nothing is retried every frame
            // until a new explicit request.
            if (!SystemInfo.supportsAsyncGPUReadback)
            {
                // 非対応 GPU（主に一部 GLES3）はここからの救済手段がないので理由を明示する。
                // bakeRequested をクリアして毎フレーム再試行し続けるのも止める。
                readbackFailureStatus = "AsyncGPUReadback 非対応の環境";
                bakeRequested = false;
                ReleaseBakeBuffers();
                ReleaseLowres();
                return;
            }
            if (readbackFailures >= MaxReadbackFailures)
            {
                readbackFailureStatus = $"readback が {MaxReadbackFailures} 回続けて失敗（Bake で再試行）";
                bakeRequested = false;
                ReleaseBakeBuffers();
                ReleaseLowres();
                return;
            }

            // 解像度上限で解析グリッドに縮小してから読む
            int srcW = Mathf.Max(1, sourceTexture.width);
            int srcH = Mathf.Max(1, sourceTexture.height);
            float scale = Mathf.Min(1f, (int)currentResolution.Value / (float)Mathf.Max(srcW, srcH));
            int cols = Mathf.Max(2, Mathf.RoundToInt(srcW * scale));
            int rows = Mathf.Max(2, Mathf.RoundToInt(srcH * scale));
            EnsureLowres(cols, rows);
            Graphics.Blit(sourceTexture, lowresRT);

            // Cleared before the request, so a value change during the readback raises the flag
            // again and gets its own pass.
            bakeRequested = false;
            issuedGeneration = runner.Generation;
            issuedSourceWidth = srcW;
            issuedSourceHeight = srcH;
            readbackInFlight = true;
            AsyncGPUReadback.Request(lowresRT, 0, TextureFormat.RGBA32, OnReadback);
        }

        /// <summary>
        /// Reuses the texture when the grid size is unchanged, but rebuilds the arrays if
        /// ReleaseBakeBuffers dropped them.
        /// </summary>
        private void EnsureLowres(int cols, int rows)
        {
            if (lowresRT != null && gridCols == cols && gridRows == rows)
            {
                if (sampleField == null) sampleField = new float[(cols + 2) * (rows + 2)];
                if (pixelBuffer == null) pixelBuffer = new Color32[cols * rows];
                return;
            }
            ReleaseLowres();
            gridCols = cols;
            gridRows = rows;
            lowresRT = new RenderTexture(cols, rows, 0, RenderTextureFormat.ARGB32)
            {
                name = "SR_ImageExtrudeRT"
            };
            lowresRT.Create();
            sampleField = new float[(cols + 2) * (rows + 2)];  // 使い回し（Clear してから入れる）
            pixelBuffer = new Color32[cols * rows];
        }

        /// <summary>
        /// Runs when the GPU readback completes, possibly several frames after the request, and
        /// decides whether the data may start a bake job.
        /// </summary>
        private void OnReadback(AsyncGPUReadbackRequest request)
        {
            readbackInFlight = false;
            if (issuedGeneration != runner.Generation) return;       // 切断 / ディスパッチ失敗で無効化
            // Buffers may have been released by a disconnect or a non-Live collect while the
            // readback was pending.
            if (sampleField == null || pixelBuffer == null || sourceTexture == null) return;
            // The source changed size after the request, so this data is dropped and a fresh pass
            // is flagged instead of counting a failure.
            if (sourceTexture.width != issuedSourceWidth || sourceTexture.height != issuedSourceHeight)
            {
                bakeRequested = true;
                return;
            }
            if (request.hasError) { RetryReadback(); return; }

            var data = request.GetData<Color32>();
            // A length mismatch counts as a failure, for example when the grid was rebuilt at
            // another size while the request was pending.
            if (data.Length != gridCols * gridRows) { RetryReadback(); return; }
            readbackFailures = 0;
            readbackFailureStatus = null;
            data.CopyTo(pixelBuffer);

            // 必要パラメータをキャプチャして dispatch
            Color32[] capturedPixels = pixelBuffer;
            float[] capturedField = sampleField;
            int capturedCols = gridCols;
            int capturedRows = gridRows;
            // Decides in ConvertPixels whether readback rows must be flipped to run top-down in
            // the field.
            bool capturedRowsTopDown = SystemInfo.graphicsUVStartsAtTop;
            bool capturedUseAlpha = currentSource.Value == SilhouetteSource.Alpha;
            float capturedIso = Mathf.Clamp01(thresholdInput.Value);
            float aspect = (float)issuedSourceWidth / Mathf.Max(1, issuedSourceHeight);
            // The long side of the grid scales the simplify tolerance so it stays proportional to
            // one grid cell.
            var capturedSettings = BuildSettings(Mathf.Max(capturedCols, capturedRows), aspect);

            runner.TryStart(() =>
            {
                ConvertPixels(capturedPixels, capturedField, capturedCols, capturedRows,
                    capturedRowsTopDown, capturedUseAlpha);
                tracer.Trace(capturedField, capturedCols + 2, capturedRows + 2, capturedIso, path);
                RemapPaddedUV(path, capturedCols, capturedRows);
                extruder.Build(path, capturedSettings, out workerStatus);
            });
        }

        // ── Bake job ──

        // 輝度 / アルファを 0..1 へ畳む。行は上から詰め、外周 1 サンプルの padding で囲む
        private static void ConvertPixels(Color32[] pixels, float[] field,
            int cols, int rows, bool rowsTopDown, bool useAlpha)
        {
            // Example with cols 4: paddedCols is 6, so pixel (0, 0) lands at field index 7, and
            // the zero border lets contours close at the image edge.
            int paddedCols = cols + 2;
            Array.Clear(field, 0, field.Length);
            for (int y = 0; y < rows; y++)
            {
                // With rowsTopDown, field row 0 reads the last readback row; otherwise rows are
                // copied in order.
                int srcRow = rowsTopDown ? rows - 1 - y : y;
                int rowBase = (y + 1) * paddedCols;
                for (int x = 0; x < cols; x++)
                {
                    Color32 p = pixels[srcRow * cols + x];
                    field[rowBase + x + 1] = useAlpha
                        ? p.a / 255f
                        : (0.299f * p.r + 0.587f * p.g + 0.114f * p.b) / 255f;
                }
            }
        }

        // padded 座標系の UV（0..1）を図形 UV へ写像する（最初 / 最後のサンプル位置で clamp 相当）
        private static void RemapPaddedUV(PathData path, int cols, int rows)
        {
            // A padded sample at u = (x+1)/(cols+1) maps to x/(cols−1); with cols 5, sx is 1.5 and
            // offX is 0.25, so x = 0 gives 0, x = 4 gives 1, and border points clamp into range.
            float sx = (cols + 1) / (float)Mathf.Max(1, cols - 1);
            float sy = (rows + 1) / (float)Mathf.Max(1, rows - 1);
            float offX = 1f / Mathf.Max(1, cols - 1);
            float offY = 1f / Mathf.Max(1, rows - 1);
            for (int i = 0; i < path.polylines.Count; i++)
            {
                var pts = path.polylines[i];
                for (int v = 0; v < pts.Length; v++)
                {
                    pts[v] = new Vector2(
                        Mathf.Clamp01(pts[v].x * sx - offX),
                        Mathf.Clamp01(pts[v].y * sy - offY));
                }
            }
        }

        /// <summary>
        /// Frees only the CPU-side analysis buffers; the low-res texture has its own release in
        /// ReleaseLowres.
        /// </summary>
        private void ReleaseBakeBuffers()
        {
            tracer.ReleaseBuffers();
            sampleField = null;
            pixelBuffer = null;
        }

        /// <summary>
        /// Counts the failure and flags another pass; TryIssueReadback stops once the count reaches
        /// MaxReadbackFailures.
        /// </summary>
        private void RetryReadback()
        {
            readbackFailures++;
            bakeRequested = true;
        }

        /// <summary>
        /// A user request resets the failure state and cancels automatic retries, so the result is
        /// shown as a normal bake.
        /// </summary>
        private void RequestBakeExplicitly()
        {
            readbackFailures = 0;
            readbackFailureStatus = null;
            bakeRequested = true;
            CancelAutoBakeRetry();
        }

        /// <summary>
        /// Example: simplify 0.3 with longSide 512 gives tolerance 0.3 × 1.5 / 511 ≈ 0.00088, and
        /// smooth 0.25 gives 2 smoothing iterations.
        /// </summary>
        private PolygonExtruder.Settings BuildSettings(int longSide, float aspect)
        {
            return new PolygonExtruder.Settings
            {
                size = Mathf.Max(0.1f, sizeInput.Value),
                aspect = Mathf.Max(1e-6f, aspect),
                depth = depthInput.Value,
                simplifyTolerance = Mathf.Clamp01(simplifyInput.Value) * 1.5f / Mathf.Max(1, longSide - 1),
                maxVertices = BakeMaxVertices,
                smoothIterations = Mathf.RoundToInt(Mathf.Clamp01(smoothInput.Value) * 8f),
                bevel = Mathf.Max(0f, bevelInput.Value),
                bevelSegments = Mathf.Clamp(bevelSegmentsInput.Value, 1, 8),
                frontCap = frontFaceInput.Value,
                backCap = backFaceInput.Value
            };
        }

        /// <summary>
        /// Empty output is produced by building a null path; Update calls this only while the
        /// runner is idle.
        /// </summary>
        private void ClearMesh()
        {
            if (mesh == null) return;
            // 空の path = vertexCount 0
            extruder.Build(null, BuildSettings(2, 1f), out _);
            extruder.Apply(mesh);
            lastBakeStatus = null;
            meshOutput.OnNext(mesh);
        }

        // ── Preview ──

        private void UpdateStatus()
        {
            // Priority: no source, then a readback failure, then Baking while work is pending (not
            // shown in Live), then the last bake status.
            if (statusLabel == null) return;
            string text;
            if (sourceTexture == null)
            {
                text = "In 未接続";
            }
            else if (readbackFailureStatus != null)
            {
                text = readbackFailureStatus;
            }
            else if (string.IsNullOrEmpty(lastBakeStatus) || (!currentLive.Value && (runner.IsRunning || readbackInFlight || autoBakeRetryCountdown > 0)))
            {
                // Live は値スライダーを操作している途中なので GPU 待ちを常時「Baking」
                // と表示しない（操作毎に一瞬値が変わり続けるように見えるのを防ぐ）。
                text = "Baking…";
            }
            else
            {
                text = currentLive.Value ? $"Live: {lastBakeStatus}（CPU 常時使用）" : $"Baked: {lastBakeStatus}";
            }
            if (statusLabel.text != text) statusLabel.text = text;
        }

        private void LateUpdate()
        {
            // Rendering is skipped until the UI has built the container, and whenever
            // NodePreviewUI reports it should not tick.
            if (previewContainer == null || !NodePreviewUI.ShouldTick(this)) return;
            if (preview == null) preview = new MiniPreviewRenderer();
            preview.RenderMesh(mesh, null, Time.time * 30f);     // フラット図形でもスピン確認できる
            NodePreviewUI.SetTexture(previewContainer, preview.Texture);
        }

        // ── UI ──

        public override void InitCustomUI()
        {
            // Builds the node's controls; the Bake button uses the same path as the Bake trigger
            // port.
            var ui = new VisualElement();
            ui.AddToClassList("non-draggable-node-ui");

            ui.Add(ModuleUIHelper.CreateEnumDropdown(currentSource, this));
            ui.Add(ModuleUIHelper.CreateEnumDropdown(currentResolution, this));
            ui.Add(ModuleUIHelper.CreateToggle(currentLive, this, "Live"));
            ui.Add(ModuleUIHelper.CreateButton("Bake", () => RequestBakeExplicitly()));

            previewContainer = NodePreviewUI.CreateContainer(this);
            ui.Add(previewContainer);

            statusLabel = new Label("");
            statusLabel.style.fontSize = 9;
            ui.Add(statusLabel);

            GeneratedNode.AddContent(ui);
        }

        public override void RefreshFromData()
        {
            // A restore flags one bake without arming the empty-result retries.
            Apply(imageExtrudeData);
            // Re-bake once with the restored values.
            bakeRequested = true;
        }

        protected override PolymorphicModuleData GetDerivedModuleData(PolymorphicModuleData md)
        {
            // The cast assumes the base passes this module's own data type; any other type throws.
            imageExtrudeData = (ImageExtrudeModuleData)md;
            imageExtrudeData.source = (int)currentSource.Value;
            imageExtrudeData.resolution = (int)currentResolution.Value;
            imageExtrudeData.live = currentLive.Value;
            imageExtrudeData.threshold = thresholdInput.Value;
            imageExtrudeData.depth = depthInput.Value;
            imageExtrudeData.size = sizeInput.Value;
            imageExtrudeData.simplify = simplifyInput.Value;
            imageExtrudeData.bevel = bevelInput.Value;
            imageExtrudeData.bevelSegments = bevelSegmentsInput.Value;
            imageExtrudeData.smooth = smoothInput.Value;
            imageExtrudeData.frontFace = frontFaceInput.Value;
            imageExtrudeData.backFace = backFaceInput.Value;
            return imageExtrudeData;
        }

        protected override void OnModuleDestroy()
        {
            // Invalidating first makes any readback still in flight drop its result in OnReadback.
            runner.Invalidate();
            preview?.Dispose();
            ReleaseLowres();
            if (mesh != null) Destroy(mesh);
            inInput.Dispose();
            thresholdInput.Dispose();
            depthInput.Dispose();
            sizeInput.Dispose();
            simplifyInput.Dispose();
            bevelInput.Dispose();
            bevelSegmentsInput.Dispose();
            smoothInput.Dispose();
            frontFaceInput.Dispose();
            backFaceInput.Dispose();
            bakeInput.Dispose();
            liveInput.Dispose();
        }

        private void ReleaseLowres()
        {
            if (lowresRT == null) return;
            // Releases the GPU memory before destroying the texture object, then nulls the field
            // so EnsureLowres creates a new one.
            lowresRT.Release();
            Destroy(lowresRT);
            lowresRT = null;
        }
    }
}
