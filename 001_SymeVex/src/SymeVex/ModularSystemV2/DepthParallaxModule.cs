/*
 * Warps an incoming render texture every frame with a depth-parallax shader, using shift, dolly
 * and pivot values. Loaded or default data is clamped into four reactive properties, and shift and
 * dolly are also copied to their float input ports; pivot has no port and is changed only through
 * its slider. SetupEvent loads the material and binds the ports to the properties. Update then
 * pushes the properties into the material and blits into an output texture, which is reallocated
 * whenever the input size changes. GetDerivedModuleData copies the live properties back into the
 * data object when the module is saved.
 */
using SymeVex.Render3D;
using SymeVex.UIToolkit;
using UniRx;
using UnityEngine;
using UnityEngine.UIElements;

namespace SymeVex.ModularSystemV2
{
    [NodeCategory("Fx", "Depth Parallax", "Fake camera moves on flat video (depth-driven UV shift / dolly)", priority: 43)]
    public class DepthParallaxModule : Module
    {
        /// <summary>
        /// Property IDs are resolved once, so the per-frame Set calls in Update avoid looking up
        /// names by string.
        /// </summary>
        private static readonly int MainTexId = Shader.PropertyToID("_MainTex");
        private static readonly int DepthTexId = Shader.PropertyToID("_DepthTex");
        private static readonly int UseDepthId = Shader.PropertyToID("_UseDepth");
        private static readonly int ShiftId = Shader.PropertyToID("_Shift");
        private static readonly int DollyId = Shader.PropertyToID("_Dolly");
        private static readonly int PivotId = Shader.PropertyToID("_Pivot");

        /// <summary>
        /// These bounds are shared by loading, the port bindings and the sliders. For example, a
        /// stored shiftX of 1.7 becomes 1 after ApplyDataToState.
        /// </summary>
        private const float ShiftRange = 1f;
        private const float DollyMin = -1f;
        private const float DollyMax = 1f;
        private const float PivotMin = 0f;
        private const float PivotMax = 1f;

        [SerializeField]
        private DepthParallaxModuleData parallaxData;

        [System.Serializable]
        public class DepthParallaxModuleData : PolymorphicModuleData
        {
            /// <summary>
            /// These are raw stored values. They are clamped only when copied into the reactive
            /// properties, not when written here.
            /// </summary>
            public float shiftX = 0f;
            public float shiftY = 0f;
            public float dolly = 0f;
            public float pivot = 0.5f;

            public DepthParallaxModuleData()
            {
            }
        }

        [InputPort("In", "In", 0)]
        public RenderTextureInput textureInput = new RenderTextureInput();
        [InputPort("Depth", "Depth", 1)]
        public RenderTextureInput depthInput = new RenderTextureInput();
        [InputPort("Shift X", "ShiftX", 2)]
        public FloatInput shiftXInput = new FloatInput(true);
        [InputPort("Shift Y", "ShiftY", 3)]
        public FloatInput shiftYInput = new FloatInput(true);
        [InputPort("Dolly", "Dolly", 4)]
        public FloatInput dollyInput = new FloatInput(true);

        [OutputPort("Out", "Out", 0)]
        public RenderTextureOutput output = new RenderTextureOutput();

        /// <summary>
        /// Update and the sliders read these live values. GetDerivedModuleData writes these values,
        /// not parallaxData's old fields, back into the saved data.
        /// </summary>
        public readonly ReactiveProperty<float> currentShiftX = new ReactiveProperty<float>(0f);
        public readonly ReactiveProperty<float> currentShiftY = new ReactiveProperty<float>(0f);
        public readonly ReactiveProperty<float> currentDolly = new ReactiveProperty<float>(0f);
        public readonly ReactiveProperty<float> currentPivot = new ReactiveProperty<float>(0.5f);

        private Material material;
        private RenderTexture outputTexture;

        /// <summary>
        /// For a new module, this builds default data and pushes the defaults (pivot 0.5,
        /// everything else 0) into the properties and ports before handing the data to the base
        /// class.
        /// </summary>
        protected override PolymorphicModuleData OnInitializeDerivedModuleData(string id)
        {
            parallaxData = new DepthParallaxModuleData
            {
                moduleType = ModuleType.Normal,
                moduleID = id
            };
            ApplyDataToState(parallaxData);
            return parallaxData;
        }

        /// <summary>
        /// If the stored data is not this type, it returns false and leaves the state unchanged. On
        /// success, the same instance becomes both parallaxData and the base moduleData.
        /// </summary>
        protected override bool TryLoadModuleData(PolymorphicModuleData baseData, string rawJson)
        {
            if (!PolymorphicModuleData.TryCast(baseData, rawJson, out DepthParallaxModuleData data))
            {
                return false;
            }

            parallaxData = data;
            ApplyDataToState(parallaxData);
            moduleData = parallaxData;
            return true;
        }

        /// <summary>
        /// Clamping happens first, and the ports are then fed from the clamped properties, so an
        /// out-of-range stored value never reaches a port.
        /// </summary>
        private void ApplyDataToState(DepthParallaxModuleData value)
        {
            currentShiftX.Value = Mathf.Clamp(value.shiftX, -ShiftRange, ShiftRange);
            currentShiftY.Value = Mathf.Clamp(value.shiftY, -ShiftRange, ShiftRange);
            currentDolly.Value = Mathf.Clamp(value.dolly, DollyMin, DollyMax);
            currentPivot.Value = Mathf.Clamp(value.pivot, PivotMin, PivotMax);

            shiftXInput.Value = currentShiftX.Value;
            shiftYInput.Value = currentShiftY.Value;
            dollyInput.Value = currentDolly.Value;
        }

