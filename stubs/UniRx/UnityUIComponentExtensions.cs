// Stand-in for UniRx (UnityUIComponentExtensions): uGUI controls' events as streams; value streams start with the
// control's current value, as UniRx's do.
using System;
using UnityEngine.UI;

namespace UniRx
{
    public static class UnityUIComponentExtensions
    {
        public static IObservable<Unit> OnClickAsObservable(this Button button) => button.onClick.AsObservable();

        public static IObservable<bool> OnValueChangedAsObservable(this Toggle toggle) =>
            Observable.Defer(() => toggle.onValueChanged.AsObservable().StartWith(toggle.isOn));

        public static IObservable<float> OnValueChangedAsObservable(this Slider slider) =>
            Observable.Defer(() => slider.onValueChanged.AsObservable().StartWith(slider.value));
    }
}
