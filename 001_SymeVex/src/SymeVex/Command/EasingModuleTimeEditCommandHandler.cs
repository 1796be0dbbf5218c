/*
 * On each selection of the EasingModule time field, old subscriptions are disposed and a new
 * EasingModuleTimeEditCommand is created. Its first change executes the command, and each
 * differing value is kept as the redo text.
 */
using UniRx;
using TMPro;
using UnityEngine;
using SymeVex.ModularSystem;

namespace SymeVex.Command
{
    public class EasingModuleTimeEditCommandHandler : ModulePropertyEditCommandHandlerAbstract
    {
        public override void SelectInput(string moduleGUID, TMP_InputField inputField)
        {
            // Stops value changes from flowing into the command made at the previous selection.
            foreach (var disposable in disposables)
            {
                disposable.Dispose();
            }


            EasingModuleTimeEditCommand easingModuleTimeEditCommand = new EasingModuleTimeEditCommand(moduleGUID, inputField);

            isFirstInput = true;
            preStr = inputField.text;
            inputField.onValueChanged.AsObservable().Subscribe(value =>
            {
                // The command reaches the undo stack on the first change only, so one selection
                // yields one entry.
                if (isFirstInput)
                {
                    NodeEditorCommandManager.Instance.Execute(easingModuleTimeEditCommand);
                }

                if (value != preStr)
                {
                    easingModuleTimeEditCommand.UpdateNewStr(value);
                }

                isFirstInput = false;
            }).AddTo(disposables);
        }
    }
}
