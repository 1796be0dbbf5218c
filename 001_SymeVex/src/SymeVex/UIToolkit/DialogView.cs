/*
 * Builds a dialog box element: a container holding a message label and a button row, styled
 * through CSS classes. ShowYesNo, ShowOK and ShowChoices set the message and rebuild the buttons,
 * which report clicks through OnResult (bool) or OnChoice (index). SetSize and SetDetail adjust
 * the container afterwards. The view only raises events, so whoever listens must close it, as
 * DialogManager does.
 */
using System;
using SymeVex.Localization;
using UnityEngine;
using UnityEngine.UIElements;

namespace SymeVex.UIToolkit
{
    public class DialogView : VisualElement
    {

        /// <summary>
        /// Lets the element be created from UXML with the default traits.
        /// </summary>
        public class UxmlFactory : UxmlFactory<DialogView, UxmlTraits> { }

        private VisualElement dialogContainer;
        private Label messageLabel;
        private VisualElement buttonContainer;

        public event Action<bool> OnResult;
        public event Action<int> OnChoice;

        public DialogView()
        {
            AddToClassList("dialog-view");

            dialogContainer = new VisualElement();
            dialogContainer.AddToClassList("dialog-container");
            Add(dialogContainer);

            messageLabel = new Label();
            messageLabel.AddToClassList("dialog-message");
            dialogContainer.Add(messageLabel);

            buttonContainer = new VisualElement();
            buttonContainer.AddToClassList("dialog-button-container");
            dialogContainer.Add(buttonContainer);
        }

        public void ShowYesNo(string message)
        {
            messageLabel.text = message;
            // Clearing first means a repeated Show call replaces the buttons instead of adding
            // more.
            buttonContainer.Clear();

            Button noButton = new Button(() => OnResult?.Invoke(false))
            {
                text = Loc.T("No")
            };
            noButton.AddToClassList("dialog-button");
            noButton.AddToClassList("dialog-button-no");

            Button yesButton = new Button(() => OnResult?.Invoke(true))
            {
                text = Loc.T("Yes")
            };
            yesButton.AddToClassList("dialog-button");
            yesButton.AddToClassList("dialog-button-yes");

            // No is added before Yes, so No comes first in the row. Both share dialog-button and
            // differ only by the -no and -yes classes.
            buttonContainer.Add(noButton);
            buttonContainer.Add(yesButton);
        }
    
        public void ShowChoices(string message, string[] choices)
        {
            messageLabel.text = message;
            buttonContainer.Clear();

            for (int i = 0; i < choices.Length; i++)
            {
                // This per-iteration copy is needed because capturing the single loop variable i
                // would make every button report choices.Length.
                int idx = i;
                Button choiceButton = new Button(() => OnChoice?.Invoke(idx))
                {
                    text = choices[i]
                };
                choiceButton.AddToClassList("dialog-button");
                buttonContainer.Add(choiceButton);
            }
        }
    
    public void ShowOK(string message)
    {
        messageLabel.text = message;
        buttonContainer.Clear();

        Button okButton = new Button(() => OnResult?.Invoke(true))
        {
            text = Loc.T("OK")
        };
        okButton.AddToClassList("dialog-button");
        okButton.AddToClassList("dialog-button-ok");
        buttonContainer.Add(okButton);
    }
    public void SetSize(Vector2 size)
    {
        // The float values become lengths in pixels.
        dialogContainer.style.width = size.x;
        dialogContainer.style.height = size.y;
    }

    // 補足リスト（DialogListView など）をメッセージとボタンの間に差し込む。
    // 縦が足りないときはリスト自身でスクロールできるよう、ScrollView で包む。
    public void SetDetail(VisualElement detail)
    {
        ScrollView scroll = new ScrollView(ScrollViewMode.Vertical);
        scroll.AddToClassList("dialog-detail");
        scroll.Add(detail);
        // ボタンの直前（メッセージとボタンの間）に置く
        dialogContainer.Insert(dialogContainer.IndexOf(buttonContainer), scroll);
        // 補足付きのメッセージ用スタイルを適用する
        messageLabel.AddToClassList("dialog-message--with-detail");
    }

    }

}
