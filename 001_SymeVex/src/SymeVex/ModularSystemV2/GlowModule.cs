/*
 * Adds a soft bloom to an input render texture each frame, at the source resolution. Update turns
 * the threshold and knee inputs into a threshold vector. It prefilters the source into a
 * half-resolution pyramid of up to radius+1 levels, downsamples level by level, then upsamples
 * back up, blending each result with the next larger down level. A final combine pass mixes the
 * blurred texture with the source into the output. The parameters live on the input ports, seeded
 * from GlowModuleData and written back with clamping on save. The output is cleared once when the
 * input goes invalid or is unwired, and textures are released on resize and destroy.
 */
using System;
using UnityEngine;
using SymeVex.UIToolkit;
using UniRx;
using UnityEngine.UIElements;
using SymeVex.Render3D;

namespace SymeVex.ModularSystemV2
{
    /// <summary>
    /// Glow — Soft Bloom
    /// </summary>
    /// <remarks>
    /// A mip-chain bloom for sources that are mostly thin lines and text over alpha:
    ///   1. a soft-knee threshold keeps only the bright parts of the texture,
    ///   2. the bright parts are blurred by a downsample/upsample mip chain,
    ///   3. the blurred result is combined with the original.
    /// Output keeps the source resolution exactly and keeps its alpha.
    /// </remarks>
    [NodeCategory("Fx", "Glow", "Soft glow for thin lines and text (mip-chain bloom, keeps alpha)",
        priority: 47, nodeId: "Glow")]
    public class GlowModule : Module
    {
        /// <summary>
        /// Glow Module Data - Serializable configuration for Glow parameters
        /// </summary>
        [Serializable]
        public class GlowModuleData : PolymorphicModuleData
        {
            public bool glowOnly;
            public float threshold = 0.6f;
            public float knee = 0.5f;
            public float intensity = 0.8f;
            /// <summary>
            /// Clamped to 1..6 each frame and on save; it sets the pyramid depth to radius+1
            /// levels, subject to MinLevelSize.
            /// </summary>
            public int radius = 5;
            public Color tint = Color.white;
        }

        #region Input/Output Ports

        [InputPort("In", "Render Texture", 0)]
        public RenderTextureInput inInput = new RenderTextureInput();

        [InputPort("Threshold", "Threshold", 1)]
        public FloatInput thresholdInput = new FloatInput(true);

        [InputPort("Knee", "Knee", 2)]
        public FloatInput kneeInput = new FloatInput(true);

        [InputPort("Intensity", "Intensity", 3)]
        public FloatInput intensityInput = new FloatInput(true);

        [InputPort("Radius", "Radius", 4)]
        public IntInput radiusInput = new IntInput(true);

        [InputPort("Tint", "Tint", 5)]
        public ColorInput tintInput = new ColorInput(true);

        [InputPort("Glow Only", "GlowOnly", 6)]
        public BoolInput glowOnlyInput = new BoolInput(true);

        [OutputPort("Out", "Render Texture", 0)]
        public RenderTextureOutput renderOutput = new RenderTextureOutput();

        #endregion

        [SerializeField]
        private GlowModuleData glowData;

        /// <summary>
        /// Created in SetupEvent from the glow shader; while it is null, Update does nothing.
        /// </summary>
        private Material material;
        private RenderTexture outputBuffer;

        // Blur pyramid, index 0 = half resolution. upChain[level] has the same size
        // as downChain[level].
        private readonly RenderTexture[] downChain = new RenderTexture[MaxLevels];
        /// <summary>
        /// Only the first levels-1 entries are allocated; the rest are released by EnsureChain.
        /// </summary>
        private readonly RenderTexture[] upChain = new RenderTexture[MaxLevels];

        // True while the output texture holds real content; cleared ones are skipped
        // so a disconnected node settles instead of refilling every frame.
        private bool outputHasContent;

        private VisualElement previewContainer;

