/*
 * Turns textures and query strings into float vectors through one image encoder and one text
 * encoder, and runs every encode and the final teardown one at a time through a shared gate.
 * TryCreate checks that the model files exist and builds both encoders. If either encoder is
 * missing or creation throws, it disposes whichever encoder was built and returns null. Each embed
 * call checks readiness, takes the gate, awaits its encoder and releases the gate in a finally
 * block. Dispose marks the engine unusable at once, but the encoders are only disposed after the
 * gate is taken, so an encode already holding the gate finishes first.
 */
using System;
using System.Collections.Generic;
using Cysharp.Threading.Tasks;
using UnityEngine;

namespace SymeVex.SemanticSearch
{
    /// <summary>
    /// SigLIP2 バックエンドのセマンティック検索エンジン。
    /// 画像→ベクトル（<see cref="SiglipImageEncoder"/>）・テキスト→ベクトル（<see cref="SiglipTextEncoder"/>）の両エンコーダを保持する。
    /// </summary>
    public sealed class SemanticEngine : IDisposable
    {
        private readonly SiglipImageEncoder _imageEncoder;
        private readonly SiglipTextEncoder _textEncoder;
        private bool _disposed;
        // 推論の await を跨いで画像・テキストのエンコードが交わらないよう全体を直列化する。
        // 待ち行列が空なら Release で継続を起こさない、このクラス専用の最小セマフォを使う。
        private readonly SemaphoreSlimLite _gate = new SemaphoreSlimLite();

        /// <summary>
        /// A single-holder gate with a first-in, first-out queue of waiters. Release passes
        /// ownership straight to the next waiter without clearing the busy flag, so the gate never
        /// looks free between two holders.
        /// </summary>
        private sealed class SemaphoreSlimLite
        {
            /// <summary>
            /// True from the moment a caller gets the gate until a Release finds no one waiting.
            /// </summary>
            private bool _busy;
            private readonly Queue<UniTaskCompletionSource> _waiters = new Queue<UniTaskCompletionSource>();

            public UniTask WaitAsync()
            {
                lock (_waiters)
                {
                    // For example, the first caller finds the gate free and continues at once, and
                    // a second caller that arrives meanwhile gets a pending task from the queue.
                    if (!_busy)
                    {
                        _busy = true;
                        return UniTask.CompletedTask;
                    }
                    var tcs = new UniTaskCompletionSource();
                    _waiters.Enqueue(tcs);
                    return tcs.Task;
                }
            }

            public void Release()
            {
                UniTaskCompletionSource next = null;
                lock (_waiters)
                {
                    // A queued waiter inherits the gate, so the busy flag stays set for it.
                    if (_waiters.Count > 0)
                    {
                        next = _waiters.Dequeue();
                    }
                    else
                    {
                        _busy = false;
                    }
                }
                // The waiter is completed after the lock is left, so its resumed work does not run
                // while the lock is held.
                next?.TrySetResult();
            }
        }

        private SemanticEngine(SiglipImageEncoder imageEncoder, SiglipTextEncoder textEncoder)
        {
            _imageEncoder = imageEncoder;
            _textEncoder = textEncoder;
        }

        /// <summary>
        /// SigLIP2 エンコーダを初期化する。
        /// モデルファイルが無い・初期化に失敗した場合は、機能を無効化したまま null を返す（クラッシュさせない）。
        /// </summary>
        public static SemanticEngine TryCreate()
        {
            // With any model file absent, no encoder construction is attempted.
            if (!SemanticModelPaths.AllModelsPresent)
            {
                Debug.LogWarning("[SemanticEngine] モデルファイルが見つかりません（セマンティック機能は無効化されます）。エディタ: Models/ に siglip2_vision.onnx / siglip2_text.onnx / siglip2_tokenizer.bin、ビルド: StreamingAssets/SemanticSearch/ に siglip2_{vision,text}.sentis / siglip2_tokenizer.bin （Spikeウィンドウの Export で生成）を配置してください。");
                return null;
            }

            SiglipImageEncoder imageEncoder = null;
            SiglipTextEncoder textEncoder = null;
            try
            {
                imageEncoder = SiglipImageEncoder.TryCreate();
                textEncoder = SiglipTextEncoder.TryCreate();
                // Both encoders are required. The one that did succeed is disposed so that it is
                // not left holding resources.
                if (imageEncoder == null || textEncoder == null)
                {
                    Debug.LogWarning("[SemanticEngine] エンコーダの初期化に失敗しました（セマンティック機能は無効化されます）。");
                    imageEncoder?.Dispose();
                    textEncoder?.Dispose();
                    return null;
                }
                return new SemanticEngine(imageEncoder, textEncoder);
            }
            catch (Exception e)
            {
                // This covers a throw from either factory call. An encoder created before the
                // throw is still disposed here.
                Debug.LogWarning($"[SemanticEngine] 初期化中に例外: {e.Message}");
                imageEncoder?.Dispose();
                textEncoder?.Dispose();
                return null;
            }
        }

        /// <summary>
        /// This turns false as soon as Dispose is called, even though the encoders themselves are
        /// released later.
        /// </summary>
        public bool IsReady => !_disposed && _imageEncoder != null && _textEncoder != null;

        /// <summary>
        /// 画像（テクスチャ）→ ベクトル。両エンコーダ共有のゲートで直列化するため、
        /// 画像・テキストの埋め込みが推論中に交わらない。
        /// </summary>
        public async UniTask<float[]> EmbedImageAsync(Texture texture)
        {
            if (!IsReady) throw new ObjectDisposedException(nameof(SemanticEngine));
            await _gate.WaitAsync();
            try
            {
                return await _imageEncoder.EmbedAsync(texture);
            }
            finally
            {
                // The release sits in finally so that an encoder exception cannot leave the gate
                // held and block every later call.
                _gate.Release();
            }
        }

        /// <summary>
        /// 検索クエリのテキスト → ベクトル。画像側と排他（並走させない）。
        /// </summary>
        public async UniTask<float[]> EmbedTextAsync(string text)
        {
            if (!IsReady) throw new ObjectDisposedException(nameof(SemanticEngine));
            await _gate.WaitAsync();
            try
            {
                return await _textEncoder.EmbedAsync(text);
            }
            finally
            {
                _gate.Release();
            }
        }

        public void Dispose()
        {
            // A repeated Dispose is a no-op, so only one teardown is ever queued.
            if (_disposed) return;
            _disposed = true;
            // This is fire-and-forget, so Dispose returns before the encoders are actually
            // released.
            DisposeAfterInFlightAsync().Forget();
        }

        // 実行中の推論が終わるのを待ってからエンコーダを破棄する。
        private async UniTaskVoid DisposeAfterInFlightAsync()
        {
            // Taking the gate means that any encode already holding it completes before the
            // encoders are disposed.
            await _gate.WaitAsync();
            try
            {
                _imageEncoder?.Dispose();
                _textEncoder?.Dispose();
            }
            finally
            {
                _gate.Release();
            }
        }
    }
}
