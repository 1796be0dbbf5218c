/*
 * Adds a second, silent, looping VideoPlayer that plays the same URL as the main controller. Each
 * frame it blends the main output with this loop copy through mixShader into the main player's
 * original target texture, so the clip fades across its wrap point. isCrossfade drives Play and
 * Stop and saves the flag into the content data through UnityVideoController.UpdateContentData.
 * Play redirects the main player into a runtime texture and remembers the original target; Stop
 * restores that target and destroys the runtime textures and the second player. The controller's
 * play event reapplies the saved flag for new content, and its stop event tears everything down.
 */
using System;
using UniRx;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Video;

namespace SymeVex.Content
{
    /// <summary>
    /// ビデオループにクロスフェードを適用
    /// 再生速度の符号によって見え方が変わる
    /// [破綻する速度の例] -0.9 ~ 0 ~ -1.1ではビデオの再生前認識で元動画と異なり失敗する
    /// </summary>
    public class UnityVideoCrossfadeLoop : MonoBehaviour
    {
        /// <summary>
        /// クロスフェードの切り替え
        /// </summary>
        public ReactiveProperty<bool> isCrossfade = new ReactiveProperty<bool>(false);

        [SerializeField]
        private UnityVideoController unityVideoController;

        /// <summary>
        /// The second player; it is created with AddComponent in Play and destroyed in Stop.
        /// </summary>
        private VideoPlayer videoPlayer;

        [SerializeField]
        private Shader mixShader;

        /// <summary>
        /// Created from mixShader in Start; the blit in Update feeds it the loop texture as
        /// _LoopTex and the _Opacity value.
        /// </summary>
        [Header("RunTime")]
        private Material mixMaterial;

        [SerializeField]
        private RenderTexture mainRenderTex;

        [SerializeField]
        private RenderTexture loopRenderTex;

        [SerializeField]
        private RenderTexture destRenderTex;

        /// <summary>
        /// クロスフェードを開始するタイミング
        /// </summary>
        double startTime;

        /// <summary>
        /// Lerpの進捗(元素材用と新規挿入用とで分割)
        /// </summary>
        ReactiveProperty<float> fxLerpTime = new ReactiveProperty<float>();
        /// <summary>
        /// Both properties write the same _Opacity value through SetOpacity, so the value that
        /// changed last in a frame is the one the shader sees.
        /// </summary>
        ReactiveProperty<float> originLerpTime = new ReactiveProperty<float>();

        int propertyIndex;

        private void Start()
        {
            // This emits false at once on subscribe, so Stop runs here before mixMaterial exists;
            // SetOpacity checks for that.
            isCrossfade.Subscribe(value =>
            {
                if(value == true)
                {
                    Play();

                    var videoContentData = unityVideoController.VideoContent;
                    if(videoContentData == null)
                    {
                        return;
                    }

                    // Setting the flag and calling UpdateContentData writes the content JSON to
                    // disk, so the choice survives reloads.
                    videoContentData.isCrossfade = true;

                    unityVideoController.UpdateContentData(videoContentData);
                }
                else
                {
                    Stop();

                    var videoContentData = unityVideoController.VideoContent;
                    if(videoContentData == null)
                    {
                        return;
                    }

                    videoContentData.isCrossfade = false;

                    unityVideoController.UpdateContentData(videoContentData);
                }
            }).AddTo(this);

            mixMaterial = new Material(mixShader);
            propertyIndex = Shader.PropertyToID("_Opacity");

            unityVideoController.OnPlayObservable.Subscribe(_ =>
            {
                var data = unityVideoController.VideoContent;

                // Force-notify reruns Play even when the flag is unchanged, so crossfade is set up
                // again for each newly played content.
                isCrossfade.SetValueAndForceNotify(data.isCrossfade);

            }).AddTo(this);
            
            unityVideoController.OnStopObservable.Subscribe(_ =>
            {
                Stop();

            }).AddTo(this);

            fxLerpTime.Subscribe(value => SetOpacity(value)).AddTo(this);
            originLerpTime.Subscribe(value => SetOpacity(value)).AddTo(this);
        }

