/*
 * Connects the controls on UnityVideoPlayerView to the video controller, the crossfade loop and
 * the speed controller, in both directions, all inside Start. UI events write reactive properties
 * or call methods, and those properties write back into the widgets. Where a widget's own change
 * event would feed back into the source, the code uses SetValueWithoutNotify and
 * SetIsOnWithoutNotify. The speed buttons turn on lock and turn off sync before changing the
 * speed, and the beat buttons keep beat within 1 to 64.
 */
using UniRx;
using UnityEngine;

namespace SymeVex.Content
{
    /// <summary>
    /// ビデオプレイヤーに見た目を適用
    /// </summary>
    public class UnityVideoPlayerPresenter : MonoBehaviour
    {
        /// <summary>
        /// 動画コントローラ
        /// </summary>
        [SerializeField]
        private UnityVideoController unityVideoController;

        /// <summary>
        /// 動画ループコントローラ
        /// </summary>
        [SerializeField]
        private UnityVideoCrossfadeLoop unityVideoCrossfadeLoop;

        /// <summary>
        /// 再生速度コントローラ
        /// </summary>
        [SerializeField]
        private UnityVideoPlaySpeedController unityVideoPlaySpeedController;

        /// <summary>
        /// プレイヤーのGUI
        /// </summary>
        [SerializeField]
        private UnityVideoPlayerView unityVideoPlayerView;

