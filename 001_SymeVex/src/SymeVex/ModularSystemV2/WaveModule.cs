using System;
using UnityEngine;
using UniRx;
using UnityEngine.UIElements;
using SymeVex.UIToolkit;
using SymeVex.Render3D;

namespace SymeVex.ModularSystemV2
{
    /// <summary>
    /// Runs a shaped field along the cloud's point order and writes the field back as `Weight`.
    /// The point *order* is the field's coordinate: `s` is the point's key, `s·(N-1)` its index.
    ///
    /// - **Wave** — `0.5 - 0.5·cos(2π·(phase - index·stagger))`: a travelling wave;
    ///   `edge` below 1 hardens it toward an on/off strobe.
    /// - **Sweep** — a soft pulse at `phase - floor(phase)`, `width` wide, with
    ///   `edge` easing its rolloff; it wraps around the cloud.
    /// - **Envelope** — a **one-shot** trigger: a linear attack over `width`
    ///   (clamped to `[0.005, 0.95]`) then a `(1 - t)²` decay, while
    ///   `phase - index·stagger` lies in `[0, 1)`; outside, `0`.
    /// - **Rise** — a **threshold reveal**: `0 → 1` linear over `width`
    ///   (`[0.005, 1]`) of `phase - index·stagger`, `1` after, `0` before.
    /// </summary>
    [NodeCategory("3D", "Wave", "Run a wave / sweep / envelope over the point order and write it back as weight", 31, "Wave", false, null)]
    public class WaveModule : Module
    {
        /// <summary>
        /// Mode options for the module
        /// </summary>
        public enum WaveMode
        {
            /// <summary>
            /// Sine wave: a travelling 0→1 wave along the order, repeating over the cloud.
            /// </summary>
            Wave,

            /// <summary>
            /// Soft pulse at the fractional part of <c>phase</c>.
            /// </summary>
            Sweep,

            /// <summary>
            /// One-shot attack + decay trigger from <c>phase</c>.
            /// </summary>
            Envelope,

            /// <summary>
            /// Linear 0→1 reveal driven by <c>phase</c> along the order, full after <c>width</c>.
            /// </summary>
            Rise
        }

        /// <summary>
        /// Serialized <see cref="WaveModule"/> state passed through the polymorphic module registry.
        /// </summary>
        [Serializable]
        public class WaveModuleData : PolymorphicModuleData
        {
            /// <summary>
            /// Initial phase value before any connected input overrides it.
            /// </summary>
            public float phase = 0f;

            /// <summary>
            /// Selected output mode (see <see cref="WaveMode"/>).
            /// </summary>
            public int mode = (int)WaveMode.Sweep;

            /// <summary>
            /// Wave phase offset added per point along the order.
            /// </summary>
            public float stagger = 0.05f;

            /// <summary>
            /// Width of the pulse as a fraction of the cloud.
            /// </summary>
            public float width = 0.15f;

            /// <summary>
            /// Soft-edge blend amount at the pulse boundaries.
            /// </summary>
            public float edge = 1f;
        }

        /// <summary>
        /// Replaced wholesale on create and load; GetDerivedModuleData writes the live port and
        /// mode values back into it before saving.
        /// </summary>
        [SerializeField] private WaveModuleData data;

        // --- Input Ports ---

        [InputPort("Points", "PointCloud", 0)]
        public PointCloudInput pointsInput = new PointCloudInput();

        /// <summary>
        /// Phase drives every mode; sweeping it over time is what animates the field.
        /// </summary>
        [InputPort("Phase", "Phase", 1)]
        public FloatInput phaseInput = new FloatInput(true);

        [InputPort("Stagger", "Stagger", 2)]
        public FloatInput staggerInput = new FloatInput(true);

        [InputPort("Width", "Width", 3)]
        public FloatInput widthInput = new FloatInput(true);

