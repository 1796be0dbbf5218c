/*
 * Pixel-sorts a render texture on the GPU as one node of a module graph. Subscriptions made in
 * SetupEvent store the incoming layer, mask and parameter values. Update runs every frame and
 * fills outputBuffer with a black frame, a plain copy, or the result of Execute. Execute runs a
 * compute meta pass, copies the source into sortTex, sorts it in place with a second kernel, then
 * copies or mask-blends the result into the destination. Init restores saved parameters and, 15
 * frames later, publishes the outputBuffer reference; GetDerivedModuleData writes the parameters
 * back for saving.
 */
using Newtonsoft.Json;
using UnityEngine;
using UniRx;
using Cysharp.Threading.Tasks;
using System;

namespace SymeVex.ModularSystem{
    public class PixelSortModule : Module
    {
        /// <summary>
        /// Replaced in Init and overwritten in GetDerivedModuleData; it holds the serializable copy
        /// of the parameters.
        /// </summary>
        [SerializeField]
        private PixelSortModuleData pixelSortModuleData;

        [Header("In/Out")]
        [SerializeField]
        private RenderTextureInput layerInput;
        [SerializeField]
        private RenderTextureInput maskInput;
        [SerializeField]
        private BoolInput isUsingInput;
        [SerializeField]
        private BoolInput directionInput;
        [SerializeField]
        private BoolInput ascendingInput;
        [SerializeField]
        private FloatInput thresholdMinInput;
        [SerializeField]
        private FloatInput thresholdMaxInput;

        [SerializeField]
        private RenderTextureOutput layerOutput;

  
        /// <summary>
        /// Set and cleared only by the layerInput subscriptions; while it is null, Update outputs
        /// black.
        /// </summary>
        [SerializeField]
        private RenderTexture currentInputTexture;
        [SerializeField]
        private RenderTexture currentMaskTexture;

        /// <summary>
        /// Created at the global resolution in SetupEvent and reused every frame, so the one
        /// reference published by OutputLayer shows each new result.
        /// </summary>
        [SerializeField]
        private RenderTexture outputBuffer;
        /// <summary>
        /// Resized lazily by Execute to half the source length along the sort axis, with two float
        /// channels.
        /// </summary>
        [SerializeField]
        private RenderTexture metaTex;
        [SerializeField]
        private RenderTexture sortTex;

        
        /// <summary>
        /// Global-resolution copy of sortTex; Graphics.Blit scales when the sizes differ.
        /// </summary>
        [SerializeField]
        private RenderTexture sortedBuffer;
        [SerializeField]
        private ComputeShader shader;
        
        [SerializeField]
        private Shader blendShader;
        private Material blendMaterial;

        /// <summary>
        /// Kernel indices are looked up once by Initialize on the first Execute call.
        /// </summary>
        private int metaPassIndex;
        private int sortPassIndex;
        private bool isInitialized;

        /// <summary>
        /// These defaults hold until Init restores saved values or a connected input pushes a new
        /// one; Update and Execute read them each frame.
        /// </summary>
        public ReactiveProperty<bool> currentIsUsing = new ReactiveProperty<bool>(true);
        public ReactiveProperty<bool> currentDirection = new ReactiveProperty<bool>(true);
        public ReactiveProperty<bool> currentAscending = new ReactiveProperty<bool>(true);
        public ReactiveProperty<float> currentThresholdMin = new ReactiveProperty<float>(0.4f);
        public ReactiveProperty<float> currentThresholdMax = new ReactiveProperty<float>(0.6f);

