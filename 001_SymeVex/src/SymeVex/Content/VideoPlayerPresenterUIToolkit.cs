/*
 * Routes a UI Toolkit media player panel to whichever of three playback back-ends (Hap, Unity
 * video, VLC) last started playing, and keeps the panel in sync with that back-end. Init must run
 * first: it wires the permanent view-to-model subscriptions and the seek-bar overlay, then listens
 * for play and stop events that call SwitchTo. SwitchTo records the active back-end in
 * currentPlayer and rebuilds the model-to-view bindings in modelToViewSub. Every view input
 * handler branches on currentPlayer, so while it is None, transport and speed controls do nothing.
 * Loop and hot-cue controls bypass currentPlayer and go straight to the shared contentPlayer.
 */
using UnityEngine;
using UnityEngine.UIElements;
using UniRx;
using SymeVex.UIToolkit;

namespace SymeVex.Content
{
    public class VideoPlayerPresenterUIToolkit : MonoBehaviour, SymeVex.UIToolkit.IUIToolkitInitializable
    {
        [SerializeField]
        private HapPlayerViewUIToolkit playerView;

        [Header("Common")]
        [SerializeField]
        private ContentPlayer contentPlayer;

        [Header("Hap")]
        [SerializeField]
        private HapController hapController;
        [SerializeField]
        private HapPlaySpeedController hapSpeedController;
        [SerializeField]
        private HapCrossfadeLoop hapCrossfadeLoop;

        [Header("UnityVideo")]
        [SerializeField]
        private UnityVideoController videoController;
        [SerializeField]
        private UnityVideoPlaySpeedController videoSpeedController;
        [SerializeField]
        private UnityVideoCrossfadeLoop videoCrossfadeLoop;

        [Header("VLC")]
        [SerializeField]
        private VLCController vlcController;
        [SerializeField]
        private VLCPlaySpeedController vlcSpeedController;
        [SerializeField]
        private VLCCrossfadeLoop vlcCrossfadeLoop;

        /// <summary>
        /// Selects which back-end the view's inputs and displayed state belong to; None means no
        /// back-end is bound.
        /// </summary>
        private enum ActivePlayer { None, Hap, Video, VLC }
        private ActivePlayer currentPlayer = ActivePlayer.None;

        /// <summary>
        /// Holds only the model-to-view bindings of the active back-end, so SwitchTo can drop them
        /// all at once; the view-to-model subscriptions are tied to this component instead.
        /// </summary>
        private CompositeDisposable modelToViewSub = new CompositeDisposable();

        /// <summary>
        /// Entry point through the toolkit's init interface; the three play/stop observables must
        /// be non-null here because they are subscribed without checks.
        /// </summary>
        public void Init()
        {
            SetupViewToModel();
            AttachSeekOverlay();

            // Whichever back-end emits play becomes the active one, even if another was already
            // playing; the later event wins.
            hapController.OnPlayObservable.Subscribe(_ => SwitchTo(ActivePlayer.Hap)).AddTo(this);
            videoController.OnPlayObservable.Subscribe(_ => SwitchTo(ActivePlayer.Video)).AddTo(this);
            vlcController.OnPlayObservable.Subscribe(_ => SwitchTo(ActivePlayer.VLC)).AddTo(this);

            // A stop only unbinds the view when it comes from the active back-end, so a background
            // player stopping cannot detach the view from the one in use.
            hapController.OnStopObservable.Subscribe(_ =>
            {
                if (currentPlayer == ActivePlayer.Hap)
                    SwitchTo(ActivePlayer.None);
            }).AddTo(this);

            videoController.OnStopObservable.Subscribe(_ =>
            {
                if (currentPlayer == ActivePlayer.Video)
                    SwitchTo(ActivePlayer.None);
            }).AddTo(this);
            vlcController.OnStopObservable.Subscribe(_ =>
            {
                if (currentPlayer == ActivePlayer.VLC)
                    SwitchTo(ActivePlayer.None);
            }).AddTo(this);
        }

