/*
 * Estimates depth from an incoming render texture with a neural network on the GPU and publishes
 * the result as a grayscale render texture. SetupEvent wires three reactive inputs: the input
 * texture, an on/off flag and the inference interval. Each frame, Update then blanks the output,
 * copies the input straight through, or on every Nth frame runs Execute. Execute turns the texture
 * into a tensor and runs the worker. ConvertDepthToTexture then normalizes the result into
 * depthBuffer, and OutputDepth runs a compute kernel that writes outputBuffer. OutputLayer hands
 * outputBuffer to the output once, and every later frame rewrites that same texture in place.
 */
using System;
using Cysharp.Threading.Tasks;
using Unity.InferenceEngine;
using UniRx;
using UnityEngine;
using Tensor = Unity.InferenceEngine.Tensor;

namespace SymeVex.ModularSystem
{
    public class DepthOutputModule : Module
    {
        [SerializeField] private DepthOutputModuleData depthOutputModuleData;
        /// <summary>
        /// When false, Update copies the input texture unchanged instead of running inference; it
        /// starts true.
        /// </summary>
        public ReactiveProperty<bool> currentIsUsing = new ReactiveProperty<bool>(true);

        [Header("In/Out")]
        [SerializeField] private RenderTextureInput layerInput;
        [SerializeField] private BoolInput isUsingInput;
        [SerializeField] private IntInput inferenceEveryNFramesInput;
        [SerializeField] private RenderTextureOutput layerOutput;
        
        /// <summary>
        /// Set and cleared by layerInput events; null makes Update write black into outputBuffer.
        /// </summary>
        [SerializeField] private RenderTexture currentInputTexture;
        /// <summary>
        /// The single texture given to layerOutput; every branch of Update writes into it rather
        /// than emitting a new texture.
        /// </summary>
        [SerializeField] private RenderTexture outputBuffer;

        [Header("Depth Settings")]
        public ModelAsset midasModel;       // MiDaS ONNXモデル
        private Model runtimeModel;
        private Worker worker;
        
        [SerializeField] private ComputeShader depthOutputCS; // 直接シェーダー参照
        
        int outputKernel;
        /// <summary>
        /// Intermediate single-channel float texture at the output size: ConvertDepthToTexture
        /// fills it and OutputDepth reads it.
        /// </summary>
        RenderTexture depthBuffer;
        
        [Header("Performance")]
        public int inferenceWidth = 256;
        public int inferenceHeight = 256;
        
        [Range(1, 10)]
        public int inferenceEveryNFrames = 2; // 2フレームに1回推論
        /// <summary>
        /// Counts only frames where an input is connected and currentIsUsing is true, so pauses
        /// don't advance the inference schedule.
        /// </summary>
        int frameCounter = 0;

        [Serializable]
        public class DepthOutputModuleData : PolymorphicModuleData
        {
            /// <summary>
            /// Saved copy of the inference interval, written by GetDerivedModuleData and read back
            /// in Init.
            /// </summary>
            public int inferenceEveryNFrames;
        }
        
        /// <summary>
        /// Builds fresh module data first. Without saved data it assigns a new 32-digit GUID and
        /// the GameObject's name; with saved data it restores interval, position and MIDI setup
        /// from the cast result. A failed cast only logs an error and keeps the fresh object. The
        /// model and shader are loaded and the delayed output is scheduled in every case.
        /// </summary>
        public override void Init(PolymorphicModuleData _moduleData, string rawJson, string id)
        {
            depthOutputModuleData = new DepthOutputModuleData();

            base.Init(null, null, id);
            depthOutputModuleData.moduleType = ModuleType.Normal;
            depthOutputModuleData.moduleID = id;
            if (_moduleData == null)
            {
                depthOutputModuleData.guidStr = Guid.NewGuid().ToString("N");
                depthOutputModuleData.moduleName = gameObject.name;
            }
            else
            {
                if (PolymorphicModuleData.TryCast<DepthOutputModuleData>(_moduleData, rawJson, out var derived))
                {
                    depthOutputModuleData = derived;
                    
                    // Restoring here means a saved interval overrides the Inspector value.
                    inferenceEveryNFrames = depthOutputModuleData.inferenceEveryNFrames;

                    gameObject.transform.localPosition = depthOutputModuleData.position;
                    SetupMidiFromModuleData(depthOutputModuleData);
                }
                else
                {
                    Debug.LogError("キャスト失敗");
                }
            }
            moduleData = depthOutputModuleData;
            
            InitializeDepth();
            OutputLayer();
        }
        
