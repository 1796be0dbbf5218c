/*
 * Signs a device in to the accounts server and refreshes its license token. Sign-in runs a browser
 * round trip that opens the language-specific account page with a loopback return address and a
 * state value, then posts the returned one-time code to /v1/handoff/redeem. Refresh posts the
 * current token to /v1/refresh with no browser involved. Both requests go through
 * AccountsHttp.PostJsonAsync, and both replies go through ParseTokenResponse, which verifies any
 * returned token with LicenseTokenVerifier before reporting Ok. Cancellation, network failure and
 * bad replies come back as AccountLoginResult statuses rather than exceptions.
 */
using System;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using SymeVex.License.Discord;
using UnityEngine;
using UnityEngine.Networking;

namespace SymeVex.License.Accounts
{
    /// <summary>
    /// サインイン / 更新の結果状態（UI は状態ごとに文言・ボタンを組む）。
    /// </summary>
    public enum AccountLoginStatus
    {
        Ok,
        NotMember,     // 支援ロールなし
        NoticeUnset,   // 通知先未設定
        DeviceLimit,   // 台数オーバー（Seats = 現在台数）
        NoDevice,      // 端末が登録されていない
        Unauthorized,  // アカウントが見つからない（HTTP 401）
        InvalidToken,  // 署名 NG 等
        Error,         // それ以外
        NetworkError,  // 通信不能
        Cancelled,     // 呼出元がキャンセルした
        Timeout,       // ブラウザ往復が時間内に終わらない
    }

    /// <summary>
    /// アカウントサーバーの application/json 応答。token は生 JWT 文字列。
    /// </summary>
    [Serializable]
    public class AccountTokenResponse
    {
        public string status; // "ok" | "device_limit" | その他はエラー
        public string token;
        public string tier;
        public string source;
        public int seats;
        public string account_id;
        public string reason;
        public string error;
        public string detail;
    }

    /// <summary>
    /// Only some fields are filled for each status: Token, Claims, Tier, Source, AccountId and
    /// Reason only for Ok, Seats for Ok and DeviceLimit, and Error for the failure statuses that
    /// carry a reason.
    /// </summary>
    public class AccountLoginResult
    {
        public AccountLoginStatus Status;
        public string Token;
        public LicenseClaims Claims;
        public string Tier;
        public string Source;
        public string AccountId;
        public string Reason;
        public int Seats;
        public string Error;
    }

    /// <summary>アカウントサーバーへの POST JSON の応答（/v1/exchange・/v1/handoff/redeem・/v1/refresh 兼用）。</summary>
    public class AccountsHttpResponse
    {
        /// <summary>
        /// True when the request succeeded, or when any body came back even with an HTTP error
        /// status, so a JSON error reply is still parsed; false leads to NetworkError.
        /// </summary>
        public bool Reachable;
        public long StatusCode;
        public string Text;
        public string Error;
    }

    public static class AccountsHttp
    {
        /// <summary>
        /// Passed to UnityWebRequest.timeout. A request that runs past it ends in error and, unless
        /// a body arrived, is reported as unreachable.
        /// </summary>
        private const int TimeoutSeconds = 15;

