/*
 * Wraps a GPU inference worker that turns a texture into a unit-length image embedding. TryCreate
 * loads the vision model, adds an input normalization step when the model is not a .sentis asset,
 * and returns null on any failure. EmbedAsync scales the texture into a temporary 224x224 render
 * texture, converts it to a tensor, schedules the worker, reads back pooler_output and
 * L2-normalizes it. Dispose releases the worker, and any later EmbedAsync call throws.
 */
using System;
using Cysharp.Threading.Tasks;
using Unity.InferenceEngine;
using UnityEngine;

namespace SymeVex.SemanticSearch
{
    /// <summary>
    /// Vision端（SigLIP2 image encoder, HF: <c>pooler_output</c>）。
    /// 入力テクスチャを224解像度へBlitしてから Worker推論 → C#側で更にL2正規化してreturn。
    /// </summary>
    public sealed class SiglipImageEncoder : IDisposable
    {
        private const int ImageSize = 224;

        /// <summary>
        /// Per-channel constants for the normalization step added by BuildNormalizedModel.
        /// </summary>
        private static readonly float[] Mean = { 0.5f, 0.5f, 0.5f };
        private static readonly float[] Std = { 0.5f, 0.5f, 0.5f };

        private readonly Worker _worker;
        private bool _disposed;

        private SiglipImageEncoder(Worker worker)
        {
            _worker = worker;
        }

        /// <summary>
        /// .sentis / ONNXモデルが見つからない場合は null（未配置でもゲートは素通りさせる）。
        /// </summary>
        public static SiglipImageEncoder TryCreate()
        {
            // The out flag reports whether a .sentis asset was loaded; such a model is used
            // without the added normalization step.
            Model baseModel = SemanticModelLoader.LoadVisionModel(out bool isSentisAsset);
            if (baseModel == null)
            {
                return null;
            }

            try
            {
                // .sentis はそのまま使い、ONNX は BuildNormalizedModel で正規化を付加。
                Model runtimeModel = isSentisAsset ? baseModel : BuildNormalizedModel(baseModel);
                var worker = new Worker(runtimeModel, BackendType.GPUCompute);
                return new SiglipImageEncoder(worker);
            }
            catch (Exception ex)
            {
                Debug.LogWarning("[SiglipImageEncoder] Worker生成に失敗: " + ex.Message);
                return null;
            }
        }

        /// <summary>
        /// HF SiglipImageProcessor の正規化 <c>(x - 0.5) / 0.5</c>（= pixel*2-1）を
        /// モデルの先頭入力に連結した派生モデルを生成する。
        /// </summary>
        public static Model BuildNormalizedModel(Model baseModel)
        {
            var g = new FunctionalGraph();
            FunctionalTensor[] inputs = g.AddInputs(baseModel);

            // The shape 1x3x1x1 broadcasts one value per channel, so pixel 0 maps to -1, 0.5 maps
            // to 0 and 1 maps to 1.
            using var mean = new Tensor<float>(new TensorShape(1, 3, 1, 1), Mean);
            using var std = new Tensor<float>(new TensorShape(1, 3, 1, 1), Std);

            FunctionalTensor meanT = Functional.Constant(mean);
            FunctionalTensor stdT = Functional.Constant(std);

            FunctionalTensor normalized = (inputs[0] - meanT) / stdT;

            // Only the first input is replaced; any further model inputs pass through unchanged.
            var forwardArgs = new FunctionalTensor[inputs.Length];
            forwardArgs[0] = normalized;
            for (int i = 1; i < inputs.Length; i++)
            {
                forwardArgs[i] = inputs[i];
            }

            FunctionalTensor[] outputs = Functional.Forward(baseModel, forwardArgs);
            for (int i = 0; i < outputs.Length; i++)
            {
                // Outputs keep the base model's names so that lookups by the same name still work.
                // Any extra outputs fall back to output_i.
                string name = i < baseModel.outputs.Count ? baseModel.outputs[i].name : $"output_{i}";
                g.AddOutput(outputs[i], name);
            }

            return g.Compile();
        }

        /// <summary>入力テクスチャを224へBlitしてから推論し、<c>pooler_output</c> を<b>C#側で再度L2正規化</b>して返す。</summary>
        public async UniTask<float[]> EmbedAsync(Texture texture)
        {
            if (_disposed)
            {
                throw new ObjectDisposedException(nameof(SiglipImageEncoder));
            }

            if (texture == null || texture.width <= 0 || texture.height <= 0)
            {
                Debug.LogWarning("[SiglipImageEncoder] 無効なテクスチャ（null/ゼロサイズ）。");
                return null;
            }

            // 任意解像度の入力を224へBlitしてから TextureConverter.ToTensor し、224固定のViT推論へ流す。
            RenderTexture resized = RenderTexture.GetTemporary(
                ImageSize,
                ImageSize,
                0,
                RenderTextureFormat.ARGB32,
                RenderTextureReadWrite.sRGB);

            Tensor<float> inputTensor = null;
            Tensor<float> cpuCopy = null;
            try
            {
                // Blit stretches the whole source onto the square target, so a non-square image is
                // distorted rather than cropped.
                Graphics.Blit(texture, resized);
                inputTensor = TextureConverter.ToTensor(resized, ImageSize, ImageSize, 3);

                _worker.Schedule(inputTensor);

                // The peeked tensor is not disposed here; only the read-back clone and the input
                // tensor are.
                var output = _worker.PeekOutput("pooler_output") as Tensor<float>;
                if (output == null)
                {
                    Debug.LogWarning("[SiglipImageEncoder] pooler_output の取得に失敗。");
                    return null;
                }

                cpuCopy = await output.ReadbackAndCloneAsync();

                float[] result = cpuCopy.DownloadToArray();
                L2NormalizeInPlace(result);
                return result;
            }
            finally
            {
                cpuCopy?.Dispose();
                inputTensor?.Dispose();
                RenderTexture.ReleaseTemporary(resized);
            }
        }

        /// <summary>
        /// Sums in double. For example, [3,4] has norm 5 and becomes [0.6,0.8]; a vector with norm
        /// under 1e-12 is left unchanged.
        /// </summary>
        private static void L2NormalizeInPlace(float[] v)
        {
            double sum = 0;
            for (int i = 0; i < v.Length; i++)
            {
                sum += (double)v[i] * v[i];
            }

            float norm = (float)System.Math.Sqrt(sum);
            if (norm < 1e-12f)
            {
                return;
            }

            float inv = 1f / norm;
            for (int i = 0; i < v.Length; i++)
            {
                v[i] *= inv;
            }
        }

        public void Dispose()
        {
            // Repeated calls do nothing after the first.
            if (_disposed)
            {
                return;
            }

            _disposed = true;
            _worker?.Dispose();
        }
    }
}
