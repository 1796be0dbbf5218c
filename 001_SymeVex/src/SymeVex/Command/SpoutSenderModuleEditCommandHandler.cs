/*
 * Binds a selected Spout name field to a single SpoutSenderModuleEditCommand. The command is
 * executed on the first change, and later values differing from the original text are passed to
 * it.
 */
using System;
using UnityEngine;

using TMPro;
using UniRx;

namespace SymeVex.Command
{
    public class SpoutSenderModuleEditCommandHandler : ModulePropertyEditCommandHandlerAbstract
    {
        public override void SelectInput(string moduleGUID, TMP_InputField inputField)
        {
            foreach (IDisposable d in disposables)
            {
                d.Dispose();
            }

            var command = new SpoutSenderModuleEditCommand(moduleGUID, inputField);

            isFirstInput = true;
            preStr = inputField.text;
            inputField.onValueChanged.AsObservable().Subscribe(value =>
            {
                if(isFirstInput == true)
                {
                    // Executes only once per selection, so all edits made while the field stays
                    // selected go into this one command.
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
