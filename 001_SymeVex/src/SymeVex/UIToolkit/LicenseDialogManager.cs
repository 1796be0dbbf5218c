/*
 * Runs the license dialog on a full-screen overlay. At start it may silently refresh an account
 * session, then opens the dialog only when the license state needs it. The dialog view raises
 * events for pixiv ID entry, Discord login and browser account login. Each handler awaits a
 * LicenseManager call and maps the status to a success, question or checklist screen, whose
 * buttons retry the same flow or fall back to demo. ShowAsync returns a task that completes only
 * through CloseDialog. The Discord and browser flows share one cancellation source, so starting
 * either one drops the result of the one before it.
 */
using System;
using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.UIElements;
using SymeVex.License;
using SymeVex.License.Accounts;
using SymeVex.License.Discord;
using SymeVex.Localization;

namespace SymeVex.UIToolkit
{
    /// <summary>
    /// ライセンスダイアログ管理。pixiv IDの入力・認証を担当するシンプルなダイアログ。
    /// </summary>
    public class LicenseDialogManager : MonoBehaviour
    {
        /// <summary>
        /// Must be assigned in the inspector; Start reads its rootVisualElement as the host for the
        /// overlay.
        /// </summary>
        [SerializeField] private UIDocument uiDocument;

        /// <summary>
        /// Cached in Start; ShowAsync and ShowLoadingOverlay attach the overlay to it lazily, on
        /// first use.
        /// </summary>
        private VisualElement root;
        /// <summary>
        /// One overlay is reused for every opening; closing only sets display to None and never
        /// removes it from root.
        /// </summary>
        private VisualElement overlay;
        private LicenseDialogView dialogView;

        /// <summary>
        /// Created fresh by each ShowAsync, completed and cleared by CloseDialog; null whenever no
        /// ShowAsync caller is waiting.
        /// </summary>
        private TaskCompletionSource<LicenseDialogResult> currentTask;

        // Discord認証のキャンセル用。Discord/Web 両フローで共有し、同時に1つだけ。
        private System.Threading.CancellationTokenSource discordCts;

        /// <summary>
        /// Set in Awake by the first instance; duplicates never overwrite it.
        /// </summary>
        public static LicenseDialogManager Instance { get; private set; }

        private void Awake()
        {
            // The first instance wins; a later duplicate destroys its whole GameObject and returns
            // before touching Instance.
            if (Instance != null && Instance != this)
            {
                Destroy(gameObject);
                return;
            }
            Instance = this;
        }

        /// <summary>
        /// The overlay must exist before the startup check, because that check may call ShowAsync,
        /// which adds and shows the overlay.
        /// </summary>
        private async void Start()
        {
            root = uiDocument.rootVisualElement;
            CreateOverlay();

            // 起動時のライセンスチェック
            await CheckLicenseOnStartup();
        }

        /// <summary>
        /// Setting all four edges to 0 with absolute positioning stretches the overlay over the
        /// root. The backdrop is 70% opaque black with the view centred, and it starts hidden. The
        /// view's three events are subscribed once here.
        /// </summary>
        private void CreateOverlay()
        {
            overlay = new VisualElement();
            overlay.AddToClassList("dialog-view");
            overlay.style.position = Position.Absolute;
            overlay.style.left = 0;
            overlay.style.top = 0;
            overlay.style.right = 0;
            overlay.style.bottom = 0;
            overlay.style.backgroundColor = new Color(0, 0, 0, 0.7f);
            overlay.style.alignItems = Align.Center;
            overlay.style.justifyContent = Justify.Center;
            overlay.style.display = DisplayStyle.None;

            dialogView = new LicenseDialogView();
            dialogView.OnResult += OnDialogResult;
            dialogView.OnDiscordLoginRequested += OnDiscordLoginRequested;
            dialogView.OnWebLoginRequested += OnWebLoginRequested;
            overlay.Add(dialogView);
        }

