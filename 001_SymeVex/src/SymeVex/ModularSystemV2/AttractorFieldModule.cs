/*
 * Renders a radial flow field from a center point, strength and radius into a quarter-resolution
 * two-channel texture, and publishes it on the Flow port. Each parameter lives in a
 * ReactiveProperty, which is the single value the slider, MIDI, the input port and saved data all
 * read and write. Apply seeds those properties from loaded or fresh data, and SetupEvent links
 * them to the ports and creates the material. Update then pushes the current values into the
 * shared SRField shader and blits pass 15 when it runs.
 */
using System;
using UniRx;
using UnityEngine;
using UnityEngine.UIElements;
using SymeVex.UIToolkit;

namespace SymeVex.ModularSystemV2
{
    [NodeCategory("Field", "Attractor Field", "Radial flow field pulling toward or pushing from a point", 15, "AttractorField")]
    public class AttractorFieldModule : Module
    {
        /// <summary>
        /// Pass index within the SRField shader; the smear module uses pass 13 of the same shader.
        /// </summary>
        private const int AttractorFieldPass = 15;
        /// <summary>
        /// Output is a quarter of the global canvas size on each axis.
        /// </summary>
        private const int ResolutionDivisor = 4;
        private static readonly int CenterId = Shader.PropertyToID("_Center");
        private static readonly int StrengthId = Shader.PropertyToID("_Strength");
        private static readonly int RadiusId = Shader.PropertyToID("_Radius");
        private static readonly int AspectId = Shader.PropertyToID("_Aspect");

        [Serializable]
        public class AttractorFieldModuleData : PolymorphicModuleData
        {
            /// <summary>
            /// Defaults match the ReactiveProperty initial values below, so a fresh node and a
            /// loaded default node look the same.
            /// </summary>
            public float centerX = 0.5f;
            public float centerY = 0.5f;
            public float strength = 0.3f;
            public float radius = 0.4f;
        }

        [SerializeField]
        private AttractorFieldModuleData data;
        private Material material;
        private RenderTexture outputTexture;
        public RenderTexture OutputTexture => outputTexture;

        /// <summary>
        /// These properties are the live state; the data object is only refreshed from them when
        /// GetDerivedModuleData runs.
        /// </summary>
        public readonly ReactiveProperty<float> currentCenterX = new ReactiveProperty<float>(0.5f);
        public readonly ReactiveProperty<float> currentCenterY = new ReactiveProperty<float>(0.5f);
        public readonly ReactiveProperty<float> currentStrength = new ReactiveProperty<float>(0.3f);
        public readonly ReactiveProperty<float> currentRadius = new ReactiveProperty<float>(0.4f);

        [InputPort("X", "X", 0)] public FloatInput xInput = new FloatInput(true);
        [InputPort("Y", "Y", 1)] public FloatInput yInput = new FloatInput(true);
        [InputPort("Strength", "Strength", 2)] public FloatInput strengthInput = new FloatInput(true);
        [InputPort("Radius", "Radius", 3)] public FloatInput radiusInput = new FloatInput(true);
        [OutputPort("Flow", "Flow", 0)] public FlowFieldOutput flowOutput = new FlowFieldOutput();

        /// <summary>
        /// Creates fresh data for a new node and runs Apply, so the properties and ports start from
        /// the data defaults.
        /// </summary>
        protected override PolymorphicModuleData OnInitializeDerivedModuleData(string id)
        {
            data = new AttractorFieldModuleData
            {
                moduleType = ModuleType.Normal,
                moduleID = id,
            };
            Apply(data);
            return data;
        }

        protected override bool TryLoadModuleData(PolymorphicModuleData baseData, string rawJson)
        {
            // On a failed cast it returns false and leaves data, properties and moduleData
            // unchanged.
            if (!PolymorphicModuleData.TryCast<AttractorFieldModuleData>(baseData, rawJson, out var loaded)) return false;
            data = loaded;
            Apply(data);
            // Also stores the loaded object in the base moduleData field, so later saves work on
            // the same instance.
            moduleData = data;
            return true;
        }

