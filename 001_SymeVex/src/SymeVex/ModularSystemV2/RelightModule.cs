/*
 * Applies a lighting effect to an incoming render texture using the Resources shader SRRelight,
 * with an optional depth map and an optional back texture, and publishes the result on the Out
 * port. Thirteen reactive properties hold the live settings. Sliders edit them, and four linked
 * input ports (light X, light Y, color, intensity) are tied to the matching ones. Saved
 * RelightModuleData is copied into them with clamping on create, load and refresh, and copied back
 * out when gathered for saving. Update pushes every setting into the material each frame and blits
 * into an owned output texture sized to the source.
 */
using System;
using SymeVex.UIToolkit;
using UnityEngine;
using UnityEngine.UIElements;
using UniRx;


namespace SymeVex.ModularSystemV2
{
    [NodeCategory(
        topCategory: "Fx",
        subCategory: "Relight",
        description: "Relight flat video using a depth map (fake 3D lighting)",
        order: 41,
        shortTitle: "Relight"
    )]
    public class RelightModule : Module
    {
        /// <summary>
        /// Light X and Y share one symmetric range of -1 to 1. The min/max pairs below are the
        /// clamp limits used both when applying saved data and for the sliders.
        /// </summary>
        const float LightRange = 1f;
        const float LightDepthMin = 0f;
        const float LightDepthMax = 1f;
        const float LightZMin = 0f;
        const float LightZMax = 2f;
        const float IntensityMin = 0f;
        const float IntensityMax = 3f;
        const float AmbientMin = 0f;
        const float AmbientMax = 1f;
        const float NormalStrengthMin = 0f;
        const float NormalStrengthMax = 8f;
        const float RimMin = 0f;
        const float RimMax = 2f;
        const float GlowMin = 0f;
        const float GlowMax = 2f;
        const float RaysMin = 0f;
        const float RaysMax = 2f;
        const float BackShowMin = 0f;
        const float BackShowMax = 1f;
        const float SpillMin = 0f;
        const float SpillMax = 2f;
        /// <summary>
        /// Specular and shininess are sent to the shader every frame but have no slider, port or
        /// saved field.
        /// </summary>
        const float FixedShininess = 24f;
        const float FixedSpecular = 0.25f;

        [SerializeField]
        RelightModuleData relightData;

        [InputPort("In", "In", 0)]
        public RenderTextureInput textureInput = new RenderTextureInput();

        /// <summary>
        /// Depth and Back are optional. When either is empty, Update binds a black texture and sets
        /// the matching Use flag to 0.
        /// </summary>
        [InputPort("Depth", "Depth", 1)]
        public RenderTextureInput depthInput = new RenderTextureInput();

        [InputPort("Back", "Back", 2)]
        public RenderTextureInput backInput = new RenderTextureInput();

        /// <summary>
        /// SetupEvent binds the Light X and Y ports to currentLightX and currentLightY, using the
        /// LightRange limits.
        /// </summary>
        [InputPort("Light X", "LightX", 3)]
        public FloatInput lightXInput = new FloatInput(isLinked: true);

        [InputPort("Light Y", "LightY", 4)]
        public FloatInput lightYInput = new FloatInput(isLinked: true);
        /// <summary>
        /// These are the live values read by Update and the sliders. Their initial values match the
        /// RelightModuleData defaults, and ApplyDataToState overwrites them when a module is
        /// created or loaded.
        /// </summary>
        public readonly ReactiveProperty<float> currentLightX = new ReactiveProperty<float>(0.4f);
        public readonly ReactiveProperty<float> currentLightY = new ReactiveProperty<float>(0.4f);
        public readonly ReactiveProperty<float> currentLightDepth = new ReactiveProperty<float>(1f);
        public readonly ReactiveProperty<float> currentLightZ = new ReactiveProperty<float>(0.5f);
        public readonly ReactiveProperty<Color> currentLightColor = new ReactiveProperty<Color>(Color.white);
        public readonly ReactiveProperty<float> currentIntensity = new ReactiveProperty<float>(1f);
        public readonly ReactiveProperty<float> currentAmbient = new ReactiveProperty<float>(0.30f);
        public readonly ReactiveProperty<float> currentNormalStrength = new ReactiveProperty<float>(2f);
        public readonly ReactiveProperty<float> currentRim = new ReactiveProperty<float>(0.5f);
        public readonly ReactiveProperty<float> currentGlow = new ReactiveProperty<float>(0.8f);
        public readonly ReactiveProperty<float> currentRays = new ReactiveProperty<float>(0.8f);
        public readonly ReactiveProperty<float> currentBackShow = new ReactiveProperty<float>(1f);
        public readonly ReactiveProperty<float> currentSpill = new ReactiveProperty<float>(0.8f);