        /// <summary>
        /// Property IDs are resolved once, so the per-frame shader calls avoid string lookups.
        /// </summary>
        private readonly int k_direction = Shader.PropertyToID("direction");
        private readonly int k_thresholdMin = Shader.PropertyToID("thresholdMin");
        private readonly int k_thresholdMax = Shader.PropertyToID("thresholdMax");
        private readonly int k_srcTex = Shader.PropertyToID("srcTex");
        private readonly int k_metaTex = Shader.PropertyToID("metaTex");
        private readonly int k_srcMetaTex = Shader.PropertyToID("srcMetaTex");
        private readonly int k_sortTex = Shader.PropertyToID("sortTex");
        private readonly int k_ordering = Shader.PropertyToID("ordering");
        private readonly int k_MaxLevels = Shader.PropertyToID("maxLevels");

        /// <summary>
        /// Example with currentDirection true and a 1920×1080 source: sizeX is 1920, sizeY is 1080,
        /// and the meta texture is 960×1080. With currentDirection false: sizeX is 1080, sizeY is
        /// 1920, and the meta texture is 1920×540. sizeX is the length being sorted and sizeY the
        /// number of lines.
        /// </summary>
        public void Execute(Texture src, RenderTexture dst)
        {
            Initialize();

            int srcWidth  = src.width;
            int srcHeight = src.height;
            int sizeX     = currentDirection.Value ? srcWidth : srcHeight;
            int sizeY     = currentDirection.Value ? srcHeight : srcWidth;
            int metaSizeX = currentDirection.Value ? srcWidth / 2 : srcWidth;
            int metaSizeY = currentDirection.Value ? srcHeight : srcHeight / 2;

            // HOTFIX: Hard limit maximum size
            if (sizeX >= 2048)
            {
                // Reached when the sort-axis length is 2048 or more; the source is then copied
                // through unchanged instead of sorted.
                Debug.LogError($"[BitonicPixelSorter] Size of source texture must be smaller than 2048.");
                Graphics.Blit(src, dst);
                return;
            }

            // Only width and height are compared, so these textures are reused across frames while
            // the source size and direction stay the same.
            EnsureBufferTextureSize(ref metaTex, metaSizeX, metaSizeY, RenderTextureFormat.RGFloat);
            EnsureBufferTextureSize(ref sortTex, srcWidth,  srcHeight,  RenderTextureFormat.ARGB32);

            shader.SetBool(k_direction, currentDirection.Value);
            shader.SetFloat(k_thresholdMin, currentThresholdMin.Value);
            shader.SetFloat(k_thresholdMax, currentThresholdMax.Value);

            shader.SetTexture(metaPassIndex, k_srcTex, src);
            shader.SetTexture(metaPassIndex, k_metaTex, metaTex);
            uint tgx, tgy, tgz;
            // The group count scales with the total thread count of one group. With 1080 lines and
            // 64 threads per group, ceil(2160 / 64) = 34 groups, dispatched along X only.
            shader.GetKernelThreadGroupSizes(metaPassIndex, out tgx, out tgy, out tgz);
            uint groupThread = tgx * tgy * tgz;
            int rows = Mathf.CeilToInt((sizeY * 2) / (float)groupThread);
            shader.Dispatch(metaPassIndex, rows, 1, 1);

            // The sort pass works in place on sortTex, so sortTex first receives a copy of the
            // source.
            Graphics.Blit(src, sortTex);

            shader.SetTexture(sortPassIndex, k_srcMetaTex , metaTex);
            shader.SetTexture(sortPassIndex, k_sortTex, sortTex);
            shader.SetBool(k_ordering, currentAscending.Value);
            
            // This is the number of doubling levels that cover the line length. For sizeX 1920,
            // log2 is about 10.91, giving 11; a power of two such as 1024 gives exactly 10.
            int maxLevels = Mathf.CeilToInt(Mathf.Log(sizeX , 2) );
            shader.SetInt(k_MaxLevels, maxLevels);

            // One thread group per line.
            shader.Dispatch(sortPassIndex, sizeY, 1, 1);

            // sortTex is recreated whenever the source size changes, so the result is copied into
            // the fixed-size sortedBuffer before blending or output.
            Graphics.Blit(sortTex, sortedBuffer);
            if (currentMaskTexture != null)
            {
                BlendWithMask(src, sortedBuffer, currentMaskTexture, dst);
            }
            else
            {
                Graphics.Blit(sortedBuffer, dst);
            }
        }

