/*
 * Relights a video texture each frame by blitting it through a shader loaded from Resources.
 * Optional depth and normal inputs fall back to the source itself or a black texture, flagged to
 * the shader, and up to eight screen lights are packed into fixed vector arrays. Unless delight is
 * zero, a temporary downsampled copy of the source is built each frame as an illumination texture
 * and released right after the blit. Settings live in reactive properties that are clamped when
 * loaded from the serialized data and written back on save. Ambient and shadow can also be driven
 * through float inputs. The output texture is created to match the source size and republished
 * only when recreated.
 */
using System;
using Newtonsoft.Json;
using SymeVex.UIToolkit;
using UniRx;
using UnityEngine;
using UnityEngine.UIElements;

namespace SymeVex.ModularSystemV2
{


    /// <summary>
    /// Relights flat video without the renderer ever outputting a G-Buffer: it
    /// synthesizes a screen-space pseudo G-Buffer (depth/normal optional) and
    /// shades it with the chained screen lights.
    /// </summary>
    [NodeCategory("Fx", "Deferred Light", "Relight flat video with a pseudo G-Buffer (depth/normal) and chained Screen Lights", 48, "DeferredLight")]
    public class DeferredLightModule : Module
    {
        /// <summary>
        /// Stored as an int in the data class; ApplyDataToState maps unknown ints back to Lit.
        /// </summary>
        public enum ShadingStyle
        {
            Lit,
            Toon,
        }

        [Serializable]
        public class DeferredLightModuleData : PolymorphicModuleData
        {
            /// <summary>
            /// Integer form of ShadingStyle so the value serializes as a plain number.
            /// </summary>
            public int style;
            public float ambient = 0.25f;
            public float delight = 0.5f;
            public float shadow = 0.6f;
            public float relief = 0.75f;
            public float specular = 0.30f;
            public float bands = 3f;
        }

        private const float AmbientMin = 0f;
        private const float AmbientMax = 1f;
        private const float DelightMin = 0f;
        private const float DelightMax = 1f;
        private const float ShadowMin = 0f;
        private const float ShadowMax = 1f;
        private const float ReliefMin = 0.1f;
        private const float ReliefMax = 2f;
        private const float SpecularMin = 0f;
        private const float SpecularMax = 2f;
        private const float BandsMin = 2f;
        private const float BandsMax = 8f;
        /// <summary>
        /// Height that stops the illumination downsampling: halving continues while the height
        /// stays above it.
        /// </summary>
        private const int IlluminationHeight = 24;

        /// <summary>
        /// Sampling offset in source texels used when no depth input is given.
        /// </summary>
        private const float PseudoDepthTexelScale = 2f;
        private const string ShaderResourceId = "SRDeferredLight";

        private static readonly int MainTexId = Shader.PropertyToID("_MainTex");
        private static readonly int DepthTexId = Shader.PropertyToID("_DepthTex");
        private static readonly int UseDepthId = Shader.PropertyToID("_UseDepth");
        private static readonly int NormalTexId = Shader.PropertyToID("_NormalTex");
        private static readonly int UseNormalId = Shader.PropertyToID("_UseNormal");
        private static readonly int IllumTexId = Shader.PropertyToID("_IllumTex");
        private static readonly int DelightId = Shader.PropertyToID("_Delight");
        private static readonly int AmbientId = Shader.PropertyToID("_Ambient");
        private static readonly int ShadowId = Shader.PropertyToID("_Shadow");
        private static readonly int ReliefId = Shader.PropertyToID("_Relief");
        private static readonly int SpecularId = Shader.PropertyToID("_Specular");
        private static readonly int StyleId = Shader.PropertyToID("_Style");
        private static readonly int BandsId = Shader.PropertyToID("_Bands");
        private static readonly int AspectId = Shader.PropertyToID("_Aspect");
        private static readonly int SrcTexelId = Shader.PropertyToID("_SrcTexel");
        private static readonly int LightPosId = Shader.PropertyToID("_LightPos");
        private static readonly int LightColorId = Shader.PropertyToID("_LightColor");
        private static readonly int LightCountId = Shader.PropertyToID("_LightCount");

        [SerializeField] private DeferredLightModuleData deferredData;

