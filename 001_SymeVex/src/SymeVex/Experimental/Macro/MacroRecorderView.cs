/*
 * uGUI view for the macro recorder. While the record toggle is on, the time slider is disabled and
 * its material's _IsBlink flag is set. The time and speed readouts are shown truncated to two
 * decimals.
 */
using System;
using Klak.VJUI;
using SymeVex.UIToolkit;
using TMPro;
using UniRx;
using UnityEngine;
using UnityEngine.UI;

namespace SymeVex.Experimental.Macro
{
    public class MacroRecorderView : MonoBehaviour
    {
        [SerializeField] public Slider slider;
        [SerializeField] public Toggle playToggle;
        [SerializeField] public Toggle recordToggle;
        [SerializeField] private TMP_Text timeText;
        [SerializeField] public Knob speedKnob;
        [SerializeField] private TMP_Text speedText;
        [SerializeField] private Material sliderMat;
        
        private ReactiveProperty<bool> isAnimation = new ReactiveProperty<bool>(false);

        void Start()
        {
            // isAnimation starts false, and a UniRx ReactiveProperty emits its current value on
            // subscribe, so _IsBlink is cleared when Start runs.
            isAnimation.Subscribe((value) =>
            {
                if (value)
                {
                    sliderMat.SetInt("_IsBlink", 1);
                }
                else
                {
                    sliderMat.SetInt("_IsBlink", 0);
                }
            }).AddTo(this);
            
            recordToggle.OnValueChangedAsObservable().Subscribe((value) =>
            {
                if (value)
                {
                    slider.interactable = false;
                    isAnimation.Value = true;
                }
                else
                {
                    slider.interactable = true;
                    isAnimation.Value = false;
                }
            }).AddTo(this);

            speedKnob.onValueChanged.AsObservable().Subscribe((value) =>
            {
                // Uses Floor rather than rounding, so 1.999 shows as 1.99.
                speedText.text = (Mathf.Floor(value * 100) / 100).ToString();
            }).AddTo(this);
        }

        void Update()
        {
            // Rebuilt every frame as "value/max", each floored to hundredths. For example, 12.349
            // of 60 shows "12.34/60".
            timeText.text = (Mathf.Floor(slider.value * 100) / 100).ToString() + "/" + (Mathf.Floor(slider.maxValue * 100) / 100).ToString();
        }
    }
}
