/*
 * Binds MacroRecorder to its view in both directions. The recorder's time, length, play state and
 * record state drive the slider and toggles, while the toggles, slider and speed knob call back
 * into the recorder. Turning the play toggle on or off calls Play or Stop, and the record toggle
 * calls StartRecord or StopRecord.
 */
using SymeVex.UIToolkit;
using UnityEngine;
using UnityEngine.UI;
using UniRx;
using UnityEngine.UIElements;

namespace SymeVex.Experimental.Macro
{
    public class MacroRecorderPresenter : MonoBehaviour
    {
        [SerializeField]
        private MacroRecorder macroRecorder;
        [SerializeField]
        private MacroRecorderViewManager macroRecorderView;

        void Start()
        {
            // Sets an initial range; the totalTime subscription below replaces it, since a UniRx
            // ReactiveProperty emits its current value on subscribe.
            macroRecorderView.slider.MaxValue = macroRecorder.maxTime;
            macroRecorder.time.Subscribe((time) =>
            {
                macroRecorderView.slider.Value = time;
            }).AddTo(this);
            
            
            macroRecorder.isPlay.Subscribe((value) =>
            {
                macroRecorderView.playToggle.Value = value;
            }).AddTo(this);
            
            macroRecorder.totalTime.Subscribe((value) =>
            {
                macroRecorderView.slider.MaxValue = value;
            }).AddTo(this);
            
            macroRecorder.isRecording.Subscribe((value) =>
            {
                macroRecorderView.recordToggle.Value = value;
            }).AddTo(this);
            
            macroRecorderView.playToggle.OnValueChanged.Subscribe((value) =>
            {
                if (value)
                {
                    macroRecorder.Play();
                }
                else
                {
                    macroRecorder.Stop();
                }
            }).AddTo(this);
            
            macroRecorderView.recordToggle.OnValueChanged.Subscribe((value) =>
            {
                if (value)
                {
                    macroRecorder.StartRecord();
                }
                else
                {
                    macroRecorder.StopRecord();
                }
            }).AddTo(this);
            
            
            // Moving the slider sets the recorder time and scrubs through PlayManual, which acts
            // only when the recorder is neither playing nor recording.
            macroRecorderView.slider.ToReactiveProperty().Subscribe((value) =>
            {
                macroRecorder.time.Value = value;
                macroRecorder.PlayManual(value);
            }).AddTo(this);

            // Speed changes take effect on the next Update, because the recorder reads speed each
            // frame during play.
            macroRecorderView.speedKnob.RegisterValueChangedCallback((value) =>
            {
                macroRecorder.speed = value.newValue;
            });
        }
    }
}