        [InputPort("In", "In", 0)] public RenderTextureInput textureInput = new();
        [InputPort("Depth", "Depth", 1)] public RenderTextureInput depthInput = new();
        [InputPort("Normal", "Normal", 2)] public RenderTextureInput normalInput = new();
        [InputPort("Lights", "Lights", 3)] public ScreenLightInput lightsInput = new();
        [InputPort("Ambient", "Ambient", 4)] public FloatInput ambientInput = new(true);
        [InputPort("Shadow", "Shadow", 5)] public FloatInput shadowInput = new(true);

        [OutputPort("Out", "Out", 0)] public RenderTextureOutput output = new();

        public readonly ReactiveProperty<ShadingStyle> currentStyle = new(ShadingStyle.Lit);
        public readonly ReactiveProperty<float> currentAmbient = new(0.25f);
        public readonly ReactiveProperty<float> currentDelight = new(0.5f);
        public readonly ReactiveProperty<float> currentShadow = new(0.6f);
        public readonly ReactiveProperty<float> currentRelief = new(0.75f);
        public readonly ReactiveProperty<float> currentSpecular = new(0.30f);
        public readonly ReactiveProperty<float> currentBands = new(3f);


        private Material material;
        private RenderTexture outputTexture;
        /// <summary>
        /// Fixed at eight slots to match the light cap in UploadLights; the arrays keep the same
        /// length on every upload.
        /// </summary>
        private readonly Vector4[] lightPositions = new Vector4[8];
        private readonly Vector4[] lightColors = new Vector4[8];

        protected override PolymorphicModuleData OnInitializeDerivedModuleData(string id)
        {
            deferredData = new DeferredLightModuleData
            {
                moduleType = ModuleType.Normal,
                moduleID = id,
            };
            ApplyDataToState(deferredData);
            return deferredData;
        }

        protected override bool TryLoadModuleData(PolymorphicModuleData baseData, string rawJson)
        {
            if (!TryCast(baseData, rawJson, out DeferredLightModuleData typed))
                return false;

            deferredData = typed;
            ApplyDataToState(deferredData);
            moduleData = deferredData;
            return true;
        }

        private void ApplyDataToState(DeferredLightModuleData value)
        {
            // Enum.IsDefined guards against corrupt or stale ints, for example 7 becomes Lit. Each
            // float is clamped into its slider range.
            currentStyle.Value = Enum.IsDefined(typeof(ShadingStyle), value.style) ? (ShadingStyle)value.style : ShadingStyle.Lit;
            currentAmbient.Value = Mathf.Clamp(value.ambient, AmbientMin, AmbientMax);
            currentDelight.Value = Mathf.Clamp(value.delight, DelightMin, DelightMax);
            currentShadow.Value = Mathf.Clamp(value.shadow, ShadowMin, ShadowMax);
            currentRelief.Value = Mathf.Clamp(value.relief, ReliefMin, ReliefMax);
            currentSpecular.Value = Mathf.Clamp(value.specular, SpecularMin, SpecularMax);
            currentBands.Value = Mathf.Clamp(value.bands, BandsMin, BandsMax);
            // Pushes the restored values into the two float inputs so they start equal to the
            // loaded state.
            ambientInput.Value = currentAmbient.Value;
            shadowInput.Value = currentShadow.Value;
        }

        protected override void SetupEvent()
        {
            var shader = Resources.Load<Shader>(ShaderResourceId);
            // Without the shader, the material stays null and Update returns at once every frame,
            // so the output is never produced.
            if (shader == null)
                Debug.LogError($"[DeferredLight] Resources/{ShaderResourceId} shader was not found.");
            else
                material = new Material(shader);

            // Couples each float input to its property within the same range the sliders use.
            ClampedFloatBinding.Bind(this, ambientInput, currentAmbient, AmbientMin, AmbientMax);
            ClampedFloatBinding.Bind(this, shadowInput, currentShadow, ShadowMin, ShadowMax);

            // Blanks the last rendered frame when the source is unplugged; the texture itself is
            // kept.
            textureInput.OnDisconnect.Subscribe(_ => ClearOutput()).AddTo(this);
        }