        /// <summary>直前の認証フローを中断し、これから始まるフロー用のCancelSourceを作り直す。</summary>
        private System.Threading.CancellationTokenSource BeginBrowserFlow()
        {
            // The previous flow's token is cancelled before its source is replaced; that flow then
            // sees discordCts no longer equals its own source after its await, and discards its
            // result.
            discordCts?.Cancel();
            discordCts?.Dispose();
            discordCts = new System.Threading.CancellationTokenSource();
            return discordCts;
        }

        /// <summary>
        /// アカウントログイン（Web/メールリンク）。ライセンス発行済みでもDiscordサポーター登録前でも、
        /// ここでアカウントにログインしていれば認証済みとして扱う。
        /// </summary>
        private async void OnWebLoginRequested()
        {
            // The source is kept in a local so the cancel button and the staleness check below
            // refer to this flow only, even after another flow replaces discordCts.
            var cts = BeginBrowserFlow();
            dialogView.ShowVerifying(Loc.T("Waiting for your browser…\nSign in on the account page (or subscribe), then return to SymeVex."), () =>
            {
                cts.Cancel();
            });

            var result = await LicenseManager.Instance.LoginViaBrowser(cts.Token);
            // If another Discord or browser flow began during the await, discordCts points at a
            // newer source; returning here keeps this older result from overwriting the newer
            // screen.
            if (discordCts != cts) return; // このフローは中断済み

            switch (result.Status)
            {
                case AccountLoginStatus.Ok:
                    // An Ok login alone does not mean a license; IsFullVersion after the login
                    // decides. Otherwise the reason and claims choose the screen: a supporter-role
                    // reason shows the checklist, a missing discord_id offers linking, and
                    // anything else offers subscribing.
                    if (LicenseManager.Instance.IsFullVersion)
                    {
                        // ライセンス発行済み（Proへ昇格）
                        dialogView.ShowSuccess(Loc.T("License activated ({0})", result.Tier));
                    }
                    else if (IsSupporterRoleMissing(result.Reason))
                    {
                        // Discord連携アカウントだが、サポーター登録直後でロールがまだ未反映
                        ShowTroubleChecklist(() => OnWebLoginRequested());
                    }
                    else if (string.IsNullOrEmpty(result.Claims?.discord_id))
                    {
                        // サポーター登録ではなく、直接購入してウェブでログインしたアカウント
                        dialogView.ShowQuestion(Loc.T("No subscription found"),
                            Loc.T("You are signed in, but this account has no active subscription.\n" +
                                  "Supporting on FANBOX / Patreon? Link Discord on the account page and your Pro license will be applied.\n" +
                                  "Otherwise you can subscribe there."),
                            new[]
                            {
                                new QuestionOption(Loc.T("Open account page"), () => OnWebLoginRequested(), primary: true),
                                new QuestionOption(Loc.T("Continue in Demo"), () => ContinueAsDemo())
                            });
                    }
                    else
                    {
                        // Discordサポーター認証もライセンス発行のための購入もない
                        dialogView.ShowQuestion(Loc.T("No subscription found"),
                            Loc.T("You are signed in, but this account has no active subscription.\nSubscribe on the account page, then try again."),
                            new[]
                            {
                                new QuestionOption(Loc.T("Open account page"), () => OnWebLoginRequested(), primary: true),
                                new QuestionOption(Loc.T("Continue in Demo"), () => ContinueAsDemo())
                            });
                    }
                    break;

                case AccountLoginStatus.Cancelled:
                    // Cancelling returns to the input screen without closing, so the ShowAsync
                    // task stays pending.
                    dialogView.SetState(LicenseDialogState.Input);
                    break;

                case AccountLoginStatus.Timeout:
                    // Each retry button re-enters OnWebLoginRequested, which starts a fresh
                    // cancellation source and cancels this one.
                    dialogView.ShowQuestion(Loc.T("Timed out"),
                        Loc.T("Authentication did not finish in time.\nFinish signing in on the account page, then try again."),
                        new[]
                        {
                            new QuestionOption(Loc.T("Log in again"), () => OnWebLoginRequested(), primary: true),
                            new QuestionOption(Loc.T("Continue in Demo"), () => ContinueAsDemo())
                        });
                    break;

                case AccountLoginStatus.NetworkError:
                    dialogView.ShowQuestion(Loc.T("Connection error"),
                        Loc.T("Could not reach the server.\nCheck your internet connection."),
                        new[]
                        {
                            new QuestionOption(Loc.T("Log in again"), () => OnWebLoginRequested(), primary: true),
                            new QuestionOption(Loc.T("Continue in Demo"), () => ContinueAsDemo())
                        });
                    break;

                // Any status not listed above, DeviceLimit included, lands here; an empty Error
                // falls back to a generic message.
                default:
                    dialogView.ShowQuestion(Loc.T("Authentication failed"),
                        string.IsNullOrEmpty(result.Error)
                            ? Loc.T("Please try again later.")
                            : Loc.T("Error: {0}", result.Error),
                        new[]
                        {
                            new QuestionOption(Loc.T("Log in again"), () => OnWebLoginRequested(), primary: true),
                            new QuestionOption(Loc.T("Continue in Demo"), () => ContinueAsDemo())
                        });
                    break;
            }
        }

