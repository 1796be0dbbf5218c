/*
 * Defines four node-graph modules: an additive glow material source, two per-frame render-texture
 * effects (depth of field and HDR colour grade), and a spherical field effector that reshapes a
 * point cloud. All four share one persistence lifecycle. OnInitializeDerivedModuleData creates
 * fresh settings, TryLoadModuleData adopts saved JSON and pushes it into the input ports, and
 * GetDerivedModuleData copies the live port values back for saving. SetupEvent wires the port
 * subscriptions and publishes outputs. The texture effects blit their input into an owned output
 * buffer in Update, while the effector rewrites a reused point cloud every frame. Objects they
 * create are released in OnModuleDestroy.
 */
using System;
using Cysharp.Threading.Tasks;
using UniRx;
using SymeVex.Render3D;
using SymeVex.UIToolkit;
using UnityEngine;
using UnityEngine.UIElements;

namespace SymeVex.ModularSystemV2
{
    /// <summary>
    /// Glow. Procedural additive glow material. Colour/Intensity/Softness are inputs.
    /// </summary>
    [NodeCategory("3D", "GlowMaterial", "Additive glow sprite material", 21, "GlowMaterial", false)]
    public class GlowMaterialModule : Module
    {
        /// <summary>
        /// Serialized glow settings. A new node starts from these defaults, and saved graphs
        /// restore them through ApplyDataToWrappers.
        /// </summary>
        [Serializable]
        public class GlowMaterialModuleData : PolymorphicModuleData
        {
            public Color glowColor = Color.white;
            public float intensity = 2.0f;
            /// <summary>
            /// Default softness of 1.5 lies inside the 0.1 to 4 range enforced when it reaches the
            /// material.
            /// </summary>
            public float softness  = 1.5f;
        }

        // --- Ports ---
        [InputPort("Color",     "GlowColor", 0)] public ColorInput colorInput     = new ColorInput(true);
        [InputPort("Intensity", "Intensity", 1)] public FloatInput intensityInput = new FloatInput(true);
        [InputPort("Soft",      "Softness",  2)] public FloatInput softnessInput  = new FloatInput(true);

        [OutputPort("Material", "Material", 0)] public MaterialOutput materialOutput = new MaterialOutput();

        /// <summary>
        /// TryLoadModuleData and GetDerivedModuleData point this at the same instance as the base
        /// moduleData, so there is a single settings object.
        /// </summary>
        [SerializeField] private GlowMaterialModuleData glowData;
        /// <summary>
        /// Created in SetupEvent. It stays null when the shader is missing, and then no port
        /// subscriptions exist either.
        /// </summary>
        private Material material;

        protected override PolymorphicModuleData OnInitializeDerivedModuleData(string id)
        {
            glowData = new GlowMaterialModuleData { moduleType = ModuleType.Normal, moduleID = id };
            return glowData;
        }

        protected override bool TryLoadModuleData(PolymorphicModuleData baseData, string rawJson)
        {
            // TryCast fails when the saved data is not glow data. The method then returns false
            // and leaves the current settings untouched.
            if (PolymorphicModuleData.TryCast(baseData, rawJson, out GlowMaterialModuleData wrapper))
            {
                glowData = wrapper;
                // Also assigning the base field keeps the base class serializing the loaded
                // instance rather than the earlier default.
                moduleData = glowData;
                // Pushes the loaded values into the ports so the node shows the saved state
                // straight away.
                ApplyDataToWrappers();
                return true;
            }
            return false;
        }

