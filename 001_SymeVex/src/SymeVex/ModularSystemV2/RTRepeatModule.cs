/*
 * Renders an input render texture through pass 6 of the shared SymeVex/SRTexFx shader every frame,
 * into a half-float buffer this module owns and sizes to match the input. Whenever that buffer is
 * recreated, the new texture is pushed downstream through the output port. The serialized data
 * record holds the parameters: ApplyDataToWrappers copies it into the input wrappers on load,
 * setup and refresh, and GetDerivedModuleData copies the wrappers back for saving. Between those
 * points the wrappers hold the live values. Update does nothing until SetupEvent has created the
 * material and an upstream texture has arrived through its subscription.
 */
using System;
using UniRx;
using UnityEngine;
using SymeVex.UIToolkit;

namespace SymeVex.ModularSystemV2
{
    /// <summary>
    /// Repeat Render Texture N times. Pass 6 walks outward with cumulative step/scale/rot/fade,
    /// tint, and mirrored repeat. Output is the same width/height as the input render texture.
    /// </summary>
    [NodeCategory("Fx", "Repeat", "Repeat RT N times with accumulated step/scale/rotation/fade", 41, "RTRepeat", false)]
    public class RTRepeatModule : Module
    {
        /// <summary>
        /// Serialized parameter record; the field initializers below are the defaults a freshly
        /// created node starts with in OnInitializeDerivedModuleData.
        /// </summary>
        [Serializable]
        public class RTRepeatModuleData : PolymorphicModuleData
        {
            /// <summary>
            /// Stored as entered; Update clamps it to 1..MaxRepeat, so 0 renders as 1 and 50
            /// renders as 32.
            /// </summary>
            public int count = 4;
            public float stepX = 0.12f;
            public float stepY;
            public float stepScale = 1f;
            public float stepRot;
            /// <summary>
            /// Stored unclamped; Update clamps it to 0..1 before it reaches the shader.
            /// </summary>
            public float fade = 1f;
            /// <summary>
            /// Update wraps this into [0,1) with Mathf.Repeat, so 1.25 becomes 0.25 and -0.25
            /// becomes 0.75.
            /// </summary>
            public float phase;
            public bool mirror;
            public Color tint = Color.black;
            /// <summary>
            /// Stored unclamped; Update clamps it to 0..1.
            /// </summary>
            public float tintStep;
        }

        /// <summary>
        /// After a load this is the same object as moduleData, because TryLoadModuleData assigns
        /// the decoded record to both.
        /// </summary>
        [SerializeField] private RTRepeatModuleData repeatData;
        [InputPort("In", "Render Texture", 0)]
        public RenderTextureInput inInput = new RenderTextureInput();
        [InputPort("Count", "Repeat Count", 1)]
        public IntInput countInput = new IntInput(isDelegateInput: true);
        [InputPort("X", "Step X", 2)]
        public FloatInput stepXInput = new FloatInput(isDelegateInput: true);
        [InputPort("Y", "Step Y", 3)]
        public FloatInput stepYInput = new FloatInput(isDelegateInput: true);
        [InputPort("Scale", "Step Scale", 4)]
        public FloatInput stepScaleInput = new FloatInput(isDelegateInput: true);
        [InputPort("Rot", "Step Rotation", 5)]
        public FloatInput stepRotInput = new FloatInput(isDelegateInput: true);
        [InputPort("Fade", "Fade per Repeat", 6)]
        public FloatInput fadeInput = new FloatInput(isDelegateInput: true);
        [InputPort("Phase", "Phase", 7)]
        public FloatInput phaseInput = new FloatInput(isDelegateInput: true);
        [InputPort("Mirror", "Mirror", 8)]
        public BoolInput mirrorInput = new BoolInput(false);
        [InputPort("Tint", "Tint", 9)]
        public ColorInput tintInput = new ColorInput(false);
        [InputPort("Tint Amt", "Tint per Repeat", 10)]
        public FloatInput tintStepInput = new FloatInput(isDelegateInput: true);
        [OutputPort("Out", "Render Texture", 0)]
        public RenderTextureOutput renderOutput = new RenderTextureOutput();

