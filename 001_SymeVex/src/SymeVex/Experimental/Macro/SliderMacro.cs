/*
 * Records slider changes as samples, and Play applies the latest sample that is earlier than the
 * current macro time.
 */
using System;
using UniRx;
using UnityEngine;
using UnityEngine.UI;

namespace SymeVex.Experimental.Macro
{
    [Serializable]
    public class SliderMacro : GUIMacro
    {
        private Slider slider;

        public SliderMacro(Slider s)
        {
            slider = s;
            Init();
        }

        protected override void Init()
        {
            // Skip(1) drops the value UniRx emits at subscription, so only real changes are
            // recorded.
            slider.OnValueChangedAsObservable().Skip(1).Subscribe((value) =>
            {
                Record(value);
            }).AddTo(disposables);
        }

        public override void Play()
        {
            if (macroDataList.Count == 0)
            {
                return;
            }

            MacroData target = null;
            
            // With samples in recording order, the last match is the most recent one. For example,
            // samples at 1.0 and 2.5 with time 2.0 pick the 1.0 sample.
            foreach(var macro in macroDataList)
            {
                if (time > macro.time)
                {
                    target = macro;
                }
            }

            if (target == null)
            {
                return;
            }
            
            slider.value = target.value;
        }
    }
}