        protected override void SetupEvent()
        {
            // If the shader cannot be found, the module logs and stays inert: no material is built
            // and nothing is published on the Material output.
            var shader = Shader.Find("SymeVex/SRGlow");
            if (shader == null)
            {
                Debug.LogError("[GlowMaterial] Shader 'SymeVex/SRGlow' not found");
                return;
            }
            // enableInstancing lets renderers that share this single material be drawn with GPU
            // instancing.
            material = new Material(shader) { enableInstancing = true };
            BuiltinMeshUtil.ApplyDepthConvention(material);

            // The subscriptions are made before ApplyDataToWrappers runs, so any change it raises
            // on the ports is picked up by them.
            colorInput.OnColorChanged.Subscribe(c => material.SetColor("_GlowColor", c)).AddTo(this);
            // Negative intensity is floored to 0 (for example -1 becomes 0). Softness is clamped
            // to 0.1 to 4, so 10 becomes 4 and 0 becomes 0.1.
            intensityInput.OnFloatChanged.Subscribe(v => material.SetFloat("_Intensity", Mathf.Max(0f, v))).AddTo(this);
            softnessInput.OnFloatChanged.Subscribe(v => material.SetFloat("_Softness", Mathf.Clamp(v, 0.1f, 4f))).AddTo(this);

            ApplyDataToWrappers();
            // One Material instance is published here. Later port changes edit it in place, so
            // consumers keep the same reference.
            materialOutput.OnNext(material);
        }

        private void ApplyDataToWrappers()
        {
            // There is nothing to push before settings exist.
            if (glowData == null) return;
            colorInput.Value     = glowData.glowColor;
            intensityInput.Value = glowData.intensity;
            softnessInput.Value  = glowData.softness;
        }

        /// <summary>
        /// Re-applies the stored settings to the ports, overwriting any unsaved port values.
        /// </summary>
        public override void RefreshFromData()
        {
            ApplyDataToWrappers();
        }

        protected override PolymorphicModuleData GetDerivedModuleData(PolymorphicModuleData md)
        {
            // The cast throws InvalidCastException if handed data of another module type. It also
            // rebinds glowData to the passed object.
            glowData = (GlowMaterialModuleData)md;
            glowData.glowColor = colorInput.Value;
            glowData.intensity = intensityInput.Value;
            glowData.softness  = softnessInput.Value;
            return glowData;
        }

        protected override void OnModuleDestroy()
        {
            // The material is null when the shader lookup failed, so the check avoids destroying
            // nothing.
            if (material != null) UnityEngine.Object.Destroy(material);
        }
    }

    /// <summary>
    /// Depth of field. Half-resolution separable blur composited against the input
    /// using depth, focus distance and focus range. Needs a depth texture wired to Depth.
    /// </summary>
    [NodeCategory("Fx", "DOF", "Depth of field (needs Render Depth)", 23, "DOF", false)]
    public class DOFModule : Module
    {
        // Pass indices in SRDoF.shader
        private const int CocPass = 0;
        private const int BlurPass = 1;
        private const int CompositePass = 2;

        /// <summary>
        /// Property IDs are resolved once per type so that the per-frame SetTexture and SetVector
        /// calls skip string lookups.
        /// </summary>
        private static readonly int DepthTexId = Shader.PropertyToID("_DepthTex");
        private static readonly int BlurTexId = Shader.PropertyToID("_BlurTex");
        private static readonly int BlurDirId = Shader.PropertyToID("_BlurDir");
        /// <summary>
        /// Packs camera near, camera far, focus distance and focus range into one vector, in that
        /// order.
        /// </summary>
        private static readonly int DofParamsId = Shader.PropertyToID("_SR_DofParams");
        private static readonly int BlurId = Shader.PropertyToID("_Blur");

        [Serializable]
        public class DOFModuleData : PolymorphicModuleData
        {
            /// <summary>
            /// Defaults are a focus of 30, a range of 10 and a blur of 2. Update applies lower
            /// bounds before they reach the shader.
            /// </summary>
            public float focus = 30f;
            public float range = 10f;
            public float blur  = 2f;
        }

        [SerializeField] private DOFModuleData dofData;

