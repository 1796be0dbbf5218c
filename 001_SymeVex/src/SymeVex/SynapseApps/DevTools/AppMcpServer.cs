/*
 * Runs a small HTTP listener on the IPv4 loopback address that takes JSON-RPC messages from an
 * assistant, runs them as tool calls on the node graph and console, and writes JSON back.
 * EnableAndStart binds the listener, and AcceptLoop accepts connections on the thread pool.
 * HandleRequest then checks the head, path, method and length, reads the body and passes each
 * message to HandleMessage. HandleMessage hops to the main thread for Dispatch and CallTool, which
 * compare each tool's Level with the access setting read fresh on every request. The listener
 * field's identity tells the accept loop when to stop. Log lines gathered by OnLog from any thread
 * sit in a lock-guarded ring that read_console reads.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using Cysharp.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SymeVex.Serialize;
using UnityEngine;

namespace SymeVex.SynapseApps.DevTools
{
    /// <summary>
    /// AI アシスタント向けのローカル MCP サーバー。127.0.0.1 だけで待ち受け、HTTP POST の JSON-RPC 2.0
    /// (MCP の Streamable HTTP、応答は application/json のみ)で GraphOps / GraphDoc とコンソールをツールとして出す。
    /// 認証は無いので、Web ページからの要求(Origin ヘッダ付き)と localhost 以外の Host は常に断る。
    /// 使えるツールは <see cref="CurrentAccess"/>(SystemSettings.mcpAccessLevel)で決まる。
    /// </summary>
    public sealed class AppMcpServer : MonoBehaviour
    {
        /// <summary>Stored as an int in SystemSettings; each level includes the ones before it.</summary>
        public enum AccessLevel
        {
            /// <summary>
            /// The numeric order is what every access check compares (tool.Level &gt; access), so a
            /// new level has to keep the ascending order for the "includes the ones before it" rule
            /// to hold.
            /// </summary>
            ReadOnly,
            EditGraph,
            WriteFiles
        }

        public const int DefaultPort = 8765;
        /// <summary>
        /// Sent back in initialize when the client asks for a version missing from the list below;
        /// a listed version is echoed unchanged.
        /// </summary>
        private const string LatestProtocolVersion = "2025-06-18";
        private static readonly string[] SupportedProtocolVersions = { "2025-06-18", "2025-03-26", "2024-11-05" };
        /// <summary>
        /// ReadHead fills one buffer of this size; a head whose blank line does not arrive within
        /// it is answered with 400.
        /// </summary>
        private const int MaxHeaderBytes = 64 * 1024;
        /// <summary>
        /// A Content-Length above this (8 MiB), or one that is negative or not an integer, is
        /// answered with 413 before any body is read.
        /// </summary>
        private const int MaxBodyBytes = 8 * 1024 * 1024;
        /// <summary>
        /// Both the size of the console ring and the upper bound of read_console's limit.
        /// </summary>
        private const int ConsoleCapacity = 500;

        /// <summary>
        /// Set in Awake and cleared in OnDestroy; Ensure and the duplicate check in Awake both go
        /// through it.
        /// </summary>
        public static AppMcpServer Instance { get; private set; }

        /// <summary>
        /// Read from settings on every call, so a changed level applies to the next tools/list or
        /// tools/call without a restart; an out-of-range stored value is clamped, e.g. 7 gives
        /// WriteFiles and -1 gives ReadOnly.
        /// </summary>
        public static AccessLevel CurrentAccess =>
            (AccessLevel)Mathf.Clamp(SystemSettings.Values.mcpAccessLevel, (int)AccessLevel.ReadOnly, (int)AccessLevel.WriteFiles);

        public static string AccessLabel(AccessLevel level)
        {
            switch (level)
            {
                case AccessLevel.ReadOnly: return "Read only";
                case AccessLevel.EditGraph: return "Edit graph";
                // Any value other than the first two, WriteFiles included, gets this label.
                default: return "Write files";
            }
        }

        /// <summary>
        /// AddComponent runs Awake at once, which sets Instance and builds the tool list before the
        /// component is returned.
        /// </summary>
        public static AppMcpServer Ensure()
        {
            if (Instance != null) return Instance;
            var go = new GameObject("[AppMcpServer]");
            // Keeps the server object, and so the listener, alive across scene loads.
            DontDestroyOnLoad(go);
            return go.AddComponent<AppMcpServer>();
        }

        /// <summary>"Enable on launch" (SystemSettings.mcpStartOnLaunch) starts the server with the app.</summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        private static void StartOnLaunch()
        {
            // When the setting is off nothing is created; the server only appears once something
            // calls Ensure.
            if (SystemSettings.Values.mcpStartOnLaunch)
            {
                Ensure().EnableAndStart();
            }
        }

        /// <summary>
        /// One entry of the fixed tool list; Level gates both listing and calling, and Run always
        /// receives an object (CallTool substitutes an empty one for missing arguments).
        /// </summary>
        private sealed class Tool
        {
            public string Name;
            public AccessLevel Level;
            public string Description;
            public JObject InputSchema;
            public Func<JObject, UniTask<JToken>> Run;
        }

        /// <summary>
        /// One captured log callback; Time is local time at capture.
        /// </summary>
        private sealed class ConsoleLine
        {
            public DateTime Time;
            public LogType Type;
            public string Message;
            public string StackTrace;
        }

        /// <summary>
        /// Guards the console list, because the threaded log callback can fire on any thread while
        /// ReadConsole reads on the main thread.
        /// </summary>
        private readonly object consoleLock = new object();
        /// <summary>
        /// Oldest line first; OnLog appends at the end and drops from the front.
        /// </summary>
        private readonly LinkedList<ConsoleLine> console = new LinkedList<ConsoleLine>();
        private List<Tool> tools;
        /// <summary>
        /// Non-null exactly while running; AcceptLoop keeps looping only while this field still
        /// holds the listener it was started with.
        /// </summary>
        private TcpListener listener;
        private int port = DefaultPort;

        /// <summary>Changing it takes effect at the next start.</summary>
        public int Port
        {
            get => port;
            // Values below 1024 become 1024 and above 65535 become 65535, e.g. 80 is stored as
            // 1024.
            set => port = Mathf.Clamp(value, 1024, 65535);
        }

        public bool IsRunning => listener != null;
        /// <summary>
        /// HandleRequest also accepts "/" as the path, so clients configured either way reach the
        /// same handler.
        /// </summary>
        public string Endpoint => $"http://127.0.0.1:{Port}/mcp";
        /// <summary>
        /// Set by initialize, tools/list and every tool call (with a refused, error-code or error
        /// suffix); ping leaves it as it was. Written on the main thread inside Dispatch.
        /// </summary>
        public string LastRequestSummary { get; private set; }

        /// <summary>The "mcpServers" entry an assistant's config takes.</summary>
        public string McpServersJson => new JObject
        {
            ["mcpServers"] = new JObject
            {
                ["symevex"] = new JObject { ["type"] = "http", ["url"] = Endpoint }
            }
        }.ToString(Formatting.Indented);

        private void Awake()
        {
            // A second server destroys only its own component, leaving its GameObject and the
            // first instance untouched.
            if (Instance != null && Instance != this)
            {
                Destroy(this);
                return;
            }
            Instance = this;
            tools = BuildTools();
            // The threaded variant also captures messages logged from worker threads, including
            // the server's own warnings.
            Application.logMessageReceivedThreaded += OnLog;
        }

        private void OnDestroy()
        {
            Stop();
            Application.logMessageReceivedThreaded -= OnLog;
            if (Instance == this) Instance = null;
        }

        /// <summary>
        /// Disabling the component closes the listener; StopAndDisable reaches Stop twice this way,
        /// which is harmless since Stop does nothing once listener is null.
        /// </summary>
        private void OnDisable()
        {
            Stop();
        }

        /// <summary>Starts listening on 127.0.0.1:Port; false (and logged) if the port cannot be bound.</summary>
        public bool EnableAndStart()
        {
            // The component is marked enabled even when binding fails below, so a failed start
            // leaves it enabled but with IsRunning false.
            enabled = true;
            if (IsRunning) return true;
            try
            {
                // IPAddress.Loopback is the IPv4 address only; no IPv6 socket is opened.
                var l = new TcpListener(IPAddress.Loopback, Port);
                l.Start();
                listener = l;
            }
            catch (SocketException e)
            {
                // Typically the port is already in use; listener stays null so the caller sees
                // false and IsRunning stays false.
                Debug.LogWarning($"[MCP] port {Port} unavailable: {e.Message}");
                return false;
            }
            // The loop is given this exact listener so a later Stop or restart can end it by
            // replacing the field.
            AcceptLoop(listener).Forget();
            Debug.Log($"[MCP] listening on {Endpoint} (access: {AccessLabel(CurrentAccess)})");
            return true;
        }

        public void StopAndDisable()
        {
            Stop();
            enabled = false;
        }

        private void Stop()
        {
            // The field is cleared before stopping so the accept loop's identity check fails;
            // stopping then makes the pending accept throw, which the loop treats as the end.
            var l = listener;
            listener = null;
            l?.Stop();
        }

        // ===== transport =====

        private async UniTask AcceptLoop(TcpListener l)
        {
            // Accepting and socket I/O run off the main thread; only Dispatch is moved back to it
            // in HandleMessage.
            await UniTask.SwitchToThreadPool();
            while (listener == l)
            {
                TcpClient client;
                try
                {
                    client = await l.AcceptTcpClientAsync();
                }
                catch (Exception e) when (e is SocketException || e is ObjectDisposedException || e is InvalidOperationException)
                {
                    return; // stopped
                }
                // Each connection is handled without awaiting, so a slow client does not hold up
                // the next accept.
                HandleClient(client).Forget();
            }
        }

        /// <summary>
        /// One request per connection: every response says Connection: close and the client is
        /// disposed after it.
        /// </summary>
        private async UniTask HandleClient(TcpClient client)
        {
            using (client)
            using (var stream = client.GetStream())
            {
                try
                {
                    await HandleRequest(stream);
                }
                catch (Exception e) when (e is IOException || e is SocketException || e is ObjectDisposedException)
                {
                    // The client went away mid-request.
                }
            }
        }

        private async Task HandleRequest(NetworkStream stream)
        {
            var head = await ReadHead(stream);
            if (head == null)
            {
                await WriteResponse(stream, 400, "Bad Request", "text/plain", "bad request");
                return;
            }
            // The head arrives without its blank line, so lines[0] is the request line and each
            // later line is a header.
            var lines = head.Item1.Split(new[] { "\r\n" }, StringSplitOptions.None);
            var requestLine = lines[0].Split(' ');
            var headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            for (int i = 1; i < lines.Length; i++)
            {
                int colon = lines[i].IndexOf(':');
                // Lines without a colon (or starting with one) are skipped; a repeated header name
                // keeps its last value, compared case-insensitively.
                if (colon > 0) headers[lines[i].Substring(0, colon).Trim()] = lines[i].Substring(colon + 1).Trim();
            }
            // A request line needs method, target and version, e.g. "POST /mcp HTTP/1.1" splits
            // into three parts.
            if (requestLine.Length < 3)
            {
                await WriteResponse(stream, 400, "Bad Request", "text/plain", "bad request");
                return;
            }

            // No auth: a browser page (it always sends Origin) or a rebound host name is refused.
            if (headers.ContainsKey("Origin") || !IsLoopbackHost(headers.TryGetValue("Host", out var host) ? host : null))
            {
                await WriteResponse(stream, 403, "Forbidden", "text/plain", "Requests from web pages are refused.");
                return;
            }
            string path = requestLine[1];
            int query = path.IndexOf('?');
            // "/mcp?x=1" is compared as "/mcp".
            if (query >= 0) path = path.Substring(0, query);
            if (path != "/mcp" && path != "/")
            {
                await WriteResponse(stream, 404, "Not Found", "text/plain", "not found");
                return;
            }
            if (requestLine[0] != "POST")
            {
                // No server-to-client event stream is offered.
                await WriteResponse(stream, 405, "Method Not Allowed", "text/plain", "POST only", "Allow: POST\r\n");
                return;
            }

            // With no Content-Length header the body is taken as empty.
            int length = 0;
            // "abc", "-5" and any value above MaxBodyBytes all fall into the 413 branch.
            if (headers.TryGetValue("Content-Length", out var lengthText) && (!int.TryParse(lengthText, out length) || length < 0 || length > MaxBodyBytes))
            {
                await WriteResponse(stream, 413, "Payload Too Large", "text/plain", "body too large");
                return;
            }
            var body = new byte[length];
            // Bytes that arrived with the head are used first; e.g. Content-Length 100 with 60
            // bytes already read copies those 60 and reads the remaining 40 from the stream, and
            // any bytes past the length are ignored.
            int copied = Math.Min(length, head.Item2.Length);
            Array.Copy(head.Item2, body, copied);
            while (copied < length)
            {
                int n = await stream.ReadAsync(body, copied, length - copied);
                // The client closed before sending the full body; no response is written.
                if (n <= 0) return;
                copied += n;
            }

            JToken message;
            try
            {
                message = JToken.Parse(Encoding.UTF8.GetString(body));
            }
            catch (JsonException e)
            {
                // A parse failure has no id to echo, so the error carries a null id.
                await WriteJson(stream, 400, "Bad Request", ErrorResponse(null, -32700, "Parse error: " + e.Message));
                return;
            }

            JToken reply;
            // Batch items are handled one after another in order; each non-object item yields an
            // Invalid Request entry and notifications add nothing.
            if (message is JArray batch)
            {
                var replies = new JArray();
                foreach (var item in batch)
                {
                    var one = await HandleMessage(item as JObject);
                    if (one != null) replies.Add(one);
                }
                // An empty batch, or one holding only notifications, leaves nothing to send and is
                // answered with 202.
                reply = replies.Count > 0 ? replies : null;
            }
            else
            {
                // A top-level value that is neither an array nor an object (e.g. a bare number)
                // reaches HandleMessage as null and gets an Invalid Request error with HTTP 200.
                reply = await HandleMessage(message as JObject);
            }

            if (reply == null)
            {
                // No content type and an empty body, as WriteResponse omits the header when
                // contentType is null.
                await WriteResponse(stream, 202, "Accepted", null, null);
            }
            else
            {
                await WriteJson(stream, 200, "OK", reply);
            }
        }

        private static bool IsLoopbackHost(string host)
        {
            if (string.IsNullOrEmpty(host)) return false;
            // "[::1]:8765" is cut after the bracket to "[::1]", and "localhost:8765" is cut at the
            // colon to "localhost". A bracket with no closing ']' cuts to an empty name and is
            // refused. The comparisons are exact, so "LOCALHOST" is refused.
            string name = host.StartsWith("[") ? host.Substring(0, host.IndexOf(']') + 1) : host.Split(':')[0];
            return name == "127.0.0.1" || name == "localhost" || name == "[::1]";
        }

        /// <summary>Reads up to the blank line; returns the head text and the body bytes read past it.</summary>
        private static async Task<Tuple<string, byte[]>> ReadHead(NetworkStream stream)
        {
            var buffer = new byte[MaxHeaderBytes];
            int total = 0;
            while (total < buffer.Length)
            {
                int n = await stream.ReadAsync(buffer, total, buffer.Length - total);
                if (n <= 0) return null;
                // Rescanning from three bytes back finds a terminator split across reads, e.g.
                // "\r\n\r" at the end of one read and "\n" at the start of the next.
                int start = Math.Max(0, total - 3);
                total += n;
                for (int i = start; i + 3 < total; i++)
                {
                    if (buffer[i] == '\r' && buffer[i + 1] == '\n' && buffer[i + 2] == '\r' && buffer[i + 3] == '\n')
                    {
                        // Whatever followed the blank line in the same reads is the start of the
                        // body.
                        var rest = new byte[total - (i + 4)];
                        Array.Copy(buffer, i + 4, rest, 0, rest.Length);
                        // The head text excludes the four terminator bytes and is decoded as
                        // ASCII.
                        return Tuple.Create(Encoding.ASCII.GetString(buffer, 0, i), rest);
                    }
                }
            }
            // Reached when 64 KiB filled without a blank line; the caller answers 400.
            return null;
        }

        private static Task WriteJson(NetworkStream stream, int status, string reason, JToken json) =>
            WriteResponse(stream, status, reason, "application/json", json.ToString(Formatting.None));

        /// <summary>
        /// Content-Length counts UTF-8 bytes, not characters. extraHeaders must end in "\r\n"
        /// itself, as the Allow header passed for 405 does.
        /// </summary>
        private static async Task WriteResponse(NetworkStream stream, int status, string reason, string contentType, string body, string extraHeaders = "")
        {
            var bytes = body == null ? Array.Empty<byte>() : Encoding.UTF8.GetBytes(body);
            var head = $"HTTP/1.1 {status} {reason}\r\n"
                + (contentType != null ? $"Content-Type: {contentType}; charset=utf-8\r\n" : "")
                + $"Content-Length: {bytes.Length}\r\n{extraHeaders}Connection: close\r\n\r\n";
            var headBytes = Encoding.ASCII.GetBytes(head);
            await stream.WriteAsync(headBytes, 0, headBytes.Length);
            await stream.WriteAsync(bytes, 0, bytes.Length);
            await stream.FlushAsync();
        }

        // ===== JSON-RPC / MCP =====

        /// <summary>Null for a notification or a client's response (nothing to answer).</summary>
        private async UniTask<JToken> HandleMessage(JObject message)
        {
            // The error carries a null id, since a non-object item has none to echo.
            if (message == null) return ErrorResponse(null, -32600, "Invalid Request");
            var id = message["id"];
            var method = message.Value<string>("method");
            // A notification has no id and a client's response has no method; both get no reply.
            if (id == null || id.Type == JTokenType.Null || method == null)
            {
                return null;
            }
            // Missing or non-object params are treated as empty, so every method can read from
            // parameters without a null check.
            var parameters = message["params"] as JObject ?? new JObject();

            // Graph objects live on the main thread.
            await UniTask.SwitchToMainThread();
            JToken reply;
            try
            {
                reply = await Dispatch(id, method, parameters);
            }
            finally
            {
                // Runs even when Dispatch throws, so the socket writes and any later batch items
                // go back to the thread pool.
                await UniTask.SwitchToThreadPool();
            }
            return reply;
        }

        private async UniTask<JToken> Dispatch(JToken id, string method, JObject parameters)
        {
            switch (method)
            {
                case "initialize":
                {
                    // A listed version is echoed back, and anything else, including no version at
                    // all, gets LatestProtocolVersion.
                    var requested = parameters.Value<string>("protocolVersion");
                    LastRequestSummary = Summary("initialize");
                    return Response(id, new JObject
                    {
                        ["protocolVersion"] = Array.IndexOf(SupportedProtocolVersions, requested) >= 0 ? requested : LatestProtocolVersion,
                        ["capabilities"] = new JObject { ["tools"] = new JObject { ["listChanged"] = false } },
                        ["serverInfo"] = new JObject { ["name"] = "symevex", ["version"] = Application.version ?? "" },
                        ["instructions"] = "Reads and edits the active SymeVex node graph. Start with graph_state or graph_read; "
                            + "graph_node_types and node_catalog list what can be created. Access level: " + AccessLabel(CurrentAccess) + "."
                    });
                }
                case "ping":
                    return Response(id, new JObject());
                case "tools/list":
                {
                    LastRequestSummary = Summary("tools/list");
                    var list = new JArray();
                    var access = CurrentAccess;
                    foreach (var tool in tools)
                    {
                        // Tools above the current level are left out of the list, though
                        // tools/call still finds them by name.
                        if (tool.Level > access) continue;
                        list.Add(new JObject
                        {
                            ["name"] = tool.Name,
                            ["description"] = tool.Description,
                            ["inputSchema"] = tool.InputSchema
                        });
                    }
                    return Response(id, new JObject { ["tools"] = list });
                }
                case "tools/call":
                {
                    var name = parameters.Value<string>("name");
                    // Exact, case-sensitive match against the full list, hidden tools included;
                    // CallTool does the access check.
                    var tool = tools.Find(t => t.Name == name);
                    if (tool == null)
                    {
                        // Unknown tools are a protocol error (-32602), unlike refused or failing
                        // tools, which come back as results with isError.
                        return ErrorResponse(id, -32602, "Unknown tool: " + name);
                    }
                    var result = await CallTool(tool, parameters["arguments"] as JObject ?? new JObject());
                    return Response(id, result);
                }
                default:
                    return ErrorResponse(id, -32601, "Method not found: " + method);
            }
        }

        /// <summary>
        /// Every outcome becomes a tool result rather than a JSON-RPC error, so the assistant reads
        /// the reason as text. That covers refusal with the levels named, SynapseAppApiException
        /// with its code and hint, and any other exception, logged and reported as "internal".
        /// </summary>
        private async UniTask<JObject> CallTool(Tool tool, JObject arguments)
        {
            var access = CurrentAccess;
            // Checked again here because the level can change between listing and calling, and a
            // client may call a tool it never saw listed.
            if (tool.Level > access)
            {
                LastRequestSummary = Summary(tool.Name + " (refused)");
                return ToolResult($"{tool.Name} needs the '{AccessLabel(tool.Level)}' permission; the current one is '{AccessLabel(access)}'. "
                    + "The user can raise it in Settings > MCP Server.", true);
            }
            try
            {
                var value = await tool.Run(arguments);
                LastRequestSummary = Summary(tool.Name);
                // The tool's JSON is sent as compact text; a null result becomes the text "null".
                return ToolResult(value?.ToString(Formatting.None) ?? "null", false);
            }
            catch (SynapseAppApiException e)
            {
                LastRequestSummary = Summary(tool.Name + " (" + e.Code + ")");
                return ToolResult(e.Code + ": " + e.Message + (string.IsNullOrEmpty(e.Hint) ? "" : "\nHint: " + e.Hint), true);
            }
            catch (Exception e)
            {
                Debug.LogWarning($"[MCP] {tool.Name} failed: {e}");
                LastRequestSummary = Summary(tool.Name + " (error)");
                return ToolResult("internal: " + e.Message, true);
            }
        }

        /// <summary>
        /// What plus local clock time, e.g. "graph_tidy (error)" followed by its HH:mm:ss time.
        /// </summary>
        private static string Summary(string what) => what + " · " + DateTime.Now.ToString("HH:mm:ss");

        /// <summary>
        /// An MCP tool result holding a single text item.
        /// </summary>
        private static JObject ToolResult(string text, bool isError) => new JObject
        {
            ["content"] = new JArray(new JObject { ["type"] = "text", ["text"] = text }),
            ["isError"] = isError
        };

        /// <summary>
        /// The id is echoed in the form it came, string or number.
        /// </summary>
        private static JObject Response(JToken id, JToken result) =>
            new JObject { ["jsonrpc"] = "2.0", ["id"] = id, ["result"] = result };

        /// <summary>
        /// A missing id is written as JSON null, so the field is always present.
        /// </summary>
        private static JObject ErrorResponse(JToken id, int code, string message) => new JObject
        {
            ["jsonrpc"] = "2.0",
            ["id"] = id ?? JValue.CreateNull(),
            ["error"] = new JObject { ["code"] = code, ["message"] = message }
        };

        // ===== tools =====

        private static JObject Schema(JObject properties = null, params string[] required)
        {
            var schema = new JObject { ["type"] = "object", ["properties"] = properties ?? new JObject() };
            // The "required" key appears only when at least one name is given.
            if (required.Length > 0) schema["required"] = new JArray(required);
            return schema;
        }

        private static JObject Prop(string type, string description) =>
            new JObject { ["type"] = type, ["description"] = description };

        /// <summary>
        /// Shared by graph_connect and graph_disconnect; all four fields are required.
        /// </summary>
        private static JObject PortPairSchema() => Schema(new JObject
        {
            ["fromNode"] = Prop("string", "Source node id (graph_state)."),
            ["fromPort"] = Prop("string", "Output port id on the source node."),
            ["toNode"] = Prop("string", "Target node id."),
            ["toPort"] = Prop("string", "Input port id on the target node.")
        }, "fromNode", "fromPort", "toNode", "toPort");

        /// <summary>
        /// Runs the synchronous tool when Run is invoked, which is inside CallTool's try on the
        /// main thread, so its exceptions are caught there.
        /// </summary>
        private static Func<JObject, UniTask<JToken>> Sync(Func<JObject, JToken> run) => args => UniTask.FromResult(run(args));

        /// <summary>
        /// List order is the order tools/list reports. The five read tools come first, then nine
        /// graph-editing ones, then one that writes files. graph_create_node and graph_group pass
        /// their asynchronous GraphOps methods directly instead of going through Sync.
        /// </summary>
        private List<Tool> BuildTools()
        {
            return new List<Tool>
            {
                new Tool
                {
                    Name = "graph_state", Level = AccessLevel.ReadOnly,
                    Description = "Nodes (id, type, ports, position, status) and connections of the active node project.",
                    InputSchema = Schema(), Run = Sync(_ => GraphOps.State())
                },
                new Tool
                {
                    Name = "graph_read", Level = AccessLevel.ReadOnly,
                    Description = "The active graph (or a Group's graph given by 'scope') as a document of nodes, inline input values and wires \"a.out -> b.in\"; graph_apply takes the same shape.",
                    InputSchema = Schema(new JObject { ["scope"] = Prop("string", "Path of Group node keys joined by '/'; empty for the whole graph.") }),
                    Run = Sync(GraphDoc.Read)
                },
                new Tool
                {
                    Name = "graph_node_types", Level = AccessLevel.ReadOnly,
                    Description = "Node types that can be created (name, id, category, description).",
                    InputSchema = Schema(), Run = Sync(_ => GraphOps.NodeTypes())
                },
                new Tool
                {
                    Name = "node_catalog", Level = AccessLevel.ReadOnly,
                    Description = "Node catalog: ports and settable members per node type. Without arguments it lists the categories.",
                    InputSchema = Schema(new JObject
                    {
                        ["category"] = Prop("string", "One category's table."),
                        ["nodeIds"] = new JObject { ["type"] = "array", ["items"] = new JObject { ["type"] = "string" }, ["description"] = "Rows for these node ids." }
                    }),
                    Run = Sync(GraphOps.NodeCatalog)
                },
                new Tool
                {
                    Name = "read_console", Level = AccessLevel.ReadOnly,
                    Description = "Recent console messages, newest last.",
                    InputSchema = Schema(new JObject
                    {
                        ["limit"] = Prop("integer", "How many messages (default 50)."),
                        ["level"] = Prop("string", "'error', 'warning' or 'log' (default: all).")
                    }),
                    Run = Sync(ReadConsole)
                },
                new Tool
                {
                    Name = "graph_create_node", Level = AccessLevel.EditGraph,
                    Description = "Creates one node (or places a saved Custom Node) in the active graph.",
                    InputSchema = Schema(new JObject
                    {
                        ["type"] = Prop("string", "A name or id from graph_node_types."),
                        ["x"] = Prop("number", "Canvas x (default 400)."),
                        ["y"] = Prop("number", "Canvas y (default 300).")
                    }, "type"),
                    Run = GraphOps.CreateNode
                },
                new Tool
                {
                    Name = "graph_delete_node", Level = AccessLevel.EditGraph,
                    Description = "Deletes a node with its connections.",
                    InputSchema = Schema(new JObject { ["nodeId"] = Prop("string", "Node id (graph_state).") }, "nodeId"),
                    Run = Sync(GraphOps.DeleteNode)
                },
                new Tool
                {
                    Name = "graph_connect", Level = AccessLevel.EditGraph,
                    Description = "Connects an output port to an input port (validated like a manual wire).",
                    InputSchema = PortPairSchema(), Run = Sync(GraphOps.Connect)
                },
                new Tool
                {
                    Name = "graph_disconnect", Level = AccessLevel.EditGraph,
                    Description = "Removes a connection.",
                    InputSchema = PortPairSchema(), Run = Sync(GraphOps.Disconnect)
                },
                new Tool
                {
                    Name = "graph_set", Level = AccessLevel.EditGraph,
                    Description = "Sets an unconnected input port's inline value (fires a trigger input), or writes a module member. Give exactly one of 'port' or 'member'.",
                    InputSchema = Schema(new JObject
                    {
                        ["nodeId"] = Prop("string", "Node id (graph_state)."),
                        ["port"] = Prop("string", "Input port id."),
                        ["member"] = Prop("string", "Settable member (node_catalog)."),
                        ["value"] = new JObject { ["description"] = "The value." }
                    }, "nodeId"),
                    Run = Sync(GraphOps.Set)
                },
                new Tool
                {
                    Name = "graph_tidy", Level = AccessLevel.EditGraph,
                    Description = "Auto-arranges the nodes of the active graph.",
                    InputSchema = Schema(), Run = Sync(_ => GraphOps.Tidy())
                },
                new Tool
                {
                    Name = "graph_group", Level = AccessLevel.EditGraph,
                    Description = "Folds the given nodes into one Group and returns groupNodeId. rewireFailures entries by prefix: "
                        + "'inbound'/'outbound' = a wire across the group edge was not restored, reconnect it with graph_connect; "
                        + "'internal' = a wire inside the group was lost, reconnect it inside the group (graph_apply with scope); "
                        + "'module-failed'/'module-missing'/'resource' = a node or its resource did not come back, check read_console.",
                    InputSchema = Schema(new JObject
                    {
                        ["nodeIds"] = new JObject { ["type"] = "array", ["items"] = new JObject { ["type"] = "string" }, ["description"] = "Node ids to group." },
                        ["name"] = Prop("string", "Group name (optional).")
                    }, "nodeIds"),
                    Run = GraphOps.Group
                },
                new Tool
                {
                    Name = "graph_apply", Level = AccessLevel.EditGraph,
                    Description = "Applies a graph document {scope?, nodes: {key: {type, set?, in?, at?}}, wires: [\"a.out -> b.in\"]} as a whole: "
                        + "named nodes not in it are deleted, unlisted wires between its nodes are removed. dryRun previews.",
                    InputSchema = Schema(new JObject
                    {
                        ["doc"] = new JObject { ["type"] = "object", ["description"] = "The document (graph_read shows the shape)." },
                        ["dryRun"] = Prop("boolean", "Preview without changing anything.")
                    }, "doc"),
                    Run = Sync(GraphDoc.Apply)
                },
                new Tool
                {
                    Name = "graph_back_to_group", Level = AccessLevel.EditGraph,
                    Description = "Turns a Custom Node instance back into an editable Group.",
                    InputSchema = Schema(new JObject { ["nodeId"] = Prop("string", "Custom Node id.") }, "nodeId"),
                    Run = Sync(GraphOps.BackToGroup)
                },
                new Tool
                {
                    Name = "graph_convert_to_custom_node", Level = AccessLevel.WriteFiles,
                    Description = "Saves a Group as a Custom Node file: mode 'create' saves a new one, 'update' overwrites the one it came from (every copy in the project changes).",
                    InputSchema = Schema(new JObject
                    {
                        ["nodeId"] = Prop("string", "Group node id."),
                        ["mode"] = new JObject { ["type"] = "string", ["enum"] = new JArray("create", "update") }
                    }, "nodeId", "mode"),
                    Run = Sync(GraphOps.ConvertToCustomNode)
                }
            };
        }

        // ===== console =====

        private void OnLog(string condition, string stackTrace, LogType type)
        {
            // May run on any thread and for the server's own log calls; the lock keeps appends
            // from racing ReadConsole.
            lock (consoleLock)
            {
                console.AddLast(new ConsoleLine { Time = DateTime.Now, Type = type, Message = condition, StackTrace = stackTrace });
                // Keeps at most ConsoleCapacity lines; the 501st line evicts the oldest.
                if (console.Count > ConsoleCapacity) console.RemoveFirst();
            }
        }

        private JToken ReadConsole(JObject args)
        {
            // Missing means 50, 0 becomes 1 and 1000 becomes 500.
            int limit = Mathf.Clamp(args.Value<int?>("limit") ?? 50, 1, ConsoleCapacity);
            // Compared exactly with LevelName, so "Error" matches nothing and gives an empty list;
            // a missing level takes every entry.
            string level = args.Value<string>("level");
            var picked = new List<ConsoleLine>();
            lock (consoleLock)
            {
                // Walks from newest to oldest and stops once limit matching lines are found, so
                // the result is the most recent matches.
                for (var node = console.Last; node != null && picked.Count < limit; node = node.Previous)
                {
                    if (level == null || LevelName(node.Value.Type) == level) picked.Add(node.Value);
                }
            }
            // Turned back to oldest-first so the newest message comes last.
            picked.Reverse();
            var messages = new JArray();
            foreach (var line in picked)
            {
                var entry = new JObject
                {
                    ["time"] = line.Time.ToString("HH:mm:ss.fff"),
                    ["level"] = LevelName(line.Type),
                    ["message"] = line.Message
                };
                // Stack traces are attached only to error-class entries, keeping log and warning
                // entries short.
                if (line.Type != LogType.Log && line.Type != LogType.Warning && !string.IsNullOrEmpty(line.StackTrace))
                {
                    entry["stackTrace"] = line.StackTrace;
                }
                messages.Add(entry);
            }
            return new JObject { ["messages"] = messages };
        }

        private static string LevelName(LogType type)
        {
            switch (type)
            {
                case LogType.Log: return "log";
                case LogType.Warning: return "warning";
                // Error, Assert and Exception all report as "error", so the level filter treats
                // them as one.
                default: return "error";
            }
        }
    }
}
