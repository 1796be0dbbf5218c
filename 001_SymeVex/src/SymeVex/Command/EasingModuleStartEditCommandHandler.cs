/*
 * Connects the EasingModule start field to a new EasingModuleStartEditCommand whenever it is
 * selected. The first change event pushes the command onto the undo stack, and later differing
 * values are stored as its redo text.
 */
using UniRx;
using TMPro;
using UnityEngine;
using SymeVex.ModularSystem;

namespace SymeVex.Command
{
    public class EasingModuleStartEditCommandHandler : ModulePropertyEditCommandHandlerAbstract
    {
        public override void SelectInput(string moduleGUID, TMP_InputField inputField)
        {
            // Earlier subscriptions are disposed so that only the newest command receives edits.
            foreach (var disposable in disposables)
            {
                disposable.Dispose();
            }


            EasingModuleStartEditCommand easingModuleStartEditCommand = new EasingModuleStartEditCommand(moduleGUID, inputField);

            isFirstInput = true;
            preStr = inputField.text;
            inputField.onValueChanged.AsObservable().Subscribe(value =>
            {
                // isFirstInput was just reset in this method, so each selection executes exactly
                // one command.
                if (isFirstInput)
                {
                    NodeEditorCommandManager.Instance.Execute(easingModuleStartEditCommand);
                }

                if (value != preStr)
                {
                    easingModuleStartEditCommand.UpdateNewStr(value);
                }

                isFirstInput = false;
            }).AddTo(disposables);
        }
    }
}