        [InputPort("In", "Render Texture", 0)] public RenderTextureInput inInput = new RenderTextureInput();
        [InputPort("Depth", "Depth Texture", 1)] public RenderTextureInput depthInput = new RenderTextureInput();
        [InputPort("Camera", "Camera", 2)] public CameraDataInput cameraInput = new CameraDataInput();
        [InputPort("Focus", "Focus Distance", 3)] public FloatInput focusInput = new FloatInput(true);
        [InputPort("Range", "Focus Range", 4)] public FloatInput rangeInput = new FloatInput(true);
        [InputPort("Blur", "Blur Strength", 5)] public FloatInput blurInput = new FloatInput(true);

        [OutputPort("Out", "Render Texture", 0)] public RenderTextureOutput renderOutput = new RenderTextureOutput();

        /// <summary>
        /// Latest textures from the In and Depth ports. They are null until connected and reset to
        /// null on disconnect.
        /// </summary>
        private RenderTexture inTex, depthTex;
        private RenderTexture outputBuffer;
        /// <summary>
        /// Half-resolution targets that the separable blur ping-pongs between. Their size follows
        /// outputBuffer in EnsureBuffers.
        /// </summary>
        private RenderTexture halfA, halfB;
        private Material material;
        private VisualElement previewContainer;

        protected override PolymorphicModuleData OnInitializeDerivedModuleData(string id)
        {
            dofData = new DOFModuleData { moduleType = ModuleType.Normal, moduleID = id };
            return dofData;
        }

        protected override bool TryLoadModuleData(PolymorphicModuleData baseData, string rawJson)
        {
            if (PolymorphicModuleData.TryCast(baseData, rawJson, out DOFModuleData wrapper))
            {
                dofData = wrapper;
                moduleData = dofData;
                ApplyDataToWrappers();
                return true;
            }
            return false;
        }

        protected override void SetupEvent()
        {
            var shader = Shader.Find("SymeVex/SRDoF");
            if (shader == null)
            {
                Debug.LogError("[DOF] Shader 'SymeVex/SRDoF' not found");
                return;
            }
            material = new Material(shader);

            // The handlers only store the reference. The actual rendering happens in Update every
            // frame.
            inInput.OnRenderTextureChanged.Subscribe(rt => inTex = rt).AddTo(this);
            depthInput.OnRenderTextureChanged.Subscribe(rt => depthTex = rt).AddTo(this);
            // Clearing inTex stops Update. Blitting black into the last output keeps downstream
            // nodes from showing a frozen frame.
            inInput.OnDisconnect.Subscribe(_ =>
            {
                inTex = null;
                if (outputBuffer != null) Graphics.Blit(Texture2D.blackTexture, outputBuffer);
            }).AddTo(this);
            // Losing depth does not stop the node; Update falls back to a plain copy.
            depthInput.OnDisconnect.Subscribe(_ => depthTex = null).AddTo(this);

            // The effect parameters have no subscriptions, because Update reads the port values
            // each frame.
            ApplyDataToWrappers();
        }

        private void ApplyDataToWrappers()
        {
            if (dofData == null) return;
            focusInput.Value = dofData.focus;
            rangeInput.Value = dofData.range;
            blurInput.Value = dofData.blur;
        }

