/*
 * Builds a license dialog as a UI Toolkit element and switches it between an input screen, a
 * verifying screen, a success screen and an error screen, plus question and checklist notices that
 * reuse the error state. The constructor creates the fixed children once. SetState and the Show
 * methods then toggle their display, rewrite texts and status style classes, and refill the button
 * row, which is emptied on each switch. The legacy ID panel is shown only on the input and error
 * screens, and only while legacyVisible is true. Presses leave the dialog through events: OnResult
 * carries a result and an optional ID, and the two login events carry nothing and leave the next
 * screen to the subscriber.
 */
using UnityEngine;
using UnityEngine.UIElements;
using SymeVex.Localization;

namespace SymeVex.UIToolkit
{
    /// <summary>
    /// ダイアログの状態
    /// </summary>
    public enum LicenseDialogState
    {
        /// <summary>
        /// Pixiv ID入力
        /// </summary>
        Input,
        /// <summary>
        /// 認証中
        /// </summary>
        Verifying,
        /// <summary>
        /// 成功メッセージ表示
        /// </summary>
        Success,
        /// <summary>
        /// エラー表示
        /// </summary>
        Error
    }

    /// <summary>
    /// ダイアログの結果
    /// </summary>
    public enum LicenseDialogResult
    {
        /// <summary>
        /// Success is raised both by the verify button, with the extracted ID, and by the OK button
        /// on the success screen, with null, so subscribers must check the string to tell them
        /// apart.
        /// </summary>
        Success,      // 認証成功
        /// <summary>
        /// Raised with a null ID by the "Continue in Demo" button on the error screen.
        /// </summary>
        Failed,       // 認証失敗
        /// <summary>
        /// Raised by the button with the same "Continue in Demo" label, but on the input screen, so
        /// the label alone does not tell which result a press gives.
        /// </summary>
        Cancelled     // キャンセル
    }

    /// <summary>
    /// 内部ライセンス認証用ダイアログビュー
    /// </summary>
    public class LicenseDialogView : VisualElement
    {
        // UIエレメント
        private VisualElement dialogContainer;
        private Label titleLabel;
        private Label instructionLabel;
        /// <summary>
        /// Holds raw user text; read the ID through GetPixivId, which trims and normalizes it.
        /// </summary>
        private TextField pixivIdField;
        /// <summary>
        /// Shared message line for the verifying, success, error and notice screens; rich text is
        /// off, so markup in a message shows literally.
        /// </summary>
        private Label statusLabel;
        /// <summary>
        /// Filled only by ShowChecklist and hidden again by every other screen switch.
        /// </summary>
        private VisualElement checklistContainer;
        /// <summary>
        /// Emptied at every screen switch; the four fixed buttons below are moved in and out of it
        /// rather than rebuilt.
        /// </summary>
        private VisualElement buttonContainer;
        // 推奨: 公式サイトでログイン
        private VisualElement loginContainer;
        private Button webLoginButton;
        private Label webLoginHintLabel;
        private Button discordLoginButton;   // 旧ログイン（入口を控えめに）
        // レガシー: pixiv ID
        private VisualElement legacyContainer;
        private Label legacyDivider;
        /// <summary>
        /// Input uses verify (when legacy is visible) and cancel, success uses close, and error
        /// uses continue and verify.
        /// </summary>
        private Button cancelButton;
        private Button verifyButton;
        private Button continueButton;
        private Button closeButton;

        // イベント
        public event System.Action<LicenseDialogResult, string> OnResult;
        public event System.Action OnDiscordLoginRequested;  // 旧Discordログイン要求
        /// <summary>
        /// The dialog does not change screen on its own after raising this; the subscriber must
        /// call ShowVerifying, SetState or a notice method.
        /// </summary>
        public event System.Action OnWebLoginRequested;      // 公式サイトログイン要求

        /// <summary>
        /// Set to Error by the notice methods as well; SetLegacyVisible reads it to decide whether
        /// to apply a change at once.
        /// </summary>
        public LicenseDialogState CurrentState { get; private set; }
        /// <summary>
        /// Starts true, so the legacy panel and verify button appear on the first input screen
        /// unless SetLegacyVisible(false) is called.
        /// </summary>
        private bool legacyVisible = true;

