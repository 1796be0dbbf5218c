/*
 * Keeps a flow field that feeds back on itself across frames. Each Update runs one pass of the
 * SRField shader that reads the previous state and the incoming flow, writes into the other of two
 * state textures, and copies the result into an output texture published on the Out port. The two
 * states swap roles every frame, and a reset flag reseeds both from the input. Momentum and rate
 * pass between ports, reactive properties, sliders, MIDI and saved data, and are clamped wherever
 * they enter. Nothing renders until SetupEvent has created the material.
 */
using SymeVex.UIToolkit;
using UniRx;
using UnityEngine;
using UnityEngine.UIElements;

namespace SymeVex.ModularSystemV2
{
    [NodeCategory(
        category: "Field",
        label: "Field Advect",
        description: "Advects a flow field by itself (semi-fluid inertia)",
        order: 14,
        "FieldAdvect")]
    public class FieldAdvectModule : Module
    {
        /// <summary>
        /// Index of the feedback pass in the SRField shader; it has to match a pass in that shader.
        /// </summary>
        private const int FieldAdvectPass = 14;
        private const float MaxRate = 2.0f;
        /// <summary>
        /// Cap on the momentum sent to the shader, which sits below the 0..1 range allowed
        /// elsewhere, so a momentum of 1 reaches the pass as 0.98.
        /// </summary>
        private const float MaxMomentum = 0.98f;

        private static readonly int StateTexId = Shader.PropertyToID("_StateTex");
        private static readonly int DeltaTimeId = Shader.PropertyToID("_DeltaTime");
        private static readonly int RateId = Shader.PropertyToID("_Rate");
        private static readonly int MomentumId = Shader.PropertyToID("_Momentum");

        [InputPort("Flow", "Flow", 0)]
        public FlowFieldInput flowInput = new FlowFieldInput();
        [InputPort("Momentum", "Momentum", 1)]
        public FloatInput momentumInput = new FloatInput(true);
        [InputPort("Rate", "Rate", 2)]
        public FloatInput rateInput = new FloatInput(true);
        [InputPort("Reset", "Reset", 3)]
        public TriggerInput reset = new TriggerInput(true);

        [OutputPort("Out", "Out", 0)]
        public FlowFieldOutput flowOutput = new FlowFieldOutput();

        public readonly ReactiveProperty<float> currentMomentum = new ReactiveProperty<float>(0.9f);
        public readonly ReactiveProperty<float> currentRate = new ReactiveProperty<float>(1.0f);
        public RenderTexture OutputTexture => outputTexture;

        [System.Serializable]
        public class FieldAdvectModuleData : PolymorphicModuleData
        {
            public float momentum = 0.9f;
            public float rate = 1.0f;
        }

        [SerializeField] private FieldAdvectModuleData data;
        private Material material;
        private RenderTexture stateA;
        private RenderTexture stateB;
        private RenderTexture outputTexture;
        private FlowField trackedField;
        /// <summary>
        /// Picks which state is read this frame; the other state is written, then the flag flips.
        /// </summary>
        private bool readFromA = true;
        /// <summary>
        /// Starts true so the first frame that has textures seeds both states from the input before
        /// any pass runs.
        /// </summary>
        private bool resetRequested = true;

        protected override PolymorphicModuleData OnInitializeDerivedModuleData(string id)
        {
            data = new FieldAdvectModuleData { moduleType = ModuleType.Normal, moduleID = id };
            Apply(data);
            return data;
        }

        /// <summary>
        /// Returns false and leaves state untouched when the payload is not this data type; on
        /// success the state is reseeded on the next frame.
        /// </summary>
        protected override bool TryLoadModuleData(PolymorphicModuleData baseData, string rawJson)
        {
            if (!PolymorphicModuleData.TryCast(baseData, rawJson, out FieldAdvectModuleData loaded)) return false;
            data = loaded;
            Apply(data);
            moduleData = data;
            resetRequested = true;
            return true;
        }

        /// <summary>
        /// Clamps saved values before use, e.g. a rate of 3 becomes 2 and a momentum of -0.1
        /// becomes 0, and copies them to the ports.
        /// </summary>
        private void Apply(FieldAdvectModuleData value)
        {
            currentMomentum.Value = Mathf.Clamp01(value.momentum);
            currentRate.Value = Mathf.Clamp(value.rate, 0f, MaxRate);
            momentumInput.Value = currentMomentum.Value;
            rateInput.Value = currentRate.Value;
        }

        protected override void SetupEvent()
        {
            Shader shader = Resources.Load<Shader>("SRField");
            if (shader == null) Debug.LogError("[FieldAdvect] Resources/SRField shader was not found.");
            else material = new Material(shader);

            // The explicit write-back covers a clamped value that equals the current one:
            // ReactiveProperty skips equal values, so the subscription below would not fire and
            // the port would keep the out-of-range number.
            momentumInput.OnFloatChanged.Subscribe(v =>
            {
                float clamped = Mathf.Clamp01(v);
                currentMomentum.Value = clamped;
                if (!Mathf.Approximately(clamped, v)) momentumInput.Value = clamped;
            }).AddTo(this);
            currentMomentum.Subscribe(v => momentumInput.Value = v).AddTo(this);

            rateInput.OnFloatChanged.Subscribe(v =>
            {
                float clamped = Mathf.Clamp(v, 0f, MaxRate);
                currentRate.Value = clamped;
                if (!Mathf.Approximately(clamped, v)) rateInput.Value = clamped;
            }).AddTo(this);
            currentRate.Subscribe(v => rateInput.Value = v).AddTo(this);

            reset.OnTriggerChanged.Subscribe(_ => resetRequested = true).AddTo(this);
            // Losing the input blanks the output and forces a reseed once a field arrives again.
            flowInput.OnDisconnect.Subscribe(_ =>
            {
                trackedField = null;
                resetRequested = true;
                ClearOutput();
            }).AddTo(this);
            // Only a switch from one non-null field to a different one requests a reseed; a repeat
            // of the same instance is ignored, and the first field after null is only recorded.
            flowInput.OnFlowFieldChanged.Subscribe(f =>
            {
                if (ReferenceEquals(f, trackedField)) return;
                bool changedFromExisting = trackedField != null && f != null;
                trackedField = f;
                if (changedFromExisting) resetRequested = true;
            }).AddTo(this);
        }