        private void Update()
        {
            // Rendering needs both a loaded shader and a connected input. Otherwise outputBuffer
            // keeps its last content.
            if (material == null || inTex == null) return;
            // Buffers are matched to the input size before any blit, so a resized input
            // reallocates them first.
            EnsureBuffers(inTex.width, inTex.height);

            if (depthTex == null)
            {
                // Without a depth texture, the output is an unmodified copy of the input.
                Graphics.Blit(inTex, outputBuffer);
            }
            else
            {
                CameraData cam = cameraInput.Value;
                // Falls back to CameraData.Default when no valid camera is wired, so near and far
                // are always defined.
                if (!cam.IsValid) cam = CameraData.Default;

                material.SetTexture(DepthTexId, depthTex);
                // Focus is floored to 0.01 and range to 0.001, so a range of 0 becomes 0.001.
                material.SetVector(DofParamsId, new Vector4(
                    cam.Near, cam.Far, Mathf.Max(0.01f, focusInput.Value), Mathf.Max(0.001f, rangeInput.Value)));
                material.SetFloat(BlurId, Mathf.Max(0f, blurInput.Value));

                // separable blur chain
                Graphics.Blit(inTex, halfA, material, CocPass);
                // The CoC pass has already downsampled inTex into halfA. A horizontal pass now
                // goes from halfA to halfB and a vertical pass back into halfA, so the finished
                // blur ends up in halfA.
                material.SetVector(BlurDirId, new Vector4(1f, 0f, 0f, 0f));
                Graphics.Blit(halfA, halfB, material, BlurPass);
                material.SetVector(BlurDirId, new Vector4(0f, 1f, 0f, 0f));
                Graphics.Blit(halfB, halfA, material, BlurPass);

                // The composite pass reads the full-resolution input as its source and the
                // half-resolution blur through _BlurTex.
                material.SetTexture(BlurTexId, halfA);
                Graphics.Blit(inTex, outputBuffer, material, CompositePass);
            }

            // The preview is only updated when NodePreviewUI says this node should tick.
            if (NodePreviewUI.ShouldTick(this)) NodePreviewUI.SetTexture(previewContainer, outputBuffer);
        }

        private void EnsureBuffers(int width, int height)
        {
            // Returns early when the size is unchanged. Any size change recreates all three
            // targets together.
            if (outputBuffer != null && outputBuffer.width == width && outputBuffer.height == height) return;
            ReleaseBuffers();
            outputBuffer = new RenderTexture(width, height, 0, RenderTextureFormat.ARGBHalf);
            outputBuffer.Create();
            // Half sizes use integer division with a floor of 1. For example, 1921x1081 gives
            // 960x540, and 1x1 stays 1x1.
            int hw = Mathf.Max(1, width / 2), hh = Mathf.Max(1, height / 2);
            halfA = new RenderTexture(hw, hh, 0, RenderTextureFormat.ARGBHalf);
            halfA.Create();
            halfB = new RenderTexture(hw, hh, 0, RenderTextureFormat.ARGBHalf);
            halfB.Create();
            // The output is republished only when a new buffer is allocated, so downstream nodes
            // get the new texture reference.
            renderOutput.OnNext(outputBuffer);
        }

        private void ReleaseBuffers()
        {
            // Release frees GPU memory and Destroy frees the object. Nulling the fields makes the
            // next EnsureBuffers call reallocate.
            if (outputBuffer != null) { outputBuffer.Release(); UnityEngine.Object.Destroy(outputBuffer); outputBuffer = null; }
            if (halfA != null) { halfA.Release(); UnityEngine.Object.Destroy(halfA); halfA = null; }
            if (halfB != null) { halfB.Release(); UnityEngine.Object.Destroy(halfB); halfB = null; }
        }

        public override void InitCustomUI()
        {
            previewContainer = NodePreviewUI.CreateContainer(this);
            GeneratedNode.AddContent(previewContainer);
        }

        public override void RefreshFromData() { ApplyDataToWrappers(); }

        protected override PolymorphicModuleData GetDerivedModuleData(PolymorphicModuleData md)
        {
            // Same cast-and-copy pattern as the other modules. The port values become the saved
            // settings.
            dofData = (DOFModuleData)md;
            dofData.focus = focusInput.Value;
            dofData.range = rangeInput.Value;
            dofData.blur = blurInput.Value;
            return dofData;
        }

        protected override void OnModuleDestroy()
        {
            // Frees all three render targets before the material.
            ReleaseBuffers();
            if (material != null) UnityEngine.Object.Destroy(material);
        }
    }