        /// <summary>
        /// Index of the pass in SymeVex/SRTexFx that Blit runs; the opacity module uses pass 4 of
        /// the same shader.
        /// </summary>
        private const int RepeatPass = 6;
        /// <summary>
        /// Upper bound for the repeat count sent to the shader.
        /// </summary>
        private const int MaxRepeat = 32;
        /// <summary>
        /// Property IDs are resolved once per type, so the per-frame Set calls avoid string
        /// lookups.
        /// </summary>
        private static readonly int StepId = Shader.PropertyToID("_Step");
        private static readonly int StepScaleId = Shader.PropertyToID("_StepScale");
        private static readonly int StepRotId = Shader.PropertyToID("_StepRot");
        private static readonly int FadeStepId = Shader.PropertyToID("_FadeStep");
        private static readonly int RepeatCountId = Shader.PropertyToID("_RepeatCount");
        private static readonly int PhaseId = Shader.PropertyToID("_Phase");
        private static readonly int OutAspectId = Shader.PropertyToID("_OutAspect");
        private static readonly int TintId = Shader.PropertyToID("_Tint");
        private static readonly int TintStepId = Shader.PropertyToID("_TintStep");
        private static readonly int MirrorId = Shader.PropertyToID("_Mirror");

        /// <summary>
        /// A reference to the upstream texture only; OnModuleDestroy releases just outputBuffer and
        /// material, never this.
        /// </summary>
        private RenderTexture texIn;
        private RenderTexture outputBuffer;
        private Material material;
        private UnityEngine.UIElements.VisualElement previewContainer;

        protected override PolymorphicModuleData OnInitializeDerivedModuleData(string id)
        {
            repeatData = new RTRepeatModuleData();
            repeatData.moduleType = ModuleType.Normal;
            repeatData.moduleID = id;
            return repeatData;
        }

        protected override bool TryLoadModuleData(PolymorphicModuleData baseData, string rawJson)
        {
            if (PolymorphicModuleData.TryCast(baseData, rawJson, out RTRepeatModuleData decoded))
            {
                repeatData = decoded;
                moduleData = repeatData;
                ApplyDataToWrappers();
                return true;
            }
            return false;
        }

        protected override void SetupEvent()
        {
            // If the shader is missing, the method returns before subscribing, so texIn is never
            // set and Update exits early on every frame.
            var shader = Shader.Find("SymeVex/SRTexFx");
            if (shader == null)
            {
                Debug.LogError("[RTRepeat] Shader 'SymeVex/SRTexFx' not found");
                return;
            }
            material = new Material(shader);

            // AddTo(this) ties each subscription's lifetime to this component.
            inInput.OnRenderTextureChanged.Subscribe(rt => texIn = rt).AddTo(this);
            inInput.OnDisconnect.Subscribe(_ =>
            {
                texIn = null;
                if (outputBuffer != null)
                {
                    // Clears the last rendered frame so downstream stops showing a stale image;
                    // the buffer itself is kept for reuse.
                    Graphics.Blit(Texture2D.blackTexture, outputBuffer);
                }
            }).AddTo(this);

            // Runs after the subscriptions so that loaded or default values land in the wrappers
            // once setup is complete.
            ApplyDataToWrappers();
        }

        private void ApplyDataToWrappers()
        {
            // repeatData can still be null if neither initialization nor loading has run yet.
            if (repeatData == null) return;
            countInput.Value = repeatData.count;
            stepXInput.Value = repeatData.stepX;
            stepYInput.Value = repeatData.stepY;
            stepScaleInput.Value = repeatData.stepScale;
            stepRotInput.Value = repeatData.stepRot;
            fadeInput.Value = repeatData.fade;
            phaseInput.Value = repeatData.phase;
            mirrorInput.Value = repeatData.mirror;
            tintInput.Value = repeatData.tint;
            tintStepInput.Value = repeatData.tintStep;
        }