        private void Update()
        {
            FlowField input = flowInput.Value;
            // With no material or no input texture, nothing renders and the output keeps its last
            // contents.
            if (material == null || input == null || input.Texture == null) return;

            // Recreating the textures sets resetRequested, so after a resize the states are
            // reseeded in this same call.
            EnsureTextures(input.Width, input.Height);
            if (resetRequested)
            {
                Graphics.Blit(input.Texture, stateA);
                Graphics.Blit(input.Texture, stateB);
                resetRequested = false;
            }

            // Ping-pong example: while readFromA is true, the pass reads stateA and writes stateB;
            // on the next frame it reads stateB and writes stateA.
            RenderTexture read = readFromA ? stateA : stateB;
            RenderTexture write = readFromA ? stateB : stateA;
            material.SetTexture(StateTexId, read);
            material.SetFloat(DeltaTimeId, Time.deltaTime);
            material.SetFloat(RateId, currentRate.Value);
            material.SetFloat(MomentumId, Mathf.Min(currentMomentum.Value, MaxMomentum));
            // The input is the Blit source and the previous state is bound as _StateTex, so the
            // pass gets both.
            Graphics.Blit(input.Texture, write, material, FieldAdvectPass);
            readFromA = !readFromA;
            // Downstream modules read one fixed texture, even though the written state alternates.
            Graphics.Blit(write, outputTexture);
        }

        private void EnsureTextures(int width, int height)
        {
            // Checking only stateA is enough because all three textures are created and released
            // together.
            if (stateA != null && stateA.width == width && stateA.height == height) return;
            ReleaseTextures();
            stateA = CreateFieldTexture(width, height, "FieldAdvect State A");
            stateB = CreateFieldTexture(width, height, "FieldAdvect State B");
            outputTexture = CreateFieldTexture(width, height, "FieldAdvect Output");
            readFromA = true;
            resetRequested = true;
            // The old output was destroyed, so downstream receives a new FlowField that wraps the
            // replacement texture.
            flowOutput.OnNext(new FlowField(outputTexture));
        }

        private static RenderTexture CreateFieldTexture(int width, int height, string name)
        {
            RenderTexture texture = new RenderTexture(width, height, 0, RenderTextureFormat.RGHalf)
            {
                filterMode = FilterMode.Bilinear,
                wrapMode = TextureWrapMode.Clamp,
                name = name
            };
            texture.Create();
            return texture;
        }

        /// <summary>
        /// Restores the previously active render target after clearing to zero; does nothing before
        /// any textures exist.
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

            var momentumSlider = ModuleUIHelper.CreateSlider(currentMomentum, this, 0f, 1f);
            momentumSlider.label = "Momentum";
            container.Add(momentumSlider);
            RegisterMidiControl("momentum", v => currentMomentum.Value = Mathf.Clamp01(v), momentumSlider);

            var rateSlider = ModuleUIHelper.CreateSlider(currentRate, this, 0f, MaxRate);
            rateSlider.label = "Rate";
            container.Add(rateSlider);
            // Maps MIDI 0..1 onto 0..MaxRate, e.g. 0.5 gives a rate of 1.
            RegisterMidiControl("rate", v => currentRate.Value = Mathf.Lerp(0f, MaxRate, v), rateSlider);

            var resetButton = ModuleUIHelper.CreateButton("Reset", () => resetRequested = true);
            container.Add(resetButton);
            // Any MIDI value above 0.5 counts as a press.
            RegisterMidiControl("reset", v => { if (v > 0.5f) resetRequested = true; }, resetButton);
            GeneratedNode.AddContent(container);
        }

        protected override PolymorphicModuleData GetDerivedModuleData(PolymorphicModuleData md)
        {
            data = (FieldAdvectModuleData)md;
            data.momentum = currentMomentum.Value;
            data.rate = currentRate.Value;
            return data;
        }

        private void ReleaseTextures()
        {
            ReleaseTexture(ref stateA);
            ReleaseTexture(ref stateB);
            ReleaseTexture(ref outputTexture);
        }

        /// <summary>
        /// Nulls the caller's field through ref, so EnsureTextures later treats that texture as
        /// missing.
        /// </summary>
        private void ReleaseTexture(ref RenderTexture texture)
        {
            if (texture == null) return;
            texture.Release();
            Object.Destroy(texture);
            texture = null;
        }

        protected override void OnModuleDestroy()
        {
            ReleaseTextures();
            if (material != null) Object.Destroy(material);
            flowInput.Dispose();
            momentumInput.Dispose();
            rateInput.Dispose();
            reset.Dispose();
        }
    }
}
