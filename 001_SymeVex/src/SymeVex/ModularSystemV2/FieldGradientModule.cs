/*
 * Turns any render texture into a flow field at half its resolution. Each frame it runs pass 12 of
 * the SRField shader from the source into an RGHalf output. The pass receives a one-texel tap
 * step, a strength in −1..1, and a tangent flag as 1 or 0. Strength can come from the port,
 * slider, MIDI or saved data; it is clamped and mirrored among them. The tangent flag has no port
 * and is set by toggle, MIDI or saved data. The output is announced downstream when it is
 * recreated and is zeroed on disconnect.
 */
using System;
using UniRx;
using UnityEngine;
using UnityEngine.UIElements;

namespace SymeVex.ModularSystemV2
{
    /// <summary>
    /// Turns any RenderTexture into a flow field whose offset is the luma gradient,
    /// rendered at half resolution. A source/middle node of a field chain.
    /// </summary>
    [UIToolkit.NodeCategory("Field", "Field Gradient", "Luma gradient of a video → flow field (refraction-like)", 12, "FieldGradient")]
    public class FieldGradientModule : Module
    {
        /// <summary>
        /// Pass index within the SRField shader. Blit selects the pass by this number.
        /// </summary>
        const int FieldGradientPass = 12;
        /// <summary>
        /// Integer division: 1920×1080 gives 960×540, a 1081-high source gives 540, and a 1-pixel
        /// side stays at 1.
        /// </summary>
        const int ResolutionDivisor = 2;

        [SerializeField] FieldGradientModuleData data;
        Material material;
        RenderTexture outputTexture;

        /// <summary>
        /// Property IDs are looked up once and then reused every frame.
        /// </summary>
        static readonly int TapStepId = Shader.PropertyToID("_TapStep");
        static readonly int StrengthId = Shader.PropertyToID("_Strength");
        static readonly int TangentId = Shader.PropertyToID("_Tangent");

        public RenderTexture OutputTexture => outputTexture;

        [UIToolkit.InputPort("In", "In", 0)]
        public UIToolkit.RenderTextureInput input = new UIToolkit.RenderTextureInput();
        [UIToolkit.InputPort("Strength", "Strength", 1)]
        public UIToolkit.FloatInput strengthInput = new UIToolkit.FloatInput(true);
        [UIToolkit.OutputPort("Flow", "Flow", 0)]
        public UIToolkit.FlowFieldOutput flowOutput = new UIToolkit.FlowFieldOutput();

        public readonly ReactiveProperty<float> currentStrength = new ReactiveProperty<float>(0.3f);
        public readonly ReactiveProperty<bool> currentTangent = new ReactiveProperty<bool>(false);

        [Serializable]
        public class FieldGradientModuleData : PolymorphicModuleData
        {
            public float strength = 0.3f;
            public bool tangent;
        }

        protected override PolymorphicModuleData OnInitializeDerivedModuleData(string id)
        {
            data = new FieldGradientModuleData
            {
                moduleType = ModuleType.Normal,
                moduleID = id,
            };
            Apply(data);
            return data;
        }

        protected override bool TryLoadModuleData(PolymorphicModuleData baseData, string rawJson)
        {
            if (!PolymorphicModuleData.TryCast(baseData, rawJson, out FieldGradientModuleData casted))
                return false;

            data = casted;
            Apply(data);
            moduleData = data;
            return true;
        }

        void Apply(FieldGradientModuleData value)
        {
            // Saved strength outside −1..1 is pulled to the limit, so 1.5 becomes 1.
            currentStrength.Value = Mathf.Clamp(value.strength, -1f, 1f);
            currentTangent.Value = value.tangent;
            strengthInput.Value = currentStrength.Value;
        }

