/*
 * Undoable edit of a Spout sender module's send name. Undo restores the text captured at
 * construction and Redo applies the newer text, both on the module found by guid.
 */
using UnityEngine;
using SymeVex.ModularSystem;

using TMPro;

namespace SymeVex.Command
{
    public class SpoutSenderModuleEditCommand : ModulePropertyEditCommandAbstract
    {
        public SpoutSenderModuleEditCommand(string tGUID, TMP_InputField inputF)
        {
            targetModuleGUID = tGUID;
            preStr = inputF.text;
        }

        public override void Undo()
        {
            SpoutSenderModule targetModule = FindModule<SpoutSenderModule>();
            if(targetModule == null) return;

            targetModule.currenSendSpoutName.Value = preStr;
            
            // Moves the caret to the end of the restored name, so a 5-character name leaves it at
            // 5.
            targetModule.InputField.stringPosition = preStr.Length;
        }

        public override void Redo()
        {
            SpoutSenderModule targetModule = FindModule<SpoutSenderModule>();
            if(targetModule == null) return;
            
            targetModule.currenSendSpoutName.Value = newStr;
            
            targetModule.InputField.stringPosition = newStr.Length;

        }
    }
}
