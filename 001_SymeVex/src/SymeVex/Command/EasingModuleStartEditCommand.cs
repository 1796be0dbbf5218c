/*
 * Undo and redo for the start value of an EasingModule. Undo restores the text captured when the
 * command was created, and Redo applies the last text recorded through UpdateNewStr. Both look up
 * the module by GUID and write the parsed float into startValue.
 */
using RendaRo;
using SymeVex.ModularSystem;
using TMPro;
using UnityEngine;

namespace SymeVex.Command
{
    public class EasingModuleStartEditCommand : ModulePropertyEditCommandAbstract
    {
        public EasingModuleStartEditCommand(string tGUID, TMP_InputField inputF)
        {
            targetModuleGUID = tGUID;
            preStr = inputF.text;
        }

        public override void Undo()
        {
            EasingModule easingModule = FindModule<EasingModule>();

            if (easingModule == null) return;

            // Unparseable text sets startValue to 0 rather than keeping the old value.
            if (float.TryParse(preStr, out float floatValue))
            {
                easingModule.startValue.Value = floatValue;
            }
            else
            {
                easingModule.startValue.Value = 0;
            }

            // Puts the start field's string position at the end of the restored text; "10" gives
            // position 2.
            easingModule.StartInputFieldTMP.stringPosition = preStr.Length;
        }

        public override void Redo()
        {
            EasingModule easingModule = FindModule<EasingModule>();

            if (easingModule == null) return;

            if (float.TryParse(newStr, out float floatValue))
            {
                easingModule.startValue.Value = floatValue;
            }
            else
            {
                easingModule.startValue.Value = 0;
            }

            easingModule.StartInputFieldTMP.stringPosition = newStr.Length;
        }
    }

}