        private void Update()
        {
            if (material == null)
                return;

            var src = textureInput.Value;
            // With no source, the existing output is cleared to black each frame instead of
            // showing a stale image.
            if (src == null)
            {
                ClearOutput();
                return;
            }

            // Recreates the output only when the source size changes.
            EnsureOutput(src.width, src.height);
            var depth = depthInput.Value;
            var normal = normalInput.Value;

            material.SetTexture(MainTexId, src);
            // Without a depth input, the source itself is bound as depth and _UseDepth is 0, so
            // the slot always holds a valid texture.
            material.SetTexture(DepthTexId, depth != null ? depth : src);
            material.SetFloat(UseDepthId, depth != null ? 1f : 0f);
            material.SetTexture(NormalTexId, normal != null ? normal : Texture2D.blackTexture);
            material.SetFloat(UseNormalId, normal != null ? 1f : 0f);

            // With depth, the offset is one depth texel. Without it, the offset is two source
            // texels: a 1920×1080 source gives about (0.00104, 0.00185). The Max(…,1) guards
            // against division by zero.
            material.SetVector(SrcTexelId, depth != null
                ? new Vector2(1f / Mathf.Max(depth.width, 1), 1f / Mathf.Max(depth.height, 1))
                : new Vector2(PseudoDepthTexelScale / Mathf.Max(src.width, 1), PseudoDepthTexelScale / Mathf.Max(src.height, 1)));
            material.SetFloat(DelightId, currentDelight.Value);
            material.SetFloat(AmbientId, currentAmbient.Value);
            material.SetFloat(ShadowId, currentShadow.Value);
            material.SetFloat(ReliefId, currentRelief.Value);
            material.SetFloat(SpecularId, currentSpecular.Value);
            material.SetFloat(StyleId, currentStyle.Value == ShadingStyle.Toon ? 1f : 0f);
            // Band count is rounded to a whole number before upload, for example 3.2 becomes 3.
            material.SetFloat(BandsId, Mathf.Round(currentBands.Value));
            // Width over height, for example 1920/1080 ≈ 1.778.
            material.SetFloat(AspectId, (float)src.width / Mathf.Max(src.height, 1));
            UploadLights(lightsInput.Value);

            // At zero delight, the downsample chain is skipped and a gray texture fills the
            // illumination slot.
            if (currentDelight.Value <= 0f)
            {
                material.SetTexture(IllumTexId, Texture2D.grayTexture);
                Graphics.Blit(src, outputTexture, material);
                return;
            }

            // Cheap illumination proxy: a downsampled copy of the input source.
            var illumination = CreateIlluminationTexture(src);
            // The finally block returns the temporary texture even if the blit throws.
            try
            {
                material.SetTexture(IllumTexId, illumination);
                Graphics.Blit(src, outputTexture, material);
            }
            finally
            {
                RenderTexture.ReleaseTemporary(illumination);
            }
        }

        /// <summary>
        /// With no lights connected, one default light is written; otherwise at most eight are
        /// taken. Slots past count keep what an earlier frame wrote, and _LightCount tells how many
        /// leading slots were filled this frame.
        /// </summary>
        private void UploadLights(ScreenLightData lights)
        {
            int count;
            if (lights == null)
            {
                WriteLight(0, ScreenLightData.DefaultLight);
                count = 1;
            }
            else
            {
                count = Mathf.Min(lights.Count, 8);
                for (int i = 0; i < count; i++)
                    WriteLight(i, lights.Lights[i]);
            }

            material.SetVectorArray(LightPosId, lightPositions);
            material.SetVectorArray(LightColorId, lightColors);
            material.SetFloat(LightCountId, count);
        }

        private void WriteLight(int index, ScreenLightData.Light light)
        {
            // The w component flags the kind: 1 for directional, 0 for any other kind.
            lightPositions[index] = new Vector4(light.position.x, light.position.y, light.position.z,
                light.kind == ScreenLightData.LightKind.Directional ? 1f : 0f);
            // Intensity is folded into the color, and range rides in alpha. For example, color (1,
            // 0.5, 0) with intensity 2 and range 3 becomes (2, 1, 0, 3).
            var radiance = light.color * light.intensity;
            lightColors[index] = new Vector4(radiance.r, radiance.g, radiance.b, light.range);
        }

