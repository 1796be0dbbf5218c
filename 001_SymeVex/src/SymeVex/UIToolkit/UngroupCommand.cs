/*
 * Dissolves each selected group node in the active project into its inner nodes, keeping their
 * positions, connections and mute state. Execute starts RunAsync without awaiting it. RunAsync
 * holds the group-operation lock and shows the input blockers for the whole run, ungroups the
 * eligible groups one after another and then selects every restored node. For each group,
 * UngroupOne first snapshots the outer edges and the child's edges and nodes as plain data,
 * because the group is destroyed before anything is recreated. It then rebuilds the nodes and
 * rewires the edges by looking them up by guid through Connect.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UIElements;
using SymeVex.ModularSystemV2;
using Cysharp.Threading.Tasks;

namespace SymeVex.UIToolkit
{
    /// <summary>
    /// 【展開(Ungroup)】: 選択した Group の子プロジェクトの中身を、
    /// 外の親プロジェクト上に元の座標のノードとして復元し、コネクション・ミュート状態を保持して
    /// Group を消す。GroupIn/GroupOut は『内外の先端という役割』なので、ここではノードとして
    /// 物質化しない。
    ///
    /// 外部コネクション（Group の面につながっていたもの）は次のように翻訳してつなぎ直す:
    ///   [外の元] ─→ GroupIn ─(子内)→ 内ノード   ⇒ [外の元] ───→ 内ノード
    ///   内ノード ─(子内)→ GroupOut ─→ [外の先]  ⇒ 内ノード ───→ [外の先]
    ///   [外の元] ─→ GroupIn ─(直結)→ GroupOut ─→ [外の先] ⇒ [外の元] ───→ [外の先]
    /// Mute は OR で合成する。Mute マッピングは1本のエッジに1段分しか持てないため、
    /// 直列の各段のうち1段分だけを引き継ぎ、引き継げなかった分は破棄してログに残す。
    /// 入れ子の Group は子プロジェクトをシリアライズしておき、復元後に子として戻す。
    /// コントロールパネルへの割り当ては解除前に控えておき、復元後に貼り直す。
    /// エフェクト面（FxIn/FxOut）を持つ Group は解除しない。
    /// </summary>
    public static class UngroupCommand
    {
        /// <summary>
        /// Returns at once. Failures inside RunAsync go to UniTask's unobserved-exception reporting
        /// instead of to the caller.
        /// </summary>
        public static void Execute()
        {
            RunAsync().Forget();
        }

        private static async UniTask RunAsync()
        {
            var em = EdgeManager.instance;
            var pm = em?.ProjectManager;
            var ser = em?.NodeProjectSerializer;
            var active = pm?.ActiveProject;
            // If any manager or the active project is missing, it returns without logging
            // anything.
            if (em == null || pm == null || ser == null || active == null) return;

            // These checks run before the exclusive lock is taken, so an early return here has
            // nothing to release.
            if (GraphHistory.instance != null && GraphHistory.instance.IsBusy)
            {
                Debug.Log("[Ungroup] ロード/履歴適用中のため無視");
                return;
            }
            // A successful TryBeginExclusive must be matched by the EndExclusive call in the
            // finally block. Without it, every later group operation would be refused.
            if (!GroupSelectionCommand.TryBeginExclusive())
            {
                Debug.Log("[Ungroup] 他のグループ操作が実行中のため無視（多重起動防止）");
                return;
            }

            // The blockers are created before the try, so the finally block can remove them
            // whatever path the body takes, including the early return when no groups are left.
            List<VisualElement> blockers = GroupSelectionCommand.ShowInputBlockers(em, "Ungrouping…");
            try
            {
                // Only GroupModule instances that belong to the active project are kept. If there
                // is no SelectionManager, the list is simply empty.
                var groups = (SelectionManager.instance?.GetSelectedNodes() ?? Enumerable.Empty<NodeBehaviour>())
                    .OfType<GroupModule>()
                    .Where(g => g != null && active.modules.Contains(g))
                    .ToList();

                var fxFaced = groups.Where(g => g.HasFxFace).ToList();
                if (fxFaced.Count > 0)
                {
                    Debug.LogWarning($"[Ungroup] エフェクト面（FxIn/FxOut）を持つグループ {fxFaced.Count} 件は解除をスキップします。"
                        + "解除するには先に中の FxIn/FxOut のラベルを変更してください");
                    groups = groups.Where(g => !g.HasFxFace).ToList();
                }
                // Returning here still runs the finally block, which releases the lock and the
                // blockers.
                if (groups.Count == 0)
                {
                    Debug.Log("[Ungroup] 解除できるグループが選択されていません");
                    return;
                }

                // The selection is cleared once. Restored nodes from all groups are gathered in
                // one list and selected together after the last group is done.
                SelectionManager.instance?.ClearSelection();
                var restored = new List<NodeBehaviour>();
                // Each group is awaited before the next starts, so their removals, frame yields
                // and rewiring never interleave.
                foreach (var grp in groups)
                    await UngroupOne(grp, active, em, ser, restored);

                foreach (var node in restored)
                    SelectionManager.instance?.Select(node, true);
            }
            finally
            {
                GroupSelectionCommand.EndExclusive();
                foreach (var blocker in blockers)
                    blocker.RemoveFromHierarchy();
            }
        }

        private static async UniTask UngroupOne(GroupModule grp, NodeProject active, EdgeManager em,
            NodeProjectSerializer ser, List<NodeBehaviour> restored)
        {
            // With no child project, the group and its edges are just removed and nothing is
            // restored.
            var child = grp.GetChildProject();
            if (child == null || child.modules == null)
            {
                RemoveGroupAndEdges(grp, active, em);
                return;
            }

            // 外側: Group の入力ポート ← 外の元 / Group の出力ポート → 外の先（キーは Group 側のポートID）
            var extForGi = new Dictionary<string, (string guid, string port, bool muted, List<MidiMapping> muteMidi)>();
            var extForGo = new Dictionary<string, List<(string guid, string port, bool muted, List<MidiMapping> muteMidi)>>();
            foreach (var edge in active.connections.ToList())
            {
                var from = edge.FromPort?.GetModule();
                var to = edge.ToPort?.GetModule();
                if (to == grp && from != null)
                {
                    // The key is the group's input port ID. A second outer edge into the same port
                    // would replace the first, so each input port carries one source.
                    extForGi[edge.ToPort.PortID] = (from.moduleData.guidStr, edge.FromPort.PortID, edge.Muted.Value,
                        GroupSelectionCommand.CopyMuteMappings(edge));
                }
                if (from == grp && to != null)
                {
                    // An output port can feed several outer targets, so each key maps to a list.
                    if (!extForGo.TryGetValue(edge.FromPort.PortID, out var list))
                        extForGo[edge.FromPort.PortID] = list = new List<(string guid, string port, bool muted, List<MidiMapping> muteMidi)>();
                    list.Add((to.moduleData.guidStr, edge.ToPort.PortID, edge.Muted.Value,
                        GroupSelectionCommand.CopyMuteMappings(edge)));
                }
            }

            // 子の内側: GroupIn の先 / GroupOut の元 / 内部エッジ / GroupIn→GroupOut 直結
            var giTargets = new Dictionary<string, List<(string guid, string port, bool muted, List<MidiMapping> muteMidi)>>();
            var goSources = new Dictionary<string, List<(string guid, string port, bool muted, List<MidiMapping> muteMidi)>>();
            var internalEdges = new List<(string fromGuid, string fromPort, string toGuid, string toPort, bool muted, List<MidiMapping> muteMidi)>();
            var passthrough = new List<(string giGuid, string goGuid, bool muted, List<MidiMapping> muteMidi)>();
            // Edge kinds are checked in order: GroupIn to GroupOut first, then from GroupIn, then
            // to GroupOut, and everything else counts as internal. Edges with a missing endpoint
            // are dropped.
            foreach (var edge in child.connections ?? Enumerable.Empty<EdgeConnection>())
            {
                var from = edge.FromPort?.GetModule();
                var to = edge.ToPort?.GetModule();
                if (from == null || to == null) continue;

                bool fromGi = from is GroupInputModule;
                bool toGo = to is GroupOutputModule;
                if (fromGi && toGo)
                {
                    // The GroupIn and GroupOut Guids are later looked up among the group's port
                    // IDs in extForGi and extForGo. So the wiring depends on those IDs being
                    // equal.
                    passthrough.Add((((GroupInputModule)from).Guid, ((GroupOutputModule)to).Guid, edge.Muted.Value,
                        GroupSelectionCommand.CopyMuteMappings(edge)));
                }
                else if (fromGi)
                {
                    Add(giTargets, ((GroupInputModule)from).Guid, (to.moduleData.guidStr, edge.ToPort.PortID,
                        edge.Muted.Value, GroupSelectionCommand.CopyMuteMappings(edge)));
                }
                else if (toGo)
                {
                    Add(goSources, ((GroupOutputModule)to).Guid, (from.moduleData.guidStr, edge.FromPort.PortID,
                        edge.Muted.Value, GroupSelectionCommand.CopyMuteMappings(edge)));
                }
                else
                {
                    internalEdges.Add((from.moduleData.guidStr, edge.FromPort.PortID, to.moduleData.guidStr,
                        edge.ToPort.PortID, edge.Muted.Value, GroupSelectionCommand.CopyMuteMappings(edge)));
                }
            }

            // 中身のノードを控える（入れ子 Group は子プロジェクトごとシリアライズ）
            var inner = new List<InnerData>();
            // Each inner node is captured as JSON now, because after RemoveGroupAndEdges only this
            // data is used to recreate it.
            foreach (var m in child.modules.ToList())
            {
                if (m == null || m is GroupInputModule || m is GroupOutputModule) continue;

                var data = m.GetModuleData();
                NodeProjectInformation childTree = null;
                var nested = m as GroupModule;
                // A nested group's child project is serialized as a whole tree, to be reattached
                // after its group node exists again.
                if (nested != null && nested.GetChildProject() != null)
                    childTree = ser.SerializeProject(nested.GetChildProject());

                // For shader effect nodes, the shader name is stored so they can be recreated
                // through FxShaderRegistry rather than by type.
                bool isFx = m is FxShaderModule;
                inner.Add(new InnerData
                {
                    type = m.GetType(),
                    json = JsonUtility.ToJson(data),
                    moduleID = data.moduleID,
                    shaderName = isFx ? (data as FxShaderModule.FxShaderModuleData)?.shaderName : null,
                    pos = (Vector2)data.position,
                    isFx = isFx,
                    childTree = childTree,
                });
            }

            // This uses the same filter as the capture loop. Panel assignments are read from the
            // live modules while they still exist.
            var innerModules = child.modules
                .Where(m => m != null && !(m is GroupInputModule) && !(m is GroupOutputModule))
                .ToList();
            var panelAssignments = GroupSelectionCommand.CapturePanelAssignments(em, innerModules);

            // Unity's Object.Destroy takes effect later in the frame, so the yield lets the group
            // go away before recreation. The active project is then set again.
            RemoveGroupAndEdges(grp, active, em);
            await UniTask.Yield();
            em.ProjectManager?.SetActiveProject(active);

            // 外側にノードとして復元
            var nestedGroups = new List<(GroupModule group, NodeProjectInformation tree)>();
            foreach (var item in inner)
            {
                // The position is written back from the captured value after deserializing, and
                // the same position is passed to the factory.
                var data = JsonUtility.FromJson<PolymorphicModuleData>(item.json);
                data.position = item.pos;

                NodeBehaviour node;
                // If the registry has no entry for the shader name, node stays null and the item
                // is skipped.
                if (item.isFx && !string.IsNullOrEmpty(item.shaderName))
                {
                    var entry = FxShaderRegistry.instance?.GetEntryByShaderName(item.shaderName);
                    node = entry != null
                        ? ModuleFactory.instance?.CreateFxShaderModuleFromData(entry, item.pos, data, item.json)
                        : null;
                }
                else
                {
                    node = ModuleFactory.instance?.CreateModuleFromData(item.type, item.pos, data, item.json, item.moduleID);
                }
                // Skipped nodes are not restored. Any edge to them later fails in Connect and is
                // counted in failed.
                if (node == null) continue;

                // The registry's view node is positioned too, in addition to the module data.
                NodeRegistry.instance?.GetNode(node)?.SetPosition(item.pos);
                restored.Add(node);
                // Nested children are restored only after every inner node exists.
                if (item.childTree != null && node is GroupModule restoredGroup)
                    nestedGroups.Add((restoredGroup, item.childTree));
            }

            // A failure in one nested group is logged and does not stop the remaining ones.
            foreach (var (group, tree) in nestedGroups)
            {
                try
                {
                    await ser.RestoreGroupChild(group, active, tree);
                }
                catch (Exception ex)
                {
                    Debug.LogError($"[Ungroup] 入れ子グループの復元に失敗: {ex}");
                }
            }

            // The code yields one more frame and sets the active project again before any wiring
            // is done.
            await UniTask.Yield();
            em.ProjectManager?.SetActiveProject(active);

            int wired = 0;
            int failed = 0;

            // Connect finds endpoints by guidStr, so this relies on the recreated modules keeping
            // the guid from their JSON. Any that don't are counted as failed.
            foreach (var e in internalEdges)
                Connect(active, em, e.fromGuid, e.fromPort, e.toGuid, e.toPort, e.muted, e.muteMidi, ref wired, ref failed);

            // [外の元] → 内ノード
            foreach (var kv in giTargets)
            {
                // A GroupIn with no outer source leaves its inner targets unconnected.
                if (!extForGi.TryGetValue(kv.Key, out var ext)) continue;
                foreach (var t in kv.Value)
                {
                    // Mute is ORed: an unmuted outer edge and a muted inner edge give a muted
                    // edge. Only the muted stage's mappings are then eligible to carry over.
                    Connect(active, em, ext.guid, ext.port, t.guid, t.port, ext.muted | t.muted,
                        SelectSeriesMuteMappings((ext.muted, ext.muteMidi), (t.muted, t.muteMidi)), ref wired, ref failed);
                }
            }

            // 内ノード → [外の先]
            foreach (var kv in goSources)
            {
                if (!extForGo.TryGetValue(kv.Key, out var exts)) continue;
                foreach (var s in kv.Value)
                {
                    // This builds a cross product: 2 inner sources on one GroupOut and 3 outer
                    // targets give 6 new edges.
                    foreach (var ext in exts)
                    {
                        Connect(active, em, s.guid, s.port, ext.guid, ext.port, s.muted | ext.muted,
                            SelectSeriesMuteMappings((s.muted, s.muteMidi), (ext.muted, ext.muteMidi)), ref wired, ref failed);
                    }
                }
            }

            // [外の元] → [外の先]（GroupIn→GroupOut の直結）
            foreach (var p in passthrough)
            {
                // A passthrough is rebuilt only when both an outer source and outer targets exist.
                if (!extForGi.TryGetValue(p.giGuid, out var src) || !extForGo.TryGetValue(p.goGuid, out var dsts)) continue;
                foreach (var dst in dsts)
                {
                    Connect(active, em, src.guid, src.port, dst.guid, dst.port, src.muted | p.muted | dst.muted,
                        SelectSeriesMuteMappings((src.muted, src.muteMidi), (p.muted, p.muteMidi), (dst.muted, dst.muteMidi)),
                        ref wired, ref failed);
                }
            }

            // Panel assignments are rebound only after all nodes are recreated and wired.
            GroupSelectionCommand.RebindPanelAssignments(panelAssignments, active);
            // inner.Count counts captured nodes, including any the factory failed to recreate.
            Debug.Log($"[Ungroup] {inner.Count}ノードを展開 / 再接続 {wired} 失敗 {failed}");
        }

        /// <summary>
        /// 直列に並んだ各段の Mute マッピングから、1本のエッジに引き継ぐ1段分を選ぶ。
        /// どれかの段が Mute 済みならその段のマッピングを優先する。選ばれなかった分は破棄してログに残す。
        /// </summary>
        private static List<MidiMapping> SelectSeriesMuteMappings(params (bool muted, List<MidiMapping> mappings)[] stages)
        {
            // Worked example: stages (false, [a, b]) and (true, [c]). anyMuted is true, so the
            // first stage is skipped, [c] is chosen and 2 mappings are dropped. With no muted
            // stage, the first non-empty list in series order wins.
            bool anyMuted = stages.Any(s => s.muted);
            List<MidiMapping> chosen = null;
            foreach (var (muted, mappings) in stages)
            {
                // If the muted stages all have empty mappings, chosen stays null and every unmuted
                // stage's mappings count as dropped.
                if (anyMuted && !muted) continue;
                if (mappings != null && mappings.Count > 0)
                {
                    chosen = mappings;
                    break;
                }
            }

            int dropped = 0;
            foreach (var stage in stages)
            {
                var mappings = stage.mappings;
                // This is a reference comparison, so only the exact list that was chosen is left
                // out of the dropped count.
                if (mappings != null && mappings.Count > 0 && mappings != chosen)
                    dropped += mappings.Count;
            }
            if (dropped > 0)
            {
                Debug.LogWarning($"[Ungroup] 直列ゲートの統合で引き継げなかった Mute マッピング {dropped} 件を破棄"
                    + "（1本のエッジに複数段の独立ゲートは表現できないため。必要なら解除後に再学習してください）");
            }
            // The result may be null when no eligible stage has mappings. That null is passed on
            // to RestoreMuteMidiMappingsFor.
            return chosen;
        }

        /// <summary>
        /// Groups entries by key, creating the list the first time a key is seen.
        /// </summary>
        private static void Add(
            Dictionary<string, List<(string guid, string port, bool muted, List<MidiMapping> muteMidi)>> map,
            string key, (string guid, string port, bool muted, List<MidiMapping> muteMidi) v)
        {
            if (!map.TryGetValue(key, out var list))
                map[key] = list = new List<(string guid, string port, bool muted, List<MidiMapping> muteMidi)>();
            list.Add(v);
        }

        private static void RemoveGroupAndEdges(GroupModule grp, NodeProject active, EdgeManager em)
        {
            // The loop iterates a copy, so it stays valid even if RemoveConnection changes
            // active.connections.
            foreach (var edge in active.connections.ToList())
            {
                var from = edge.FromPort?.GetModule();
                var to = edge.ToPort?.GetModule();
                if (from == grp || to == grp)
                    em.RemoveConnection(edge);
            }
            // The group is taken out of the module list before Destroy, so later guid lookups in
            // Connect cannot match it.
            active.modules.Remove(grp);
            UnityEngine.Object.Destroy(grp);
        }

        private static void Connect(NodeProject active, EdgeManager em, string fromGuid, string fromPort,
            string toGuid, string toPort, bool muted, List<MidiMapping> muteMidi, ref int wired, ref int failed)
        {
            // Modules are matched by guidStr, and the first match wins. FindPort is asked for an
            // output port on the source and an input port on the target.
            var fromModule = active.modules.FirstOrDefault(m => m != null && m.moduleData != null && m.moduleData.guidStr == fromGuid);
            var toModule = active.modules.FirstOrDefault(m => m != null && m.moduleData != null && m.moduleData.guidStr == toGuid);
            Node fromNode = fromModule != null ? NodeRegistry.instance?.GetNode(fromModule) : null;
            Node toNode = toModule != null ? NodeRegistry.instance?.GetNode(toModule) : null;
            var outPort = fromNode?.FindPort(fromPort, true);
            var inPort = toNode?.FindPort(toPort, false);
            // Mute MIDI mappings are restored only when the connection was actually created. A
            // missing node, a missing port or a refused connection only increments failed.
            if (outPort != null && inPort != null && em.CreateConnectionPublic(outPort, inPort, muted))
            {
                wired++;
                em.RestoreMuteMidiMappingsFor(outPort, inPort, muteMidi);
                return;
            }
            failed++;
        }

        /// <summary>
        /// Holds one inner node's snapshot: its type, JSON data, ID, shader name, position, effect
        /// flag and, for a nested group, its serialized child tree.
        /// </summary>
        private class InnerData
        {
            public Type type;
            public string json;
            public string moduleID;
            public string shaderName;
            public Vector2 pos;
            public bool isFx;
            public NodeProjectInformation childTree;
        }
    }
}