        /// <summary>アカウントログインの失敗理由が「支援ロールがない」系か（not_member/no_role）。</summary>
        private static bool IsSupporterRoleMissing(string reason)
        {
            // Exact, case-sensitive comparison; null or any other reason gives false.
            return reason == "no_role" || reason == "not_member";
        }

        /// <summary>
        /// seats is only put into the message text; the primary button reopens the browser login,
        /// where a license can be moved to this device.
        /// </summary>
        private void ShowDeviceLimit(int seats)
        {
            dialogView.ShowQuestion(Loc.T("License in use on another device"),
                Loc.T("All {0} license(s) on this account are in use on other devices.\nLog in from the browser to choose a license and move it to this device.", seats),
                new[]
                {
                    new QuestionOption(Loc.T("Log in / subscribe in browser"), () => OnWebLoginRequested(), primary: true),
                    new QuestionOption(Loc.T("Continue in Demo"), () => ContinueAsDemo())
                });
        }

        // ---- Discord認証 ----

        private async void OnDiscordLoginRequested()
        {
            // Shares discordCts with the browser flow, so starting this flow cancels a pending
            // browser login and the reverse.
            var cts = BeginBrowserFlow();
            dialogView.ShowVerifying(Loc.T("Waiting for your browser…\nComplete the Discord login in your browser."), () =>
            {
                cts.Cancel();
            });

            DiscordAuthResult result;
            try
            {
                // Unlike the browser flow, an exception from the Discord call is caught here and
                // shown as a retryable error.
                result = await LicenseManager.Instance.VerifyDiscordLicense(cts.Token);
            }
            catch (Exception ex)
            {
                // Only the current flow logs the exception and shows an error; a flow replaced by
                // a newer one returns silently.
                if (discordCts != cts) return; // このフローは中断済み
                Debug.LogError("[LicenseDialog] Discord auth exception: " + ex);
                dialogView.ShowQuestion(Loc.T("Authentication failed"),
                    Loc.T("An unexpected error occurred. Please try again."),
                    new[]
                    {
                        new QuestionOption(Loc.T("Log in again"), () => OnDiscordLoginRequested(), primary: true),
                        new QuestionOption(Loc.T("Continue in Demo"), () => ContinueAsDemo())
                    });
                return;
            }
            // Same staleness check as the browser flow, applied to normal results.
            if (discordCts != cts) return; // このフローは中断済み

            switch (result.Status)
            {
                case DiscordAuthStatus.Ok:
                    dialogView.ShowSuccess(Loc.T("License activated ({0})", result.Tier));
                    break;

                case DiscordAuthStatus.NotMember:
                // Both membership failures share the checklist, whose retry reruns the Discord
                // flow.
                case DiscordAuthStatus.NoRole:
                    ShowTroubleChecklist(() => OnDiscordLoginRequested());
                    break;

                case DiscordAuthStatus.Cancelled:
                    // Returns to the input screen; the dialog stays open and the ShowAsync task
                    // stays pending.
                    dialogView.SetState(LicenseDialogState.Input);
                    break;

                case DiscordAuthStatus.Timeout:
                    dialogView.ShowQuestion(Loc.T("Timed out"),
                        Loc.T("Authentication did not finish in time.\nComplete the Discord login in your browser, then try again."),
                        new[]
                        {
                            new QuestionOption(Loc.T("Log in again"), () => OnDiscordLoginRequested(), primary: true),
                            new QuestionOption(Loc.T("Continue in Demo"), () => ContinueAsDemo())
                        });
                    break;

                case DiscordAuthStatus.NetworkError:
                    dialogView.ShowQuestion(Loc.T("Connection error"),
                        Loc.T("Could not reach the server.\nCheck your internet connection."),
                        new[]
                        {
                            new QuestionOption(Loc.T("Log in again"), () => OnDiscordLoginRequested(), primary: true),
                            new QuestionOption(Loc.T("Continue in Demo"), () => ContinueAsDemo())
                        });
                    break;

                default:
                    dialogView.ShowQuestion(Loc.T("Authentication failed"),
                        string.IsNullOrEmpty(result.Error)
                            ? Loc.T("Please try again later.")
                            : Loc.T("Error: {0}", result.Error),
                        new[]
                        {
                            new QuestionOption(Loc.T("Log in again"), () => OnDiscordLoginRequested(), primary: true),
                            new QuestionOption(Loc.T("Continue in Demo"), () => ContinueAsDemo())
                        });
                    break;
            }
        }

