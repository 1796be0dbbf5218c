using System;
using System.Collections.Generic;
using UniRx;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.UIElements;
using SymeVex.Render3D;
using SymeVex.UIToolkit;

namespace SymeVex.ModularSystemV2
{
    /// <summary>
    /// Assigns each point an "order" value (0..1) by some rule.
    /// Three categories of rules:
    /// - geometry (Index / Axis / Radial / Point) — geometric placement orders
    /// - texture sample (Texture) — luminance of a sampled RenderTexture at the
    ///   point's XY position (orthographic top-down)
    /// - randomness (Random) — seeded hash permutation, uncorrelated with any
    ///   spatial axis.
    /// </summary>
    [NodeCategory("3D", "Point Key", "Assign each point an order (0..1) by index / axis / radius / point / random", 30, "PointKey", false, null)]
    public class PointKeyModule : Module
    {
        public enum KeyKind { Index, Axis, Radial, Point, Random, Texture }

        /// <summary>
        /// The probe is always 64 columns wide; its row count follows the source aspect, so a
        /// 1920x1080 source gives 36 rows.
        /// </summary>
        const int TextureProbeWidth = 64;

        [InputPort("Points", "PointCloud", 0)]
        public PointCloudInput pointsInput = new PointCloudInput();

        [InputPort("Angle", "Angle", 1)]
        public FloatInput angleInput = new FloatInput(true);

        [InputPort("Point X", "PointX", 2)]
        public FloatInput pointXInput = new FloatInput(true);

        [InputPort("Point Y", "PointY", 3)]
        public FloatInput pointYInput = new FloatInput(true);

        [InputPort("Seed", "Seed", 4)]
        public IntInput seedInput = new IntInput(true);

        [InputPort("Texture", "Texture", 5)]
        public RenderTextureInput textureInput = new RenderTextureInput();

        // Size scales the Texture sample coordinates around the canvas
        // center; only meaningful in Texture mode.
        [InputPort("Size", "Size", 6)]
        public FloatInput sizeInput = new FloatInput(true);

        [OutputPort("Points", "PointCloud", 0)]
        public PointCloudOutput pointsOutput = new PointCloudOutput();

        [Endpoint("kind", "Kind", 0)]
        public ReactiveProperty<KeyKind> currentKind = new ReactiveProperty<KeyKind>(KeyKind.Axis);

        public ReactiveProperty<bool> currentInvert = new ReactiveProperty<bool>(false);

        [SerializeField] PointKeyModuleData data;
        readonly PointCloud output = new PointCloud();

        // Texture sampling state: the source is a persistent (possibly
        // unreadable) RenderTexture, so we Blit-downsample it each frame
        // and pull pixels back asynchronously.
        RenderTexture textureSource;
        RenderTexture lowresRT;
        Color32[] pixels;
        int probeCols;
        int probeRows;
        bool requestInFlight;

        // Preview of the output cloud
        VisualElement previewContainer;
        MiniPreviewRenderer preview;

        protected override PolymorphicModuleData OnInitializeDerivedModuleData(string id)
        {
            data = new PointKeyModuleData { moduleType = ModuleType.Normal, moduleID = id };
            return data;
        }

        protected override bool TryLoadModuleData(PolymorphicModuleData baseData, string rawJson)
        {
            if (!PolymorphicModuleData.TryCast(baseData, rawJson, out PointKeyModuleData loaded)) return false;
            data = loaded;
            moduleData = data;
            ApplyDataToWrappers();
            return true;
        }

        protected override void SetupEvent()
        {
            textureInput.OnRenderTextureChanged
                .Subscribe(rt => textureSource = rt)
                .AddTo(this);
            textureInput.OnDisconnect
                .Subscribe(_ =>
                {
                    textureSource = null;
                    ReleaseProbe();
                })
                .AddTo(this);

            ApplyDataToWrappers();
            // The same PointCloud instance is published once and then mutated in place every tick;
            // downstream nodes read it by reference.
            pointsOutput.OnNext(output);
        }

        void ApplyDataToWrappers()
        {
            if (data == null) return;
            // Clamped to the six KeyKind values so a corrupt or out-of-range saved int still maps
            // to a valid kind.
            currentKind.Value = (KeyKind)Mathf.Clamp(data.kind, 0, 5);
            currentInvert.Value = data.invert;
            angleInput.Value = data.angle;
            pointXInput.Value = data.pointX;
            pointYInput.Value = data.pointY;
            seedInput.Value = data.seed;
            sizeInput.Value = data.size;
        }

        #region Texture sampling

