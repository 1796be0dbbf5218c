/*
 * Binds the player window's UI Toolkit controls to reactive streams and properties that other code
 * can observe or set. Init looks up each control by name in layerViewCommon.Content.window and
 * stores the element in a public property. It then wraps each one: buttons are exposed through
 * their OnClick observables, toggles and sliders through ReactiveProperty values, and the seek and
 * speed sliders also through label-text properties. All of these public fields stay null until
 * Init has run, so consumers can subscribe only after it. LockSpeed and UnlockSpeed only switch
 * the visibility of the soft takeover slider.
 */
using SymeVex.UIToolkit;
using UnityEngine;
using UnityEngine.UIElements;
using UniRx;
using System;

namespace SymeVex.Content
{
    public class HapPlayerViewUIToolkit : MonoBehaviour, IUIToolkitInitializable
    {
        /// <summary>
        /// Init reads Content.window from this reference, so the reference and its content must be
        /// ready before Init runs.
        /// </summary>
        [SerializeField] public LayerViewCommonUIToolkit layerViewCommon;
        //コントロールUI
        public ImageToggle PlayToggleElement { get; private set; }
        /// <summary>
        /// This property and the other element properties are set only by Init. Each holds null
        /// when its queried name is absent from the window.
        /// </summary>
        public LayerButton BackwardButtonElement { get; private set; }
        public SynapseSlider SeekSliderElement { get; private set; }
        public LayerButton ForwardButtonElement { get; private set; }
        public LayerButton SpeedHalfButtonElement { get; private set; }
        public LayerButton SpeedResetButtonElement { get; private set; }
        public LayerButton SpeedDoubleButtonElement { get; private set; }
        public SynapseSlider SpeedSliderElement { get; private set; }
        public SynapseSlider SoftTakeOverSliderElement { get; private set; }
        public ImageToggle CrossfadeToggleElement { get; private set; }
        public LayerButton LoopInButtonElement { get; private set; }
        public LayerButton LoopOutButtonElement { get; private set; }
        /// <summary>
        /// Eight slots, one per hot cue, indexed the same way as hotCueButtons. A slot is null when
        /// its button was not found.
        /// </summary>
        public LayerButton[] HotCueButtonElements { get; private set; }
        public LayerButton BeatMinusButtonElement { get; private set; }
        public LayerButton BeatPlusButtonElement { get; private set; }
        public LayerButton BeatHalfButtonElement { get; private set; }
        public LayerButton BeatDoubleButtonElement { get; private set; }
        public ImageToggle SyncToggleElement { get; private set; }

        //コントロールUI
        public ReactiveProperty<bool> playToggle;
        public IObservable<Unit> backwardButton;
        public ReactiveProperty<float> seekSlider;
        public IObservable<Unit> forwardButton;
        /// <summary>
        /// Fed by the seek slider's label text rather than by a separate text element.
        /// </summary>
        public ReactiveProperty<string> timeText;
        public IObservable<Unit> speedHalfButton;
        public IObservable<Unit> speedResetButton;
        public IObservable<Unit> speedDoubleButton;
        public ReactiveProperty<float> speedBar;
        /// <summary>
        /// Label text of the speed slider, paired with speedBar, which carries its value.
        /// </summary>
        public ReactiveProperty<string> speedText;
        public ReactiveProperty<float> softTakeOverSliderValue;
        public ReactiveProperty<bool> crossfadeToggle;
        public IObservable<Unit> loopInButton;
        public IObservable<Unit> loopOutButton;
        /// <summary>
        /// Slots can be null for hot cue buttons that were not found, so each slot needs a check
        /// before subscribing.
        /// </summary>
        public IObservable<Unit>[] hotCueButtons;
        public IObservable<Unit> beatMinusButton;
        public IObservable<Unit> beatPlusButton;
        public IObservable<Unit> beatHalfButton;
        public IObservable<Unit> beatDoubleButton;
        /// <summary>
        /// Built from a SquareText named BeatText, the only control here that has no element
        /// property.
        /// </summary>
        public ReactiveProperty<string> beatText;
        public ReactiveProperty<bool> syncToggle;

