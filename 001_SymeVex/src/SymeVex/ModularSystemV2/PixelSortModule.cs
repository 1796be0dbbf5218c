/*
 * Sorts the pixels of an incoming layer texture along rows or columns on the GPU, optionally
 * blends the sorted image with the original through a mask, and exposes the result on an output
 * port. Creating or loading the module fills the current-value reactive properties and allocates
 * the output buffers, and the output texture is published once, fifteen frames later. SetupEvent
 * routes input-port changes into those same reactive properties, which the node UI, the control
 * panel, the per-frame Update and the save path all share. Each frame, Update writes black, a
 * straight copy or the result of Execute into the same output texture. Execute runs a meta compute
 * pass, then a sort pass, then the mask blend.
 */
using SymeVex.UIToolkit;
using UnityEngine;
using UnityEngine.UIElements;
using UniRx;
using System;
using Cysharp.Threading.Tasks;

namespace SymeVex.ModularSystemV2
{
    /// <summary>
    /// Pixel Sorting Module - Bitonic sort algorithm for pixel sorting effects
    /// </summary>
    [NodeCategory("ProFx", "PixelSort", "pixelsort", 0, "pixelsort")]
    public class PixelSortModule : Module
    {
        #region Serializable
        /// <summary>
        /// Persisted settings: TryLoadModuleData copies these fields into the current-value
        /// reactive properties, and GetDerivedModuleData writes the live values back before saving.
        /// </summary>
        [Serializable]
        public class PixelSortModuleData : PolymorphicModuleData
        {
            public bool isUsing;
            public bool direction;    // true = horizontal, false = vertical
            public bool ascending;    // true = ascending, false = descending
            /// <summary>
            /// The thresholds go to the compute shader as-is; the UI sliders keep them within 0 to
            /// 1, but loaded data is not clamped.
            /// </summary>
            public float thresholdMin;
            public float thresholdMax;
        }
        #endregion

        #region Input Properties
        /// <summary>
        /// Source layer: a texture change sets currentInputTexture, and a disconnect clears it,
        /// which makes Update write black.
        /// </summary>
        [InputPort("Layer", "Layer")]
        public RenderTextureInput layerInput = new RenderTextureInput();
        /// <summary>
        /// Optional mask: while it is null, Execute copies the sorted image unchanged instead of
        /// blending.
        /// </summary>
        [InputPort("Mask", "Mask")]
        public RenderTextureInput maskInput = new RenderTextureInput();
        [InputPort("Enable", "Enable")]
        public BoolInput isUsingInput = new BoolInput(true);
        [InputPort("Direction", "Direction")]
        public BoolInput directionInput = new BoolInput(true);
        [InputPort("Ascending", "Ascending")]
        public BoolInput ascendingInput = new BoolInput(true);
        [InputPort("Threshold Min", "ThresholdMin")]
        public FloatInput thresholdMinInput = new FloatInput(true);
        [InputPort("Threshold Max", "ThresholdMax")]
        public FloatInput thresholdMaxInput = new FloatInput(true);
        #endregion

        #region Output Properties
        /// <summary>
        /// Emitted only once, with outputBuffer; later frames overwrite that same texture in place
        /// rather than emitting again.
        /// </summary>
        [OutputPort("Out", "Out")] 
        public RenderTextureOutput layerOutput = new RenderTextureOutput();
        #endregion

        #region Current Value Properties
        /// <summary>
        /// Live settings: input ports and UI controls write them, Update and Execute read them
        /// every frame, and GetDerivedModuleData saves them.
        /// </summary>
        public ReactiveProperty<bool> currentIsUsing = new ReactiveProperty<bool>(true);
        public ReactiveProperty<bool> currentDirection = new ReactiveProperty<bool>(true);
        public ReactiveProperty<bool> currentAscending = new ReactiveProperty<bool>(true);
        /// <summary>
        /// These defaults match the ones in OnInitializeDerivedModuleData, so a new module needs no
        /// explicit sync.
        /// </summary>
        public ReactiveProperty<float> currentThresholdMin = new ReactiveProperty<float>(0.4f);
        public ReactiveProperty<float> currentThresholdMax = new ReactiveProperty<float>(0.6f);
        #endregion

