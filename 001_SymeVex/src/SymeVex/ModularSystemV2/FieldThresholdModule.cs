/*
 * Runs an incoming flow field through the threshold pass of the SRField shader, controlled by
 * threshold, softness and invert values. These values are reactive properties: Apply loads and
 * clamps them, SetupEvent mirrors the two float values with their ports, InitCustomUI edits them,
 * and GetDerivedModuleData saves them. Each frame Update renders the input into an output texture
 * of matching size. EnsureOutput publishes a new FlowField only when that texture is created or
 * resized, and disconnecting the Flow input clears it.
 */
using System;
using SymeVex.UIToolkit;
using UniRx;
using UnityEngine;
using UnityEngine.UIElements;

namespace SymeVex.ModularSystemV2
{
    [NodeCategory("Field", "Field Threshold", "Gates a flow field by speed", 10, "FieldThreshold")]
    public class FieldThresholdModule : Module
    {
        /// <summary>
        /// IDs looked up once for the three shader properties that are set every frame.
        /// </summary>
        private static readonly int ThresholdId = Shader.PropertyToID("_Threshold");
        private static readonly int SoftnessId = Shader.PropertyToID("_Softness");
        private static readonly int InvertId = Shader.PropertyToID("_Invert");
        /// <summary>
        /// Shader pass index for this module; the shapes and smooth modules use other passes of the
        /// same shader.
        /// </summary>
        private const int FieldThresholdPass = 11;

        [SerializeField] private FieldThresholdModuleData data;

        [InputPort("Flow", "Flow", 0)]
        public FlowFieldInput flowInput = new();

        [InputPort("Threshold", "Threshold", 1)]
        public FloatInput thresholdInput = new(true);

        [InputPort("Softness", "Softness", 2)]
        public FloatInput softnessInput = new(true);

        [OutputPort("Out", "Out", 0)]
        public FlowFieldOutput flowOutput = new();

        public readonly ReactiveProperty<float> currentThreshold = new(0.1f);
        public readonly ReactiveProperty<float> currentSoftness = new(0.1f);
        /// <summary>
        /// Invert has no input port; it changes only through saved data, the toggle or its MIDI
        /// control.
        /// </summary>
        public readonly ReactiveProperty<bool> currentInvert = new(false);

        /// <summary>
        /// Null until the first frame that has a valid input.
        /// </summary>
        public RenderTexture OutputTexture => outputTexture;

        private Material material;
        private RenderTexture outputTexture;

        [Serializable]
        public class FieldThresholdModuleData : PolymorphicModuleData
        {
            public float threshold = 0.1f;
            public float softness = 0.1f;
            public bool invert;
        }

        protected override PolymorphicModuleData OnInitializeDerivedModuleData(string id)
        {
            data = new FieldThresholdModuleData
            {
                moduleType = ModuleType.Normal,
                moduleID = id
            };
            Apply(data);
            return data;
        }

        protected override bool TryLoadModuleData(PolymorphicModuleData baseData, string rawJson)
        {
            if (!PolymorphicModuleData.TryCast(baseData, rawJson, out FieldThresholdModuleData loaded))
            {
                return false;
            }

            data = loaded;
            Apply(data);
            moduleData = data;
            return true;
        }

        private void Apply(FieldThresholdModuleData value)
        {
            // Threshold and softness are clamped to 0..1, and invert is taken as stored.
            currentThreshold.Value = Mathf.Clamp01(value.threshold);
            currentSoftness.Value = Mathf.Clamp01(value.softness);
            currentInvert.Value = value.invert;
            // The ports are written too, so they match the clamped properties.
            thresholdInput.Value = currentThreshold.Value;
            softnessInput.Value = currentSoftness.Value;
        }

        protected override void SetupEvent()
        {
            var shader = Resources.Load<Shader>("SRField");
            if (shader == null)
            {
                Debug.LogError("[FieldThreshold] Resources/SRField shader was not found.");
            }
            else
            {
                material = new Material(shader);
            }

            // Both float ports follow one pattern: the value is clamped and stored, and the
            // clamped value is written back only when clamping changed it, so -0.2 becomes 0. The
            // mirror subscriptions end after one round because an equal value triggers no further
            // notification.
            thresholdInput.OnFloatChanged
                .Subscribe(v =>
                {
                    float clamped = Mathf.Clamp01(v);
                    currentThreshold.Value = clamped;
                    if (!Mathf.Approximately(clamped, v))
                    {
                        thresholdInput.Value = clamped;
                    }
                })
                .AddTo(this);
            currentThreshold
                .Subscribe(v => thresholdInput.Value = v)
                .AddTo(this);

            softnessInput.OnFloatChanged
                .Subscribe(v =>
                {
                    float clamped = Mathf.Clamp01(v);
                    currentSoftness.Value = clamped;
                    if (!Mathf.Approximately(clamped, v))
                    {
                        softnessInput.Value = clamped;
                    }
                })
                .AddTo(this);
            currentSoftness
                .Subscribe(v => softnessInput.Value = v)
                .AddTo(this);

            // Clears the output on disconnect, so downstream modules do not keep reading the last
            // gated frame.
            flowInput.OnDisconnect
                .Subscribe(_ => ClearOutput())
                .AddTo(this);
        }

