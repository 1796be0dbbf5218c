/*
 * Manual check, run from a component's context menu in a playing scene, that drives a real browser
 * sign-in and logs the outcome. One entry calls DiscordOAuthClient directly with a fixed install
 * id and the device identifier; the other goes through LicenseManager.VerifyDiscordLicense and
 * logs the manager's license state afterwards.
 */
using UnityEngine;

namespace SymeVex.License.Discord
{
    /// <summary>
    /// 動作確認用。シーンの GameObject に付けて、右クリックメニューから実行する
    /// （本物のブラウザが開く）。
    /// </summary>
    public class DiscordAuthTester : MonoBehaviour
    {
        /// <summary>
        /// LicenseManager を経由しない最小構成（Discord 認証だけ試す用）。
        /// </summary>
        [ContextMenu("Run Discord Auth")]
        public async void RunDiscordAuth()
        {
            Debug.Log("[DiscordAuthTester] 認証フロー開始… ブラウザが開きます");
            try
            {
                // A fixed install id, with the platform's unique device identifier as the machine
                // id.
                string installId = "editor-test";
                string machineId = SystemInfo.deviceUniqueIdentifier;
                var client = new DiscordOAuthClient();
                // The method is async void because ContextMenu needs a void method; the
                // surrounding catch makes sure failures get logged.
                DiscordAuthResult r = await client.AuthenticateAsync(installId, machineId);

                switch (r.Status)
                {
                    case DiscordAuthStatus.Ok:
                        Debug.Log($"[DiscordAuthTester] ✅ OK  tier={r.Tier}  " +
                                  $"discordId={r.DiscordId}  expires(UTC)={r.ExpiresUtc:o}");
                        break;
                    case DiscordAuthStatus.NotMember:
                        Debug.LogWarning($"[DiscordAuthTester] 未参加。招待: {r.InviteUrl}");
                        break;
                    case DiscordAuthStatus.NoRole:
                        Debug.LogWarning("[DiscordAuthTester] 在籍だが支援ロールなし");
                        break;
                    // Any other status, including cancellation, timeout and network errors, is
                    // logged with its error text.
                    default:
                        Debug.LogWarning($"[DiscordAuthTester] status={r.Status} error={r.Error}");
                        break;
                }
            }
            catch (System.Exception ex)
            {
                Debug.LogError("[DiscordAuthTester] 例外: " + ex);
            }
        }

        /// <summary>
        /// 本番と同じ経路（LicenseManager.VerifyDiscordLicense）で認証する。
        /// </summary>
        [ContextMenu("Run via LicenseManager")]
        public async void RunViaLicenseManager()
        {
            var lm = LicenseManager.Instance;
            // A null Instance means no manager is active in the scene, so the method logs the
            // problem and stops.
            if (lm == null)
            {
                Debug.LogError("[DiscordAuthTester] LicenseManager.Instance が無い（シーンに配置して Play 中に実行）");
                return;
            }
            Debug.Log("[DiscordAuthTester] LicenseManager 経由で認証開始…");
            var r = await lm.VerifyDiscordLicense();
            // Logs the returned status next to the manager's resulting state, so you can see what
            // the call changed.
            Debug.Log($"[DiscordAuthTester] 結果 status={r.Status} → CurrentLicense={lm.CurrentLicense} " +
                      $"(IsFullVersion={lm.IsFullVersion}, discordId={lm.CurrentDiscordId})");
        }
    }
}