        #region Private Members
        [SerializeField] private PixelSortModuleData pixelSortModuleData;
        private RenderTexture currentInputTexture;
        private RenderTexture currentMaskTexture;
        /// <summary>
        /// outputBuffer and sortedBuffer use the global resolution from InitializeResources;
        /// metaTex and sortTex are sized in Execute from the source texture.
        /// </summary>
        private RenderTexture outputBuffer;
        /// <summary>
        /// RGFloat texture, half as long along the sort axis, written by MetaPass and read by
        /// SortPass.
        /// </summary>
        private RenderTexture metaTex;
        private RenderTexture sortTex;
        private RenderTexture sortedBuffer;
        
        [SerializeField]
        private ComputeShader shader;
        [SerializeField]
        private Shader blendShader;
        private Material blendMaterial;
        
        // GPU kernel index
        private int metaPassIndex;
        private int sortPassIndex;
        /// <summary>
        /// Set by Initialize so kernel indices are looked up only on the first Execute.
        /// </summary>
        private bool isInitialized = false;
        #endregion

        #region GPU Shader Property IDs
        // Shader property IDs
        private readonly int k_direction = Shader.PropertyToID("direction");
        private readonly int k_thresholdMin = Shader.PropertyToID("thresholdMin");
        private readonly int k_thresholdMax = Shader.PropertyToID("thresholdMax");
        private readonly int k_srcTex = Shader.PropertyToID("srcTex");
        private readonly int k_metaTex = Shader.PropertyToID("metaTex");
        private readonly int k_srcMetaTex = Shader.PropertyToID("srcMetaTex");
        private readonly int k_sortTex = Shader.PropertyToID("sortTex");
        private readonly int k_ordering = Shader.PropertyToID("ordering");
        private readonly int k_MaxLevels = Shader.PropertyToID("maxLevels");
        #endregion

        #region Module Override Methods
        /// <summary>
        /// New-module path: builds the default settings and allocates GPU resources before
        /// returning the data to the base class.
        /// </summary>
        protected override PolymorphicModuleData OnInitializeDerivedModuleData(string id)
        {
            pixelSortModuleData = new PixelSortModuleData
            {
                moduleType = ModuleType.Normal,
                moduleID = id,
                isUsing = true,
                direction = true,        // Initial horizontal direction
                ascending = true,        // Initial ascending order
                thresholdMin = 0.4f,     // Initial threshold
                thresholdMax = 0.6f      // Initial threshold
            };
            
            InitializeResources();
            
            return pixelSortModuleData;
        }

        /// <summary>
        /// Load path: when the cast succeeds, the stored settings are mirrored into the reactive
        /// properties and the base moduleData before resources are built; when it fails, false is
        /// returned and nothing is allocated.
        /// </summary>
        protected override bool TryLoadModuleData(PolymorphicModuleData baseData, string rawJson)
        {
            if (PolymorphicModuleData.TryCast<PixelSortModuleData>(baseData, rawJson, out var casted))
            {
                pixelSortModuleData = casted;
                currentIsUsing.Value = pixelSortModuleData.isUsing;
                currentDirection.Value = pixelSortModuleData.direction;
                currentAscending.Value = pixelSortModuleData.ascending;
                currentThresholdMin.Value = pixelSortModuleData.thresholdMin;
                currentThresholdMax.Value = pixelSortModuleData.thresholdMax;
                moduleData = pixelSortModuleData;
                
                InitializeResources();
                
                return true;
            }

            return false;
        }
        #endregion

        #region Core Methods
        /// <summary>
        /// The compute shader is always reloaded from Resources, but the blend shader only when
        /// none is assigned; both output buffers take the global width and height, not the input's
        /// size.
        /// </summary>
        private void InitializeResources()
        {
            // Load GPU shaders
            shader = Resources.Load<ComputeShader>("BitonicPixelSorter");
            if (blendShader == null)
            {
                blendShader = Resources.Load<Shader>("PixelSortMaskBlend");
            }
            blendMaterial = new Material(blendShader);
            
            // Create buffer textures
            int width = GlobalSettings.Instance.Global_x_width;
            int height = GlobalSettings.Instance.Global_y_height;
            
            outputBuffer = new RenderTexture(width, height, 0, RenderTextureFormat.ARGB32);
            outputBuffer.Create();
            
            sortedBuffer = new RenderTexture(width, height, 0, RenderTextureFormat.ARGB32);
            sortedBuffer.Create();

            // Fire-and-forget, so initialization returns at once and publication happens later on
            // the player loop.
            OutputLayerAsync().Forget();
        }