        protected override PolymorphicModuleData OnInitializeDerivedModuleData(string id)
        {
            glowData = new GlowModuleData
            {
                moduleType = ModuleType.Normal,
                moduleID = id,
            };

            ApplyDataToWrappers();
            return glowData;
        }

        protected override bool TryLoadModuleData(PolymorphicModuleData baseData, string rawJson)
        {
            // A failed cast returns false and keeps the current data; on success the data is
            // adopted and pushed into the input ports.
            if (!TryCast<GlowModuleData>(baseData, rawJson, out var data))
            {
                return false;
            }

            glowData = data;
            moduleData = glowData;
            ApplyDataToWrappers();
            return true;
        }

        private void ApplyDataToWrappers()
        {
            // Nothing to push before data exists; once it does, the ports become the live source
            // of every parameter.
            if (glowData == null)
            {
                return;
            }

            thresholdInput.Value = glowData.threshold;
            kneeInput.Value = glowData.knee;
            intensityInput.Value = glowData.intensity;
            radiusInput.Value = glowData.radius;
            tintInput.Value = glowData.tint;
            glowOnlyInput.Value = glowData.glowOnly;
        }

        // Shader param ids (cached, avoids string lookups per frame)
        private static readonly int BloomTexId = Shader.PropertyToID("_BloomTex");
        private static readonly int GlowTexelId = Shader.PropertyToID("_GlowTexel");
        private static readonly int ThresholdId = Shader.PropertyToID("_Threshold");
        private static readonly int IntensityId = Shader.PropertyToID("_Intensity");
        private static readonly int TintId = Shader.PropertyToID("_Tint");
        private static readonly int GlowOnlyId = Shader.PropertyToID("_GlowOnly");

        /// <summary>
        /// Pass indices handed to Graphics.Blit for the material's shader, in the order Update uses
        /// them.
        /// </summary>
        private const int PrefilterPass = 0;
        private const int DownsamplePass = 1;
        private const int UpsamplePass = 2;
        private const int CombinePass = 3;

        // Blur "Radius" input range
        private const int RadiusMin = 1;
        private const int RadiusMax = 6;
        /// <summary>
        /// Equals RadiusMax + 1, so the arrays hold the deepest chain EnsureChain can request.
        /// </summary>
        private const int MaxLevels = 7;
        /// <summary>
        /// A level is built only if both of its sides are at least this many pixels.
        /// </summary>
        private const int MinLevelSize = 2;

        protected override void SetupEvent()
        {
            // Without the shader no material is created; Update then returns early every frame and
            // the output keeps its last contents.
            var shader = Shader.Find("SymeVex/TextureGlow");
            if (shader == null)
            {
                Debug.LogError("[Glow] Shader 'SymeVex/TextureGlow' not found");
            }
            else
            {
                material = new Material(shader);
            }

            // Dropping the wire must not freeze a stale halo on the output
            inInput.OnDisconnect
                .Subscribe(_ => ClearOutput())
                .AddTo(this);

            ApplyDataToWrappers();
        }

