/*
 * Obtains a license token through Discord authorization-code sign-in. A browser round trip opens
 * Discord's authorize page with a loopback redirect URI and state and returns the code.
 * ExchangeAsync then posts that code, the same redirect URI and the install and machine ids to
 * /v1/exchange, parses the reply and verifies the token with LicenseTokenVerifier. Membership
 * problems, network failure and cancellation come back as DiscordAuthResult statuses.
 */
using System;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using SymeVex.License.Accounts;
using UnityEngine;
using UnityEngine.Networking;

namespace SymeVex.License.Discord
{
    public enum DiscordAuthStatus
    {
        Ok,
        NotMember,    // 支援者サーバーに未参加
        NoRole,       // 在籍だが支援ロールなし
        InvalidToken, // token が壊れている / 失効
        Error,        // それ以外
        NetworkError, // 通信不能
        Cancelled,    // 中断
        Timeout,      // ブラウザ往復が時間内に終わらなかった
    }

    /// <summary>
    /// /v1/exchange の応答 JSON。
    /// </summary>
    [Serializable]
    public class ExchangeResponse
    {
        public string status; // "ok" | "not_member" | "no_role" | その他はエラー
        public string tier;
        public string expires;
        public string token;
        public string inviteUrl;
        public string error;
        public string detail;
    }

    /// <summary>
    /// Tier, DiscordId, ExpiresUtc and Token are set only for Ok; InviteUrl only for NotMember;
    /// Error for the failure statuses that carry a reason.
    /// </summary>
    public class DiscordAuthResult
    {
        public DiscordAuthStatus Status;
        public string Tier;
        public string DiscordId;
        public DateTime ExpiresUtc;
        public string Token;
        public string InviteUrl; // Status==NotMember のとき
        public string Error;
    }

    /// <summary>
    /// Discord OAuth（ブラウザ + ループバック）でライセンストークンを取得する。
    /// </summary>
    public class DiscordOAuthClient
    {
        // ブラウザで Discord に認可するまでの猶予。
        private static readonly TimeSpan BrowserTimeout = TimeSpan.FromMinutes(5);

        /// <summary>ブラウザ往復で認可コードを受け、/v1/exchange でライセンストークンに交換する。</summary>
        public async Task<DiscordAuthResult> AuthenticateAsync(string installId, string machineId,
                                                               CancellationToken ct = default)
        {
            // 認可 URL（redirect_uri + state）をブラウザ往復に渡して loopback コードを受ける
            BrowserRoundTripResult br = await BrowserRoundTrip.RunAsync(BuildAuthorizeUrl, BrowserTimeout, ct);
            // Only these three outcomes end the call here; any other outcome goes on to exchange
            // br.Code.
            switch (br.Outcome)
            {
                case BrowserRoundTripOutcome.Cancelled:
                    return new DiscordAuthResult { Status = DiscordAuthStatus.Cancelled };
                case BrowserRoundTripOutcome.Timeout:
                    return new DiscordAuthResult { Status = DiscordAuthStatus.Timeout };
                case BrowserRoundTripOutcome.Error:
                    return new DiscordAuthResult { Status = DiscordAuthStatus.Error, Error = br.Error };
            }

            // token 交換
            try
            {
                // br.RedirectUri is forwarded because, under OAuth 2.0, the code exchange must
                // repeat the redirect_uri used in the authorize request.
                return await ExchangeAsync(br.Code, br.RedirectUri, installId, machineId, ct);
            }
            catch (OperationCanceledException)
            {
                // Any cancellation during the exchange is reported as Cancelled, with no timeout
                // case.
                return new DiscordAuthResult { Status = DiscordAuthStatus.Cancelled };
            }
        }