        public void Init()
        {
            var viewContent = layerViewCommon.Content;
            //コントロールUI
            PlayToggleElement = viewContent.window.Q<ImageToggle>("PlayToggle");
            BackwardButtonElement = viewContent.window.Q<LayerButton>("BackwardButton");
            SeekSliderElement = viewContent.window.Q<SynapseSlider>("SeekSlider");
            ForwardButtonElement = viewContent.window.Q<LayerButton>("FowardButton");
            SpeedHalfButtonElement = viewContent.window.Q<LayerButton>("SpeedHalfButton");
            SpeedResetButtonElement = viewContent.window.Q<LayerButton>("SpeedResetButton");
            SpeedDoubleButtonElement = viewContent.window.Q<LayerButton>("SpeedDoubleButton");
            SpeedSliderElement = viewContent.window.Q<SynapseSlider>("SpeedSlider");
            SoftTakeOverSliderElement = viewContent.window.Q<SynapseSlider>("SoftTakeOverSlider");
            CrossfadeToggleElement = viewContent.window.Q<ImageToggle>("CrossfadeToggle");
            LoopInButtonElement = viewContent.window.Q<LayerButton>("LoopInButton");
            LoopOutButtonElement = viewContent.window.Q<LayerButton>("LoopOutButton");
            // Eight hot cue slots, so CuePointOverlay.HotCueLabels must hold at least eight
            // entries or the loop indexes past its end.
            HotCueButtonElements = new LayerButton[8];
            hotCueButtons = new IObservable<Unit>[8];
            for (var hotCueIndex = 0; hotCueIndex < HotCueButtonElements.Length; hotCueIndex++)
            {
                // Element names are built as "HotCue" + label + "Button"; for example, a label X
                // gives HotCueXButton.
                var hotCueButton = viewContent.window.Q<LayerButton>("HotCue" + CuePointOverlay.HotCueLabels[hotCueIndex] + "Button");
                HotCueButtonElements[hotCueIndex] = hotCueButton;
                // The null-conditional stores a null observable when the button is missing. The
                // single controls below are dereferenced directly, so any of them missing from the
                // window makes Init throw.
                hotCueButtons[hotCueIndex] = hotCueButton?.OnClick;
            }
            BeatMinusButtonElement = viewContent.window.Q<LayerButton>("BeatMinusButton");
            BeatPlusButtonElement = viewContent.window.Q<LayerButton>("BeatPlusButton");
            BeatHalfButtonElement = viewContent.window.Q<LayerButton>("BeatHalfButton");
            BeatDoubleButtonElement = viewContent.window.Q<LayerButton>("BeatDoubleButton");
            SyncToggleElement = viewContent.window.Q<ImageToggle>("SyncToggle");
            //更新用初期化
            playToggle = PlayToggleElement.ToReactiveProperty();
            backwardButton = BackwardButtonElement.OnClick;
            seekSlider = SeekSliderElement.ToReactiveProperty();
            forwardButton = ForwardButtonElement.OnClick;
            timeText = SeekSliderElement.ToLabelTextReactiveProperty();
            speedHalfButton = SpeedHalfButtonElement.OnClick;
            speedResetButton = SpeedResetButtonElement.OnClick;
            speedDoubleButton = SpeedDoubleButtonElement.OnClick;
            speedBar = SpeedSliderElement.ToReactiveProperty();
            speedText = SpeedSliderElement.ToLabelTextReactiveProperty();
            softTakeOverSliderValue = SoftTakeOverSliderElement.ToReactiveProperty();
            crossfadeToggle = CrossfadeToggleElement.ToReactiveProperty();
            loopInButton = LoopInButtonElement.OnClick;
            loopOutButton = LoopOutButtonElement.OnClick;
            beatMinusButton = BeatMinusButtonElement.OnClick;
            beatPlusButton = BeatPlusButtonElement.OnClick;
            beatHalfButton = BeatHalfButtonElement.OnClick;
            beatDoubleButton = BeatDoubleButtonElement.OnClick;
            beatText = viewContent.window.Q<SquareText>("BeatText").ToReactiveProperty();
            syncToggle = SyncToggleElement.ToReactiveProperty();
        }

        //速度ロック中はソフトテイクオーバー用スライダを表示し、解除で隠す
        public void LockSpeed()
        {
            SoftTakeOverSliderElement.style.visibility = Visibility.Visible;
        }

        public void UnlockSpeed()
        {
            SoftTakeOverSliderElement.style.visibility = Visibility.Hidden;
        }

        public void SetHapGUI(bool value)
        {
        }
    }
}
