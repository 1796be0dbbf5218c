/*
 * Links a selected OSC output address field to a single OSCOutputModuleOSCAddressEditCommand. The
 * command is executed when the field first changes. Later values that differ from the text present
 * at selection are handed to it.
 */
using System;
using UnityEngine;

using TMPro;
using UniRx;

namespace SymeVex.Command
{
    public class OSCOutputModuleOSCAddressEditCommandHandler : ModulePropertyEditCommandHandlerAbstract
    {
        public override void SelectInput(string moduleGUID, TMP_InputField inputField)
        {
            foreach (IDisposable d in disposables)
            {
                d.Dispose();
            }

            var command = new OSCOutputModuleOSCAddressEditCommand(moduleGUID, inputField);

            isFirstInput = true;
            preStr = inputField.text;
            inputField.onValueChanged.AsObservable().Subscribe(value =>
            {
                if(isFirstInput == true)
                {
                    // Runs only on the first change after selection. Every later keystroke in that
                    // selection updates the same command instead of creating another.
                    NodeEditorCommandManager.Instance.Execute(command);
                }

                if(value != preStr)
                {
                    command.UpdateNewStr(value);
                }

                isFirstInput = false;
            }).AddTo(disposables);
        }
    }
}