        public LicenseDialogView()
        {
            // ラッパー互換（旧 dialog-* は USS に定義があれば適用される）
            AddToClassList("dialog-view");

            dialogContainer = new VisualElement();
            dialogContainer.AddToClassList("dialog-container");
            dialogContainer.AddToClassList("license-dialog-container");
            dialogContainer.style.minWidth = 520;
            dialogContainer.style.maxWidth = 720;   // 説明文を1–2行に収める
            dialogContainer.style.paddingLeft = 24;
            dialogContainer.style.paddingRight = 24;
            dialogContainer.style.paddingTop = 20;
            dialogContainer.style.paddingBottom = 20;
            Add(dialogContainer);

            // The input screen resets this text, and notice screens replace it.
            titleLabel = new Label(Loc.T("SymeVex License"));
            titleLabel.AddToClassList("dialog-message");
            titleLabel.AddToClassList("license-dialog-title");
            dialogContainer.Add(titleLabel);

            // 推奨: 公式サイトログイン（Discord / Google）
            loginContainer = new VisualElement();
            dialogContainer.Add(loginContainer);

            webLoginButton = new Button(OnWebLoginClicked)
            {
                text = Loc.T("Log in with SymeVex account / Subscribe")
            };
            webLoginButton.AddToClassList("dialog-button");
            webLoginButton.AddToClassList("dialog-button-yes");
            // Styled as the primary yes button while also carrying the discord-button class, so
            // USS rules for that class apply to it.
            webLoginButton.AddToClassList("license-dialog-discord-button");
            loginContainer.Add(webLoginButton);

            webLoginHintLabel = new Label(Loc.T("Sign in with Discord or Google. FANBOX / Patreon supporters: choose Discord and your Pro license is applied automatically. Card subscriptions start here too."));
            webLoginHintLabel.AddToClassList("license-dialog-instruction");
            webLoginHintLabel.style.whiteSpace = WhiteSpace.Normal;
            loginContainer.Add(webLoginHintLabel);

            // 旧方式 Discord（控えめな色味の入口）
            discordLoginButton = new Button(OnDiscordClicked)
            {
                text = Loc.T("Use the previous Discord login")
            };
            discordLoginButton.AddToClassList("license-dialog-legacy-link");
            // Background and borders are removed and the text muted so the button reads as a small
            // link below the main login.
            discordLoginButton.style.backgroundColor = Color.clear;
            discordLoginButton.style.borderTopWidth = 0;
            discordLoginButton.style.borderBottomWidth = 0;
            discordLoginButton.style.borderLeftWidth = 0;
            discordLoginButton.style.borderRightWidth = 0;
            discordLoginButton.style.color = Theme.MutedLink;
            discordLoginButton.style.fontSize = 12;
            discordLoginButton.style.alignSelf = Align.Center;
            discordLoginButton.style.marginTop = 14;
            // Inline style colors override USS, so hover is handled here: entering brightens the
            // grey, and leaving restores it.
            discordLoginButton.RegisterCallback<MouseEnterEvent>(_ => discordLoginButton.style.color = Theme.MutedLinkHover);
            discordLoginButton.RegisterCallback<MouseLeaveEvent>(_ => discordLoginButton.style.color = Theme.MutedLink);
            loginContainer.Add(discordLoginButton);

            // レガシー: pixiv ID（チェックボックスで表示切替）
            legacyContainer = new VisualElement();
            legacyContainer.AddToClassList("license-dialog-legacy");
            dialogContainer.Add(legacyContainer);

            // Heads the legacy panel; hiding legacyContainer hides it together with the
            // instruction and the input field.
            legacyDivider = new Label(Loc.T("— Legacy method (until Sep 30, 2026) —"));
            legacyDivider.AddToClassList("license-dialog-divider");
            legacyContainer.Add(legacyDivider);

            instructionLabel = new Label(Loc.T("Go to https://www.pixiv.net/ and log in with the account linked to FANBOX, then copy your My Page URL and paste it here."));
            instructionLabel.AddToClassList("license-dialog-instruction");
            legacyContainer.Add(instructionLabel);

            pixivIdField = new TextField();
            pixivIdField.AddToClassList("license-dialog-input");
            pixivIdField.label = Loc.T("Pixiv My Page URL or ID");
            legacyContainer.Add(pixivIdField);

            statusLabel = new Label();
            // Created empty; the input screen hides it until there is something to report.
            statusLabel.enableRichText = false;
            statusLabel.AddToClassList("license-dialog-status");
            statusLabel.style.whiteSpace = WhiteSpace.Normal;
            dialogContainer.Add(statusLabel);

            // 追加ステップ（ゲートウェイ参加など）用のチェックリスト領域
            checklistContainer = new VisualElement();
            checklistContainer.AddToClassList("license-checklist");
            // Hidden until ShowChecklist fills it.
            checklistContainer.style.display = DisplayStyle.None;
            checklistContainer.style.marginTop = 10;
            checklistContainer.style.marginBottom = 14;
            dialogContainer.Add(checklistContainer);

            buttonContainer = new VisualElement();
            buttonContainer.AddToClassList("dialog-button-container");
            dialogContainer.Add(buttonContainer);

            // The buttons, status line, checklist area and button row must all exist before
            // SetState runs, since it writes to each of them.
            CreateButtons();
            // Fills the button row and sets panel visibility before first display.
            SetState(LicenseDialogState.Input);
        }