        /// <summary>
        /// Each failure logs and returns early, leaving later steps undone; Execute checks worker
        /// and depthOutputCS for null and falls back to a plain copy.
        /// </summary>
        void InitializeDepth()
        {
            if (midasModel == null)
            {
                Debug.LogError("MiDaSモデルが設定されていません");
                return;
            }
            
            runtimeModel = ModelLoader.Load(midasModel);
            worker = new Worker(runtimeModel, BackendType.GPUCompute);
            
            // ComputeShaderをResourcesから読み込み
            depthOutputCS = Resources.Load<ComputeShader>("DepthOutput");
            // The Resources.Load just above overwrites any shader assigned in the Inspector, so a
            // missing DepthOutput asset leaves depthOutputCS null even if one was assigned.
            if (depthOutputCS == null)
            {
                Debug.LogError("DepthOutput.compute が見つかりません！");
                return;
            }
            
            if (depthOutputCS.HasKernel("OutputDepth"))
            {
                outputKernel = depthOutputCS.FindKernel("OutputDepth");
                Debug.Log("OutputDepth kernel found");
            }
            else
            {
                Debug.LogError("Kernel 'OutputDepth' not found!");
                return;
            }
            
            Debug.Log("深度出力モジュール初期化完了");
        }

        /// <summary>
        /// Waits 15 frames, then sends outputBuffer to layerOutput once; later frames reach
        /// connected modules through the same texture. Being async void, any exception here is not
        /// returned to Init.
        /// </summary>
        async void OutputLayer()
        {
            await UniTask.DelayFrame(15);
            layerOutput.OnNext(outputBuffer);
        }

        /// <summary>
        /// Both buffers take the global canvas size and enableRandomWrite, which a compute kernel
        /// needs to write _Result; subscriptions are tied to this GameObject by AddTo.
        /// </summary>
        protected override void SetupEvent()
        {
            int width = GlobalSettings.Instance.Global_x_width;
            int height = GlobalSettings.Instance.Global_y_height;
            outputBuffer = new RenderTexture(width, height, 0, RenderTextureFormat.ARGB32);
            outputBuffer.enableRandomWrite = true;
            outputBuffer.Create();
            
            depthBuffer = new RenderTexture(width, height, 0, RenderTextureFormat.RFloat);
            depthBuffer.enableRandomWrite = true;
            depthBuffer.Create();
            
            layerInput.OnRenderTextureChanged.Subscribe((value =>
            {
                currentInputTexture = value;
            })).AddTo(this);
            
            layerInput.OnDisconnect.Subscribe((_) =>
            {
                currentInputTexture = null;
            }).AddTo(this);
            
            //ノーマルインプットの時
            isUsingInput.OnBoolChanged.Subscribe((value =>
            {
                currentIsUsing.Value = value;
            })).AddTo(this);

            // Values are stored as given; Update clamps them to at least 1.
            inferenceEveryNFramesInput.OnIntChanged.Subscribe((value =>
            {
                inferenceEveryNFrames = value;
            })).AddTo(this);
        }

        /// <summary>
        /// With an interval of 3, inference runs when frameCounter is 3, 6, 9 and so on; the frames
        /// between skip inference.
        /// </summary>
        private void Update()
        {
            if (currentInputTexture == null)
            {
                // デフォルト処理（黒）
                Graphics.Blit(Texture2D.blackTexture, outputBuffer);
                return;
            }
            if (currentIsUsing.Value)
            {
                frameCounter++;
                // The clamp is written back, so a 0 or negative value from
                // inferenceEveryNFramesInput becomes 1 (inference every frame), and that is also
                // what gets saved.
                inferenceEveryNFrames = Mathf.Max(inferenceEveryNFrames, 1); // ゼロ除算防止
                
                // 指定フレーム間隔でのみ推論実行
                if (frameCounter % inferenceEveryNFrames == 0)
                {
                    Execute(currentInputTexture, outputBuffer);
                }
                else
                {
                    Graphics.Blit(outputBuffer, outputBuffer);
                }
            }
            else
            {
                // Disabled: the input passes through, stretched by Blit to outputBuffer's size.
                Graphics.Blit(currentInputTexture, outputBuffer);
            }
        }

