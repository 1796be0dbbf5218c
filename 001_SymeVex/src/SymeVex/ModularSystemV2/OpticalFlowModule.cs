/*
 * Estimates a motion field by comparing each frame of the connected video texture with the frame
 * before it. Update runs the comparison in shader pass 1 each frame, writes a two-channel flow
 * texture at one eighth of the source size, then stores the current frame as the next reference. A
 * change in source size, a load or a disconnect sets resetRequested, so the next frame only stores
 * a reference and clears the flow. Block size and gain live in reactive properties that the UI,
 * MIDI and saved data all write. When the textures are rebuilt, a new FlowField is sent on the
 * output port.
 */
using SymeVex.UIToolkit;
using UniRx;
using UnityEngine;
using UnityEngine.UIElements;

namespace SymeVex.ModularSystemV2
{
    /// <summary>
    /// フレーム間差分からブロック単位の Flow を推定する。
    /// </summary>
    [NodeCategory("Field", "Optical Flow", "Estimates a motion flow field from video", VersePort.Session,
        searchKeywords: "OpticalFlow")]
    public class OpticalFlowModule : Module
    {
        /// <summary>
        /// Each value is a size in pixels; Update passes it to the shader as _BlockSize through an
        /// int cast.
        /// </summary>
        public enum BlockSize
        {
            Small8 = 8,
            Medium16 = 16,
            Large32 = 32
        }

        [System.Serializable]
        public class OpticalFlowModuleData : PolymorphicModuleData
        {
            public BlockSize blockSize = BlockSize.Medium16;
            public float scale = 1f;
        }

        /// <summary>
        /// Saved settings. Apply copies them into the reactive properties, and GetDerivedModuleData
        /// copies them back before saving.
        /// </summary>
        [SerializeField] private OpticalFlowModuleData data;
        private Material material;
        /// <summary>
        /// Full-resolution copy of the last source frame, which the shader compares with the
        /// current frame.
        /// </summary>
        private RenderTexture previousTexture;
        /// <summary>
        /// Half-float red/green target at one eighth of the source size. Downstream modules keep
        /// this one instance until a size change replaces it.
        /// </summary>
        private RenderTexture flowTexture;

        [InputPort("In", "In", 0)]
        public RenderTextureInput input = new RenderTextureInput();

        [OutputPort("Flow", "Flow", 0)]
        public FlowFieldOutput flowOutput = new FlowFieldOutput();

        public readonly ReactiveProperty<BlockSize> currentBlockSize = new ReactiveProperty<BlockSize>(BlockSize.Medium16);
        public readonly ReactiveProperty<float> currentScale = new ReactiveProperty<float>(1f);
        /// <summary>
        /// Starts true, so the first frame only stores a reference frame and no flow is computed
        /// yet.
        /// </summary>
        private bool resetRequested = true;

        /// <summary>
        /// Index of the pass in the SRField shader.
        /// </summary>
        private const int OpticalFlowPass = 1;
        private const int ResolutionDivisor = 8;

        protected override PolymorphicModuleData OnInitializeDerivedModuleData(string id)
        {
            data = new OpticalFlowModuleData
            {
                moduleType = ModuleType.Normal,
                moduleID = id
            };
            Apply(data);
            return data;
        }

        protected override bool TryLoadModuleData(PolymorphicModuleData baseData, string rawJson)
        {
            if (!PolymorphicModuleData.TryCast(baseData, rawJson, out OpticalFlowModuleData loaded))
                return false;

            data = loaded;
            Apply(data);
            moduleData = data;
            // After a load, the next frame stores a new reference instead of comparing against a
            // frame from before the load.
            resetRequested = true;
            return true;
        }

        private void Apply(OpticalFlowModuleData value)
        {
            // A stored size that is not a defined member, for example 12, falls back to Medium16.
            // A stored scale of 10 is clamped to 8.
            currentBlockSize.Value = System.Enum.IsDefined(typeof(BlockSize), (int)value.blockSize)
                ? value.blockSize
                : BlockSize.Medium16;
            currentScale.Value = Mathf.Clamp(value.scale, 0f, 8f);
        }

