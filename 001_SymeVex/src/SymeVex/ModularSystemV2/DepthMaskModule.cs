/*
 * Turns an incoming render texture into two same-sized outputs, a mask and a cut, by running two
 * passes of the SRDepthMask shader with a depth band set by center, width, softness, invert and
 * repeat. Saved data is clamped into reactive properties by ApplyDataToState, which also mirrors
 * center, width and invert onto their input ports. SetupEvent then links ports and properties so
 * either side can drive them. Each Update pushes the current values into the material and blits
 * both passes. EnsureOutputs reallocates and republishes the textures only when the input size
 * changes, and GetDerivedModuleData copies the live values back for saving.
 */
#nullable enable
using System;
using UnityEngine;
using UniRx;
using UnityEngine.UIElements;
using SymeVex.UIToolkit;

namespace SymeVex.ModularSystemV2
{
    // 深度から指定の深度帯をマスク化 (SRDepthMask シェーダー)
    // 入力: In (テクスチャ), Depth (任意, 深度テクスチャ), Center/Width/Invert (直接入力)
    // 出力: Mask (マスク), Cut (カット)
    [NodeCategory("Fx", "Depth Mask", "Slice a depth band into a mask (depth-scan with an LFO on Center)", 42, "DepthMask", false, null)]
    public class DepthMaskModule : Module
    {
        

        /// <summary>シリアライズ用 Data</summary>
        [Serializable]
        public class DepthMaskModuleData : PolymorphicModuleData
        {
            /// <summary>
            /// Saved values may lie outside the slider ranges; ApplyDataToState clamps each one on
            /// load, for example a saved repeat of 0 becomes 1 and a softness of 0.8 becomes 0.5.
            /// </summary>
            public bool invert = false;
            public float center = 0.5f;
            public float width = 0.3f;
            public float softness = 0.1f;
            public float repeat = 1f;

            public DepthMaskModuleData()
            {
                // moduleType, moduleID は生成側の初期化に任せる
            }
        }

        [SerializeField]
        private DepthMaskModuleData depthMaskData = null;

        [InputPort("In", "In", 0)] public RenderTextureInput textureInput = new();
        [InputPort("Depth", "Depth", 1)] public RenderTextureInput depthInput = new();
        /// <summary>
        /// Center, Width and Invert can be driven from ports; softness and repeat have no port and
        /// change only through saved data and the sliders built in InitCustomUI.
        /// </summary>
        [InputPort("Center", "Center", 2)] public FloatInput centerInput = new(exposeField: true);
        [InputPort("Width", "Width", 3)] public FloatInput widthInput = new(exposeField: true);
        [InputPort("Invert", "Invert", 4)] public BoolInput invertInput = new(exposeField: true);

        [OutputPort("Mask", "Mask", 0)] public RenderTextureOutput maskOutput = new();
        [OutputPort("Cut", "Cut", 1)] public RenderTextureOutput cutOutput = new();

        /// <summary>
        /// Live parameter state that Update reads every frame; the initial values match the
        /// DepthMaskModuleData defaults, so state and data start at the same band.
        /// </summary>
        public readonly ReactiveProperty<float> currentCenter = new ReactiveProperty<float>(0.5f);
        public readonly ReactiveProperty<float> currentWidth = new ReactiveProperty<float>(0.3f);
        public readonly ReactiveProperty<float> currentSoftness = new ReactiveProperty<float>(0.1f);
        public readonly ReactiveProperty<bool> currentInvert = new ReactiveProperty<bool>(false);
        public readonly ReactiveProperty<float> currentRepeat = new ReactiveProperty<float>(1f);

        /// <summary>
        /// Limits shared by ApplyDataToState, the port bindings in SetupEvent and the sliders in
        /// InitCustomUI, so data, ports and UI all clamp to the same ranges.
        /// </summary>
        private const float CenterMin = 0f;
        private const float CenterMax = 1f;
        private const float WidthMin = 0f;
        private const float WidthMax = 1f;
        private const float SoftnessMin = 0f;
        private const float SoftnessMax = 0.5f;
        private const float RepeatMin = 1f;
        private const float RepeatMax = 8f;

        /// <summary>
        /// Pass indices into the SRDepthMask shader; Update renders pass 0 into the mask texture
        /// and pass 1 into the cut texture.
        /// </summary>
        private const int MaskPass = 0;
        private const int CutPass = 1;

