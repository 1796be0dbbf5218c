/*
 * Wraps one VideoPlayer so that a content item can be loaded, played, paused, sought and muted
 * through reactive properties and observables. Play picks a file path, starts Prepare, and waits
 * frame by frame until preparation completes, an error arrives, or a newer Play or Stop supersedes
 * it; only then does it raise onPlay and mark the controller active. VideoPlayer_Prepared resizes
 * the caller's render texture to the video size, applies the mute and volume, and starts playback.
 * The subscriptions made in Start push speed, play state, mute and volume into the player, while
 * Update pulls the frame count, current frame and time back out every frame. Play and Stop share
 * playGeneration, which lets a later call cut short an earlier call's wait.
 */
using System;
using System.IO;
using Cysharp.Threading.Tasks;
using UniRx;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Video;
using UnityEngine.Serialization;

namespace SymeVex.Content
{
    /// <summary>
    /// 動画管理クラス
    /// </summary>
    public class UnityVideoController : MonoBehaviour, IPlayContent
    {
        /// <summary>
        /// 再生状態の切り替え
        /// </summary>
        [FormerlySerializedAs("isPlay")]
        public ReactiveProperty<bool> isPlayback = new ReactiveProperty<bool>(false);
        
        /// <summary>
        /// シークバーの最大値
        /// </summary>
        public ReactiveProperty<float> seekFrameMax = new ReactiveProperty<float>(0);
        
        /// <summary>
        /// 表示用シークバーの値
        /// </summary>
        public ReactiveProperty<float> seekFrameForView = new ReactiveProperty<float>(0);

        /// <summary>
        /// 再生速度
        /// </summary>
        public ReactiveProperty<float> videoSpeed = new ReactiveProperty<float>(1f);
        
        /// <summary>
        /// ミュート状態
        /// </summary>
        [NonSerialized]
        public ReactiveProperty<bool> isMuted = new ReactiveProperty<bool>(true);
        
        /// <summary>
        /// 音量 (0~1)
        /// </summary>
        [NonSerialized]
        public ReactiveProperty<float> volume = new ReactiveProperty<float>(1f);
        
        /// <summary>
        /// アクティブか
        /// </summary>
        public ReactiveProperty<bool> isActive = new ReactiveProperty<bool>(false);
        
        /// <summary>
        /// 音声トラックを持つか (true で UI の MUTE/VOL 露出を ON 扱いにする)
        /// </summary>
        public ReactiveProperty<bool> audioAvailable = new ReactiveProperty<bool>(false);

        /// <summary>
        /// 動画プレイヤー
        /// </summary>
        [SerializeField]
        private VideoPlayer videoPlayer;

        /// <summary>
        /// 出力先テクスチャ
        /// </summary>
        RenderTexture targetTexture;
        
        /// <summary>
        /// プレイヤーインスタンス
        /// </summary>
        public VideoPlayer VideoPlayer
        {
            get
            {
                return videoPlayer;
            }
        }

        /// <summary>
        /// 再生前
        /// </summary>
        public IObservable<Unit> OnPrePlayObservable
        {
            get
            {
                return onPrePlay;
            }
        }
        /// <summary>
        /// Raised by Play right after Prepare is requested, before the result is known, so
        /// subscribers get it even when preparation later fails or is superseded.
        /// </summary>
        private Subject<Unit> onPrePlay = new Subject<Unit>();

        /// <summary>
        /// 再生時
        /// </summary>
        public IObservable<Unit> OnPlayObservable
        {
            get
            {
                return onPlay;
            }
        }
        /// <summary>
        /// Raised only when Play's wait ends with preparation done, no error, and no newer Play or
        /// Stop since the call began.
        /// </summary>
        private Subject<Unit> onPlay = new Subject<Unit>();

        /// <summary>
        /// 停止時
        /// </summary>
        public IObservable<Unit> OnStopObservable
        {
            get
            {
                return onStop;
            }
        }
        /// <summary>
        /// Raised only by Stop.
        /// </summary>
        private Subject<Unit> onStop = new Subject<Unit>();
        