        /// <summary>
        /// Appends path to AccountsBaseUrl, so path must begin with '/'. Returns the status code,
        /// body and transport error, and throws OperationCanceledException only when ct is
        /// cancelled.
        /// </summary>
        public static async Task<AccountsHttpResponse> PostJsonAsync(string path, string jsonBody, CancellationToken ct)
        {
            string url = DiscordAuthConfig.AccountsBaseUrl + path;
            using (var req = new UnityWebRequest(url, "POST"))
            {
                req.uploadHandler = new UploadHandlerRaw(Encoding.UTF8.GetBytes(jsonBody));
                req.downloadHandler = new DownloadHandlerBuffer();
                req.SetRequestHeader("Content-Type", "application/json");
                req.timeout = TimeoutSeconds;

                var op = req.SendWebRequest();
                // Polls for completion and yields between checks so the awaiting context keeps
                // running; cancellation is checked on every pass.
                while (!op.isDone)
                {
                    if (ct.IsCancellationRequested)
                    {
                        // Aborts first so the in-flight request stops instead of finishing
                        // unobserved.
                        req.Abort();
                        throw new OperationCanceledException(ct);
                    }
                    await Task.Yield();
                }
                // Catches a cancel that arrived just as the request finished, so a caller that
                // cancelled never receives a response.
                ct.ThrowIfCancellationRequested();

                string text = req.downloadHandler != null ? req.downloadHandler.text : null;
                // 成功、または HTTP エラーでも本文が返っていれば到達できたとみなす
                bool reachable = req.result == UnityWebRequest.Result.Success ||
                                 !string.IsNullOrEmpty(text);
                return new AccountsHttpResponse
                {
                    Reachable = reachable,
                    StatusCode = req.responseCode,
                    Text = text,
                    Error = req.error,
                };
            }
        }
    }

    /// <summary>
    /// アカウント画面でのサインイン / 台数変更後の更新を行う。
    /// サインイン＝ブラウザ往復（アカウント画面に return_to + state → loopback がコードを受ける）
    /// → /v1/handoff/redeem で token。更新＝ POST /v1/refresh（アプリ内完結）。
    /// </summary>
    public class AccountWebLoginClient
    {
        // ブラウザでのサインインの所要に余裕を見て長めに取る。
        private static readonly TimeSpan BrowserTimeout = TimeSpan.FromMinutes(15);

        /// <summary>ブラウザ往復でサインイン（return_to + state）。</summary>
        public async Task<AccountLoginResult> LoginViaBrowserAsync(string installId, string machineId,
                                                                   CancellationToken ct = default)
        {
            // BuildAccountPageUrl is passed as a builder; the round trip supplies the loopback
            // redirect URI and state and returns the code. Only Cancelled, Timeout and Error stop
            // here, and any other outcome goes on to redeem browser.Code.
            BrowserRoundTripResult browser = await BrowserRoundTrip.RunAsync(BuildAccountPageUrl, BrowserTimeout, ct);
            switch (browser.Outcome)
            {
                case BrowserRoundTripOutcome.Cancelled:
                    return new AccountLoginResult { Status = AccountLoginStatus.Cancelled };
                case BrowserRoundTripOutcome.Timeout:
                    return new AccountLoginResult { Status = AccountLoginStatus.Timeout };
                case BrowserRoundTripOutcome.Error:
                    return new AccountLoginResult { Status = AccountLoginStatus.Error, Error = browser.Error };
            }

            try
            {
                // The one-time code is sent together with this install id, machine id and device
                // name, so the token is issued for this device.
                var body = JsonUtility.ToJson(new RedeemRequestBody
                {
                    code = browser.Code,
                    install_id = installId,
                    machine_id = machineId,
                    device_name = DeviceName,
                });
                AccountsHttpResponse resp = await AccountsHttp.PostJsonAsync("/v1/handoff/redeem", body, ct);
                return ParseTokenResponse(resp);
            }
            catch (OperationCanceledException)
            {
                // A cancel requested by the caller maps to Cancelled; any other
                // OperationCanceledException is reported as Timeout.
                return new AccountLoginResult
                {
                    Status = ct.IsCancellationRequested
                        ? AccountLoginStatus.Cancelled : AccountLoginStatus.Timeout,
                };
            }
        }

        /// <summary>
        /// 現在の token を渡して台数を現在値へ揃えた token を受ける
        /// （POST /v1/refresh）。
        /// </summary>
        public async Task<AccountLoginResult> RefreshAsync(string token, string installId, string machineId,
                                                           CancellationToken ct = default)
        {
            try
            {
                // Sends the current token with the same device identifiers so the server can issue
                // a token that carries the current seat count.
                var body = JsonUtility.ToJson(new RefreshRequestBody
                {
                    token = token,
                    install_id = installId,
                    machine_id = machineId,
                    device_name = DeviceName,
                });
                AccountsHttpResponse resp = await AccountsHttp.PostJsonAsync("/v1/refresh", body, ct);
                return ParseTokenResponse(resp);
            }
            catch (OperationCanceledException)
            {
                // Every cancellation here is reported as Cancelled, unlike the login path.
                return new AccountLoginResult { Status = AccountLoginStatus.Cancelled };
            }
        }