        /// <summary>
        /// Subscribes once to every view control; each handler picks the target back-end at call
        /// time from currentPlayer, so these do not need rebinding on a switch.
        /// </summary>
        private void SetupViewToModel()
        {
            playerView.playToggle.Subscribe(value =>
            {
                if (currentPlayer == ActivePlayer.Hap) hapController.isPlayback.Value = value;
                else if (currentPlayer == ActivePlayer.Video) videoController.isPlayback.Value = value;
                else if (currentPlayer == ActivePlayer.VLC) vlcController.isPlayback.Value = value;
            }).AddTo(this);

            // Hap and VLC seek by time, while the Unity video back-end seeks by frame, so the
            // slider value is cast to a whole frame count for it.
            playerView.seekSlider.Subscribe(value =>
            {
                if (currentPlayer == ActivePlayer.Hap) hapController.Seek(value);
                else if (currentPlayer == ActivePlayer.Video) videoController.Seek((long)value);
                else if (currentPlayer == ActivePlayer.VLC) vlcController.Seek(value);
            }).AddTo(this);

            playerView.backwardButton.Subscribe(_ =>
            {
                if (currentPlayer == ActivePlayer.Hap) hapController.Seek(0);
                else if (currentPlayer == ActivePlayer.Video) videoController.Seek(0);
                else if (currentPlayer == ActivePlayer.VLC) vlcController.Seek(0);
            }).AddTo(this);

            // Jumps just short of the end rather than onto it: with seekTimeMax 12.5 Hap and VLC
            // seek to 12.4, and with seekFrameMax 300 the video back-end seeks to frame 299.
            playerView.forwardButton.Subscribe(_ =>
            {
                if (currentPlayer == ActivePlayer.Hap) hapController.Seek(hapController.seekTimeMax.Value - 0.1f);
                else if (currentPlayer == ActivePlayer.Video) videoController.Seek((long)videoController.seekFrameMax.Value - 1L);
                else if (currentPlayer == ActivePlayer.VLC) vlcController.Seek(vlcController.seekTimeMax.Value - 0.1f);
            }).AddTo(this);

            // All three fixed-speed buttons first lock the speed and turn sync off, so the manual
            // change is not overridden by sync; only then is the speed changed.
            playerView.speedHalfButton.Subscribe(_ =>
            {
                if (currentPlayer == ActivePlayer.Hap) { hapSpeedController.isLock.Value = true; hapSpeedController.isSync.Value = false; hapSpeedController.HalfSpeed(); }
                else if (currentPlayer == ActivePlayer.Video) { videoSpeedController.isLock.Value = true; videoSpeedController.isSync.Value = false; videoSpeedController.HalfSpeed(); }
                else if (currentPlayer == ActivePlayer.VLC) { vlcSpeedController.isLock.Value = true; vlcSpeedController.isSync.Value = false; vlcSpeedController.HalfSpeed(); }
            }).AddTo(this);

            playerView.speedDoubleButton.Subscribe(_ =>
            {
                if (currentPlayer == ActivePlayer.Hap) { hapSpeedController.isLock.Value = true; hapSpeedController.isSync.Value = false; hapSpeedController.DoubleSpeed(); }
                else if (currentPlayer == ActivePlayer.Video) { videoSpeedController.isLock.Value = true; videoSpeedController.isSync.Value = false; videoSpeedController.DoubleSpeed(); }
                else if (currentPlayer == ActivePlayer.VLC) { vlcSpeedController.isLock.Value = true; vlcSpeedController.isSync.Value = false; vlcSpeedController.DoubleSpeed(); }
            }).AddTo(this);

            playerView.speedResetButton.Subscribe(_ =>
            {
                if (currentPlayer == ActivePlayer.Hap) { hapSpeedController.isLock.Value = true; hapSpeedController.isSync.Value = false; hapSpeedController.currentSpeed.Value = 1.0f; }
                else if (currentPlayer == ActivePlayer.Video) { videoSpeedController.isLock.Value = true; videoSpeedController.isSync.Value = false; videoSpeedController.currentSpeed.Value = 1.0f; }
                else if (currentPlayer == ActivePlayer.VLC) { vlcSpeedController.isLock.Value = true; vlcSpeedController.isSync.Value = false; vlcSpeedController.currentSpeed.Value = 1.0f; }
            }).AddTo(this);

            // The speed bar only sets the requested bar speed; it does not write currentSpeed
            // itself.
            playerView.speedBar.Subscribe(value =>
            {
                if (currentPlayer == ActivePlayer.Hap) hapSpeedController.barInputSpeed.Value = value;
                else if (currentPlayer == ActivePlayer.Video) videoSpeedController.barInputSpeed.Value = value;
                else if (currentPlayer == ActivePlayer.VLC) vlcSpeedController.barInputSpeed.Value = value;
            }).AddTo(this);

            // Beat edits stay within 1 to 64: a beat of 1 minus one becomes 0 and clamps back to
            // 1.
            playerView.beatMinusButton.Subscribe(_ =>
            {
                if (currentPlayer == ActivePlayer.Hap) hapSpeedController.beat.Value = Mathf.Clamp(hapSpeedController.beat.Value - 1, 1, 64);
                else if (currentPlayer == ActivePlayer.Video) videoSpeedController.beat.Value = Mathf.Clamp(videoSpeedController.beat.Value - 1, 1, 64);
                else if (currentPlayer == ActivePlayer.VLC) vlcSpeedController.beat.Value = Mathf.Clamp(vlcSpeedController.beat.Value - 1, 1, 64);
            }).AddTo(this);

            playerView.beatPlusButton.Subscribe(_ =>
            {
                if (currentPlayer == ActivePlayer.Hap) hapSpeedController.beat.Value = Mathf.Clamp(hapSpeedController.beat.Value + 1, 1, 64);
                else if (currentPlayer == ActivePlayer.Video) videoSpeedController.beat.Value = Mathf.Clamp(videoSpeedController.beat.Value + 1, 1, 64);
                else if (currentPlayer == ActivePlayer.VLC) vlcSpeedController.beat.Value = Mathf.Clamp(vlcSpeedController.beat.Value + 1, 1, 64);
            }).AddTo(this);

            playerView.beatHalfButton.Subscribe(_ =>
            {
                if (currentPlayer == ActivePlayer.Hap) hapSpeedController.beat.Value = Mathf.Clamp(hapSpeedController.beat.Value / 2, 1, 64);
                else if (currentPlayer == ActivePlayer.Video) videoSpeedController.beat.Value = Mathf.Clamp(videoSpeedController.beat.Value / 2, 1, 64);
                else if (currentPlayer == ActivePlayer.VLC) vlcSpeedController.beat.Value = Mathf.Clamp(vlcSpeedController.beat.Value / 2, 1, 64);
            }).AddTo(this);

            // Doubling 64 gives 128, which clamps to 64, so repeated presses stop at the top of
            // the range.
            playerView.beatDoubleButton.Subscribe(_ =>
            {
                if (currentPlayer == ActivePlayer.Hap) hapSpeedController.beat.Value = Mathf.Clamp(hapSpeedController.beat.Value * 2, 1, 64);
                else if (currentPlayer == ActivePlayer.Video) videoSpeedController.beat.Value = Mathf.Clamp(videoSpeedController.beat.Value * 2, 1, 64);
                else if (currentPlayer == ActivePlayer.VLC) vlcSpeedController.beat.Value = Mathf.Clamp(vlcSpeedController.beat.Value * 2, 1, 64);
            }).AddTo(this);

            // Sync and lock always move together here; turning sync off also applies the bar's
            // requested speed, so playback resumes at the speed shown on the bar.
            playerView.syncToggle.Subscribe(value =>
            {
                if (currentPlayer == ActivePlayer.Hap)
                {
                    hapSpeedController.isSync.Value = value;
                    hapSpeedController.isLock.Value = value;
                    if (!value) hapSpeedController.currentSpeed.Value = hapSpeedController.barInputSpeed.Value;
                }
                else if (currentPlayer == ActivePlayer.Video)
                {
                    videoSpeedController.isSync.Value = value;
                    videoSpeedController.isLock.Value = value;
                    if (!value) videoSpeedController.currentSpeed.Value = videoSpeedController.barInputSpeed.Value;
                }
                else if (currentPlayer == ActivePlayer.VLC)
                {
                    vlcSpeedController.isSync.Value = value;
                    vlcSpeedController.isLock.Value = value;
                    if (!value) vlcSpeedController.currentSpeed.Value = vlcSpeedController.barInputSpeed.Value;
                }
            }).AddTo(this);

            playerView.crossfadeToggle.Subscribe(value =>
            {
                if (currentPlayer == ActivePlayer.Hap) hapCrossfadeLoop.isCrossfade.Value = value;
                else if (currentPlayer == ActivePlayer.Video) videoCrossfadeLoop.isCrossfade.Value = value;
                else if (currentPlayer == ActivePlayer.VLC) vlcCrossfadeLoop.isCrossfade.Value = value;
            }).AddTo(this);

            // Loop in and out mark at the shared content player's current position, independent of
            // which back-end is active, and do nothing without a content player.
            playerView.loopInButton.Subscribe(_ =>
            {
                if (contentPlayer != null) contentPlayer.MarkLoopStartHere();
            }).AddTo(this);
            playerView.loopOutButton.Subscribe(_ =>
            {
                if (contentPlayer != null) contentPlayer.MarkLoopEndHere();
            }).AddTo(this);

            // The loop range is read as x = start and y = end, with negative meaning unset.
            if (contentPlayer != null)
            {
                contentPlayer.LoopRange.Subscribe(range =>
                {
                    // In lights while a start exists but no end does, e.g. (2.0, -1); out lights
                    // once end is past start, e.g. (2.0, 5.0) lights out but not in; (-1, -1)
                    // lights neither.
                    bool inActive = range.x >= 0f && range.y < 0f;
                    bool outActive = range.x >= 0f && range.y > range.x;
                    playerView.LoopInButtonElement.style.backgroundColor =
                        inActive ? LoopLitColor : LoopIdleColor;
                    playerView.LoopOutButtonElement.style.backgroundColor =
                        outActive ? LoopLitColor : LoopIdleColor;
                }).AddTo(this);
            }
            // Runs last, after the loop buttons are wired, and only adds hot-cue handling when
            // both the content player and the pad list exist.
            SetupHotCuePads();
        }

