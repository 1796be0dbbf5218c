/*
 * Sets the playback speed of a HAP video from either a manual speed or a tempo-locked speed that
 * fits the clip into one bar. Start wires the reactive properties: bpm follows the global tempo,
 * changes to beat or bpm recompute beatSyncSpeed, and currentSpeed is pushed into
 * hapController.videoSpeed. While isSync is true, currentSpeed follows beatSyncSpeed; otherwise it
 * follows barInputSpeed, except that isLock holds it until the manual input comes close. Starting
 * a new clip through hapController resets sync and lock and reloads beat from the clip's data.
 */
using UnityEngine;
using SymeVex.Wrapper;
using UnityEngine.UI;
using TMPro;
using UniRx;

namespace SymeVex.Content
{
    //HapPlayerの再生速度を制御するクラス
    public class HapPlaySpeedController : MonoBehaviour
    {
        [SerializeField]
        private HapController hapController;
        [SerializeField]
        public ReactiveProperty<float> bpm = new ReactiveProperty<float>();

        [SerializeField]
        public ReactiveProperty<int> beat = new ReactiveProperty<int>(4);

        [SerializeField]
        public ReactiveProperty<bool> isSync = new ReactiveProperty<bool>(false);
        
        [SerializeField]
        public ReactiveProperty<bool> isLock = new ReactiveProperty<bool>(false);

        public ReactiveProperty<float> barInputSpeed = new ReactiveProperty<float>(1f);
        private ReactiveProperty<float> beatSyncSpeed = new ReactiveProperty<float>();
        
        //これが実際の再生速度
        public ReactiveProperty<float> currentSpeed = new ReactiveProperty<float>();

        private void Start()
        {
            beat.Value = 4;
            // These are starting values only; the global tempo subscription below overwrites bpm
            // whenever the global tempo emits.
            bpm.Value = 120;

            GlobalTempoWrapper.Instance.globalTempo.bpm.Subscribe(value =>
            {
                bpm.Value = value;
            }).AddTo(this);
            
            // When synced, a resync restarts the clip from frame 0 so that the bar-length playback
            // lines up with the beat again.
            GlobalTempoWrapper.Instance.globalTempo.OnResync.Subscribe(_ =>
            {
               if(isSync.Value)
               {
                   hapController.Seek(0);
               }
            }).AddTo(this);

            // Subscribed before the other handlers, so the speed values they set while subscribing
            // during Start already reach the video.
            currentSpeed.Subscribe(value =>
            {
                hapController.videoSpeed.Value = value;
            }).AddTo(this);

            isSync.Subscribe(value =>
            {
                if(value)
                {
                    CalculateSpeed();
                    currentSpeed.Value = beatSyncSpeed.Value;
                }
            }).AddTo(this);
            
            barInputSpeed.Subscribe(value =>
            {
                //barInputSpeedが変わった時にCurrentSpeedにも反映する
                if(isLock.Value)
                {
                    //lockの時は、async speed　が細い範囲に来たら、lockを解除して、speedを更新する
                    //speed をとりあえず細すぎないlimitで出す
                    var inputCalculatedSpeed = value;
                    var syncCurrentSpeed = currentSpeed.Value;
                    var speedLimit = 0.5f;
                    // Worked case: with a synced speed of 2.0, an input of 1.6 differs by 0.4, so
                    // control passes back to the input. An input of 1.0 differs by 1.0 and is
                    // ignored, leaving the speed held.
                    if (Mathf.Abs(inputCalculatedSpeed - syncCurrentSpeed) <= speedLimit)
                    {
                        // Leaving lock and sync together keeps later bpm or beat changes from
                        // pulling the speed back to the synced value.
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

            beat.Subscribe(value =>
            {
                //1小節で動画を再生するために、動画の再生速度を調整する
                CalculateSpeed();
                //sync
                if(isSync.Value)
                {
                    currentSpeed.Value = beatSyncSpeed.Value;
                }
            }).AddTo(this);

            bpm.Subscribe(value =>
            {
                CalculateSpeed();
                if(isSync.Value)
                {
                    currentSpeed.Value = beatSyncSpeed.Value;
                }
            }).AddTo(this);
            
            // Runs for each new clip, so the previous clip's sync and lock state does not carry
            // over.
            hapController.OnPlayObservable.Subscribe(value =>
            {
                //hapcontroller のcontentDataとの齟齬がないかチェックする
                //lockとsyncを解除する
                var contentData = hapController.HapContentData;
                if(contentData == null)
                {
                    return;
                }
                //もしcontentDataのbeatが0なら
                if(contentData.beat == 0)
                {
                    // A beat of 0 is replaced by 4 in the clip data itself, so CalculateSpeed
                    // later compares against 4.
                    contentData.beat = 4;
                }
                isLock.Value = false;
                isSync.Value = false;
                currentSpeed.Value = barInputSpeed.Value;
                // Setting beat fires the beat subscription, and so recomputes beatSyncSpeed for
                // the new clip's duration, only if the value actually changes.
                beat.Value = contentData.beat;
            }).AddTo(this);
        }

        public void HalfSpeed()
        {
            // A speed of zero matches neither branch and stays 0. A positive speed is halved, so 2
            // becomes 1. For a negative speed the magnitude is doubled instead, so -1 becomes -2,
            // clamped at -5.
            if(currentSpeed.Value > 0)
            {
                var speed = currentSpeed.Value / 2f;
                currentSpeed.Value = Mathf.Clamp(speed, 0, 5f);
            }
            //マイナスの場合
            else if(currentSpeed.Value < 0)
            {
                var speed = Mathf.Abs(currentSpeed.Value) * 2f;
                currentSpeed.Value = Mathf.Clamp(-speed, -5f, 0);
            }
        }

        public void DoubleSpeed()
        {
            //プラスの場合
            if(currentSpeed.Value > 0)
            {
                // Positive speeds double up to 5; for example, 3 becomes 5 after the clamp.
                // Negative speeds have their magnitude halved, so -2 becomes -1.
                var speed = currentSpeed.Value * 2f;
                currentSpeed.Value = Mathf.Clamp(speed, 0, 5f);
            }
            //マイナスの場合
            else if(currentSpeed.Value < 0)
            {
                var speed = Mathf.Abs(currentSpeed.Value) / 2f;
                currentSpeed.Value = Mathf.Clamp(-speed, -5f, 0);
            }
        }

        public void CalculateSpeed()
        {
            if(hapController.HapPlayer == null)
            {
                return;
            }
            var hapPlayer = hapController.HapPlayer;
            
            //1小節の時間
            var quarterBarTime = 60 / bpm.Value * beat.Value;
            // Bar length in seconds: at 120 bpm and 4 beats, 60 / 120 * 4 = 2 s. A 4 s clip then
            // gets speed 4 / 2 = 2 and finishes in one bar. A clip longer than five bars is
            // clamped to 5, so it takes more than one bar.
            var videoTime = hapPlayer.streamDuration / quarterBarTime;
            
            //進捗率 *動画時間の逆算をする
            beatSyncSpeed.Value = Mathf.Clamp((float)videoTime, 0, 5f);
            
            var contentData = hapController.HapContentData;
            if(contentData == null)
            {
                return;
            }
            //もしcontentDataのbeatと今のbeatが同じならreturn
            if(contentData.beat == beat.Value)
            {
                return;
            }
            // The current beat is written back to the clip's data only when it differs, so
            // re-applying the same beat makes no update call.
            contentData.beat = beat.Value;
            hapController.UpdateContentData(contentData);
        }
    }
}
