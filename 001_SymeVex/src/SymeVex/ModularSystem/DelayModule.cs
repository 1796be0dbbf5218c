/*
 * Delays a render texture stream by a chosen number of frames. Past frames are kept in a GPU
 * Texture2DArray used as a ring buffer, and each Update draws the delayed slice into an output
 * RenderTexture. The buffer is sized from the global resolution or the input's size, capped so the
 * delay frames plus one output frame fit in MAX_MEMORY_GB. It is rebuilt whenever the input
 * resolution or the dropdown choice changes. The dropdown has one option per possible frame count,
 * so its index is the delay in frames. Disconnecting the input releases both textures and sends
 * null downstream.
 */
using System;
using UnityEngine;
using UniRx;
using TMPro;
using Cysharp.Threading.Tasks;

namespace SymeVex.ModularSystem
{
    public class DelayModule : Module
    {
        [SerializeField] private DelayModuleData delayModuleData;

        /// <summary>
        /// Memory budget in gigabytes for the delay slices plus one output frame; every frame-count
        /// limit below derives from it.
        /// </summary>
        private const float MAX_MEMORY_GB = 1.8f;

        [Header("In")]
        [SerializeField] private RenderTextureInput renderTextureInput;

        [Header("Output")]
        [SerializeField] private RenderTextureOutput renderTextureOutput;

        [Header("UI")]
        [SerializeField] private TMP_Dropdown delayFramesDropdown;

        // 動画配列（GPUバッファ）
        private Texture2DArray delayBuffer;

        // 出力用RenderTexture
        private RenderTexture outputRT;

        // リングバッファインデックス
        private int currentReadIndex;
        /// <summary>
        /// The write index runs actualDelayFrames slots ahead of the read index, in a ring of
        /// actualDelayFrames + 1 slices.
        /// </summary>
        private int currentWriteIndex;

        // 実際のバッファサイズ（メモリ制限後）
        private int actualDelayFrames;

        // 最大可能フレーム数
        private int maxPossibleFrames;

        /// <summary>
        /// Only used in the log message of RecalculateBuffer.
        /// </summary>
        private float estimatedMemoryGB;

        // 解像度ベース
        private int lastWidth;
        /// <summary>
        /// Together with lastWidth, holds the last input resolution; both start at zero, so the
        /// first non-null texture always triggers a rebuild.
        /// </summary>
        private int lastHeight;

        /// <summary>
        /// Latest texture from the input port; Update reads it each frame and does nothing while it
        /// is null.
        /// </summary>
        private RenderTexture currentInputTexture;