        private void Update()
        {
            if (material == null)
            {
                return;
            }

            var source = inInput.Value;
            // An unusable source clears the output, at most once, through ClearOutput's content
            // flag.
            if (source == null || !source.IsCreated() || source.width <= 0 || source.height <= 0)
            {
                ClearOutput();
                return;
            }

            EnsureOutput(source.width, source.height);

            var threshold = Mathf.Max(0f, thresholdInput.Value);
            // Knee is a fraction of the threshold plus a tiny epsilon, which keeps 0.25/knee
            // finite at zero; for example, threshold 0.6 and knee 0.5 give knee 0.30001 and the
            // vector (0.6, 0.29999, 0.60002, about 0.8333).
            var knee = threshold * Mathf.Clamp01(kneeInput.Value) + 0.00001f;
            material.SetVector(ThresholdId, new Vector4(threshold, threshold - knee, knee * 2f, 0.25f / knee));

            // Mip chain down from the source, then back up
            var radius = ClampRadius(radiusInput.Value);
            var levels = EnsureChain(source.width, source.height, radius);

            // With zero levels, when a source side is under 4 pixels, the combine pass gets a
            // black texture instead of a bloom.
            Texture bloomTexture = Texture2D.blackTexture;
            if (levels > 0)
            {
                Graphics.Blit(source, downChain[0], material, PrefilterPass);
                for (var i = 1; i < levels; i++)
                {
                    Graphics.Blit(downChain[i - 1], downChain[i], material, DownsamplePass);
                }

                var chainOut = downChain[levels - 1];
                // Climbs from the smallest level, blending each result with down level i; for
                // example, with 3 levels up1 = up(down2, down1) and up0 = up(up1, down0). With 1
                // level the loop is skipped and down0 is the bloom.
                for (var i = levels - 2; i >= 0; i--)
                {
                    material.SetTexture(BloomTexId, downChain[i]);
                    Graphics.Blit(chainOut, upChain[i], material, UpsamplePass);
                    chainOut = upChain[i];
                }

                bloomTexture = chainOut;
            }

            material.SetTexture(BloomTexId, bloomTexture);
            // The texel size comes from the bloom texture actually bound, which is half resolution
            // or the black fallback, not from the source.
            material.SetVector(GlowTexelId, new Vector4(
                1f / bloomTexture.width,
                1f / bloomTexture.height,
                bloomTexture.width,
                bloomTexture.height));
            material.SetFloat(IntensityId, Mathf.Max(0f, intensityInput.Value));
            material.SetColor(TintId, tintInput.Value);
            material.SetFloat(GlowOnlyId, glowOnlyInput.Value ? 1f : 0f);

            Graphics.Blit(source, outputBuffer, material, CombinePass);
            // Marks the output as holding content, so the next invalid input clears it once.
            outputHasContent = true;

            // The preview texture is refreshed only on frames NodePreviewUI allows.
            if (NodePreviewUI.ShouldTick(this))
            {
                NodePreviewUI.SetTexture(previewContainer, outputBuffer);
            }
        }

        /// <summary>
        /// Clamp the glow radius input to its 1..6 UI range
        /// </summary>
        private static int ClampRadius(int radius)
        {
            return Mathf.Clamp(radius, RadiusMin, RadiusMax);
        }

        /// <summary>
        /// Make sure the blur pyramid matches the source size and the blur radius.
        /// Returns how many levels the chain has: radius+1 while every level is at
        /// least MinLevelSize, 0 when the source is too small to blur at all.
        /// </summary>
        private int EnsureChain(int width, int height, int radius)
        {
            // Each level halves both sides with integer division; for example, 1920x1080 at radius
            // 5 gives 960x540, 480x270, 240x135, 120x67, 60x33 and 30x16, which is 6 levels, while
            // a 6x6 source gives only 3x3, which is 1 level.
            var levels = 0;
            var w = width / 2;
            var h = height / 2;
            while (levels < radius + 1 && w >= MinLevelSize && h >= MinLevelSize)
            {
                EnsureChainTexture(downChain, levels, w, h, "Glow Down");
                levels++;
                w /= 2;
                h /= 2;
            }

            // Up levels exist for indices below levels-1; down levels at or beyond levels are
            // freed, so lowering the radius or shrinking the source releases memory.
            for (var i = 0; i < MaxLevels; i++)
            {
                // Up level i only exists from level i + 2 up, same size as down level i
                if (i < levels - 1)
                {
                    EnsureChainTexture(upChain, i, downChain[i].width, downChain[i].height, "Glow Up");
                }
                else
                {
                    ReleaseTexture(ref upChain[i]);
                }

                if (i >= levels)
                {
                    ReleaseTexture(ref downChain[i]);
                }
            }

            return levels;
        }