    /// <summary>
    /// HDR color grade (pre-tonemap).
    /// </summary>
    [NodeCategory("Fx", "Grade", "HDR color grade (pre-tonemap)", 22, "Grade", false)]
    public class GradeModule : Module
    {
        private const int GradePass = 4; // "Grade" pass index in SRPost.shader

        /// <summary>
        /// Cached IDs for the grade properties set every frame in Update.
        /// </summary>
        private static readonly int ExposureId = Shader.PropertyToID("_GExposure");
        private static readonly int ContrastId = Shader.PropertyToID("_GContrast");
        private static readonly int SaturationId = Shader.PropertyToID("_GSaturation");
        private static readonly int TintId = Shader.PropertyToID("_GTint");

        [Serializable]
        public class GradeModuleData : PolymorphicModuleData
        {
            /// <summary>
            /// Exposure, contrast and saturation default to 1 and tint to white. Update floors the
            /// first three at 0.
            /// </summary>
            public float exposure = 1.0f;
            public float contrast = 1.0f;
            public float saturation = 1.0f;
            public Color tint = Color.white;
        }

        [SerializeField] private GradeModuleData gradeData;

        [InputPort("In", "Render Texture", 0)] public RenderTextureInput inInput = new RenderTextureInput();
        [InputPort("Exposure", "Exposure", 1)] public FloatInput exposureInput = new FloatInput(true);
        [InputPort("Contrast", "Contrast", 2)] public FloatInput contrastInput = new FloatInput(true);
        [InputPort("Sat", "Saturation", 3)] public FloatInput saturationInput = new FloatInput(true);
        [InputPort("Tint", "Tint", 4)] public ColorInput tintInput = new ColorInput(true);

        [OutputPort("Out", "Render Texture", 0)] public RenderTextureOutput renderOutput = new RenderTextureOutput();

        /// <summary>
        /// Set by the In port handlers. Update does nothing while it is null.
        /// </summary>
        private RenderTexture inTex;
        private RenderTexture outputBuffer;
        private Material material;
        private VisualElement previewContainer;

        protected override PolymorphicModuleData OnInitializeDerivedModuleData(string id)
        {
            gradeData = new GradeModuleData { moduleType = ModuleType.Normal, moduleID = id };
            return gradeData;
        }

        protected override bool TryLoadModuleData(PolymorphicModuleData baseData, string rawJson)
        {
            if (PolymorphicModuleData.TryCast(baseData, rawJson, out GradeModuleData wrapper))
            {
                gradeData = wrapper;
                moduleData = gradeData;
                ApplyDataToWrappers();
                return true;
            }
            return false;
        }

        protected override void SetupEvent()
        {
            var shader = Shader.Find("SymeVex/SRPost");
            if (shader == null)
            {
                Debug.LogError("[Grade] Shader 'SymeVex/SRPost' not found");
                return;
            }
            material = new Material(shader);

            inInput.OnRenderTextureChanged.Subscribe(rt => inTex = rt).AddTo(this);
            // On disconnect, the last graded frame is replaced with black instead of lingering
            // downstream.
            inInput.OnDisconnect.Subscribe(_ =>
            {
                inTex = null;
                if (outputBuffer != null) Graphics.Blit(Texture2D.blackTexture, outputBuffer);
            }).AddTo(this);

            // The grade parameters are read directly in Update, so only the texture input needs
            // subscriptions.
            ApplyDataToWrappers();
        }

        private void ApplyDataToWrappers()
        {
            if (gradeData == null) return;
            exposureInput.Value = gradeData.exposure;
            contrastInput.Value = gradeData.contrast;
            saturationInput.Value = gradeData.saturation;
            tintInput.Value = gradeData.tint;
        }