        /// <summary>
        /// Builds a standard authorization-code request: response_type=code, with client id and
        /// scope from DiscordAuthConfig and redirect_uri escaped. state is appended as given and
        /// checked later on the loopback callback.
        /// </summary>
        private static string BuildAuthorizeUrl(string redirectUri, string state)
        {
            var sb = new StringBuilder("https://discord.com/oauth2/authorize?");
            sb.Append("client_id=").Append(UnityWebRequest.EscapeURL(DiscordAuthConfig.DiscordClientId));
            sb.Append("&response_type=code");
            sb.Append("&redirect_uri=").Append(UnityWebRequest.EscapeURL(redirectUri));
            sb.Append("&scope=").Append(UnityWebRequest.EscapeURL(DiscordAuthConfig.Scope));
            sb.Append("&state=").Append(state);
            return sb.ToString();
        }

        /// <summary>
        /// Posts the code and the identifiers, then maps the reply the same way the account login
        /// does: reachability, JSON, then status.
        /// </summary>
        private async Task<DiscordAuthResult> ExchangeAsync(string code, string redirectUri,
                                                            string installId, string machineId,
                                                            CancellationToken ct)
        {
            var body = JsonUtility.ToJson(new ExchangeRequestBody
            {
                code = code,
                redirect_uri = redirectUri,
                install_id = installId,
                machine_id = machineId,
            });

            AccountsHttpResponse resp = await AccountsHttp.PostJsonAsync("/v1/exchange", body, ct);
            // Reachable is false only when the request failed and no body came back, so HTTP error
            // replies with JSON still get parsed.
            if (!resp.Reachable)
                return new DiscordAuthResult { Status = DiscordAuthStatus.NetworkError, Error = resp.Error };

            ExchangeResponse parsed;
            try
            {
                parsed = JsonUtility.FromJson<ExchangeResponse>(resp.Text);
            }
            catch (ArgumentException ex)
            {
                Debug.LogError($"[DiscordAuth] レスポンスを解釈できない: {ex}\n{resp.Text}");
                return new DiscordAuthResult { Status = DiscordAuthStatus.Error, Error = "bad_response" };
            }
            if (parsed == null)
                return new DiscordAuthResult { Status = DiscordAuthStatus.Error, Error = "bad_response" };

            switch (parsed.status)
            {
                case "ok":
                {
                    // The token must pass signature, issuer and expiry checks before the result is
                    // Ok.
                    LicenseClaims claims = LicenseTokenVerifier.VerifyAndParse(parsed.token);
                    if (claims == null)
                        return new DiscordAuthResult
                        {
                            Status = DiscordAuthStatus.InvalidToken,
                            Error = "token_verify_failed",
                        };
                    // DiscordId falls back to sub when discord_id is empty, and ExpiresUtc
                    // converts exp from Unix seconds. Tier comes from the claims, not from the
                    // response's tier field.
                    return new DiscordAuthResult
                    {
                        Status = DiscordAuthStatus.Ok,
                        Tier = claims.tier,
                        DiscordId = string.IsNullOrEmpty(claims.discord_id) ? claims.sub : claims.discord_id,
                        ExpiresUtc = LicenseTokenVerifier.UnixToUtc(claims.exp),
                        Token = parsed.token,
                    };
                }
                case "not_member":
                    // The only status that carries an invite URL, for joining the server.
                    return new DiscordAuthResult { Status = DiscordAuthStatus.NotMember, InviteUrl = parsed.inviteUrl };
                case "no_role":
                    return new DiscordAuthResult { Status = DiscordAuthStatus.NoRole };
                default:
                    // Uses error when it is non-null, otherwise the raw status string.
                    return new DiscordAuthResult { Status = DiscordAuthStatus.Error, Error = parsed.error ?? parsed.status };
            }
        }

        /// <summary>
        /// The field names are the JSON keys JsonUtility writes, so they must match the server.
        /// </summary>
        [Serializable]
        private class ExchangeRequestBody
        {
            public string code;
            public string redirect_uri;
            public string install_id;
            public string machine_id;
        }
    }
}
