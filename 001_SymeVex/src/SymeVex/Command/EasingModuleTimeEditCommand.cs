/*
 * Undo and redo for the time value of an EasingModule. The text captured at construction and the
 * text from UpdateNewStr are parsed into timeValue of the module whose data GUID matches.
 */
using RendaRo;
using SymeVex.ModularSystem;
using TMPro;
using UnityEngine;

namespace SymeVex.Command
{
    public class EasingModuleTimeEditCommand : ModulePropertyEditCommandAbstract
    {
        public EasingModuleTimeEditCommand(string tGUID, TMP_InputField inputF)
        {
            targetModuleGUID = tGUID;
            preStr = inputF.text;
        }

        public override void Undo()
        {
            EasingModule easingModule = FindModule<EasingModule>();

            if (easingModule == null) return;

            // Parsing failure, such as for empty text, stores 0 in timeValue.
            if (float.TryParse(preStr, out float floatValue))
            {
                easingModule.timeValue.Value = floatValue;
            }
            else
            {
                easingModule.timeValue.Value = 0;
            }

            // Sets the time field's string position to the restored text's length; "1.25" gives
            // position 4.
            easingModule.TimeInputFieldTMP.stringPosition = preStr.Length;
        }

        public override void Redo()
        {
            EasingModule easingModule = FindModule<EasingModule>();

            if (easingModule == null) return;

            if (float.TryParse(newStr, out float floatValue))
            {
                easingModule.timeValue.Value = floatValue;
            }
            else
            {
                easingModule.timeValue.Value = 0;
            }

            easingModule.TimeInputFieldTMP.stringPosition = newStr.Length;
        }
    }

}