        /// <summary>
        /// 再生終了時
        /// </summary>
        public IObservable<Unit> OnReachedEndObservable
        {
            get
            {
                return onReachedEnd;
            }
        }
        /// <summary>
        /// Raised from the loop-point handler, and only while isActive is true, so a clip that
        /// ended after Stop or after a failed Play stays silent.
        /// </summary>
        private Subject<Unit> onReachedEnd = new Subject<Unit>();

        /// <summary>
        /// 動画コンテンツデータ
        /// </summary>
        public VideoContent VideoContent
        {
            get
            {
                return videoContent;
            }
        }

        /// <summary>
        /// 動画の再生時間
        /// </summary>
        public float CurrentTime
        {
            // Recomputed in Update from frame and frameRate, and left unchanged while the seek bar
            // is being dragged.
            get
            {
                return currentTime;
            }
        }

        /// <summary>
        /// シークバーを操作しているか
        /// </summary>
        public ReactiveProperty<bool> isSeekBarUsed = new ReactiveProperty<bool>();

        /// <summary>
        /// コンテンツ
        /// </summary>
        VideoContent videoContent;

        /// <summary>
        /// 現在の再生位置
        /// </summary>
        float currentTime;

        /// <summary>
        /// 準備が完了しているか
        /// </summary>
        bool isPrepared = false;

        /// <summary>
        /// 再生世代 Play の開始/終了境界で進める
        /// </summary>
        int playGeneration = 0;

        /// <summary>
        /// 現在の Play 世代で購読中のエラーハンドラ(終了時にリークを残さない)
        /// </summary>
        VideoPlayer.ErrorEventHandler activeErrorReceived = null;

        /// <summary>
        /// ReactiveProperty subscriptions emit the current value at once, so these handlers also
        /// run here with the initial values: speed 1, play false, mute true, volume 1.
        /// </summary>
        private void Start()
        {
            if(videoPlayer != null)
            {
                // Removed again in OnDestroy.
                videoPlayer.loopPointReached += (OnVideoLoopPointReached);
            }

            videoSpeed.Subscribe(value =>
            {
                // Speed is rounded to two decimals before reaching the player, so 0.456 becomes
                // 0.46 and 1.234 becomes 1.23.
                float speed = (float)Math.Round(value, 2, MidpointRounding.AwayFromZero);
                videoPlayer.playbackSpeed = speed;
            }).AddTo(this);

            isPlayback.Subscribe(value =>
            {
                if(value == true)
                {
                    videoPlayer.Play();
                }
                else
                {
                    // A false value pauses only a playing player; a stopped or still-preparing
                    // player is left as it is.
                    if (videoPlayer.isPlaying == true)
                    {
                        videoPlayer.Pause();
                    }
                }
            }).AddTo(this);
            
            isMuted.Subscribe(value =>
            {
                if (videoPlayer == null) return;
                Debug.Log($"[UnityVideoController] isMuted changed to: {value}, audioTrackCount: {videoPlayer.audioTrackCount}");
                // Only audio track 0 is touched, and nothing happens while no tracks are known.
                // VideoPlayer_Prepared reapplies the current mute and volume once the tracks
                // exist.
                if (videoPlayer.audioTrackCount > 0)
                {
                    videoPlayer.SetDirectAudioMute(0, value);
                }
            }).AddTo(this);
            
            volume.Subscribe(value =>
            {
                if (videoPlayer == null) return;
                Debug.Log($"[UnityVideoController] volume changed to: {value}, audioTrackCount: {videoPlayer.audioTrackCount}");
                if (videoPlayer.audioTrackCount > 0)
                {
                    // The volume is clamped before use, so 1.4 is sent as 1 and -0.2 as 0.
                    videoPlayer.SetDirectAudioVolume(0, Mathf.Clamp01(value));
                }
            }).AddTo(this);
        }

