// Stand-in for the Unity engine (UnityEngine.Networking): UnityWebRequest handed on to HttpClient (file:// URLs read
// the file); the request completes on the main thread through the player loop, as in Unity.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using UnityEngine.StandIn;

namespace UnityEngine.Networking
{
    public class DownloadHandler : IDisposable
    {
        byte[] m_Data;
        public bool isDone { get; private set; }
        public string error { get; internal set; }
        public byte[] data => GetData();
        public string text => GetText();
        protected virtual byte[] GetData() => m_Data;
        protected virtual string GetText()
        {
            var d = GetData();
            return d == null ? null : Encoding.UTF8.GetString(d);
        }
        // Receives the whole body once the response has arrived (main thread).
        internal virtual void Receive(byte[] body) { m_Data = body; isDone = true; }
        public virtual void Dispose() { }
    }

    public sealed class DownloadHandlerBuffer : DownloadHandler
    {
        public static string GetContent(UnityWebRequest www) => www.downloadHandler?.text;
    }

    public class UploadHandler : IDisposable
    {
        public byte[] data { get; protected set; }
        public string contentType { get; set; }
        public virtual void Dispose() { }
    }

    public sealed class UploadHandlerRaw : UploadHandler
    {
        public UploadHandlerRaw(byte[] data) { this.data = data; }
    }

    public class UnityWebRequestAsyncOperation : AsyncOperation
    {
        public UnityWebRequest webRequest { get; internal set; }
    }

    public partial class UnityWebRequest : IDisposable
    {
        public enum Result { InProgress, Success, ConnectionError, ProtocolError, DataProcessingError }

        static readonly HttpClient s_Client = new HttpClient { Timeout = Timeout.InfiniteTimeSpan };
        readonly Dictionary<string, string> m_RequestHeaders = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        Dictionary<string, string> m_ResponseHeaders;
        CancellationTokenSource m_Cancel;
        UnityWebRequestAsyncOperation m_Operation;
        bool m_Aborted;

        public UnityWebRequest() : this(null, "GET") { }
        public UnityWebRequest(string url) : this(url, "GET") { }
        public UnityWebRequest(Uri uri) : this(uri.AbsoluteUri, "GET") { }
        public UnityWebRequest(string url, string method) { this.url = url; this.method = method; }
        public UnityWebRequest(string url, string method, DownloadHandler downloadHandler, UploadHandler uploadHandler) : this(url, method)
        {
            this.downloadHandler = downloadHandler;
            this.uploadHandler = uploadHandler;
        }

        public string url { get; set; }
        public Uri uri { get => new Uri(url); set => url = value.AbsoluteUri; }
        public string method { get; set; }
        public int timeout { get; set; }
        public DownloadHandler downloadHandler { get; set; }
        public UploadHandler uploadHandler { get; set; }
        public bool disposeDownloadHandlerOnDispose { get; set; } = true;
        public bool disposeUploadHandlerOnDispose { get; set; } = true;
        public long responseCode { get; private set; }
        public string error { get; private set; }
        public Result result { get; private set; } = Result.InProgress;
        public bool isDone => m_Operation != null && m_Operation.isDone;
        /// <summary>
        /// Progress jumps from 0 to 1 only when the request finishes, unlike Unity, where download
        /// and upload progress grow as bytes are sent and received.
        /// </summary>
        public float downloadProgress => isDone ? 1f : 0f;
        public float uploadProgress => isDone ? 1f : 0f;
        /// <summary>
        /// Set only in Finish from the whole body, so it reads 0 while the request runs, unlike
        /// Unity, which counts bytes as they arrive.
        /// </summary>
        public ulong downloadedBytes { get; private set; }

        public void SetRequestHeader(string name, string value) => m_RequestHeaders[name] = value;
        public string GetRequestHeader(string name) => m_RequestHeaders.TryGetValue(name, out var v) ? v : null;
        public string GetResponseHeader(string name) => m_ResponseHeaders != null && m_ResponseHeaders.TryGetValue(name, out var v) ? v : null;
        public Dictionary<string, string> GetResponseHeaders() => m_ResponseHeaders;

        public static UnityWebRequest Get(string uri) => new UnityWebRequest(uri, "GET", new DownloadHandlerBuffer(), null);
        public static UnityWebRequest Get(Uri uri) => Get(uri.AbsoluteUri);
        public static UnityWebRequest Delete(string uri) => new UnityWebRequest(uri, "DELETE");
        public static UnityWebRequest Head(string uri) => new UnityWebRequest(uri, "HEAD");
        public static UnityWebRequest Put(string uri, byte[] bodyData) =>
            new UnityWebRequest(uri, "PUT", new DownloadHandlerBuffer(), new UploadHandlerRaw(bodyData) { contentType = "application/octet-stream" });
        public static UnityWebRequest Put(string uri, string bodyData) => Put(uri, Encoding.UTF8.GetBytes(bodyData));
        public static UnityWebRequest Post(string uri, string postData) =>
            Post(uri, postData, "application/x-www-form-urlencoded");
        public static UnityWebRequest Post(string uri, string postData, string contentType) =>
            new UnityWebRequest(uri, "POST", new DownloadHandlerBuffer(), new UploadHandlerRaw(Encoding.UTF8.GetBytes(postData ?? "")) { contentType = contentType });

