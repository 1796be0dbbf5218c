/*
 * Renders a time-displaced image from a frame buffer's texture array using a material built from
 * the RecordTimeArray shader. Each Update it sizes an output texture to the buffer and hands the
 * shader the frame array, the Map texture (black when unconnected), depth, frame count, capacity
 * and oldest slice index, then blits into the output. When the buffer reports no texture array, a
 * warning label asks for shader access and the output is cleared to black. Depth is clamped to
 * 0..1 and kept equal to the Depth port in both directions.
 */
using System;
using SymeVex.UIToolkit;
using UniRx;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.UIElements;

namespace SymeVex.ModularSystemV2
{
    [NodeCategory("Record", "Time Displacement", "Offsets per-pixel time by map luminance (slit-scan)", 8, "TimeDisplacement", false, null)]
    public class TimeDisplacementModule : Module
    {
        [InputPort("Buffer", "Buffer", 0)]
        public FrameBufferInput buffer = new FrameBufferInput();

        [InputPort("Map", "Map", 1)]
        public RenderTextureInput map = new RenderTextureInput();

        [InputPort("Depth", "Depth", 2)]
        public FloatInput depthInput = new FloatInput(true);

        [OutputPort("Out", "Out", 0)]
        public RenderTextureOutput output = new RenderTextureOutput();

        /// <summary>
        /// Always within 0..1 and mirrored to the depthInput port.
        /// </summary>
        public readonly ReactiveProperty<float> currentDepth = new ReactiveProperty<float>(1f);

        [Serializable]
        public class TimeDisplacementModuleData : PolymorphicModuleData
        {
            public float depth = 1f;
        }

        [SerializeField] private TimeDisplacementModuleData data;
        private Material material;
        private RenderTexture outputTexture;
        /// <summary>
        /// Null until InitCustomUI runs, which is why Update checks it.
        /// </summary>
        private Label warningLabel;

        protected override PolymorphicModuleData OnInitializeDerivedModuleData(string id)
        {
            data = new TimeDisplacementModuleData
            {
                moduleType = ModuleType.Normal,
                moduleID = id
            };

            Apply(data);
            return data;
        }

        protected override bool TryLoadModuleData(PolymorphicModuleData baseData, string rawJson)
        {
            if (!TryCast<TimeDisplacementModuleData>(baseData, rawJson, out var typedData))
                return false;

            data = typedData;
            Apply(data);
            moduleData = data;
            return true;
        }

        private void Apply(TimeDisplacementModuleData value)
        {
            // Clamps a stored depth, so 1.5 loads as 1, then pushes it to the port.
            currentDepth.Value = Mathf.Clamp01(value.depth);
            depthInput.Value = currentDepth.Value;
        }

        protected override void SetupEvent()
        {
            // If the shader is missing, material stays null and Update returns immediately, so no
            // output is ever drawn.
            var shader = Resources.Load<Shader>("RecordTimeArray");
            if (shader == null)
            {
                Debug.LogError("[TimeDisplacement] RecordTimeArray shader was not found.");
            }
            else
            {
                material = new Material(shader);
            }

            // An out-of-range port value is clamped and written back: -0.2 becomes 0 in both the
            // property and the port.
            depthInput.OnFloatChanged
                .Subscribe(v =>
                {
                    var clamped = Mathf.Clamp01(v);
                    currentDepth.Value = clamped;
                    if (!Mathf.Approximately(clamped, v))
                        depthInput.Value = clamped;
                })
                .AddTo(this);

            // Pushes UI and MIDI changes to the port; the value echoed back is already clamped, so
            // the write-back branch does not fire.
            currentDepth.Subscribe(v => depthInput.Value = v).AddTo(this);
            // Disconnecting only clears to black; the output texture is kept for reuse.
            buffer.OnDisconnect.Subscribe(_ => ClearOutput()).AddTo(this);
        }

        private void Update()
        {
            var source = buffer.Value;
            if (source == null || material == null) return;

            // The output follows the buffer's size and is reallocated whenever that size changes.
            EnsureOutput(source.Width, source.Height);

            var hasArray = source.TryGetTextureArray(out var frames, out var count, out var oldest);
            if (warningLabel != null)
                warningLabel.style.display = hasArray ? DisplayStyle.None : DisplayStyle.Flex;

            // An empty buffer gives nothing to sample, so the output is cleared rather than left
            // showing a stale image.
            if (!hasArray || count == 0)
            {
                ClearOutput();
                return;
            }

            material.SetTexture("_FrameArray", frames);
            // An unconnected map falls back to the built-in black texture, so the shader always
            // has a valid _MainTex.
            material.SetTexture("_MainTex", map.Value != null ? (Texture)map.Value : Texture2D.blackTexture);
            material.SetFloat("_Depth", currentDepth.Value);
            material.SetFloat("_FrameCount", count);
            material.SetFloat("_Capacity", source.CapacityFrames);
            material.SetFloat("_OldestSlice", oldest);

            // No source texture is given, so the pass reads only what the material was given
            // above.
            Graphics.Blit(null, outputTexture, material, 0);
        }

        private void EnsureOutput(int width, int height)
        {
            if (outputTexture != null
                && outputTexture.width == width
                && outputTexture.height == height)
                return;

            ReleaseOutput();

            // A new texture replaces the old one and is announced downstream through OnNext.
            outputTexture = new RenderTexture(width, height, 0, RenderTextureFormat.ARGB32);
            outputTexture.Create();
            ClearOutput();

            output.OnNext(outputTexture);
        }

        private void ClearOutput()
        {
            if (outputTexture == null) return;

            // The previously active render texture is restored so that other rendering is not
            // redirected.
            var previous = RenderTexture.active;
            RenderTexture.active = outputTexture;
            GL.Clear(true, true, Color.black);
            RenderTexture.active = previous;
        }

        private void ReleaseOutput()
        {
            if (outputTexture == null) return;
            outputTexture.Release();
            Destroy(outputTexture);
            outputTexture = null;
        }

        public override void InitCustomUI()
        {
            var container = new VisualElement();
            var slider = ModuleUIHelper.CreateSlider(currentDepth, this, 0f, 1f);
            slider.label = "Depth";
            slider.showInputField = true;
            container.Add(slider);
            // MIDI values are clamped to the 0..1 depth range before use.
            RegisterMidiControl("depth", v => currentDepth.Value = Mathf.Clamp01(v), slider);

            warningLabel = new Label("Enable Shader Access on the Frame Buffer.");
            container.Add(warningLabel);
            GeneratedNode.AddContent(container);
        }

        protected override PolymorphicModuleData GetDerivedModuleData(PolymorphicModuleData md)
        {
            // Adopts the given data object as data and stores the current depth in it for saving.
            data = (TimeDisplacementModuleData)md;
            data.depth = currentDepth.Value;
            return data;
        }

        protected override void OnModuleDestroy()
        {
            ReleaseOutput();
            // The material exists only if the shader loaded, hence the null check.
            if (material != null) Destroy(material);
            buffer.Dispose();
            map.Dispose();
            depthInput.Dispose();
        }
    }
}
