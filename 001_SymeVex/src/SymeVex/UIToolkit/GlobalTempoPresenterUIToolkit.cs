/*
 * Connects the global tempo model to its UI Toolkit view in both directions once the UI manager
 * has finished initialising. Model streams for bpm, beat count and beats per bar push into the
 * view's reactive properties, while view streams for the BPM field, tap, step and scale buttons
 * and reset write back to the model or call into it; every subscription is tied to this
 * component's lifetime through AddTo.
 */
using UniRx;
using UnityEngine;
using UnityEngine.Serialization;

namespace SymeVex.UIToolkit
{
    public class GlobalTempoPresenterUIToolkit : MonoBehaviour
    {
        [SerializeField]
        private GlobalTempo globalTempo;
        [SerializeField]
        private GlobalTapTempo globalTapTempo;
        [SerializeField]
        private GlobalTempoViewUIToolkit globalTempoView;
        
        private async void Start()
        {
            await UIManager.instance.WaitForInitialize;
            // Init must run before any subscription below, because it creates the view's reactive
            // properties and button streams.
            globalTempoView.Init();

            globalTempo.bpm.Subscribe(value =>
            {
                globalTempoView.bpmInputField.Value = (int)value;
            }).AddTo(this);
            globalTempo.OnBeatCountChanged.Subscribe(value =>
            {
                globalTempoView.beat.Value = value;
            }).AddTo(this);
            globalTempo.beatsPerBar.Subscribe(value =>
            {
                globalTempoView.beatsPerBar.Value = value;
            }).AddTo(this);
            
            // グローバルテンポ―ビューの設定
            globalTempo.window = globalTempoView.Content.window;
            
            globalTempoView.bpmInputField.Subscribe(value =>
            {
                // Breaks the echo loop in which a model change sets the field and the field emits
                // back here; comparing with the truncated bpm means a bpm of 120.5 shown as 120 is
                // not overwritten with 120.
                if (value != (int)globalTempo.bpm.Value)
                {
                    globalTempo.bpm.Value = value;
                }
            }).AddTo(this);
            
            globalTempoView.tapTempoButton.Subscribe(_ =>
            {
                Debug.Log("Tap");
                globalTapTempo.Tap();
            }).AddTo(this);
            globalTempoView.minus.Subscribe(_ =>
            {
                globalTempo.bpm.Value -= 1;

            }).AddTo(this);
            globalTempoView.plus.Subscribe(_ =>
            {
                globalTempo.bpm.Value += 1;
            }).AddTo(this);
            globalTempoView.divide.Subscribe(_ =>
            {
                globalTempo.bpm.Value /= 2;
            }).AddTo(this);
            globalTempoView.multiply.Subscribe(_ =>
            {
                globalTempo.bpm.Value *= 2;

            }).AddTo(this);
            globalTempoView.reset.Subscribe(_ =>
            {
                globalTempo.Resync();
            }).AddTo(this);

        }
    }
}