        [InputPort("Edge", "Edge", 4)]
        public FloatInput edgeInput = new FloatInput(true);

        // --- Output ---

        [OutputPort("Points", "PointCloud", 0)]
        public PointCloudOutput pointsOutput = new PointCloudOutput();

        /// <summary>
        /// Kept outside the saved data so the dropdown and the mode endpoint can change it live;
        /// saved as an int.
        /// </summary>
        [Endpoint("mode", "Mode", 0)]
        public ReactiveProperty<WaveMode> currentMode = new ReactiveProperty<WaveMode>(WaveMode.Sweep);

        /// <summary>
        /// Reused every frame and sent once in SetupEvent, so downstream nodes hold this same
        /// instance rather than a new cloud each frame.
        /// </summary>
        private readonly PointCloud output = new PointCloud();
        private VisualElement previewContainer;
        private MiniPreviewRenderer preview;

        protected override PolymorphicModuleData OnInitializeDerivedModuleData(string id)
        {
            data = new WaveModuleData { moduleType = ModuleType.Normal, moduleID = id };
            return data;
        }

        protected override bool TryLoadModuleData(PolymorphicModuleData baseData, string rawJson)
        {
            if (!PolymorphicModuleData.TryCast(baseData, rawJson, out WaveModuleData loaded)) return false;
            data = loaded;
            moduleData = data;
            ApplyDataToWrappers();
            return true;
        }

        protected override void SetupEvent()
        {
            ApplyDataToWrappers();
            pointsOutput.OnNext(output);
        }

        private void ApplyDataToWrappers()
        {
            if (data == null) return;
            // Clamps a saved int outside the four modes to the nearest valid one; 7 loads as Rise
            // and -1 as Wave.
            currentMode.Value = (WaveMode)Mathf.Clamp(data.mode, 0, 3);
            phaseInput.Value = data.phase;
            staggerInput.Value = data.stagger;
            widthInput.Value = data.width;
            edgeInput.Value = data.edge;
        }

        /// <summary>
        /// Distance-from-center → 0..1, flat core in the middle, eased rolloff at the edges.
        /// <paramref name="edge"/> 0 = hard cut, 1 = fully eased.
        /// </summary>
        private static float Falloff(float t, float edge)
        {
            t = Mathf.Clamp01(t);
            // A near-zero edge would divide by almost nothing below, so it becomes a hard cut: 1
            // inside the width, 0 at or past it.
            if (edge <= 0.001f) return t < 1f ? 1f : 0f;
            float e = Mathf.Clamp01(edge);
            // Only the outer e fraction of the width rolls off. With edge 0.4, t up to 0.6 stays 1
            // and t 0.8 gives x 0.5, falloff 0.5.
            float x = Mathf.Clamp01((t - (1f - e)) / e);
            return 1f - x * x * (3f - 2f * x); // 1 inside the flat core, smoothstep out
        }

