/*
 * Exposes the active node graph to an external tool API as JSON. It covers reading nodes and
 * wires, creating and deleting nodes, wiring, setting input values, auto-layout, grouping, Custom
 * Node conversion and a markdown node catalog. Each public operation takes a JObject of arguments
 * and returns a JToken, and it reports bad input or unavailable state by throwing
 * SynapseAppApiException with a message and a hint. Operations that change the graph first run
 * guards that refuse work while a group topology command or a history load/undo/redo is running,
 * or while the active graph sits inside a read-only Custom Node. Nodes are addressed by their
 * moduleData guid string, and ports by PortID plus direction, found by querying the module's
 * generated UI node.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Cysharp.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SymeVex.ModularSystemV2;
using SymeVex.UIToolkit;
using UnityEngine;
using UnityEngine.UIElements;

namespace SymeVex.SynapseApps.DevTools
{
    /// <summary>
    /// アクティブプロジェクト(ノードグラフ)の操作: 状態取得・配線・値の設定・整列・グループ化。
    /// </summary>
    public static class GraphOps
    {
        /// <summary>
        /// Passes silently when the project has no Custom Node owner. Otherwise it throws
        /// invalid-params naming the owning definition, so an edit to a graph nested inside a
        /// Custom Node is refused before anything changes.
        /// </summary>
        internal static void RequireEditable(NodeProject project)
        {
            var owner = CustomNodeSync.FindCustomNodeOwner(project);
            if (owner == null)
            {
                return;
            }
            throw SynapseAppApiException.InvalidParams(
                "This graph is inside the Custom Node '" + owner.DefinitionName + "', which is read-only.",
                "Edit the definition instead, or ask the user to unlock the group.");
        }

        /// <summary>
        /// Refuses calls while GroupSelectionCommand reports it is running, so reads and edits
        /// never interleave with a group, ungroup or paste.
        /// </summary>
        internal static void RequireNotGrouping()
        {
            if (GroupSelectionCommand.IsRunning)
            {
                throw new SynapseAppApiException("internal",
                    "A group topology operation (group/ungroup/paste) is in progress.",
                    "Wait for it to finish, then retry.");
            }
        }

        internal static void RequireNotApplyingHistory()
        {
            // A missing GraphHistory instance counts as not busy; only an existing instance with
            // IsBusy set refuses the call.
            var history = GraphHistory.instance;
            if (history != null && history.IsBusy)
            {
                throw new SynapseAppApiException("internal",
                    "A project load or undo/redo is being applied.",
                    "Wait for it to finish, then retry.");
            }
        }

        // ===== 状態取得 =====

        /// <summary>アクティブプロジェクトのノードと配線を返す(id はセッション内で安定)。</summary>
        public static JToken State()
        {
            // State only reads, so it skips RequireEditable, but it still waits out grouping and
            // history application so the snapshot is not taken while either is running.
            RequireNotGrouping();
            RequireNotApplyingHistory();
            var project = RequireActiveProject();

            var nodes = new JArray();
            // Modules without a GeneratedNode are left out, so each listed node has a UI node
            // whose ports can be queried.
            foreach (var module in project.modules)
            {
                if (module == null || module.GeneratedNode == null)
                {
                    continue;
                }
                nodes.Add(DescribeModule(module));
            }

            var connections = new JArray();
            foreach (var edge in project.connections)
            {
                // An edge missing a port on either end is skipped rather than reported with a null
                // side. Node ids come from ModuleId of each port's behaviour, so a behaviour that
                // is not a Module yields a null id.
                var from = edge?.FromPort;
                var to = edge?.ToPort;
                if (from == null || to == null)
                {
                    continue;
                }
                connections.Add(new JObject
                {
                    ["fromNode"] = ModuleId(from.GetBehaviour() as Module),
                    ["fromPort"] = from.PortID,
                    ["toNode"] = ModuleId(to.GetBehaviour() as Module),
                    ["toPort"] = to.PortID,
                });
            }

            return new JObject
            {
                ["projectName"] = project.projectName,
                ["nodes"] = nodes,
                ["connections"] = connections,
            };
        }

        /// <summary>ノードを自動整列する。</summary>
        public static JToken Tidy()
        {
            RequireNotGrouping();
            RequireEditable(EdgeManager.instance?.GetActiveProject());
            RequireNotApplyingHistory();
            var project = RequireActiveProject();
            // App-owned scopes are refused only after the shared guards have passed.
            // NodeAutoLayout then arranges the whole project in place.
            if (project.IsAppScope)
            {
                throw SynapseAppApiException.InvalidParams(
                    "The active project is an app-owned scope; graph_tidy is not allowed there.",
                    "Leave the app's Reveal scope (return to the user's graph) and retry.");
            }
            NodeAutoLayout.Tidy(project);
            return new JObject { ["ok"] = true };
        }

        /// <summary>
        /// 指定したノード(nodeIds)を1つの Group に畳む。対象を選択に頼らない。
        /// </summary>
        public static async UniTask<JToken> Group(JObject args)
        {
            RequireNotGrouping();
            RequireEditable(EdgeManager.instance?.GetActiveProject());
            RequireNotApplyingHistory();
            var project = RequireActiveProject();
            if (project.IsAppScope)
            {
                throw SynapseAppApiException.InvalidParams(
                    "The active project is an app-owned scope; graph_group is not allowed there.",
                    "Leave the app's Reveal scope (return to the user's graph) and retry.");
            }
            // nodeIds must be a JSON array; a string or any other token type fails the 'as JArray'
            // cast and is treated as missing.
            var nodeIds = args?["nodeIds"] as JArray;
            if (nodeIds == null || nodeIds.Count == 0)
            {
                throw SynapseAppApiException.InvalidParams(
                    "'nodeIds' (non-empty array of module ids) is required.",
                    "Call graph_state and pass the module ids of the nodes to fold into a group.");
            }

            var members = new List<Module>();
            // seen drops repeated ids so each module is added to members once; for example,
            // ["a","b","a"] yields two members.
            var seen = new HashSet<string>();
            foreach (var token in nodeIds)
            {
                var id = token?.Value<string>();
                if (id != null && !seen.Add(id))
                {
                    continue;
                }
                // Lookup is a linear scan comparing moduleData.guidStr exactly, which is the same
                // id that State reports.
                var module = project.modules.FirstOrDefault(m => m != null && m.moduleData != null
                    && m.moduleData.guidStr == id);
                if (module == null)
                {
                    throw SynapseAppApiException.NotFound(
                        "Node '" + id + "' not found in the active graph.",
                        "Call graph_state for the current module ids.");
                }
                if (module is GroupInputModule || module is GroupOutputModule)
                {
                    throw SynapseAppApiException.InvalidParams(
                        "Node '" + id + "' is a group boundary (GroupInput/GroupOutput) and cannot be grouped.",
                        "Exclude boundary nodes from nodeIds; they must stay directly under their owning group.");
                }
                members.Add(module);
            }

            // Every id is resolved and checked before grouping starts, so one bad id aborts the
            // call with nothing grouped. The optional 'name' argument is passed through and may be
            // null.
            var result = await GroupSelectionCommand.ExecuteFor(members, args?.Value<string>("name"));
            var group = result?.Group;
            if (group == null)
            {
                // 詳細は Unity のコンソールに出ている。
                throw new SynapseAppApiException("internal", "Grouping failed.",
                    "See the Unity console ([GroupSelection]) for details.");
            }
            // Partial rewire failures do not fail the call. The new group's id is returned, and
            // the failure strings come along with a warning that carries their count.
            var response = new JObject { ["groupNodeId"] = group.moduleData.guidStr };
            if (result.RewireFailures.Count > 0)
            {
                response["rewireFailures"] = new JArray(result.RewireFailures);
                // 復旧手順はエントリごとに違うので、詳細はツール説明に寄せてここは短く保つ。
                response["warning"] = $"{result.RewireFailures.Count} partial failure(s) during grouping. Recovery depends "
                    + "on each rewireFailures entry's prefix — see the graph_group tool description.";
            }
            return response;
        }

        // ===== ノードの作成・削除 =====

        /// <summary>作成できるノード種別。</summary>
        public static JToken NodeTypes()
        {
            // Walks every NodeLibrary category and emits one entry per node info. The name or id
            // emitted here is what FindNodeInfo accepts back in CreateNode.
            var nodeTypes = new JArray();
            foreach (var category in NodeLibrary.Categories)
            {
                foreach (var info in category.Value)
                {
                    // プリセットは出さない。保存済みの Custom Node は置けるので列挙する。
                    bool isCustomNodeDefinition = !string.IsNullOrEmpty(info.CustomNodeId);
                    // A preset without a CustomNodeId is skipped. A preset with one, or any
                    // non-preset, is listed, with isCustomNode reflecting whether a CustomNodeId
                    // is present.
                    if (info.IsPreset && !isCustomNodeDefinition)
                    {
                        continue;
                    }
                    nodeTypes.Add(new JObject
                    {
                        ["name"] = info.Name,
                        ["id"] = info.ID ?? "",
                        ["category"] = category.Key,
                        ["description"] = info.Description ?? "",
                        ["isFxShader"] = info.IsFxShader,
                        ["isCustomNode"] = isCustomNodeDefinition,
                    });
                }
            }
            return new JObject { ["nodeTypes"] = nodeTypes };
        }

        /// <summary>
        /// ノードを1つ作る。Custom Node はノードエディタのシリアライザ経由で置く。
        /// </summary>
        public static async UniTask<JToken> CreateNode(JObject args)
        {
            RequireNotGrouping();
            RequireEditable(EdgeManager.instance?.GetActiveProject());
            RequireNotApplyingHistory();
            // The type string is resolved later by FindNodeInfo against display name, id or
            // backing type name, ignoring case.
            var typeName = args?.Value<string>("type");
            if (string.IsNullOrEmpty(typeName))
            {
                throw SynapseAppApiException.InvalidParams(
                    "'type' is required.", "Call graph_node_types for the creatable types.");
            }
            // Called only for its check; the returned project is not used here.
            RequireActiveProject();

            // Missing or null x/y fall back to 400 and 300, so {"type":"Add"} lands at (400, 300).
            float x = args.Value<float?>("x") ?? 400f;
            float y = args.Value<float?>("y") ?? 300f;
            var position = new Vector2(x, y);

            var info = FindNodeInfo(typeName);
            // Any entry with a CustomNodeId takes the serializer path and never reaches
            // CreateModule, which refuses preset entries.
            if (info != null && !string.IsNullOrEmpty(info.CustomNodeId))
            {
                var serializer = EdgeManager.instance?.NodeProjectSerializer;
                if (serializer == null)
                {
                    throw new SynapseAppApiException("internal", "The node editor is not available.", null);
                }
                // Awaited, so the response describes the group only after placement completes. A
                // null result is reported as failure, with the reason left to the console.
                var group = await serializer.PlaceCustomNodeAsync(info.CustomNodeId, position);
                if (group == null)
                {
                    throw new SynapseAppApiException("internal",
                        "Could not place the Custom Node '" + info.Name + "'. read_console shows the reason.",
                        null);
                }
                return DescribeModule(group);
            }

            var module = CreateModule(typeName, position);
            return DescribeModule(module);
        }

        /// <summary>
        /// グループを Custom Node に変換する。mode=create は新規保存、update は取得元の
        /// Custom Node を内容で上書き(プロジェクト中の他のコピーにも波及)。
        /// </summary>
        public static JToken ConvertToCustomNode(JObject args)
        {
            RequireNotGrouping();
            RequireNotApplyingHistory();
            var project = RequireActiveProject();
            RequireEditable(project);
            // RequireGroup throws for a missing nodeId or for a node that is not a GroupModule, so
            // mode is checked only after the target is known to exist.
            var group = RequireGroup(project, args != null ? args.Value<string>("nodeId") : null);
            var mode = args.Value<string>("mode");
            if (mode != "create" && mode != "update")
            {
                throw SynapseAppApiException.InvalidParams(
                    "'mode' must be 'create' or 'update'.",
                    "'create' saves a new Custom Node. 'update' overwrites the one this group came from "
                        + "(every other copy in the project changes too).");
            }
            // Passing true overwrites the definition the group came from. The conversion's own
            // error string becomes the invalid-params message.
            if (!group.TryConvertToCustomNode(mode == "update", out string error))
            {
                throw SynapseAppApiException.InvalidParams(error, null);
            }
            // DefinitionId and DefinitionName are read after conversion, so the response reflects
            // the definition just saved or updated.
            return new JObject
            {
                ["nodeId"] = ModuleId(group),
                ["customNodeId"] = group.DefinitionId,
                ["name"] = group.DefinitionName,
                ["mode"] = mode,
            };
        }

        /// <summary>Custom Node インスタンスを編集できる Group に戻す。</summary>
        public static JToken BackToGroup(JObject args)
        {
            RequireNotGrouping();
            RequireNotApplyingHistory();
            var project = RequireActiveProject();
            RequireEditable(project);
            var group = RequireGroup(project, args != null ? args.Value<string>("nodeId") : null);
            if (!group.IsCustomNode)
            {
                throw SynapseAppApiException.InvalidParams(
                    "This node is not a Custom Node (it is already an editable Group).", null);
            }
            // The definition name is captured while the group is still a Custom Node, before
            // BackToGroup runs, so the response can say which definition it came from.
            string name = group.DefinitionName;
            group.BackToGroup();
            return new JObject { ["nodeId"] = ModuleId(group), ["cameFrom"] = name };
        }

        /// <summary>nodeId のノードが Group であることを確かめて返す。</summary>
        private static GroupModule RequireGroup(NodeProject project, string nodeId)
        {
            if (string.IsNullOrEmpty(nodeId))
            {
                throw SynapseAppApiException.InvalidParams("'nodeId' is required.", null);
            }
            // FindModule throws NotFound for an unknown id. A found module that is not a
            // GroupModule becomes null through 'as' and is reported as not a Group.
            var group = FindModule(project, nodeId) as GroupModule;
            if (group == null)
            {
                throw SynapseAppApiException.InvalidParams(
                    "Node '" + nodeId + "' is not a Group.",
                    "graph_state lists the nodes; pass the id of a Group node.");
            }
            return group;
        }

        /// <summary>
        /// ノード種別カタログ。テンプレートフォルダの NODE_CATALOG.md を「## 」見出しで分けて返す。
        /// </summary>
        public static JToken NodeCatalog(JObject args)
        {
            // The catalog is read from disk on every call. Only IO and permission errors become an
            // API error, and the full exception is logged to the Unity console.
            string path = System.IO.Path.Combine(SynapseAppProject.TemplatesFolderPath, "NODE_CATALOG.md");
            string full;
            try
            {
                full = System.IO.File.ReadAllText(path);
            }
            catch (Exception ex) when (ex is System.IO.IOException || ex is UnauthorizedAccessException)
            {
                Debug.LogError($"[GraphOps] カタログを読めない: {path}\n{ex}");
                throw new SynapseAppApiException("internal", "The node catalog file could not be read.", null);
            }
            // Lines before the first '## ' heading collect in all. Each heading starts a fresh
            // list stored under its trimmed name, and current switches to it so the following
            // lines land there.
            var all = new List<string>();
            var heads = new List<string>();
            var sections = new Dictionary<string, List<string>>();
            List<string> current = all;
            // Line endings are normalized to \n before splitting, so CRLF files carry no trailing
            // \r into the returned markdown. A repeated heading name replaces the earlier list in
            // sections, while heads holds the name twice.
            foreach (var line in full.Replace("\r\n", "\n").Split('\n'))
            {
                if (line.StartsWith("## "))
                {
                    var name = line.Substring(3).Trim();
                    current = new List<string>();
                    heads.Add(name);
                    sections[name] = current;
                    continue;
                }
                current.Add(line);
            }
            // 表を持たない節は一覧から外し、本文を usage に回す。
            var usageLines = new List<string>(all);
            // Iterates a copy of heads because names are removed from heads inside the loop. A
            // section stays a category only if some line starts with '| id', the table header row.
            foreach (var name in heads.ToArray())
            {
                bool hasRows = sections[name].Any(l => l.StartsWith("| id"));
                if (!hasRows)
                {
                    // Table-less sections keep their heading and body and are appended after the
                    // preamble in heading order, forming the usage text.
                    usageLines.Add("## " + name);
                    usageLines.AddRange(sections[name]);
                    heads.Remove(name);
                }
            }

            // nodeIds / category の指定があればその部分だけを返す。
            var nodeIds = args?["nodeIds"] as JArray;
            string category = args != null ? args.Value<string>("category") : null;
            // When both are given, nodeIds takes precedence over category.
            if (nodeIds != null && nodeIds.Count > 0)
            {
                // Requested and found ids compare ignoring case, so 'setfloat' matches a row whose
                // id is SetFloat. notFound lists every requested id that matched no row in any
                // table category.
                var wanted = new HashSet<string>(nodeIds.Select(t => t.ToString()), StringComparer.OrdinalIgnoreCase);
                var found = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                var selected = new List<string>();
                foreach (var head in heads)
                {
                    // Only rows whose first-cell id is wanted are kept. Header rows, prose and
                    // table-less sections never match, because CatalogRowId returns null for them.
                    var bodies = sections[head].Where(l => wanted.Contains(CatalogRowId(l))).ToList();
                    if (bodies.Count == 0)
                    {
                        continue;
                    }
                    foreach (var body in bodies)
                    {
                        found.Add(CatalogRowId(body));
                    }
                    selected.Add("## " + head);
                    // Each matching category is emitted as its heading, its header and separator
                    // rows, the matched rows and a blank line, so every category still forms a
                    // markdown table.
                    selected.AddRange(sections[head].Where(l => l.StartsWith("| id") || l.StartsWith("| ---")));
                    selected.AddRange(bodies);
                    selected.Add("");
                }
                return new JObject
                {
                    ["markdown"] = string.Join("\n", selected),
                    ["notFound"] = new JArray(wanted.Where(id => !found.Contains(id)).Cast<object>().ToArray()),
                };
            }
            if (!string.IsNullOrEmpty(category))
            {
                // Only table categories can be found here, since table-less sections were removed
                // from heads. The NotFound hint lists the remaining names.
                var head = heads.FirstOrDefault(n => string.Equals(n, category, StringComparison.OrdinalIgnoreCase));
                if (head == null)
                {
                    throw SynapseAppApiException.NotFound(
                        "Category '" + category + "' is not in the catalog.", "Categories: " + string.Join(", ", heads) + ".");
                }
                return new JObject
                {
                    ["category"] = head,
                    ["markdown"] = "## " + head + "\n" + string.Join("\n", sections[head]),
                };
            }

            var categories = new JArray();
            // The default answer is the usage prose plus each category name with its count of rows
            // whose first cell is a backtick id.
            foreach (var name in heads)
            {
                categories.Add(new JObject
                {
                    ["name"] = name,
                    ["nodes"] = sections[name].Count(l => CatalogRowId(l) != null),
                });
            }
            return new JObject
            {
                ["usage"] = string.Join("\n", usageLines).Trim(),
                ["categories"] = categories,
                ["hint"] = "Pass 'category' for one category's table, or 'nodeIds' for specific rows.",
            };
        }

        /// <summary>「| `SetFloat` | Set Float | … |」の先頭列の id。表の行でなければ null。</summary>
        private static string CatalogRowId(string line)
        {
            // For "| `SetFloat` | Set Float |", the search from index 3 finds the closing backtick
            // at index 11, and Substring(3, 8) yields SetFloat. A line without a closing backtick
            // gives null.
            if (line == null || !line.StartsWith("| `"))
            {
                return null;
            }
            var close = line.IndexOf('`', 3);
            return close < 0 ? null : line.Substring(3, close - 3);
        }

        /// <summary>
        /// 名前/id/型名でノード種別を引き、ModuleFactory で生成する。
        /// </summary>
        internal static Module CreateModule(string typeName, Vector2 position)
        {
            // Checks run in order: unknown type, missing factory, no backing type, then preset.
            // ModuleFactory is asked to build only after all of them pass.
            var info = FindNodeInfo(typeName);
            if (info == null)
            {
                throw SynapseAppApiException.NotFound(
                    "Node type '" + typeName + "' not found.",
                    "Call graph_node_types and pass one of the returned names/ids.");
            }
            if (ModuleFactory.instance == null)
            {
                throw new SynapseAppApiException("internal", "ModuleFactory is not available.", null);
            }
            // An entry can be created if it is an FX shader, has a shader FX bundle directory or
            // names a NodeType. An entry with none of the three is rejected.
            if (!info.IsFxShader && string.IsNullOrEmpty(info.ShaderFxBundleDirectory) && info.NodeType == null)
            {
                throw new SynapseAppApiException("internal",
                    "Node type '" + info.Name + "' has no creatable backing type.", null);
            }
            // プリセットはここでは作らない。
            if (info.IsPreset)
            {
                throw SynapseAppApiException.InvalidParams(
                    "'" + info.Name + "' is a preset or Custom Node and cannot be created here.",
                    "A Custom Node can be placed with graph_create_node (not inside a graph_apply document). " +
                    "Presets are not creatable over MCP.");
            }

            // The factory result is cast to Module; a null result, or one of another type, is
            // reported as an internal failure.
            var module = ModuleFactory.instance.CreateModuleFromNodeInfo(info, position) as Module;
            if (module == null)
            {
                throw new SynapseAppApiException("internal", "Failed to create the node.", null);
            }
            return module;
        }

        /// <summary>ノード1つを、付いている配線ごと削除する。外した配線の数を返す。</summary>
        public static JToken DeleteNode(JObject args)
        {
            RequireNotGrouping();
            RequireEditable(EdgeManager.instance?.GetActiveProject());
            RequireNotApplyingHistory();
            string nodeId = args != null ? args.Value<string>("nodeId") : null;
            if (string.IsNullOrEmpty(nodeId))
            {
                throw SynapseAppApiException.InvalidParams("'nodeId' is required.", null);
            }
            var project = RequireActiveProject();
            // FindModule throws NotFound for an unknown id, so DeleteModule only receives modules
            // of the active project.
            var module = FindModule(project, nodeId);
            int removed = DeleteModule(project, module);
            return new JObject
            {
                ["deleted"] = true,
                ["nodeId"] = nodeId,
                ["removedConnections"] = removed,
            };
        }

        /// <summary>モジュール1つを配線ごと削除する。</summary>
        internal static int DeleteModule(NodeProject project, Module module)
        {
            var edgeManager = EdgeManager.instance;
            // Connections are matched when either end's behaviour is this module, and they are
            // copied with ToList first so the loop does not enumerate project.connections while
            // RemoveConnection runs.
            var attached = project.connections
                .Where(conn => conn != null
                    && (conn.FromPort?.GetBehaviour() == module || conn.ToPort?.GetBehaviour() == module))
                .ToList();
            foreach (var conn in attached)
            {
                edgeManager.RemoveConnection(conn);
            }
            // Wires are removed first, then the module is unregistered, dropped from the module
            // list and destroyed. A node with two wired inputs and one wired output returns 3.
            NodeRegistry.instance?.Unregister(module);
            project.modules.Remove(module);
            UnityEngine.Object.Destroy(module);
            return attached.Count;
        }

        // ===== 配線 =====

        /// <summary>2つのポートを配線する。既存経路(EdgeManager)と同じ接続処理を通す。</summary>
        public static JToken Connect(JObject args)
        {
            RequireNotGrouping();
            RequireEditable(EdgeManager.instance?.GetActiveProject());
            RequireNotApplyingHistory();
            // ResolvePortPair requires from to be an output port and to to be an input port, so
            // reversed arguments fail with NotFound before validation is reached.
            var (from, to) = ResolvePortPair(args);
            // Validation happens inside EdgeManager. A false return is reported with a
            // type-compatibility hint, since no specific reason is returned.
            if (!EdgeManager.instance.CreateConnectionPublic(from, to, false))
            {
                throw SynapseAppApiException.InvalidParams(
                    "Connection was rejected by validation.",
                    "Check the port data types (graph_state reports them) — only compatible types connect.");
            }
            return new JObject { ["connected"] = true };
        }

        /// <summary>配線を外す。</summary>
        public static JToken Disconnect(JObject args)
        {
            RequireNotGrouping();
            RequireEditable(EdgeManager.instance?.GetActiveProject());
            RequireNotApplyingHistory();
            string fromNodeId = RequireString(args, "fromNode");
            string fromPortId = RequireString(args, "fromPort");
            string toNodeId = RequireString(args, "toNode");
            string toPortId = RequireString(args, "toPort");

            var project = RequireActiveProject();
            // All four of node and port on each end must match. For a null conn, ModuleId returns
            // null, which cannot equal the non-empty fromNodeId, so the && chain stops before
            // conn.FromPort is read.
            var edge = project.connections.FirstOrDefault(conn =>
                ModuleId(conn?.FromPort?.GetBehaviour() as Module) == fromNodeId &&
                conn.FromPort?.PortID == fromPortId &&
                ModuleId(conn.ToPort?.GetBehaviour() as Module) == toNodeId &&
                conn.ToPort?.PortID == toPortId);
            if (edge == null)
            {
                throw SynapseAppApiException.NotFound("Connection not found.",
                    "graph_state lists the current connections.");
            }
            EdgeManager.instance.RemoveConnection(edge);
            return new JObject { ["disconnected"] = true };
        }

        // ===== 値の設定 =====

        /// <summary>
        /// ノードの入力を設定する。入力ポートなら未接続時にインライン値、
        /// trigger 入力なら発火、member 指定ならモジュールのメンバを直接書く。
        /// </summary>
        public static JToken Set(JObject args)
        {
            RequireNotGrouping();
            RequireEditable(EdgeManager.instance?.GetActiveProject());
            RequireNotApplyingHistory();
            string nodeId = RequireString(args, "nodeId");
            var portId = args.Value<string>("port");
            var member = args.Value<string>("member");
            // Exactly one of port and member must be given. If both are empty or both are set, the
            // two IsNullOrEmpty results are equal and the call throws; for example, port "a" with
            // member "b" is refused.
            if (string.IsNullOrEmpty(portId) == string.IsNullOrEmpty(member))
            {
                throw SynapseAppApiException.InvalidParams(
                    "Give exactly one of 'port' or 'member'.",
                    "'port' is an INPUT port id from graph_state; 'member' is a settable member from the node_catalog tool.");
            }

            var module = FindModule(RequireActiveProject(), nodeId);
            // value is read raw and may be absent. Member writes pass it as-is to AppApiShared,
            // while port writes reject null in SetPortValue.
            var value = args["value"];

            if (!string.IsNullOrEmpty(member))
            {
                AppApiShared.SetModuleMember(module, member, value);
                return WithStatus(new JObject { ["set"] = true }, module);
            }

            var port = FindPort(module, portId, PortDirection.Input);
            if (port == null)
            {
                throw SynapseAppApiException.NotFound(
                    "Input port '" + portId + "' not found on node '" + nodeId + "'.",
                    "graph_state reports each node's input port ids.");
            }

            // A trigger input is fired instead of written, so value is ignored on that path.
            if (port.Wrapper is TriggerInput trigger)
            {
                trigger.Fire();
                return WithStatus(new JObject { ["fired"] = true }, module);
            }

            SetPortValue(port, value);
            return WithStatus(new JObject { ["set"] = true }, module);
        }

        /// <summary>値を書いたあとの処理結果を添える(失敗を伝えないと呼び手は動いたと思う)。</summary>
        private static JObject WithStatus(JObject result, Module module)
        {
            // Status is attached only for modules implementing IModuleStatus, so plain nodes
            // return just the set or fired flag.
            var status = DescribeStatus(module);
            if (status != null)
            {
                result["status"] = status;
            }
            return result;
        }

        /// <summary>入力ポートのインライン値を設定する。</summary>
        internal static void SetPortValue(Port port, JToken value)
        {
            // Checks run in order: a non-null value must be present, the port must have no
            // connections, and ModuleSetterCache must accept the value for the port's wrapper. A
            // JSON null is treated the same as a missing value.
            if (value == null || value.Type == JTokenType.Null)
            {
                throw SynapseAppApiException.InvalidParams(
                    "A value is required for input port '" + port.PortID + "'.", null);
            }
            if (port.Connections.Count > 0)
            {
                throw SynapseAppApiException.InvalidParams(
                    "Input port '" + port.PortID + "' is connected, so its value comes from the connection.",
                    "Disconnect it first (graph_disconnect, or drop the wire from the document) to set an inline value.");
            }
            if (!ModuleSetterCache.TryWriteValue(port.Wrapper, value))
            {
                throw SynapseAppApiException.InvalidParams(
                    "Input port '" + port.PortID + "' has no settable inline value (type " + port.DataType?.Name + ").",
                    "Only float/int/bool/string inputs carry an inline value; other types must be connected.");
            }
        }

        // ===== 検索・記述 =====

        /// <summary>アクティブプロジェクトを取得する。無ければ例外。</summary>
        internal static NodeProject RequireActiveProject()
        {
            var project = EdgeManager.instance?.GetActiveProject();
            if (project == null)
            {
                throw SynapseAppApiException.NotFound(
                    "No active node project.", "Open (or create) a project in SymeVex first.");
            }
            return project;
        }

        private static Module FindModule(NodeProject project, string nodeId)
        {
            // Linear scan comparing ModuleId with the given id exactly; null entries in the module
            // list are skipped.
            var module = project.modules.FirstOrDefault(m => m != null && ModuleId(m) == nodeId);
            if (module == null)
            {
                throw SynapseAppApiException.NotFound(
                    "Node '" + nodeId + "' not found in the active project.",
                    "graph_state lists the current node ids.");
            }
            return module;
        }

        private static (Port from, Port to) ResolvePortPair(JObject args)
        {
            string fromNodeId = RequireString(args, "fromNode");
            string fromPortId = RequireString(args, "fromPort");
            string toNodeId = RequireString(args, "toNode");
            string toPortId = RequireString(args, "toPort");

            // Both modules are looked up before either port, so an unknown node id is reported
            // ahead of a bad port id.
            var project = RequireActiveProject();
            var fromModule = FindModule(project, fromNodeId);
            var toModule = FindModule(project, toNodeId);

            var from = FindPort(fromModule, fromPortId, PortDirection.Output);
            if (from == null)
            {
                throw SynapseAppApiException.NotFound(
                    "Output port '" + fromPortId + "' not found on node '" + fromNodeId + "'.",
                    "graph_state reports each node's output port ids.");
            }
            var to = FindPort(toModule, toPortId, PortDirection.Input);
            if (to == null)
            {
                throw SynapseAppApiException.NotFound(
                    "Input port '" + toPortId + "' not found on node '" + toNodeId + "'.",
                    "graph_state reports each node's input port ids.");
            }
            return (from, to);
        }

        internal static Port FindPort(Module module, string portId, PortDirection direction)
        {
            // Returns null rather than throwing when the module has no generated UI node, so
            // callers report it as a missing port.
            var node = module.GeneratedNode;
            if (node == null)
            {
                return null;
            }
            Port found = null;
            // Queries every Port element in the node's visual tree. The loop does not stop early,
            // so if several ports share the id and direction, the last one visited wins.
            node.Query<Port>().ForEach(port =>
            {
                if (port.PortID == portId && port.Direction == direction)
                {
                    found = port;
                }
            });
            return found;
        }

        private static JObject DescribeModule(Module module)
        {
            var node = module.GeneratedNode;
            var inputs = new JArray();
            var outputs = new JArray();
            if (node != null)
            {
                // Any direction other than Input is listed under outputs, and a port with no
                // DataType is typed as "object".
                node.Query<Port>().ForEach(port =>
                {
                    var portInfo = new JObject
                    {
                        ["id"] = port.PortID,
                        ["type"] = port.DataType?.Name ?? "object",
                    };
                    if (port.Direction == PortDirection.Input)
                    {
                        inputs.Add(portInfo);
                    }
                    else
                    {
                        outputs.Add(portInfo);
                    }
                });
            }
            // Position is the UI node's resolved left/top style, so it reflects the laid-out
            // element. It is null when the module has no generated node.
            var info = new JObject
            {
                ["id"] = ModuleId(module),
                ["type"] = module.GetType().Name,
                ["displayName"] = module.NodeTitle,
                ["position"] = node == null ? null : new JObject
                {
                    ["x"] = node.resolvedStyle.left,
                    ["y"] = node.resolvedStyle.top,
                },
                ["inputs"] = inputs,
                ["outputs"] = outputs,
            };
            // 処理結果(例: FX 読み込み失敗)があれば添える。
            var status = DescribeStatus(module);
            if (status != null)
            {
                info["status"] = status;
            }
            return info;
        }

        /// <summary>
        /// モジュールが報告する処理結果(IModuleStatus)。通常ノードは持たない(null)。
        /// 実装の無いノードに「正常」を捏造しない。
        /// </summary>
        internal static JObject DescribeStatus(Module module)
        {
            // ok is the negation of HasError, and message falls back to an empty string.
            if (!(module is IModuleStatus status))
            {
                return null;
            }
            return new JObject
            {
                ["ok"] = !status.HasError,
                ["message"] = status.StatusMessage ?? "",
            };
        }

        /// <summary>カタログから、名前/id/型名でノード種別を引く。見つからなければ null。</summary>
        internal static NodeInfo FindNodeInfo(string typeName)
        {
            // Categories are searched in NodeLibrary order and the first match wins. A string
            // equal to one entry's name and another entry's id returns whichever comes first.
            // Within a category, name, ID and backing type name are all compared ignoring case.
            foreach (var category in NodeLibrary.Categories)
            {
                var match = category.Value.FirstOrDefault(n =>
                    n.Name.Equals(typeName, StringComparison.OrdinalIgnoreCase)
                    || (n.ID != null && n.ID.Equals(typeName, StringComparison.OrdinalIgnoreCase))
                    || (n.NodeType != null && n.NodeType.Name.Equals(typeName, StringComparison.OrdinalIgnoreCase)));
                if (match != null)
                {
                    return match;
                }
            }
            return null;
        }

        /// <summary>モジュールの ID(セッション内で安定・保存データと対応)。</summary>
        internal static string ModuleId(Module module)
        {
            // Null-safe at each step, so a null module or one without moduleData gives null. State
            // and Disconnect rely on this when a port's behaviour is not a Module.
            return module?.moduleData?.guidStr;
        }

        private static string RequireString(JObject args, string field)
        {
            // A null args object, a missing field and an empty string are all reported the same
            // way, as a required field.
            string value = args != null ? args.Value<string>(field) : null;
            if (string.IsNullOrEmpty(value))
            {
                throw SynapseAppApiException.InvalidParams("'" + field + "' is required.", null);
            }
            return value;
        }
    }
}
