/*
 * Runs an incoming render texture through one pass of the SymeVex/SRTexFx shader, with three
 * colors set as shader properties. The result is written to an output texture that this module
 * owns and publishes on the Out port. The three color inputs are linked wrappers. Their values are
 * seeded from the saved RampModuleData on setup, load and refresh, and copied back into that data
 * when it is gathered for saving. Update renders every frame once both a material and an input
 * texture exist, and it recreates the output only when the input size changes.
 */
using SymeVex.UIToolkit;
using UnityEngine;
using UnityEngine.UIElements;
using UniRx;


namespace SymeVex.ModularSystemV2
{
    [NodeCategory(
        topCategory: "Fx",
        subCategory: "Ramp",
        description: "Luminance → 3-color gradient",
        order: 36,
        shortTitle: "Ramp"
    )]
    public class RampModule : Module
    {
        /// <summary>
        /// This is the index of the shader pass handed to Graphics.Blit in Update.
        /// </summary>
        const int RampPass = 2;

        [SerializeField]
        RampModuleData rampData;

        RenderTexture inTex;
        /// <summary>
        /// This module owns the buffer: EnsureBuffer recreates it and OnModuleDestroy frees it.
        /// </summary>
        private RenderTexture outputBuffer;
        [InputPort("In", "Render Texture", 0)]
        public RenderTextureInput inInput = new RenderTextureInput();

        [InputPort("Low", "Color A", 1)]
        public ColorInput colorAInput = new ColorInput(isLinked: true);

        [InputPort("Mid", "Color B", 2)]
        public ColorInput colorBInput = new ColorInput(isLinked: true);

        [InputPort("High", "Color C", 3)]
        public ColorInput colorCInput = new ColorInput(isLinked: true);

        [OutputPort("Out", "Render Texture", 0)]
        public RenderTextureOutput renderOutput = new RenderTextureOutput();

        Material material;
        // Per-material property IDs (cheaper than per-frame string lookups).
        private static readonly int ColorAId = Shader.PropertyToID("_ColorA");
        private static readonly int ColorBId = Shader.PropertyToID("_ColorB");
        private static readonly int ColorCId = Shader.PropertyToID("_ColorC");
        // ─── Polymorphic module data ──────────────────────────────
        [System.Serializable]
        public class RampModuleData : PolymorphicModuleData
        {
            /// <summary>
            /// These are the starting colors for a new module. ApplyDataToWrappers pushes them into
            /// the color inputs.
            /// </summary>
            public Color colorA = Color.black;
            public Color colorB = new Color(0.8f, 0.2f, 0.5f);
            public Color colorC = new Color(1.0f, 0.95f, 0.7f);
        }

        protected override PolymorphicModuleData OnInitializeDerivedModuleData(string id)
        {
            rampData = new RampModuleData
            {
                moduleType = ModuleType.Normal,
                moduleID = id
            };
            return rampData;
        }

        protected override bool TryLoadModuleData(PolymorphicModuleData baseData, string rawJson)
        {
            if (PolymorphicModuleData.TryCast(baseData, rawJson, out RampModuleData derived))
            {
                rampData = derived;
                moduleData = rampData;
                // Loaded colors are pushed into the inputs right away, so the next Update renders
                // them.
                ApplyDataToWrappers();
                return true;
            }
            return false;
        }

        protected override void SetupEvent()
        {
            var shader = Shader.Find("SymeVex/SRTexFx");
            // Without the shader, the method returns before subscribing, so inTex stays null and
            // Update never renders.
            if (shader == null) { Debug.LogError("[Ramp] Shader 'SymeVex/SRTexFx' not found"); return; }
            material = new Material(shader);

            inInput.OnRenderTextureChanged.Subscribe(rt => inTex = rt).AddTo(this);
            inInput.OnDisconnect.Subscribe(_ =>
            {
                // The buffer is kept and only blacked out, so the texture already handed
                // downstream stays valid. Update stops because inTex is null.
                inTex = null;
                // Clear to black
                if (outputBuffer != null) Graphics.Blit(Texture2D.blackTexture, outputBuffer);
            }).AddTo(this);

            // This seeds the inputs from whichever data was created or loaded before setup.
            ApplyDataToWrappers();
        }

        private void ApplyDataToWrappers()
        {
            // If no data has been created or loaded yet, this skips and leaves the inputs at their
            // current values.
            if (rampData == null) return;
            colorAInput.Value = rampData.colorA;
            colorBInput.Value = rampData.colorB;
            colorCInput.Value = rampData.colorC;
        }

        void Update()
        {
            if (material == null || inTex == null) return;
            // This must run before the Blit so the buffer exists and matches the input. For
            // example, switching from 1920×1080 to 1280×720 input replaces the buffer.
            EnsureBuffer(inTex.width, inTex.height);
            // Push live colors
            material.SetColor(ColorAId, colorAInput.Value);
            material.SetColor(ColorBId, colorBInput.Value);
            material.SetColor(ColorCId, colorCInput.Value);
            // Colors are read from the inputs every frame, so linked changes take effect without a
            // data refresh.
            Graphics.Blit(inTex, outputBuffer, material, RampPass);
        }

        private void EnsureBuffer(int width, int height)
        {
            // A matching size reuses the buffer, so steady input causes no allocation and no
            // repeated OnNext.
            if (outputBuffer != null && outputBuffer.width == width && outputBuffer.height == height) return;
            if (outputBuffer != null) { outputBuffer.Release(); Destroy(outputBuffer); }
            outputBuffer = new RenderTexture(width, height, 0, RenderTextureFormat.ARGBHalf);
            outputBuffer.Create();
            // Downstream modules are notified only when a new texture replaces the old one.
            renderOutput.OnNext(outputBuffer);
        }

        public override void InitCustomUI()
        {
            // The preview reads the field through a delegate, so it follows the buffer after a
            // resize.
            GeneratedNode.AddContent(ModuleUIHelper.CreateTexturePreview(() => outputBuffer));
        }

        public override void RefreshFromData()
        {
            ApplyDataToWrappers();
        }

        protected override PolymorphicModuleData GetDerivedModuleData(PolymorphicModuleData md)
        {
            rampData = (RampModuleData)md;
            // This captures the live input colors, which may differ from the data after edits or
            // links, so saving stores what is actually rendered.
            rampData.colorA = colorAInput.Value;
            rampData.colorB = colorBInput.Value;
            rampData.colorC = colorCInput.Value;
            return rampData;
        }
        protected override void OnModuleDestroy()
        {
            if (outputBuffer != null) { outputBuffer.Release(); Destroy(outputBuffer); }
            if (material != null) Destroy(material);
        }
    }
}