        private void CreateButtons()
        {
            cancelButton = new Button(OnCancelClicked) { text = Loc.T("Continue in Demo") };
            cancelButton.AddToClassList("dialog-button");
            cancelButton.AddToClassList("dialog-button-no");

            verifyButton = new Button(OnVerifyClicked) { text = Loc.T("Authenticate (legacy)") };
            verifyButton.AddToClassList("dialog-button");
            verifyButton.AddToClassList("dialog-button-no");

            continueButton = new Button(OnContinueClicked) { text = Loc.T("Continue in Demo") };
            continueButton.AddToClassList("dialog-button");
            continueButton.AddToClassList("dialog-button-no");

            closeButton = new Button(OnCloseClicked) { text = "OK" };
            closeButton.AddToClassList("dialog-button");
            closeButton.AddToClassList("dialog-button-ok");
        }

        /// <summary>
        /// レガシー入力欄の表示を切り替える（入力画面表示中に直ちに反映）
        /// </summary>
        public void SetLegacyVisible(bool visible)
        {
            // The flag is stored in any state, but outside the input screen it only takes effect
            // at the next SetState to Input or Error, where the panel is re-evaluated.
            legacyVisible = visible;
            if (CurrentState == LicenseDialogState.Input)
            {
                legacyContainer.style.display = visible ? DisplayStyle.Flex : DisplayStyle.None;
            }
        }

