/*
 * Binds the uGUI tempo view to GlobalTempo in both directions. Bpm changes rewrite the input
 * field, and the beat index selects one of four toggles; indices above 3 change no toggle. Edited
 * text is parsed into bpm, falling back to 128 when parsing fails. The six buttons tap, step,
 * halve, double or resync, and clamping happens inside GlobalTempo.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using UniRx;
using System;


namespace SymeVex {

public class GlobalTempoPresenter : MonoBehaviour {
    [SerializeField]
    GlobalTempo globalTempo;
    [SerializeField]
    GlobalTapTempo globalTapTempo;
    [SerializeField]
    GlobalTempoView globalTempoView;

    void Start()
    {
        globalTempo.bpm.Subscribe(value => {
            globalTempoView.bpmInputField.text = value.ToString();
        }).AddTo(this);
        globalTempo.OnBeatCountChanged.Subscribe(value =>{
            if(value==0){
                globalTempoView.beat0Toggle.isOn = true;
            }else if(value==1){
                globalTempoView.beat1Toggle.isOn = true;
            }else if(value==2){
                globalTempoView.beat2Toggle.isOn = true;
            }else if(value==3){
                globalTempoView.beat3Toggle.isOn = true;
            }
        }).AddTo(this);

        globalTempoView.bpmInputField.onEndEdit.AddListener((value) => {
            // float.TryParse uses the current culture's number format.
            if(float.TryParse(value, out float result)){
                globalTempo.bpm.Value = result;
            }else{
                globalTempo.bpm.Value = 128f;
            }
        });

        globalTempoView.tapButton.onButtonAction.AsObservable().Subscribe(_ => globalTapTempo.Tap()).AddTo(this);
        globalTempoView.minusButton.onButtonAction.AsObservable().Subscribe(_ => globalTempo.bpm.Value -=1).AddTo(this);
        globalTempoView.plusButton.onButtonAction.AsObservable().Subscribe(_ => globalTempo.bpm.Value +=1).AddTo(this);
        // Halving or doubling out of range is pulled back to 1–500 by GlobalTempo's bpm
        // subscription.
        globalTempoView.halfButton.onButtonAction.AsObservable().Subscribe(_ => globalTempo.bpm.Value /=2).AddTo(this);
        globalTempoView.doubleButton.onButtonAction.AsObservable().Subscribe(_ => globalTempo.bpm.Value *=2).AddTo(this);
        globalTempoView.resyncButton.onButtonAction.AsObservable().Subscribe(_ => globalTempo.Resync()).AddTo(this);


    }
}

}