        /// <summary>
        /// SetupEvent binds this port both ways to currentLightColor. No slider sets the light
        /// color, so this port and saved data are how it normally changes.
        /// </summary>
        [InputPort("Color", "Color", 5)]
        public ColorInput colorInput = new ColorInput(isLinked: true);

        [InputPort("Intensity", "Intensity", 6)]
        public FloatInput intensityInput = new FloatInput(isLinked: true);

        [OutputPort("Out", "Out", 0)]
        public RenderTextureOutput output = new RenderTextureOutput();

        /// <summary>
        /// The material is null when the shader fails to load, which turns Update into a no-op.
        /// </summary>
        Material material;
        /// <summary>
        /// This is the owned output: EnsureOutput recreates it when the size changes and
        /// ReleaseOutput frees it.
        /// </summary>
        RenderTexture outputTexture;

        /// <summary>
        /// Property IDs are resolved once, so the per-frame Set calls avoid string lookups.
        /// </summary>
        static readonly int MainTexId = Shader.PropertyToID("_MainTex");
        static readonly int DepthTexId = Shader.PropertyToID("_DepthTex");
        static readonly int UseDepthId = Shader.PropertyToID("_UseDepth");
        static readonly int LightPosId = Shader.PropertyToID("_LightPos");
        static readonly int LightDepthId = Shader.PropertyToID("_LightDepth");
        static readonly int LightZId = Shader.PropertyToID("_LightZ");
        static readonly int GlowId = Shader.PropertyToID("_Glow");
        static readonly int RaysId = Shader.PropertyToID("_Rays");
        static readonly int AspectId = Shader.PropertyToID("_Aspect");
        static readonly int BackTexId = Shader.PropertyToID("_BackTex");
        static readonly int UseBackId = Shader.PropertyToID("_UseBack");
        static readonly int BackShowId = Shader.PropertyToID("_BackShow");
        static readonly int SpillId = Shader.PropertyToID("_Spill");
        static readonly int LightColorId = Shader.PropertyToID("_LightColor");
        static readonly int IntensityId = Shader.PropertyToID("_Intensity");
        static readonly int AmbientId = Shader.PropertyToID("_Ambient");
        static readonly int NormalStrengthId = Shader.PropertyToID("_NormalStrength");
        static readonly int SpecularId = Shader.PropertyToID("_Specular");
        static readonly int ShininessId = Shader.PropertyToID("_Shininess");
        static readonly int RimId = Shader.PropertyToID("_Rim");

        [Serializable]
        public class RelightModuleData : PolymorphicModuleData
        {
            /// <summary>
            /// These are the serialized settings. Out-of-range values are clamped when applied, not
            /// when stored.
            /// </summary>
            public float lightX = 0.4f;
            public float lightY = 0.4f;
            public float lightDepth = 1f;
            public float lightZ = 0.5f;
            public Color lightColor = Color.white;
            public float intensity = 1f;
            public float ambient = 0.3f;
            public float normalStrength = 2f;
            public float rim = 0.5f;
            public float glow = 0.8f;
            public float rays = 0.8f;
            public float backShow = 1f;
            public float spill = 0.8f;
        }