        private async UniTaskVoid OutputLayerAsync()
        {
            // Publication is held back fifteen Update frames after the resources are created.
            await UniTask.DelayFrame(15,PlayerLoopTiming.Update);
            layerOutput.OnNext(outputBuffer);
        }

        /// <summary>
        /// Every subscription is tied to the module's lifetime through AddTo(this).
        /// </summary>
        protected override void SetupEvent()
        {
            // Input value observations
            layerInput.OnRenderTextureChanged.Subscribe(value => {
                currentInputTexture = value;
            }).AddTo(this);

            layerInput.OnDisconnect.Subscribe(_ => {
                currentInputTexture = null;
            }).AddTo(this);
            
            maskInput.OnRenderTextureChanged.Subscribe(value => {
                currentMaskTexture = value;
            }).AddTo(this);

            maskInput.OnDisconnect.Subscribe(_ => {
                currentMaskTexture = null;
            }).AddTo(this);

            // Initial value setup
            isUsingInput.Value = currentIsUsing.Value;
            directionInput.Value = currentDirection.Value;
            ascendingInput.Value = currentAscending.Value;
            thresholdMinInput.Value = currentThresholdMin.Value;
            thresholdMaxInput.Value = currentThresholdMax.Value;

            // Monitor input value changes
            isUsingInput.OnBoolChanged.Subscribe(value => {
                currentIsUsing.Value = value;
            }).AddTo(this);

            directionInput.OnBoolChanged.Subscribe(value => {
                currentDirection.Value = value;
            }).AddTo(this);

            ascendingInput.OnBoolChanged.Subscribe(value => {
                currentAscending.Value = value;
            }).AddTo(this);

            thresholdMinInput.OnFloatChanged.Subscribe(value => {
                currentThresholdMin.Value = value;
            }).AddTo(this);

            thresholdMaxInput.OnFloatChanged.Subscribe(value => {
                currentThresholdMax.Value = value;
            }).AddTo(this);
        }
        
        /// <summary>
        /// Node-body controls bind directly to the shared reactive properties, so edits here, on
        /// the control panel and through input ports all stay consistent.
        /// </summary>
        public override void InitCustomUI()
        {
            var isUsingToggle = ModuleUIHelper.CreateToggle(currentIsUsing, this, "Enable");
            GeneratedNode.AddContent(isUsingToggle);
    
            var directionToggle = ModuleUIHelper.CreateToggle(currentDirection, this, "Horizontal");
            GeneratedNode.AddContent(directionToggle);
            
            var ascendingToggle = ModuleUIHelper.CreateToggle(currentAscending, this, "Ascending");
            GeneratedNode.AddContent(ascendingToggle);
            
            var thresholdMinContainer = new VisualElement();
            thresholdMinContainer.style.flexDirection = FlexDirection.Row;
            var thresholdMinLabel = new Label("Min");
            thresholdMinLabel.style.width = 40;
            var thresholdMinSlider = ModuleUIHelper.CreateSlider(currentThresholdMin, this, 0f, 1f);
            thresholdMinContainer.Add(thresholdMinLabel);
            thresholdMinContainer.Add(thresholdMinSlider);
            GeneratedNode.AddContent(thresholdMinContainer);
            
            var thresholdMaxContainer = new VisualElement();
            thresholdMaxContainer.style.flexDirection = FlexDirection.Row;
            var thresholdMaxLabel = new Label("Max");
            thresholdMaxLabel.style.width = 40;
            var thresholdMaxSlider = ModuleUIHelper.CreateSlider(currentThresholdMax, this, 0f, 1f);
            thresholdMaxContainer.Add(thresholdMaxLabel);
            thresholdMaxContainer.Add(thresholdMaxSlider);
            GeneratedNode.AddContent(thresholdMaxContainer);
        }
        
