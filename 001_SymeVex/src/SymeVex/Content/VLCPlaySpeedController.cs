/*
 * Sets the VLC controller's playback rate from a manual bar value or, in sync mode, from the
 * global tempo. Sync mode picks the rate that makes the clip's duration span beat beats at bpm,
 * clamped to 0..5. Every speed reaches the controller only through currentSpeed. bpm follows the
 * global tempo, and a global resync seeks to 0 while synced. If the duration is unknown, the
 * calculation is marked pending and retried once seekTimeMax turns positive. Each play clears lock
 * and sync, reapplies the bar speed and loads the beat from the content data.
 */
using UniRx;
using UnityEngine;
using SymeVex.Wrapper;

namespace SymeVex.Content
{
    public class VLCPlaySpeedController : MonoBehaviour
    {
        public ReactiveProperty<float> bpm = new();
        public ReactiveProperty<int> beat = new(4);
        public ReactiveProperty<bool> isSync = new(false);
        /// <summary>
        /// While set, bar input is ignored until it comes within 0.5 of the current speed, which
        /// then unlocks.
        /// </summary>
        public ReactiveProperty<bool> isLock = new(false);
        public ReactiveProperty<float> barInputSpeed = new(1.0f);

        /// <summary>
        /// Last computed sync rate; callers apply it only when it is above 0.
        /// </summary>
        private ReactiveProperty<float> beatSyncSpeed = new();
        public ReactiveProperty<float> currentSpeed = new(1.0f);

        [SerializeField] private VLCController vlcController;

        /// <summary>
        /// Set when CalculateSpeed found no duration, so the seekTimeMax subscription knows to
        /// retry.
        /// </summary>
        private bool syncCalcPending;

        private void Start()
        {
            beat.Value = 4;
            bpm.Value = 120;

            GlobalTempoWrapper.Instance.globalTempo.bpm.Subscribe(value => { bpm.Value = value; }).AddTo(this);

            GlobalTempoWrapper.Instance.globalTempo.OnResync.Subscribe(_ =>
            {
                if (isSync.Value)
                {
                    vlcController.Seek(0);
                }
            }).AddTo(this);

            // currentSpeed is the single path into vlcController.videoSpeed, and subscribing
            // pushes its initial 1.0 right away.
            currentSpeed.Subscribe(value => { vlcController.videoSpeed.Value = value; }).AddTo(this);

            isSync.Subscribe(value =>
            {
                if (value)
                {
                    // Turning sync on applies the computed rate if it is positive; turning it off
                    // leaves the current speed unchanged.
                    CalculateSpeed();
                    if (beatSyncSpeed.Value > 0)
                    {
                        currentSpeed.Value = beatSyncSpeed.Value;
                    }
                }
            }).AddTo(this);

            // Recalculates only when sync is on and an earlier calculation was left pending for
            // lack of a duration.
            vlcController.seekTimeMax.Where(max => max > 0).Subscribe(_ =>
            {
                if (!isSync.Value) return;
                if (!syncCalcPending) return;
                CalculateSpeed();
                if (beatSyncSpeed.Value > 0)
                    currentSpeed.Value = beatSyncSpeed.Value;
            }).AddTo(this);

            barInputSpeed.Subscribe(value =>
            {
                if (isLock.Value)
                {
                    var inputSpeed = value;
                    var speed = currentSpeed.Value;
                    var th = 0.5f;
                    // Locked at 1.6 with the bar at 1.0, the 0.6 gap is ignored; moving the bar to
                    // 1.2 closes the gap to 0.4, which clears lock and sync and sets speed 1.2
                    // without a jump.
                    if (Mathf.Abs(inputSpeed - speed) > th) return;
                    isLock.Value = false;
                    isSync.Value = false;
                    currentSpeed.Value = value;
                }
                else
                {
                    currentSpeed.Value = value;
                }
            }).AddTo(this);

            beat.Subscribe(value =>
            {
                // bpm and beat changes always recalculate, which also saves the beat to the
                // content data, but the rate is applied only while synced.
                CalculateSpeed();
                if (isSync.Value)
                {
                    if (beatSyncSpeed.Value > 0)
                    {
                        currentSpeed.Value = beatSyncSpeed.Value;
                    }
                }
            }).AddTo(this);

            bpm.Subscribe(value =>
            {
                CalculateSpeed();
                if (isSync.Value)
                {
                    if (beatSyncSpeed.Value > 0)
                    {
                        currentSpeed.Value = beatSyncSpeed.Value;
                    }
                }
            }).AddTo(this);

            vlcController.OnPlayObservable.Subscribe(_ =>
            {
                if (vlcController.VLCContentData is not { } data) return;
                // A stored beat of 0 becomes 4 in the content data object itself; assigning beat
                // below then runs CalculateSpeed through its subscription.
                if (data.beat == 0)
                    data.beat = 4;
                isLock.Value = false;
                isSync.Value = false;
                currentSpeed.Value = barInputSpeed.Value;
                beat.Value = data.beat;
            }).AddTo(this);
        }

        public void HalfSpeed()
        {
            // A positive speed is halved within 0..5, for example 1.6 becomes 0.8; a speed of 0
            // stays 0.
            if (currentSpeed.Value > 0)
            {
                var speed = currentSpeed.Value / 2;
                currentSpeed.Value = Mathf.Clamp(speed, 0, 5);
            }
            else if (currentSpeed.Value < 0)
            {
                var speed = Mathf.Abs(currentSpeed.Value) * 2;
                currentSpeed.Value = Mathf.Clamp(-speed, -5, 0);
            }
        }

        public void DoubleSpeed()
        {
            // A positive speed is doubled and clamped, for example 1.5 becomes 3.0 and 3.0 becomes
            // 5.0; a speed of 0 stays 0.
            if (currentSpeed.Value > 0)
            {
                var speed = currentSpeed.Value * 2;
                currentSpeed.Value = Mathf.Clamp(speed, 0, 5);
            }
            else if (currentSpeed.Value < 0)
            {
                var speed = Mathf.Abs(currentSpeed.Value) / 2;
                currentSpeed.Value = Mathf.Clamp(-speed, -5, 0);
            }
        }

        public void CalculateSpeed()
        {
            var duration = vlcController.Duration;

            if (duration <= 0)
            {
                syncCalcPending = true;
                return;
            }

            syncCalcPending = false;

            // At 120 bpm and 4 beats, playTime is 60 / 120 * 4 = 2; a Duration of 8 then gives
            // rate 4, and 12 would give 6, clamped to 5. A bpm of 0 makes playTime infinite and
            // the rate 0, which no caller applies.
            var playTIme = 60.0f / bpm.Value * beat.Value;
            var speed = duration / playTIme;
            beatSyncSpeed.Value = Mathf.Clamp(speed, 0, 5);

            if (vlcController.VLCContentData is not { } data) return;
            // The beat is written back to the content data only when it differs, so recalculating
            // with an unchanged beat does not call UpdateContentData.
            if (data.beat == beat.Value) return;

            data.beat = beat.Value;
            vlcController.UpdateContentData(data);
        }
    }
}