        /// <summary>
        /// Gives each hot-cue pad three behaviours: press fires the cue, right-click clears it, and
        /// the pad's colour follows whether the cue is set.
        /// </summary>
        private void SetupHotCuePads()
        {
            if (contentPlayer == null || playerView.hotCueButtons == null) return;

            // The loop bound is hotCueButtons, so HotCueButtonElements and
            // CuePointOverlay.HotCueColors must hold at least as many entries.
            for (int i = 0; i < playerView.hotCueButtons.Length; i++)
            {
                // Copies the loop variable so every lambda below keeps its own pad index instead
                // of sharing one.
                int index = i;
                LayerButton element = playerView.HotCueButtonElements[index];
                if (element == null || playerView.hotCueButtons[index] == null) continue;

                playerView.hotCueButtons[index]
                    .Subscribe(_ => contentPlayer.FireHotCue(index))
                    .AddTo(this);

                element.RegisterCallback<MouseDownEvent>(evt =>
                {
                    // Mouse button 1 is the right button; other buttons fall through to the pad's
                    // normal press handling.
                    if (evt.button != 1) return;
                    contentPlayer.ClearHotCue(index);
                    // Stops the right-click here so it does not also reach handlers further up the
                    // element tree.
                    evt.StopPropagation();
                }, TrickleDown.NoTrickleDown);

                // A cue position of 0 or more means set and shows that pad's cue colour; a
                // negative position means cleared and shows the idle colour.
                contentPlayer.ObserveHotCue(index)
                    .Subscribe(pos =>
                        element.style.backgroundColor =
                            pos >= 0f ? CuePointOverlay.HotCueColors[index] : LoopIdleColor)
                    .AddTo(this);
            }
        }

