/*
 * Blends inputs A and B through a mask texture on the GPU, with an invert switch. Each frame,
 * Update sizes the output from the first connected of A, B or Mask and substitutes black for any
 * missing input. It then renders pass 1 of the SRGradientMaskMix shader into the output. The
 * invert flag is mirrored between the Invert port, currentInvert, the toggle and the saved data.
 */
using System;
using Cysharp.Threading.Tasks;
using Newtonsoft.Json;
using UniRx;
using SymeVex.UIToolkit;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.UIElements;

namespace SymeVex.ModularSystemV2
{
    [NodeCategory("Composite", "Mask Mix", "Mix A and B with a luminance mask", 38, "MaskMix")]
    public class MaskMixModule : Module
    {
        [Serializable]
        public class MaskMixModuleData : PolymorphicModuleData { public bool invert; }

        [SerializeField] private MaskMixModuleData data;

        [InputPort("A", "A", 0)]
        public RenderTextureInput inputA = new RenderTextureInput();
        [InputPort("B", "B", 1)]
        public RenderTextureInput inputB = new RenderTextureInput();
        [InputPort("Mask", "Mask", 2)]
        public RenderTextureInput maskInput = new RenderTextureInput();
        [InputPort("Invert", "Invert", 3)]
        public BoolInput invertInput = new BoolInput(true);
        [OutputPort("Out", "Out", 0)]
        public RenderTextureOutput output = new RenderTextureOutput();

        public readonly ReactiveProperty<bool> currentInvert = new ReactiveProperty<bool>();
        private Material material;
        private RenderTexture outputTexture;

        protected override PolymorphicModuleData OnInitializeDerivedModuleData(string id)
        {
            data = new MaskMixModuleData { moduleType = ModuleType.Normal, moduleID = id };
            Apply(data);
            return data;
        }

        protected override bool TryLoadModuleData(PolymorphicModuleData baseData, string rawJson)
        {
            MaskMixModuleData loaded;
            if (!PolymorphicModuleData.TryCast(baseData, rawJson, out loaded)) return false;
            data = loaded; Apply(data); moduleData = data; return true;
        }

        private void Apply(MaskMixModuleData value)
        {
            // Loading sets both the property and the port, so they agree before the subscriptions
            // see any change.
            currentInvert.Value = value.invert;
            invertInput.Value = currentInvert.Value;
        }

        protected override void SetupEvent()
        {
            Shader shader = Resources.Load<Shader>("SRGradientMaskMix");
            if (shader == null) Debug.LogError("[MaskMix] SRGradientMaskMix shader was not found.");
            else material = new Material(shader);

            // Port and property echo each other; the loop ends because a ReactiveProperty does not
            // notify again when it is set to its current value.
            invertInput.OnBoolChanged.Subscribe(v => currentInvert.Value = v).AddTo(this);
            currentInvert.Subscribe(v => invertInput.Value = v).AddTo(this);
            // A disconnect on any input blanks the output at once; if other inputs remain, the
            // next Update draws again.
            inputA.OnDisconnect.Subscribe(_ => ClearOutput()).AddTo(this);
            inputB.OnDisconnect.Subscribe(_ => ClearOutput()).AddTo(this);
            maskInput.OnDisconnect.Subscribe(_ => ClearOutput()).AddTo(this);
        }

        private void Update()
        {
            if (material == null) return;
            // Output size follows A, then B, then Mask; with only a 512×512 mask connected, the
            // output is 512×512.
            RenderTexture reference = inputA.Value != null ? inputA.Value : inputB.Value != null ? inputB.Value : maskInput.Value;
            if (reference == null)
            {
                // The texture is kept but cleared, so downstream still holds a black target.
                ClearOutput();
                return;
            }

            EnsureOutput(reference.width, reference.height);
            material.SetTexture("_TexA", inputA.Value != null ? inputA.Value : Texture2D.blackTexture);
            material.SetTexture("_TexB", inputB.Value != null ? inputB.Value : Texture2D.blackTexture);
            material.SetTexture("_MaskTex", maskInput.Value != null ? maskInput.Value : Texture2D.blackTexture);
            material.SetFloat("_Invert", currentInvert.Value ? 1f : 0f);
            // With a null source, pass 1 gets its inputs only from the textures set above.
            Graphics.Blit(null, outputTexture, material, 1);
        }

        private void EnsureOutput(int width, int height)
        {
            if (outputTexture != null && outputTexture.width == width && outputTexture.height == height) return;
            ReleaseOutput();
            // Recreated only when the size changes, and published once for each new texture.
            outputTexture = new RenderTexture(width, height, 0, RenderTextureFormat.ARGB32);
            outputTexture.Create();
            ClearOutput();
            output.OnNext(outputTexture);
        }

        private void ClearOutput()
        {
            if (outputTexture == null) return;
            // The active target is saved and restored so later GL drawing is not left aimed at
            // this texture.
            RenderTexture prev = RenderTexture.active;
            RenderTexture.active = outputTexture;
            GL.Clear(true, true, Color.black);
            RenderTexture.active = prev;
        }

        private void ReleaseOutput()
        {
            if (outputTexture == null) return;
            outputTexture.Release();
            UnityEngine.Object.Destroy(outputTexture);
            outputTexture = null;
        }

        public override void InitCustomUI()
        {
            GeneratedNode.AddContent(ModuleUIHelper.CreateToggle(currentInvert, this, "Invert"));
        }

        protected override PolymorphicModuleData GetDerivedModuleData(PolymorphicModuleData md)
        {
            // The current toggle state is written into the given data object.
            data = (MaskMixModuleData)md; data.invert = currentInvert.Value; return data;
        }

        protected override void OnModuleDestroy()
        {
            ReleaseOutput();
            if (material != null) Destroy(material);
            inputA.Dispose(); inputB.Dispose(); maskInput.Dispose(); invertInput.Dispose();
        }
    }
}