        /// <summary>
        /// サポーターを判定できず NotMember/NoRole に落ちた時の対処チェックリスト。
        /// 各項目はブラウザを開いて直す（リンク項目）か、自己修復完了を待つ（注記）。
        /// </summary>
        private void ShowTroubleChecklist(Action onRetry)
        {
            // Items with both a link label and a URL open the browser without closing the dialog.
            // The last item has only a label, so it is a note. onRetry is the caller's own flow
            // restart, and the final callback falls back to demo.
            dialogView.ShowChecklist(Loc.T("Could not verify your license"),
                Loc.T("Discord login succeeded, but no supporter role was found.\nCheck the items below, fix any that apply, then choose \"Log in again\"."),
                new[]
                {
                    new ChecklistItem(Loc.T("You support Pro on FANBOX or Patreon"), Loc.T("Support page"), DiscordAuthConfig.PurchaseUrl),
                    new ChecklistItem(Loc.T("Your support account is linked to Discord"), Loc.T("How to link"), DiscordAuthConfig.LinkGuideUrl),
                    new ChecklistItem(Loc.T("You have joined the SymeVex Discord server"), Loc.T("Join server"), "https://discord.gg/INVITE_CODE"),
                    new ChecklistItem(Loc.T("It has been a while since linking (login can fail right after linking)"))
                },
                onRetry, () => ContinueAsDemo());
        }

        // ---- common ----

        private void ContinueAsDemo()
        {
            // The demo fallback completes the ShowAsync task with Failed, so callers cannot tell
            // it apart from a failed login by the result alone.
            LicenseManager.Instance?.SkipToDemo();
            CloseDialog(LicenseDialogResult.Failed);
        }