        public override void Init(PolymorphicModuleData _moduleData, string rawJson, string id)
        {
            // 1) 初期化
            delayModuleData = new DelayModuleData();

            // 2) Module共通初期化
            base.Init(null, null, id);

            // 3) モジュールタイプ＆ID設定
            delayModuleData.moduleType = ModuleType.Normal;
            delayModuleData.moduleID = id;

            // 4) 新規作成 or 復元
            if (_moduleData == null)
            {
                delayModuleData.guidStr = Guid.NewGuid().ToString("N");
                delayModuleData.moduleName = gameObject.name;
            }
            else
            {
                if (PolymorphicModuleData.TryCast(_moduleData, rawJson, out DelayModuleData tmpDelayModuleData))
                {
                    delayModuleData = tmpDelayModuleData;
                    // Clamps a loaded delay to what the memory budget allows at the global
                    // resolution, or at 1920x1080 when that is unset, before the dropdown shows
                    // it.
                    delayModuleData.targetDelayFrames = Mathf.Clamp(
                        delayModuleData.targetDelayFrames,
                        0,
                        CalculateMaxFramesFromResolution()
                    );
                    // The dropdown index equals the frame count, since option f means f frames.
                    delayFramesDropdown.value = delayModuleData.targetDelayFrames;
                    gameObject.transform.localPosition = delayModuleData.position;
                    SetupMidiFromModuleData(delayModuleData);
                }
                else
                {
                    Debug.LogError("DelayModuleData キャスト失敗");
                }
            }

            moduleData = delayModuleData;
        }
        protected override void SetupEvent()
        {
            // Builds the buffer and the options once at setup, so outputRT exists and is sent
            // downstream before any input arrives.
            RecalculateBuffer();
            UpdateDropdownOptions();

            // 初期値として常に何かを出力（nullでないことを保証）
            if (outputRT != null)
            {
                renderTextureOutput.OnNext(outputRT);
            }

            renderTextureInput.OnRenderTextureChanged.Subscribe(renderTex =>
            {
                currentInputTexture = renderTex;

                if (renderTex != null)
                {
                    // Only a change of resolution rebuilds; new textures of the same size reuse
                    // the current buffer.
                    if (renderTex.width != lastWidth || renderTex.height != lastHeight)
                    {
                        lastWidth = renderTex.width;
                        lastHeight = renderTex.height;

                        RecalculateBuffer();
                        UpdateDropdownOptions();

                        // 再計算後も常に出力を更新
                        if (outputRT != null)
                        {
                            renderTextureOutput.OnNext(outputRT);
                        }
                    }
                }
            }).AddTo(this);

            renderTextureInput.OnDisconnect.Subscribe(_ =>
            {
                currentInputTexture = null;

                // 切断時はnullを送る
                renderTextureOutput.OnNext(null);

                // Frees both the ring buffer and outputRT; zeroing the stored size afterwards
                // makes the next texture of any size rebuild them.
                ReleaseBuffer();

                // 再接続時にバッファを作り直す
                lastWidth = 0;
                lastHeight = 0;
            }).AddTo(this);

            if (delayFramesDropdown != null)
            {
                delayFramesDropdown.onValueChanged.AsObservable().Subscribe(index =>
                {
                    // Assigning the dropdown value in code can also raise this handler, so a clamp
                    // made in UpdateDropdownOptions writes back here and rebuilds the buffer.
                    delayModuleData.targetDelayFrames = index;
                    RecalculateBuffer();
                }).AddTo(this);
            }
        }
        private void UpdateDropdownOptions()
        {
            if (delayFramesDropdown == null) return;

            delayFramesDropdown.options.Clear();

            int optionValue = 0;
            // Adds one option per frame count from 0 to maxPossibleFrames, each labelled with its
            // duration at 60 frames per second: f = 30 gives "30F (500ms)".
            for (int f = 0; f <= maxPossibleFrames; f++)
            {
                float ms = (f / 60f) * 1000f;
                string label = $"{f}F ({ms:F0}ms)";
                delayFramesDropdown.options.Add(new TMP_Dropdown.OptionData()
                {
                    text = label
                });

                if (f == delayModuleData.targetDelayFrames)
                {
                    optionValue = f;
                }
            }

            // A saved delay beyond the current limit selects the last option instead.
            if (delayModuleData.targetDelayFrames > maxPossibleFrames)
            {
                optionValue = maxPossibleFrames;
            }

            delayFramesDropdown.RefreshShownValue();
            delayFramesDropdown.value = optionValue;
        }
        private void RecalculateBuffer()
        {
            // Resolution comes from the global settings, then from the current input, then falls
            // back to 1920x1080.
            int width = GlobalSettings.Instance.Global_x_width;
            int height = GlobalSettings.Instance.Global_y_height;

            if (width <= 0 || height <= 0)
            {
                if (currentInputTexture != null)
                {
                    width = currentInputTexture.width;
                    height = currentInputTexture.height;
                }
                else
                {
                    width = 1920;
                    height = 1080;
                }
            }

            // メモリ計算
            float bytesPerTexture = (width * height * 4.0f); // 4 bytes per pixel
            // Worked for 1920x1080: 8,294,400 bytes is about 0.00772 GB per frame, so 1.8 GB holds
            // 233 frames; minus the output frame, that gives 232.
            float gbPerFrame = bytesPerTexture / (1024f * 1024f * 1024f);

            // 最大フレーム数（+1は出力用）
            maxPossibleFrames = Mathf.FloorToInt(MAX_MEMORY_GB / gbPerFrame) - 1;
            // At least one delay frame is always allowed, even when a single frame exceeds the
            // budget.
            maxPossibleFrames = Mathf.Max(1, maxPossibleFrames);

            // 実際に使用する遅延フレーム数
            actualDelayFrames = Mathf.Min(delayModuleData.targetDelayFrames, maxPossibleFrames);

            // メモリ使用量推定（遅延バッファ + 出力用1フレーム）
            estimatedMemoryGB = gbPerFrame * (actualDelayFrames + 1);

            Debug.Log($"[DelayModule] 解像度: {width}x{height}, " +
                     $"目標遅延: {delayModuleData.targetDelayFrames}F, " +
                     $"実際の遅延: {actualDelayFrames}F, " +
                     $"メモリ使用量: {estimatedMemoryGB:F2}GB");

            CreateBuffer(width, height);
        }
        /// <summary>
        /// outputRT is kept when its size already matches, but the delay array is always destroyed
        /// and rebuilt, so changing the delay discards all stored frames.
        /// </summary>
        private void CreateBuffer(int width, int height)
        {
            // 出力用RenderTextureを作成（常に作成）
            if (outputRT == null || outputRT.width != width || outputRT.height != height)
            {
                if (outputRT != null)
                {
                    outputRT.Release();
                }

                outputRT = new RenderTexture(width, height, 0, RenderTextureFormat.ARGB32);
                outputRT.Create();
            }

            // 既存のバッファを破棄
            if (delayBuffer != null)
            {
                UnityEngine.Object.DestroyImmediate(delayBuffer);
                delayBuffer = null;
            }

            // 遅延フレーム数が0の場合は遅延バッファを作らない
            if (actualDelayFrames <= 0)
            {
                return;
            }

            try
            {
                // 遅延用Texture2DArrayを作成
                delayBuffer = new Texture2DArray(
                    width,
                    height,
                    actualDelayFrames + 1,
                    TextureFormat.RGBA32,
                    false
                )
                {
                    wrapMode = TextureWrapMode.Clamp,
                    filterMode = FilterMode.Bilinear
                };

                delayBuffer.Apply();

                // リングバッファ初期化
                currentReadIndex = 0;
                // Read starts at slice 0 and write at slice N. With N = 2, frame 0 is written to
                // slice 2 and read back two Updates later, when the read index reaches 2.
                currentWriteIndex = actualDelayFrames;

                Debug.Log($"[DelayModule] バッファ作成成功: {width}x{height}x{actualDelayFrames + 1}");
            }
            catch (System.Exception e)
            {
                Debug.LogError($"[DelayModule] バッファ作成失敗: {e.Message}");
                // バッファ作成に失敗した場合は遅延なしモードにフォールバック
                actualDelayFrames = 0;
            }
        }
        private void ReleaseBuffer()
        {
            // 遅延バッファのリリース
            if (delayBuffer != null)
            {
                UnityEngine.Object.DestroyImmediate(delayBuffer);
                delayBuffer = null;
            }

            // 出力バッファのリリース
            if (outputRT != null)
            {
                outputRT.Release();
                outputRT = null;
            }
        }