        protected override void SetupEvent()
        {
            var shader = Resources.Load<Shader>("SRField");
            if (shader == null)
                Debug.LogError("[OpticalFlow] Resources/SRField shader was not found.");
            else
                material = new Material(shader);

            // Holds scale within 0..8 whatever writes it. Writing back the clamped value re-enters
            // this subscriber with an in-range value, so the loop stops after one round.
            currentScale
                .Subscribe(v =>
                {
                    float clamped = Mathf.Clamp(v, 0f, 8f);
                    if (!Mathf.Approximately(clamped, v))
                        currentScale.Value = clamped;
                })
                .AddTo(this);

            input.OnDisconnect.Subscribe(_ =>
            {
                // The next source to connect starts from a fresh reference frame, not a frame from
                // the old source.
                resetRequested = true;
                ClearFlow();
            }).AddTo(this);
        }

        private void Update()
        {
            var source = input.Value;
            if (source == null || material == null)
                return;

            EnsureTextures(source.width, source.height);

            // Stores the frame without computing flow, because there is no earlier frame to
            // compare with.
            if (resetRequested)
            {
                Graphics.Blit(source, previousTexture);
                ClearFlow();
                resetRequested = false;
                return;
            }

            material.SetTexture("_PreviousTex", previousTexture);
            material.SetFloat("_BlockSize", (int)currentBlockSize.Value);
            material.SetFloat("_FlowGain", currentScale.Value);
            // The 0.001 s floor caps the factor at 1000 when deltaTime is zero. At 60 fps the
            // factor is about 60.
            material.SetFloat("_InvDeltaTime", 1f / Mathf.Max(Time.deltaTime, 0.001f));
            Graphics.Blit(source, flowTexture, material, OpticalFlowPass);
            // This copy must come after the flow pass, because that pass reads previousTexture as
            // the older frame.
            Graphics.Blit(source, previousTexture);
        }

        private void EnsureTextures(int width, int height)
        {
            if (previousTexture != null && previousTexture.width == width && previousTexture.height == height)
                return;

            ReleaseTextures();

            previousTexture = new RenderTexture(width, height, 0, RenderTextureFormat.ARGB32)
            {
                filterMode = FilterMode.Bilinear,
                wrapMode = TextureWrapMode.Clamp,
                name = "OpticalFlow Previous"
            };
            previousTexture.Create();

            // A 1920x1080 source gives a 240x135 flow texture. A source narrower than 8 pixels
            // still gets a width of 1.
            flowTexture = new RenderTexture(Mathf.Max(1, width / ResolutionDivisor), Mathf.Max(1, height / ResolutionDivisor), 0, RenderTextureFormat.RGHalf)
            {
                filterMode = FilterMode.Bilinear,
                wrapMode = TextureWrapMode.Clamp,
                name = "OpticalFlow Flow"
            };
            flowTexture.Create();

            // New textures hold no valid reference, and Update checks resetRequested after this
            // call, so the same frame stores one. The new FlowField is published so that consumers
            // switch to the new texture.
            resetRequested = true;
            flowOutput.OnNext(new FlowField(flowTexture));
        }

        private void ClearFlow()
        {
            if (flowTexture == null)
                return;
            // The previous render target is restored so that rendering done after this call is
            // unaffected.
            var previous = RenderTexture.active;
            RenderTexture.active = flowTexture;
            GL.Clear(true, true, Color.clear);
            RenderTexture.active = previous;
        }

        public override void InitCustomUI()
        {
            var root = new VisualElement();
            root.Add(ModuleUIHelper.CreateEnumDropdown<BlockSize>(currentBlockSize, this));

            var slider = ModuleUIHelper.CreateSlider(currentScale, this, 0f, 8f);
            slider.label = "Scale";
            root.Add(slider);
            // Maps a MIDI value of 0..1 linearly onto scale, so 0.5 gives 4.
            RegisterMidiControl("scale", v => currentScale.Value = Mathf.Lerp(0f, 8f, v), slider);

            GeneratedNode.AddContent(root);
        }

        protected override PolymorphicModuleData GetDerivedModuleData(PolymorphicModuleData md)
        {
            data = (OpticalFlowModuleData)md;
            data.blockSize = currentBlockSize.Value;
            data.scale = currentScale.Value;
            return data;
        }

        private void ReleaseTextures()
        {
            ReleaseTexture(ref previousTexture);
            ReleaseTexture(ref flowTexture);
        }

        /// <summary>
        /// The field is passed by ref so it is set to null, which makes EnsureTextures rebuild on
        /// its next call.
        /// </summary>
        private void ReleaseTexture(ref RenderTexture texture)
        {
            if (texture == null)
                return;
            texture.Release();
            Destroy(texture);
            texture = null;
        }

        protected override void OnModuleDestroy()
        {
            ReleaseTextures();
            if (material != null)
                Destroy(material);
            input.Dispose();
        }
    }
}
