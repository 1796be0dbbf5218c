/*
 * Fetches a URL with an HTTP GET and publishes the response body as text, the status code, and a
 * Done or Error trigger. The URL and the auto-send switch live in reactive properties fed by the
 * URL port and the node UI, and they are saved and loaded through the data object. Send runs from
 * the Send trigger port, from the Send button, or from a URL change while auto-send is on. Each
 * Send first aborts any running request, so at most one is in flight. ApplyDataToWrappers sets
 * applyingData while it pushes saved values, so loading never starts a request.
 */
using System;
using System.Collections;
using SymeVex.UIToolkit;
using UniRx;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.UIElements;

namespace SymeVex.ModularSystemV2
{
    [NodeCategory("I/O", "HTTP Request", "GET a URL and output the response body as text",
        5, "HttpRequest")]
    public class HttpRequestModule : Module
    {
        /// <summary>
        /// Applied as the UnityWebRequest timeout, in seconds, for each request.
        /// </summary>
        private const int TimeoutSeconds = 10;
        /// <summary>
        /// Longest URL prefix shown by Preview before the ellipsis is added.
        /// </summary>
        private const int StatusPreviewChars = 48;

        // アプリ名とバージョンを名乗る UA。
        private static string UserAgent
        {
            // Built on every read from the application's product name and version; for example
            // product "App" and version "1.2" give "App/1.2".
            get { return Application.productName + "/" + Application.version; }
        }

        // ---------- Input Ports ----------

        [InputPort("URL", "URL", 0)] public StringInput urlInput = new(false);
        [InputPort("Send", "Send", 1)] public TriggerInput sendTrigger = new(true);

        // ---------- Output Ports ----------

        [OutputPort("Body", "Body", 0)] public StringOutput bodyOutput = new();
        [OutputPort("Status", "Status", 1)] public IntOutput statusOutput = new();
        [OutputPort("Done", "Done", 2)] public TriggerOutput doneOutput = new();
        [OutputPort("Error", "Error", 3)] public TriggerOutput errorOutput = new();

        // ---------- Data ----------

        [Serializable]
        public class HttpRequestModuleData : PolymorphicModuleData
        {
            public string url = "";
            public bool autoSend = true;
        }

        [SerializeField] private HttpRequestModuleData data;

        /// <summary>
        /// The URL that Send actually uses, fed by the URL port and the text field; each change can
        /// start an auto-send.
        /// </summary>
        public readonly ReactiveProperty<string> currentUrl = new(string.Empty);
        public readonly ReactiveProperty<bool> currentAutoSend = new(true);

        /// <summary>
        /// Handle of the running Fetch coroutine. It is null when idle and is used by Abort.
        /// </summary>
        private Coroutine inFlight;
        /// <summary>
        /// The request Fetch is waiting on; Abort aborts and disposes it.
        /// </summary>
        private UnityWebRequest activeRequest;
        /// <summary>
        /// True only while ApplyDataToWrappers writes the properties, so the URL subscription skips
        /// auto-send.
        /// </summary>
        private bool applyingData;
        private string lastBody;
        /// <summary>
        /// Starting at int.MinValue means the first status code differs from it and is published;
        /// lastBody starts null, so even a first empty body is published.
        /// </summary>
        private int lastStatus = int.MinValue;
        private Label statusLabel;

        protected override PolymorphicModuleData OnInitializeDerivedModuleData(string id)
        {
            // The new data keeps url "" and autoSend true; they reach the properties when
            // SetupEvent calls ApplyDataToWrappers.
            data = new HttpRequestModuleData { moduleType = ModuleType.Normal, moduleID = id };
            return data;
        }

        protected override bool TryLoadModuleData(PolymorphicModuleData baseData, string rawJson)
        {
            if (!PolymorphicModuleData.TryCast(baseData, rawJson, out HttpRequestModuleData loaded)) return false;
            data = loaded;
            moduleData = data;
            // Loading cancels any running request and writes the loaded values without triggering
            // an auto-send.
            ApplyDataToWrappers();
            return true;
        }

        protected override void SetupEvent()
        {
            // URL の入力（最初の通知は除外）
            urlInput.OnStringChanged
                .Skip(1)
                .Subscribe(v => currentUrl.Value = v ?? "")
                .AddTo(this);

            // URL が変わったら、Auto send が on なら即取りに行く
            currentUrl
                .Skip(1)
                .Subscribe(_ =>
                {
                    if (currentAutoSend.Value && !applyingData) Send();
                })
                .AddTo(this);

            // The trigger always sends, whether auto-send is on or off.
            sendTrigger.OnTriggerChanged
                .Subscribe(_ => Send())
                .AddTo(this);

            // Runs after the subscriptions exist; applyingData stops the URL change it makes from
            // sending.
            ApplyDataToWrappers();
        }

        // ---------- Data 適用 ----------

        private void ApplyDataToWrappers()
        {
            if (data == null) return;
            // Aborting first stops a response for the old URL from publishing after the data is
            // replaced.
            Abort();
            applyingData = true;
            try
            {
                currentAutoSend.Value = data.autoSend;
                currentUrl.Value = data.url ?? "";
            }
            finally
            {
                applyingData = false;
            }
            // Has no effect until InitCustomUI creates the label.
            SetStatus(currentUrl.Value.Length == 0 ? "URL なし" : "待機");
        }

        // ---------- Request ----------

