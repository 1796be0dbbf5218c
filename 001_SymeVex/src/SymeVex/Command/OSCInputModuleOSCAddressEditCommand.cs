/*
 * Undoable edit of an OSC input module's address. Undo writes back the text captured at
 * construction, and Redo writes the newer text. Both act on the module found by guid and do
 * nothing if it no longer exists.
 */
using UnityEngine;
using SymeVex.ModularSystem;

using TMPro;

namespace SymeVex.Command
{
    public class OSCInputModuleOSCAddressEditCommand : ModulePropertyEditCommandAbstract
    {
        public OSCInputModuleOSCAddressEditCommand(string tGUID, TMP_InputField inputF)
        {
            targetModuleGUID = tGUID;
            preStr = inputF.text;
        }

        public override void Undo()
        {
            OSCInputModule targetModule = FindModule<OSCInputModule>();
            if(targetModule == null) return;
            
            targetModule.currentOSCAddress.Value = preStr;
            // Puts the caret at the end of the restored text. For an 8-character address, that is
            // position 8.
            targetModule.OscAddressInputField.stringPosition = preStr.Length;
        }

        public override void Redo()
        {
            OSCInputModule targetModule = FindModule<OSCInputModule>();
            if(targetModule == null) return;
            
            targetModule.currentOSCAddress.Value = newStr;
            targetModule.OscAddressInputField.stringPosition = newStr.Length;

        }
    }
}
