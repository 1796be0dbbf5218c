/*
 * Wires the player UI to the controller, the crossfade loop and the speed controller in both
 * directions: widget events write reactive properties or call methods, and property changes update
 * widgets. Every subscription is made once in Start and disposed with this component through
 * AddTo. Toggles set from their own property send the same value back, which ReactiveProperty
 * ignores, so those round trips end after one pass; the seek bar and the sync toggle are written
 * without notification instead.
 */
using UniRx;
using UnityEngine;
using UnityEngine.UI;

namespace SymeVex.Content
{
    public class HapPlayerPresenter : MonoBehaviour
    {
        [SerializeField] private HapController hapController;
        [SerializeField] private HapCrossfadeLoop hapCrossfadeLoop;
        [SerializeField] private HapPlaySpeedController hapPlaySpeedController;
        
        [SerializeField] private HapPlayerView hapPlayerView;
        
        void Start()
        {
            hapPlayerView.playToggle.OnValueChangedAsObservable()
                .Subscribe(value =>
                {
                    hapController.isPlayback
                        .Value = value;
                }).AddTo(this);
            
            hapPlayerView.sliderPointChecker.IsSeekBarUsedObservable
                .Subscribe(value =>
                {
                    // While the bar is held, the controller stops pushing its position into
                    // seekTimeForView, so the bar does not fight the drag.
                    hapController.isSeekBarUsed
                        .Value = value;
                })
                .AddTo(this);

            hapPlayerView.backwardButton.onButtonAction
                .AsObservable()
                .Subscribe(_ =>
                {
                    // Jumps to the start; the controller resets its loop tracking, so this is not
                    // reported as reaching the end.
                    hapController.Seek(0);
                })
                .AddTo(this);
            
            // The bar is set from seekTimeForView without notify, so only changes made on the bar
            // seek the player.
            hapPlayerView.seekBar.OnValueChangedAsObservable()
                .Subscribe(value =>
                {
                    hapController.Seek(value);
                }).AddTo(this);
            
            hapPlayerView.forwardButton.onButtonAction
                .AsObservable()
                .Subscribe(_ =>
                {
                    // Jumps to 0.1 s before the end, e.g. 11.9 in a 12 s clip, so during forward
                    // play the wrap, and with it the reached-end event, follows a moment later.
                    hapController.Seek(hapController.seekTimeMax.Value - 0.1f);
                })
                .AddTo(this);
            
            hapController.OnPlayObservable
                .Subscribe(_ =>
                {
                    hapPlayerView.SetHapGUI(true);
                }).AddTo(this);
            
            hapController.OnStopObservable
                .Subscribe(_ =>
                {
                    hapPlayerView.SetHapGUI(false);
                }).AddTo(this);
            
            hapController.isPlayback
                .Subscribe(value =>
                {
                    // Setting isOn fires the toggle handler above, which writes the same value
                    // back; the property does not notify again, so the loop stops there.
                    hapPlayerView.playToggle.isOn = value;
                }).AddTo(this);

            hapController.seekTimeForView
                .Subscribe(value =>
                {
                    hapPlayerView.seekBar.SetValueWithoutNotify(value);
                    // Shows seconds with two decimals: 3.14159 reads "3.14".
                    hapPlayerView.timeText.text = value.ToString("F2");
                }).AddTo(this);
            
            hapController.seekTimeMax
                .Subscribe(value =>
                {
                    // The bar's range follows the clip duration reported by the controller's
                    // Update.
                    hapPlayerView.seekBar.maxValue = value;
                }).AddTo(this);
            
            hapPlayerView.crossfadeToggle.OnValueChangedAsObservable()
                .Subscribe(value =>
                {
                    hapCrossfadeLoop.isCrossfade.Value = value;
                }).AddTo(this);
            hapCrossfadeLoop.isCrossfade
                .Subscribe(value =>
                {
                    // Same round trip as the play toggle: the crossfade handler writes back the
                    // unchanged value and nothing more fires.
                    hapPlayerView.crossfadeToggle.isOn = value;
                }).AddTo(this);
            
            
            hapPlayerView.speedHalfButton.onButtonAction.AsObservable()
                .Subscribe(_ =>
                {
                    // Each speed button first locks the speed and turns sync off, then changes the
                    // speed.
                    hapPlaySpeedController.isLock.Value = true;
                    hapPlaySpeedController.isSync.Value = false;
                    hapPlaySpeedController.HalfSpeed();
                }).AddTo(this);

            hapPlayerView.speedDoubleButton.onButtonAction.AsObservable()
                .Subscribe(_ =>
                {
                    hapPlaySpeedController.isLock.Value = true;
                    hapPlaySpeedController.isSync.Value = false;
                    hapPlaySpeedController.DoubleSpeed();
                }).AddTo(this);
            
            hapPlayerView.speedResetButton.onButtonAction.AsObservable()
                .Subscribe(_ =>
                {
                    hapPlaySpeedController.isLock.Value = true;
                    hapPlaySpeedController.isSync.Value = false;
                    hapPlaySpeedController.currentSpeed.Value = 1;
                }).AddTo(this);
            
            hapPlayerView.speedBar.OnValueChangedAsObservable()
                .Subscribe(value =>
                {
                    // The bar only feeds barInputSpeed; the sync toggle handler applies it as the
                    // current speed when sync is switched off.
                    hapPlaySpeedController.barInputSpeed.Value = value;
                })
                .AddTo(this);
            hapPlayerView.beatMinusButton.onButtonAction
                .AsObservable()
                .Subscribe(_ =>
                {
                    // Beat stays within 1 to 64: minus from 1 and double from 64 both leave it
                    // unchanged.
                    hapPlaySpeedController.beat
                        .Value = Mathf.Clamp(hapPlaySpeedController.beat.Value - 1, 1, 64);
                }).AddTo(this);
            
            hapPlayerView.beatPlusButton.onButtonAction
                .AsObservable()
                .Subscribe(_ =>
                {
                    hapPlaySpeedController.beat
                        .Value = Mathf.Clamp(hapPlaySpeedController.beat.Value + 1, 1, 64);
                }).AddTo(this);
            
            hapPlayerView.beatHalfButton.onButtonAction
                .AsObservable()
                .Subscribe(_ =>
                {
                    hapPlaySpeedController.beat
                        .Value = Mathf.Clamp(hapPlaySpeedController.beat.Value / 2, 1, 64);
                }).AddTo(this);
            
            hapPlayerView.beatDoubleButton.onButtonAction
                .AsObservable()
                .Subscribe(_ =>
                {
                    hapPlaySpeedController.beat
                        .Value = Mathf.Clamp(hapPlaySpeedController.beat.Value * 2, 1, 64);
                }).AddTo(this);
            
            hapPlayerView.syncToggle.OnValueChangedAsObservable()
                .Subscribe(value =>
                {
                    // Sync and lock follow the toggle together.
                    hapPlaySpeedController.isSync.Value = value;
                    hapPlaySpeedController.isLock.Value = value;
                    
                    if (!value)
                    {
                        // Turning sync off restores the speed last chosen on the speed bar.
                        hapPlaySpeedController.currentSpeed.Value = hapPlaySpeedController.barInputSpeed.Value;
                    }
                }).AddTo(this);
            
            hapPlaySpeedController.beat
                .Subscribe(value =>
                {
                    hapPlayerView.beatText.text = value.ToString();
                }).AddTo(this);
            
            hapPlaySpeedController.currentSpeed
                .Subscribe(value =>
                {
                    // lockSlider mirrors the current speed and is only visible while the speed is
                    // locked.
                    hapPlayerView.lockSlider.value = value;
                    hapPlayerView.speedText.text = value.ToString("F2");
                })
                .AddTo(this);
            
            hapPlaySpeedController.isSync
                .Subscribe(value =>
                {
                    // Written without notify because the speed buttons set isSync to false; a
                    // notifying change would run the toggle handler, clear isLock and replace
                    // currentSpeed with the bar value, undoing the button.
                    hapPlayerView.syncToggle.SetIsOnWithoutNotify(value);
                })
                .AddTo(this);
            
            hapPlaySpeedController.isLock
                .Subscribe(value =>
                {
                    if (value)
                    {
                        hapPlayerView.LockSpeed();
                    }
                    else
                    {
                        hapPlayerView.UnlockSpeed();
                    }
                })
                .AddTo(this);
        }
    }
}