        private static bool IsHttpUrl(string url)
        {
            // Accepts only absolute URIs with an http or https scheme; a relative path or an ftp
            // URI is rejected.
            return Uri.TryCreate(url, UriKind.Absolute, out Uri uri) &&
                   (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps);
        }

        private void Send()
        {
            // Only the local copy is trimmed, so spaces around a typed URL do not fail the check
            // and currentUrl keeps its text.
            string url = (currentUrl.Value ?? "").Trim();
            // An invalid URL still cancels the previous request, but no new one starts.
            Abort();
            if (!IsHttpUrl(url))
            {
                SetStatus("URL が http(s) ではない");
                return;
            }
            inFlight = StartCoroutine(Fetch(url));
        }

        private void Abort()
        {
            if (inFlight != null)
            {
                StopCoroutine(inFlight);
                inFlight = null;
            }
            if (activeRequest != null)
            {
                activeRequest.Abort();
                activeRequest.Dispose();
                activeRequest = null;
            }
        }

        private IEnumerator Fetch(string url)
        {
            SetStatus("GET " + Preview(url) + " …");

            var request = UnityWebRequest.Get(url);
            request.timeout = TimeoutSeconds;
            request.SetRequestHeader("User-Agent", UserAgent);
            // Stored so that Abort can cancel this request while the coroutine waits on it.
            activeRequest = request;

            yield return request.SendWebRequest();

            // Cleared before the results are read so a later Abort does not touch the request
            // disposed below.
            activeRequest = null;
            inFlight = null;

            int status = (int)request.responseCode;
            bool success = request.result == UnityWebRequest.Result.Success;
            // The body is read only on success, so a failed request leaves the Body output at its
            // last value.
            string body = success ? (request.downloadHandler.text ?? "") : "";
            string error = request.error;
            request.Dispose();

            // Sent on both success and failure, but only when it differs from the last published
            // code.
            PublishStatus(status);

            if (success)
            {
                PublishBody(body);
                SetStatus($"{status} {body.Length} 文字");
                // Done fires on every success, even when the body and status repeat.
                doneOutput.OnNext();
            }
            else
            {
                // A code above 0 is shown with the error text, as in "404 " and the message;
                // otherwise the message alone follows "失敗: ".
                SetStatus(status > 0 ? $"{status} {error}" : "失敗: " + error);
                Debug.LogWarning($"[HttpRequest:{moduleData?.moduleID}] GET 失敗 {Preview(url)} → {(status > 0 ? status.ToString() : "-")} {error}");
                errorOutput.OnNext();
            }
        }

        private static string Preview(string url)
        {
            // Example: a 60-character URL becomes its first 48 characters plus "…", while 48 or
            // fewer are returned unchanged.
            return url.Length > StatusPreviewChars ? url.Substring(0, StatusPreviewChars) + "…" : url;
        }

        /// <summary>
        /// Body emits only when the text differs from the last published body.
        /// </summary>
        private void PublishBody(string body)
        {
            if (body == lastBody) return; // 同じ本文でも Done = 反応、の解釈を生かすため Done 自体は別で送る
            lastBody = body;
            bodyOutput.OnNext(body);
        }

        private void PublishStatus(int status)
        {
            if (status == lastStatus) return;
            lastStatus = status;
            statusOutput.OnNext(status);
        }

        private void SetStatus(string message)
        {
            // Status messages before InitCustomUI are dropped because the label does not exist
            // yet.
            if (statusLabel != null) statusLabel.text = message;
        }

        // ---------- UI ----------

        public override void InitCustomUI()
        {
            // Builds a column holding the URL field, a row with the Send button and status label,
            // and the auto-send toggle, all built on this module's reactive properties.
            var row = new VisualElement();
            row.style.flexDirection = FlexDirection.Column;
            row.AddToClassList("non-draggable-node-ui");

            TextField url = ModuleUIHelper.CreateStringField(currentUrl, this);
            row.Add(url);

            var sendRow = new VisualElement();
            sendRow.style.flexDirection = FlexDirection.Row;
            sendRow.style.alignItems = Align.Center;
            // The button calls Send directly, whether auto-send is on or off.
            sendRow.Add(ModuleUIHelper.CreateButton("Send", Send));
            statusLabel = new Label("");
            statusLabel.style.fontSize = 9;
            statusLabel.style.marginLeft = 4;
            sendRow.Add(statusLabel);
            row.Add(sendRow);

            row.Add(ModuleUIHelper.CreateToggle(currentAutoSend, this, "Auto send"));

            GeneratedNode.AddContent(row);
            // Sets the first label text, since earlier SetStatus calls ran before the label
            // existed.
            SetStatus(currentUrl.Value.Length == 0 ? "URL なし" : "待機");
        }

        public override void RefreshFromData()
        {
            // Cancels any running request and reapplies the saved URL and auto-send without
            // sending.
            ApplyDataToWrappers();
        }

        protected override PolymorphicModuleData GetDerivedModuleData(PolymorphicModuleData md)
        {
            data = (HttpRequestModuleData)md;
            // Writes the current values into the passed instance and adopts it as data.
            data.url = currentUrl.Value ?? "";
            data.autoSend = currentAutoSend.Value;
            return data;
        }

        protected override void OnModuleDestroy()
        {
            // Stops the coroutine and disposes any request so nothing publishes after destruction.
            Abort();
        }
    }
}