        private static void EnsureChainTexture(RenderTexture[] chain, int index, int width, int height, string name)
        {
            // Only the size is compared; the format is always ARGBHalf, created by this method
            // alone.
            var existing = chain[index];
            if (existing != null && existing.width == width && existing.height == height)
            {
                return;
            }

            ReleaseTexture(ref chain[index]);

            var texture = new RenderTexture(width, height, 0, RenderTextureFormat.ARGBHalf)
            {
                name = $"{name} {index}",
                filterMode = FilterMode.Bilinear,
                wrapMode = TextureWrapMode.Clamp,
            };
            texture.Create();

            chain[index] = texture;
        }

        /// <summary>
        /// A rebuilt output starts transparent, is marked empty and is published downstream;
        /// otherwise the existing buffer is kept.
        /// </summary>
        private void EnsureOutput(int width, int height)
        {
            if (outputBuffer != null && outputBuffer.width == width && outputBuffer.height == height)
            {
                return;
            }

            ReleaseTexture(ref outputBuffer);

            outputBuffer = new RenderTexture(width, height, 0, RenderTextureFormat.ARGBHalf)
            {
                name = "Glow Output",
                filterMode = FilterMode.Bilinear,
                wrapMode = TextureWrapMode.Clamp,
            };
            outputBuffer.Create();
            FillTransparent(outputBuffer);
            outputHasContent = false;

            renderOutput.OnNext(outputBuffer);
        }

        /// <summary>
        /// Wipe the output so stale (or post-disconnect) content disappears instead of
        /// freezing on screen. Does nothing once the texture is already empty.
        /// </summary>
        private void ClearOutput()
        {
            // Does nothing without an output or when it is already clear, so repeated calls on
            // every frame without input cost nothing.
            if (outputBuffer == null || !outputHasContent)
            {
                return;
            }

            FillTransparent(outputBuffer);
            outputHasContent = false;
        }

        private static void FillTransparent(RenderTexture texture)
        {
            // Restores the previously active target, so the clear does not change where later
            // rendering goes.
            var previous = RenderTexture.active;
            RenderTexture.active = texture;
            GL.Clear(true, true, Color.clear);
            RenderTexture.active = previous;
        }

        private static void ReleaseTexture(ref RenderTexture texture)
        {
            // Takes the slot by ref, so array entries and fields become null and are rebuilt on
            // demand.
            if (texture == null)
            {
                return;
            }

            texture.Release();
            Destroy(texture);
            texture = null;
        }

        private void ReleaseBuffers()
        {
            ReleaseTexture(ref outputBuffer);
            for (var i = 0; i < MaxLevels; i++)
            {
                ReleaseTexture(ref downChain[i]);
                ReleaseTexture(ref upChain[i]);
            }
        }

        public override void InitCustomUI()
        {
            // The preview container receives the output in Update only when the preview ticks.
            previewContainer = NodePreviewUI.CreateContainer(this);
            GeneratedNode.AddContent(previewContainer);
        }

        public override void RefreshFromData()
        {
            ApplyDataToWrappers();
        }

        protected override PolymorphicModuleData GetDerivedModuleData(PolymorphicModuleData md)
        {
            glowData = (GlowModuleData)md;
            // The same clamps that Update applies are saved, so a reload restores the effective
            // values, not the raw port inputs.
            glowData.threshold = Mathf.Max(0f, thresholdInput.Value);
            glowData.knee = Mathf.Clamp01(kneeInput.Value);
            glowData.intensity = Mathf.Max(0f, intensityInput.Value);
            glowData.radius = ClampRadius(radiusInput.Value);
            glowData.tint = tintInput.Value;
            glowData.glowOnly = glowOnlyInput.Value;
            return glowData;
        }

        protected override void OnModuleDestroy()
        {
            // GPU textures and the material are destroyed before the input ports are disposed.
            ReleaseBuffers();

            if (material != null)
            {
                Destroy(material);
            }

            inInput.Dispose();
            thresholdInput.Dispose();
            kneeInput.Dispose();
            intensityInput.Dispose();
            radiusInput.Dispose();
            tintInput.Dispose();
            glowOnlyInput.Dispose();
        }
    }
}
