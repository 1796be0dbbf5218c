/*
 * Turns a text string into a unit-length embedding using a GPU inference worker and
 * SentencePieceTokenizer. TryCreate requires both the text model and a readable tokenizer binary,
 * and logs and returns null when either is missing or fails to load. EmbedAsync lowercases the
 * text, encodes it to a fixed-length id array, feeds it as input_ids, reads back pooler_output and
 * L2-normalizes it on the CPU.
 */
using System;
using Cysharp.Threading.Tasks;
using Unity.InferenceEngine;
using UnityEngine;

namespace SymeVex.SemanticSearch
{
    /// <summary>
    /// Text端（SigLIP2 text encoder, HF: <c>pooler_output</c>）。
    /// </summary>
    public sealed class SiglipTextEncoder : IDisposable
    {
        private readonly Worker _worker;
        private readonly SentencePieceTokenizer _tokenizer;
        private bool _disposed;

        private SiglipTextEncoder(Worker worker, SentencePieceTokenizer tokenizer)
        {
            _worker = worker;
            _tokenizer = tokenizer;
        }

        /// <summary>
        /// text モデル と トークナイザのいずれかが未配置なら null（未配置でもゲートは素通りさせる）。
        /// </summary>
        public static SiglipTextEncoder TryCreate()
        {
            Model model = SemanticModelLoader.LoadTextModel();
            if (model == null)
            {
                return null;
            }

            string tokenizerBin = SemanticModelPaths.ResolveTokenizerBinPath();
            if (tokenizerBin == null)
            {
                Debug.LogWarning("[SiglipTextEncoder] siglip2_tokenizer.bin が見つかりません (Models/ または StreamingAssets/SemanticSearch/)。");
                return null;
            }

            SentencePieceTokenizer tokenizer;
            try
            {
                tokenizer = new SentencePieceTokenizer(tokenizerBin);
            }
            catch (Exception ex)
            {
                Debug.LogWarning("[SiglipTextEncoder] トークナイザのロードに失敗: " + ex.Message);
                return null;
            }

            // A length mismatch only warns. The encoder is still built, and its input tensor width
            // follows the tokenizer's MaxLen.
            if (tokenizer.MaxLen != SemanticModelPaths.MaxSeqLength)
            {
                Debug.LogWarning(
                    $"[SiglipTextEncoder] tokenizer.bin の maxLen ({tokenizer.MaxLen}) が " +
                    $"想定 ({SemanticModelPaths.MaxSeqLength}) と異なります。binが古い可能性があります。");
            }

            try
            {
                var worker = new Worker(model, BackendType.GPUCompute);
                return new SiglipTextEncoder(worker, tokenizer);
            }
            catch (Exception ex)
            {
                Debug.LogWarning("[SiglipTextEncoder] Worker生成に失敗: " + ex.Message);
                return null;
            }
        }

        /// <summary>text を<b>小文字化</b>してから tokenize→推論し、<c>pooler_output</c> を<b>C#側でL2正規化</b>して返す。</summary>
        public async UniTask<float[]> EmbedAsync(string text)
        {
            if (_disposed)
            {
                throw new ObjectDisposedException(nameof(SiglipTextEncoder));
            }

            // Whitespace-only text is rejected here, so the tokenizer never sees it and the caller
            // gets null.
            if (string.IsNullOrWhiteSpace(text))
            {
                Debug.LogWarning("[SiglipTextEncoder] 空のテキストが渡されました。");
                return null;
            }

            // Lowercasing uses the invariant culture, so the ids do not depend on the current
            // locale.
            int[] intIds = _tokenizer.Encode(text.ToLowerInvariant());

            Tensor<int> idsTensor = null;
            Tensor<float> cpuCopy = null;
            try
            {
                // One row of MaxLen ids, matching the array that Encode always returns.
                idsTensor = new Tensor<int>(new TensorShape(1, _tokenizer.MaxLen), intIds);
                // The input is bound by name and Schedule then runs with no arguments, unlike the
                // image encoder, which passes its tensor to Schedule.
                _worker.SetInput("input_ids", idsTensor);
                _worker.Schedule();

                var output = _worker.PeekOutput("pooler_output") as Tensor<float>;
                if (output == null)
                {
                    Debug.LogWarning("[SiglipTextEncoder] pooler_output の取得に失敗。");
                    return null;
                }

                cpuCopy = await output.ReadbackAndCloneAsync();

                float[] result = cpuCopy.DownloadToArray();
                L2NormalizeInPlace(result);
                return result;
            }
            finally
            {
                // Only the read-back clone and the id tensor are released here, on every exit
                // path; the peeked output is left alone.
                cpuCopy?.Dispose();
                idsTensor?.Dispose();
            }
        }

        /// <summary>
        /// Same rule as the image side: the sum is taken in double, so [3,4] becomes [0.6,0.8], and
        /// a norm under 1e-12 leaves the vector untouched.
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
            // Dispose is idempotent; once it has run, EmbedAsync throws ObjectDisposedException.
            if (_disposed)
            {
                return;
            }

            _disposed = true;
            _worker?.Dispose();
        }
    }
}
