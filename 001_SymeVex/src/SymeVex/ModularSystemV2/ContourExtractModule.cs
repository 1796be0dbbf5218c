/*
 * Turns the brightness of a connected render texture into contour polylines for downstream Path
 * consumers. Update samples the source every fourth frame through an RTProbe sized by the chosen
 * resolution. When a readback arrives, OnProbeData converts it to a 0..1 luminance grid and hands
 * it to a ContourTracer, which rewrites the one PathData instance emitted in SetupEvent. A
 * generation counter, bumped when the source is swapped or disconnected, makes late readbacks from
 * the old source get dropped. Resolution and iso level live in reactive properties fed by the UI,
 * MIDI, the Iso port and saved data.
 */
using System;
using System.Runtime.InteropServices;
using Unity.Collections;
using UnityEngine;
using UniRx;
using SymeVex.UIToolkit;
using UnityEngine.UIElements;

namespace SymeVex.ModularSystemV2
{
    /// <summary>映像の輝度の iso-contour を Path にする。</summary>
    [NodeCategory("Path", "Contour Extract", "Luminance iso-contours of a video → Path")]
    public class ContourExtractModule : Module
    {
        [InputPort("In", "In")]
        public RenderTextureInput input = new RenderTextureInput();

        [InputPort("Iso", "IsoLevel", 1)]
        public FloatInput isoLevelInput = new FloatInput(true);

        [OutputPort("Path", "Path")]
        public PathOutput output = new PathOutput();

        /// <summary>
        /// Side length of the square sampling grid; changing it makes EnsureProbe rebuild the probe
        /// and luminance buffer on the next Update.
        /// </summary>
        public readonly ReactiveProperty<ContourResolution> currentResolution = new ReactiveProperty<ContourResolution>(ContourResolution.Mid64);
        /// <summary>
        /// Iso level compared against 0..1 luminance; every writer in this class clamps it to 0..1
        /// before storing.
        /// </summary>
        public readonly ReactiveProperty<float> currentIsoLevel = new ReactiveProperty<float>(0.5f);

        /// <summary>
        /// The enum values are the grid side length in pixels, so a cast to int gives the probe
        /// size directly, e.g. High128 gives a 128×128 grid.
        /// </summary>
        public enum ContourResolution
        {
            Low32 = 32,
            Mid64 = 64,
            High128 = 128,
        }

        // 4 フレーム毎にサンプル（60 fps なら 15 fps）
        private const int DecimationFrames = 4;

        [SerializeField]
        private ContourExtractModuleData contourData;

        private RenderTexture sourceTexture;
        private RTProbe probe;
        private int probeSize;

        // Update が Issue したリードバックを、ソースの差し替え・切断で無効化する世代カウンタ
        private int readbackGeneration;
        /// <summary>
        /// Generation captured when Tick reports that a readback was issued; OnProbeData compares
        /// it with readbackGeneration to reject data started before a swap or disconnect.
        /// </summary>
        private int issuedReadbackGeneration;

        /// <summary>
        /// This same instance is emitted once and then cleared and refilled in place, so downstream
        /// modules see new contours without a new emission.
        /// </summary>
        private readonly PathData path = new PathData();
        private readonly ContourTracer tracer = new ContourTracer();

        [Serializable]
        public class ContourExtractModuleData : PolymorphicModuleData
        {
            public int resolution = 64;
            public float isoLevel = 0.5f;
        }

        protected override PolymorphicModuleData OnInitializeDerivedModuleData(string id)
        {
            contourData = new ContourExtractModuleData
            {
                moduleType = ModuleType.Normal,
                moduleID = id
            };
            // Pushes the defaults through the same clamping used for loaded data, so the reactive
            // properties and the Iso port start in step.
            Apply(contourData);
            return contourData;
        }

        protected override bool TryLoadModuleData(PolymorphicModuleData baseData, string rawJson)
        {
            if (!PolymorphicModuleData.TryCast(baseData, rawJson, out ContourExtractModuleData data))
            {
                return false;
            }

            contourData = data;
            Apply(contourData);
            moduleData = contourData;
            return true;
        }

        private void Apply(ContourExtractModuleData value)
        {
            // A saved resolution that is not an enum value, e.g. 100, falls back to Mid64 instead
            // of producing an odd probe size.
            currentResolution.Value = (ContourResolution)(Enum.IsDefined(typeof(ContourResolution), value.resolution)
                ? value.resolution
                : (int)ContourResolution.Mid64);
            currentIsoLevel.Value = Mathf.Clamp01(value.isoLevel);
            isoLevelInput.Value = currentIsoLevel.Value;
        }