        protected override void SetupEvent()
        {
            // Without the shader, material stays null and Update returns early. No output is ever
            // allocated or published.
            var sr = Resources.Load<Shader>("SRField");
            if (sr == null)
                Debug.LogError("[FieldGradient] Resources/SRField shader was not found.");
            else
                material = new Material(sr);

            // Clamps port values to −1..1. If clamping changed a value, the clamped value is
            // written back to the port.
            strengthInput.OnFloatChanged.Subscribe(v =>
            {
                float clamped = Mathf.Clamp(v, -1f, 1f);
                currentStrength.Value = clamped;
                if (!Mathf.Approximately(clamped, v))
                    strengthInput.Value = clamped;
            }).AddTo(this);
            currentStrength.Subscribe(v => strengthInput.Value = v).AddTo(this);

            // A disconnect fills the output with zeros but keeps it allocated and published.
            input.OnDisconnect.Subscribe(_ => ClearOutput()).AddTo(this);
        }

        void Update()
        {
            RenderTexture source = input.Value;
            if (material == null || source == null)
                return;

            // Resizes first, because the tap step depends on the output's size.
            EnsureOutput(source.width, source.height);
            // One output texel in UV units. At 960×540 this is about 0.00104 by 0.00185.
            material.SetVector(TapStepId, new Vector4(1f / outputTexture.width, 1f / outputTexture.height, 0f, 0f));
            material.SetFloat(StrengthId, currentStrength.Value);
            // The shader receives the flag as a float: 1 for on, 0 for off.
            material.SetFloat(TangentId, currentTangent.Value ? 1f : 0f);
            // Blit scales the full-size source into the half-size output.
            Graphics.Blit(source, outputTexture, material, FieldGradientPass);
        }

        void EnsureOutput(int sourceWidth, int sourceHeight)
        {
            int width = Mathf.Max(1, sourceWidth / ResolutionDivisor);
            int height = Mathf.Max(1, sourceHeight / ResolutionDivisor);
            // Reallocates only on a size change, so downstream sees a new FlowField only then.
            if (outputTexture != null && outputTexture.width == width && outputTexture.height == height)
                return;

            ReleaseOutput();
            outputTexture = new RenderTexture(width, height, 0, RenderTextureFormat.RGHalf)
            {
                filterMode = FilterMode.Bilinear,
                wrapMode = TextureWrapMode.Clamp,
                name = "FieldGradient Flow",
            };
            outputTexture.Create();
            flowOutput.OnNext(new FlowField(outputTexture));
        }

        void ClearOutput()
        {
            if (outputTexture == null)
                return;
            // Restores the previous active target after the clear.
            var previous = RenderTexture.active;
            RenderTexture.active = outputTexture;
            GL.Clear(true, true, Color.clear);
            RenderTexture.active = previous;
        }

        public override void InitCustomUI()
        {
            var root = new VisualElement();

            var strengthSlider = UIToolkit.ModuleUIHelper.CreateSlider(currentStrength, this, -1f, 1f);
            strengthSlider.label = "Strength";
            root.Add(strengthSlider);
            // MIDI 0..1 maps to −1..1: 0.5 gives 0 and 0.75 gives 0.5.
            RegisterMidiControl("strength", v => currentStrength.Value = Mathf.Lerp(-1f, 1f, v), strengthSlider);
            var tangentToggle = UIToolkit.ModuleUIHelper.CreateToggle(currentTangent, this, "Tangent");
            root.Add(tangentToggle);
            // A MIDI value above the midpoint turns tangent on.
            RegisterMidiControl("tangent", v => currentTangent.Value = v > 0.5f, tangentToggle);

            GeneratedNode.AddContent(root);
        }

        protected override PolymorphicModuleData GetDerivedModuleData(PolymorphicModuleData md)
        {
            // Throws if md is not FieldGradientModuleData. Otherwise it stores the current
            // strength and tangent for saving.
            data = (FieldGradientModuleData)md;
            data.strength = currentStrength.Value;
            data.tangent = currentTangent.Value;
            return data;
        }

        void ReleaseOutput()
        {
            if (outputTexture == null)
                return;

            // Frees the GPU storage before destroying the object and dropping the reference.
            outputTexture.Release();
            Destroy(outputTexture);
            outputTexture = null;
        }

        protected override void OnModuleDestroy()
        {
            ReleaseOutput();
            // The material exists only if SetupEvent found the shader.
            if (material != null)
                Destroy(material);
            input.Dispose();
            strengthInput.Dispose();
        }
    }
}
