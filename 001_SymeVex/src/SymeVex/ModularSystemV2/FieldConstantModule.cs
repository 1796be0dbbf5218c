/*
 * Produces a flow field that holds the same vector everywhere, built from an angle in degrees and
 * a signed strength. Each Update turns these into a vector, passes it to one SRField shader pass,
 * and renders into a fixed 8 by 8 two-channel texture that is created once and published on the
 * Flow port. Angle and strength pass between ports, reactive properties, sliders, MIDI and saved
 * data. Strength is clamped to -2..2 wherever it enters, while angle from ports or saved data is
 * left unclamped.
 */
using SymeVex.UIToolkit;
using UniRx;
using UnityEngine;
using UnityEngine.UIElements;

namespace SymeVex.ModularSystemV2
{
    [NodeCategory(
        category: "Field",
        label: "Field Constant",
        description: "Uniform flow field from angle and strength",
        order: 7,
        "FieldConstant")]
    public class FieldConstantModule : Module
    {
        /// <summary>
        /// Index of the constant-field pass in the SRField shader.
        /// </summary>
        private const int ConstantFieldPass = 8;
        /// <summary>
        /// Side length of the output; it does not depend on any input.
        /// </summary>
        private const int TextureSize = 8;

        [InputPort("Angle", "Angle", 0)]
        public FloatInput angleInput = new FloatInput(true);
        [InputPort("Strength", "Strength", 1)]
        public FloatInput strengthInput = new FloatInput(true);

        [OutputPort("Flow", "Flow", 0)]
        public FlowFieldOutput flowOutput = new FlowFieldOutput();

        public readonly ReactiveProperty<float> currentAngle = new ReactiveProperty<float>(0f);
        public readonly ReactiveProperty<float> currentStrength = new ReactiveProperty<float>(0.2f);

        [System.Serializable]
        public class FieldConstantModuleData : PolymorphicModuleData
        {
            public float angle;
            public float strength = 0.2f;
        }

        [SerializeField] private FieldConstantModuleData data;
        private Material material;
        private RenderTexture outputTexture;

        protected override PolymorphicModuleData OnInitializeDerivedModuleData(string id)
        {
            data = new FieldConstantModuleData { moduleType = ModuleType.Normal, moduleID = id };
            Apply(data);
            return data;
        }

        protected override bool TryLoadModuleData(PolymorphicModuleData baseData, string rawJson)
        {
            if (!PolymorphicModuleData.TryCast(baseData, rawJson, out FieldConstantModuleData loaded)) return false;
            data = loaded;
            Apply(data);
            moduleData = data;
            return true;
        }

        /// <summary>
        /// Angle passes through unchanged; strength is clamped, so a saved 3 becomes 2.
        /// </summary>
        private void Apply(FieldConstantModuleData value)
        {
            currentAngle.Value = value.angle;
            currentStrength.Value = Mathf.Clamp(value.strength, -2f, 2f);
            angleInput.Value = currentAngle.Value;
            strengthInput.Value = currentStrength.Value;
        }

        protected override void SetupEvent()
        {
            Shader shader = Resources.Load<Shader>("SRField");
            if (shader == null) Debug.LogError("[FieldConstant] Resources/SRField shader was not found.");
            else material = new Material(shader);

            // Angle is forwarded unclamped, so port values outside the slider's -180..180 still
            // reach the vector.
            angleInput.OnFloatChanged.Subscribe(v => currentAngle.Value = v).AddTo(this);
            currentAngle.Subscribe(v => angleInput.Value = v).AddTo(this);

            // The clamped strength is written back to the port because an unchanged property would
            // not echo it.
            strengthInput.OnFloatChanged.Subscribe(v =>
            {
                float clamped = Mathf.Clamp(v, -2f, 2f);
                currentStrength.Value = clamped;
                if (!Mathf.Approximately(clamped, v)) strengthInput.Value = clamped;
            }).AddTo(this);
            currentStrength.Subscribe(v => strengthInput.Value = v).AddTo(this);
        }

        private void Update()
        {
            if (material == null) return;
            EnsureOutput();
            // Example: angle 90 with strength 0.2 gives about (0, 0.2); a negative strength
            // reverses direction, so -180 with 2 and 0 with -2 both give about (-2, 0).
            float radians = currentAngle.Value * Mathf.Deg2Rad;
            Vector2 value = new Vector2(Mathf.Cos(radians), Mathf.Sin(radians)) * currentStrength.Value;
            material.SetVector("_FieldValue", new Vector4(value.x, value.y, 0f, 0f));
            // No source texture is bound, so the vector reaches the pass only through _FieldValue;
            // this re-render happens every frame.
            Graphics.Blit(null, outputTexture, material, ConstantFieldPass);
        }

        private void EnsureOutput()
        {
            // Created once and never resized, so the published FlowField stays valid until the
            // module is destroyed.
            if (outputTexture != null) return;
            outputTexture = new RenderTexture(TextureSize, TextureSize, 0, RenderTextureFormat.RGHalf)
            {
                filterMode = FilterMode.Bilinear,
                wrapMode = TextureWrapMode.Clamp,
                name = "FieldConstant Flow"
            };
            outputTexture.Create();
            flowOutput.OnNext(new FlowField(outputTexture));
        }

        public override void InitCustomUI()
        {
            var container = new VisualElement();
            var angleSlider = ModuleUIHelper.CreateSlider(currentAngle, this, -180f, 180f);
            angleSlider.label = "Angle";
            container.Add(angleSlider);
            // MIDI 0..1 spans -180..180, e.g. 0.5 gives 0 and 0.75 gives 90.
            RegisterMidiControl("angle", v => currentAngle.Value = Mathf.Lerp(-180f, 180f, v), angleSlider);
            var strengthSlider = ModuleUIHelper.CreateSlider(currentStrength, this, -2f, 2f);
            strengthSlider.label = "Strength";
            container.Add(strengthSlider);
            // MIDI 0 gives a strength of -2, 0.5 gives 0, and 1 gives 2.
            RegisterMidiControl("strength", v => currentStrength.Value = Mathf.Lerp(-2f, 2f, v), strengthSlider);
            GeneratedNode.AddContent(container);
        }

        /// <summary>
        /// Writes the current angle and strength into the given data object and keeps that object
        /// as this module's data.
        /// </summary>
        protected override PolymorphicModuleData GetDerivedModuleData(PolymorphicModuleData md)
        {
            data = (FieldConstantModuleData)md;
            data.angle = currentAngle.Value;
            data.strength = currentStrength.Value;
            return data;
        }

        protected override void OnModuleDestroy()
        {
            if (outputTexture != null)
            {
                outputTexture.Release();
                Object.Destroy(outputTexture);
                outputTexture = null;
            }
            if (material != null) Object.Destroy(material);
            angleInput.Dispose();
            strengthInput.Dispose();
        }
    }
}
