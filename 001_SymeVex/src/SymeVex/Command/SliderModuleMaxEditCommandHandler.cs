/*
 * Connects a selected slider-maximum field to a single SliderModuleMaxEditCommand. The command is
 * executed on the first change after selection and then receives every differing value.
 */
using System;
using UnityEngine;

using TMPro;
using UniRx;

namespace SymeVex.Command
{
    public class SliderModuleMaxEditCommandHandler : ModulePropertyEditCommandHandlerAbstract
    {
        public override void SelectInput(string moduleGUID, TMP_InputField inputField)
        {
            foreach (IDisposable d in disposables)
            {
                d.Dispose();
            }

            var command = new SliderModuleMaxEditCommand(moduleGUID, inputField);

            isFirstInput = true;
            preStr = inputField.text;
            // The subscription is added to disposables, so the next SelectInput call disposes it
            // before watching a new field.
            inputField.onValueChanged.AsObservable().Subscribe(value =>
            {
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