        /// <summary>
        /// ダイアログを開く。prefilledPixivIdにはPro時のIDを渡すと入力欄に表示される。
        /// afterOpen は表示直後に呼ばれる（認証開始メッセージを結果ダイアログの下地にするために使う）。
        /// </summary>
        public async Task<LicenseDialogResult> ShowAsync(string prefilledPixivId = null, Action afterOpen = null)
        {
            // Each opening gets its own completion source, which CloseDialog completes.
            currentTask = new TaskCompletionSource<LicenseDialogResult>();

            // Precedence is the argument, then the manager's current ID, then an empty string; for
            // example, ShowAsync() with a current ID of "123" fills in "123".
            var pixivId = prefilledPixivId ?? LicenseManager.Instance?.CurrentPixivId ?? "";
            // The legacy pixiv input is hidden once the pixiv sunset has passed, and stays visible
            // when no LicenseManager exists.
            dialogView.SetPixivId(pixivId);
            // ブリッジはpixiv連携の卒業期限後は表示しない
            dialogView.SetLegacyVisible(LicenseManager.Instance == null || !LicenseManager.Instance.IsPixivSunset);
            // Each opening resets to the input screen, so a success or error screen from an
            // earlier opening does not persist.
            dialogView.SetState(LicenseDialogState.Input);

            // The Contains check keeps the overlay from being added twice; the first opening, or a
            // loading overlay, attaches it.
            if (!root.Contains(overlay))
                root.Add(overlay);
            overlay.style.display = DisplayStyle.Flex;

            // afterOpen runs once the overlay is visible and before the await, so it can replace
            // the input screen; CheckLicenseOnStartup uses this to show the device-limit question.
            afterOpen?.Invoke();

            // Completes only when CloseDialog sets a result; the dialog's retry and error screens
            // keep this await pending.
            return await currentTask.Task;
        }

        /// <summary>
        /// ダイアログの操作結果を処理する。
        /// </summary>
        private async void OnDialogResult(LicenseDialogResult result, string pixivId)
        {
            // Success with a pixiv ID runs verification but does not close; the dialog stays open
            // with a success or error message, and the task stays pending until another result
            // event arrives.
            switch (result)
            {
                case LicenseDialogResult.Success:
                    // pixiv IDがあれば認証し、なければそのまま閉じる
                    if (!string.IsNullOrEmpty(pixivId))
                    {
                        await VerifyLicense(pixivId);
                    }
                    else
                    {
                        CloseDialog(LicenseDialogResult.Success);
                    }
                    break;

                case LicenseDialogResult.Cancelled:
                    CloseDialog(LicenseDialogResult.Cancelled);
                    break;

                case LicenseDialogResult.Failed:
                    // Demoで通常利用に戻す
                    LicenseManager.Instance?.SkipToDemo();
                    CloseDialog(LicenseDialogResult.Failed);
                    break;
            }
        }

        /// <summary>
        /// pixiv IDによるライセンス認証（ブリッジ専用）
        /// </summary>
        private async Task VerifyLicense(string pixivId)
        {
            // The verifying state stays on screen for the whole await.
            dialogView.SetState(LicenseDialogState.Verifying);

            var result = await LicenseManager.Instance.VerifyLicense(pixivId);

            // Valid, CachedValid and TrialValid all show the same success message. Each failure
            // passes a short key to the view, and any unlisted value maps to "unknown".
            switch (result)
            {
                case LicenseVerifyResult.Valid:
                case LicenseVerifyResult.CachedValid:
                    dialogView.SetSuccessMessage();
                    break;
                case LicenseVerifyResult.TrialValid:
                    dialogView.SetSuccessMessage();
                    break;
                case LicenseVerifyResult.NotFound:
                    dialogView.SetErrorMessage("not_found");
                    break;
                case LicenseVerifyResult.Expired:
                    dialogView.SetErrorMessage("expired");
                    break;
                case LicenseVerifyResult.TrialExpired:
                    dialogView.SetErrorMessage("trial_expired");
                    break;
                case LicenseVerifyResult.NetworkError:
                    dialogView.SetErrorMessage("network");
                    break;
                default:
                    dialogView.SetErrorMessage("unknown");
                    break;
            }
        }

        /// <summary>
        /// Hides the overlay but keeps it in root. TrySetResult ignores a task that is already
        /// complete, and clearing the field makes later calls leave the task alone; the null check
        /// covers closing with no ShowAsync pending.
        /// </summary>
        private void CloseDialog(LicenseDialogResult result)
        {
            overlay.style.display = DisplayStyle.None;
            currentTask?.TrySetResult(result);
            currentTask = null;
        }

