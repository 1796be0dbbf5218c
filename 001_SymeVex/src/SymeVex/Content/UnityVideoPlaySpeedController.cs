/*
 * Keeps a video's playback speed either under manual control or tied to the tempo, so that one
 * pass of the clip lasts one bar of `beat` beats at `bpm`. Start wires the reactive properties
 * together. The global tempo feeds `bpm`, and any change to `bpm` or `beat` recomputes the
 * bar-synced speed through CalculateSpeed. `currentSpeed` is then pushed into the video
 * controller. While `isLock` is set, manual input is ignored until it comes close to the current
 * speed. Loading a video clears sync and lock and adopts the clip's stored beat count.
 */
using TMPro;
using UniRx;
using UnityEngine;
using SymeVex.Wrapper;
using UnityEngine.UI;

namespace SymeVex.Content
{
    public class UnityVideoPlaySpeedController : MonoBehaviour
    {
        [SerializeField] private UnityVideoController unityVideoController;

        [SerializeField] public ReactiveProperty<float> bpm = new ReactiveProperty<float>();

        // 何拍で1週期の動画か定義
        [SerializeField] public ReactiveProperty<int> beat = new ReactiveProperty<int>(4);
        [SerializeField] public ReactiveProperty<bool> isSync = new ReactiveProperty<bool>(false);
        [SerializeField] public ReactiveProperty<bool> isLock = new ReactiveProperty<bool>(false);
        public ReactiveProperty<float> barInputSpeed = new ReactiveProperty<float>(1f);
        private ReactiveProperty<float> beatSyncSpeed = new ReactiveProperty<float>();
        public ReactiveProperty<float> currentSpeed = new ReactiveProperty<float>();

        void Start()
        {
            // Defaults are set before the subscriptions below, which fire at once with the current
            // value of each property.
            beat.Value = 4;
            bpm.Value = 120;

            GlobalTempoWrapper.Instance.globalTempo.bpm.Subscribe(value =>
            {
                bpm.Value = value;
            }).AddTo(this);
            
            GlobalTempoWrapper.Instance.globalTempo.OnResync.Subscribe(_ =>
            {
                if (isSync.Value)
                {
                    // A global resync restarts the clip from 0 only while bar-synced, so the start
                    // of the loop lines up with the bar again.
                    unityVideoController.Seek(0);
                }
            }).AddTo(this);

            // All speed paths write `currentSpeed`; this subscription is the only place the value
            // reaches the video controller.
            currentSpeed.Subscribe(value => { unityVideoController.videoSpeed.Value = value; }).AddTo(this);

            // 拍単位で同期するフラグに変更
            isSync.Subscribe(value =>
            {
                // Turning sync off does nothing here: the speed stays at the last synced value
                // until the input or a half/double call changes it.
                if (value)
                {
                    CalculateSpeed();
                    currentSpeed.Value = beatSyncSpeed.Value;
                }
            }).AddTo(this);

            // スピードが変更された場合
            barInputSpeed.Subscribe(value =>
            {
                if (isLock.Value)
                {
                    // Pick-up rule while locked: with the current speed at 2.0, an input of 1.2 is
                    // ignored, but an input of 1.6 (difference 0.4) clears lock and sync and takes
                    // over.
                    if (Mathf.Abs(value - currentSpeed.Value) <= 0.5f)
                    {
                        isLock.Value = false;
                        isSync.Value = false;
                        currentSpeed.Value = value;
                    }
                }
                else
                {
                    currentSpeed.Value = value;
                }
            }).AddTo(this);

            // 拍子が変更された場合
            beat.Subscribe(value =>
            {
                CalculateSpeed();
                if (isSync.Value)
                {
                    currentSpeed.Value = beatSyncSpeed.Value;
                }
            }).AddTo(this);

            // テンポが変更された場合
            bpm.Subscribe(value =>
            {
                // The sync speed is recomputed even when not synced, so it is already current when
                // sync is turned on.
                CalculateSpeed();
                if (isSync.Value)
                {
                    currentSpeed.Value = beatSyncSpeed.Value;
                }
            }).AddTo(this);

            // ビデオがロードされた場合
            unityVideoController.OnPlayObservable.Subscribe(value =>
            {
                VideoContent videoContent = unityVideoController.VideoContent;
                if (videoContent == null)
                {
                    return;
                }

                // A beat of 0 is treated as unset and replaced with 4.
                if (videoContent.beat == 0)
                {
                    videoContent.beat = 4;
                }

                isLock.Value = false;
                isSync.Value = false;
                currentSpeed.Value = barInputSpeed.Value;
                // `beat` is set last, and its subscriber recomputes the sync speed. Because
                // `isSync` was just cleared, `currentSpeed` keeps the input speed.
                beat.Value = videoContent.beat;
            }).AddTo(this);
        }

        /// <summary>
        /// Positive speeds are halved, e.g. 2 becomes 1, within 0..5. Negative speeds have their
        /// magnitude doubled instead, e.g. -1 becomes -2, within -5..0. A speed of zero is left
        /// unchanged.
        /// </summary>
        public void HalfSpeed()
        {
            if (currentSpeed.Value > 0)
            {
                float value = currentSpeed.Value / 2f;
                currentSpeed.Value = Mathf.Clamp(value, 0, 5);
            }
            else if (currentSpeed.Value < 0)
            {
                float value = Mathf.Abs(currentSpeed.Value) * 2;
                currentSpeed.Value = Mathf.Clamp(-value, -5, 0);
            }
        }

        /// <summary>
        /// Mirror of HalfSpeed: 2 becomes 4 (capped at 5), while -2 becomes -1. A speed of zero
        /// stays zero.
        /// </summary>
        public void DoubleSpeed()
        {
            if (currentSpeed.Value > 0)
            {
                float value = currentSpeed.Value * 2.0f;
                currentSpeed.Value = Mathf.Clamp(value, 0, 5);
            }
            else if (currentSpeed.Value < 0)
            {
                float value = Mathf.Abs(currentSpeed.Value) / 2f;
                currentSpeed.Value = Mathf.Clamp(-value, -5, 0);
            }
        }

        /// <summary>
        /// Does nothing until the player has a texture. Example: at 120 bpm and 4 beats a bar lasts
        /// 0.5 × 4 = 2 s, so an 8 s clip gives a speed of 4, clamped to 0..5. If the content's
        /// stored beat differs, it is overwritten and saved through UpdateContentData.
        /// </summary>
        public void CalculateSpeed()
        {
            if (unityVideoController.VideoPlayer.texture == null)
            {
                return;
            }

            var vp = unityVideoController.VideoPlayer;
            float barSecond = (60.0f / bpm.Value) * beat.Value;
            double speed = vp.length / barSecond;
            beatSyncSpeed.Value = Mathf.Clamp((float)speed, 0, 5);

            VideoContent videoContent = unityVideoController.VideoContent;
            if (videoContent == null || videoContent.beat == beat.Value)
            {
                return;
            }

            videoContent.beat = beat.Value;
            unityVideoController.UpdateContentData(videoContent);
        }
    }
}
