/*
 * Undo and redo for an edit to the B input of a CalculateFloatModule. Undo parses the text
 * captured at construction, and Redo parses the last text passed to UpdateNewStr. Each looks up
 * the module by GUID and writes the number into currentValueB.
 */
using RendaRo;
using SymeVex.ModularSystem;
using TMPro;
using UnityEngine;

namespace SymeVex.Command
{
    public class CalculateModuleBEditCommand : ModulePropertyEditCommandAbstract
    {
        public CalculateModuleBEditCommand(string tGUID, TMP_InputField inputF)
        {
            targetModuleGUID = tGUID;
            preStr = inputF.text;
        }

        public override void Undo()
        {
            // The lookup runs on every call instead of holding a reference, so a module rebuilt by
            // undoing a delete is still found through its GUID.
            CalculateFloatModule calculateModuleB = FindModule<CalculateFloatModule>();

            if (calculateModuleB == null) return;

            // Unparseable text becomes 0.
            if (float.TryParse(preStr, out float floatValue))
            {
                calculateModuleB.currentValueB.Value = floatValue;
            }
            else
            {
                calculateModuleB.currentValueB.Value = 0;
            }

            // Places the B field's string position after the last character of the restored text.
            calculateModuleB.InputFieldB.stringPosition = preStr.Length;
        }

        public override void Redo()
        {
            CalculateFloatModule calculateModuleB = FindModule<CalculateFloatModule>();

            if (calculateModuleB == null) return;

            if (float.TryParse(newStr, out float floatValue))
            {
                calculateModuleB.currentValueB.Value = floatValue;
            }
            else
            {
                calculateModuleB.currentValueB.Value = 0;
            }

            calculateModuleB.InputFieldB.stringPosition = newStr.Length;
        }
    }
}