        /// <summary>
        /// フレームをシーク
        /// </summary>
        /// <param name="frame"></param>
        public void Seek(long frame)
        {
            // Sets the frame index directly; the presenter passes truncated slider values and
            // frameCount - 1.
            videoPlayer.frame = frame;
        }

        /// <summary>
        /// 動画を再生
        /// </summary>
        /// <param name="contentData"></param>
        /// <param name="renderTexture"></param>
        public async UniTask Play(PolymorphicContentData contentData, RenderTexture renderTexture)
        {
            // Reset so that VideoPlayer_Prepared for this content, not an earlier state, ends the
            // wait below.
            isPrepared = false;
            // コンテンツ切替のたびに音声なしの扱いに戻す
            audioAvailable.Value = false;
            // 旧 Play の抑止判定用に世代を進める(多重 Play で終端 Stop が先走る競合の防止)
            playGeneration++;
            // Captured so the wait and the checks after it can tell whether another Play or Stop
            // has run since this call began.
            int generation = playGeneration;
            videoContent = contentData as VideoContent;

            if (videoPlayer != null)
            {
                // Removing before adding keeps the handler registered once, however many times
                // Play is called in a row.
                videoPlayer.prepareCompleted -= VideoPlayer_Prepared;
                videoPlayer.prepareCompleted += VideoPlayer_Prepared;
                // Detaches an error handler left by an earlier Play that was still waiting, so its
                // flag is no longer set by errors for this content.
                if (activeErrorReceived != null)
                {
                    videoPlayer.errorReceived -= activeErrorReceived;
                    activeErrorReceived = null;
                }
                videoPlayer.Stop();
            }
            
            targetTexture = renderTexture;

            // The name is first looked up under the videos folder; if no file exists there,
            // filePath is used unchanged as the URL.
            string url = ContentPathManager.videosFolder + videoContent.filePath;

            if (!File.Exists(url))
            {
                url = videoContent.filePath;
            }

            // デコード失敗は Prepare の早期離脱(isPrepared が永久に false)に
            // なるため、エラーコールバックで失敗を検知して打ち切る
            bool errored = false;
            // The lambda captures this call's local flag, so each Play call watches only its own
            // errors.
            VideoPlayer.ErrorEventHandler onErrorReceived = (source, message) =>
            {
                errored = true;
                Debug.LogError($"[UnityVideoController] 再生準備に失敗: {url} ({message})");
            };
            activeErrorReceived = onErrorReceived;
            videoPlayer.errorReceived += onErrorReceived;
            videoPlayer.url = url;
            
            // Direct output is needed for the SetDirectAudioMute and SetDirectAudioVolume calls
            // elsewhere in this class to take effect.
            videoPlayer.audioOutputMode = VideoAudioOutputMode.Direct;
            
            // Prepare is asynchronous; on success prepareCompleted calls VideoPlayer_Prepared,
            // which sets isPrepared.
            videoPlayer.Prepare();

            onPrePlay.OnNext(Unit.Default);

            // Yields one frame per pass. Any of three events ends the wait: success, an error, or
            // playGeneration moved on by a later Play or Stop.
            while (isPrepared == false && errored == false && generation == playGeneration)
            {
                await UniTask.Yield();
            }
            
            // 正常時も登録済みのエラーハンドラを外す(コンテンツ切替で重複登録を防ぐ)
            videoPlayer.errorReceived -= onErrorReceived;
            // A newer Play may already have stored its own handler here; only this call's handler
            // is cleared.
            if (activeErrorReceived == onErrorReceived)
            {
                activeErrorReceived = null;
            }

            // A superseded call exits without raising events or touching isActive, so the newer
            // call's state is left intact.
            if (generation != playGeneration)
            {
                // 旧 Play(切替で抜けた)は後続を触らない
                return;
            }

            // On error the pending prepare handler is removed so that a late completion cannot
            // start playback, and onPlay is never raised.
            if (errored)
            {
                videoPlayer.prepareCompleted -= VideoPlayer_Prepared;
                isActive.Value = false;
                return;
            }
            
            onPlay.OnNext(Unit.Default);
            isActive.Value = true;

            // 現在のトラック数で音声の有無を更新する
            audioAvailable.Value = videoPlayer.audioTrackCount > 0;
        }

