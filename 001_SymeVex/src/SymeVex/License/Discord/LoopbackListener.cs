/*
 * Serves a minimal HTTP endpoint on the loopback address and waits for one authorization redirect.
 * Start binds the first free port out of a preferred port and a list of fallbacks.
 * WaitForCallbackAsync then accepts connections one at a time and reads only each request line.
 * Anything that is not /callback with the expected state gets a 404 and the wait continues; the
 * first match gets an HTML page and its code, state and error are returned. Start must succeed
 * before waiting.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using UnityEngine;

namespace SymeVex.License.Discord
{
    /// <summary>
    /// Error is "cancelled" when the wait was cancelled, or otherwise the error parameter from the
    /// redirect. Code may be null.
    /// </summary>
    public class LoopbackResult
    {
        public string Code;
        public string State;
        public string Error;
    }

    /// <summary>
    /// 127.0.0.1:port で認可リダイレクト（/callback?code=...&amp;state=...）を1件待つ。
    /// </summary>
    public sealed class LoopbackListener : IDisposable
    {
        /// <summary>1接続のリクエスト行を読む上限時間（確定待ち AcceptAsync は caller の ct で打ち切る）</summary>
        static readonly TimeSpan PerConnectionRead = TimeSpan.FromSeconds(5);

        /// <summary>
        /// Set only by a successful Start and cleared by Dispose.
        /// </summary>
        private TcpListener _listener;

        /// <summary>実際に listen したポート（0 ならまだ）。</summary>
        public int Port { get; private set; }

        /// <summary>
        /// Tries the candidate ports in order and logs each failure. Returns false when all of them
        /// fail, which leaves Port at 0 and no listener.
        /// </summary>
        public bool Start(int preferredPort, int[] fallbacks)
        {
            foreach (int port in Candidates(preferredPort, fallbacks))
            {
                try
                {
                    var l = new TcpListener(IPAddress.Loopback, port);
                    l.Start();
                    _listener = l;
                    Port = port;
                    return true;
                }
                catch (Exception e)
                {
                    Debug.LogWarning($"[Loopback] port {port} unavailable: {e.Message}");
                }
            }
            return false;
        }

        /// <summary>
        /// /callback 待受け。有効形式のリクエスト（/callback かつ state 一致）を1件処理して返す。
        /// 無効形式・別パスは 404 にしてループ継続。
        /// </summary>
        public async Task<LoopbackResult> WaitForCallbackAsync(string expectedState, CancellationToken ct)
        {
            // Cancellation is checked after each ignored connection; a token that is already
            // cancelled completes cancelTcs at once, so the wait returns "cancelled".
            do
            {
                Task<TcpClient> acceptTask = _listener.AcceptTcpClientAsync();
                // The accept call takes no token, so it races against a TaskCompletionSource that
                // the registration completes on cancel.
                var cancelTcs = new TaskCompletionSource<bool>();
                using (ct.Register(() => cancelTcs.TrySetResult(true)))
                {
                    if (await Task.WhenAny(acceptTask, cancelTcs.Task) != acceptTask)
                    {
                        // キャンセル: 放置する acceptTask の例外は観測済みにして未監視例外を出さない
                        acceptTask.ContinueWith(t => _ = t.Exception,
                            TaskContinuationOptions.OnlyOnFaulted);
                        return new LoopbackResult { Error = "cancelled" };
                    }
                }

                // A null result means the connection was ignored, so the loop goes back to
                // accepting.
                LoopbackResult result = await HandleConnectionAsync(acceptTask.Result, expectedState, ct);
                if (result != null) return result;
            }
            while (!ct.IsCancellationRequested);
            return new LoopbackResult { Error = "cancelled" };
        }

        /// <summary>1接続を処理。有効な /callback なら結果を、それ以外は null（待受け継続）。</summary>
        private static async Task<LoopbackResult> HandleConnectionAsync(TcpClient client, string expectedState,
                                                                        CancellationToken ct)
        {
            // The linked token fires either on caller cancellation or 5 seconds into this
            // connection.
            using (client)
            using (var readCts = CancellationTokenSource.CreateLinkedTokenSource(ct))
            using (readCts.Token.Register(() =>
            {
                // Closing the client when the token fires is a second way to end a stalled read or
                // write. ObjectDisposedException is ignored because the client may already be
                // disposed.
                try { client.Close(); } catch (ObjectDisposedException) { }
            }))
            {
                readCts.CancelAfter(PerConnectionRead);
                try
                {
                    using (NetworkStream stream = client.GetStream())
                    {
                        (string target, string code, string state, string error) =
                            ParseCallback(await ReadRequestLineAsync(stream, readCts.Token));
                        // The state must match exactly; an empty or missing state never matches,
                        // even if expectedState is empty.
                        bool valid = target == "/callback" && !string.IsNullOrEmpty(state)
                                     && state == expectedState;
                        if (!valid)
                        {
                            await WriteResponseAsync(stream, "404 Not Found",
                                "text/plain; charset=utf-8", 404, readCts.Token);
                            return null;
                        }
                        // ok only chooses which page to show. The result is returned even when an
                        // error parameter is set, and the caller decides what it means.
                        bool ok = string.IsNullOrEmpty(error) && !string.IsNullOrEmpty(code);
                        await WriteResponseAsync(stream, BuildHtml(ok),
                            "text/html; charset=utf-8", 200, readCts.Token);
                        return new LoopbackResult { Code = code, State = state, Error = error };
                    }
                }
                catch (Exception e) when (e is IOException || e is SocketException ||
                                          e is ObjectDisposedException || e is OperationCanceledException)
                {
                    // 途中切断・読み取りタイムアウトした接続は無視して次へ
                    if (ct.IsCancellationRequested)
                        return new LoopbackResult { Error = "cancelled" };
                    Debug.LogWarning($"[Loopback] 接続を読めなかったので捨てる: {e.GetType().Name}: {e.Message}");
                    return null;
                }
            }
        }

        // リクエスト行は短い。8KB を上限に、改行が無ければ EOF まで読む。
        private const int RequestLineMax = 8192;

        /// <summary>先頭のリクエスト行だけ読む（改行が無ければ上限か EOF まで）。</summary>
        private static async Task<string> ReadRequestLineAsync(NetworkStream stream, CancellationToken ct)
        {
            var buf = new byte[RequestLineMax];
            int total = 0;
            // Re-decodes every byte read so far on each pass and returns at the first newline,
            // trimmed, which also drops a trailing '\r'.
            while (total < buf.Length)
            {
                int n = await stream.ReadAsync(buf, total, buf.Length - total, ct);
                if (n <= 0) break;
                total += n;
                string so = Encoding.UTF8.GetString(buf, 0, total);
                int eol = so.IndexOf('\n');
                if (eol >= 0) return so.Substring(0, eol).Trim();
            }
            // Without a newline, returns whatever arrived before EOF, up to 8192 bytes.
            return Encoding.UTF8.GetString(buf, 0, total).Trim();
        }

        /// <summary>リクエスト行からパス / code / state / error を抜く（空リクエストはパス空）。</summary>
        private static (string target, string code, string state, string error) ParseCallback(string requestLine)
        {
            // Example: "GET /callback?state=s1&code=c%2B1 HTTP/1.1" gives path "/callback", state
            // "s1" and code "c+1".
            string[] parts = requestLine.Split(' ');
            // An empty or one-word line yields a null target, so the caller answers 404.
            if (parts.Length < 2) return (null, null, null, "bad_request");

            string target = parts[1];
            int q = target.IndexOf('?');
            string path = q < 0 ? target : target.Substring(0, q);
            // A path without a query has no state, so it is never valid.
            if (q < 0) return (path, null, null, null);

            string code = null, state = null, error = null;
            foreach (string pair in target.Substring(q + 1).Split('&'))
            {
                int eq = pair.IndexOf('=');
                // Pairs without '=' are skipped. Values are unescaped but keys are not, a repeated
                // key keeps its last value, and unknown keys are ignored.
                if (eq < 0) continue;
                string key = pair.Substring(0, eq);
                string val = Uri.UnescapeDataString(pair.Substring(eq + 1));
                switch (key)
                {
                    case "code": code = val; break;
                    case "state": state = val; break;
                    case "error": error = val; break;
                }
            }
            return (path, code, state, error);
        }

        private static async Task WriteResponseAsync(NetworkStream stream, string content, string contentType,
                                                     int status, CancellationToken ct)
        {
            // Content-Length counts UTF-8 bytes, since the localized text may contain multibyte
            // characters.
            byte[] body = Encoding.UTF8.GetBytes(content);
            // The status text is "OK" only for 200 and "Not Found" for everything else.
            string header = "HTTP/1.1 " + status + (status == 200 ? " OK" : " Not Found") + "\r\n" +
                            "Content-Type: " + contentType + "\r\n" +
                            "Content-Length: " + body.Length + "\r\n" +
                            "Connection: close\r\n\r\n";
            byte[] head = Encoding.ASCII.GetBytes(header);
            // Writes the header, then the body, then flushes; the caller's using block closes the
            // connection afterwards.
            await stream.WriteAsync(head, 0, head.Length, ct);
            await stream.WriteAsync(body, 0, body.Length, ct);
            await stream.FlushAsync(ct);
        }

        private static string BuildHtml(bool ok)
        {
            // Success and cancellation wording both go through Loc.T.
            string heading = ok
                ? Localization.Loc.T("Authentication complete. You can return to SymeVex.")
                : Localization.Loc.T("Authentication was cancelled.");
            return "<!doctype html><html lang=\"ja\"><head><meta charset=\"utf-8\">" +
                   "<title>SymeVex</title></head><body style=\"font-family:sans-serif;" +
                   "background:#1e1e22;color:#eee;display:flex;height:100vh;align-items:center;" +
                   "justify-content:center;margin:0\"><div style=\"text-align:center\">" +
                   "<h2>" + heading + "</h2><p>" + Localization.Loc.T("You can close this tab.") +
                   "</p></div></body></html>";
        }

        /// <summary>
        /// The preferred port comes first, followed by each fallback in order; a null fallback list
        /// yields only the first port.
        /// </summary>
        private static System.Collections.Generic.IEnumerable<int> Candidates(int first, int[] rest)
        {
            yield return first;
            if (rest != null)
                foreach (int p in rest) yield return p;
        }

        /// <summary>
        /// Stops the listener and ignores any error. A second call does nothing because _listener
        /// is already null.
        /// </summary>
        public void Dispose()
        {
            try { _listener?.Stop(); } catch { }
            _listener = null;
        }
    }
}
