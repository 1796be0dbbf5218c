/*
 * While crossfade is on, redirects the VLC controller's output into a private main texture and
 * runs a second, muted media player on the same file into a loop texture. Each frame both are
 * blended into the controller's original target through a mix material whose _Opacity fades near
 * the clip's end and start. The loop player stays paused until main playback passes a tenth of the
 * duration, then follows the main speed. isCrossfade drives Play and Stop and saves the flag into
 * the content data. Each play of the controller reapplies the stored flag, and a stop tears
 * everything down, giving the original target back first.
 */
using System.IO;
using LibVLCSharp;
using UniRx;
using UnityEngine;
namespace SymeVex.Content
{
    public class VLCCrossfadeLoop : MonoBehaviour
    {
        public ReactiveProperty<bool> isCrossfade = new(false);
        /// <summary>
        /// Both fade values feed SetOpacity, so _Opacity takes whichever one changed most recently.
        /// </summary>
        private ReactiveProperty<float> fxLerpTime = new();
        private ReactiveProperty<float> originLerpTime = new();

        [SerializeField] private VLCController vlcController;
        [SerializeField] private Shader mixShader;
        [Header("RunTime")] private Material mixMaterial;

        /// <summary>
        /// Serialized but overwritten by Play; while crossfade is active, destRenderTex holds the
        /// controller's original target and mainRenderTex and loopRenderTex are textures this
        /// component creates and destroys.
        /// </summary>
        [SerializeField] private RenderTexture mainRenderTex;
        [SerializeField] private RenderTexture loopRenderTex;
        [SerializeField] private RenderTexture destRenderTex;

        private MediaPlayer _loopMediaPlayer;
        private Texture2D _loopTexture;
        private bool loopStarted;
        /// <summary>
        /// A tenth of the duration, in the controller's Duration units; it marks when the loop
        /// player starts and is also the length of each fade.
        /// </summary>
        private float startTime;
        private int propertyIndex;

        private void Start()
        {
            mixMaterial = new Material(mixShader);
            propertyIndex = Shader.PropertyToID("_Opacity");

            // A ReactiveProperty sends its current value on subscribe, so Start already calls Stop
            // once and writes false into any loaded content data.
            isCrossfade.Subscribe(value =>
            {
                if (value)
                {
                    Play();
                    if (vlcController.VLCContentData is { } data)
                    {
                        data.isCrossfade = true;
                        vlcController.UpdateContentData(data);
                    }
                }
                else
                {
                    Stop();
                    if (vlcController.VLCContentData is { } data)
                    {
                        data.isCrossfade = false;
                        vlcController.UpdateContentData(data);
                    }
                }
            }).AddTo(this);

            vlcController.OnPlayObservable.Subscribe(_ =>
            {
                // Forced notify reruns Play even when the flag did not change, so a newly played
                // clip gets a fresh loop player and textures.
                if (vlcController.VLCContentData is { } data)
                    isCrossfade.SetValueAndForceNotify(data.isCrossfade);
            }).AddTo(this);

            // isCrossfade keeps its value on stop, so Update rebuilds the loop once the controller
            // is active again with a decoded texture and a positive duration.
            vlcController.OnStopObservable.Subscribe(_ => { Stop(); }).AddTo(this);

            fxLerpTime.Subscribe(value => { SetOpacity(value); }).AddTo(this);

            originLerpTime.Subscribe(value => { SetOpacity(value); }).AddTo(this);
        }

        private void Play()
        {
            if (!vlcController.isActive.Value) return;

            // Stop runs before the remaining checks, so old textures and the old loop player are
            // released even when Play then returns early; Update keeps retrying while no loop
            // player exists.
            Stop();

            if (vlcController.TargetRenderTexture == null) return;

            if (!vlcController.HasDecodedTexture) return;

            var duration = vlcController.Duration;
            if (duration <= 0) return;

            // A duration of 30 gives startTime 3.
            startTime = duration / 10f;

            if (vlcController.VLCContentData is not { } data) return;

            var path = data.filePath;
            if (!File.Exists(path)) return;

            _loopMediaPlayer = VLCManager.CreateMediaPlayer();
            if (_loopMediaPlayer == null) return;
            // The returned x and y set the width and height of both private textures.
            var videoSpeed = vlcController.GetContentSize();

            destRenderTex = vlcController.TargetRenderTexture;

            // メインプレーヤーのレンダーテクスチャを作成
            mainRenderTex = new RenderTexture(destRenderTex);
            // The copy constructor takes destRenderTex's format; the texture is released before
            // width and height change, because a created render texture cannot be resized.
            mainRenderTex.Release();
            mainRenderTex.width = videoSpeed.x;
            mainRenderTex.height = videoSpeed.y;
            mainRenderTex.Create();


            // ループプレーヤーのレンダーテクスチャを作成
            loopRenderTex = new RenderTexture(destRenderTex);
            loopRenderTex.Release();
            loopRenderTex.width = videoSpeed.x;
            loopRenderTex.height = videoSpeed.y;
            loopRenderTex.Create();

            // メインプレーヤーに作成したレンダーテクスチャを設定
            vlcController.TargetRenderTexture = mainRenderTex;

            var media = new Media(path);
            _loopMediaPlayer.Media = media;
            media.Dispose();
            _loopMediaPlayer.Play();
            // The loop player is resumed in Update once main playback passes startTime.
            _loopMediaPlayer.SetPause(true); //一度再生しておいて一時停止
            _loopMediaPlayer.SetVolume(0); // 音が出ないように

            loopStarted = false;
        }