        /// <summary>
        /// Order: the offline edition or a missing manager returns at once, then the account
        /// refresh, then the device-limit case, then the expiry check when no dialog is needed, and
        /// otherwise the dialog.
        /// </summary>
        public async Task CheckLicenseOnStartup()
        {
            if (LicenseManager.IsOfflineEdition) return; // オフライン版は認証なし

            var license = LicenseManager.Instance;
            if (license == null) return;

            // アカウントセッションがあれば、起動時にサイレント再検証する（他デバイスからの移管を反映）。
            if (license.HasAccountSession)
            {
                var refreshed = await license.RefreshAccountLicense();
                // Only a DeviceLimit refresh that still leaves the license needing the dialog
                // takes this path; every other refresh outcome falls through to the normal check
                // below.
                if (refreshed == AccountLoginStatus.DeviceLimit && license.NeedsLicenseDialog)
                {
                    // どのライセンスも移行対象にできず未認証。ログインダイアログを開き、
                    // 開かれた直後に状況を表示する
                    int seats = license.LastAccountRefreshSeats;
                    // The seat count is copied into a local before the lambda captures it; the
                    // await returns once the dialog closes.
                    await ShowAsync(afterOpen: () => ShowDeviceLimit(seats));
                    return;
                }
            }

            // 認証不要な場合は表示更新のみ
            if (!license.NeedsLicenseDialog)
            {
                // pixivブリッジは有効期間チェック
                if (license.CurrentSource == LicenseSource.Pixiv && license.IsPro)
                {
                    // The expiry warning applies only to a pixiv-sourced Pro license; background
                    // verification then runs whether or not the warning appeared.
                    if (license.IsExpiringSoon())
                    {
                        var daysLeft = license.GetDaysUntilExpiry();
                        await DialogManager.Instance.ShowMessageAsync(
                            Loc.T("Your Pro license expires in {0} days.\nPlease renew your support on FANBOX.", daysLeft));
                    }
                    license.VerifyInBackground();
                }

                return;
            }

            // ProまたはDemo → ダイアログ表示
            await ShowAsync(license.CurrentPixivId);
        }

        /// <summary>
        /// Checks run in order: the enterprise and standard editions come first, then account,
        /// Discord and pixiv sources; anything else opens the dialog.
        /// </summary>
        public async Task ShowLicenseStatus()
        {
            var license = LicenseManager.Instance;
            if (license == null) return;

            if (LicenseManager.IsEnterpriseEdition)
            {
                await DialogManager.Instance.ShowMessageAsync(Loc.T("This is the enterprise version (Studio)."));
                return;
            }
            if (LicenseManager.IsStandardEdition)
            {
                await DialogManager.Instance.ShowMessageAsync(Loc.T("This is the one-time purchase version."));
                return;
            }

            // アカウント認証済み → 制約なし
            if (license.CurrentSource == LicenseSource.Account && license.IsFullVersion)
            {
                // 現在のライセンス＋アカウントページ（サブスク管理）への導線
                if (await DialogManager.Instance.ShowYesNoAsync(
                        Loc.T("Your license is active (SymeVex account).\n{0}\n\nOpen the account page in your browser to manage your subscription?", license.GetLicenseStatusText()),
                        new Vector2(1000, 1000)))
                {
                    Application.OpenURL(DiscordAuthConfig.AccountPageUrl);
                }
                return;
            }

            // Discord認証済み
            if (license.CurrentSource == LicenseSource.Discord && license.IsFullVersion)
            {
                await DialogManager.Instance.ShowMessageAsync(Loc.T("Your license is active (Discord).\n{0}", license.GetLicenseStatusText()));
                return;
            }

            // Proの場合、レガシー（pixiv ID）で再認証する
            if (license.CurrentSource == LicenseSource.Pixiv && license.IsPro && !string.IsNullOrEmpty(license.CurrentPixivId))
            {
                // Reuses the dialog overlay in the verifying state as a loading indicator; no
                // completion task is created for it.
                ShowLoadingOverlay();

                var result = await license.VerifyLicense(license.CurrentPixivId);

                HideLoadingOverlay();

                // TrialValid is not counted as active here, so a trial goes to the dialog instead
                // of the message.
                if (result == LicenseVerifyResult.Valid || result == LicenseVerifyResult.CachedValid)
                {
                    await DialogManager.Instance.ShowMessageAsync(Loc.T("Your Pro license is active.\nPixiv ID: {0}", license.CurrentPixivId));
                }
                else
                {
                    // The hidden overlay is shown again, with ShowAsync resetting it to the input
                    // screen.
                    await ShowAsync(license.CurrentPixivId);
                }
            }
            else
            {
                // Covers demo users and Pro users without a pixiv ID; ShowAsync still falls back
                // to the manager's current ID.
                await ShowAsync();
            }
        }