        protected override void SetupEvent()
        {
            input.OnRenderTextureChanged.Subscribe(rt =>
            {
                if (rt == sourceTexture)
                {
                    return;
                }

                // 新テクスチャへ繋ぎ直す際は世代を上げて旧リードバックを無効化する
                bool clearPath = sourceTexture != null && rt != null;
                sourceTexture = rt;

                if (clearPath)
                {
                    readbackGeneration++;
                    path.Clear();
                }
            }).AddTo(this);

            input.OnDisconnect.Subscribe(_ =>
            {
                sourceTexture = null;
                // Disconnection always bumps the generation so a readback still in flight is
                // ignored, and empties the path that downstream modules hold.
                readbackGeneration++;
                path.Clear();
            }).AddTo(this);

            isoLevelInput.OnFloatChanged.Subscribe(v =>
            {
                float clamped = Mathf.Clamp01(v);
                currentIsoLevel.Value = clamped;

                // Out-of-range values are written back to the port, e.g. 1.4 becomes 1, so the
                // port shows the value actually used.
                if (!Mathf.Approximately(clamped, v))
                {
                    isoLevelInput.Value = clamped;
                }
            }).AddTo(this);

            // Mirrors slider and MIDI changes into the Iso port so it reflects the current level.
            currentIsoLevel.Subscribe(v => isoLevelInput.Value = v).AddTo(this);

            Apply(contourData);
            output.OnNext(path);
        }

        private void Update()
        {
            if (sourceTexture == null)
            {
                return;
            }

            // The probe is checked before the frame skip, so a resolution change takes effect even
            // on frames that do not sample.
            EnsureProbe();

            // DecimationFrames フレーム毎に間引く
            if (Time.frameCount % DecimationFrames != 0)
            {
                return;
            }

            // The generation is recorded only when Tick reports that a readback was started.
            if (probe.Tick(sourceTexture))
            {
                issuedReadbackGeneration = readbackGeneration;
            }
        }

        // RTProbe を解像度が変わったときだけ作り直す
        private void EnsureProbe()
        {
            int size = (int)currentResolution.Value;

            if (probe != null && probeSize == size)
            {
                return;
            }

            if (probe != null)
            {
                // Unsubscribing before Dispose keeps the replaced probe from calling OnProbeData.
                probe.OnRawData -= OnProbeData;
                probe.Dispose();
            }

            probeSize = size;
            probe = new RTProbe(size);
            probe.OnRawData += OnProbeData;
            // The luminance buffer is reallocated together with the probe so its length always
            // equals probeSize squared.
            luma = new float[size * size];
        }

        private float[] luma;

        // リードバック完了時に走る。RGBA32 から BT.601 輝度を作り、
        // 行 0 を下にした 0..1 の輝度配列にして Tracer へ渡す。
        private void OnProbeData(NativeArray<Color32> data, int size)
        {
            // リードバック中にソースが切断 / 差し替わったか
            if (issuedReadbackGeneration != readbackGeneration || sourceTexture == null)
            {
                return;
            }

            // Rejects data whose size no longer matches the current buffer, e.g. a 64×64 result
            // arriving after the grid was switched to 128.
            if (luma == null || size != probeSize || data.Length != size * size)
            {
                return;
            }

            // graphicsUVStartsAtTop の環境では行を反転して下原点にする
            bool graphicsFlip = SystemInfo.graphicsUVStartsAtTop;

            for (int y = 0; y < size; y++)
            {
                // With the flip on, luma row 0 reads the last source row, so row 0 of luma is
                // always the bottom of the image.
                int sourceRow = graphicsFlip ? (size - 1 - y) : y;

                for (int x = 0; x < size; x++)
                {
                    Color32 c = data[sourceRow * size + x];
                    // Example: white (255,255,255) gives 1.0 and pure red (255,0,0) gives 0.299,
                    // which lies below the default iso of 0.5.
                    luma[y * size + x] = (0.299f * c.r + 0.587f * c.g + 0.114f * c.b) / 255f;
                }
            }

            // The tracer clears and rewrites the shared path on each completed readback.
            tracer.Trace(luma, size, size, Mathf.Clamp01(currentIsoLevel.Value), path);
        }

        public override void InitCustomUI()
        {
            var resolutionDropdown = ModuleUIHelper.CreateEnumDropdown<ContourResolution>(currentResolution, this);

            var container = new VisualElement();
            container.Add(resolutionDropdown);

            var isoSlider = ModuleUIHelper.CreateSlider(currentIsoLevel, this, 0f, 1f);
            isoSlider.label = "Iso Level";
            container.Add(isoSlider);

            // MIDI input is clamped to 0..1 like the other writers of the iso level.
            RegisterMidiControl("isoLevel", v => currentIsoLevel.Value = Mathf.Clamp01(v), isoSlider);

            GeneratedNode.AddContent(container);
        }

        public override void RefreshFromData()
        {
            Apply(contourData);
        }

        protected override PolymorphicModuleData GetDerivedModuleData(PolymorphicModuleData md)
        {
            contourData = (ContourExtractModuleData)md;
            // Saves the live values rather than the ones last loaded, so UI and MIDI changes
            // persist.
            contourData.resolution = (int)currentResolution.Value;
            contourData.isoLevel = currentIsoLevel.Value;
            return contourData;
        }

        protected override void OnModuleDestroy()
        {
            if (probe != null)
            {
                probe.OnRawData -= OnProbeData;
                probe.Dispose();
                probe = null;
            }

            input.Dispose();
            isoLevelInput.Dispose();
        }
    }
}