        private void Update()
        {
            if (material == null || inTex == null) return;
            EnsureBuffer(inTex.width, inTex.height);

            // Negative values are clamped to 0; the tint colour is passed through unchanged.
            material.SetFloat(ExposureId, Mathf.Max(0f, exposureInput.Value));
            material.SetFloat(ContrastId, Mathf.Max(0f, contrastInput.Value));
            material.SetFloat(SaturationId, Mathf.Max(0f, saturationInput.Value));
            material.SetColor(TintId, tintInput.Value);

            // Runs a single pass of the shared post shader, using the pass index named above.
            Graphics.Blit(inTex, outputBuffer, material, GradePass);
            if (NodePreviewUI.ShouldTick(this)) NodePreviewUI.SetTexture(previewContainer, outputBuffer);
        }

        private void EnsureBuffer(int width, int height)
        {
            if (outputBuffer != null && outputBuffer.width == width && outputBuffer.height == height) return;
            // The old buffer is freed before being replaced by a buffer of the new size.
            if (outputBuffer != null) { outputBuffer.Release(); UnityEngine.Object.Destroy(outputBuffer); }
            outputBuffer = new RenderTexture(width, height, 0, RenderTextureFormat.ARGBHalf);
            outputBuffer.Create();
            // Republishing happens only on reallocation, as in the depth-of-field module.
            renderOutput.OnNext(outputBuffer);
        }

        public override void InitCustomUI()
        {
            previewContainer = NodePreviewUI.CreateContainer(this);
            GeneratedNode.AddContent(previewContainer);
        }

        public override void RefreshFromData() { ApplyDataToWrappers(); }

        protected override PolymorphicModuleData GetDerivedModuleData(PolymorphicModuleData md)
        {
            gradeData = (GradeModuleData)md;
            gradeData.exposure = exposureInput.Value;
            gradeData.contrast = contrastInput.Value;
            gradeData.saturation = saturationInput.Value;
            gradeData.tint = tintInput.Value;
            return gradeData;
        }

        protected override void OnModuleDestroy()
        {
            if (outputBuffer != null) { outputBuffer.Release(); UnityEngine.Object.Destroy(outputBuffer); }
            if (material != null) UnityEngine.Object.Destroy(material);
        }
    }

    /// <summary>
    /// Spherical falloff effector (mograph-style). Maps distance-from-center falloff
    /// onto a chosen per-point attribute, with an optional invert.
    /// </summary>
    [NodeCategory("3D", "FieldEffector", "Spherical falloff effector (mograph)", 30, "FieldEffector", false)]
    public class FieldEffectorModule : Module
    {
        /// <summary>
        /// The enum order is persisted as an int and clamped to 0..3 on load, so reordering members
        /// changes what saved graphs mean.
        /// </summary>
        public enum TargetAttr { UniformScale, ColorGradient, RotationY, PositionY }

        [Serializable]
        public class FieldEffectorModuleData : PolymorphicModuleData
        {
            /// <summary>
            /// Stores a TargetAttr as an int. Out-of-range values are clamped when loaded.
            /// </summary>
            public int target;          // TargetAttr
            public bool invert;
            public float centerX = 0f;
            public float centerY = 0f;
            public float centerZ = 0f;
            public float radius  = 8f;
            /// <summary>
            /// Fraction of the radius over which the falloff fades. Update clamps it to 0..1.
            /// </summary>
            public float soft    = 0.5f; // soft edge (0..1 of radius)
            public float min     = 1.0f;
            public float max     = 2.5f;
            public Color colorA  = Color.white;
            public Color colorB  = new Color(0.2f, 0.8f, 1.0f);
        }

        [SerializeField] private FieldEffectorModuleData fieldData;