        protected override PolymorphicModuleData OnInitializeDerivedModuleData(string id)
        {
            relightData = new RelightModuleData
            {
                moduleType = ModuleType.Normal,
                moduleID = id
            };
            // Applying the fresh defaults keeps the properties and input wrappers in step with the
            // data from the start.
            ApplyDataToState(relightData);
            return relightData;
        }

        protected override bool TryLoadModuleData(PolymorphicModuleData baseData, string rawJson)
        {
            if (!PolymorphicModuleData.TryCast(baseData, rawJson, out RelightModuleData derived))
            {
                return false;
            }

            // Loaded values may be out of range. They are clamped into the live state, while
            // relightData keeps them as read until the next save overwrites it.
            relightData = derived;
            ApplyDataToState(relightData);
            moduleData = relightData;
            return true;
        }

        void ApplyDataToState(RelightModuleData value)
        {
            // Each value is clamped to its range. For example, a saved intensity of 5 becomes 3,
            // and a lightX of -1.5 becomes -1. Light color is copied unclamped.
            currentLightX.Value = Mathf.Clamp(value.lightX, -LightRange, LightRange);
            currentLightY.Value = Mathf.Clamp(value.lightY, -LightRange, LightRange);
            currentLightDepth.Value = Mathf.Clamp(value.lightDepth, LightDepthMin, LightDepthMax);
            currentLightZ.Value = Mathf.Clamp(value.lightZ, LightZMin, LightZMax);
            currentLightColor.Value = value.lightColor;
            currentIntensity.Value = Mathf.Clamp(value.intensity, IntensityMin, IntensityMax);
            currentAmbient.Value = Mathf.Clamp(value.ambient, AmbientMin, AmbientMax);
            currentNormalStrength.Value = Mathf.Clamp(value.normalStrength, NormalStrengthMin, NormalStrengthMax);
            currentRim.Value = Mathf.Clamp(value.rim, RimMin, RimMax);
            currentGlow.Value = Mathf.Clamp(value.glow, GlowMin, GlowMax);
            currentRays.Value = Mathf.Clamp(value.rays, RaysMin, RaysMax);
            currentBackShow.Value = Mathf.Clamp(value.backShow, BackShowMin, BackShowMax);
            currentSpill.Value = Mathf.Clamp(value.spill, SpillMin, SpillMax);
            // This mirrors the four port-backed values into their linked input wrappers, so the
            // ports show the same values as the state.
            lightXInput.Value = currentLightX.Value;
            lightYInput.Value = currentLightY.Value;
            colorInput.Value = currentLightColor.Value;
            intensityInput.Value = currentIntensity.Value;
        }

        protected override void SetupEvent()
        {
            // A missing shader is logged, but setup continues, so port bindings still work and
            // only rendering is skipped.
            var shader = Resources.Load<Shader>("SRRelight");
            if (shader == null)
            {
                Debug.LogError("[Relight] Resources/SRRelight shader was not found.");
            }
            else
            {
                material = new Material(shader);
            }

            // Each call hands ClampedFloatBinding this module, a linked port, its reactive
            // property, and the same limits used elsewhere for that setting.
            ClampedFloatBinding.Bind(this, lightXInput, currentLightX, -LightRange, LightRange);
            ClampedFloatBinding.Bind(this, intensityInput, currentIntensity, IntensityMin, IntensityMax);
            ClampedFloatBinding.Bind(this, lightYInput, currentLightY, -LightRange, LightRange);

            // This is a two-way link: port changes set the property, and property changes write
            // back to the port. ReactiveProperty skips equal values, and subscribing pushes the
            // current color to the port at once.
            colorInput.OnColorChanged.Subscribe(v => currentLightColor.Value = v).AddTo(this);
            currentLightColor.Subscribe(v => colorInput.Value = v).AddTo(this);

            // On disconnect, this clears the existing output to black. Update also clears it every
            // frame while no source is present.
            textureInput.OnDisconnect.Subscribe(_ => ClearOutput()).AddTo(this);
        }