        void Update()
        {
            if (!isCrossfade.Value) return;
            if (VLCManager.IsShuttingDown) return;

            if (!vlcController.isActive.Value)
            {
                return;
            }

            if (_loopMediaPlayer == null)
            {
                if (vlcController.HasDecodedTexture && vlcController.Duration > 0)
                {
                    Play();
                }

                return;
            }

            var currentTime = vlcController.CurrentTime;
            var duration = vlcController.Duration;

            var speed = vlcController.videoSpeed.Value;

            if (duration <= 0)
            {
                return;
            }

            // Volume is forced to 0 every frame as well as in Play.
            _loopMediaPlayer.SetVolume(0); // 音が出ないように

            // The native texture is created the first frame a loop player exists; after that, each
            // new decoded frame is copied, flipped with the controller's scale and offset, into
            // loopRenderTex.
            if (_loopTexture == null)
            {
                _loopTexture = TextureHelper.CreateNativeTexture(ref _loopMediaPlayer, true, BitDepth.Bit8, false);
            }
            else
            {
                if (TextureHelper.UpdateTexture(_loopTexture, ref _loopMediaPlayer))
                {
                    if (loopRenderTex != null)
                        Graphics.Blit(_loopTexture, loopRenderTex, VLCController.FlipScale, VLCController.FlipOffset);
                }
            }

            // The loop resumes only once per Play; its rate copies the main speed only above 0.01,
            // so zero or negative main speeds leave the loop's last rate in place.
            if (currentTime > startTime)
            {
                if (!loopStarted)
                {
                    _loopMediaPlayer.SetPause(false);
                    loopStarted = true;
                }

                if (speed > 0.01f)
                {
                    _loopMediaPlayer.SetRate(speed);
                }
            }

            if (mainRenderTex == null || destRenderTex == null) return;
            if (_loopTexture != null)
            {
                mixMaterial.SetTexture("_LoopTex", loopRenderTex);
                Graphics.Blit(mainRenderTex, destRenderTex, mixMaterial);

                if (speed > 0)
                {
                    // With duration 30 and startTime 3, moveTime is 27: at time 28.5 the fx value
                    // is 0.5; at time 1.5 the origin value is 1 - 0.5 = 0.5. Because each property
                    // notifies only on change, _Opacity rises from 0 to 1 over the last 3 units,
                    // drops from 1 to 0 over the first 3, and stays 0 between. On the wrap from 30
                    // to 0, origin is set after fx, so opacity stays at 1.
                    var moveTime = duration - startTime;
                    var time = currentTime % duration;
                    var normalizedTime = time - moveTime;

                    // メインプレーヤーの不透明度を計算
                    fxLerpTime.Value = Mathf.Clamp01(normalizedTime / startTime);
                    //ループプレーヤーの不透明度を計算
                    originLerpTime.Value = 1 - Mathf.Clamp01((currentTime % duration) / startTime);
                }
            }
            else
            {
                // Until the loop texture exists, the main image is copied to the original target
                // unmixed.
                Graphics.Blit(mainRenderTex, destRenderTex);
            }
        }

        /// <summary>
        /// Subscriptions can fire before mixMaterial exists or after teardown, hence the null
        /// check.
        /// </summary>
        private void SetOpacity(float value)
        {
            if (mixMaterial != null)
            {
                mixMaterial.SetFloat(propertyIndex, value);
            }
        }

        private void Stop()
        {
            // vlcController の出力先を destRenderTex に戻し、cross fade の OFF/ON のたびに
            // vlc の出力先が破棄済み RT に残ったままにならないようにする。
            if (vlcController != null && destRenderTex != null &&
                vlcController.TargetRenderTexture == mainRenderTex)
            {
                vlcController.TargetRenderTexture = destRenderTex;
            }

            // Cleared even when the target was not handed back, so a later Stop never restores a
            // stale texture.
            destRenderTex = null;

            StopLoopPlayer();

            if (mainRenderTex != null)
            {
                mainRenderTex.Release();
                Destroy(mainRenderTex);
                mainRenderTex = null;
            }

            if (loopRenderTex != null)
            {
                loopRenderTex.Release();
                Destroy(loopRenderTex);
                loopRenderTex = null;
            }
        }

        void StopLoopPlayer()
        {
            if (_loopTexture != null)
            {
                Destroy(_loopTexture);
                _loopTexture = null;
            }

            if (_loopMediaPlayer != null)
            {
                // Destruction of the loop player goes through VLCManager's deferred path rather
                // than happening here.
                VLCManager.DestroyMediaPlayerDeferred(_loopMediaPlayer);
                _loopMediaPlayer = null;
            }

            // Reset so the next Play starts with the loop paused again.
            loopStarted = false;
        }

        void OnDestroy()
        {
            // Releases the loop player and private textures and gives the controller its original
            // target if this component is destroyed mid-crossfade.
            Stop();
        }
    }
}
