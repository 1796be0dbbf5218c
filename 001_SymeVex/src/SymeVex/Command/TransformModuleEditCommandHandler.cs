/*
 * Connects a transform module's input fields to TransformModuleEditCommand. The field's index is
 * carried into the command so the matching entry is edited.
 */
using System;
using UnityEngine;

using TMPro;
using UniRx;

namespace SymeVex.Command
{
    public class TransformModuleEditCommandHandler : ModulePropertyEditCommandHandlerAbstract
    {
        public override void SelectInput(string moduleGUID, TMP_InputField inputField)
        {
            // The two-argument override has no index to pass, so it does nothing. Callers must use
            // the three-argument overload.
            return;
        }
        
        public void SelectInput(string moduleGUID, TMP_InputField inputField, int index)
        {
            foreach (IDisposable d in disposables)
            {
                d.Dispose();
            }

            var command = new TransformModuleEditCommand(moduleGUID, inputField, index);

            isFirstInput = true;
            preStr = inputField.text;
            inputField.onValueChanged.AsObservable().Subscribe(value =>
            {
                if(isFirstInput == true)
                {
                    // Runs once per selection, on the first change, with later differing values
                    // updating the same command.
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