        private void Update()
        {
            if (currentInputTexture == null)
            {
                // 入力がない場合は何もしない
                return;
            }

            // 遅延フレーム数が0の場合は即座に出力
            if (actualDelayFrames <= 0)
            {
                Graphics.Blit(currentInputTexture, outputRT);
                return;
            }

            if (delayBuffer == null)
            {
                // バッファが無効な場合は入力をそのまま出力
                Graphics.Blit(currentInputTexture, outputRT);
                return;
            }
            // 1) 現在のフレームを書き込む（上書き）
            WriteToBuffer(currentInputTexture);

            // 2) 遅延したフレームを読み込む
            ReadFromBuffer();

            // 3) ポインタ更新（0→1→2→...→N→0）
            currentReadIndex = (currentReadIndex + 1) % (actualDelayFrames + 1);
            // Both indices advance by one modulo N + 1, so they never coincide, and the slice read
            // is the one written N Updates earlier.
            currentWriteIndex = (currentWriteIndex + 1) % (actualDelayFrames + 1);
        }
        private void WriteToBuffer(RenderTexture source)
        {
            // Texture2DArrayの指定スライスに書き込む
            RenderTexture previous = RenderTexture.active;
            // The input is first scaled into a temporary render texture of the buffer size,
            // because CopyTexture needs matching dimensions.
            RenderTexture scaled = RenderTexture.GetTemporary(delayBuffer.width, delayBuffer.height, 0, RenderTextureFormat.ARGB32);
            Graphics.Blit(source, scaled);
            RenderTexture.active = scaled;

            // A CPU-side Texture2D in the buffer's RGBA32 format receives the pixels, so that
            // CopyTexture can move them into one array slice.
            Texture2D tempTex = new Texture2D(
                delayBuffer.width,
                delayBuffer.height,
                TextureFormat.RGBA32,
                false
            );

            // ReadPixels reads from RenderTexture.active, so the scaled copy must be made active first.
            tempTex.ReadPixels(new Rect(0, 0, delayBuffer.width, delayBuffer.height), 0, 0);
            tempTex.Apply();

            // Texture2DArrayの特定スライスに書き込み
            Graphics.CopyTexture(tempTex, 0, 0, delayBuffer, currentWriteIndex, 0);

            UnityEngine.Object.DestroyImmediate(tempTex);
            // Restores the previously active render texture before the temporary one goes back to
            // the pool.
            RenderTexture.active = previous;
            RenderTexture.ReleaseTemporary(scaled);
        }
        private void ReadFromBuffer()
        {
            // Texture2DArrayの指定スライスから読み込む
            Texture2D tempTex = new Texture2D(
                delayBuffer.width,
                delayBuffer.height,
                TextureFormat.RGBA32,
                false
            );

            // The slice is copied into a standalone 2D texture, which Blit then draws into
            // outputRT.
            Graphics.CopyTexture(delayBuffer, currentReadIndex, 0, tempTex, 0, 0);
            Graphics.Blit(tempTex, outputRT);

            UnityEngine.Object.DestroyImmediate(tempTex);
        }
        /// <summary>
        /// Uses the same limit formula as RecalculateBuffer but skips the input-texture step:
        /// global settings, or else 1920x1080.
        /// </summary>
        private int CalculateMaxFramesFromResolution()
        {
            int width = GlobalSettings.Instance.Global_x_width;
            int height = GlobalSettings.Instance.Global_y_height;

            if (width <= 0 || height <= 0)
            {
                width = 1920;
                height = 1080;
            }

            float bytesPerTexture = (width * height * 4f);
            float gbPerFrame = bytesPerTexture / (1024f * 1024f * 1024f);

            int maxFrames = Mathf.FloorToInt(MAX_MEMORY_GB / gbPerFrame) - 1;
            maxFrames = Mathf.Max(1, maxFrames);

            return maxFrames;
        }

        protected override PolymorphicModuleData GetDerivedModuleData(PolymorphicModuleData md)
        {
            // targetDelayFrames is already kept current by the dropdown handler, so the cast is
            // all this needs.
            delayModuleData = (DelayModuleData)md;
            return delayModuleData;
        }
        private void OnDestroy()
        {
            // Frees the GPU memory of both textures when the module is destroyed.
            ReleaseBuffer();
        }
        [System.Serializable]
        public class DelayModuleData : PolymorphicModuleData
        {
            /// <summary>
            /// The default of 30 frames is 500 ms at the 60 frames per second that the labels
            /// assume.
            /// </summary>
            public int targetDelayFrames = 30;
        }
    }
}