        public async Task Logout()
        {
            var license = LicenseManager.Instance;
            if (license == null) return;

            if (LicenseManager.IsEnterpriseEdition)
            {
                await DialogManager.Instance.ShowMessageAsync(Loc.T("No logout needed for the enterprise version."));
                return;
            }
            if (LicenseManager.IsStandardEdition)
            {
                await DialogManager.Instance.ShowMessageAsync(Loc.T("No logout needed for the one-time purchase version."));
                return;
            }

            // "Not logged in" needs all three: demo mode, no pixiv ID and no account session; any
            // one of them present allows the logout prompt.
            if (license.IsDemo && string.IsNullOrEmpty(license.CurrentPixivId) && !license.HasAccountSession)
            {
                await DialogManager.Instance.ShowMessageAsync(Loc.T("You are not logged in."));
                return;
            }

            if (await DialogManager.Instance.ShowYesNoAsync(Loc.T("Sign out of license authentication?\nThe login dialog will appear again on next launch."), new Vector2(1000, 1000)))
            {
                // license.Logout runs only after the user confirms.
                license.Logout();
                await DialogManager.Instance.ShowMessageAsync(Loc.T("Logged out."));
            }
        }

        /// <summary>
        /// Unlike ShowAsync, no completion task is created, so hiding this overlay completes
        /// nothing.
        /// </summary>
        private void ShowLoadingOverlay()
        {
            dialogView.SetState(LicenseDialogState.Verifying);
            if (!root.Contains(overlay))
                root.Add(overlay);
            overlay.style.display = DisplayStyle.Flex;
        }

        private void HideLoadingOverlay()
        {
            overlay.style.display = DisplayStyle.None;
        }
    }

    // ----- 公開データ型（呼び出し元の contract） -----

    /// <summary>Yes/No を超える選択肢を持つダイアログの選択肢。Primary=既定の強調ボタン。</summary>
    public class QuestionOption
    {
        /// <summary>
        /// Set only by the constructor; Label is the button text and OnSelect runs when the button
        /// is chosen.
        /// </summary>
        public readonly string Label;
        public readonly Action OnSelect;
        public readonly bool Primary;

        /// <summary>
        /// primary defaults to false; every question in this file marks only its first option as
        /// primary.
        /// </summary>
        public QuestionOption(string label, Action onSelect, bool primary = false)
        {
            Label = label;
            OnSelect = onSelect;
            Primary = primary;
        }
    }

    /// <summary>
    /// 対処チェックリストの1項目。LinkLabel+Url が両方あるリンク項目は、ダイアログを閉じずに
    /// ブラウザだけ開く（戻ると再判定できる）。それ以外は注記（クリックで何も起きない）。
    /// </summary>
    public class ChecklistItem
    {
        public readonly string Label;
        public readonly string LinkLabel;
        public readonly string Url;

        /// <summary>
        /// Passing only a label builds a note item; a link item needs both linkLabel and url.
        /// </summary>
        public ChecklistItem(string label, string linkLabel = null, string url = null)
        {
            Label = label;
            LinkLabel = linkLabel;
            Url = url;
        }
    }
}
