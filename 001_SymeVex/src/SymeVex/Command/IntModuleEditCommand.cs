/*
 * Undo and redo for the value of an IntModule. The before and after texts are parsed as integers
 * and written into currentValue of the module found by GUID.
 */
using RendaRo;
using SymeVex.ModularSystem;
using TMPro;
using UnityEngine;

namespace SymeVex.Command
{
    public class IntModuleEditCommand : ModulePropertyEditCommandAbstract
    {
        public IntModuleEditCommand(string tGUID, TMP_InputField inputF)
        {
            targetModuleGUID = tGUID;
            preStr = inputF.text;
        }

        public override void Undo()
        {
            IntModule intModule = FindModule<IntModule>();

            if (intModule == null) return;

            // int.TryParse rejects decimals, so "2.5" is stored as 0. A value beyond int range,
            // such as "99999999999", also fails and becomes 0.
            if (int.TryParse(preStr, out int intValue))
            {
                intModule.currentValue.Value = intValue;
            }
            else
            {
                intModule.currentValue.Value = 0;
            }

            // Moves the field's string position to the end of the restored text; "42" gives
            // position 2.
            intModule.InputField.stringPosition = preStr.Length;
        }

        public override void Redo()
        {
            IntModule intModule = FindModule<IntModule>();

            if (intModule == null) return;

            if (int.TryParse(newStr, out int intValue))
            {
                intModule.currentValue.Value = intValue;
            }
            else
            {
                intModule.currentValue.Value = 0;
            }

            intModule.InputField.stringPosition = newStr.Length;
        }
    }
}
