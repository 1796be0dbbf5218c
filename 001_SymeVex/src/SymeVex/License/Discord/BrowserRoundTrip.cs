/*
 * Runs one browser round trip for an authorization code. RunAsync starts a loopback listener on
 * the configured port or a fallback, builds the URL from the redirect URI and a fresh random
 * state, opens it, and waits for a callback carrying that state. A linked token source merges the
 * caller's cancellation with the timeout, and the caller's token then separates Cancelled from
 * Timeout.
 */
using System;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using UnityEngine;

namespace SymeVex.License.Discord
{
    public enum BrowserRoundTripOutcome
    {
        Ok,
        Cancelled,
        Timeout,
        Error,
    }

    /// <summary>Code と RedirectUri は Ok のときだけ入る。Error はそれ以外の理由。</summary>
    public class BrowserRoundTripResult
    {
        public BrowserRoundTripOutcome Outcome;
        public string Code;
        public string RedirectUri;
        public string Error;
    }

    /// <summary>
    /// ブラウザ往復: ループバックで待ち受け、推測できない state を付けた URL をブラウザで開き、
    /// 同じ state を持つ /callback?code=... を 1 件受ける。timeout を過ぎるか ct で中断したら終わる。
    /// </summary>
    public static class BrowserRoundTrip
    {
        public static async Task<BrowserRoundTripResult> RunAsync(Func<string, string, string> buildUrl,
                                                                  TimeSpan timeout, CancellationToken ct)
        {
            using (var listener = new LoopbackListener())
            {
                // When no port can be opened, this fails before any browser window opens.
                if (!listener.Start(DiscordAuthConfig.RedirectPort, DiscordAuthConfig.FallbackPorts))
                    return new BrowserRoundTripResult { Outcome = BrowserRoundTripOutcome.Error, Error = "loopback_unavailable" };

                string state = NewState();
                string redirectUri = DiscordAuthConfig.RedirectUri(listener.Port);
                Application.OpenURL(buildUrl(redirectUri, state));

                using (var deadline = CancellationTokenSource.CreateLinkedTokenSource(ct))
                {
                    deadline.CancelAfter(timeout);
                    LoopbackResult r = await listener.WaitForCallbackAsync(state, deadline.Token);
                    // If the caller's token is not cancelled, the cancel came from CancelAfter, so
                    // it is reported as Timeout.
                    if (r.Error == "cancelled")
                        return new BrowserRoundTripResult
                        {
                            Outcome = ct.IsCancellationRequested ? BrowserRoundTripOutcome.Cancelled : BrowserRoundTripOutcome.Timeout,
                        };
                    // A listener error or an empty code both count as Error, with "no_code" when
                    // no message came back.
                    if (!string.IsNullOrEmpty(r.Error) || string.IsNullOrEmpty(r.Code))
                        return new BrowserRoundTripResult { Outcome = BrowserRoundTripOutcome.Error, Error = r.Error ?? "no_code" };
                    return new BrowserRoundTripResult { Outcome = BrowserRoundTripOutcome.Ok, Code = r.Code, RedirectUri = redirectUri };
                }
            }
        }

        // 128 bit の乱数を 16 進で（URL にそのまま載せられる）。
        private static string NewState()
        {
            byte[] bytes = new byte[16];
            using (var rng = RandomNumberGenerator.Create()) rng.GetBytes(bytes);
            // 16 bytes give 32 lowercase hex characters.
            return BitConverter.ToString(bytes).Replace("-", "").ToLowerInvariant();
        }
    }
}