        protected override void SetupEvent()
        {
            // A missing shader is logged but setup continues. The bindings and the disconnect
            // handler are still attached, and Update returns early because material stays null.
            Shader shader = Resources.Load<Shader>("SRDepthParallax");
            if (shader == null)
            {
                Debug.LogError("[DepthParallax] Resources/SRDepthParallax shader was not found.");
            }
            else
            {
                material = new Material(shader);
            }

            // Each port is bound to its property with the same bounds that ApplyDataToState uses.
            // Pivot has no port, so it is not bound here.
            ClampedFloatBinding.Bind(this, shiftXInput, currentShiftX, -ShiftRange, ShiftRange);
            ClampedFloatBinding.Bind(this, shiftYInput, currentShiftY, -ShiftRange, ShiftRange);
            ClampedFloatBinding.Bind(this, dollyInput, currentDolly, DollyMin, DollyMax);

            // The output texture is kept but blanked to black, so consumers holding its reference
            // see an empty frame instead of the last warped one.
            textureInput.OnDisconnect.Subscribe(_ => ClearOutput()).AddTo(this);
        }

        private void Update()
        {
            if (material == null)
            {
                return;
            }

            RenderTexture src = textureInput.Value;
            if (src == null)
            {
                ClearOutput();
                return;
            }

            // The output always matches the source size. A 1920×1080 input after a 1280×720 one
            // causes a single reallocation on that frame.
            EnsureOutput(src.width, src.height);

            RenderTexture depth = depthInput.Value;

            material.SetTexture(MainTexId, src);
            // With no depth input, a black texture fills the slot and _UseDepth is set to 0 so the
            // shader gets a flag rather than a missing texture.
            material.SetTexture(DepthTexId, depth != null ? (Texture)depth : Texture2D.blackTexture);
            material.SetFloat(UseDepthId, depth != null ? 1f : 0f);
            // X and Y shift are packed into the first two components of _Shift, with z and w set
            // to zero.
            material.SetVector(ShiftId, new Vector4(currentShiftX.Value, currentShiftY.Value, 0f, 0f));
            material.SetFloat(DollyId, currentDolly.Value);
            material.SetFloat(PivotId, currentPivot.Value);

            Graphics.Blit(src, outputTexture, material);
        }

        private void EnsureOutput(int width, int height)
        {
            // If a texture of the right size already exists, it is reused and nothing is
            // reallocated or published.
            if (outputTexture != null && outputTexture.width == width && outputTexture.height == height)
            {
                return;
            }

            ReleaseOutput();
            // The format is half-float ARGB with no depth buffer, and clamped wrapping keeps
            // samples that fall outside 0..1 at the edge pixels.
            outputTexture = new RenderTexture(width, height, 0, RenderTextureFormat.ARGBHalf)
            {
                name = "Depth Parallax Output",
                filterMode = FilterMode.Bilinear,
                wrapMode = TextureWrapMode.Clamp
            };
            outputTexture.Create();
            // The new texture is cleared before it is published. OnNext fires only on
            // reallocation, so downstream modules keep the same reference for every frame at one
            // size.
            ClearOutput();
            output.OnNext(outputTexture);
        }

        private void ClearOutput()
        {
            if (outputTexture == null)
            {
                return;
            }

            // The previously active render target is saved and restored, so clearing this texture
            // does not change whatever was bound before.
            RenderTexture previous = RenderTexture.active;
            RenderTexture.active = outputTexture;
            GL.Clear(true, true, Color.black);
            RenderTexture.active = previous;
        }

        private void ReleaseOutput()
        {
            if (outputTexture == null)
            {
                return;
            }

            // The GPU memory is released and the object destroyed. The field is then nulled so
            // EnsureOutput and ClearOutput treat the texture as gone.
            outputTexture.Release();
            Destroy(outputTexture);
            outputTexture = null;
        }

        public override void InitCustomUI()
        {
            VisualElement content = new VisualElement();

            AddMidiSlider(content, "Shift X", currentShiftX, -ShiftRange, ShiftRange, "shiftX");
            AddMidiSlider(content, "Shift Y", currentShiftY, -ShiftRange, ShiftRange, "shiftY");
            AddMidiSlider(content, "Dolly", currentDolly, DollyMin, DollyMax, "dolly");
            AddMidiSlider(content, "Pivot", currentPivot, PivotMin, PivotMax, "pivot");

            GeneratedNode.AddContent(content);
        }

        /// <summary>
        /// parallaxData is null until initialization or loading has run, and in that case there is
        /// nothing to reapply.
        /// </summary>
        public override void RefreshFromData()
        {
            if (parallaxData == null)
            {
                return;
            }

            ApplyDataToState(parallaxData);
        }

        protected override PolymorphicModuleData GetDerivedModuleData(PolymorphicModuleData md)
        {
            // md must be a DepthParallaxModuleData, otherwise the cast throws. Values changed
            // through ports or sliders are captured here at save time.
            parallaxData = (DepthParallaxModuleData)md;
            parallaxData.shiftX = currentShiftX.Value;
            parallaxData.shiftY = currentShiftY.Value;
            parallaxData.dolly = currentDolly.Value;
            parallaxData.pivot = currentPivot.Value;
            return parallaxData;
        }

        protected override void OnModuleDestroy()
        {
            // The output texture and material are destroyed before the five input ports are
            // disposed.
            ReleaseOutput();

            if (material != null)
            {
                Destroy(material);
            }

            textureInput.Dispose();
            depthInput.Dispose();
            shiftXInput.Dispose();
            shiftYInput.Dispose();
            dollyInput.Dispose();
        }
    }
}
