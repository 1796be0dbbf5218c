/*
 * Binds the EasingModule end field to a fresh EasingModuleEndEditCommand on each selection. The
 * first value change executes the command, and each differing value becomes its redo text.
 */
using UniRx;
using TMPro;
using UnityEngine;
using SymeVex.ModularSystem;

namespace SymeVex.Command
{
    public class EasingModuleEndEditCommandHandler : ModulePropertyEditCommandHandlerAbstract
    {
        public override void SelectInput(string moduleGUID, TMP_InputField inputField)
        {
            // Disposes the subscription left by the previous selection, so that the old command
            // receives no more text.
            foreach (var disposable in disposables)
            {
                disposable.Dispose();
            }


            EasingModuleEndEditCommand easingModuleEndEditCommand = new EasingModuleEndEditCommand(moduleGUID, inputField);

            isFirstInput = true;
            preStr = inputField.text;
            inputField.onValueChanged.AsObservable().Subscribe(value =>
            {
                // Executing only on the first change keeps one undo step per selection.
                if (isFirstInput)
                {
                    NodeEditorCommandManager.Instance.Execute(easingModuleEndEditCommand);
                }

                if (value != preStr)
                {
                    easingModuleEndEditCommand.UpdateNewStr(value);
                }

                isFirstInput = false;
            }).AddTo(disposables);
        }
    }
}