        // Blit the source down to TextureProbeWidth-wide, keep (re)allocating
        // the probe RT if the source aspect/size changed, and request an
        // async readback of it. Only one readback is ever in flight.
        void ProbeTexture()
        {
            RenderTexture src = textureSource;
            if (src == null) return;

            int width = TextureProbeWidth;
            // Height keeps the source aspect with a floor of 2 rows; Max(1, width) guards a
            // zero-width source against division by zero.
            int height = Mathf.Max(2, Mathf.RoundToInt(width * src.height
                / (float)Mathf.Max(1, src.width)));
            // Reallocate only when the target size changes, which here means only the row count,
            // since the width is constant.
            if (lowresRT == null || probeCols != width || probeRows != height)
            {
                ReleaseProbe();
                probeCols = width;
                probeRows = height;
                lowresRT = new RenderTexture(width, height, 0, RenderTextureFormat.ARGB32)
                {
                    name = "PointKey Probe"
                };
                lowresRT.Create();
                pixels = new Color32[width * height];
            }

            Graphics.Blit(src, lowresRT);
            // The Blit still runs every frame, but a new readback waits until the previous one has
            // returned, so at most one is pending.
            if (requestInFlight) return;
            requestInFlight = true;
            AsyncGPUReadback.Request(lowresRT, 0, TextureFormat.RGBA32, OnReadback);
        }

        void OnReadback(AsyncGPUReadbackRequest req)
        {
            // Cleared before the error checks so a failed or orphaned request never blocks later
            // readbacks.
            requestInFlight = false;
            if (req.hasError || lowresRT == null || pixels == null) return;
            var data = req.GetData<Color32>();
            // A readback that finishes after the probe was resized carries the old pixel count and
            // is dropped, leaving the previous pixels in place.
            if (data.Length == pixels.Length)
                data.CopyTo(pixels);
        }

        void ReleaseProbe()
        {
            if (lowresRT == null) return;
            lowresRT.Release();
            Destroy(lowresRT);
            lowresRT = null;
            pixels = null;
            // Zeroing the size forces ProbeTexture to rebuild the probe on its next call.
            probeCols = probeRows = 0;
        }

        // Luminance (0..1) of the probe at a canvas position. Top-down
        // orthographic: pos x/y map over the Size square centered on the
        // origin; beyond that the texture doesn't apply and the flat sample
        // stays 0. The aspect is corrected so even a non-square probe
        // samples a square area. UV orientation comes from the graphics
        // device, so the same y-axis convention holds for every source.
        float SampleLuma(Vector3 pos, float size)
        {
            // With no readback yet completed, every point samples 0.
            if (pixels == null || probeCols == 0) return 0f;
            float probeAspect = probeCols / (float)probeRows;
            float u = pos.x / size + 0.5f;
            // Dividing size by the probe aspect makes the vertical span match the texture's
            // proportions: with size 20 and a 64x36 probe, v covers y from -5.6 to 5.6.
            float v = pos.y / (size / probeAspect) + 0.5f;
            if (u < 0f || u > 1f || v < 0f || v > 1f) return 0f;
            int col = Mathf.Clamp(Mathf.FloorToInt(u * probeCols), 0, probeCols - 1);
            int row = Mathf.Clamp(Mathf.FloorToInt(v * probeRows), 0, probeRows - 1);
            // On devices whose UV origin is at the top, rows are flipped so the same canvas y
            // reads the same texel.
            if (SystemInfo.graphicsUVStartsAtTop) row = probeRows - 1 - row;
            Color32 c = pixels[row * probeCols + col];
            // Rec. 601 luma weights; 255 white gives 1, black gives 0.
            return (0.299f * c.r + 0.587f * c.g + 0.114f * c.b) / 255f;
        }

        #endregion

        // Order = seeded hash permutation: uncorrelated (scrambled) across the
        // index axis but stable for a given seed — each point gets a random
        // but fixed position in the order ranking.
        static float Hash01(int i, int seed)
        {
            // unchecked lets the multiplications wrap instead of throwing, so any index and seed
            // combination is valid.
            int h = unchecked(i * 374761393 + seed * 668265263);
            h = unchecked((h ^ (int)((uint)h >> 13)) * 1274126177);
            // Keeps the low 24 bits and divides by 2^24-1, giving an even spread over 0..1
            // inclusive.
            return ((uint)(h ^ (int)((uint)h >> 16)) & 0xFFFFFF) / 16777215f;
        }