           // マスク合成処理
        private void BlendWithMask(Texture original, Texture sorted, Texture mask, RenderTexture dst)
        {
            // All three textures are bound on the material; the shader assigned to blendShader
            // decides how they combine.
            blendMaterial.SetTexture("_MainTex", original);
            blendMaterial.SetTexture("_SortedTex", sorted);
            blendMaterial.SetTexture("_MaskTex", mask);

            // _maskTexが黒の部分→originalを出力、白の部分→sortedを出力
            Graphics.Blit(original, dst, blendMaterial);
        }

        /// <summary>
        /// The isInitialized guard makes the kernel lookups run only on the first call.
        /// </summary>
        private void Initialize()
        {
            if (isInitialized)
            {
                return;
            }
            isInitialized = true;

            metaPassIndex = shader.FindKernel("MetaPass");
            sortPassIndex = shader.FindKernel("SortPass");
        }

        private static void EnsureBufferTextureSize(ref RenderTexture tex, int width, int height, RenderTextureFormat format)
        {
            // The implicit bool check is also false for destroyed Unity objects, so a destroyed
            // texture is rebuilt as well.
            if (!tex || tex.width != width || tex.height != height)
            {
                // The old texture's GPU memory is released before the reference is replaced.
                if (tex != null)
                {
                    tex.Release();
                }

                tex = new RenderTexture(width, height, 0, format);
                // Random write must be enabled before Create so that the compute kernels can write
                // to the texture.
                tex.enableRandomWrite = true;
                tex.Create();
            }
        }

        // Called once when the node is inited
        public override void Init(PolymorphicModuleData _moduleData, string rawJson, string id)
        {
            // Starts from fresh data; base.Init receives null data, so this method fills in the
            // type, ID and identity itself.
            pixelSortModuleData = new PixelSortModuleData();
            base.Init(null, null, id);
            pixelSortModuleData.moduleType = ModuleType.Normal;
            pixelSortModuleData.moduleID = id;

            // A null value marks a newly created module. It gets a new GUID in format N, 32 hex
            // digits without hyphens, plus the GameObject's name.
            if (_moduleData == null)
            {
                pixelSortModuleData.guidStr = Guid.NewGuid().ToString("N");
                pixelSortModuleData.moduleName = gameObject.name;
            }
            else
            {

                // On a successful cast, the saved parameters are pushed into the reactive
                // properties and the position and MIDI mappings are restored. On failure, the
                // fresh data is kept and an error is logged.
                if (PolymorphicModuleData.TryCast<PixelSortModuleData>(_moduleData, rawJson, out var casted))
                {
                    pixelSortModuleData = casted;
                    currentIsUsing.Value = pixelSortModuleData.isUsing;
                    currentDirection.Value = pixelSortModuleData.direction;
                    currentAscending.Value = pixelSortModuleData.ascending;
                    currentThresholdMin.Value = pixelSortModuleData.thresholdMin;
                    currentThresholdMax.Value = pixelSortModuleData.thresholdMax;
                    
                    gameObject.transform.localPosition = pixelSortModuleData.position;
                    SetupMidiFromModuleData(pixelSortModuleData);
                }
                else
                {
                    Debug.LogError("キャスト失敗");
                }
            }
            // Assigned after either branch, so the base class holds the same instance that
            // GetDerivedModuleData later writes into.
            moduleData = pixelSortModuleData;

            CreateBlendMaterial();
            OutputLayer();
        }

        private void CreateBlendMaterial()
        {
            // Falls back to a built-in shader found by name when none is assigned in the
            // inspector.
            if(blendShader == null)
            {
                blendShader = Shader.Find("Unlit/Texture");
            }
            blendMaterial = new Material(blendShader);
        }

