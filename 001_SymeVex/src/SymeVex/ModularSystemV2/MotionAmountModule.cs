/*
 * Reduces a flow field to a single number on the Amount port. Every third frame, the field is
 * rendered through one SRField pass into a 16×16 texture, which is then handed to an RTProbe. Each
 * Update publishes the red channel of the probe's Latest color, but only when it differs from the
 * last value sent. The gain, clamped to 0–10, is passed to the shader and is the only saved
 * setting. Disconnecting the flow port publishes 0.
 */
using System;
using SymeVex.UIToolkit;
using UniRx;
using UnityEngine;
using UnityEngine.UIElements;

namespace SymeVex.ModularSystemV2
{
    [NodeCategory(
        "Field",
        "Motion Amount",
        "Average flow strength → value",
        6,
        "MotionAmount",
        false,
        null
    )]
    public class MotionAmountModule : Module
    {
        /// <summary>
        /// Pass index handed to Graphics.Blit to choose the SRField pass that writes the magnitude
        /// texture.
        /// </summary>
        private const int MagnitudePass = 7;
        /// <summary>
        /// This sets both the probe size and the magnitude texture size, so a field of any size is
        /// drawn down to 16×16 by the blit.
        /// </summary>
        private const int ProbeSize = 16;

        [SerializeField] private MotionAmountModuleData data;
        public readonly ReactiveProperty<float> currentGain = new ReactiveProperty<float>(3f);

        private Material material;
        private RenderTexture magnitudeTexture;
        private RTProbe probe;
        /// <summary>
        /// Starting at -1 guarantees the first real amount, including 0, differs from it and gets
        /// sent.
        /// </summary>
        private float publishedAmount = -1f;

        [InputPort(uniqueId: "Flow", displayName: "Flow", index: 0)]
        public FlowFieldInput flowInput = new FlowFieldInput();

        [OutputPort(uniqueId: "Amount", displayName: "Amount", index: 0)]
        public FloatOutput amountOutput = new FloatOutput();

        [Serializable]
        public class MotionAmountModuleData : PolymorphicModuleData
        {
            public float gain = 3f;
        }

        protected override PolymorphicModuleData OnInitializeDerivedModuleData(string id)
        {
            data = new MotionAmountModuleData
            {
                moduleType = ModuleType.Normal,
                moduleID = id
            };
            Apply(data);
            return data;
        }

        protected override bool TryLoadModuleData(PolymorphicModuleData baseData, string rawJson)
        {
            if (!TryCast(baseData, rawJson, out MotionAmountModuleData loaded)) return false;
            data = loaded;
            Apply(data);
            moduleData = data;
            return true;
        }

        private void Apply(MotionAmountModuleData value)
        {
            // Only currentGain is set here, because this module has no gain port to mirror.
            currentGain.Value = Mathf.Clamp(value.gain, 0f, 10f);
        }

        protected override void SetupEvent()
        {
            var shader = Resources.Load<Shader>("SRField");
            if (shader == null)
            {
                Debug.LogError("[MotionAmount] Resources/SRField shader was not found.");
            }
            else
            {
                material = new Material(shader);
            }

            probe = new RTProbe(ProbeSize);

            // The property clamps itself: a value of 12 from the slider or MIDI is rewritten to
            // 10. The follow-up notification carrying 10 then passes the check without writing
            // again.
            currentGain.Subscribe(v =>
            {
                float clamped = Mathf.Clamp(v, 0f, 10f);
                if (!Mathf.Approximately(clamped, v)) currentGain.Value = clamped;
            }).AddTo(this);

            // This goes through PublishAmount, so if 0 was already the last value sent, nothing
            // new is emitted.
            flowInput.OnDisconnect.Subscribe(_ => PublishAmount(0f)).AddTo(this);
        }

        private void Update()
        {
            FlowField current = flowInput.Value;
            if (material == null || current == null || current.Texture == null) return;
            EnsureMagnitudeTexture();

            // Sampling happens only on frames whose count divides by 3, such as 3, 6 and 9. The
            // frames in between reuse the probe's last result.
            if (Time.frameCount % 3 == 0)
            {
                material.SetFloat("_Gain", currentGain.Value);
                Graphics.Blit(current.Texture, magnitudeTexture, material, MagnitudePass);
                probe.Tick(magnitudeTexture, null, null);
            }

            // This runs on every frame, but PublishAmount drops repeats, so frames between samples
            // normally emit nothing.
            PublishAmount(probe.Latest.r);
        }

        private void PublishAmount(float amount)
        {
            // Values within Mathf.Approximately's tolerance of the last sent amount are dropped.
            if (Mathf.Approximately(amount, publishedAmount)) return;
            publishedAmount = amount;
            amountOutput.OnNext(amount);
        }

        private void EnsureMagnitudeTexture()
        {
            // The texture has a fixed size, so it is created once and never rebuilt when the field
            // size changes.
            if (magnitudeTexture != null) return;
            magnitudeTexture = new RenderTexture(ProbeSize, ProbeSize, 0, RenderTextureFormat.ARGB32)
            {
                filterMode = FilterMode.Bilinear,
                wrapMode = TextureWrapMode.Clamp,
                name = "MotionAmount Magnitude"
            };
            magnitudeTexture.Create();
        }

        public override void InitCustomUI()
        {
            var root = new VisualElement();

            var gainSlider = ModuleUIHelper.CreateSlider(currentGain, this, 0f, 10f);
            gainSlider.label = "Gain";
            root.Add(gainSlider);
            // MIDI 0 to 1 maps linearly onto the gain range, so 0.3 gives 3.
            RegisterMidiControl("gain", v => currentGain.Value = Mathf.Lerp(0f, 10f, v), gainSlider);

            GeneratedNode.AddContent(root);
        }

        protected override PolymorphicModuleData GetDerivedModuleData(PolymorphicModuleData md)
        {
            // The cast throws if md is not this module's data type.
            data = (MotionAmountModuleData)md;
            data.gain = currentGain.Value;
            return data;
        }

        protected override void OnModuleDestroy()
        {
            if (magnitudeTexture != null)
            {
                magnitudeTexture.Release();
                UnityEngine.Object.Destroy(magnitudeTexture);
                magnitudeTexture = null;
            }
            if (material != null) UnityEngine.Object.Destroy(material);
            // The probe is null-checked because it exists only once SetupEvent has run.
            probe?.Dispose();
            flowInput.Dispose();
        }
    }
}
