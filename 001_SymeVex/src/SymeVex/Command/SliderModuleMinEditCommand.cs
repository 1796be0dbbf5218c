/*
 * Undoable edit of a slider module's minimum. The old or new text is parsed to float and written
 * to sliderMin on the module found by guid, with unparsable text giving 0.
 */
using UnityEngine;
using SymeVex.ModularSystem;

using TMPro;

namespace SymeVex.Command
{
    public class SliderModuleMinEditCommand : ModulePropertyEditCommandAbstract
    {
        public SliderModuleMinEditCommand(string tGUID, TMP_InputField inputF)
        {
            targetModuleGUID = tGUID;
            preStr = inputF.text;
        }

        public override void Undo()
        {
            SliderModule targetModule = FindModule<SliderModule>();
            if(targetModule == null) return;

            // If the captured text is "-1", sliderMin becomes -1. If it is empty, sliderMin
            // becomes 0.
            if(float.TryParse(preStr, out float value))
            {
                targetModule.sliderMin.Value = value;
            }
            else
            {
                targetModule.sliderMin.Value = 0;
            }
            
            // Places the caret after the last character of the restored text, so "-1" leaves it at
            // 2.
            targetModule.MinInputField.stringPosition = preStr.Length;
        }

        public override void Redo()
        {
            SliderModule targetModule = FindModule<SliderModule>();
            if(targetModule == null) return;

            if(float.TryParse(newStr, out float value))
            {
                targetModule.sliderMin.Value = value;
            }
            else
            {
                targetModule.sliderMin.Value = 0;
            }
            
            targetModule.MinInputField.stringPosition = newStr.Length;

        }
    }
}
