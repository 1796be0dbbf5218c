/*
 * Combines two flow fields into one output texture every frame. When both inputs carry textures, a
 * single SRField shader pass takes A as its source and receives B, the mix amount and the mode as
 * material values; it renders at A's size. When only one input is present, that field is copied
 * through unchanged, and with neither present the output keeps its last contents. The output is
 * recreated when its size changes and republished on the Out port. Mode and mix are saved,
 * restored, and clamped when loaded or received on a port.
 */
using SymeVex.UIToolkit;
using UniRx;
using UnityEngine;
using UnityEngine.UIElements;

namespace SymeVex.ModularSystemV2
{
    [NodeCategory(
        category: "Field",
        label: "Field Blend",
        description: "Blends two flow fields (add or lerp)",
        order: 8,
        "FieldBlend")]
    public class FieldBlendModule : Module
    {
        /// <summary>
        /// Index of the blend pass in the SRField shader.
        /// </summary>
        private const int FieldBlendPass = 9;

        public enum BlendMode { Add, Lerp }

        private static readonly int TexBId = Shader.PropertyToID("_TexB");
        private static readonly int MixId = Shader.PropertyToID("_Mix");
        private static readonly int ModeId = Shader.PropertyToID("_Mode");

        [InputPort("A", "A", 0)]
        public FlowFieldInput aInput = new FlowFieldInput();
        [InputPort("B", "B", 1)]
        public FlowFieldInput bInput = new FlowFieldInput();
        [InputPort("Mix", "Mix", 2)]
        public FloatInput mixInput = new FloatInput(true);

        [OutputPort("Out", "Out", 0)]
        public FlowFieldOutput flowOutput = new FlowFieldOutput();

        [Endpoint("mode", "Blend Mode", 0)]
        public readonly ReactiveProperty<BlendMode> currentMode = new ReactiveProperty<BlendMode>(BlendMode.Add);
        public readonly ReactiveProperty<float> currentMix = new ReactiveProperty<float>(1f);

        [System.Serializable]
        public class FieldBlendModuleData : PolymorphicModuleData
        {
            /// <summary>
            /// Stores the BlendMode as an int; Apply maps unknown values back to Add.
            /// </summary>
            public int mode;
            public float mix = 1f;
        }

        [SerializeField] private FieldBlendModuleData data;
        private Material material;
        private RenderTexture outputTexture;

        protected override PolymorphicModuleData OnInitializeDerivedModuleData(string id)
        {
            data = new FieldBlendModuleData { moduleType = ModuleType.Normal, moduleID = id };
            Apply(data);
            return data;
        }

        /// <summary>
        /// Returns false when the payload is not this data type; otherwise the loaded values
        /// replace the current ones.
        /// </summary>
        protected override bool TryLoadModuleData(PolymorphicModuleData baseData, string rawJson)
        {
            if (!PolymorphicModuleData.TryCast(baseData, rawJson, out FieldBlendModuleData loaded)) return false;
            data = loaded;
            Apply(data);
            moduleData = data;
            return true;
        }

        private void Apply(FieldBlendModuleData value)
        {
            // Example: a saved mode of 1 becomes Lerp, while 5 or -1 falls back to Add; mix is
            // clamped to 0..4.
            currentMode.Value = System.Enum.IsDefined(typeof(BlendMode), value.mode) ? (BlendMode)value.mode : BlendMode.Add;
            currentMix.Value = Mathf.Clamp(value.mix, 0f, 4f);
            mixInput.Value = currentMix.Value;
        }

        protected override void SetupEvent()
        {
            Shader shader = Resources.Load<Shader>("SRField");
            if (shader == null) Debug.LogError("[FieldBlend] Resources/SRField shader was not found.");
            else material = new Material(shader);

            // The clamped value is written back because an unchanged property would not echo it to
            // the port.
            mixInput.OnFloatChanged.Subscribe(v =>
            {
                float clamped = Mathf.Clamp(v, 0f, 4f);
                currentMix.Value = clamped;
                if (!Mathf.Approximately(clamped, v)) mixInput.Value = clamped;
            }).AddTo(this);
            currentMix.Subscribe(v => mixInput.Value = v).AddTo(this);

            // A disconnect on either input blanks the output; the next Update redraws it from
            // whatever inputs still carry textures.
            aInput.OnDisconnect.Subscribe(_ => ClearOutput()).AddTo(this);
            bInput.OnDisconnect.Subscribe(_ => ClearOutput()).AddTo(this);
        }

