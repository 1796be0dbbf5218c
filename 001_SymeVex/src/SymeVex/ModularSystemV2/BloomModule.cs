/*
 * Adds bloom to an incoming render texture with three shader passes. A threshold prefilter writes
 * into a half-resolution buffer, a blur ping-pongs between two half-resolution buffers, and a
 * combine pass adds the blurred result back onto the input at full resolution. SetupEvent creates
 * the material and tracks the current input through subscriptions, and Update rebuilds the output
 * on each run while an input is present. EnsureBuffers sizes the buffers to the input and
 * publishes a new output texture only when it reallocates. ReleaseBuffers frees them on resize or
 * destroy.
 */
using System;
using UnityEngine;
using UniRx;
using SymeVex.UIToolkit;
using SymeVex.Render3D;

namespace SymeVex.ModularSystemV2
{
    [NodeCategory("Fx", "Bloom", "HDR bloom (threshold + blur + add)", 20, "Bloom")]
    public class BloomModule : Module
    {
        // ─────────────────────────────────────────────
        // Ports
        // ─────────────────────────────────────────────
        [InputPort("In", "Render Texture", 0)]
        public RenderTextureInput inInput = new RenderTextureInput();

        [InputPort("Threshold", "Threshold", 1)]
        public FloatInput thresholdInput = new FloatInput(true);

        [InputPort("Intensity", "Intensity", 2)]
        public FloatInput intensityInput = new FloatInput(true);

        /// <summary>
        /// Labelled Iterations: Update rounds the float and clamps it to 1..MaxIterations to get
        /// the number of blur rounds.
        /// </summary>
        [InputPort("Radius", "Iterations", 3)]
        public FloatInput radiusInput = new FloatInput(true);

        [OutputPort("Out", "Render Texture", 0)]
        public RenderTextureOutput renderOutput = new RenderTextureOutput();

        // ─────────────────────────────────────────────
        // Serialized Data
        // ─────────────────────────────────────────────
        [Serializable]
        public class BloomModuleData : PolymorphicModuleData
        {
            public float threshold = 1f;
            public float intensity = 0.8f;
            /// <summary>
            /// GetDerivedModuleData stores this already rounded and clamped to 1..MaxIterations.
            /// </summary>
            public int iterations = 3;
        }

        [SerializeField] private BloomModuleData bloomData;

        // ─────────────────────────────────────────────
        // Shader Property IDs & Enums
        // ─────────────────────────────────────────────
        private static readonly int BloomTexId  = Shader.PropertyToID("_BloomTex");
        private static readonly int ThresholdId = Shader.PropertyToID("_Threshold");
        private static readonly int IntensityId = Shader.PropertyToID("_Intensity");
        private static readonly int BlurDirId   = Shader.PropertyToID("_BlurDir");

        /// <summary>
        /// Pass indices handed to Graphics.Blit to pick the material's prefilter, blur and combine
        /// passes.
        /// </summary>
        private const int PrefilterPass = 0;
        private const int BlurPass      = 1;
        private const int CombinePass   = 2;
        /// <summary>
        /// Upper bound on blur rounds, applied both in Update and when saving.
        /// </summary>
        private const int MaxIterations = 6;

        // ─────────────────────────────────────────────
        // State
        // ─────────────────────────────────────────────
        private RenderTexture inTex;
        private RenderTexture outputBuffer; // Full-resolution, this node's own
        private RenderTexture bloomA;       // Half-resolution bloom ping
        private RenderTexture bloomB;       // Half-resolution bloom pong
        private Material material;
        private UnityEngine.UIElements.VisualElement previewContainer;

        // ─────────────────────────────────────────────
        // Lifecycle Methods
        // ─────────────────────────────────────────────
        protected override PolymorphicModuleData OnInitializeDerivedModuleData(string id)
        {
            bloomData = new BloomModuleData { moduleType = ModuleType.Normal, moduleID = id };
            return bloomData;
        }

        protected override bool TryLoadModuleData(PolymorphicModuleData baseData, string rawJson)
        {
            if (PolymorphicModuleData.TryCast<BloomModuleData>(baseData, rawJson, out var md))
            {
                bloomData = md;
                moduleData = bloomData;
                ApplyDataToWrappers();
                return true;
            }
            return false;
        }

        protected override void SetupEvent()
        {
            // If the shader is missing, material stays null and no subscriptions are made, so
            // Update does nothing.
            var shader = Shader.Find("SymeVex/SRPost");
            if (shader == null)
            {
                Debug.LogError("[Bloom] Shader 'SymeVex/SRPost' not found");
                return;
            }
            material = new Material(shader);

            // Only the reference is stored here; the texture is read on the next Update.
            inInput.OnRenderTextureChanged.Subscribe(rt => inTex = rt).AddTo(this);
            inInput.OnDisconnect.Subscribe(_ =>
            {
                // Clearing the output to black keeps downstream nodes from showing the last
                // bloomed frame while Update sits idle with no input.
                inTex = null;
                if (outputBuffer != null) Graphics.Blit(Texture2D.blackTexture, outputBuffer);
            }).AddTo(this);

            ApplyDataToWrappers();
        }