        /// <summary>
        /// 再生中のプレイヤーが移動しているシークバーについているキューポイント群。Overlay扱い。
        /// </summary>
        private void AttachSeekOverlay()
        {
            // seekOverlay doubles as an already-attached flag, so calling this again cannot add a
            // second overlay or duplicate subscriptions.
            if (seekOverlay != null) return;
            if (contentPlayer == null) return;

            SynapseSlider slider = playerView.SeekSliderElement;
            if (slider == null) return;

            seekOverlay = new CuePointOverlay();
            // The overlay is added as a child of the seek slider so it draws on top of the bar it
            // marks.
            slider.Add(seekOverlay);

            contentPlayer.LoopRange
                .Subscribe(range => seekOverlay.SetLoopRange(range))
                .AddTo(this);

            // The overlay tracks exactly eight hot cues, 0 to 7, regardless of how many pads the
            // view has.
            for (int i = 0; i < 8; i++)
            {
                int index = i;
                contentPlayer.ObserveHotCue(index)
                    .Subscribe(pos => seekOverlay.SetHotCue(index, pos))
                    .AddTo(this);
            }
        }

        /// <summary>
        /// Null until AttachSeekOverlay succeeds; stays null when there is no content player or
        /// seek slider.
        /// </summary>
        private CuePointOverlay seekOverlay;

