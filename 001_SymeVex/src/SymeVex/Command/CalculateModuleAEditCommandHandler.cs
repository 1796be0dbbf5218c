/*
 * Connects a selected CalculateFloatModule A field to a new CalculateModuleAEditCommand. The first
 * change event executes the command, and each later value that differs from the text at selection
 * becomes the command's redo text.
 */
using UniRx;
using TMPro;
using UnityEngine;
using SymeVex.ModularSystem;

namespace SymeVex.Command
{
    public class CalculateModuleAEditCommandHandler : ModulePropertyEditCommandHandlerAbstract
    {
        public override void SelectInput(string moduleGUID, TMP_InputField inputField)
        {
            // Ends the subscription from the previous selection, so edits no longer reach an older
            // command.
            foreach (var disposable in disposables)
            {
                disposable.Dispose();
            }

            CalculateModuleAEditCommand calculateModuleAEditCommand = new CalculateModuleAEditCommand(moduleGUID, inputField);

            isFirstInput = true;
            preStr = inputField.text;
            inputField.onValueChanged.AsObservable().Subscribe(value =>
            {
                // Only the first change executes the command, so one selection yields one undo
                // entry however many keystrokes follow.
                if (isFirstInput)
                {
                    NodeEditorCommandManager.Instance.Execute(calculateModuleAEditCommand);
                }

                if (value != preStr)
                {
                    calculateModuleAEditCommand.UpdateNewStr(value);
                }

                isFirstInput = false;
            }).AddTo(disposables);
        }
    }
}