        void Update()
        {
            if (material == null)
            {
                return;
            }

            // The port's current value is read each frame instead of being cached from an event.
            RenderTexture sourceTexture = textureInput.Value;
            if (sourceTexture == null)
            {
                // The last texture stays allocated but black, so downstream consumers see black
                // instead of a stale frame.
                ClearOutput();
                return;
            }

            // The output is sized before the Set calls, so the Blit target exists and matches the
            // source.
            EnsureOutput(sourceTexture.width, sourceTexture.height);

            RenderTexture depthTexture = depthInput.Value;
            material.SetTexture(MainTexId, sourceTexture);
            // When the depth input is missing, a black texture is bound and UseDepth is set to 0,
            // so the shader always has a texture in this slot.
            material.SetTexture(DepthTexId, depthTexture != null ? depthTexture : (Texture)Texture2D.blackTexture);
            material.SetFloat(UseDepthId, depthTexture != null ? 1f : 0f);
            // Light X and Y go in the first two components, and the rest are zero.
            material.SetVector(LightPosId, new Vector4(currentLightX.Value, currentLightY.Value, 0f, 0f));
            material.SetFloat(LightDepthId, currentLightDepth.Value);
            material.SetFloat(LightZId, currentLightZ.Value);
            material.SetColor(LightColorId, currentLightColor.Value);
            material.SetFloat(IntensityId, currentIntensity.Value);
            material.SetFloat(AmbientId, currentAmbient.Value);
            material.SetFloat(NormalStrengthId, currentNormalStrength.Value);
            material.SetFloat(SpecularId, FixedSpecular);
            material.SetFloat(ShininessId, FixedShininess);
            material.SetFloat(RimId, currentRim.Value);
            material.SetFloat(GlowId, currentGlow.Value);
            material.SetFloat(RaysId, currentRays.Value);

            RenderTexture backTexture = backInput.Value;
            // The back input falls back the same way: a black texture with UseBack at 0.
            material.SetTexture(BackTexId, backTexture != null ? backTexture : (Texture)Texture2D.blackTexture);
            material.SetFloat(UseBackId, backTexture != null ? 1f : 0f);
            material.SetFloat(BackShowId, currentBackShow.Value);
            material.SetFloat(SpillId, currentSpill.Value);
            // Aspect is width over height, with height floored at 1 to avoid dividing by zero. A
            // 1920×1080 source gives about 1.778.
            material.SetFloat(AspectId, (sourceTexture.width / (float)Mathf.Max(sourceTexture.height, 1)));

            // This writes into the texture already published by EnsureOutput, so nothing is
            // re-sent per frame.
            Graphics.Blit(sourceTexture, outputTexture, material);
        }

        void EnsureOutput(int width, int height)
        {
            // A matching size keeps the current texture, so steady input allocates nothing and
            // emits nothing.
            if (outputTexture != null && outputTexture.width == width && outputTexture.height == height)
            {
                return;
            }

            ReleaseOutput();
            outputTexture = new RenderTexture(width, height, 0, RenderTextureFormat.ARGBHalf)
            {
                name = "Relight Output",
                filterMode = FilterMode.Bilinear,
                wrapMode = TextureWrapMode.Clamp
            };
            outputTexture.Create();
            // A new texture starts cleared to black, so its contents are defined before anything
            // is drawn into it.
            ClearOutput();
            // Downstream is notified only when the output is replaced.
            output.OnNext(outputTexture);
        }

        void ClearOutput()
        {
            if (outputTexture == null)
            {
                return;
            }

            // The active target is saved and restored, so the clear does not redirect other
            // rendering in the frame.
            RenderTexture previousTarget = RenderTexture.active;
            RenderTexture.active = outputTexture;
            GL.Clear(clearDepth: true, clearColor: true, Color.black);
            RenderTexture.active = previousTarget;
        }

        void ReleaseOutput()
        {
            if (outputTexture == null)
            {
                return;
            }

            outputTexture.Release();
            Destroy(outputTexture);
            // The field is nulled so ClearOutput and EnsureOutput treat the texture as absent.
            outputTexture = null;
        }

