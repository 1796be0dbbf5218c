/*
 * Each call to SelectInput drops the old subscriptions, creates a CalculateModuleBEditCommand
 * holding the current text, and listens to the field's value changes. The first change pushes that
 * command onto the undo stack, and later differing values update its redo text.
 */
using UniRx;
using TMPro;
using UnityEngine;
using SymeVex.ModularSystem;

namespace SymeVex.Command
{
    public class CalculateModuleBEditCommandHandler : ModulePropertyEditCommandHandlerAbstract
    {
        public override void SelectInput(string moduleGUID, TMP_InputField inputField)
        {
            foreach (var disposable in disposables)
            {
                disposable.Dispose();
            }

            CalculateModuleBEditCommand calculateModuleBEditCommand = new CalculateModuleBEditCommand(moduleGUID, inputField);

            isFirstInput = true;
            preStr = inputField.text;
            inputField.onValueChanged.AsObservable().Subscribe(value =>
            {
                // isFirstInput is reset on every selection, so each selection can add at most one
                // command.
                if (isFirstInput)
                {
                    NodeEditorCommandManager.Instance.Execute(calculateModuleBEditCommand);
                }

                // preStr is the text at selection, and it is compared with each new value.
                if (value != preStr)
                {
                    calculateModuleBEditCommand.UpdateNewStr(value);
                }

                isFirstInput = false;
            }).AddTo(disposables);
        }
    }
}