        private void Update()
        {
            // The height check protects the aspect division below, because after EnsureBuffer the
            // output height equals the input height.
            if (material == null || texIn == null || texIn.height <= 0) return;

            // Must come before the aspect line, which reads outputBuffer's dimensions.
            EnsureBuffer(texIn.width, texIn.height);

            // Only x and y carry the step; z and w are sent as zero.
            material.SetVector(StepId, new Vector4(stepXInput.Value, stepYInput.Value, 0f, 0f));
            material.SetFloat(StepScaleId, stepScaleInput.Value);
            material.SetFloat(StepRotId, stepRotInput.Value);
            material.SetFloat(FadeStepId, Mathf.Clamp01(fadeInput.Value));
            material.SetFloat(RepeatCountId, Mathf.Clamp(countInput.Value, 1, MaxRepeat));
            material.SetFloat(PhaseId, Mathf.Repeat(phaseInput.Value, 1f));
            // For example, a 1920x1080 input gives 1920/1080 ≈ 1.778.
            material.SetFloat(OutAspectId, (float)outputBuffer.width / outputBuffer.height);
            material.SetColor(TintId, tintInput.Value);
            material.SetFloat(TintStepId, Mathf.Clamp01(tintStepInput.Value));
            material.SetFloat(MirrorId, mirrorInput.Value ? 1f : 0f);

            // Renders the whole input into the output buffer using the repeat pass and the
            // properties set above.
            Graphics.Blit(texIn, outputBuffer, material, RepeatPass);

            // The output renders every frame, but the preview texture is refreshed only when
            // NodePreviewUI.ShouldTick permits it.
            if (Render3D.NodePreviewUI.ShouldTick(this))
                Render3D.NodePreviewUI.SetTexture(previewContainer, outputBuffer);
        }

        /// <summary>
        /// Reallocates only when the size changes, always in ARGBHalf whatever the input format.
        /// OnNext hands the new reference downstream because the old texture is destroyed.
        /// </summary>
        private void EnsureBuffer(int width, int height)
        {
            if (outputBuffer != null && outputBuffer.width == width && outputBuffer.height == height) return;

            if (outputBuffer != null)
            {
                // Release frees the GPU memory, and Destroy then frees the Unity object.
                outputBuffer.Release();
                Destroy(outputBuffer);
            }
            outputBuffer = new RenderTexture(width, height, 0, RenderTextureFormat.ARGBHalf);
            outputBuffer.Create();
            renderOutput.OnNext(outputBuffer);
        }

        public override void InitCustomUI()
        {
            // Creates the preview container that Update later passes to NodePreviewUI.SetTexture.
            previewContainer = Render3D.NodePreviewUI.CreateContainer(this);
            GeneratedNode.AddContent(previewContainer);
        }

        public override void RefreshFromData()
        {
            ApplyDataToWrappers();
        }

        protected override PolymorphicModuleData GetDerivedModuleData(PolymorphicModuleData md)
        {
            // The cast throws if md is not an RTRepeatModuleData. Values are saved raw, and the
            // clamping only happens in Update.
            repeatData = (RTRepeatModuleData)md;
            repeatData.count = countInput.Value;
            repeatData.stepX = stepXInput.Value;
            repeatData.stepY = stepYInput.Value;
            repeatData.stepScale = stepScaleInput.Value;
            repeatData.stepRot = stepRotInput.Value;
            repeatData.fade = fadeInput.Value;
            repeatData.phase = phaseInput.Value;
            repeatData.mirror = mirrorInput.Value;
            repeatData.tint = tintInput.Value;
            repeatData.tintStep = tintStepInput.Value;
            return repeatData;
        }

        protected override void OnModuleDestroy()
        {
            // Frees both objects this module created; the input texture belongs upstream.
            if (outputBuffer != null) { outputBuffer.Release(); Destroy(outputBuffer); }
            if (material != null) Destroy(material);
        }
    }
}