        private void Update()
        {
            FlowField input = flowInput.Value;
            // Without a material or an input texture, the previous output stays untouched.
            if (material == null || input == null || input.Texture == null)
            {
                return;
            }

            // Matches the output size to the input, recreating the texture when the size changes.
            EnsureOutput(input.Width, input.Height);

            material.SetFloat(ThresholdId, currentThreshold.Value);
            material.SetFloat(SoftnessId, currentSoftness.Value);
            // The bool is passed to the shader as 1 or 0.
            material.SetFloat(InvertId, currentInvert.Value ? 1f : 0f);

            // One pass per frame that reads the input and rewrites the whole output texture in
            // place.
            Graphics.Blit(input.Texture, outputTexture, material, FieldThresholdPass);
        }

        private void EnsureOutput(int width, int height)
        {
            if (outputTexture != null && outputTexture.width == width && outputTexture.height == height)
            {
                return;
            }

            ReleaseOutput();
            // The same two-channel half-float format as the textures of the smooth module.
            outputTexture = new RenderTexture(width, height, 0, RenderTextureFormat.RGHalf)
            {
                filterMode = FilterMode.Bilinear,
                wrapMode = TextureWrapMode.Clamp,
                name = "FieldThreshold Output"
            };
            outputTexture.Create();

            // Published only after creation or recreation; between resizes, downstream modules
            // read the same texture.
            flowOutput.OnNext(new FlowField(outputTexture));
        }

        private void ClearOutput()
        {
            if (outputTexture == null)
            {
                return;
            }

            // The active target is saved and restored around the clear, so other rendering keeps
            // its target.
            RenderTexture previous = RenderTexture.active;
            RenderTexture.active = outputTexture;
            GL.Clear(true, true, Color.clear);
            RenderTexture.active = previous;
        }

        public override void InitCustomUI()
        {
            var container = new VisualElement();

            var threshold = ModuleUIHelper.CreateSlider(currentThreshold, this, 0f, 1f);
            threshold.label = "Threshold";
            container.Add(threshold);
            RegisterMidiControl("threshold", v => currentThreshold.Value = Mathf.Clamp01(v), threshold);

            var softness = ModuleUIHelper.CreateSlider(currentSoftness, this, 0f, 1f);
            softness.label = "Softness";
            container.Add(softness);
            RegisterMidiControl("softness", v => currentSoftness.Value = Mathf.Clamp01(v), softness);

            var invert = ModuleUIHelper.CreateToggle(currentInvert, this, "Invert");
            container.Add(invert);
            // A MIDI value above 0.5 turns invert on, and a value of 0.5 or below turns it off.
            RegisterMidiControl("invert", v => currentInvert.Value = v > 0.5f, invert);

            GeneratedNode.AddContent(container);
        }

        protected override PolymorphicModuleData GetDerivedModuleData(PolymorphicModuleData md)
        {
            // Throws InvalidCastException for data of another type; otherwise all three saved
            // fields take the live values.
            data = (FieldThresholdModuleData)md;
            data.threshold = currentThreshold.Value;
            data.softness = currentSoftness.Value;
            data.invert = currentInvert.Value;
            return data;
        }

        private void ReleaseOutput()
        {
            if (outputTexture == null)
            {
                return;
            }

            // Release frees GPU memory, Destroy removes the object, and nulling the field lets
            // EnsureOutput rebuild it.
            outputTexture.Release();
            Destroy(outputTexture);
            outputTexture = null;
        }

        protected override void OnModuleDestroy()
        {
            // Destroys the texture and material made at runtime before the ports are disposed.
            ReleaseOutput();

            if (material != null)
            {
                Destroy(material);
            }

            flowInput.Dispose();
            thresholdInput.Dispose();
            softnessInput.Dispose();
        }
    }
}