        /// <summary>
        /// Halves the size at least once, then keeps halving while the height exceeds
        /// IlluminationHeight and the width is above 1. A 1920×1080 source passes through 960×540,
        /// 480×270, 240×135, 120×67 and 60×33 before stopping at 30×16. Each step blits bilinearly
        /// from the previous one and then releases it, so only the returned texture is live. The
        /// caller owns it and must release it.
        /// </summary>
        private static RenderTexture CreateIlluminationTexture(RenderTexture source)
        {
            RenderTexture current = null;
            var width = source.width;
            var height = source.height;
            Texture from = source;

            do
            {
                width = Mathf.Max(width / 2, 1);
                height = Mathf.Max(height / 2, 1);
                var next = RenderTexture.GetTemporary(width, height, 0, RenderTextureFormat.ARGBHalf);
                next.filterMode = FilterMode.Bilinear;
                Graphics.Blit(from, next);

                if (current != null)
                    RenderTexture.ReleaseTemporary(current);

                current = next;
                from = next;
            }
            while (height > IlluminationHeight && width > 1);

            return current;
        }

        private void EnsureOutput(int width, int height)
        {
            // A size match reuses the texture, so downstream holds the same reference from frame
            // to frame.
            if (outputTexture != null && outputTexture.width == width && outputTexture.height == height)
                return;

            ReleaseOutput();

            outputTexture = new RenderTexture(width, height, 0, RenderTextureFormat.ARGBHalf)
            {
                name = "DeferredLight Output",
            };
            outputTexture.filterMode = FilterMode.Bilinear;
            outputTexture.wrapMode = TextureWrapMode.Clamp;
            // The new texture is cleared before it is published, so consumers never read
            // uninitialized memory.
            outputTexture.Create();
            ClearOutput();
            // Publishing happens only here, so consumers receive a new reference whenever the size
            // changes.
            output.OnNext(outputTexture);
        }

        private void ClearOutput()
        {
            if (outputTexture == null)
                return;

            // Saving and restoring RenderTexture.active keeps the clear from disturbing whatever
            // target was bound before; both depth and color are cleared to black.
            var previous = RenderTexture.active;
            RenderTexture.active = outputTexture;
            GL.Clear(true, true, Color.black);
            RenderTexture.active = previous;
        }

        private void ReleaseOutput()
        {
            if (outputTexture == null)
                return;

            // Release frees the GPU memory and Destroy removes the object. Nulling the field makes
            // a repeat call a no-op.
            outputTexture.Release();
            UnityEngine.Object.Destroy(outputTexture);
            outputTexture = null;
        }

        public override void InitCustomUI()
        {
            var wrapper = new VisualElement();
            wrapper.Add(ModuleUIHelper.CreateEnumDropdown<ShadingStyle>(currentStyle, this));
            AddMidiSlider(wrapper, "Ambient", currentAmbient, AmbientMin, AmbientMax, "ambient");
            AddMidiSlider(wrapper, "Delight", currentDelight, DelightMin, DelightMax, "delight");
            AddMidiSlider(wrapper, "Shadow", currentShadow, ShadowMin, ShadowMax, "shadow");
            AddMidiSlider(wrapper, "Relief", currentRelief, ReliefMin, ReliefMax, "relief");
            AddMidiSlider(wrapper, "Specular", currentSpecular, SpecularMin, SpecularMax, "specular");
            // Bands uses a continuous slider; Update rounds it when it is sent to the shader.
            AddMidiSlider(wrapper, "Bands", currentBands, BandsMin, BandsMax, "bands");
            GeneratedNode.AddContent(wrapper);
        }

        public override void RefreshFromData()
        {
            // Returns early if no data has been assigned yet.
            if (deferredData == null)
                return;

            ApplyDataToState(deferredData);
        }

        protected override PolymorphicModuleData GetDerivedModuleData(PolymorphicModuleData md)
        {
            // Casts the passed data, copies every live setting into it, and keeps it as
            // deferredData for later refreshes.
            deferredData = (DeferredLightModuleData)md;
            deferredData.style = (int)currentStyle.Value;
            deferredData.ambient = currentAmbient.Value;
            deferredData.delight = currentDelight.Value;
            deferredData.shadow = currentShadow.Value;
            deferredData.relief = currentRelief.Value;
            deferredData.specular = currentSpecular.Value;
            deferredData.bands = currentBands.Value;
            return deferredData;
        }

        protected override void OnModuleDestroy()
        {
            // Frees the output and material first, then disposes all six inputs so no
            // subscriptions outlive the module.
            ReleaseOutput();
            if (material != null)
                Destroy(material);
            textureInput.Dispose();
            depthInput.Dispose();
            normalInput.Dispose();
            lightsInput.Dispose();
            ambientInput.Dispose();
            shadowInput.Dispose();
        }
    }
}
