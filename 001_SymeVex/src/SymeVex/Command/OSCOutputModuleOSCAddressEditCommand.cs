/*
 * Undoable edit of an OSC output module's address. Undo restores the text captured at
 * construction, and Redo applies the newer text. Both act on the module found by guid and return
 * early when it is missing.
 */
using UnityEngine;
using SymeVex.ModularSystem;

using TMPro;

namespace SymeVex.Command
{
    public class OSCOutputModuleOSCAddressEditCommand : ModulePropertyEditCommandAbstract
    {
        public OSCOutputModuleOSCAddressEditCommand(string tGUID, TMP_InputField inputF)
        {
            targetModuleGUID = tGUID;
            preStr = inputF.text;
        }

        public override void Undo()
        {
            OSCOutputModule targetModule = FindModule<OSCOutputModule>();
            if(targetModule == null) return;
            
            targetModule.currentOSCAddress.Value = preStr;
            targetModule.OscAddressInputField.stringPosition = preStr.Length;
        }

        public override void Redo()
        {
            OSCOutputModule targetModule = FindModule<OSCOutputModule>();
            if(targetModule == null) return;
            
            targetModule.currentOSCAddress.Value = newStr;
            // Moves the caret to the end of the applied text. A 12-character address leaves it at
            // 12.
            targetModule.OscAddressInputField.stringPosition = newStr.Length;

        }
    }
}
