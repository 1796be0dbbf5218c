/*
 * Records a toggle's state as 1 or 0 on each change. On Play, it sets isOn from the last sample
 * recorded before the current macro time.
 */
using System;
using UniRx;
using UnityEngine;
using UnityEngine.UI;

namespace SymeVex.Experimental.Macro
{
    [Serializable]
    public class ToggleMacro : GUIMacro
    {
        private Toggle toggle;

        public ToggleMacro(Toggle t)
        {
            toggle = t;
            Init();
        }

        protected override void Init()
        {
            // Skip(1) ignores the value emitted on subscription, so only later changes become
            // samples.
            toggle.OnValueChangedAsObservable().Skip(1).Subscribe((value) =>
            {
                if (value)
                {
                    Record(1f);    
                }
                else
                {
                    Record(0f);    
                }
                
            }).AddTo(disposables);
        }

        public override void Play()
        {
            if (macroDataList.Count == 0)
            {
                return;
            }

            MacroData target = null;
            
            foreach(var macro in macroDataList)
            {
                if (time > macro.time)
                {
                    target = macro;
                }
            }

            // Before the first sample's time nothing is applied, so the toggle keeps its current
            // state.
            if (target == null)
            {
                return;
            }

            // Values are stored as 1 or 0, and the 0.9 threshold maps them back to on and off.
            if (target.value > 0.9)
            {
                toggle.isOn = true;
            }
            else
            {
                toggle.isOn = false;
            }
        }
    }
}