        void Update()
        {
            PointCloud pcIn = pointsInput.Value;
            if (pcIn == null || pcIn.Count == 0)
            {
                // An empty or missing input yields an empty output rather than stale points from
                // the previous tick.
                output.Count = 0;
                return;
            }

            // Pass-through; order keys are recomputed every tick since inputs
            // (angle) can animate.
            output.CopyFrom(pcIn);
            int n = output.Count;
            KeyKind kind = currentKind.Value;

            // --- Key computation: fills Weight[] (raw key values) ---
            float min = float.MaxValue;
            float max = float.MinValue;
            switch (kind)
            {
                // Fixed 0..1 range, so the normalization below is a no-op unless inverted; a
                // single point gets 0.
                case KeyKind.Index:
                    for (int i = 0; i < n; i++)
                        output.Weight[i] = n > 1 ? i / (float)(n - 1) : 0f;
                    min = 0f; max = 1f;
                    break;
                case KeyKind.Axis:
                    // Projects each point's XY onto the direction at this angle; Z is ignored, so
                    // 0 degrees orders along +X and 90 along +Y.
                    float rad = angleInput.Value * Mathf.Deg2Rad;
                    Vector2 dir = new Vector2(Mathf.Cos(rad), Mathf.Sin(rad));
                    for (int i = 0; i < n; i++)
                    {
                        Vector3 p = output.Positions[i];
                        float v = p.x * dir.x + p.y * dir.y;
                        output.Weight[i] = v;
                        if (v < min) min = v;
                        if (v > max) max = v;
                    }
                    break;
                case KeyKind.Radial:
                    for (int i = 0; i < n; i++)
                    {
                        // Distance from the origin in full 3D, Z included.
                        float v = output.Positions[i].magnitude;
                        output.Weight[i] = v;
                        if (v < min) min = v;
                        if (v > max) max = v;
                    }
                    break;
                case KeyKind.Point:
                    // Distance to a target fixed at Z = 0, so a point's Z still adds to its
                    // distance.
                    Vector3 target = new Vector3(pointXInput.Value, pointYInput.Value, 0f);
                    for (int i = 0; i < n; i++)
                    {
                        float v = (output.Positions[i] - target).magnitude;
                        output.Weight[i] = v;
                        if (v < min) min = v;
                        if (v > max) max = v;
                    }
                    break;
                case KeyKind.Texture:
                    // Physical proportions: view is Size wide, its height
                    // follows the source RT aspect; coordinates exceeding
                    // that height are simply out of range (sample 0).
                    ProbeTexture();
                    // Size is held at 0.1 or more so SampleLuma never divides by zero or a
                    // negative span.
                    float texSize = Mathf.Max(0.1f, sizeInput.Value);
                    for (int i = 0; i < n; i++)
                        output.Weight[i] = SampleLuma(output.Positions[i], texSize);
                    min = 0f; max = 1f;
                    break;
                default: // KeyKind.Random
                    int seed = seedInput.Value;
                    for (int i = 0; i < n; i++)
                        output.Weight[i] = Hash01(i, seed);
                    min = 0f; max = 1f;
                    break;
            }

            // --- Normalize, optionally invert ---
            float range = max - min;
            // When every key is equal (range near zero), all points normalize to 0, or to 1 when
            // inverted.
            float invRange = range > 1e-6f ? 1f / range : 0f;
            bool inv = currentInvert.Value;
            for (int i = 0; i < n; i++)
            {
                float norm = range > 1e-6f ? (output.Weight[i] - min) * invRange : 0f;
                output.Weight[i] = inv ? 1f - norm : norm;
            }

            // Marks the weights valid; CopyFrom may carry a different HasWeight from the input.
            output.HasWeight = true;
        }

        public override void InitCustomUI()
        {
            VisualElement dd = ModuleUIHelper.CreateEnumDropdown(currentKind, this);
            GeneratedNode.AddContent(dd);
            ControlEndpointAnchors.Register(this, "kind", dd);
            GeneratedNode.AddContent(ModuleUIHelper.CreateToggle(currentInvert, this, "Invert"));
            previewContainer = NodePreviewUI.CreateContainer(this);
            GeneratedNode.AddContent(previewContainer);
        }

        void LateUpdate()
        {
            // The preview renders only after the UI has been built and when the preview system
            // asks for a tick.
            if (previewContainer == null || !NodePreviewUI.ShouldTick(this)) return;
            if (preview == null) preview = new MiniPreviewRenderer();
            preview.RenderPoints(output, 0.3f);
            NodePreviewUI.SetTexture(previewContainer, preview.Texture);
        }

        public override void RefreshFromData()
        {
            ApplyDataToWrappers();
        }

        protected override PolymorphicModuleData GetDerivedModuleData(PolymorphicModuleData md)
        {
            data = (PointKeyModuleData)md;
            data.kind = (int)currentKind.Value;
            data.invert = currentInvert.Value;
            data.angle = angleInput.Value;
            data.pointX = pointXInput.Value;
            data.pointY = pointYInput.Value;
            data.seed = seedInput.Value;
            data.size = sizeInput.Value;
            return data;
        }

        protected override void OnModuleDestroy()
        {
            preview?.Dispose();
            ReleaseProbe();
            // The probe is released before the input is disposed, so the GPU texture is freed even
            // if no disconnect event ever fires.
            textureInput.Dispose();
        }

        [Serializable]
        public class PointKeyModuleData : PolymorphicModuleData
        {
            public float angle;
            public float pointX;
            public float pointY;
            public bool invert;
            /// <summary>
            /// Defaults match the reactive properties' initial values, so a new node shows the same
            /// settings it will save.
            /// </summary>
            public int kind = (int)KeyKind.Axis;
            public int seed = 1;
            public float size = 20f;
        }
    }
}
