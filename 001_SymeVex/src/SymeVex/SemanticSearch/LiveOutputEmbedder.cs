/*
 * Periodically embeds the master output render texture through the semantic engine and hands a
 * smoothed, unit-length vector to a callback. RunAsync loops until its token is cancelled. Each
 * pass waits the configured interval, then skips the sample when live matching is off, the engine
 * is not ready, frames are slow or no texture is found. ResolveMasterRenderTexture caches the
 * scene lookup across passes, and SmoothAndNormalize blends each new embedding into the previous
 * result.
 */
using System;
using System.Threading;
using Cysharp.Threading.Tasks;
using SymeVex.Layer;
using SymeVex.Serialize;
using UnityEngine;

namespace SymeVex.SemanticSearch
{
    public class LiveOutputEmbedder
    {
        /// <summary>
        /// Frame-time limit in seconds. At 40 fps (0.025 s) no sample is taken, while at 60 fps
        /// (about 0.0167 s) capture goes ahead.
        /// </summary>
        private const float FrameBudgetSeconds = 0.022f;

        private readonly SemanticEngine _engine;
        private readonly Action<float[]> _onEmbedding;
        private MasterOutput _masterOutput;

        public LiveOutputEmbedder(SemanticEngine engine, Action<float[]> onEmbedding)
        {
            _engine = engine;
            _onEmbedding = onEmbedding;
        }

        /// <summary>SystemSettings.semanticMatchLiveIntervalSec ごとに画像をサンプルし続ける。
        /// キャンセルされるまで戻らない想定で Forget 前提の UniTaskVoid で返す。</summary>
        public async UniTaskVoid RunAsync(CancellationToken token)
        {
            // Smoothed vector carried across passes; it stays null until the first valid sample
            // arrives.
            float[] live = null;

            while (!token.IsCancellationRequested)
            {
                try
                {
                    // Settings are reread every pass, so a change to the interval or the enable
                    // flag applies from the next wait. The delay always runs first, so even a
                    // skipped pass waits a full interval, clamped to 1 to 60 seconds.
                    SystemSettings.Data settings = SystemSettings.Values;
                    await UniTask.Delay(
                        TimeSpan.FromSeconds(Mathf.Clamp(settings.semanticMatchLiveIntervalSec, 1, 60)),
                        cancellationToken: token);

                    if (!settings.semanticMatchLiveEnabled)
                    {
                        continue;
                    }

                    // エンジン未準備なら重い取得の前に弾いておく。
                    if (_engine == null || !_engine.IsReady)
                    {
                        continue;
                    }

                    // FPS連動: 1フレームの Blit+GPU推論が破綻しないよう、重い取得は平常フレーム帯のみ。
                    if (Time.smoothDeltaTime > FrameBudgetSeconds)
                    {
                        continue;
                    }

                    RenderTexture rt = ResolveMasterRenderTexture();
                    if (rt == null)
                    {
                        continue;
                    }

                    float[] sample = await _engine.EmbedImageAsync(rt);
                    if (sample == null || sample.Length == 0)
                    {
                        continue;
                    }

                    // SmoothAndNormalize returns a new array on every call, so the vector given to
                    // the callback is only read afterwards by this class, never written.
                    live = SmoothAndNormalize(live, sample);
                    _onEmbedding?.Invoke(live);
                }
                catch (OperationCanceledException)
                {
                    // キャンセルされたら正常離脱する。
                    break;
                }
                catch (Exception ex)
                {
                    // 失敗は黙殺せず警告を出す。
                    Debug.LogWarning("[SemanticIndex] live embedding failed: " + ex.Message);
                }
            }
        }

        private RenderTexture ResolveMasterRenderTexture()
        {
            if (_masterOutput == null)
            {
                // The lookup repeats on each call until a MasterOutput is found. A destroyed
                // object compares equal to null under Unity's check, so it is found again.
                _masterOutput = UnityEngine.Object.FindFirstObjectByType<MasterOutput>();
            }

            return _masterOutput != null ? _masterOutput.MasterRenderTexture : null;
        }

        /// <summary>前回の平滑化済み live と今回のサンプルの線形補間＋再L2正規化。</summary>
        private static float[] SmoothAndNormalize(float[] live, float[] sample)
        {
            // With no history, or after a dimension change, smoothing restarts from a copy of the
            // sample. Example: live [1,0] and sample [0,1] blend to [0.5,0.5], whose norm is about
            // 0.707, giving [0.707,0.707].
            if (live == null || live.Length != sample.Length)
            {
                return (float[])sample.Clone();
            }

            float[] blended = new float[sample.Length];
            for (int i = 0; i < sample.Length; i++)
            {
                blended[i] = 0.5f * live[i] + 0.5f * sample[i];
            }

            float sum = 0f;
            for (int i = 0; i < blended.Length; i++)
            {
                sum += blended[i] * blended[i];
            }

            sum = Mathf.Sqrt(sum);
            // Opposite vectors such as [1,0] and [-1,0] cancel to zero, so the sample copy is
            // returned instead of dividing by a near-zero norm.
            if (sum < 1e-8f)
            {
                return (float[])sample.Clone();
            }

            for (int i = 0; i < blended.Length; i++)
            {
                blended[i] /= sum;
            }

            return blended;
        }
    }
}
