/*
 * Undo and redo for an edit to the A input of a CalculateFloatModule. The constructor captures the
 * field's text before editing, and the handler later supplies the latest text through
 * UpdateNewStr. Undo or Redo then finds the module again by GUID and writes the parsed number
 * back.
 */
using RendaRo;
using SymeVex.ModularSystem;
using TMPro;
using UnityEngine;

namespace SymeVex.Command
{
    public class CalculateModuleAEditCommand : ModulePropertyEditCommandAbstract
    {
        public CalculateModuleAEditCommand(string tGUID, TMP_InputField inputF)
        {
            targetModuleGUID = tGUID;
            preStr = inputF.text;
        }

        public override void Undo()
        {
            CalculateFloatModule calculateModuleA = FindModule<CalculateFloatModule>();

            if (calculateModuleA == null) return;

            // Text that does not parse as a float, such as an empty field or a lone "-", is
            // written as 0 rather than leaving the value unchanged.
            if (float.TryParse(preStr, out float floatValue))
            {
                calculateModuleA.currentValueA.Value = floatValue;
            }
            else
            {
                calculateModuleA.currentValueA.Value = 0;
            }

            // Puts the field's string position at the end of the restored text, so restoring "1.5"
            // gives position 3.
            calculateModuleA.InputFieldA.stringPosition = preStr.Length;
        }

        public override void Redo()
        {
            CalculateFloatModule calculateModuleA = FindModule<CalculateFloatModule>();

            if (calculateModuleA == null) return;

            if (float.TryParse(newStr, out float floatValue))
            {
                calculateModuleA.currentValueA.Value = floatValue;
            }
            else
            {
                calculateModuleA.currentValueA.Value = 0;
            }

            calculateModuleA.InputFieldA.stringPosition = newStr.Length;
        }
    }
}
