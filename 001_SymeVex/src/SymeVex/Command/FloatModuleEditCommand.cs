/*
 * Undo and redo for the value of a FloatModule. The text captured at construction, or the latest
 * text from UpdateNewStr, is parsed and written into currentValue of the module with the target
 * GUID.
 */
using RendaRo;
using TMPro;
using UnityEngine;

namespace SymeVex.Command
{
    public class FloatModuleEditCommand : ModulePropertyEditCommandAbstract
    {
        public FloatModuleEditCommand(string tGUID, TMP_InputField inputF)
        {
            targetModuleGUID = tGUID;
            preStr = inputF.text;
        }

        public override void Undo()
        {
            ModularSystem.FloatModule floatModule = FindModule<ModularSystem.FloatModule>();

            if (floatModule == null) return;

            // Text that is not a float, such as an empty string, is stored as 0.
            if (float.TryParse(preStr, out float floatValue))
            {
                floatModule.currentValue.Value = floatValue;
            }
            else
            {
                floatModule.currentValue.Value = 0;
            }

            // Places the field's string position after the restored text, so "3.14" gives position
            // 4.
            floatModule.InputField.stringPosition = preStr.Length;
        }

        public override void Redo()
        {
            ModularSystem.FloatModule floatModule = FindModule<ModularSystem.FloatModule>();

            if (floatModule == null) return;

            if (float.TryParse(newStr, out float floatValue))
            {
                floatModule.currentValue.Value = floatValue;
            }
            else
            {
                floatModule.currentValue.Value = 0;
            }

            floatModule.InputField.stringPosition = newStr.Length;
        }
    }
}