        /// <summary>
        /// Property IDs are looked up once per type so Update can set material values by integer
        /// every frame.
        /// </summary>
        private static readonly int MainTexId = Shader.PropertyToID("_MainTex");
        private static readonly int DepthTexId = Shader.PropertyToID("_DepthTex");
        private static readonly int UseDepthId = Shader.PropertyToID("_UseDepth");
        private static readonly int CenterId = Shader.PropertyToID("_Center");
        private static readonly int WidthId = Shader.PropertyToID("_Width");
        private static readonly int SoftnessId = Shader.PropertyToID("_Softness");
        private static readonly int InvertId = Shader.PropertyToID("_Invert");
        private static readonly int RepeatId = Shader.PropertyToID("_Repeat");

        /// <summary>
        /// Null if the shader failed to load, which makes Update return before rendering anything.
        /// </summary>
        private Material material;
        /// <summary>
        /// Both outputs are allocated together at the input's size by EnsureOutputs and freed
        /// together by ReleaseOutputs.
        /// </summary>
        private RenderTexture maskTexture;
        private RenderTexture cutTexture;

        protected override PolymorphicModuleData OnInitializeDerivedModuleData(string id)
        {
            depthMaskData = new DepthMaskModuleData()
            {
                moduleType = ModuleType.Normal,
                moduleID = id
            };
            // Applying right away puts the fresh defaults into the reactive properties and ports,
            // so the node starts with state and data in step.
            ApplyDataToState(depthMaskData);
            return depthMaskData;
        }

        protected override bool TryLoadModuleData(PolymorphicModuleData baseData, string rawJson)
        {
            // On a type mismatch nothing is changed, and false tells the caller this data does not
            // belong to this module.
            if (!PolymorphicModuleData.TryCast(baseData, rawJson, out DepthMaskModuleData data))
                return false;
            depthMaskData = data;
            ApplyDataToState(depthMaskData);
            // The base-class moduleData is pointed at the same loaded object, so the base class
            // and this module work on one instance.
            moduleData = depthMaskData;
            return true;
        }

        private void ApplyDataToState(DepthMaskModuleData value)
        {
            // Each saved value is clamped first; the clamped center, width and invert are then
            // copied onto the ports so the exposed port fields show the same values as the
            // sliders.
            currentCenter.Value = Mathf.Clamp(value.center, CenterMin, CenterMax);
            currentWidth.Value = Mathf.Clamp(value.width, WidthMin, WidthMax);
            currentSoftness.Value = Mathf.Clamp(value.softness, SoftnessMin, SoftnessMax);
            currentInvert.Value = value.invert;
            currentRepeat.Value = Mathf.Clamp(value.repeat, RepeatMin, RepeatMax);
            centerInput.Value = currentCenter.Value;
            widthInput.Value = currentWidth.Value;
            invertInput.Value = currentInvert.Value;
        }

        protected override void SetupEvent()
        {
            // The shader is loaded by name from a Resources folder; on failure the error is logged
            // and material stays null, but the bindings below are still set up.
            Shader shader = Resources.Load<Shader>("SRDepthMask");
            if (shader == null)
            {
                Debug.LogError("[DepthMask] Resources/SRDepthMask shader was not found.");
            }
            else
            {
                material = new Material(shader);
            }

            ClampedFloatBinding.Bind(this, centerInput, currentCenter, CenterMin, CenterMax);
            ClampedFloatBinding.Bind(this, widthInput, currentWidth, WidthMin, WidthMax);
            // Two-way link between the Invert port and currentInvert; a UniRx ReactiveProperty
            // only notifies when its value changes, so the echo from one side back to the other
            // stops after one round.
            invertInput.OnBoolChanged
                .Subscribe(v => currentInvert.Value = v)
                .AddTo(this);
            currentInvert
                .Subscribe(v => invertInput.Value = v)
                .AddTo(this);

            // Clears immediately on disconnect rather than waiting for the next Update to notice
            // the empty input.
            textureInput.OnDisconnect.Subscribe(_ => { ClearOutputs(); }).AddTo(this);
        }

        private void Update()
        {
            // Without a material nothing is rendered, and existing outputs are left as they are.
            if (material == null) return;
            RenderTexture src = textureInput.Value;
            if (src == null)
            {
                // 入力未接続 → 出力なし
                ClearOutputs();
                return;
            }

            // Mask/Cut は In と同じ解像度
            EnsureOutputs(src.width, src.height);

            RenderTexture depth = depthInput.Value;
            material.SetTexture(MainTexId, src);
            // With no depth connected, the shader still gets a valid black texture, and _UseDepth
            // is set to 0 so it can tell the two cases apart.
            material.SetTexture(DepthTexId, depth != null ? (Texture)depth : (Texture)Texture2D.blackTexture);
            material.SetFloat(UseDepthId, depth != null ? 1f : 0f);
            material.SetFloat(CenterId, currentCenter.Value);
            material.SetFloat(WidthId, currentWidth.Value);
            material.SetFloat(SoftnessId, currentSoftness.Value);
            material.SetFloat(InvertId, currentInvert.Value ? 1f : 0f);
            material.SetFloat(RepeatId, currentRepeat.Value);

            // Mask
            Graphics.Blit(src, maskTexture, material, MaskPass);
            // Cut
            Graphics.Blit(src, cutTexture, material, CutPass);
        }