        /// <summary>
        /// ダイアログの状態を変更
        /// </summary>
        public void SetState(LicenseDialogState state, string message = null)
        {
            CurrentState = state;
            // The common reset for every state is to empty the button row, hide the checklist and
            // show the status line, so each case only sets what differs.
            buttonContainer.Clear();
            checklistContainer.style.display = DisplayStyle.None;
            statusLabel.style.display = DisplayStyle.Flex;

            switch (state)
            {
                case LicenseDialogState.Input:
                    titleLabel.text = Loc.T("SymeVex License");
                    // Shown again explicitly, because the title may have been changed by a notice.
                    titleLabel.style.display = DisplayStyle.Flex;
                    loginContainer.style.display = DisplayStyle.Flex;
                    legacyContainer.style.display = legacyVisible ? DisplayStyle.Flex : DisplayStyle.None;
                    pixivIdField.SetEnabled(true);
                    statusLabel.text = "";
                    statusLabel.style.display = DisplayStyle.None;
                    // Both color classes are dropped so an earlier success or error style does not
                    // carry over.
                    statusLabel.RemoveFromClassList("license-dialog-status-error");
                    statusLabel.RemoveFromClassList("license-dialog-status-success");
                    if (legacyVisible)
                    {
                        buttonContainer.Add(verifyButton);
                    }
                    buttonContainer.Add(cancelButton);
                    break;

                // No buttons are added, so the user cannot act until the caller switches screen;
                // ShowVerifying can add a cancel button. The title is left as it was.
                case LicenseDialogState.Verifying:
                    loginContainer.style.display = DisplayStyle.None;
                    legacyContainer.style.display = DisplayStyle.None;
                    statusLabel.text = message ?? Loc.T("Checking...");
                    statusLabel.RemoveFromClassList("license-dialog-status-error");
                    statusLabel.RemoveFromClassList("license-dialog-status-success");
                    break;

                case LicenseDialogState.Success:
                    titleLabel.text = Loc.T("Authentication succeeded");
                    loginContainer.style.display = DisplayStyle.None;
                    legacyContainer.style.display = DisplayStyle.None;
                    statusLabel.text = message ?? Loc.T("License activated");
                    statusLabel.RemoveFromClassList("license-dialog-status-error");
                    statusLabel.AddToClassList("license-dialog-status-success");
                    // OK is the only way on from here, and it reports Success with a null ID.
                    buttonContainer.Add(closeButton);
                    break;

                case LicenseDialogState.Error:
                    // エラー後は入力を出し直して続行できる
                    loginContainer.style.display = DisplayStyle.Flex;
                    legacyContainer.style.display = legacyVisible ? DisplayStyle.Flex : DisplayStyle.None;
                    pixivIdField.SetEnabled(true);
                    statusLabel.text = message ?? Loc.T("Authentication failed");
                    statusLabel.RemoveFromClassList("license-dialog-status-success");
                    statusLabel.AddToClassList("license-dialog-status-error");
                    // Continue comes first and reports Failed; verify is appended only while the
                    // legacy panel is visible, so an edited ID can be resubmitted.
                    buttonContainer.Add(continueButton);
                    if (legacyVisible)
                    {
                        buttonContainer.Add(verifyButton);
                    }
                    break;
            }
        }

        /// <summary>
        /// 認証中の表示。onCancel を渡すとキャンセルボタンを表示する。
        /// </summary>
        public void ShowVerifying(string message, System.Action onCancel = null)
        {
            // Repeats the reset and text of SetState(Verifying), then adds the optional button
            // after the row has been emptied.
            CurrentState = LicenseDialogState.Verifying;
            buttonContainer.Clear();
            checklistContainer.style.display = DisplayStyle.None;
            statusLabel.style.display = DisplayStyle.Flex;
            loginContainer.style.display = DisplayStyle.None;
            legacyContainer.style.display = DisplayStyle.None;
            statusLabel.text = message ?? Loc.T("Checking...");
            statusLabel.RemoveFromClassList("license-dialog-status-error");
            statusLabel.RemoveFromClassList("license-dialog-status-success");

            if (onCancel != null)
            {
                // A new button is made on each call, and the previous one was dropped by the Clear
                // above. Pressing it only calls onCancel; the screen stays until the caller
                // changes it.
                var cancel = new Button(() => onCancel()) { text = Loc.T("Cancel") };
                cancel.AddToClassList("dialog-button");
                cancel.AddToClassList("dialog-button-no");
                buttonContainer.Add(cancel);
            }
        }

        /// <summary>
        /// 成功表示（既定メッセージ）
        /// </summary>
        public void SetSuccessMessage()
        {
            // A null message makes the success screen show its default "License activated" text.
            SetState(LicenseDialogState.Success);
        }

        public void ShowSuccess(string message)
        {
            // A null message also falls back to the default text.
            SetState(LicenseDialogState.Success, message);
        }

        /// <summary>
        /// 汎用の選択ダイアログ（「決め直す」等の確認用）。
        /// </summary>
        public void ShowQuestion(string title, string message, params QuestionOption[] options)
        {
            // Hides the login and legacy panels and replaces the title and message; buttons are
            // then added in option order, and an empty option list leaves the row empty.
            PrepareNoticeLayout(title, message);

            foreach (var option in options)
            {
                var captured = option;
                // A null OnSelect gives a button that does nothing; no option closes or changes
                // the dialog itself.
                var button = new Button(() => captured.OnSelect?.Invoke()) { text = captured.Label };
                button.AddToClassList("dialog-button");
                // Primary options get the yes styling, and all others get the no styling.
                button.AddToClassList(captured.Primary ? "dialog-button-yes" : "dialog-button-no");
                buttonContainer.Add(button);
            }
        }

