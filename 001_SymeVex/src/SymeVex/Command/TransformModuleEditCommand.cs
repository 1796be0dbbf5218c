/*
 * Undoable edit of one numeric entry of a layer transform module, chosen by an index fixed at
 * construction. Undo and Redo parse the stored old or new text to float, use 0 if parsing fails,
 * and write the result to that entry's value.
 */
using UnityEngine;
using SymeVex.ModularSystem;

using TMPro;

namespace SymeVex.Command
{
    public class TransformModuleEditCommand : ModulePropertyEditCommandAbstract
    {
        /// <summary>
        /// The same position is used in both CurrentValueList and InputFieldList, so it must be
        /// valid for both lists.
        /// </summary>
        private int index;
        public TransformModuleEditCommand(string tGUID, TMP_InputField inputF, int i)
        {
            targetModuleGUID = tGUID;
            preStr = inputF.text;
            index = i;
        }

        public override void Undo()
        {
            Debug.Log("Undo" + targetModuleGUID);
            LayerTransformModule targetModule = FindModule<LayerTransformModule>();
            if(targetModule == null) return;

            // With index 2 and old text "1.5", entry 2 becomes 1.5. Unparsable or empty text gives
            // 0.
            if(float.TryParse(preStr, out float value))
            {
                targetModule.CurrentValueList[index].Value = value;
            }
            else
            {
                targetModule.CurrentValueList[index].Value = 0;
            }
            
            targetModule.InputFieldList[index].stringPosition = preStr.Length;
        }

        public override void Redo()
        {
            LayerTransformModule targetModule = FindModule<LayerTransformModule>();
            if(targetModule == null) return;

            if(float.TryParse(newStr, out float value))
            {
                targetModule.CurrentValueList[index].Value = value;
            }
            else
            {
                targetModule.CurrentValueList[index].Value = 0;
            }
            
            // Puts the caret at the end of the applied text in the field at the same index.
            targetModule.InputFieldList[index].stringPosition = newStr.Length;

        }
    }
}