        /// <summary>
        /// Each call builds a new panel and adds two label subscriptions that live as long as the
        /// module.
        /// </summary>
        public override VisualElement CreateControlUI()
        {
            var container = new VisualElement();
            
            var titleLabel = new Label("Pixel Sort");
            container.Add(titleLabel);
            
            var isUsingToggle = ModuleUIHelper.CreateToggle(currentIsUsing, this, "Enable Effect");
            container.Add(isUsingToggle);
            
            var directionToggle = ModuleUIHelper.CreateToggle(currentDirection, this, "Horizontal Direction");
            container.Add(directionToggle);
            
            var ascendingToggle = ModuleUIHelper.CreateToggle(currentAscending, this, "Ascending Order");
            container.Add(ascendingToggle);
            
            var thresholdMinContainer = new VisualElement();
            // F2 keeps two decimals, e.g. 0.4 shows as "Threshold Min: 0.40".
            var thresholdMinLabel = new Label($"Threshold Min: {currentThresholdMin.Value:F2}");
            var thresholdMinSlider = ModuleUIHelper.CreateSlider(currentThresholdMin, this, 0f, 1f);
            currentThresholdMin.Subscribe(v => thresholdMinLabel.text = $"Threshold Min: {v:F2}").AddTo(this);
            thresholdMinContainer.Add(thresholdMinLabel);
            thresholdMinContainer.Add(thresholdMinSlider);
            container.Add(thresholdMinContainer);
            
            var thresholdMaxContainer = new VisualElement();
            var thresholdMaxLabel = new Label($"Threshold Max: {currentThresholdMax.Value:F2}");
            var thresholdMaxSlider = ModuleUIHelper.CreateSlider(currentThresholdMax, this, 0f, 1f);
            currentThresholdMax.Subscribe(v => thresholdMaxLabel.text = $"Threshold Max: {v:F2}").AddTo(this);
            thresholdMaxContainer.Add(thresholdMaxLabel);
            thresholdMaxContainer.Add(thresholdMaxSlider);
            container.Add(thresholdMaxContainer);
            
            return container;
        }

        /// <summary>
        /// Per frame: no source gives black, a disabled effect gives a plain copy, and otherwise
        /// the sort writes into outputBuffer.
        /// </summary>
        private void Update()
        {
            if (currentInputTexture == null)
            {
                Graphics.Blit(Texture2D.blackTexture ,outputBuffer);
                return;
            }
            
            if (currentIsUsing.Value)
            {
                Execute(currentInputTexture, outputBuffer);
            }
            else
            {
                Graphics.Blit(currentInputTexture ,outputBuffer);
            }
        }

        /// <summary>
        /// Deferred until the first Execute so the compute shader has already been loaded by
        /// InitializeResources.
        /// </summary>
        private void Initialize()
        {
            if (isInitialized) return;
            isInitialized = true;

            metaPassIndex = shader.FindKernel("MetaPass");
            sortPassIndex = shader.FindKernel("SortPass");
        }
        