        public override void InitCustomUI()
        {
            // There is one slider per reactive property except light color. Each uses the same
            // limits as ApplyDataToState, plus a parameter id handed to AddMidiSlider.
            var root = new VisualElement();
            AddMidiSlider(root,
                label: "Light X",
                value: currentLightX,
                min: -LightRange,
                max: LightRange, midiParamId: "lightX");
            AddMidiSlider(root,
                label: "Light Y",
                value: currentLightY,
                min: -LightRange,
                max: LightRange, midiParamId: "lightY");
            AddMidiSlider(root,
                label: "Light Depth",
                value: currentLightDepth,
                min: LightDepthMin,
                max: LightDepthMax, midiParamId: "lightDepth");
            AddMidiSlider(root,
                label: "Light Z",
                value: currentLightZ,
                min: LightZMin,
                max: LightZMax, midiParamId: "lightZ");
            AddMidiSlider(root,
                label: "Intensity",
                value: currentIntensity,
                min: IntensityMin,
                max: IntensityMax, midiParamId: "intensity");
            AddMidiSlider(root,
                label: "Ambient",
                value: currentAmbient,
                min: AmbientMin,
                max: AmbientMax, midiParamId: "ambient");
            AddMidiSlider(root,
                label: "Normal",
                value: currentNormalStrength,
                min: NormalStrengthMin,
                max: NormalStrengthMax, midiParamId: "normal");
            AddMidiSlider(root,
                label: "Rim",
                value: currentRim,
                min: RimMin,
                max: RimMax, midiParamId: "rim");
            AddMidiSlider(root,
                label: "Glow",
                value: currentGlow,
                min: GlowMin,
                max: GlowMax, midiParamId: "glow");
            AddMidiSlider(root,
                label: "Rays",
                value: currentRays,
                min: RaysMin,
                max: RaysMax, midiParamId: "rays");
            AddMidiSlider(root,
                label: "Back Show",
                value: currentBackShow,
                min: BackShowMin,
                max: BackShowMax, midiParamId: "backShow");
            AddMidiSlider(root,
                label: "Spill",
                value: currentSpill,
                min: SpillMin,
                max: SpillMax, midiParamId: "spill");
            GeneratedNode.AddContent(root);
        }

        public override void RefreshFromData()
        {
            // There is nothing to apply until data has been created or loaded.
            if (relightData == null)
            {
                return;
            }

            ApplyDataToState(relightData);
        }

        protected override PolymorphicModuleData GetDerivedModuleData(PolymorphicModuleData md)
        {
            // The cast throws if md is not RelightModuleData. Every live value, whether set by
            // ports, sliders or loaded data, is written back so the saved data matches what is
            // rendered.
            relightData = (RelightModuleData)md;
            relightData.lightX = currentLightX.Value;
            relightData.lightY = currentLightY.Value;
            relightData.lightDepth = currentLightDepth.Value;
            relightData.lightZ = currentLightZ.Value;
            relightData.lightColor = currentLightColor.Value;
            relightData.intensity = currentIntensity.Value;
            relightData.ambient = currentAmbient.Value;
            relightData.normalStrength = currentNormalStrength.Value;
            relightData.rim = currentRim.Value;
            relightData.glow = currentGlow.Value;
            relightData.rays = currentRays.Value;
            relightData.backShow = currentBackShow.Value;
            relightData.spill = currentSpill.Value;
            return relightData;
        }

        protected override void OnModuleDestroy()
        {
            // This releases the GPU resources the module created, then disposes the seven input
            // ports.
            ReleaseOutput();
            if (material != null)
            {
                Destroy(material);
            }
            textureInput.Dispose();
            depthInput.Dispose();
            backInput.Dispose();
            lightXInput.Dispose();
            lightYInput.Dispose();
            colorInput.Dispose();
            intensityInput.Dispose();
        }
    }
}
