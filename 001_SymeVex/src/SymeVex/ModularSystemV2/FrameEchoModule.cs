/*
 * Blends several past frames from a connected frame buffer into one output texture, weighting them
 * by a decay factor, using the "RecordTimeArray" shader. Each `Update` reads the buffer's texture
 * array, frame count and oldest slice, passes them with decay and tap count to the material, and
 * blits into an output texture that matches the buffer's size. Decay comes from a port or slider
 * and is kept in 0–1; taps are kept in 2–8. When no texture array is available, the output is
 * cleared to black and a warning label is shown.
 */
using System;
using SymeVex.UIToolkit;
using UniRx;
using UnityEngine;
using UnityEngine.UIElements;

namespace SymeVex.ModularSystemV2
{
    [NodeCategory("Record", "Frame Echo", "Blends frames from multiple time offsets with decay", 9, "FrameEcho")]

    public class FrameEchoModule : Module
    {
        [Serializable]
        public class FrameEchoModuleData : PolymorphicModuleData
        {
            public float decay = 0.7f;
            public int taps = 4;
        }

        [InputPort("Buffer", "Buffer")]
        public FrameBufferInput buffer = new();

        [InputPort("Decay", "Decay", 1)]
        public FloatInput decayInput = new(true);

        [OutputPort("Out", "Out")]
        public RenderTextureOutput output = new();

        [SerializeField] private FrameEchoModuleData data;
        private Material material;
        private RenderTexture outputTexture;
        private Label warningLabel;

        public readonly ReactiveProperty<float> currentDecay = new(0.7f);
        public readonly ReactiveProperty<int> currentTaps = new(4);

        protected override PolymorphicModuleData OnInitializeDerivedModuleData(string id)
        {
            data = new FrameEchoModuleData { moduleType = ModuleType.Normal, moduleID = id };
            Apply(data);
            return data;
        }

        protected override bool TryLoadModuleData(PolymorphicModuleData baseData, string rawJson)
        {
            if (!TryCast(baseData, rawJson, out FrameEchoModuleData cast)) return false;

            data = cast;
            Apply(data);
            moduleData = data;

            return true;
        }

        private void Apply(FrameEchoModuleData value)
        {
            currentDecay.Value = Mathf.Clamp01(value.decay);
            // Clamps loaded values, e.g. a saved `taps` of 12 becomes 8 and a `decay` of 1.3
            // becomes 1.
            currentTaps.Value = Mathf.Clamp(value.taps, 2, 8);
            decayInput.Value = currentDecay.Value;
        }

        protected override void SetupEvent()
        {
            var shader = Resources.Load<Shader>("RecordTimeArray");
            // If the shader is missing, `material` stays null and `Update` returns early every
            // frame, so no output is produced.
            if (shader == null) Debug.LogError("[FrameEcho] RecordTimeArray shader was not found.");
            else material = new Material(shader);

            decayInput.OnFloatChanged.Subscribe(v =>
            {
                float clamped = Mathf.Clamp01(v);
                currentDecay.Value = clamped;
                // An out-of-range port value is written back clamped, e.g. 1.4 becomes 1, so the
                // port shows the value actually used.
                if (!Mathf.Approximately(clamped, v)) decayInput.Value = clamped;
            }).AddTo(this);

            currentDecay.Subscribe(v => decayInput.Value = v).AddTo(this);
            currentTaps.Subscribe(v =>
            {
                int clamped = Mathf.Clamp(v, 2, 8);
                // Assigning the clamped value re-enters this subscriber once with an in-range
                // value, which then stops.
                if (clamped != v) currentTaps.Value = clamped;
            }).AddTo(this);

            // Clears rather than releases the output, so downstream modules keep their texture
            // reference but see black.
            buffer.OnDisconnect.Subscribe(_ => ClearOutput()).AddTo(this);
        }

        private void Update()
        {
            var frameBuffer = buffer.Value;
            if (frameBuffer == null || material == null) return;

            EnsureOutput(frameBuffer.Width, frameBuffer.Height);

            // `oldestSlice` and `frameCount` tell the shader where the valid frames begin and how
            // many there are. A false result drives the warning label below.
            bool hasTextureArray = frameBuffer.TryGetTextureArray(out var textureArray,
                out int frameCount, out int oldestSlice);
            if (warningLabel != null)
                warningLabel.style.display = hasTextureArray ? DisplayStyle.None : DisplayStyle.Flex;

            if (!hasTextureArray || frameCount == 0)
            {
                ClearOutput();
                return;
            }

            material.SetTexture("_FrameArray", textureArray);
            material.SetFloat("_Decay", currentDecay.Value);
            material.SetFloat("_Taps", currentTaps.Value);
            material.SetFloat("_FrameCount", frameCount);
            material.SetFloat("_Capacity", frameBuffer.CapacityFrames);
            material.SetFloat("_OldestSlice", oldestSlice);
            // The source is null because frames come from `_FrameArray`; pass index 1 of the
            // material does the blend.
            Graphics.Blit(null, outputTexture, material, 1);
        }

        private void EnsureOutput(int width, int height)
        {
            // The texture is recreated only when the buffer size changes, which keeps the same
            // texture across frames.
            if (outputTexture != null && outputTexture.width == width && outputTexture.height == height) return;
            ReleaseOutput();
            outputTexture = new RenderTexture(width, height, 0, RenderTextureFormat.ARGB32);
            outputTexture.Create();
            ClearOutput();
            // A new texture is published so downstream modules switch to it. It is cleared first
            // so they never read its uninitialized contents.
            output.OnNext(outputTexture);
        }

        private void ClearOutput()
        {
            if (outputTexture == null) return;
            // The previously active render target is restored so clearing here does not redirect
            // other rendering.
            var previous = RenderTexture.active;
            RenderTexture.active = outputTexture;
            GL.Clear(true, true, Color.black);
            RenderTexture.active = previous;
        }

        private void ReleaseOutput()
        {
            if (outputTexture == null) return;
            // `Release` frees the GPU memory and `Destroy` removes the texture object itself.
            outputTexture.Release();
            Destroy(outputTexture);
            outputTexture = null;
        }

        public override void InitCustomUI()
        {
            var root = new VisualElement();

            var decayField = ModuleUIHelper.CreateSlider(currentDecay, this, 0f, 1f);
            decayField.label = "Decay";
            decayField.showInputField = true;
            root.Add(decayField);
            // The MIDI value is clamped to 0–1 like the port input before it reaches
            // `currentDecay`.
            RegisterMidiControl("decay", v => currentDecay.Value = Mathf.Clamp01(v), decayField);

            root.Add(new Label("Taps"));
            root.Add(ModuleUIHelper.CreateIntField(currentTaps, this));

            warningLabel = new Label("Enable Shader Access on the Frame Buffer.");
            root.Add(warningLabel);

            GeneratedNode.AddContent(root);
        }

        protected override PolymorphicModuleData GetDerivedModuleData(PolymorphicModuleData md)
        {
            // Copies the current decay and taps into the supplied data object for saving.
            data = (FrameEchoModuleData)md;
            data.decay = currentDecay.Value;
            data.taps = currentTaps.Value;
            return data;
        }

        protected override void OnModuleDestroy()
        {
            ReleaseOutput();
            if (material != null) Destroy(material);
            buffer.Dispose();
            decayInput.Dispose();
        }
    }
}