        /// <summary>
        /// 追加ステップ（ゲートウェイ参加など）を確認させる通知。
        /// </summary>
        public void ShowChecklist(string title, string intro, ChecklistItem[] items, System.Action onRetry, System.Action onDemo)
        {
            // PrepareNoticeLayout hides the checklist area, so it is cleared and shown again just
            // below.
            PrepareNoticeLayout(title, intro);

            // 項目一覧（トグルはユーザーが自己確認するためのもの。状態保存も判定もしない）
            checklistContainer.Clear();
            // The preceding Clear removes rows from an earlier call, so repeated calls do not
            // stack rows.
            checklistContainer.style.display = DisplayStyle.Flex;

            foreach (var item in items)
            {
                var row = new VisualElement();
                row.AddToClassList("license-checklist-row");
                // The toggle and the link button keep their size, while the label grows and
                // shrinks to fill the row and wraps.
                row.style.flexDirection = FlexDirection.Row;
                row.style.alignItems = Align.Center;
                row.style.marginBottom = 10;

                // The toggle value is never read; it only lets the user tick off steps.
                var toggle = new Toggle();
                toggle.AddToClassList("license-checklist-toggle");
                toggle.style.flexShrink = 0;
                toggle.style.marginRight = 10;
                row.Add(toggle);

                var label = new Label(item.Label);
                label.AddToClassList("license-checklist-label");
                label.style.whiteSpace = WhiteSpace.Normal;
                label.style.flexGrow = 1;
                label.style.flexShrink = 1;
                label.style.color = Color.white;
                row.Add(label);

                // The link button is added only when Url is non-empty; without one the row is just
                // a toggle and a label.
                if (!string.IsNullOrEmpty(item.Url))
                {
                    var url = item.Url;
                    // Opens this row's address through the platform's URL handler. An empty
                    // LinkLabel falls back to the localized "Open".
                    var linkButton = new Button(() => Application.OpenURL(url))
                    {
                        text = string.IsNullOrEmpty(item.LinkLabel) ? Loc.T("Open") : item.LinkLabel
                    };
                    linkButton.AddToClassList("dialog-button");
                    linkButton.AddToClassList("license-checklist-link");
                    linkButton.style.flexShrink = 0;
                    linkButton.style.marginLeft = 12;
                    row.Add(linkButton);
                }

                checklistContainer.Add(row);
            }

            // Retry and demo only invoke their callbacks, and a null callback makes the button do
            // nothing; neither changes the screen.
            var retryButton = new Button(() => onRetry?.Invoke()) { text = Loc.T("Done — log in again") };
            retryButton.AddToClassList("dialog-button");
            retryButton.AddToClassList("dialog-button-yes");
            buttonContainer.Add(retryButton);

            var demoButton = new Button(() => onDemo?.Invoke()) { text = Loc.T("Continue in Demo") };
            demoButton.AddToClassList("dialog-button");
            demoButton.AddToClassList("dialog-button-no");
            buttonContainer.Add(demoButton);
        }

        /// <summary>
        /// Shared by ShowQuestion and ShowChecklist. Marking the state Error keeps SetLegacyVisible
        /// from reopening the legacy panel over a notice, because it acts only on Input.
        /// </summary>
        private void PrepareNoticeLayout(string title, string message)
        {
            // エラー表示相当の状態に整えてから通知内容で上書き
            CurrentState = LicenseDialogState.Error;
            buttonContainer.Clear();
            checklistContainer.style.display = DisplayStyle.None;
            statusLabel.style.display = DisplayStyle.Flex;

            titleLabel.text = title;
            titleLabel.style.display = DisplayStyle.Flex;
            loginContainer.style.display = DisplayStyle.None;
            legacyContainer.style.display = DisplayStyle.None;
            statusLabel.text = message;
            statusLabel.RemoveFromClassList("license-dialog-status-success");
            // Both color classes are removed, so notice text uses the plain status style.
            statusLabel.RemoveFromClassList("license-dialog-status-error");
        }