        /// <summary>
        /// Dark grey with equal channels, shared by unlit loop buttons and cleared hot-cue pads.
        /// </summary>
        private static readonly Color LoopIdleColor = new Color(0.17254902f, 0.17254902f, 0.17254902f);
        private static readonly Color LoopLitColor = new Color(0.95f, 0.75f, 0.2f);

        /// <summary>
        /// Clears the old bindings before setting the new player and binding it, so no stale
        /// subscription from the previous back-end keeps writing into the view. Passing None just
        /// clears.
        /// </summary>
        private void SwitchTo(ActivePlayer player)
        {
            modelToViewSub.Clear();
            currentPlayer = player;

            if (player == ActivePlayer.Hap)
                BindHapToView();

            if (player == ActivePlayer.Video)
                BindVideoToView();

            if (player == ActivePlayer.VLC)
                BindVLCToView();
        }

        /// <summary>
        /// Mirrors Hap state into the view: play state, seek position and range in seconds,
        /// crossfade, beat, speed, sync and lock.
        /// </summary>
        private void BindHapToView()
        {
            hapController.isPlayback
                .Subscribe(v => playerView.playToggle.Value = v)
                .AddTo(modelToViewSub);

            hapController.seekTimeForView
                .Subscribe(v =>
                {
                    // Writes the slider without raising its change notification, so playback
                    // progress is not sent back to the controller as a user seek.
                    playerView.SeekSliderElement.SetValueWithoutNotify(v);
                    playerView.timeText.Value = v.ToString("F2");
                })
                .AddTo(modelToViewSub);
            hapController.seekTimeMax
                .Subscribe(v => playerView.SeekSliderElement.MaxValue = v)
                .AddTo(modelToViewSub);

            hapCrossfadeLoop.isCrossfade
                .Subscribe(v => playerView.crossfadeToggle.Value = v)
                .AddTo(modelToViewSub);

            // Beat shows as plain text without formatting, while speed and time use two decimals.
            hapSpeedController.beat.Subscribe(v => playerView.beatText.Value = v.ToString()).AddTo(modelToViewSub);

            hapSpeedController.currentSpeed
                .Subscribe(v =>
                {
                    // Speed goes to the soft-takeover value rather than straight to the speed bar.
                    playerView.softTakeOverSliderValue.Value = v;
                    playerView.speedText.Value = v.ToString("F2");
                })
                .AddTo(modelToViewSub);

            hapSpeedController.isSync
                .Subscribe(v => playerView.syncToggle.Value = v)
                .AddTo(modelToViewSub);

            // Lock state decides whether the view's speed control is locked or unlocked.
            hapSpeedController.isLock
                .Subscribe(v => { if (v) playerView.LockSpeed(); else playerView.UnlockSpeed(); })
                .AddTo(modelToViewSub);
        }