        public static string EscapeURL(string s) => s == null ? null : Uri.EscapeDataString(s).Replace("%20", "+");
        public static string UnEscapeURL(string s) => s == null ? null : Uri.UnescapeDataString(s.Replace('+', ' '));

        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            if (m_Operation != null) throw new InvalidOperationException("UnityWebRequest has already been sent; its field cannot be changed");
            m_Operation = new UnityWebRequestAsyncOperation { webRequest = this };
            m_Cancel = new CancellationTokenSource();
            if (timeout > 0) m_Cancel.CancelAfter(TimeSpan.FromSeconds(timeout));
            var token = m_Cancel.Token;
            Task.Run(() => Perform(token));
            return m_Operation;
        }

        async Task Perform(CancellationToken token)
        {
            long code = 0;
            byte[] body = null;
            Dictionary<string, string> headers = null;
            Result res;
            string err = null;
            try
            {
                if (url != null && url.StartsWith("file:", StringComparison.OrdinalIgnoreCase))
                {
                    body = await File.ReadAllBytesAsync(new Uri(url).LocalPath, token);
                    code = 200;
                    res = Result.Success;
                }
                else
                {
                    using var msg = new HttpRequestMessage(new HttpMethod(method ?? "GET"), url);
                    if (uploadHandler?.data != null)
                    {
                        msg.Content = new ByteArrayContent(uploadHandler.data);
                        string ct = GetRequestHeader("Content-Type") ?? uploadHandler.contentType;
                        if (!string.IsNullOrEmpty(ct)) msg.Content.Headers.TryAddWithoutValidation("Content-Type", ct);
                    }
                    foreach (var h in m_RequestHeaders)
                        if (!h.Key.Equals("Content-Type", StringComparison.OrdinalIgnoreCase) && !msg.Headers.TryAddWithoutValidation(h.Key, h.Value))
                            msg.Content?.Headers.TryAddWithoutValidation(h.Key, h.Value);
                    using var resp = await s_Client.SendAsync(msg, token);
                    code = (long)resp.StatusCode;
                    headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                    foreach (var h in resp.Headers) headers[h.Key] = string.Join(", ", h.Value);
                    foreach (var h in resp.Content.Headers) headers[h.Key] = string.Join(", ", h.Value);
                    body = await resp.Content.ReadAsByteArrayAsync(token);
                    if (code >= 400)
                    {
                        res = Result.ProtocolError;
                        err = "HTTP/1.1 " + code + " " + resp.ReasonPhrase;
                    }
                    else res = Result.Success;
                }
            }
            catch (OperationCanceledException)
            {
                res = Result.ConnectionError;
                err = m_Aborted ? "Request aborted" : "Request timeout";
            }
            catch (HttpRequestException e)
            {
                res = Result.ConnectionError;
                err = e.InnerException is System.Net.Sockets.SocketException se && se.SocketErrorCode == System.Net.Sockets.SocketError.HostNotFound
                    ? "Cannot resolve destination host" : "Cannot connect to destination host";
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException || e is UriFormatException || e is InvalidOperationException || e is NotSupportedException)
            {
                res = Result.ConnectionError;
                err = e is FileNotFoundException || e is DirectoryNotFoundException ? "Cannot connect to destination host" : e.Message;
            }
            Player.Post(() => Finish(code, body, headers, res, err));
        }

        void Finish(long code, byte[] body, Dictionary<string, string> headers, Result res, string err)
        {
            if (m_Operation.isDone) return;
            responseCode = code;
            m_ResponseHeaders = headers;
            result = res;
            error = err;
            if (body != null)
            {
                downloadedBytes = (ulong)body.Length;
                // The handler gets the body in a single call once all of it has arrived, unlike
                // Unity, which feeds a download handler its data in pieces as it is received.
                downloadHandler?.Receive(body);
                if (result == Result.Success && downloadHandler?.error != null)
                {
                    result = Result.DataProcessingError;
                    error = downloadHandler.error;
                }
            }
            m_Operation.Complete();
        }

        public void Abort()
        {
            if (m_Operation == null || m_Operation.isDone) return;
            m_Aborted = true;
            m_Cancel?.Cancel();
            Finish(0, null, null, Result.ConnectionError, "Request aborted");
        }

        public void Dispose()
        {
            Abort();
            m_Cancel?.Dispose();
            if (disposeDownloadHandlerOnDispose) downloadHandler?.Dispose();
            if (disposeUploadHandlerOnDispose) uploadHandler?.Dispose();
        }
    }
}
