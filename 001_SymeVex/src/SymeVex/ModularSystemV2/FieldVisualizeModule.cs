/*
 * Turns an incoming flow field into a viewable color texture by rendering the field's texture
 * through one pass of the SRField shader into a texture this module owns. SetupEvent must run
 * first: it creates the material and links the gain port and currentGain so each mirrors the
 * other, clamped to 0–10. Update then matches the output size to the field, hands the gain to the
 * shader and renders. The output port receives a texture only when that texture is recreated. The
 * gain is the only saved setting, applied on load and read back from currentGain on save.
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
        "Field Visualize",
        "Shows a flow field as hue (direction) and brightness (speed)",
        4,
        "FieldVisualize",
        false,
        null
    )]
    public class FieldVisualizeModule : Module
    {
        /// <summary>
        /// Pass index handed to Graphics.Blit, so it picks which pass of the SRField shader draws
        /// the output.
        /// </summary>
        private const int VisualizePass = 3;

        [SerializeField] private FieldVisualizeModuleData data;
        /// <summary>
        /// Gain value that the slider, MIDI control, gain port, shader and saved data all read or
        /// write; it starts at 2.
        /// </summary>
        public readonly ReactiveProperty<float> currentGain = new ReactiveProperty<float>(2f);

        /// <summary>
        /// Stays null when the shader cannot be loaded, and Update then renders nothing.
        /// </summary>
        private Material material;
        /// <summary>
        /// Recreated by EnsureOutput whenever the field size changes, and freed by ReleaseOutput.
        /// </summary>
        private RenderTexture outputTexture;

        [InputPort(uniqueId: "Flow", displayName: "Flow", index: 0)]
        public FlowFieldInput flowInput = new FlowFieldInput();

        [InputPort(uniqueId: "Gain", displayName: "Gain", index: 1)]
        public FloatInput gainInput = new FloatInput(allowExternalInput: true);

        [OutputPort(uniqueId: "Out", displayName: "Out", index: 0)]
        public RenderTextureOutput output = new RenderTextureOutput();

        public RenderTexture OutputTexture => outputTexture;

        [Serializable]
        public class FieldVisualizeModuleData : PolymorphicModuleData
        {
            public float gain = 2f;
        }

        protected override PolymorphicModuleData OnInitializeDerivedModuleData(string id)
        {
            data = new FieldVisualizeModuleData
            {
                moduleType = ModuleType.Normal,
                moduleID = id
            };
            Apply(data);
            return data;
        }

        protected override bool TryLoadModuleData(PolymorphicModuleData baseData, string rawJson)
        {
            // On a failed cast this returns false and leaves the current data and gain untouched.
            if (!TryCast(baseData, rawJson, out FieldVisualizeModuleData loaded)) return false;
            data = loaded;
            Apply(data);
            // The base class's moduleData is pointed at the loaded instance, so both refer to the
            // same object.
            moduleData = data;
            return true;
        }

        private void Apply(FieldVisualizeModuleData value)
        {
            // Out-of-range saved values are corrected on load: a stored gain of 12 becomes 10, and
            // the port shows 10 as well.
            currentGain.Value = Mathf.Clamp(value.gain, 0f, 10f);
            gainInput.Value = currentGain.Value;
        }

        protected override void SetupEvent()
        {
            var shader = Resources.Load<Shader>("SRField");
            if (shader == null)
            {
                Debug.LogError("[FieldVisualize] Resources/SRField shader was not found.");
            }
            else
            {
                material = new Material(shader);
            }

            // Port values are clamped into currentGain. If clamping changed the value, for example
            // 15 becoming 10, the port is overwritten so it stops showing the out-of-range number.
            gainInput.OnFloatChanged.Subscribe(v =>
            {
                float clamped = Mathf.Clamp(v, 0f, 10f);
                currentGain.Value = clamped;
                if (!Mathf.Approximately(clamped, v)) gainInput.Value = clamped;
            }).AddTo(this);
            // This is the reverse direction: slider and MIDI changes to currentGain are copied
            // onto the port.
            currentGain.Subscribe(v => gainInput.Value = v).AddTo(this);

            // Blanks the output to black when the flow link is removed. The texture object itself
            // is kept and stays published.
            flowInput.OnDisconnect.Subscribe(_ => ClearOutput()).AddTo(this);
        }

        private void Update()
        {
            FlowField current = flowInput.Value;
            if (material == null || current == null || current.Texture == null) return;
            // The output is resized before drawing so the blit target always matches the field's
            // dimensions.
            EnsureOutput(current.Width, current.Height);
            material.SetFloat("_Gain", currentGain.Value);
            Graphics.Blit(current.Texture, outputTexture, material, VisualizePass);
        }

        private void EnsureOutput(int width, int height)
        {
            // The texture is reused while the size is unchanged. For example, a 512×256 field
            // keeps the same texture every frame, and a switch to 256×256 frees it and builds a
            // new one.
            if (outputTexture != null && outputTexture.width == width && outputTexture.height == height) return;
            ReleaseOutput();
            outputTexture = new RenderTexture(width, height, 0, RenderTextureFormat.ARGB32)
            {
                filterMode = FilterMode.Bilinear,
                wrapMode = TextureWrapMode.Clamp,
                name = "FieldVisualize Output"
            };
            outputTexture.Create();
            // Downstream modules are handed the new texture only here. Later frames draw into that
            // same object.
            output.OnNext(outputTexture);
        }

        private void ClearOutput()
        {
            if (outputTexture == null) return;
            // The previously active render texture is restored so the clear does not redirect
            // other rendering.
            var prev = RenderTexture.active;
            RenderTexture.active = outputTexture;
            GL.Clear(true, true, Color.black);
            RenderTexture.active = prev;
        }

        public override void InitCustomUI()
        {
            var root = new VisualElement();

            var gainSlider = ModuleUIHelper.CreateSlider(currentGain, this, 0f, 10f);
            gainSlider.label = "Gain";
            root.Add(gainSlider);
            // MIDI input from 0 to 1 maps linearly onto the gain range, so 0.25 gives 2.5.
            RegisterMidiControl("gain", v => currentGain.Value = Mathf.Lerp(0f, 10f, v), gainSlider);

            // The preview reads the texture through a lambda, so it follows each texture that
            // EnsureOutput recreates.
            root.Add(ModuleUIHelper.CreateTexturePreview(() => outputTexture));

            GeneratedNode.AddContent(root);
        }

        protected override PolymorphicModuleData GetDerivedModuleData(PolymorphicModuleData md)
        {
            // The cast throws if md is not this module's data type.
            data = (FieldVisualizeModuleData)md;
            data.gain = currentGain.Value;
            return data;
        }

        private void ReleaseOutput()
        {
            if (outputTexture == null) return;
            // Release frees the GPU memory and Destroy removes the object. The field is then
            // nulled so EnsureOutput builds a new texture next time.
            outputTexture.Release();
            UnityEngine.Object.Destroy(outputTexture);
            outputTexture = null;
        }

        protected override void OnModuleDestroy()
        {
            ReleaseOutput();
            if (material != null) UnityEngine.Object.Destroy(material);
            flowInput.Dispose();
            gainInput.Dispose();
        }
    }
}
