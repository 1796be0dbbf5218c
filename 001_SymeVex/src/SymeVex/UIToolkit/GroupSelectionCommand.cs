/*
 * Moves a set of modules from the active project into a new GroupModule and reconnects its
 * boundary through bridge modules. RunAsync rejects the call while history is busy or another run
 * holds the shared IsRunning flag, then shows input-blocking overlays and calls RunCore. RunCore
 * sorts connections into internal, inbound and outbound. It serialises the chosen modules, their
 * nested child projects, the internal edges and new GroupInput/GroupOutput bridges into child
 * project data, then removes the old edges and modules. It then creates the group, restores the
 * child, waits a frame, and reconnects outside ports to the group's dynamic ports by bridge guid.
 * The child data and the control-panel positions must be captured before the modules are
 * destroyed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Cysharp.Threading.Tasks;
using UnityEngine;
using UnityEngine.UIElements;
using SymeVex.ModularSystemV2;

namespace SymeVex.UIToolkit
{
    /// <summary>
    /// 選択中のモジュールをグループ化する。
    /// 境界横断エッジは内部側へ自動的に Input/Output ブリッジモジュールを生成して接続し、
    /// 外部側の接続は GroupModule の動的ポートとして付け替える。
    /// </summary>
    public static class GroupSelectionCommand
    {
        public static bool IsRunning { get; private set; }
        /// <summary>
        /// Returns false without touching the flag when it is already set. A caller that gets true
        /// must call EndExclusive, as RunAsync does in its outer finally.
        /// </summary>
        internal static bool TryBeginExclusive() { if (IsRunning) return false; IsRunning = true; return true; }
        internal static void EndExclusive() { IsRunning = false; }

        /// <summary>ショートカット/メニュー用エントリ（結果は無視、選択から起動）。</summary>
        public static void Execute() => RunAsync().Forget();

        /// <summary>
        /// 自動化用の入口。<paramref name="modules"/> を明示した集合に対し
        /// 現在の選択に依存せず実行して結果を返す。
        /// <paramref name="requestedName"/> はグループ名。null/空は "Group N" を自動付与。
        /// </summary>
        public static UniTask<GroupResult> ExecuteFor(List<Module> modules, string requestedName = null) => RunAsync(modules, requestedName);

        /// <summary>
        /// A null explicitModules means the current selection is used. Returns null when history is
        /// busy, the flag is taken, a manager or active project is missing, or nothing qualifies.
        /// </summary>
        private static async UniTask<GroupResult> RunAsync(List<Module> explicitModules = null, string requestedName = null)
        {
            // The busy check runs before the flag is taken, so this early return needs no release.
            if (GraphHistory.instance != null && GraphHistory.instance.IsBusy) { Debug.Log("[GroupSelection] ロード/履歴適用中のため無視"); return null; }
            if (!TryBeginExclusive()) { Debug.Log("[GroupSelection] 他のグループ操作が実行中のため無視（多重起動防止）"); return null; }
            try
            {
                var em = EdgeManager.instance;
                var pm = em?.ProjectManager;
                var ser = em?.NodeProjectSerializer;
                var active = pm?.ActiveProject;
                // Returning here still clears the flag through the outer finally.
                if (em == null || ser == null || active == null) return null;

                // 実行中は入力ブロッカーを表示し、先行入力による多重発火や
                // 操作中の選択変更を防ぐ。
                var blockers = ShowInputBlockers(em);
                // The inner finally removes the overlays even if RunCore throws, and the outer
                // finally then clears the flag.
                try
                {
                    return await RunCore(em, pm, ser, active, explicitModules, requestedName);
                }
                finally
                {
                    foreach (var b in blockers) b.RemoveFromHierarchy();
                }
            }
            finally { EndExclusive(); }
        }

        /// <summary>
        /// 操作中ブロッカー: ウィンドウ全体とノードエディタ領域を表示階層の
        /// 最前面で覆う。呼び出し側が finally で RemoveFromHierarchy() する。
        /// </summary>
        internal static List<VisualElement> ShowInputBlockers(EdgeManager em, string label = "Grouping…")
        {
            var blockers = new List<VisualElement>();
            var root = UIManager.instance?.Root;
            if (root != null) blockers.Add(CreateBlocker(root, label));
            // ノードエディタ領域が別パネルにある場合は、そのパネルのツリー最前面にもブロッカーを置く。
            var editorArea = em?.NodeEditorContentArea;
            var editorRoot = editorArea?.panel?.visualTree;
            // A second overlay is added only when the editor area lives on another panel. If the
            // UI root is null, root?.panel is null, so the editor panel still gets its own
            // overlay.
            if (editorRoot != null && editorArea.panel != root?.panel)
            {
                blockers.Add(CreateBlocker(editorRoot, label));
            }
            return blockers;
        }

        /// <summary>
        /// 指定ルートに入力ブロッカーを付ける（戻り値の要素を呼び出し側が
        /// finally で RemoveFromHierarchy() する）: 全面・半透明・ポインタ/キー入力遮断。
        /// </summary>
        private static VisualElement CreateBlocker(VisualElement root, string labelText)
        {
            var overlay = new VisualElement();
            // Absolute position with all four insets at zero stretches the overlay over the whole
            // root. Because it is added last, it sits above the earlier children.
            overlay.style.position = Position.Absolute;
            overlay.style.left = 0; overlay.style.top = 0; overlay.style.right = 0; overlay.style.bottom = 0;
            overlay.style.backgroundColor = new Color(0f, 0f, 0f, 0.25f);
            overlay.style.alignItems = Align.Center;
            overlay.style.justifyContent = Justify.Center;
            // Position picking makes the overlay receive pointer events itself, so elements
            // beneath it never see clicks.
            overlay.pickingMode = PickingMode.Position;
            var lbl = new Label(labelText);
            lbl.style.color = new Color(0.9f, 0.9f, 0.92f);
            lbl.style.fontSize = 14;
            overlay.Add(lbl);

            // フォーカスを奪ってキー入力を止め、操作中に別の入力欄へ編集が走るのを防ぐ。
            overlay.focusable = true;
            overlay.RegisterCallback<KeyDownEvent>(evt => { evt.StopPropagation(); }, TrickleDown.NoTrickleDown);
            overlay.RegisterCallback<KeyUpEvent>(evt => { evt.StopPropagation(); }, TrickleDown.NoTrickleDown);
            root.Add(overlay);
            // Focus is called after Add because the element must be attached to a panel to take
            // focus.
            overlay.Focus();
            return overlay;
        }

        /// <summary>
        /// One instance per external output port feeding any chosen module. giGuid names its
        /// GroupInput bridge and is later used as the group's input port ID.
        /// </summary>
        private class Inbound
        {
            public string extModGuid, extPortID, giGuid;
            public Type type;
            // ターゲットごとの接続先・mute状態・ミュートのMidi割当。
            public readonly List<(string modGuid, string portID, bool mute, List<MidiMapping> midi)> targets = new List<(string, string, bool, List<MidiMapping>)>();
        }
        /// <summary>
        /// One instance per chosen output port that leaves the set. goGuid names the GroupOutput
        /// bridge, and dests keeps each outside input with its mute state.
        /// </summary>
        private class Outbound
        {
            public string selModGuid, selPortID, goGuid;
            public Type type;
            public readonly List<(string modGuid, string portID, bool mute, List<MidiMapping> midi)> dests = new List<(string, string, bool, List<MidiMapping>)>();
        }

        /// <summary>接続のミュートMidi割当を複製する（無ければ null）。</summary>
        internal static List<MidiMapping> CopyMuteMappings(EdgeConnection conn)
        {
            // Both a null list and an empty one give null. Otherwise a new list holding the same
            // elements is returned.
            if (conn.MuteMidiMappings == null || conn.MuteMidiMappings.Count <= 0) return null;
            return new List<MidiMapping>(conn.MuteMidiMappings);
        }

        public class GroupResult
        {
            /// <summary>
            /// Always set when a result is returned, because every failure before the group exists
            /// returns null instead.
            /// </summary>
            public GroupModule Group;
            /// <summary>復元できなかった接続等の説明（空なら完全に復元できた）。
            /// prefix: "internal "=内部エッジ, "module-failed "=失敗モジュール, "module-missing "=欠落モジュール,
            /// "resource "=参照解決不能, "inbound "/"outbound "=外部境界の再接続失敗</summary>
            public readonly List<string> RewireFailures = new List<string>();
        }

        private static async UniTask<GroupResult> RunCore(EdgeManager em, NodeProjectManager pm, NodeProjectSerializer ser, NodeProject active, List<Module> explicitModules, string requestedName)
        {
            // --- 対象集合: 明示指定 or 現在の選択 ---
            var target = explicitModules != null
                ? explicitModules.AsEnumerable()
                : (SelectionManager.instance?.GetSelectedNodes() ?? Enumerable.Empty<NodeBehaviour>()).OfType<Module>();
            // Only non-null modules with data that belong to the active project are kept, whether
            // they come from the explicit list or the selection.
            var selected = target.Where(m => m != null && m.moduleData != null && active.modules.Contains(m)).ToList();
            if (selected.Count == 0) { Debug.Log("[GroupSelection] 選択なし"); return null; }
            var selSet = new HashSet<string>(selected.Select(m => m.moduleData.guidStr));

            // --- 選択集合の範囲と中心 ---
            var lo = new Vector2(float.MaxValue, float.MaxValue);
            // Bounding box of node positions; a module without a node counts as (0,0). For
            // example, (0,0) and (400,200) give lo (0,0), hi (400,200) and center (200,100).
            var hi = new Vector2(float.MinValue, float.MinValue);
            foreach (var m in selected)
            {
                var p = NodeRegistry.instance?.GetNode(m)?.GetPosition() ?? Vector2.zero;
                lo = Vector2.Min(lo, p); hi = Vector2.Max(hi, p);
            }
            var center = (lo + hi) * 0.5f;

            // --- 境界横断エッジを集約 ---
            var internalEdges = new List<EdgeConnection>();
            var inbound = new Dictionary<string, Inbound>();   // 外部ポート → GroupInput
            var outbound = new Dictionary<string, Outbound>(); // 内部ポート → GroupOutput

            // The list is snapshotted, though nothing is removed in this pass. Connections with an
            // unresolved end are skipped here but may still be removed below.
            foreach (var conn in active.connections.ToList())
            {
                var fm = conn.FromPort?.GetModule();
                var tm = conn.ToPort?.GetModule();
                if (fm == null || tm == null) continue;
                bool fSel = selSet.Contains(fm.moduleData.guidStr);
                bool tSel = selSet.Contains(tm.moduleData.guidStr);

                // Connections between two unchosen modules fall through both branches and stay
                // untouched.
                if (fSel && tSel) { internalEdges.Add(conn); continue; }
                if (!fSel && tSel)
                {
                    // 外部 → 内部 : 外部ポートごとに GroupInput を1つ
                    var key = fm.moduleData.guidStr + "|" + conn.FromPort.PortID;
                    if (!inbound.TryGetValue(key, out var inb))
                        inb = inbound[key] = new Inbound { extModGuid = fm.moduleData.guidStr, extPortID = conn.FromPort.PortID, giGuid = Guid.NewGuid().ToString("N"), type = conn.FromPort.DataType };
                    // Mute state and MIDI mappings are kept per target because they travel on the
                    // inner edges from the bridge.
                    inb.targets.Add((tm.moduleData.guidStr, conn.ToPort.PortID, conn.Muted.Value, CopyMuteMappings(conn)));
                }
                else if (fSel && !tSel)
                {
                    // 内部 → 外部 : 内部ポートごとに GroupOutput を1つ（あとで GroupModule から外へ付け替え）
                    var key = fm.moduleData.guidStr + "|" + conn.FromPort.PortID;
                    if (!outbound.TryGetValue(key, out var outb))
                        outb = outbound[key] = new Outbound { selModGuid = fm.moduleData.guidStr, selPortID = conn.FromPort.PortID, goGuid = Guid.NewGuid().ToString("N"), type = conn.FromPort.DataType };
                    // Here mute and MIDI stay on the outside destinations, since the outer edge
                    // replaces the original connection.
                    outb.dests.Add((tm.moduleData.guidStr, conn.ToPort.PortID, conn.Muted.Value, CopyMuteMappings(conn)));
                }
            }

            // --- 子プロジェクト情報をモジュール削除前に組み立てる ---
            int nextIndex = active.modules.OfType<GroupModule>().Count() + 1;
            var childInfo = new NodeProjectInformation
            {
                version = 2,
                ProjectName = string.IsNullOrEmpty(requestedName) ? $"Group {nextIndex}" : requestedName,
                savedAsTree = true,
                ModuleDataJsonList = new List<string>(),
                edges = new List<EdgeSaveData>(),
                nestedProjects = new List<NodeProjectInformation>()
            };
            foreach (var m in selected)
            {
                // Module data is serialised now, before Destroy below.
                childInfo.ModuleDataJsonList.Add(JsonUtility.ToJson(m.GetModuleData()));
                if (m is GroupModule gm)
                {
                    var sub = gm.GetChildProject();
                    if (sub != null)
                    {
                        // A chosen group's own child project is serialised and tied to it by
                        // parentGroupGuid, so nesting survives.
                        var subInfo = ser.SerializeProject(sub);
                        subInfo.parentGroupGuid = gm.moduleData?.guidStr;
                        childInfo.nestedProjects.Add(subInfo);
                    }
                }
            }
            // Internal edges keep the original module guids, so the restored child modules are
            // matched by those guids.
            foreach (var conn in internalEdges)
                childInfo.edges.Add(Edge(conn.FromPort.GetModule().moduleData.guidStr, conn.FromPort.PortID, conn.ToPort.GetModule().moduleData.guidStr, conn.ToPort.PortID, conn.Muted.Value, CopyMuteMappings(conn)));

            // --- GroupInput / GroupOutput を子へ追加 ---
            int gi = 0;
            foreach (var inb in inbound.Values)
            {
                // Inputs sit 240 units left of the box and are stacked 80 apart. The second input
                // lands at (lo.x-240, lo.y+80).
                var pos = new Vector2(lo.x - 240f, lo.y + gi * 80f);
                gi++;
                childInfo.ModuleDataJsonList.Add(JsonUtility.ToJson(new GroupInputModule.GroupInputModuleData { moduleType = ModuleType.Normal, moduleID = "GroupInput", moduleName = "GroupInput", guidStr = inb.giGuid, position = pos, label = "In", portTypeName = TypeName(inb.type) }));
                foreach (var (modGuid, portID, mute, midi) in inb.targets)
                {
                    // Each bridge's "Out" port fans out to every original target with that
                    // target's mute state and mappings.
                    var e = Edge(inb.giGuid, "Out", modGuid, portID, mute, midi);
                    childInfo.edges.Add(e);
                }
            }
            int go = 0;
            foreach (var outb in outbound.Values)
            {
                // Outputs mirror the inputs, placed 240 units right of hi.x and stacked downward
                // from lo.y.
                var pos = new Vector2(hi.x + 240f, lo.y + go * 80f);
                go++;
                childInfo.ModuleDataJsonList.Add(JsonUtility.ToJson(new GroupOutputModule.GroupOutputModuleData { moduleType = ModuleType.Normal, moduleID = "GroupOutput", moduleName = "GroupOutput", guidStr = outb.goGuid, position = pos, label = "Out", portTypeName = TypeName(outb.type) }));
                // The inner edge into GroupOutput is always unmuted; original mute states are
                // applied on the outer edges.
                childInfo.edges.Add(Edge(outb.selModGuid, outb.selPortID, outb.goGuid, "In", false));
            }

            // --- 選択に触れる旧エッジを外す ---
            foreach (var conn in active.connections.ToList())
            {
                var fm = conn.FromPort?.GetModule();
                var tm = conn.ToPort?.GetModule();
                // Internal edges are removed too; they were already copied into the child data
                // above.
                bool touchesSelection = (fm != null && selSet.Contains(fm.moduleData.guidStr)) || (tm != null && selSet.Contains(tm.moduleData.guidStr));
                if (touchesSelection) em.RemoveConnection(conn);
            }

            // --- ControlPanel の割り当て位置を退避（モジュール削除でウィジェットごと消える前に） ---
            var panelAssignments = CapturePanelAssignments(em, selected);

            // --- 選択モジュールを親から消す ---
            foreach (var m in selected)
            {
                // Removed from the project list before Destroy, so later lookups through
                // active.modules no longer find it.
                active.modules.Remove(m);
                UnityEngine.Object.Destroy(m);
            }

            // --- GroupModule を中心に置く ---
            var grp = ModuleFactory.instance?.CreateModuleFromID("Group", center, null, null) as GroupModule;
            if (grp == null) { Debug.LogWarning("[GroupSelection] GroupModule の生成に失敗"); return null; }
            grp.GeneratedNode?.SetPosition(center);
            if (grp.moduleData != null) grp.moduleData.position = center;

            // --- 子のノード生成 + 子内部の接続を復元 ---
            var restore = await ser.RestoreGroupChild(grp, active, childInfo);

            // ノード生成後、1フレーム待ってから境界を再接続する。
            await UniTask.Yield();

            // If the node is missing, every port lookup below yields null and each boundary
            // connection is recorded as a failure.
            var grpNode = NodeRegistry.instance?.GetNode(grp);
            var result = new GroupResult { Group = grp };
            if (restore != null)
            {
                foreach (var f in restore.UnreconciledEdges) result.RewireFailures.Add("internal " + f);
                foreach (var f in restore.FailedModules) result.RewireFailures.Add("module-failed " + f);
                // Missing modules reported with a "(quarantined)" suffix are not counted as
                // failures.
                foreach (var f in restore.MissingModules) if (!f.EndsWith("(quarantined)")) result.RewireFailures.Add("module-missing " + f);
                foreach (var f in restore.UnresolvedResources) result.RewireFailures.Add("resource " + f);
            }
            // --- 外部の付け替え: 外部出力 → GroupModule の入力 / GroupModule の出力 → 外部入力 ---
            int rewired = 0;
            foreach (var inb in inbound.Values)
            {
                var extPort = FindPort(active, inb.extModGuid, inb.extPortID, isOutput: true);
                // The group's dynamic input port is found using the GroupInput guid as its port
                // ID.
                var giPort = grpNode?.FindPort(inb.giGuid, isOutput: false);
                // The outer inbound edge is created unmuted; per-target mute lives on the inner
                // edges.
                if (extPort != null && giPort != null && em.CreateConnectionPublic(extPort, giPort, false)) { rewired++; continue; }
                result.RewireFailures.Add($"inbound {inb.extModGuid}:{inb.extPortID} -> group:{inb.giGuid}");
                Debug.LogWarning($"[GroupSelection] inbound 再接続失敗 gi={inb.giGuid} ext={inb.extModGuid}:{inb.extPortID}");
            }
            foreach (var outb in outbound.Values)
            {
                var giPort = grpNode?.FindPort(outb.goGuid, isOutput: true);
                foreach (var (modGuid, portID, mute, midi) in outb.dests)
                {
                    var dst = FindPort(active, modGuid, portID, isOutput: false);
                    // MIDI mappings are restored only after the connection exists, using the
                    // original mute state.
                    if (giPort != null && dst != null && em.CreateConnectionPublic(giPort, dst, mute)) { rewired++; em.RestoreMuteMidiMappingsFor(giPort, dst, midi); continue; }
                    result.RewireFailures.Add($"outbound group:{outb.goGuid} -> {modGuid}:{portID}");
                    Debug.LogWarning($"[GroupSelection] outbound 再接続失敗 go={outb.goGuid} dest={modGuid}:{portID}");
                }
            }
            // Counts every entry in RewireFailures, including those copied from the restore result
            // above.
            int boundaryFailed = result.RewireFailures.Count;

            // ControlPanel の割り当てを GroupModule の子へ付け替える
            RebindPanelAssignments(panelAssignments, grp.GetChildProject());
            // 割り当てがあれば子プロジェクトの履歴をリセットする
            if (panelAssignments.Count > 0)
            {
                var grpChild = grp.GetChildProject();
                if (grpChild != null) GraphHistory.instance?.ResetProject(grpChild);
            }

            // 作ったグループを選択状態にする
            SelectionManager.instance?.ClearSelection();
            SelectionManager.instance?.Select(grp, true);

            Debug.Log($"[GroupSelection] {selected.Count}ノードをグループ化 (境界 in={inbound.Count} out={outbound.Count}, 再接続 {rewired} 失敗 {boundaryFailed})");
            return result;
        }

        /// <summary>
        /// Port indexes are set to -1; matching relies on port IDs.
        /// </summary>
        private static EdgeSaveData Edge(string fromG, string fromP, string toG, string toP, bool muted, List<MidiMapping> muteMidi = null)
            => new EdgeSaveData { fromNodeGUID = fromG, fromPortID = fromP, toNodeGUID = toG, toPortID = toP, fromPortIndex = -1, toPortIndex = -1, muted = muted, muteMidiMappings = muteMidi };

        /// <summary>
        /// Null or object gives a null type name; otherwise the assembly-qualified name is stored.
        /// </summary>
        private static string TypeName(Type t) => (t == null || t == typeof(object)) ? null : t.AssemblyQualifiedName;

        /// <summary>
        /// 指定モジュールに割り当てられている ControlPanel の位置を退避する。
        /// モジュールを消す前に参照と位置だけ控えて、あとで付け替える。
        /// </summary>
        internal static List<(ControlPanel panel, string moduleGuid, Vector2 pos)> CapturePanelAssignments(EdgeManager em, IEnumerable<Module> modules)
        {
            var result = new List<(ControlPanel, string, Vector2)>();
            var cpm = em?.ControlPanels;
            if (cpm == null) return result;
            foreach (var panel in cpm.controlPanels)
            {
                if (panel == null) continue;
                foreach (var m in modules)
                {
                    if (m == null || m.moduleData == null) continue;
                    // A module can have several captured positions in one panel, and each one
                    // becomes its own entry.
                    foreach (var pos in panel.CaptureModulePositions(m))
                        result.Add((panel, m.moduleData.guidStr, pos));
                }
            }
            return result;
        }

        /// <summary>退避した位置で、同じ guid のモジュールを resolveFrom から引いてパネルへ付け直す。</summary>
        internal static void RebindPanelAssignments(List<(ControlPanel panel, string moduleGuid, Vector2 pos)> panelAssignments, NodeProject resolveFrom)
        {
            if (panelAssignments == null || panelAssignments.Count == 0) return;
            // Grouped by panel and guid so the HasControlsFor check runs once per pair before all
            // of that pair's positions are added.
            foreach (var group in panelAssignments.GroupBy(a => (a.panel, a.moduleGuid)))
            {
                var module = resolveFrom?.modules?.FirstOrDefault(m => m != null && m.moduleData != null && m.moduleData.guidStr == group.Key.moduleGuid);
                if (module == null) continue;
                if (group.Key.panel.HasControlsFor(module)) continue; // 既に付いていれば二重にしない
                foreach (var a in group) a.panel.AddModuleAt(module, a.pos);
            }
        }

        /// <summary>プロジェクト内から (モジュールguid, portID) で port を引き当てる。</summary>
        private static Port FindPort(NodeProject project, string moduleGuid, string portID, bool isOutput)
        {
            // Returns null when no module has the guid, when it has no registered node, or when
            // the node lacks that port.
            var m = project.modules.FirstOrDefault(x => x != null && x.moduleData != null && x.moduleData.guidStr == moduleGuid);
            var node = m != null ? NodeRegistry.instance?.GetNode(m) : null;
            return node?.FindPort(portID, isOutput);
        }
    }
}
