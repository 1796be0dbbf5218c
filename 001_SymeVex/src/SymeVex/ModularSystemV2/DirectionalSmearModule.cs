/*
 * Smears a source video along the lines of a flow field, producing an output texture that matches
 * the source's size and format. It renders with pass 13 of the same SRField shader used by the
 * field modules. The flow texture and a span derived from the length parameter are passed in, and
 * the source is blitted into the output. Length is kept in one ReactiveProperty that the slider,
 * MIDI, input port and saved data all share. When the source port disconnects, the output is
 * cleared to black.
 */
using System;
using UniRx;
using UnityEngine;
using UnityEngine.UIElements;
using SymeVex.UIToolkit;

namespace SymeVex.ModularSystemV2
{
    [NodeCategory("Field", "Directional Smear", "Smear a video along field lines (comb/brush look)", 13, "DirectionalSmear")]
    public class DirectionalSmearModule : Module
    {
        private const int DirectionalSmearPass = 13;
        /// <summary>
        /// Longest smear span in UV units, reached when length is 1.
        /// </summary>
        private const float MaxSpanUv = 0.25f;
        private static readonly int FlowTexId = Shader.PropertyToID("_FlowTex");
        private static readonly int SpanId = Shader.PropertyToID("_Span");

        [Serializable]
        public class DirectionalSmearModuleData : PolymorphicModuleData
        {
            public float length = 0.15f;
        }

        [SerializeField]
        private DirectionalSmearModuleData data;
        private Material material;
        private RenderTexture outputTexture;
        public RenderTexture OutputTexture => outputTexture;

        public readonly ReactiveProperty<float> currentLength = new ReactiveProperty<float>(0.15f);

        [InputPort("Source", "Source", 0)] public RenderTextureInput source = new RenderTextureInput();
        [InputPort("Flow", "Flow", 1)] public FlowFieldInput flowInput = new FlowFieldInput();
        [InputPort("Length", "Length", 2)] public FloatInput lengthInput = new FloatInput(true);
        [OutputPort("Out", "Out", 0)] public RenderTextureOutput output = new RenderTextureOutput();

        protected override PolymorphicModuleData OnInitializeDerivedModuleData(string id)
        {
            data = new DirectionalSmearModuleData
            {
                moduleType = ModuleType.Normal,
                moduleID = id,
            };
            Apply(data);
            return data;
        }

        protected override bool TryLoadModuleData(PolymorphicModuleData baseData, string rawJson)
        {
            if (!PolymorphicModuleData.TryCast<DirectionalSmearModuleData>(baseData, rawJson, out var loaded)) return false;
            data = loaded;
            Apply(data);
            moduleData = data;
            return true;
        }

        private void Apply(DirectionalSmearModuleData value)
        {
            // Clamps stored length into [0, 1] before it reaches the property and port.
            currentLength.Value = Mathf.Clamp01(value.length);
            lengthInput.Value = currentLength.Value;
        }

        protected override void SetupEvent()
        {
            var shader = Resources.Load<Shader>("SRField");
            if (shader == null) Debug.LogError("[DirectionalSmear] Resources/SRField shader was not found.");
            else material = new Material(shader);

            lengthInput.OnFloatChanged.Subscribe(v =>
            {
                float c = Mathf.Clamp01(v);
                currentLength.Value = c;
                // Writes the clamped value back only when clamping changed it, e.g. 1.3 becomes 1.
                if (!Mathf.Approximately(c, v)) lengthInput.Value = c;
            }).AddTo(this);

            currentLength.Subscribe(v => lengthInput.Value = v).AddTo(this);

            // Update stops rendering once source.Value is null, so without this clear the last
            // smeared frame would remain on the output.
            source.OnDisconnect.Subscribe(_ => ClearOutput()).AddTo(this);
        }

        private void Update()
        {
            var sourceTexture = source.Value;
            // With no material or no source frame, nothing is drawn and any existing output keeps
            // its contents.
            if (material == null || sourceTexture == null) return;
            EnsureOutput(sourceTexture);
            var flow = flowInput.Value;
            // With no connected flow field, the built-in black texture is used, so the shader
            // receives zero in every channel.
            material.SetTexture(FlowTexId, flow != null && flow.Texture != null ? flow.Texture : (Texture)Texture2D.blackTexture);
            // Span scales length into UV units, e.g. length 0.6 gives 0.6 × 0.25 = 0.15.
            material.SetFloat(SpanId, currentLength.Value * MaxSpanUv);
            Graphics.Blit(sourceTexture, outputTexture, material, DirectionalSmearPass);
        }

        private void EnsureOutput(RenderTexture sourceTexture)
        {
            // Rebuilds the output only when the source's width, height or format differs, so the
            // output always has the same layout as the source.
            if (outputTexture != null &&
                outputTexture.width == sourceTexture.width &&
                outputTexture.height == sourceTexture.height &&
                outputTexture.format == sourceTexture.format) return;
            ReleaseOutput();
            outputTexture = new RenderTexture(sourceTexture.width, sourceTexture.height, 0, sourceTexture.format)
            {
                filterMode = FilterMode.Bilinear,
                wrapMode = TextureWrapMode.Clamp,
                name = "DirectionalSmear Output"
            };
            outputTexture.Create();
            // The new texture is published downstream only when it is recreated, not every frame.
            output.OnNext(outputTexture);
        }

        private void ClearOutput()
        {
            if (outputTexture == null) return;
            // Restores the previously active render target after clearing, so other rendering that
            // relies on RenderTexture.active is not redirected.
            var previous = RenderTexture.active;
            RenderTexture.active = outputTexture;
            GL.Clear(true, true, Color.black);
            RenderTexture.active = previous;
        }

        public override void InitCustomUI()
        {
            var content = new VisualElement();

            var lenSlider = ModuleUIHelper.CreateSlider(currentLength, this, 0f, 1f);
            lenSlider.label = "Length";
            content.Add(lenSlider);
            // MIDI input is used directly as the 0–1 length after clamping.
            RegisterMidiControl("length", (v) => { currentLength.Value = Mathf.Clamp01(v); }, lenSlider);

            GeneratedNode.AddContent(content);
        }

        protected override PolymorphicModuleData GetDerivedModuleData(PolymorphicModuleData md)
        {
            // Throws InvalidCastException if md is not this module's data type; otherwise it
            // stores the live length for saving.
            data = (DirectionalSmearModuleData)md;
            data.length = currentLength.Value;
            return data;
        }

        private void ReleaseOutput()
        {
            if (outputTexture == null) return;
            outputTexture.Release();
            UnityEngine.Object.Destroy(outputTexture);
            outputTexture = null;
        }

        protected override void OnModuleDestroy()
        {
            // Frees the output texture and material, and ends the input ports' subscriptions.
            ReleaseOutput();
            if (material != null) UnityEngine.Object.Destroy(material);
            source.Dispose();
            flowInput.Dispose();
            lengthInput.Dispose();
        }
    }
}
