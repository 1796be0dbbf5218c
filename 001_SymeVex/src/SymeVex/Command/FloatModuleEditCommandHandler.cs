/*
 * Each time a FloatModule field is selected, this drops earlier subscriptions, creates a
 * FloatModuleEditCommand holding the current text, and subscribes to value changes. The first
 * change executes it, and later differing text updates its redo value.
 */
using UniRx;
using TMPro;

namespace SymeVex.Command
{
    public class FloatModuleEditCommandHandler : ModulePropertyEditCommandHandlerAbstract
    {
        public override void SelectInput(string moduleGUID, TMP_InputField inputField)
        {
            // Ends the previous selection's subscription.
            foreach (var disposable in disposables)
            {
                disposable.Dispose();
            }


            FloatModuleEditCommand floatModuleEditCommand = new FloatModuleEditCommand(moduleGUID, inputField);

            isFirstInput = true;
            preStr = inputField.text;
            inputField.onValueChanged.AsObservable().Subscribe(value =>
            {
                // Executing once per selection keeps all keystrokes of one edit in a single undo
                // step.
                if (isFirstInput)
                {
                    NodeEditorCommandManager.Instance.Execute(floatModuleEditCommand);
                }

                if (value != preStr)
                {
                    floatModuleEditCommand.UpdateNewStr(value);
                }

                isFirstInput = false;
            }).AddTo(disposables);
        }
    }
}