        private async void OutputLayer()
        {
            // The field is read only after the 15-frame wait, so the buffer created by SetupEvent
            // is the one sent if SetupEvent ran in the meantime. It is sent once, and Update then
            // refills it in place.
            await UniTask.DelayFrame(15, PlayerLoopTiming.Update);
            layerOutput.OnNext(outputBuffer);
        }

        // Called once after "Init". This method should contain event.
        protected override void SetupEvent()
        {
            int width = GlobalSettings.Instance.Global_x_width;
            int height = GlobalSettings.Instance.Global_y_height;
            // Both buffers use the global output size rather than the size of the input.
            outputBuffer = new RenderTexture(width, height, 0, RenderTextureFormat.ARGB32);
            outputBuffer.Create();
            sortedBuffer = new RenderTexture(width, height, 0, RenderTextureFormat.ARGB32);
            sortedBuffer.Create();


            // AddTo(this) ties each subscription to the GameObject's lifetime, so the
            // subscriptions are disposed when it is destroyed.
            layerInput.OnRenderTextureChanged.Subscribe(value =>  currentInputTexture = value).AddTo(this);
            layerInput.OnDisconnect.Subscribe(_ => currentInputTexture = null).AddTo(this);

            maskInput.OnRenderTextureChanged.Subscribe(value =>  currentMaskTexture = value).AddTo(this);
            // On mask disconnect the mask reference is cleared, so the fully sorted result is
            // output.
            maskInput.OnDisconnect.Subscribe(_ => currentMaskTexture = null).AddTo(this);
            
            // Connected inputs overwrite the values restored in Init whenever they emit.
            isUsingInput.OnBoolChanged.Subscribe(value =>  currentIsUsing.Value = value).AddTo(this);
            directionInput.OnBoolChanged.Subscribe(value =>  currentDirection.Value = value).AddTo(this);
            ascendingInput.OnBoolChanged.Subscribe(value => currentAscending.Value = value).AddTo(this);
            thresholdMinInput.OnFloatChanged.Subscribe(value => currentThresholdMin.Value = value).AddTo(this);
            thresholdMaxInput.OnFloatChanged.Subscribe(value =>  currentThresholdMax.Value = value).AddTo(this);
        }

        
        private void Update()
        {
            // Without an input, the output is cleared to black every frame instead of keeping the
            // last image.
            if (currentInputTexture == null)
            {
                Graphics.Blit(Texture2D.blackTexture, outputBuffer);
                return;
            }
            // When sorting is switched off, the input is copied through unchanged.
            if (currentIsUsing.Value)
            {
                Execute(currentInputTexture, outputBuffer);
            }
            else
            {
                Graphics.Blit(currentInputTexture, outputBuffer);
            }
        }
        
        // Called to get serializable data
        protected override PolymorphicModuleData GetDerivedModuleData(PolymorphicModuleData md)
        {
            // The cast throws InvalidCastException if md is not PixelSortModuleData. The current
            // parameter values are written into md, which is also kept as pixelSortModuleData.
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
        /// The render textures created by this class hold GPU memory that is freed explicitly with
        /// Release; the runtime-created material is destroyed.
        /// </summary>
        private void OnDestroy()
        {
            if(outputBuffer != null)
            {
                outputBuffer.Release();
            }

            if(sortedBuffer != null)
            {
                sortedBuffer.Release();
            }

            if (metaTex != null)
            {
                metaTex.Release();
            }

            if (sortTex != null)
            {
                sortTex.Release();
            }

            if (blendMaterial != null)
            {
                Destroy(blendMaterial);
            }
        }

        /// <summary>
        /// Saved parameter set; each field mirrors one reactive property and is copied in both
        /// directions by Init and GetDerivedModuleData.
        /// </summary>
        [Serializable]
        public class PixelSortModuleData : PolymorphicModuleData
        {
           public bool isUsing;
           public bool direction;
           public bool ascending;
           public float thresholdMin;
           public float thresholdMax;
        }
    }
}
