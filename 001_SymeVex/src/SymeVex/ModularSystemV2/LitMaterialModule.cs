/*
 * Creates one instanced material from the SymeVex/SRLit shader and drives its base color, emission
 * color, emission intensity, smoothness and rim parameters from input streams. The material is
 * emitted once during setup, and later input changes edit that same object. Values round-trip
 * through the serialized data record via ApplyDataToWrappers and GetDerivedModuleData. When the
 * node UI exists, Update renders the material on a sphere into a preview container.
 */
using UniRx;
using UnityEngine;
using UnityEngine.UIElements;
using SymeVex.Render3D;
using SymeVex.UIToolkit;

namespace SymeVex.ModularSystemV2
{
    // SR-Lit material (rim + emission). Input pins are connectable so a scalar graph can feed them.
    [NodeCategory("3D", "LitMaterial", "SR-Lit material (custom lighting)", 20, "LitMaterial")]
    public class LitMaterialModule : Module
    {
        [SerializeField] LitMaterialModuleData litData;

        [InputPort("Color", "BaseColor", 0)]
        public ColorInput baseColorInput = new ColorInput(isConnectionOptional: true);
        [InputPort("Emission", "EmissionColor", 1)]
        public ColorInput emissionColorInput = new ColorInput(isConnectionOptional: true);
        [InputPort("Emit", "EmissionIntensity", 2)]
        public FloatInput emissionIntensityInput = new FloatInput(isConnectionOptional: true);
        [InputPort("Smooth", "Smoothness", 3)]
        public FloatInput smoothnessInput = new FloatInput(isConnectionOptional: true);
        [InputPort("Rim", "Rim Intensity", 4)]
        public FloatInput rimInput = new FloatInput(isConnectionOptional: true);
        [OutputPort("Material", "Material", 0)]
        public MaterialOutput materialOutput = new MaterialOutput();

        Material material;
        VisualElement previewContainer;
        MiniPreviewRenderer preview;

        protected override PolymorphicModuleData OnInitializeDerivedModuleData(string id)
        {
            litData = new LitMaterialModuleData
            {
                moduleType = ModuleType.Normal,
                moduleID = id
            };
            return litData;
        }

        protected override bool TryLoadModuleData(PolymorphicModuleData baseData, string rawJson)
        {
            if (PolymorphicModuleData.TryCast(baseData, rawJson, out LitMaterialModuleData data))
            {
                litData = data;
                moduleData = litData;
                ApplyDataToWrappers();
                return true;
            }
            return false;
        }

        protected override void SetupEvent()
        {
            var shader = Shader.Find("SymeVex/SRLit");
            // Without the shader the method exits before creating the material, subscribing or
            // emitting. The output then never carries a material, and Update skips the preview.
            if (shader == null)
            {
                Debug.LogError("[LitMaterial] Shader 'SymeVex/SRLit' not found");
                return;
            }
            // Instancing is enabled at creation, so a consumer that requires it finds it already
            // set.
            material = new Material(shader) { enableInstancing = true };
            BuiltinMeshUtil.ApplyDepthConvention(material);

            baseColorInput.OnColorChanged.Subscribe(c => material.SetColor("_BaseColor", c)).AddTo(this);
            emissionColorInput.OnColorChanged.Subscribe(c => material.SetColor("_EmissionColor", c)).AddTo(this);
            // Shader values are clamped: emission intensity to at least 0, smoothness to 0..1, rim
            // to 0..2. For example, a rim input of 3 is sent as 2, while the wrapper and the saved
            // data keep 3.
            emissionIntensityInput.OnFloatChanged.Subscribe(v => material.SetFloat("_EmissionIntensity", Mathf.Max(0f, v))).AddTo(this);
            smoothnessInput.OnFloatChanged.Subscribe(v => material.SetFloat("_Smoothness", Mathf.Clamp01(v))).AddTo(this);
            rimInput.OnFloatChanged.Subscribe(v => material.SetFloat("_RimIntensity", Mathf.Clamp(v, 0f, 2f))).AddTo(this);

            ApplyDataToWrappers();
            // Emitted once; later input changes edit this same material object, so consumers see
            // them without a new emission.
            materialOutput.OnNext(material);
        }

        void ApplyDataToWrappers()
        {
            if (litData == null) return;
            baseColorInput.Value = litData.baseColor;
            emissionColorInput.Value = litData.emissionColor;
            emissionIntensityInput.Value = litData.emissionIntensity;
            smoothnessInput.Value = litData.smoothness;
            rimInput.Value = litData.rim;
        }

        public override void InitCustomUI()
        {
            previewContainer = NodePreviewUI.CreateContainer(this);
            GeneratedNode.AddContent(previewContainer);
        }

        // Self-contained preview of this material's own look.
        void Update()
        {
            // Needs the container from InitCustomUI, a created material, and ShouldTick allowing a
            // render this frame.
            if (previewContainer == null || material == null || !NodePreviewUI.ShouldTick(this)) return;
            // The renderer is created lazily, only once a preview is actually drawn.
            if (preview == null) preview = new MiniPreviewRenderer();
            // The third argument grows by 30 per second of Time.time, for example 60 after two
            // seconds.
            preview.RenderMesh(BuiltinMeshUtil.Get("New-Sphere.fbx", PrimitiveType.Sphere),
                material, Time.time * 30f);
            NodePreviewUI.SetTexture(previewContainer, preview.Texture);
        }

        public override void RefreshFromData() => ApplyDataToWrappers();

        protected override PolymorphicModuleData GetDerivedModuleData(PolymorphicModuleData md)
        {
            litData = (LitMaterialModuleData)md;
            litData.baseColor = baseColorInput.Value;
            litData.emissionColor = emissionColorInput.Value;
            litData.emissionIntensity = emissionIntensityInput.Value;
            litData.smoothness = smoothnessInput.Value;
            litData.rim = rimInput.Value;
            return litData;
        }

        protected override void OnModuleDestroy()
        {
            preview?.Dispose();
            // This module created the material in SetupEvent, so it destroys it here; the null
            // check covers the missing-shader path.
            if (material != null) Object.Destroy(material);
        }

        [System.Serializable]
        public class LitMaterialModuleData : PolymorphicModuleData
        {
            /// <summary>
            /// Defaults for a new node: white base, emission effectively off through zero
            /// intensity, and mid smoothness.
            /// </summary>
            public Color baseColor = Color.white;
            public Color emissionColor = Color.white;
            public float emissionIntensity = 0f;
            public float smoothness = 0.5f;
            public float rim = 0.35f;
        }
    }
}