        [InputPort("Points", "PointCloud", 0)] public PointCloudInput pointsInput = new PointCloudInput();
        [InputPort("X",      "Center X",   1)] public FloatInput centerXInput = new FloatInput(true);
        [InputPort("Y",      "Center Y",   2)] public FloatInput centerYInput = new FloatInput(true);
        [InputPort("Z",      "Center Z",   3)] public FloatInput centerZInput = new FloatInput(true);
        [InputPort("Radius", "Radius",     4)] public FloatInput radiusInput = new FloatInput(true);
        [InputPort("Soft",   "Falloff Softness", 5)] public FloatInput softInput = new FloatInput(true);
        [InputPort("Min",    "Min",        6)] public FloatInput minInput    = new FloatInput(true);
        [InputPort("Max",    "Max",        7)] public FloatInput maxInput    = new FloatInput(true);
        [InputPort("Color A", "ColorA",    8)] public ColorInput colorAInput = new ColorInput(true);
        [InputPort("Color B", "ColorB",    9)] public ColorInput colorBInput = new ColorInput(true);

        [OutputPort("Points", "PointCloud", 0)] public PointCloudOutput pointsOutput = new PointCloudOutput();

        /// <summary>
        /// Driven by the dropdown and toggle built in InitCustomUI, and read in Update.
        /// </summary>
        public ReactiveProperty<TargetAttr> currentTarget = new ReactiveProperty<TargetAttr>(TargetAttr.UniformScale);
        public ReactiveProperty<bool> invert = new ReactiveProperty<bool>(false);

        /// <summary>
        /// A single cloud reused every frame. It is published once in SetupEvent, and Update
        /// rewrites it in place.
        /// </summary>
        private readonly PointCloud output = new PointCloud();
        private VisualElement previewContainer;
        private MiniPreviewRenderer preview;

        protected override PolymorphicModuleData OnInitializeDerivedModuleData(string id)
        {
            fieldData = new FieldEffectorModuleData { moduleType = ModuleType.Normal, moduleID = id };
            return fieldData;
        }

        protected override bool TryLoadModuleData(PolymorphicModuleData baseData, string rawJson)
        {
            if (PolymorphicModuleData.TryCast(baseData, rawJson, out FieldEffectorModuleData wrapper))
            {
                fieldData = wrapper;
                moduleData = fieldData;
                ApplyDataToWrappers();
                return true;
            }
            return false;
        }

        protected override void SetupEvent()
        {
            ApplyDataToWrappers();
            // No shader is involved, so setup only restores settings and publishes the reused
            // cloud.
            pointsOutput.OnNext(output);
        }

        private void ApplyDataToWrappers()
        {
            if (fieldData == null) return;
            // The saved index is clamped: 7 becomes PositionY (3) and -1 becomes UniformScale (0).
            currentTarget.Value = (TargetAttr)Mathf.Clamp(fieldData.target, 0, (int)TargetAttr.PositionY);
            invert.Value = fieldData.invert;
            centerXInput.Value = fieldData.centerX;
            centerYInput.Value = fieldData.centerY;
            centerZInput.Value = fieldData.centerZ;
            radiusInput.Value = fieldData.radius;
            softInput.Value = fieldData.soft;
            minInput.Value = fieldData.min;
            maxInput.Value = fieldData.max;
            colorAInput.Value = fieldData.colorA;
            colorBInput.Value = fieldData.colorB;
        }