        /// <summary>
        /// Execute pixel sort processing (GPU version)
        /// </summary>
        public void Execute(Texture src, RenderTexture dst)
        {
            Initialize();
            
            int width = src.width;
            int height = src.height;
            // Example: a horizontal sort of 1920x1080 gives sortLength 1920, sortLines 1080 and
            // metaTex 960x1080; a vertical sort gives 1080, 1920 and 1920x540.
            int sortLength = currentDirection.Value ? width : height;
            int sortLines = currentDirection.Value ? height : width;
            int metaWidth = currentDirection.Value ? width / 2 : width;
            int metaHeight = currentDirection.Value ? height : height / 2;
            
            // Resource size check
            if (sortLength >= 2048)
            {
                Debug.LogError("[BitonicPixelSorter] Size of source texture must be smaller than 2048.");
                Graphics.Blit(src, dst);
                return;
            }
            
            // Update buffer texture sizes
            EnsureBufferTextureSize(ref metaTex, metaWidth, metaHeight, RenderTextureFormat.RGFloat);
            EnsureBufferTextureSize(ref sortTex, width, height, RenderTextureFormat.ARGB32);
            
            // Setup shader parameters
            shader.SetBool(k_direction, currentDirection.Value);
            shader.SetFloat(k_thresholdMin, currentThresholdMin.Value);
            shader.SetFloat(k_thresholdMax, currentThresholdMax.Value);
            
            // Meta pass execution
            shader.SetTexture(metaPassIndex, k_srcTex, src);
            shader.SetTexture(metaPassIndex, k_metaTex, metaTex);
            
            // Get thread group size
            shader.GetKernelThreadGroupSizes(metaPassIndex, out var metaX, out var metaY, out var metaZ);
            var metaThreads = metaX * metaY * metaZ;
            
            int[] metaGroups = { Mathf.CeilToInt((sortLines * 2f) / metaThreads), 1, 1 };
            shader.Dispatch(metaPassIndex, metaGroups[0], metaGroups[1], metaGroups[2]);
            
            // Sort pass execution
            Graphics.Blit(src, sortTex);
            
            shader.SetTexture(sortPassIndex, k_srcMetaTex, metaTex);
            shader.SetTexture(sortPassIndex, k_sortTex, sortTex);
            
            shader.SetBool(k_ordering, currentAscending.Value);
            
            // Number of bitonic stages, ceil(log2(sortLength)): for example 1920 gives about 10.9,
            // which rounds up to 11, and 1000 gives 10.
            int maxLevels = Mathf.CeilToInt(Mathf.Log(sortLength, 2));
            shader.SetInt(k_MaxLevels, maxLevels);
            
            // One thread group is dispatched per row or column being sorted.
            int[] threadGroups = { sortLines, 1, 1 };
            shader.Dispatch(sortPassIndex, threadGroups[0], threadGroups[1], threadGroups[2]);
            
            // Copy result to output
            Graphics.Blit(sortTex, sortedBuffer);
            
            // Apply mask
            if (currentMaskTexture != null)
            {
                BlendWithMask(src, sortedBuffer, currentMaskTexture, dst);
            }
            else
            {
                Graphics.Blit(sortedBuffer, dst);
            }
        }

        /// <summary>
        /// Passes the original, sorted and mask textures to the material and blits with the
        /// original as source; the per-pixel mixing rule is in the blend shader.
        /// </summary>
        private void BlendWithMask(Texture original, Texture sorted, Texture mask, RenderTexture dst)
        {
            blendMaterial.SetTexture("_MainTex", original);
            blendMaterial.SetTexture("_SortedTex", sorted);
            blendMaterial.SetTexture("_MaskTex", mask);
            
            Graphics.Blit(original, dst, blendMaterial);
        }

        /// <summary>
        /// Only width and height are compared, so an existing texture of the right size is kept
        /// whatever its format; Unity's bool conversion also treats a destroyed texture as missing.
        /// Random write is enabled because compute kernels write to these textures.
        /// </summary>
        private static void EnsureBufferTextureSize(ref RenderTexture tex, int width, int height, RenderTextureFormat format)
        {
            if (!tex || tex.width != width || tex.height != height)
            {
                if (tex != null)  
                    tex.Release();
                
                tex = new RenderTexture(width, height, 0, format);
                tex.enableRandomWrite = true;
                tex.Create();
            }
        }

        /// <summary>
        /// Save path: writes the live reactive values into the given data object, which also
        /// becomes the module's stored data reference.
        /// </summary>
        protected override PolymorphicModuleData GetDerivedModuleData(PolymorphicModuleData md)
        {
            pixelSortModuleData = (PixelSortModuleData)md;
            pixelSortModuleData.isUsing = currentIsUsing.Value;
            pixelSortModuleData.direction = currentDirection.Value;
            pixelSortModuleData.ascending = currentAscending.Value;
            pixelSortModuleData.thresholdMin = currentThresholdMin.Value;
            pixelSortModuleData.thresholdMax = currentThresholdMax.Value;
            md = pixelSortModuleData;
            return md;
        }

        /// <summary>
        /// The null checks matter because metaTex and sortTex exist only after Execute has run at
        /// least once.
        /// </summary>
        protected override void OnModuleDestroy()
        {
            if (outputBuffer != null)
                outputBuffer.Release();
            
            if (sortedBuffer != null)
                sortedBuffer.Release();
            
            if (metaTex != null)
                metaTex.Release();
            
            if (sortTex != null)
                sortTex.Release();
            
            if (blendMaterial != null)
                UnityEngine.Object.Destroy(blendMaterial);
        }
        #endregion
    }
}