        private void Start()
        {
            // Two-way with the isPlayback subscription below. Setting Toggle.isOn fires only on a
            // real change, and ReactiveProperty skips equal values, so the pair settles.
            unityVideoPlayerView.playToggle.OnValueChangedAsObservable().Subscribe(value =>
            {
                unityVideoController.isPlayback.Value = value;
            }).AddTo(this);

            // シークバーを操作中かをコントローラへ伝える
            unityVideoPlayerView.sliderPointChecker.IsSeekBarUsedObservable.Subscribe(value =>
            {
                // While true, the controller's Update stops overwriting the seek value and time.
                unityVideoController.isSeekBarUsed.Value = value;
            }).AddTo(this);

            // 再生ヘッドを先頭に戻す
            unityVideoPlayerView.backwardButton.onButtonAction.AsObservable().Subscribe(_ =>
            {
                unityVideoController.Seek(0);
            }).AddTo(this);

            // シークバー操作
            unityVideoPlayerView.seekBar.OnValueChangedAsObservable().Subscribe((value) =>
            {
                // The slider value is truncated to a frame index, so 120.7 seeks to frame 120.
                unityVideoController.Seek((long)value);
            }).AddTo(this);

            // 再生ヘッドを最後のフレームへ飛ばす
            unityVideoPlayerView.forwardButton.onButtonAction.AsObservable().Subscribe(_ =>
            {
                // frameCount − 1 is the last frame index; with 300 frames this seeks to frame 299.
                unityVideoController.Seek((long)unityVideoController.seekFrameMax.Value - 1);
            }).AddTo(this);

            unityVideoController.OnPlayObservable.Subscribe(_ =>
            {
                // SetHapGUI is called with true after each successful Play and with false on Stop.
                unityVideoPlayerView.SetHapGUI(true);
            }).AddTo(this);

            unityVideoController.OnStopObservable.Subscribe(_ =>
            {
                unityVideoPlayerView.SetHapGUI(false);

            }).AddTo(this);

            // 再生状態の受け取り
            unityVideoController.isPlayback.Subscribe(value =>
            {
                unityVideoPlayerView.playToggle.isOn = value;
            }).AddTo(this);

            // シークバーの値と再生時間の表示
            unityVideoController.seekFrameForView.Subscribe(value =>
            {
                // Without notify, the per-frame position update would fire the seek-bar
                // subscription above and seek every frame.
                unityVideoPlayerView.seekBar.SetValueWithoutNotify(value);

                // Shown with two decimals, so 3.456 is displayed as 3.46.
                unityVideoPlayerView.timeText.text = unityVideoController.CurrentTime.ToString("F2");
            }).AddTo(this);

            // シークバーの最大値反映 (frameCount 確定後)
            unityVideoController.seekFrameMax.Subscribe(value =>
            {
                unityVideoPlayerView.seekBar.maxValue = value;
            }).AddTo(this);

            // クロスフェード切り替え
            unityVideoPlayerView.crossfadeToggle.OnValueChangedAsObservable().Subscribe(value =>
            {
                // Two-way with the next subscription; isOn notifies only on change, so there is no
                // endless loop.
                unityVideoCrossfadeLoop.isCrossfade.Value = value;
            }).AddTo(this);

            // ループコントローラ側からの ON/OFF を UI トグルに反映
            unityVideoCrossfadeLoop.isCrossfade.Subscribe(value =>
            {
                unityVideoPlayerView.crossfadeToggle.isOn = value;
            }).AddTo(this);

            unityVideoPlayerView.speedHalfButton.onButtonAction.AsObservable().Subscribe(_ =>
            {
                // スピード操作を優先させるためロックしてしまう
                unityVideoPlaySpeedController.isLock.Value = true;
                // Each speed button sets lock on and sync off before acting. The isLock
                // subscription below then calls LockSpeed on the view, and isSync is mirrored to
                // the toggle without notify.
                unityVideoPlaySpeedController.isSync.Value = false;
                unityVideoPlaySpeedController.HalfSpeed();

            }).AddTo(this);

            unityVideoPlayerView.speedDoubleButton.onButtonAction.AsObservable().Subscribe(_ =>
            {
                // スピード操作を優先させるためロックしてしまう
                unityVideoPlaySpeedController.isLock.Value = true;
                unityVideoPlaySpeedController.isSync.Value = false;
                unityVideoPlaySpeedController.DoubleSpeed();

            }).AddTo(this);

            unityVideoPlayerView.speedResetButton.onButtonAction.AsObservable().Subscribe(_ =>
            {
                // スピード操作を優先させるためロックしてしまう
                unityVideoPlaySpeedController.isLock.Value = true;
                unityVideoPlaySpeedController.isSync.Value = false;
                // Reset writes currentSpeed directly instead of going through the speed bar.
                unityVideoPlaySpeedController.currentSpeed.Value = 1f;

            }).AddTo(this);

            unityVideoPlayerView.speedBar.OnValueChangedAsObservable().Subscribe(value =>
            {
                // The bar writes only barInputSpeed; the sync toggle copies it into currentSpeed
                // when sync is turned off.
                unityVideoPlaySpeedController.barInputSpeed.Value = value;
            }).AddTo(this);

            unityVideoPlayerView.beatMinusButton.onButtonAction.AsObservable().Subscribe(_ =>
            {
                // Clamped to 1..64, so 1 − 1 stays 1, and in the double handler 40 × 2 becomes 64.
                unityVideoPlaySpeedController.beat.Value = Mathf.Clamp(unityVideoPlaySpeedController.beat.Value - 1, 1, 64);

            }).AddTo(this);

            unityVideoPlayerView.beatPlusButton.onButtonAction.AsObservable().Subscribe(_ =>
            {
                unityVideoPlaySpeedController.beat.Value = Mathf.Clamp(unityVideoPlaySpeedController.beat.Value + 1, 1, 64);

            }).AddTo(this);

            unityVideoPlayerView.beatHalfButton.onButtonAction.AsObservable().Subscribe(_ =>
            {
                unityVideoPlaySpeedController.beat.Value = Mathf.Clamp(unityVideoPlaySpeedController.beat.Value / 2, 1, 64);

            }).AddTo(this);

            unityVideoPlayerView.beatDoubleButton.onButtonAction.AsObservable().Subscribe(_ =>
            {
                unityVideoPlaySpeedController.beat.Value = Mathf.Clamp(unityVideoPlaySpeedController.beat.Value * 2, 1, 64);

            }).AddTo(this);

            unityVideoPlayerView.syncToggle.OnValueChangedAsObservable().Subscribe(value =>
            {
                // Sync and lock are set together. Turning sync off resumes from the bar's speed.
                unityVideoPlaySpeedController.isSync.Value = value;
                unityVideoPlaySpeedController.isLock.Value = value;
                if(value == false)
                {
                    // 同期を解除したら、バー側の速度から再開する
                    unityVideoPlaySpeedController.currentSpeed.Value = unityVideoPlaySpeedController.barInputSpeed.Value;
                }
            }).AddTo(this);

            // コントローラからパネルに反映させる
#region SetView

            // BEATの表示
            unityVideoPlaySpeedController.beat.Subscribe(value =>
            {
                unityVideoPlayerView.beatText.text = value.ToString();
            }).AddTo(this);
            
            // SPEEDの表示
            unityVideoPlaySpeedController.currentSpeed.Subscribe(value =>
            {
                // Speed is shown with two decimals, so 1.5 reads "1.50".
                unityVideoPlayerView.lockSlider.value  = value;
                unityVideoPlayerView.speedText.text = value.ToString("F2");
            }).AddTo(this);

            unityVideoPlaySpeedController.isSync.Subscribe(value =>
            {
                // Without notify, sync changes made by the speed buttons do not fire the toggle
                // handler, which would also reset lock and speed.
                unityVideoPlayerView.syncToggle.SetIsOnWithoutNotify(value);

            }).AddTo(this);

            unityVideoPlaySpeedController.isLock.Subscribe(value =>
            {
                // The lock state chooses between LockSpeed and UnlockSpeed on the view.
                if(value == true)
                {
                    unityVideoPlayerView.LockSpeed();
                }
                else
                {
                    unityVideoPlayerView.UnlockSpeed();
                }
            }).AddTo(this);

            #endregion

        }
    }
}