        /// <summary>
        /// ループ用の再生を開始
        /// </summary>
        private void Play()
        {
            // ターゲットと RT がまだ未設定ならクロスフェード再生はスキップ
            if (unityVideoController.VideoPlayer.targetTexture == null)
            {
                return;
            }
            if (unityVideoController.VideoPlayer.texture == null)
            {
                return;
            }

            // Restores any earlier redirection and frees the old textures first, so repeated Play
            // calls do not stack targets.
            Stop();

            // クロスフェードを開始するタイミング(動画の全長の10%から)
            startTime = unityVideoController.VideoPlayer.length / 10;

            if(videoPlayer != null)
            {
                Destroy(videoPlayer);
            }
            // UnityVideoCrossfadeLoop と同じ GameObject に VideoPlayer を共存させる
            videoPlayer = gameObject.AddComponent<VideoPlayer>();
            
            videoPlayer.isLooping = true;
            // The loop copy is silent, so sound comes only from the main player.
            videoPlayer.audioOutputMode = VideoAudioOutputMode.None;
            videoPlayer.playOnAwake = false;
            videoPlayer.skipOnDrop = true;
            videoPlayer.waitForFirstFrame = false;

            // Copying the main target's descriptor keeps its format; the size is then set to the
            // decoded video size.
            mainRenderTex = new RenderTexture(unityVideoController.VideoPlayer.targetTexture);
            mainRenderTex.Release();
            mainRenderTex.width = unityVideoController.VideoPlayer.texture.width;
            mainRenderTex.height = unityVideoController.VideoPlayer.texture.height;
            mainRenderTex.Create();

            loopRenderTex = new RenderTexture(unityVideoController.VideoPlayer.targetTexture);
            loopRenderTex.Release();
            loopRenderTex.width = unityVideoController.VideoPlayer.texture.width;
            loopRenderTex.height = unityVideoController.VideoPlayer.texture.height;
            loopRenderTex.Create();

            videoPlayer.targetTexture = loopRenderTex;

            // 最終的な出力先はメインプレイヤーのターゲットテクスチャをそのまま使う
            destRenderTex = unityVideoController.VideoPlayer.targetTexture;
            unityVideoController.VideoPlayer.targetTexture = mainRenderTex;

            // VideoPlayer は url 経由で動画を保持しているので
            // メインの VideoPlayer からそのまま流し込む(UnityVideoController と同じ手法)
            string url = unityVideoController.VideoPlayer.url;
            videoPlayer.url = url;

            // 一度再生を開かないと再生時間を取得できないブレ対策(早すぎるとエラー)
            videoPlayer.Play();
            videoPlayer.Pause();
            videoPlayer.playbackSpeed = 0;
        }

        private void Update()
        {
            if(isCrossfade.Value == false)
            {
                return;
            }

            if(videoPlayer != null && unityVideoController.VideoPlayer != null)
            {
                // The copy starts once the main player passes startTime and then runs at the main
                // speed, so it trails the main video by roughly startTime.
                if(unityVideoController.VideoPlayer.time > startTime)
                {
                    if (videoPlayer.isPlaying == false)
                    {
                        videoPlayer.Play();
                    }
                    videoPlayer.playbackSpeed = unityVideoController.VideoPlayer.playbackSpeed;
                }

                if(mainRenderTex != null)
                {
                    mixMaterial.SetTexture("_LoopTex", loopRenderTex);
                    // The main frame is blended with the loop frame into the original target every
                    // frame while crossfade is on.
                    Graphics.Blit(mainRenderTex, destRenderTex, mixMaterial);

                    if(unityVideoController.VideoPlayer.playbackSpeed > 0)
                    {
                        // 順再生
                        var currentTime = unityVideoController.VideoPlayer.time;
                        var length = unityVideoController.VideoPlayer.length;
                        // With length 20 and startTime 2, time 19 gives 19 − 18 = 1, so fx is 0.5;
                        // time 10 gives −8, so fx is 0. Origin at time 1 is 1 − 0.5 = 0.5.
                        var localTime = currentTime % length - (length - startTime);

                        fxLerpTime.Value = Mathf.Clamp01((float)localTime / (float)startTime);
                        originLerpTime.Value = 1 - Mathf.Clamp01((float)(currentTime % length) / (float)startTime);
                    }
                    else if(unityVideoController.VideoPlayer.playbackSpeed < 0)
                    {
                        // 逆再生
                        var currentTime = unityVideoController.VideoPlayer.time;
                        var length = unityVideoController.VideoPlayer.length;
                        var localTime = currentTime % length - (length - startTime);

                        fxLerpTime.Value = Mathf.Clamp01((float)localTime / (float)startTime);
                        originLerpTime.Value = 1 - Mathf.Clamp01((float)(currentTime % length) / (float)startTime);
                    }
                }
            }
        }

        /// <summary>
        /// シェーダーに送る値の設定
        /// </summary>
        /// <param name="value"></param>
        private void SetOpacity(float value)
        {
            if(mixMaterial != null)
            {
                mixMaterial.SetFloat(propertyIndex, value);
            }
        }

        /// <summary>
        /// ループの再生を停止
        /// </summary>
        private void Stop()
        {
            // The original target is restored only while the main player renders into the runtime
            // texture, so a cleared player is not given a stale target.
            if (mainRenderTex != null && unityVideoController.VideoPlayer.targetTexture == mainRenderTex)
            {
                if (destRenderTex != null)
                {
                    unityVideoController.VideoPlayer.targetTexture = destRenderTex;
                }
            }

            if(videoPlayer != null)
            {
                Destroy(videoPlayer);
            }

            // Setting mainRenderTex to null also makes Update skip the blit until the next Play.
            if(mainRenderTex != null)
            {
                mainRenderTex.Release();
                Destroy(mainRenderTex);
                mainRenderTex = null;
            }
            
            if(loopRenderTex != null)
            {
                loopRenderTex.Release();
                Destroy(loopRenderTex);
                loopRenderTex = null;
            }
        }
    }
}