        /// <summary>
        /// Clamps saved values into the ranges the UI enforces, e.g. a stored strength of 2.5
        /// becomes 1 and a centerX of -0.2 becomes 0. It then copies them onto the input ports.
        /// </summary>
        private void Apply(AttractorFieldModuleData value)
        {
            currentCenterX.Value = Mathf.Clamp01(value.centerX);
            currentCenterY.Value = Mathf.Clamp01(value.centerY);
            currentStrength.Value = Mathf.Clamp(value.strength, -1f, 1f);
            currentRadius.Value = Mathf.Clamp01(value.radius);
            xInput.Value = currentCenterX.Value;
            yInput.Value = currentCenterY.Value;
            strengthInput.Value = currentStrength.Value;
            radiusInput.Value = currentRadius.Value;
        }

        protected override void SetupEvent()
        {
            // If the shader is missing, material stays null, and Update then returns early, so the
            // node renders nothing and publishes no texture.
            var shader = Resources.Load<Shader>("SRField");
            if (shader == null) Debug.LogError("[AttractorField] Resources/SRField shader was not found.");
            else material = new Material(shader);

            xInput.OnFloatChanged.Subscribe(v =>
            {
                // Clamps incoming port values; when the value was out of range (e.g. 1.4 becomes
                // 1), the clamped value is written back so the port shows what is actually used.
                float c = Mathf.Clamp01(v);
                currentCenterX.Value = c;
                if (!Mathf.Approximately(c, v)) xInput.Value = c;
            }).AddTo(this);
            // Mirrors changes made by the slider or MIDI onto the port; UniRx emits the current
            // value on subscribe, so the port is synced right away.
            currentCenterX.Subscribe(v => xInput.Value = v).AddTo(this);

            yInput.OnFloatChanged.Subscribe(v =>
            {
                float c = Mathf.Clamp01(v);
                currentCenterY.Value = c;
                if (!Mathf.Approximately(c, v)) yInput.Value = c;
            }).AddTo(this);
            currentCenterY.Subscribe(v => yInput.Value = v).AddTo(this);

            strengthInput.OnFloatChanged.Subscribe(v =>
            {
                // Strength is signed: negative and positive values are opposite directions of the
                // same radial flow, limited to [-1, 1].
                float c = Mathf.Clamp(v, -1f, 1f);
                currentStrength.Value = c;
                if (!Mathf.Approximately(c, v)) strengthInput.Value = c;
            }).AddTo(this);
            currentStrength.Subscribe(v => strengthInput.Value = v).AddTo(this);

            radiusInput.OnFloatChanged.Subscribe(v =>
            {
                float c = Mathf.Clamp01(v);
                currentRadius.Value = c;
                if (!Mathf.Approximately(c, v)) radiusInput.Value = c;
            }).AddTo(this);
            currentRadius.Subscribe(v => radiusInput.Value = v).AddTo(this);
        }

        private void Update()
        {
            // Without a material there is nothing to draw, and EnsureOutput is skipped too, so no
            // output texture exists yet.
            if (material == null) return;
            EnsureOutput();
            material.SetVector(CenterId, new Vector4(currentCenterX.Value, currentCenterY.Value, 0f, 0f));
            material.SetFloat(StrengthId, currentStrength.Value);
            material.SetFloat(RadiusId, currentRadius.Value);
            // Aspect is width over height, e.g. 1920/1080 ≈ 1.778; Max(1, …) keeps a zero size
            // from dividing by zero.
            material.SetFloat(AspectId, (float)Mathf.Max(1, GlobalSettings.Instance.Global_x_width) /
                                        Mathf.Max(1, GlobalSettings.Instance.Global_y_height));
            // Blits with no source texture, so the pass builds the field only from the material
            // parameters.
            Graphics.Blit(null, outputTexture, material, AttractorFieldPass);
        }