        /// <summary>
        /// The OS device name, used both in the request bodies and in the account page URL, so the
        /// page and the server see the same label.
        /// </summary>
        private static string DeviceName => SystemInfo.deviceName;

        private static string BuildAccountPageUrl(string redirectUri, string state)
        {
            return DiscordAuthConfig.AccountPageUrl
                + "?return_to=" + UnityWebRequest.EscapeURL(redirectUri)
                + "&state=" + state
                + "&device=" + UnityWebRequest.EscapeURL(DeviceName);
        }

        /// <summary>
        /// Checks in a fixed order: reachability, then JSON shape, then the status string. Only
        /// "ok" with a verifiable token gives Ok.
        /// </summary>
        private static AccountLoginResult ParseTokenResponse(AccountsHttpResponse http)
        {
            if (!http.Reachable)
                return new AccountLoginResult { Status = AccountLoginStatus.NetworkError, Error = http.Error };

            AccountTokenResponse parsed;
            try
            {
                parsed = JsonUtility.FromJson<AccountTokenResponse>(http.Text);
            }
            catch (ArgumentException ex)
            {
                // Logs the raw body so an unexpected server reply can be inspected.
                Debug.LogError($"[AccountLogin] レスポンスを解釈できない: {ex}\n{http.Text}");
                return new AccountLoginResult { Status = AccountLoginStatus.Error, Error = "bad_response" };
            }
            // A null parse result is treated the same as unparsable JSON.
            if (parsed == null)
                return new AccountLoginResult { Status = AccountLoginStatus.Error, Error = "bad_response" };

            switch (parsed.status)
            {
                case "ok":
                {
                    // A server "ok" is not enough on its own: the token must also pass the
                    // signature, issuer and expiry checks.
                    LicenseClaims claims = LicenseTokenVerifier.VerifyAndParse(parsed.token);
                    if (claims == null)
                        return new AccountLoginResult
                        {
                            Status = AccountLoginStatus.InvalidToken,
                            Error = "token_verify_failed",
                        };
                    // Tier and AccountId come from the verified claims (tier, sub), while Source,
                    // Reason and Seats come from the response body.
                    return new AccountLoginResult
                    {
                        Status = AccountLoginStatus.Ok,
                        Token = parsed.token,
                        Claims = claims,
                        Tier = claims.tier,
                        Source = parsed.source,
                        AccountId = claims.sub,
                        Reason = parsed.reason,
                        Seats = parsed.seats,
                    };
                }
                case "device_limit":
                    // A device_limit reply carries only the seat count and no token.
                    return new AccountLoginResult { Status = AccountLoginStatus.DeviceLimit, Seats = parsed.seats };
                default:
                    // HTTP 401 はアカウントが見つからない扱い
                    if (http.StatusCode == 401)
                        return new AccountLoginResult
                        {
                            Status = AccountLoginStatus.Unauthorized,
                            Error = parsed.error,
                        };
                    // Uses the error field when it is non-null, otherwise the status string, so
                    // status "busy" with no error gives Error "busy".
                    return new AccountLoginResult
                    {
                        Status = AccountLoginStatus.Error,
                        Error = parsed.error ?? parsed.status,
                    };
            }
        }

        /// <summary>
        /// JsonUtility writes the field names as JSON keys, so they must match the server's
        /// snake_case names.
        /// </summary>
        [Serializable]
        private class RedeemRequestBody
        {
            public string code;
            public string install_id;
            public string machine_id;
            public string device_name;
        }

        [Serializable]
        private class RefreshRequestBody
        {
            public string token;
            public string install_id;
            public string machine_id;
            public string device_name;
        }
    }
}