        private void Update()
        {
            if (material == null) return;

            FlowField a = aInput.Value;
            FlowField b = bInput.Value;
            // With a single input, that field passes straight through at its own size.
            if (a == null || a.Texture == null)
            {
                if (b == null || b.Texture == null) return;
                EnsureOutput(b.Width, b.Height);
                Graphics.Blit(b.Texture, outputTexture);
                return;
            }
            if (b == null || b.Texture == null)
            {
                EnsureOutput(a.Width, a.Height);
                Graphics.Blit(a.Texture, outputTexture);
                return;
            }

            // With both inputs, the output takes A's size, so B's size never changes the output
            // texture.
            EnsureOutput(a.Width, a.Height);
            material.SetTexture(TexBId, b.Texture);
            material.SetFloat(MixId, currentMix.Value);
            // The mode goes to the shader as a number: Add is 0 and Lerp is 1.
            material.SetFloat(ModeId, (int)currentMode.Value);
            Graphics.Blit(a.Texture, outputTexture, material, FieldBlendPass);
        }

        /// <summary>
        /// The old output is released first, and the new one is republished so downstream stops
        /// holding the destroyed texture.
        /// </summary>
        private void EnsureOutput(int width, int height)
        {
            if (outputTexture != null && outputTexture.width == width && outputTexture.height == height) return;
            ReleaseOutput();
            outputTexture = new RenderTexture(width, height, 0, RenderTextureFormat.RGHalf)
            {
                filterMode = FilterMode.Bilinear,
                wrapMode = TextureWrapMode.Clamp,
                name = "FieldBlend Output"
            };
            outputTexture.Create();
            flowOutput.OnNext(new FlowField(outputTexture));
        }

        /// <summary>
        /// Clears to zero and restores the previously active render target; does nothing before any
        /// output exists.
        /// </summary>
        private void ClearOutput()
        {
            if (outputTexture == null) return;
            RenderTexture previous = RenderTexture.active;
            RenderTexture.active = outputTexture;
            GL.Clear(true, true, Color.clear);
            RenderTexture.active = previous;
        }

        public override void InitCustomUI()
        {
            var container = new VisualElement();
            var modeField = ModuleUIHelper.CreateEnumDropdown<BlendMode>(currentMode, this);
            container.Add(modeField);
            ControlEndpointAnchors.Register(this, "mode", modeField);
            var mixSlider = ModuleUIHelper.CreateSlider(currentMix, this, 0f, 4f);
            mixSlider.label = "Mix";
            container.Add(mixSlider);
            // MIDI 0..1 spans the full slider range, e.g. 0.25 gives a mix of 1.
            RegisterMidiControl("mix", v => currentMix.Value = Mathf.Lerp(0f, 4f, v), mixSlider);
            GeneratedNode.AddContent(container);
        }

        /// <summary>
        /// Writes the current mode and mix into the given data object and keeps that object as this
        /// module's data.
        /// </summary>
        protected override PolymorphicModuleData GetDerivedModuleData(PolymorphicModuleData md)
        {
            data = (FieldBlendModuleData)md;
            data.mode = (int)currentMode.Value;
            data.mix = currentMix.Value;
            return data;
        }

        private void ReleaseOutput()
        {
            if (outputTexture == null) return;
            outputTexture.Release();
            Object.Destroy(outputTexture);
            outputTexture = null;
        }

        protected override void OnModuleDestroy()
        {
            ReleaseOutput();
            if (material != null) Object.Destroy(material);
            aInput.Dispose();
            bInput.Dispose();
            mixInput.Dispose();
        }
    }
}