        /// <summary>
        /// One-shot: it unsubscribes itself first. Release is called before the size changes
        /// because Unity does not allow resizing a created render texture.
        /// </summary>
        private void VideoPlayer_Prepared(VideoPlayer vp)
        {
            videoPlayer.prepareCompleted -= VideoPlayer_Prepared;

            targetTexture.Release();
            targetTexture.width = videoPlayer.texture.width;
            targetTexture.height = videoPlayer.texture.height;
            targetTexture.Create();

            videoPlayer.targetTexture = targetTexture;
            
            Debug.Log($"[UnityVideoController] audioTrackCount: {videoPlayer.audioTrackCount}, isMuted: {isMuted.Value}, volume: {volume.Value}");
            if (videoPlayer.audioTrackCount > 0)
            {
                videoPlayer.SetDirectAudioMute(0, isMuted.Value);
                videoPlayer.SetDirectAudioVolume(0, volume.Value);
                Debug.Log($"[UnityVideoController] Audio settings applied");
            }

            // Setting this lets Play's wait end on its next frame. Setting isPlayback true also
            // runs the Start subscription, which calls Play on the player again.
            isPrepared = true;
            videoPlayer.Play();
            isPlayback.Value = true;
        }

        /// <summary>
        /// frameCount is copied every frame, so the seek bar's maximum follows the video once it is
        /// known.
        /// </summary>
        private void Update()
        {
            seekFrameMax.Value = videoPlayer.frameCount;

            // While the bar is dragged, the view value and time are not overwritten, so the slider
            // is not pulled back to the playing frame.
            if(isSeekBarUsed.Value == false)
            {
                var frame = videoPlayer.frame;
                seekFrameForView.Value = frame;

                var oneFrameTime = 1f / videoPlayer.frameRate;

                // The time is frame times frame duration; frame 90 at 30 fps gives 1/30 × 90 = 3.0
                // seconds.
                currentTime = oneFrameTime * frame;
            }
        }

        /// <summary>
        /// ビデオをループしたときに実行
        /// </summary>
        /// <param name="source"></param>
        private void OnVideoLoopPointReached(VideoPlayer source)
        {
            if(isActive.Value == true)
            {
                onReachedEnd.OnNext(Unit.Default);
            }
        }

        /// <summary>
        /// Detaches the loop-point handler that Start attached.
        /// </summary>
        private void OnDestroy()
        {
            if(videoPlayer != null)
            {
                videoPlayer.loopPointReached -= (OnVideoLoopPointReached);
            }
        }

        /// <summary>
        /// 停止
        /// </summary>
        public void Stop()
        {
            // 進行中の Play の準備待ちを打ち切る(停止後にハンドラが残ると再生復帰するため無効化)
            playGeneration++;
            // The playGeneration increment above makes a waiting Play return at its generation
            // check. Clearing the flag and removing the prepare handler stops a preparation that
            // finishes later from restarting playback.
            isPrepared = false;
            if (videoPlayer != null)
            {
                videoPlayer.prepareCompleted -= VideoPlayer_Prepared;
            }
            videoPlayer.Stop();
            onStop.OnNext(Unit.Default);
            isActive.Value = false;
            audioAvailable.Value = false;
        }

        /// <summary>
        /// 動画のコンテンツデータを更新
        /// </summary>
        /// <param name="contentData"></param>
        public void UpdateContentData(VideoContent contentData)
        {
            // The content is serialized with JsonUtility and written to the cache folder as
            // uniqueName.json, replacing any earlier file for that name.
            this.videoContent = contentData;
            
            var jsonData = JsonUtility.ToJson(this.videoContent);

            AtomicJsonFile.Write(ContentPathManager.contentCacheFolder + videoContent.uniqueName + ".json", jsonData);
        }
    }
}