        /// <summary>
        /// Pixiv IDを設定
        /// </summary>
        public void SetPixivId(string pixivId)
        {
            // Null is stored as an empty string, so GetPixivId always gets a string to trim.
            pixivIdField.value = pixivId ?? "";
        }

        /// <summary>
        /// Pixiv ID（または URL）を取得し、URL から数字IDを抽出して返す
        /// </summary>
        public string GetPixivId()
        {
            // Whitespace-only input trims to empty and is rejected at once.
            string input = pixivIdField.value?.Trim() ?? "";
            if (string.IsNullOrEmpty(input))
            {
                // The empty string is the one failure value for every rejected input, and
                // OnVerifyClicked turns it into the invalid_input error.
                return "";
            }

            // pixiv.net/users/<数字> → 数字ID
            var userMatch = System.Text.RegularExpressions.Regex.Match(input,
                @"pixiv\.net/users/(\d+)");
            // The pattern is not anchored, so the first users/<digits> segment anywhere in the
            // text wins; a My Page URL whose path ends in users/12345 gives "12345", and trailing
            // query text is ignored.
            if (userMatch.Success)
            {
                return userMatch.Groups[1].Value;
            }

            // 数字のみ
            if (System.Text.RegularExpressions.Regex.IsMatch(input, @"^\d+$"))
            {
                // Digits-only input such as "678" is returned as is; names, other URLs and mixed
                // text fall through to the empty result.
                return input;
            }

            // 不正入力
            return "";
        }

        /// <summary>
        /// エラーメッセージを設定
        /// </summary>
        public void SetErrorMessage(string errorType)
        {
            // An unknown or null code falls to the generic message. The \n breaks in the texts
            // split them across lines of the status label.
            string message = errorType switch
            {
                "not_found" => Loc.T("This Pixiv ID is not registered.\nMake sure you are supporting on FANBOX."),
                "expired" => Loc.T("Your license has expired.\nPlease renew your support on FANBOX."),
                "network" => Loc.T("Could not reach the server.\nCheck your internet connection."),
                "invalid_input" => Loc.T("Enter a valid Pixiv URL or ID."),
                _ => Loc.T("Authentication failed")
            };

            // Going through Error brings the login and legacy panels back, so the user can correct
            // the ID and retry.
            SetState(LicenseDialogState.Error, message);
        }

        // ボタンのイベントハンドラ
        private void OnDiscordClicked()
        {
            OnDiscordLoginRequested?.Invoke();
        }

        private void OnWebLoginClicked()
        {
            OnWebLoginRequested?.Invoke();
        }

        private void OnCancelClicked()
        {
            // キャンセル結果を通知
            OnResult?.Invoke(LicenseDialogResult.Cancelled, null);
        }

        private void OnVerifyClicked()
        {
            // Invalid input never reaches OnResult; the dialog switches to the error screen and
            // stays open.
            string pixivId = GetPixivId();
            if (string.IsNullOrEmpty(pixivId))
            {
                SetErrorMessage("invalid_input");
                return;
            }

            // 認証処理を開始（呼び出し元が処理）
            OnResult?.Invoke(LicenseDialogResult.Success, pixivId);
        }

        private void OnContinueClicked()
        {
            // 認証失敗のまま続行する場合
            OnResult?.Invoke(LicenseDialogResult.Failed, null);
        }

        /// <summary>
        /// Unlike the verify button, this reports Success with a null ID, which marks that the
        /// dialog can be closed.
        /// </summary>
        private void OnCloseClicked()
        {
            // ダイアログを閉じるコールバック
            OnResult?.Invoke(LicenseDialogResult.Success, null);
        }

        /// <summary>
        /// ダイアログ用のリンク色
        /// </summary>
        private static class Theme
        {
            /// <summary>
            /// Opaque greys: the link rests at 66% brightness and hovers at 90%.
            /// </summary>
            public static readonly Color MutedLink = new Color(0.66f, 0.66f, 0.66f);
            public static readonly Color MutedLinkHover = new Color(0.90f, 0.90f, 0.90f);
        }

        /// <summary>
        /// UXMLファクトリ（必要に応じて使用）
        /// </summary>
        public new class UxmlFactory : UxmlFactory<LicenseDialogView, VisualElement.UxmlTraits>
        {
        }
    }
}