        private void EnsureOutputs(int width, int height)
        {
            // Only maskTexture is checked because both textures are created and released together
            // at the same size; a 1280x720 input arriving after 1920x1080 releases both and
            // creates two new 1280x720 targets.
            if (maskTexture != null && maskTexture.width == width && maskTexture.height == height) return;
            ReleaseOutputs();

            // The mask is 8-bit ARGB32, while the cut uses half-float ARGBHalf.
            maskTexture = new RenderTexture(width, height, 0, RenderTextureFormat.ARGB32)
            {
                name = "Depth Mask"
            };
            maskTexture.filterMode = FilterMode.Bilinear;
            maskTexture.wrapMode = TextureWrapMode.Clamp;
            maskTexture.Create();

            cutTexture = new RenderTexture(width, height, 0, RenderTextureFormat.ARGBHalf)
            {
                name = "Depth Mask Cut"
            };
            cutTexture.filterMode = FilterMode.Bilinear;
            cutTexture.wrapMode = TextureWrapMode.Clamp;
            cutTexture.Create();

            // New textures are cleared and then sent on the output ports so downstream nodes
            // switch to the new objects; this happens only on allocation, not every frame.
            ClearOutputs();
            maskOutput.OnNext(maskTexture);
            cutOutput.OnNext(cutTexture);
        }

        private void ClearOutputs()
        {
            // RenderTexture.active is saved and restored so the clears leave the previously bound
            // target active; the mask is cleared to opaque black and the cut to fully transparent.
            RenderTexture previous = RenderTexture.active;
            if (maskTexture != null)
            {
                RenderTexture.active = maskTexture;
                GL.Clear(true, true, Color.black);
            }
            if (cutTexture != null)
            {
                RenderTexture.active = cutTexture;
                GL.Clear(true, true, Color.clear);
            }
            RenderTexture.active = previous;
        }

        private void ReleaseOutputs()
        {
            // Release frees the GPU memory, Destroy removes the Unity object, and nulling the
            // field makes EnsureOutputs create a fresh one.
            if (maskTexture != null)
            {
                maskTexture.Release();
                UnityEngine.Object.Destroy(maskTexture);
                maskTexture = null;
            }
            if (cutTexture != null)
            {
                cutTexture.Release();
                UnityEngine.Object.Destroy(cutTexture);
                cutTexture = null;
            }
        }

        public override void InitCustomUI()
        {
            VisualElement container = new VisualElement();
            // Invert gets no slider here.
            AddMidiSlider(container, "Center", currentCenter, CenterMin, CenterMax, "center");
            AddMidiSlider(container, "Width", currentWidth, WidthMin, WidthMax, "width");
            AddMidiSlider(container, "Softness", currentSoftness, SoftnessMin, SoftnessMax, "softness");
            AddMidiSlider(container, "Repeat", currentRepeat, RepeatMin, RepeatMax, "repeat");
            GeneratedNode.AddContent(container);
        }

        public override void RefreshFromData()
        {
            if (depthMaskData == null) return;
            ApplyDataToState(depthMaskData);
        }

        protected override PolymorphicModuleData GetDerivedModuleData(PolymorphicModuleData md)
        {
            // md is cast directly, so anything other than a DepthMaskModuleData throws
            // InvalidCastException; the field is re-pointed to md before the live values are
            // written in.
            depthMaskData = (DepthMaskModuleData)md;
            depthMaskData.center = currentCenter.Value;
            depthMaskData.width = currentWidth.Value;
            depthMaskData.softness = currentSoftness.Value;
            depthMaskData.invert = currentInvert.Value;
            depthMaskData.repeat = currentRepeat.Value;
            return depthMaskData;
        }

        protected override void OnModuleDestroy()
        {
            // The GPU targets and the material are destroyed first, then each input port is
            // disposed.
            ReleaseOutputs();
            if (material != null)
            {
                UnityEngine.Object.Destroy(material);
            }
            textureInput.Dispose();
            depthInput.Dispose();
            centerInput.Dispose();
            widthInput.Dispose();
            invertInput.Dispose();
        }
    }
}
