/*
 * Undoable edit of a slider module's maximum. The text captured at construction and the newer text
 * are each parsed to float and written to sliderMax on the module found by guid.
 */
using UnityEngine;
using SymeVex.ModularSystem;

using TMPro;

namespace SymeVex.Command
{
    public class SliderModuleMaxEditCommand : ModulePropertyEditCommandAbstract
    {
        public SliderModuleMaxEditCommand(string tGUID, TMP_InputField inputF)
        {
            targetModuleGUID = tGUID;
            preStr = inputF.text;
        }

        public override void Undo()
        {
            SliderModule targetModule = FindModule<SliderModule>();
            if(targetModule == null) return;

            // Text that does not parse falls back to 0. "2.5" sets 2.5, while "" or "abc" sets 0.
            if(float.TryParse(preStr, out float value))
            {
                targetModule.sliderMax.Value = value;
            }
            else
            {
                targetModule.sliderMax.Value = 0;
            }
            
            targetModule.MaxInputField.stringPosition = preStr.Length;
        }

        public override void Redo()
        {
            SliderModule targetModule = FindModule<SliderModule>();
            if(targetModule == null) return;

            // The newer text follows the same parse-or-zero rule. float.TryParse uses the current
            // culture's number format.
            if(float.TryParse(newStr, out float value))
            {
                targetModule.sliderMax.Value = value;
            }
            else
            {
                targetModule.sliderMax.Value = 0;
            }
            
            targetModule.MaxInputField.stringPosition = newStr.Length;

        }
    }
}