        private void Update()
        {
            PointCloud src = pointsInput.Value;
            // A missing or empty input sets the output count to 0, so downstream sees an empty
            // cloud rather than stale points.
            if (src == null || src.Count == 0) { output.Count = 0; return; }

            // Starts from a copy of the input. The loop writes only to output.
            output.CopyFrom(src);
            Vector3 center = new Vector3(centerXInput.Value, centerYInput.Value, centerZInput.Value);
            // The radius is floored at 0.001 and soft clamped to 0..1. The inner radius is radius
            // × (1 − soft), so radius 8 with soft 0.5 gives 4.
            float radius = Mathf.Max(0.001f, radiusInput.Value);
            float soft = Mathf.Clamp01(softInput.Value);
            float innerR = radius * (1f - soft);
            float min = minInput.Value;
            float max = maxInput.Value;
            bool inv = invert.Value;
            TargetAttr attr = currentTarget.Value;
            Vector4 cA = colorAInput.Value;
            Vector4 cB = colorBInput.Value;

            for (int i = 0; i < output.Count; i++)
            {
                // Spherical distance shell: 1 within innerR, fading to 0 at radius.
                float d = Vector3.Distance(output.Positions[i], center);
                float dist;
                // When soft is 0 the inner radius equals the radius, and a hard edge is used in
                // place of InverseLerp over an empty span. Otherwise radius 8 and inner radius 4
                // give 1 at d = 2, 0.5 at d = 6 and 0 at d = 10.
                if (innerR >= radius - 1e-6f) dist = d <= radius ? 1f : 0f;
                else dist = Mathf.Clamp01(1f - Mathf.InverseLerp(innerR, radius, d));
                // Invert swaps the weights, so points outside the sphere get 1 and the centre gets
                // 0.
                if (inv) dist = 1f - dist;

                // Maps the weight onto min..max. With the defaults 1 and 2.5, a weight of 0.5
                // gives 1.75. Points outside the radius still receive min.
                float val = Mathf.Lerp(min, max, dist);
                switch (attr)
                {
                    case TargetAttr.UniformScale:
                        // Multiplies the incoming scale, with a floor of 0.001 so a zero or
                        // negative value cannot collapse or flip points.
                        output.Scales[i] *= Mathf.Max(0.001f, val);
                        break;
                    case TargetAttr.ColorGradient:
                        // The colour blends by the weight directly; min and max are not used here.
                        output.Colors[i] = Vector4.Lerp(cA, cB, dist);
                        break;
                    case TargetAttr.RotationY:
                        // The value counts as whole turns: 0.5 adds 180 to the Y rotation, on top
                        // of the existing rotation.
                        output.Rotations[i] += new Vector3(0f, val * 360f, 0f);
                        break;
                    case TargetAttr.PositionY:
                        // Adds the value as a Y offset. With the defaults, points outside the
                        // radius still rise by min (1).
                        output.Positions[i] += new Vector3(0f, val, 0f);
                        break;
                }
            }
        }

        public override void InitCustomUI()
        {
            // The dropdown and toggle write straight into the reactive properties that Update
            // reads each frame.
            GeneratedNode.AddContent(ModuleUIHelper.CreateEnumDropdown<TargetAttr>(currentTarget, this));
            GeneratedNode.AddContent(ModuleUIHelper.CreateToggle(invert, this, "Invert"));
            previewContainer = NodePreviewUI.CreateContainer(this);
            GeneratedNode.AddContent(previewContainer);
        }

        private void LateUpdate()
        {
            // Skips the preview until the UI exists and the node is allowed to tick.
            if (previewContainer == null || !NodePreviewUI.ShouldTick(this)) return;
            // The preview renderer is created lazily on the first visible tick.
            if (preview == null) preview = new MiniPreviewRenderer();
            preview.RenderPoints(output, 0.3f);
            NodePreviewUI.SetTexture(previewContainer, preview.Texture);
        }

        public override void RefreshFromData() { ApplyDataToWrappers(); }

        protected override PolymorphicModuleData GetDerivedModuleData(PolymorphicModuleData md)
        {
            fieldData = (FieldEffectorModuleData)md;
            // The enum is saved as its int value, matching the clamp applied on load.
            fieldData.target = (int)currentTarget.Value;
            fieldData.invert = invert.Value;
            fieldData.centerX = centerXInput.Value;
            fieldData.centerY = centerYInput.Value;
            fieldData.centerZ = centerZInput.Value;
            fieldData.radius = radiusInput.Value;
            fieldData.soft = softInput.Value;
            fieldData.min = minInput.Value;
            fieldData.max = maxInput.Value;
            fieldData.colorA = colorAInput.Value;
            fieldData.colorB = colorBInput.Value;
            return fieldData;
        }

        protected override void OnModuleDestroy()
        {
            // The renderer may never have been created, hence the null-conditional call.
            preview?.Dispose();
        }
    }
}