        /// <summary>
        /// Recreates the output only when the target size changes. With integer division a
        /// 1920×1080 canvas gives 480×270, and widths under 4 fall to 0 and are raised to 1.
        /// </summary>
        private void EnsureOutput()
        {
            int width = Mathf.Max(1, GlobalSettings.Instance.Global_x_width / ResolutionDivisor);
            int height = Mathf.Max(1, GlobalSettings.Instance.Global_y_height / ResolutionDivisor);
            if (outputTexture != null && outputTexture.width == width && outputTexture.height == height) return;
            ReleaseOutput();
            // RGHalf stores two half-float channels per pixel, one for each axis of the flow
            // vector; bilinear filtering lets consumers sample it smoothly at full resolution.
            outputTexture = new RenderTexture(width, height, 0, RenderTextureFormat.RGHalf)
            {
                filterMode = FilterMode.Bilinear,
                wrapMode = TextureWrapMode.Clamp,
                name = "AttractorField Flow"
            };
            outputTexture.Create();
            // A new FlowField is published only when the texture is replaced. Between resizes,
            // downstream nodes keep the same texture reference, and Update redraws into it.
            flowOutput.OnNext(new FlowField(outputTexture));
        }

        public override void InitCustomUI()
        {
            var content = new VisualElement();

            var xs = ModuleUIHelper.CreateSlider(currentCenterX, this, 0f, 1f);
            xs.label = "X";
            content.Add(xs);
            // MIDI values for position and radius are used directly as 0–1 values after clamping.
            RegisterMidiControl("x", (v) => { currentCenterX.Value = Mathf.Clamp01(v); }, xs);

            var ys = ModuleUIHelper.CreateSlider(currentCenterY, this, 0f, 1f);
            ys.label = "Y";
            content.Add(ys);
            RegisterMidiControl("y", (v) => { currentCenterY.Value = Mathf.Clamp01(v); }, ys);

            var strengthSlider = ModuleUIHelper.CreateSlider(currentStrength, this, -1f, 1f);
            strengthSlider.label = "Strength";
            content.Add(strengthSlider);
            // MIDI input in [0, 1] is mapped to the signed range: 0 gives -1, 0.5 gives 0, 1 gives
            // 1.
            RegisterMidiControl("strength", (v) => { currentStrength.Value = Mathf.Lerp(-1f, 1f, v); }, strengthSlider);

            var rs = ModuleUIHelper.CreateSlider(currentRadius, this, 0f, 1f);
            rs.label = "Radius";
            content.Add(rs);
            RegisterMidiControl("radius", (v) => { currentRadius.Value = Mathf.Clamp01(v); }, rs);

            GeneratedNode.AddContent(content);
        }

        /// <summary>
        /// Casts md to this module's data type, so a different data type throws
        /// InvalidCastException. It copies the live property values into it for saving.
        /// </summary>
        protected override PolymorphicModuleData GetDerivedModuleData(PolymorphicModuleData md)
        {
            data = (AttractorFieldModuleData)md;
            data.centerX = currentCenterX.Value;
            data.centerY = currentCenterY.Value;
            data.strength = currentStrength.Value;
            data.radius = currentRadius.Value;
            return data;
        }

        /// <summary>
        /// Release frees the GPU memory and Destroy removes the Unity object; the field is nulled
        /// so EnsureOutput will build a new texture next time.
        /// </summary>
        private void ReleaseOutput()
        {
            if (outputTexture == null) return;
            outputTexture.Release();
            UnityEngine.Object.Destroy(outputTexture);
            outputTexture = null;
        }

        protected override void OnModuleDestroy()
        {
            ReleaseOutput();
            if (material != null) UnityEngine.Object.Destroy(material);
            // Disposes the input ports so their subscriptions end with the node.
            xInput.Dispose();
            yInput.Dispose();
            strengthInput.Dispose();
            radiusInput.Dispose();
        }
    }
}
