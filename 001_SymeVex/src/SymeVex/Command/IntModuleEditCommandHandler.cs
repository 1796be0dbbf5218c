/*
 * Watches a selected integer input field and feeds its edits into a single IntModuleEditCommand.
 * The command is executed on the first change after selection.
 */
using System;
using UnityEngine;

using TMPro;
using UniRx;

namespace SymeVex.Command
{
    public class IntModuleEditCommandHandler : ModulePropertyEditCommandHandlerAbstract
    {
        public override void SelectInput(string moduleGUID, TMP_InputField inputField)
        {
            // Drops the subscriptions left from the previous selection, so only the current field
            // is watched.
            foreach (IDisposable d in disposables)
            {
                d.Dispose();
            }

            var command = new IntModuleEditCommand(moduleGUID, inputField);

            isFirstInput = true;
            preStr = inputField.text;
            inputField.onValueChanged.AsObservable().Subscribe(value =>
            {
                if(isFirstInput == true)
                {
                    NodeEditorCommandManager.Instance.Execute(command);
                }

                // Text equal to the value captured at selection time is not passed to the command.
                if(value != preStr)
                {
                    command.UpdateNewStr(value);
                }

                isFirstInput = false;
            }).AddTo(disposables);
        }
    }
}