        /// <summary>
        /// Same bindings as Hap, but the seek slider runs in frames, from seekFrameForView up to
        /// seekFrameMax.
        /// </summary>
        private void BindVideoToView()
        {
            videoController.isPlayback
                .Subscribe(v => playerView.playToggle.Value = v)
                .AddTo(modelToViewSub);

            videoController.seekFrameForView
                .Subscribe(v =>
                {
                    playerView.SeekSliderElement.SetValueWithoutNotify(v);
                    // The label shows the controller's current time in seconds, not the frame
                    // number the slider is using.
                    playerView.timeText.Value = videoController.CurrentTime.ToString("F2");
                })
                .AddTo(modelToViewSub);
            videoController.seekFrameMax
                .Subscribe(v => playerView.SeekSliderElement.MaxValue = v)
                .AddTo(modelToViewSub);

            videoCrossfadeLoop.isCrossfade
                .Subscribe(v => playerView.crossfadeToggle.Value = v)
                .AddTo(modelToViewSub);

            videoSpeedController.beat.Subscribe(v => playerView.beatText.Value = v.ToString()).AddTo(modelToViewSub);

            videoSpeedController.currentSpeed
                .Subscribe(v =>
                {
                    playerView.softTakeOverSliderValue.Value = v;
                    playerView.speedText.Value = v.ToString("F2");
                })
                .AddTo(modelToViewSub);

            videoSpeedController.isSync
                .Subscribe(v => playerView.syncToggle.Value = v)
                .AddTo(modelToViewSub);

            videoSpeedController.isLock
                .Subscribe(v => { if (v) playerView.LockSpeed(); else playerView.UnlockSpeed(); })
                .AddTo(modelToViewSub);
        }

        /// <summary>
        /// Same bindings as Hap; VLC also seeks and reports by time, so the slider and label both
        /// use seconds.
        /// </summary>
        private void BindVLCToView()
        {
            vlcController.isPlayback
                .Subscribe(v => playerView.playToggle.Value = v)
                .AddTo(modelToViewSub);

            vlcController.seekTimeForView
                .Subscribe(v =>
                {
                    playerView.SeekSliderElement.SetValueWithoutNotify(v);
                    playerView.timeText.Value = v.ToString("F2");
                })
                .AddTo(modelToViewSub);
            vlcController.seekTimeMax
                .Subscribe(v => playerView.SeekSliderElement.MaxValue = v)
                .AddTo(modelToViewSub);

            vlcCrossfadeLoop.isCrossfade
                .Subscribe(v => playerView.crossfadeToggle.Value = v)
                .AddTo(modelToViewSub);

            vlcSpeedController.beat.Subscribe(v => playerView.beatText.Value = v.ToString()).AddTo(modelToViewSub);

            vlcSpeedController.currentSpeed
                .Subscribe(v =>
                {
                    playerView.softTakeOverSliderValue.Value = v;
                    playerView.speedText.Value = v.ToString("F2");
                })
                .AddTo(modelToViewSub);

            vlcSpeedController.isSync
                .Subscribe(v => playerView.syncToggle.Value = v)
                .AddTo(modelToViewSub);

            vlcSpeedController.isLock
                .Subscribe(v => { if (v) playerView.LockSpeed(); else playerView.UnlockSpeed(); })
                .AddTo(modelToViewSub);
        }

        /// <summary>
        /// Only the active back-end's bindings need disposing here; the subscriptions added with
        /// AddTo(this) already end when this component is destroyed.
        /// </summary>
        private void OnDestroy()
        {
            modelToViewSub?.Dispose();
        }
    }
}