        /// <summary>
        /// Recomputes every weight each frame from the current input cloud; nothing carries over
        /// between frames.
        /// </summary>
        private void Update()
        {
            var src = pointsInput.Value;
            if (src == null || src.Count == 0)
            {
                // An empty result goes out rather than last frame's points, so removing the input
                // clears downstream.
                output.Count = 0;
                return;
            }

            output.CopyFrom(src);
            int n = output.Count;
            float phase   = phaseInput.Value;
            float stagger = staggerInput.Value;
            // The floor stops Sweep from dividing by zero; Envelope and Rise clamp again with
            // their own ranges.
            float width   = Mathf.Max(0.005f, widthInput.Value);
            float edge    = edgeInput.Value;

            WaveMode mode = currentMode.Value;
            for (int i = 0; i < n; i++)
            {
                float s = src.KeyAt(i);
                // Assumes keys run 0..1 along the order; with 11 points a key of 0.5 gives index
                // 5.
                float along = s * (n - 1); // point index along the order

                float f;
                if (mode == WaveMode.Wave)
                {
                    // Stagger is phase per point, so 0.05 puts point 20 one full cycle behind
                    // point 0.
                    float a = phase - along * stagger;
                    float c = 0.5f - 0.5f * Mathf.Cos(a * Mathf.PI * 2f);
                    // Edge here is softness: 1 keeps the cosine, 0 makes a near-binary strobe.
                    f = edge >= 0.999f ? c : Mathf.Lerp(c >= 0.5f ? 1f : 0f, c, Mathf.Clamp01(edge));
                }
                else if (mode == WaveMode.Sweep)
                {
                    // Only the fractional part of phase places the pulse, so phase 2.3 and 0.3
                    // both centre it at key 0.3.
                    float dist = Mathf.Abs(phase - Mathf.Floor(phase) - s);
                    // Takes the shorter way round the 0..1 ring, so phase 0.95 still reaches a
                    // point at key 0.02 (distance 0.07).
                    dist = Mathf.Min(dist, 1f - dist); // wrap around the cloud
                    f = Falloff(dist / width, edge);
                }
                else if (mode == WaveMode.Envelope)
                {
                    // Capped at 0.95 so the decay span 1 - attack never reaches zero in the
                    // division below.
                    float attack = Mathf.Clamp(width, 0.005f, 0.95f);
                    float a = phase - along * stagger;
                    // Gives 0 outside one unit of local phase, so each point fires once as phase
                    // passes it and not again.
                    if (a < 0f || a >= 1f) f = 0f;
                    else if (a < attack) f = a / attack;
                    else
                    {
                        // With attack 0.2 and a 0.6, t is 0.5 and the weight 0.25.
                        float t = (a - attack) / (1f - attack);
                        f = (1f - t) * (1f - t); // ease-out decay
                    }
                }
                else // Rise
                {
                    // 0 → 1 across the first stretch, held at 1 after it.
                    float rise = Mathf.Clamp(width, 0.005f, 1f);
                    // Never falls back: any t at or past rise stays 1, so raising phase reveals
                    // points in order and lowering it hides them.
                    float t = phase - along * stagger;
                    f = t <= 0f ? 0f : Mathf.Clamp01(t / rise);
                }
                output.Weight[i] = f;
            }

            // Marks weights valid; CopyFrom may have brought over a cloud whose flag was false.
            output.HasWeight = true;
        }

        public override void InitCustomUI()
        {
            var modeDropdown = ModuleUIHelper.CreateEnumDropdown(currentMode, this);
            GeneratedNode.AddContent(modeDropdown);
            ControlEndpointAnchors.Register(this, "mode", modeDropdown);

            previewContainer = NodePreviewUI.CreateContainer(this);
            GeneratedNode.AddContent(previewContainer);
        }

        private void LateUpdate()
        {
            if (previewContainer == null || !NodePreviewUI.ShouldTick(this)) return;
            if (preview == null) preview = new MiniPreviewRenderer();
            // Draws the output of the last Update, so the preview shows exactly what is sent
            // downstream.
            preview.RenderPoints(output, 0.3f);
            NodePreviewUI.SetTexture(previewContainer, preview.Texture);
        }

        /// <summary>
        /// <inheritdoc/>
        /// </summary>
        public override void RefreshFromData()
        {
            ApplyDataToWrappers();
        }

        protected override PolymorphicModuleData GetDerivedModuleData(PolymorphicModuleData md)
        {
            // Fills the passed instance and makes it this module's data, so later loads and
            // refreshes read these values.
            data = (WaveModuleData)md;
            data.mode        = (int)currentMode.Value;
            data.phase       = phaseInput.Value;
            data.stagger     = staggerInput.Value;
            data.width       = widthInput.Value;
            data.edge        = edgeInput.Value;
            return data;
        }

        protected override void OnModuleDestroy()
        {
            preview?.Dispose();
        }
    }
}
