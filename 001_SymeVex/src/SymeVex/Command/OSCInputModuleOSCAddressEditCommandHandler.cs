/*
 * Ties a selected OSC address field to a single OSCInputModuleOSCAddressEditCommand. The command
 * is executed on the first change after selection. Each later change that differs from the
 * starting text is passed to it.
 */
using System;
using UnityEngine;

using TMPro;
using UniRx;

namespace SymeVex.Command
{
    public class OSCInputModuleOSCAddressEditCommandHandler : ModulePropertyEditCommandHandlerAbstract
    {
        public override void SelectInput(string moduleGUID, TMP_InputField inputField)
        {
            foreach (IDisposable d in disposables)
            {
                d.Dispose();
            }

            var command = new OSCInputModuleOSCAddressEditCommand(moduleGUID, inputField);

            isFirstInput = true;
            preStr = inputField.text;
            inputField.onValueChanged.AsObservable().Subscribe(value =>
            {
                // isFirstInput limits Execute to once per selection, so a run of keystrokes shares
                // one command.
                if(isFirstInput == true)
                {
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