        /// <summary>
        /// A missing worker or shader, a null output tensor or any exception all end with src
        /// copied to dst, so dst is still written.
        /// </summary>
        public void Execute(Texture src, RenderTexture dst)
        {
            if (worker == null || depthOutputCS == null)
            {
                Graphics.Blit(src, dst);
                return;
            }
            
            try
            {
                // テンソル変換
                using (var inputTensor = TextureConverter.ToTensor(src, inferenceWidth, inferenceHeight, 3))
                {
                    // The input is resized to inferenceWidth by inferenceHeight with 3 channels;
                    // only inputTensor is disposed by the using block, and outputTensor is not
                    // disposed here.
                    worker.Schedule(inputTensor);
                    // If the output isn't a float tensor the cast gives null, which the branch
                    // below handles by copying src.
                    var outputTensor = worker.PeekOutput() as Tensor<float>;
                    
                    if (outputTensor != null)
                    {
                        ConvertDepthToTexture(outputTensor, depthBuffer);
                        OutputDepth(depthBuffer, dst);
                    }
                    else
                    {
                        Graphics.Blit(src, dst);
                    }
                }
            }
            catch (Exception e)
            {
                Debug.LogError($"深度出力エラー: {e.Message}");
                Graphics.Blit(src, dst);
            }
        }
        
        void ConvertDepthToTexture(Tensor<float> depthTensor, RenderTexture target)
        {
            var shape = depthTensor.shape;
            
            int height, width;

            // Rank 3 is read as (batch, height, width) and rank 4 as (batch, channel, height,
            // width). Any other rank returns without touching target, so OutputDepth then uses
            // whatever depthBuffer already held.
            if (shape.rank == 3)
            {
                height = shape[1];
                width = shape[2];
            }
            else if (shape.rank == 4)
            {
                height = shape[2];
                width = shape[3];
            }
            else
            {
                Debug.LogError("Unexpected tensor rank: " + shape.rank);
                return;
            }

            // DownloadToArray copies the tensor back to the CPU and waits for the scheduled GPU
            // work, so the frame blocks here.
            float[] depthData = depthTensor.DownloadToArray();

            // Minimum and maximum are taken over the whole downloaded array, not just the width by
            // height pixels read below.
            float minDepth = float.MaxValue;
            float maxDepth = float.MinValue;
            foreach (float depth in depthData)
            {
                if (depth < minDepth) minDepth = depth;
                if (depth > maxDepth) maxDepth = depth;
            }
            
            // A new texture at the model's output size is created and destroyed on every
            // inference; Blit stretches it to target's size.
            Texture2D depthTexture = new Texture2D(width, height, TextureFormat.RFloat, false);
            Color[] pixels = new Color[width * height];
            
            for (int y = 0; y < height; y++)
            {
                for (int x = 0; x < width; x++)
                {
                    int index = y * width + x;
                    // Linear min–max scaling: raw values 2, 5 and 8 become 0, 0.5 and 1. If every
                    // value is equal the image is flat 0.5 gray.
                    float normalizedDepth = maxDepth > minDepth
                        ? (depthData[index] - minDepth) / (maxDepth - minDepth)
                        : 0.5f;
                    pixels[y * width + x] = new Color(normalizedDepth, normalizedDepth, normalizedDepth, 1f);
                }
            }
            
            depthTexture.SetPixels(pixels);
            depthTexture.Apply();
            
            Graphics.Blit(depthTexture, target);
            Destroy(depthTexture);
        }
        
        /// <summary>
        /// Group counts round up so partial tiles at the edges are covered: a 1000 by 563 output
        /// gives 125 by 71 groups (563 / 8 = 70.375, rounded up).
        /// </summary>
        private void OutputDepth(RenderTexture depth, RenderTexture output)
        {
            depthOutputCS.SetTexture(outputKernel, "_DepthTex", depth);
            depthOutputCS.SetTexture(outputKernel, "_Result", output);
            
            int dispatchX = Mathf.CeilToInt(output.width / 8.0f);
            int dispatchY = Mathf.CeilToInt(output.height / 8.0f);
            depthOutputCS.Dispatch(outputKernel, dispatchX, dispatchY, 1);
        }
        
        /// <summary>
        /// md must be a DepthOutputModuleData or the cast throws; the same object gets the current
        /// interval, replaces depthOutputModuleData and is returned.
        /// </summary>
        protected override PolymorphicModuleData GetDerivedModuleData(PolymorphicModuleData md)
        {
            depthOutputModuleData = (DepthOutputModuleData)md;

            depthOutputModuleData.inferenceEveryNFrames = inferenceEveryNFrames;
            
            md = depthOutputModuleData;
            return md;
        }

        /// <summary>
        /// Release frees the render textures' GPU memory; the worker is disposed only if
        /// InitializeDepth got far enough to create it.
        /// </summary>
        private void OnDestroy()
        {
            worker?.Dispose();
            if (outputBuffer != null) outputBuffer.Release();
            if (depthBuffer != null) depthBuffer.Release();
        }
    }
}