        private void ApplyDataToWrappers()
        {
            if (bloomData == null) return;
            thresholdInput.Value = bloomData.threshold;
            intensityInput.Value = bloomData.intensity;
            // The int iteration count goes into a float wrapper, and Update rounds it back.
            radiusInput.Value = bloomData.iterations;
        }

        private void Update()
        {
            if (material == null || inTex == null) return;

            // Must run before any Blit, because it reallocates every buffer whenever the input
            // size changes.
            EnsureBuffers(inTex.width, inTex.height);
            if (outputBuffer == null) return;

            material.SetFloat(ThresholdId, Mathf.Max(0f, thresholdInput.Value));
            // The threshold is clamped to at least 0, and the prefilter output lands in
            // half-resolution bloomA.
            Graphics.Blit(inTex, bloomA, material, PrefilterPass);

            // Iterative separable blur; radius = number of ping-pong passes
            int iters = Mathf.Clamp(Mathf.RoundToInt(radiusInput.Value), 1, MaxIterations);
            // Each round blurs bloomA into bloomB horizontally, then back into bloomA vertically,
            // so the result always ends in bloomA. The BlurDir value grows with the round: 1 in
            // the first, 3 in the third. Example: radius 2.6 gives 3 rounds, 0 gives 1 and 10
            // gives 6.
            for (int i = 0; i < iters; i++)
            {
                // Horizontal
                material.SetVector(BlurDirId, new Vector4(1f + i, 0f, 0f, 0f));
                Graphics.Blit(bloomA, bloomB, material, BlurPass);
                // Vertical
                material.SetVector(BlurDirId, new Vector4(0f, 1f + i, 0f, 0f));
                Graphics.Blit(bloomB, bloomA, material, BlurPass);
            }

            // Combine
            material.SetFloat(IntensityId, Mathf.Max(0f, intensityInput.Value));
            // bloomA holds the finished blur here. The combine pass reads it as _BloomTex while
            // blitting the full-resolution input into outputBuffer.
            material.SetTexture(BloomTexId, bloomA);
            Graphics.Blit(inTex, outputBuffer, material, CombinePass);

            // The preview is updated only when NodePreviewUI allows a tick.
            if (NodePreviewUI.ShouldTick(this))
                NodePreviewUI.SetTexture(previewContainer, outputBuffer);
        }

        public override void InitCustomUI()
        {
            previewContainer = NodePreviewUI.CreateContainer(this);
            GeneratedNode.AddContent(previewContainer);
        }

        // ─────────────────────────────────────────────
        // Buffer Management
        // ─────────────────────────────────────────────
        private void EnsureBuffers(int width, int height)
        {
            // At the same size there is nothing to do. Any size change frees all three textures
            // and rebuilds them together.
            if (outputBuffer != null && outputBuffer.width == width && outputBuffer.height == height)
                return;

            ReleaseBuffers();

            outputBuffer = new RenderTexture(width, height, 0, RenderTextureFormat.ARGBHalf);
            outputBuffer.Create();

            // Bloom buffers are half size with at least 1 pixel: 1920x1080 gives 960x540, and a
            // 1-pixel-wide input still gets width 1.
            int hw = Mathf.Max(1, width / 2);
            int hh = Mathf.Max(1, height / 2);
            bloomA = new RenderTexture(hw, hh, 0, RenderTextureFormat.ARGBHalf);
            bloomA.Create();
            bloomB = new RenderTexture(hw, hh, 0, RenderTextureFormat.ARGBHalf);
            bloomB.Create();

            // Downstream hears of a texture only here, so consumers get a fresh reference after
            // each resize; between resizes the same outputBuffer is overwritten in place.
            renderOutput.OnNext(outputBuffer);
        }

        private void ReleaseBuffers()
        {
            // Each texture is released and destroyed, then its field is nulled so that
            // EnsureBuffers sees no buffer and reallocates.
            if (outputBuffer != null)
            {
                outputBuffer.Release();
                UnityEngine.Object.Destroy(outputBuffer);
                outputBuffer = null;
            }
            if (bloomA != null)
            {
                bloomA.Release();
                UnityEngine.Object.Destroy(bloomA);
                bloomA = null;
            }
            if (bloomB != null)
            {
                bloomB.Release();
                UnityEngine.Object.Destroy(bloomB);
                bloomB = null;
            }
        }

        // ─────────────────────────────────────────────
        // UI Refresh / Cleanup
        // ─────────────────────────────────────────────
        public override void RefreshFromData()
        {
            ApplyDataToWrappers();
        }

        protected override PolymorphicModuleData GetDerivedModuleData(PolymorphicModuleData md)
        {
            bloomData = (BloomModuleData)md;
            bloomData.threshold = thresholdInput.Value;
            bloomData.intensity = intensityInput.Value;
            // Stored with the same rounding and clamp that Update applies.
            bloomData.iterations = Mathf.Clamp(Mathf.RoundToInt(radiusInput.Value), 1, MaxIterations);
            return bloomData;
        }

        protected override void OnModuleDestroy()
        {
            // Frees the GPU textures and the material created in SetupEvent.
            ReleaseBuffers();
            if (material != null) UnityEngine.Object.Destroy(material);
        }
    }
}
