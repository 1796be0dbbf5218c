/*
 * Saves and restores a node-graph project tree as JSON, and imports, exports or places single
 * groups and custom nodes. Saving climbs to the root project and serializes it recursively. Each
 * GroupModule's child project is embedded as a nested NodeProjectInformation tagged with that
 * group's guid. Restoring runs through RestoreProjectAsync, which builds modules from a restore
 * plan, reconciles edges, binds resources, then recurses into nested projects and pairs each with
 * its GroupModule by guid. A shared restoreDepth counter and two pending lists hold back
 * control-panel contents and history baselines until the outermost restore finishes. File dialogs
 * report back through handlers that remove themselves from the FileBrowser events.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Crosstales.FB;
using Cysharp.Threading.Tasks;
using UnityEngine;
using UnityEngine.UIElements;
using SymeVex.ModularSystemV2;

namespace SymeVex.UIToolkit
{
    //====================================================
    public class NodeProjectSerializer
    {
        /// <summary>
        /// Source of the graph window whose position, size, lock and detach state are saved and
        /// restored, of the cancellation token tied to that window's destruction, and of the
        /// placement project used by the read-only checks.
        /// </summary>
        EdgeManager edgeManager;
        NodeProjectManager projectManager;
        ConnectionManager connectionManager;
        SymeVex.ModularSystemV2.ControlPanelManager controlPanelManager;
        SymeVex.ModularSystemV2.WidgetPanelManager widgetPanelManager;
        /// <summary>
        /// Panels keyed by ID, filled only by RegisterControlPanel and emptied by LoadProjectAsync;
        /// saving iterates them and FlushPendingControlPanelLoads looks up its targets here.
        /// </summary>
        Dictionary<string, SymeVex.ModularSystemV2.ControlPanel> controlPanels = new();
        Dictionary<string, SymeVex.ModularSystemV2.WidgetPanel> widgetPanels = new();

        /// <summary>
        /// Holds the JSON between SaveProjectToFile and OnSaveFileComplete, because the save dialog
        /// answers later through an event.
        /// </summary>
        string resultJson;
        /// <summary>
        /// Number of RestoreProjectAsync calls in flight. A root with two nested groups goes 1, 2,
        /// 1, 2, 1, 0, and the pending work is flushed only at that final 0.
        /// </summary>
        int restoreDepth;
        const string GroupFileExt = "synapsegroup";
        /// <summary>
        /// Like resultJson, these three carry state from a dialog request to its callback; a second
        /// request before the callback overwrites the first.
        /// </summary>
        string exportGroupJson;
        Vector2 pendingImportPos;
        CustomNodeLibrary.Entry shareEntry;
        /// <summary>
        /// (panel data, project) pairs queued while a tree is being restored and consumed once by
        /// FlushPendingControlPanelLoads.
        /// </summary>
        readonly List<(ControlPanelData, NodeProject)> pendingPanelLoads = new();
        /// <summary>
        /// Projects restored during the current tree restore; each gets a GraphHistory.ResetProject
        /// once the outermost restore ends.
        /// </summary>
        readonly List<NodeProject> pendingHistorySeeds = new();

        public string CurrentProjectName => currentProjectName;
        /// <summary>
        /// Stays "Untitled" until SetProjectName runs after a save, a load or a top-level restore.
        /// </summary>
        string currentProjectName = "Untitled";
        public event Action<string> OnProjectNameChanged;

        public NodeProjectSerializer(NodeProjectManager projectManager, EdgeManager edgeManager)
        {
            this.edgeManager = edgeManager;
            this.projectManager = projectManager;
        }

        public void SetConnectionManager(ConnectionManager connectionManager)
        {
            this.connectionManager = connectionManager;
        }
        /// <summary>
        /// Raises OnProjectNameChanged on every call, even when the name has not changed.
        /// </summary>
        public void SetProjectName(string name)
        {
            currentProjectName = name;
            OnProjectNameChanged?.Invoke(currentProjectName);
        }

        /// <summary>
        /// Only starts the save: the JSON is built now, but the file is written later in
        /// OnSaveFileComplete once the user picks a path.
        /// </summary>
        public void SaveProject()
        {
            Debug.Log("[NodeProjectSerializer] Save Project");
            // 階層はルートから丸ごと保存する（現在地がグループ内でもツリー全体を失わない）
            var saveTarget = projectManager?.ActiveProject;
            while (saveTarget?.parentProject != null) saveTarget = saveTarget.parentProject;
            // With no active project, the parameterless overload gathers modules from NodeRegistry
            // instead of from a project tree.
            var projectData = saveTarget != null
                ? SerializeProject(saveTarget)
                : SerializeProject();
            // The second argument turns on pretty-printing, so saved files are indented.
            var json = JsonUtility.ToJson(projectData, true);
            SaveProjectToFile(json);
        }

        public void LoadProject()
        {
            Debug.Log("[NodeProjectSerializer] Load Project");
            LoadProjectFromFile();
        }

        // ========== プロジェクトシリアライズ ==========
        public NodeProjectInformation SerializeProject(NodeProject project)
        {
            var info = new NodeProjectInformation();
            info.version = 2;
            info.ProjectName = project.projectName;
            info.NodeProjectVersion = NodeProjectVersion.n_b0_1_0;
            // Left and top come from the window's parent element and width and height from the
            // window itself; the restore writes them back to the same two elements.
            info.windowPosition.x = edgeManager.Content.window.parent!.resolvedStyle.left;
            info.windowPosition.y = edgeManager.Content.window.parent!.resolvedStyle.top;
            info.windowSize.x = edgeManager.Content.window.resolvedStyle.width;
            info.windowSize.y = edgeManager.Content.window.resolvedStyle.height;
            info.isPositionLocked = edgeManager.Content.window.IsPositionLocked;
            // Without a detach manager the detached flag keeps its default and no native rectangle
            // is stored.
            var detachMgr = NativeWindow.WindowDetachManager.instance;
            if (detachMgr != null)
            {
                detachMgr.GetDetachState(edgeManager.Content.window, out var isDetached,
                    out var detachedRect, out var detachedOnTop);
                info.detached = isDetached;
                // The native rectangle and on-top flag are written only for a detached window; z
                // is always 0.
                if (isDetached)
                {
                    info.nativePos = new Vector3(detachedRect.x, detachedRect.y, 0);
                    info.nativeSize = new Vector3(detachedRect.width, detachedRect.height, 0);
                    info.alwaysOnTop = detachedOnTop;
                }
            }

            // Save module data
            var moduleDataList = new List<String>();
            // Null modules are skipped; the rest keep their order in project.modules.
            foreach (var node in project.modules)
            {
                if (node != null)
                {
                    var data = node.GetModuleData();
                    // 未解決モジュールは設定を失わないため原JSONを書き戻す
                    var missing = node as MissingNodeModule;
                    // For a MissingNodeModule the original JSON is written back instead of its
                    // current data, so a module whose type is not registered survives a save
                    // unchanged; a null result falls back to serializing GetModuleData.
                    string raw = missing?.GetOriginalJsonForSave();
                    moduleDataList.Add(raw ?? JsonUtility.ToJson(data));
                }
            }

            info.ModuleDataJsonList = moduleDataList;

            // Save edge connections
            info.edges = SerializeEdges(project);

            // Save control panel states (owned by this project)
            info.controlPanels = SerializeControlPanelsForProject(project);

            // Save widget panel states
            info.widgetPanels = SerializeWidgetPanelsForProject(project);

            // v2: このプロジェクトの GroupModule 配下を入れ子ツリーとして埋め込む
            info.savedAsTree = true; // 新規保存は常に入れ子ツリー形式
            info.nestedProjects = new List<NodeProjectInformation>();
            // Only direct GroupModules are visited here; deeper levels come from the recursive
            // call. A group with no child project is saved only as its module JSON, with no nested
            // entry.
            foreach (var m in project.modules)
            {
                if (m is GroupModule gm)
                {
                    var child = gm.GetChildProject();
                    if (child != null)
                    {
                        var childInfo = SerializeProject(child);
                        // RestoreNestedProjects matches this guid against the parent's
                        // GroupModules to reattach the child; it is null when the group has no
                        // moduleData.
                        childInfo.parentGroupGuid = gm.moduleData?.guidStr;
                        info.nestedProjects.Add(childInfo);
                    }
                }
            }
            return info;
        }
        /// <summary>
        /// Edges that cannot be described are dropped with a warning, so the saved list can be
        /// shorter than project.connections.
        /// </summary>
        List<EdgeSaveData> SerializeEdges(NodeProject project)
        {
            var edgeList = new List<EdgeSaveData>();
            foreach (var conn in project.connections)
            {
                if (TryDescribeEdge(conn, out var edgeData)) edgeList.Add(edgeData);
                else Debug.LogWarning("[NodeProjectSerializer] Module or moduleData is null for edge");
            }
            return edgeList;
        }

        // エッジ1本を moduleGUID＋port名＋index で記述する
        internal bool TryDescribeEdge(EdgeConnection conn, out EdgeSaveData edgeData)
        {
            edgeData = null;
            var fromModule = conn?.FromPort?.GetModule();
            var toModule = conn?.ToPort?.GetModule();
            if (fromModule?.moduleData == null || toModule?.moduleData == null) return false;
            edgeData = new EdgeSaveData
            {
                fromNodeGUID = fromModule.moduleData.guidStr,
                fromPortID = conn.FromPort.PortID,
                toNodeGUID = toModule.moduleData.guidStr,
                toPortID = conn.ToPort.PortID,
                fromPortIndex = GetPortIndexOnNode(fromModule.GeneratedNode, conn.FromPort, PortDirection.Output),
                toPortIndex = GetPortIndexOnNode(toModule.GeneratedNode, conn.ToPort, PortDirection.Input),
                // ミュート状態と MIDI 割り当てを保存
                muted = conn.Muted.Value,
                muteMidiMappings = (conn.MuteMidiMappings != null && conn.MuteMidiMappings.Count > 0)
                    ? conn.MuteMidiMappings : null
            };
            return true;
        }
        /// <summary>
        /// Index of the port among the node's ports of one direction, in query order. With outputs
        /// [A, B, C], B gives 1; a null node or port, or a port not found, gives -1.
        /// </summary>
        private int GetPortIndexOnNode(Node node, Port port, PortDirection direction)
        {
            if (node == null || port == null) return -1;
            var ports = node.Query<Port>().Where(p => p.Direction == direction).ToList();
            return ports.IndexOf(port);
        }
        /// <summary>
        /// A panel goes into this project's entry when any of its controls names a moduleID found
        /// in this project, or when it has no controls. Empty panels are thus saved in every
        /// project of the tree, and a panel spanning two projects is saved in both.
        /// </summary>
        List<ControlPanelData> SerializeControlPanelsForProject(NodeProject project)
        {
            var panelList = new List<ControlPanelData>();
            foreach (var kvp in controlPanels)
            {
                var panelData = kvp.Value.SerializeState();
                bool hasOwned = panelData.controls.Any(c =>
                    project.modules.Any(m => m.moduleData.moduleID == c.moduleID));
                if (hasOwned || panelData.controls.Count == 0)
                    panelList.Add(panelData);
            }
            return panelList;
        }
        /// <summary>
        /// A panel is kept when a widget targets a module of this project by guid, or when none of
        /// its widgets resolves to any live module. Panels whose targets all vanished, and empty
        /// panels, are therefore still saved.
        /// </summary>
        List<WidgetPanelData> SerializeWidgetPanelsForProject(NodeProject project)
        {
            var panelList = new List<WidgetPanelData>();
            foreach (var kvp in widgetPanels)
            {
                var panelData = kvp.Value.SerializeState();
                bool ownedByProject = panelData.widgets.Any(w =>
                    project.modules.Any(m => m.moduleData.guidStr == w.moduleGUID));
                bool anyOtherResolved = panelData.widgets.Any(w =>
                    !string.IsNullOrEmpty(w.moduleGUID) &&
                    WidgetPanel.FindModuleByGUID(w.moduleGUID) != null);
                if (ownedByProject || !anyOtherResolved)
                    panelList.Add(panelData);
            }
            return panelList;
        }
        //====================================================
        // ========== プロジェクトリストア ==========
        public async UniTask<NodeProject> LoadProject(NodeProjectInformation projectData)
        {
            return await RestoreProjectAsync(projectData, projectData.ProjectName);
        }

        // ========== v2 複数プロジェクト復元 ==========
        // v2 では files は常に1要素（入れ子ツリー）。旧保存(n_main=複数)は合成ルート方式で復元する。
        public async UniTask LoadNodeProjects(List<NodeProjectInformation> list)
        {
            if (list == null || list.Count == 0) return;
            if (list.Count == 1)
            {
                list[0].savedAsTree = true; // 単一なら入れ子ツリーとして扱う
                await LoadProject(list[0]);
                return;
            }
            // 旧マルチファイル：合成ルートに各プロジェクト＝GroupModuleとして復元する
            var root = projectManager.CreateNewProject("Root");
            for (int i = 0; i < list.Count; i++)
            {
                var info = list[i];
                // Groups are laid out in a row 320 units apart: i=0 at (60,60), i=1 at (380,60),
                // i=2 at (700,60).
                var pos = new Vector2(60 + i * 320, 60);
                var group = ModuleFactory.instance?.CreateModuleFromID("Group", pos, null) as GroupModule;
                // When the Group module cannot be created, that entry's data is skipped entirely.
                if (group == null)
                {
                    Debug.LogWarning($"[GroupIO] 旧マルチ変換: Group 生成失敗 idx={i} '{info?.ProjectName}'");
                    continue;
                }
                group.GeneratedNode?.SetPosition(pos);
                if (group.moduleData != null) group.moduleData.position = pos;
                await RestoreGroupChild(group, root, info);
            }
            // Set explicitly after the loop, because each RestoreGroupChild switches back to
            // whatever project was active before it ran.
            projectManager.SetActiveProject(root);
            Debug.Log($"[GroupIO] 旧マルチ({list.Count} トップレベル)を単一ルート＋グループへ変換");
        }

        /// <summary>
        /// Three modes. With a targetProject it restores into an existing child and leaves the name
        /// and window alone; savedAsTree makes a new top-level project; otherwise the data is
        /// wrapped as a GroupModule child of the current root. The phases then run in order: panel
        /// shells, modules, edges, resource binding, panel contents, window state, nested projects,
        /// active project.
        /// </summary>
        async UniTask<NodeProject> RestoreProjectAsync(
            NodeProjectInformation projectData,
            string projectName,
            NodeProject targetProject = null,
            RestoreReport externalReport = null,
            string reportPath = null)
        {
            // グラフ変更の履歴は、大量の Add/Remove が終わるまで抑止する。
            // finally で解除し、復元済みの状態を確定基準として採る。
            GraphHistory.instance?.BeginSuppress();
            // Incremented before the try so the finally's decrement always matches, even if the
            // first step throws.
            restoreDepth++;
            NodeProject project = null;
            NodeProject root = null;
            try
            {
            if (targetProject != null)
            {
                // Restoring into an existing child project (from GroupModule)
                project = targetProject;
                projectManager.SetActiveProject(project);
            }
            else if (projectData.savedAsTree)
            {
                // v2 ツリー：ファイル＝単一ルート（GroupModule なしでトップに直接乗る）
                project = projectManager.CreateNewProject(projectName);
                project.parentProject = null;
                projectManager.SetActiveProject(project);
                // （画面反映は下の予約ブロックで）
            }
            else
            {
                // v1（n_b0）：旧ファイルを素のグラフではなく
                // 「合成ルートの子＝GroupModule」として復元する（移行パス）。
                root = projectManager.ActiveProject;
                while (root != null && root.parentProject != null) root = root.parentProject;
                // The root is found by climbing parentProject from the active project; with no
                // active project a "Root" project is created.
                if (root == null) root = projectManager.CreateNewProject("Root");
                projectManager.SetActiveProject(root);

                // The wrapper group is offset 40 units per existing module, so a root that already
                // holds 3 modules places it at (120,40).
                var pos = new Vector2(40 * root.modules.Count, 40f);
                var group = ModuleFactory.instance?.CreateModuleFromID("Group", pos, null) as GroupModule;
                if (group != null)
                {
                    project = projectManager.CreateNewProject(projectName);
                    project.parentProject = root;
                    group.AttachChildProject(project, projectName);   // v2 入れ子形式で保護
                }
                else
                {
                    project = projectManager.CreateNewProject(projectName);
                    // With root reset to null, the end of the method activates the restored
                    // project itself instead of a root.
                    root = null; // ルート束ね不発：素のプロジェクトとして従来通り復元
                }
            }

            // Only top-level restores rename; restores into a child keep the current project name.
            if (targetProject == null) SetProjectName(projectName);

            // Cancelled when the graph window's owner is destroyed; checked after edge
            // reconciliation and before each nested child.
            var ct = edgeManager.GetCancellationTokenOnDestroy();

            // Build a restore plan from the save data, then reconcile it
            // against the live scene.
            RestorePlan plan = RestorePlanBuilder.Build(projectData);
            RestoreReport report = externalReport ?? new RestoreReport();

            // 1フレーム分待ち
            await UniTask.DelayFrame(1);

            // Panel shells are recreated before any module exists, each followed by a one-frame
            // wait; their contents are applied later, once the modules they point at are built.
            if (controlPanelManager != null && projectData.controlPanels != null && projectData.controlPanels.Count > 0)
            {
                controlPanelManager.RestorePanels(projectData.controlPanels);
                await UniTask.DelayFrame(1);
            }
            if (widgetPanelManager != null && projectData.widgetPanels != null && projectData.widgetPanels.Count > 0)
            {
                widgetPanelManager.RestorePanels(projectData.widgetPanels);
                await UniTask.DelayFrame(1);
            }

            // Construct modules. A module whose ModuleID is not registered is QUARANTINED
            // (a stand-in that keeps all its data) instead of deleted.
            var createdModules = new List<Module>();
            foreach (var spec in plan.Modules)
            {
                // A spec without a ModuleID is reported as missing with "(no id)" and nothing is
                // created for it.
                if (string.IsNullOrEmpty(spec.ModuleID))
                {
                    report.MissingModules.Add(reportPath + "(no id) " + spec.Data?.moduleName);
                    continue; // unidentifiable — nothing to preserve
                }
                try
                {
                    // RawJson は元データの完全コピー
                    var node = ModuleFactory.instance?.CreateModuleFromID(spec.ModuleID, spec.Position, spec.Data, spec.RawJson);
                    // A null result from the factory means the ID could not be built, so a
                    // quarantined placeholder is made from the same data and raw JSON.
                    if (node == null)
                    {
                        var missing = MissingNodeModule.CreateQuarantined(spec.ModuleID, spec.Data, spec.RawJson, plan.Edges, spec.Position);
                        if (missing != null)
                        {
                            createdModules.Add(missing);
                            // A quarantined module counts both as created and as missing; if even
                            // the placeholder fails, it counts only as missing.
                            report.ModulesCreated++; // placeholder occupies the graph
                            report.MissingModules.Add(reportPath + spec.ModuleID + " (quarantined)");
                        }
                        else
                        {
                            report.MissingModules.Add(reportPath + spec.ModuleID);
                        }
                        continue;
                    }
                    report.ModulesCreated++;
                    // Only Module instances enter createdModules, so anything else the factory
                    // returns is counted but not reconciled or bound.
                    if (node is Module m) createdModules.Add(m);
                }
                catch (Exception ex)
                {
                    report.FailedModules.Add(reportPath + spec.ModuleID + " (guid=" + spec.Data?.guidStr + "): " + ex.Message);
                    Debug.LogError($"[Restore] Module '{spec.ModuleID}' construction failed: {ex}");
                }
            }

            // Reconcile edges
            if (connectionManager != null)
            {
                var reconciler = new EdgeReconciler(connectionManager, report);
                // The reconciler matches the planned edges against only the modules built above
                // and receives the window-destroy token.
                await reconciler.ReconcileAsync(plan.Edges, createdModules, ct, 600);
            }
            else if (plan.Edges != null)
            {
                // Without a connection manager every planned edge is reported as unreconciled,
                // naming both endpoints.
                foreach (var e in plan.Edges) report.UnreconciledEdges.Add(
                    $"{e.fromNodeGUID}:{e.fromPortID} -> {e.toNodeGUID}:{e.toPortID} (no connectionManager)");
            }

            // The finally block still runs after this return: the project is queued for a history
            // seed, but its panel contents are not queued and its nested projects are not
            // restored.
            if (ct.IsCancellationRequested) return project; // グラフ画面を閉じた — UIはもう無い

            // モジュール固有のリソース結合フェーズを全モジュールで実行する
            foreach (var m in createdModules)
            {
                // Runs after edges exist; each non-null string returned is a resource the module
                // could not bind and is added to the report.
                string gap = m.RunBindResourcesPhase();
                if (gap != null) report.UnresolvedResources.Add(gap);
            }

            // 制御パネルの“中身”はモジュール側の復元完了を待ってから復元する
            // （ターゲットが未復元だと値が当たらない）。
            // ここでは保留し、木全体の復元後に FlushPendingControlPanelLoads でまとめて書き戻す。
            if (projectData.controlPanels != null && projectData.controlPanels.Count > 0)
            {
                // Each panel is queued with this project as an owner candidate; since empty and
                // shared panels are saved at several levels, one panelID may be queued by several
                // projects of the tree.
                foreach (var cpData in projectData.controlPanels)
                    pendingPanelLoads.Add((cpData, project));
            }

            if (projectData.widgetPanels != null && projectData.widgetPanels.Count > 0)
            {
                // Yield a frame so all node ports are laid out before resolving widget targets
                await UniTask.DelayFrame(1);
                foreach (var wpData in projectData.widgetPanels)
                {
                    if (widgetPanels.TryGetValue(wpData.panelID, out var panel))
                        panel.LoadState(wpData);
                    else report.UnresolvedResources.Add("WidgetPanel:" + wpData.panelID);
                }
            }

            // Window geometry is applied only when both saved sizes are positive; the lock state
            // is applied regardless.
            if (targetProject == null)
            {
                // Settings apply only for the root project (child project windows don't exist yet)
                if (projectData.windowSize.x > 0 && projectData.windowSize.y > 0)
                {
                    edgeManager.Content.window.parent!.style.left = projectData.windowPosition.x;
                    edgeManager.Content.window.parent!.style.top = projectData.windowPosition.y;
                    edgeManager.Content.window.style.width = projectData.windowSize.x;
                    edgeManager.Content.window.style.height = projectData.windowSize.y;
                }
                edgeManager.Content.window.SetPositionLocked(projectData.isPositionLocked);

                // 分離状態を復元（グラフウィンドウが分離したまま保存されていた場合）
                if (projectData.detached)
                {
                    var win = edgeManager.Content.window;
                    var rect = new RectInt((int)projectData.nativePos.x, (int)projectData.nativePos.y,
                        (int)projectData.nativeSize.x, (int)projectData.nativeSize.y);
                    bool onTop = projectData.alwaysOnTop;
                    // The rectangle and on-top flag are copied into locals first; the detach
                    // itself runs 150 ms later on the window's scheduler.
                    win.schedule.Execute(() =>
                    {
                        NativeWindow.WindowDetachManager.instance?.RestoreDetached(win, rect, onTop);
                    }).ExecuteLater(150);
                }
            }

            // When an external report is passed down the tree, each level logs the totals gathered
            // so far, not only its own.
            if (report.HasProblems) Debug.LogWarning(report.Summarize());
            else Debug.Log(report.Summarize());

            // 入れ子ツリー（savedAsTree）：このプロジェクトの GroupModule 配下を再帰復元
            if (projectData.nestedProjects != null && projectData.nestedProjects.Count > 0)
                await RestoreNestedProjects(project, projectData.nestedProjects, ct,
                    externalReport: externalReport, reportPath: reportPath);

            // Only top-level calls change the active project here: the wrapping root for old
            // files, otherwise the new project. A child restore leaves its child active, and its
            // caller switches back.
            if (targetProject == null && root != null) projectManager.SetActiveProject(root);
            else if (targetProject == null) projectManager.SetActiveProject(project);

            return project;
            }
            finally
            {
                // Order matters: decrement, queue the seed, flush panel contents at depth 0, seed
                // baselines at depth 0, then end suppression. The inner finally makes seeding and
                // EndSuppress run even if the flush throws.
                restoreDepth--;
                // 上の return・例外のどちらでも発火する
                if (project != null) pendingHistorySeeds.Add(project);
                try
                {
                    // 入れ子を含む木の復元が全て終わった最後に、保留中のパネル中身を一括で復元する。
                    if (restoreDepth == 0) FlushPendingControlPanelLoads();
                }
                finally
                {
                    // 抑止解除の前に「復元済み状態そのもの」を各プロジェクトの確定基準にする。
                    // 順序が逆だと復元が1つの操作ステップとして積まれ、ユーザは意味のない復元前状態へ戻れる。
                    if (restoreDepth == 0) SeedPendingHistoryBaselines();
                    GraphHistory.instance?.EndSuppress();
                }
            }
        }

        // 木の復元が完全に終わった時点で保留中プロジェクトの履歴を seed する。
        // 入れ子ツリーの途中では ResetProject しない。
        void SeedPendingHistoryBaselines()
        {
            if (GraphHistory.instance == null) { pendingHistorySeeds.Clear(); return; }
            foreach (var target in pendingHistorySeeds)
                GraphHistory.instance.ResetProject(target);
            pendingHistorySeeds.Clear();
        }

        /// <summary>
        /// Groups queued entries by panelID, keeping the last data and every distinct owner. If
        /// root queued P with d1 and a child queued P with d2, it calls LoadState(d2, [root,
        /// child]). Entries with null data or an empty ID are skipped, and panels load in
        /// first-seen order.
        /// </summary>
        void FlushPendingControlPanelLoads()
        {
            if (pendingPanelLoads.Count == 0) return;
            // 復元待ちの間にグラフ画面を閉じた（UIが無い）場合は単に捨てる。
            if (edgeManager == null || edgeManager.GetCancellationTokenOnDestroy().IsCancellationRequested)
            {
                pendingPanelLoads.Clear();
                return;
            }

            // 同じパネルが複数プロジェクトから積まれている場合は panelID で集約し、
            // データは最後のものを、所有者候補のプロジェクトは全て渡す。
            var mergedData = new Dictionary<string, ControlPanelData>();
            var ownerCandidates = new Dictionary<string, List<NodeProject>>();
            var panelIDs = new List<string>();
            foreach (var (data, proj) in pendingPanelLoads)
            {
                if (data == null || string.IsNullOrEmpty(data.panelID)) continue;
                // 最後に出たものを上書き採用 = データは新しい方、候補群は積み上げる
                if (!mergedData.ContainsKey(data.panelID))
                {
                    panelIDs.Add(data.panelID);
                    ownerCandidates[data.panelID] = new List<NodeProject>();
                }
                mergedData[data.panelID] = data;
                var cands = ownerCandidates[data.panelID];
                if (proj != null && !cands.Contains(proj)) cands.Add(proj);
            }
            // Cleared before loading, so each queued entry is consumed once even if a LoadState
            // throws.
            pendingPanelLoads.Clear();

            foreach (var pid in panelIDs)
            {
                if (!controlPanels.TryGetValue(pid, out var panel))
                {
                    Debug.LogWarning("[NodeProjectSerializer] ControlPanel 未登録のため中身を復元できない: " + pid);
                    continue;
                }
                // A failure in one panel is logged and the remaining panels still load.
                try { panel.LoadState(mergedData[pid], ownerCandidates[pid]); }
                catch (Exception e) { Debug.LogError($"[NodeProjectSerializer] ControlPanel '{pid}' の中身復元に失敗: {e}"); }
            }
        }
        /// <summary>
        /// Finds only panels registered through RegisterControlPanel.
        /// </summary>
        public bool TryGetControlPanel(string panelID, out SymeVex.ModularSystemV2.ControlPanel panel)
        {
            return controlPanels.TryGetValue(panelID, out panel);
        }

        // 入れ子ツリー（savedAsTree）：各 child を新プロジェクトとして復元し、
        // 親プロジェクト内の対応する GroupModule に結び付ける
        async UniTask RestoreNestedProjects(NodeProject parent, List<NodeProjectInformation> nested,
                                            System.Threading.CancellationToken ct,
                                            RestoreReport externalReport = null, string reportPath = null)
        {
            foreach (var childInfo in nested)
            {
                if (ct.IsCancellationRequested) return;
                var child = projectManager.CreateNewProject(childInfo.ProjectName);
                child.parentProject = parent;
                await RestoreProjectAsync(
                    childInfo, childInfo.ProjectName, child,
                    externalReport: externalReport,
                    reportPath: reportPath == null ? null : reportPath + childInfo.ProjectName + "(guid=" + childInfo.parentGroupGuid + ")/");

                GroupModule paired = null;
                foreach (var m in parent.modules)
                    if (m is GroupModule gm && gm.moduleData != null && gm.moduleData.guidStr == childInfo.parentGroupGuid)
                    { paired = gm; break; }
                if (paired != null) paired.AttachChildProject(child, childInfo.ProjectName);
            }
        }

        /// <summary>
        /// Recursively gathers every non-empty guid the tree mentions: guidStr in each module JSON,
        /// both edge endpoints and the parent group guid.
        /// </summary>
        static void CollectNodeGuids(NodeProjectInformation info, HashSet<string> guids)
        {
            if (info == null) return;
            if (info.ModuleDataJsonList != null)
                foreach (var json in info.ModuleDataJsonList)
                {
                    var guid = ExtractJsonString(json, "guidStr");
                    if (!string.IsNullOrEmpty(guid)) guids.Add(guid);
                }
            if (info.edges != null)
                foreach (var e in info.edges)
                {
                    if (!string.IsNullOrEmpty(e.fromNodeGUID)) guids.Add(e.fromNodeGUID);
                    if (!string.IsNullOrEmpty(e.toNodeGUID)) guids.Add(e.toNodeGUID);
                }
            // 親グループの guid も含める
            if (!string.IsNullOrEmpty(info.parentGroupGuid)) guids.Add(info.parentGroupGuid);
            if (info.nestedProjects != null)
                foreach (var n in info.nestedProjects) CollectNodeGuids(n, guids);
        }

        internal static HashSet<string> CollectTreeGuids(NodeProjectInformation tree)
        {
            var guids = new HashSet<string>();
            CollectNodeGuids(tree, guids);
            return guids;
        }

        // モジュールJSON断片から "key":"value" の値を取る
        static string ExtractJsonString(string json, string key)
        {
            if (string.IsNullOrEmpty(json)) return null;
            string pat = "\"" + key + "\":\"";
            int i = json.IndexOf(pat, StringComparison.Ordinal);
            if (i < 0) return null;
            i += pat.Length;
            int j = json.IndexOf('"', i);
            return j >= 0 ? json.Substring(i, j - i) : null;
        }

        // 旧guid→新guidの置換（素のstring置換）
        public static string ApplyGuidMap(string json, Dictionary<string, string> map)
        {
            if (string.IsNullOrEmpty(json) || map == null) return json;
            foreach (var kv in map)
                json = json.Replace(kv.Key, kv.Value);
            return json;
        }

        /// <summary>
        /// Passes CustomNodeSync.BuildGuidMap a new random guid in "N" format (32 hex digits, no
        /// hyphens).
        /// </summary>
        public Dictionary<string, string> BuildFreshGuidMap(NodeProjectInformation childTree) =>
            CustomNodeSync.BuildGuidMap(childTree, Guid.NewGuid().ToString("N"));

        // 新しい GroupModule の子プロジェクトとしてツリーを復元し、元のアクティブプロジェクトへ戻す
        internal async UniTask<RestoreReport> RestoreGroupChild(GroupModule newGroup, NodeProject parentProject, NodeProjectInformation remappedTree)
        {
            if (newGroup == null || remappedTree == null) return null;
            var report = new RestoreReport();
            var prevActive = projectManager.ActiveProject;
            var child = projectManager.CreateNewProject(remappedTree.ProjectName);
            child.parentProject = parentProject;
            await RestoreProjectAsync(remappedTree, remappedTree.ProjectName, child, report,
                remappedTree.ProjectName + "(guid=" + newGroup.moduleData?.guidStr + ")/");
            if (newGroup == null)
            {
                // 復元中にグループが消された
                projectManager.DeleteProject(child);
                if (prevActive != null) projectManager.SetActiveProject(prevActive);
                return report;
            }
            newGroup.AttachChildProject(child, remappedTree.ProjectName);
            if (prevActive != null) projectManager.SetActiveProject(prevActive);
            return report;
        }

        // グループの子プロジェクトをパネル抜きの JSON にする
        public string SerializeGroupToJson(GroupModule group)
        {
            var child = group?.GetChildProject();
            if (child == null)
            {
                Debug.LogWarning("[GroupIO] Serialize skipped: group has no child project (未入場の空グループ)");
                return null;
            }
            var tree = SerializeProject(child);
            StripPanelsRecursive(tree);
            return JsonUtility.ToJson(tree, true);
        }

        /// <summary>
        /// Empties the panel lists at every level of the tree rather than setting them to null.
        /// </summary>
        static void StripPanelsRecursive(NodeProjectInformation tree)
        {
            if (tree == null) return;
            tree.controlPanels?.Clear();
            tree.widgetPanels?.Clear();
            if (tree.nestedProjects == null) return;
            foreach (var nested in tree.nestedProjects)
                StripPanelsRecursive(nested);
        }

        /// <summary>
        /// The handler is attached before the dialog opens; the default file name is the group's
        /// name, or "Group" when it is empty.
        /// </summary>
        public void ExportGroup(GroupModule group)
        {
            var json = SerializeGroupToJson(group);
            if (json == null) return;
            exportGroupJson = json;
            string defaultName = string.IsNullOrEmpty(group.groupName?.Value) ? "Group" : group.groupName.Value;
            FileBrowser.Instance.OnSaveFileComplete += OnExportGroupComplete;
            FileBrowser.Instance.SaveFileAsync("Export Group", "", defaultName, GroupFileExt);
        }

        /// <summary>
        /// The path is taken from FileBrowser.CurrentSaveFile rather than the parameters, and an
        /// empty path counts as cancel.
        /// </summary>
        void OnExportGroupComplete(bool selected, string file)
        {
            FileBrowser.Instance.OnSaveFileComplete -= OnExportGroupComplete;
            string path = FileBrowser.Instance.CurrentSaveFile;
            if (string.IsNullOrEmpty(path))
            {
                Debug.Log("[GroupIO] Export cancelled");
                return;
            }
            File.WriteAllText(path, exportGroupJson);
            Debug.Log("[GroupIO] Exported group to " + path);
        }

        /// <summary>
        /// The position is kept in pendingImportPos because the file dialog answers later.
        /// </summary>
        public void ImportGroup(Vector2 position)
        {
            pendingImportPos = position;
            FileBrowser.Instance.OnOpenFilesComplete += OnImportGroupComplete;
            // Both the group extension and "node" are offered, so a whole project file can also be
            // picked and imported as a group.
            FileBrowser.Instance.OpenSingleFileAsync("Import Group", "", "", GroupFileExt, "node");
        }

        void OnImportGroupComplete(bool selected, string singleFile, string[] files)
        {
            FileBrowser.Instance.OnOpenFilesComplete -= OnImportGroupComplete;
            string path = FileBrowser.Instance.CurrentOpenSingleFile;
            if (string.IsNullOrEmpty(path))
            {
                Debug.Log("[GroupIO] Import cancelled");
                return;
            }
            ImportGroupFromFile(path, pendingImportPos);
        }

        /// <summary>
        /// The entry is held in shareEntry until the dialog answers; the extension passed is
        /// "srnode".
        /// </summary>
        public void ShareCustomNode(CustomNodeLibrary.Entry entry)
        {
            if (entry == null) return;
            shareEntry = entry;
            FileBrowser.Instance.OnSaveFileComplete += OnShareCustomNodeComplete;
            FileBrowser.Instance.SaveFileAsync("Share", "", entry.name, ".srnode".TrimStart('.'));
        }

        void OnShareCustomNodeComplete(bool selected, string file)
        {
            FileBrowser.Instance.OnSaveFileComplete -= OnShareCustomNodeComplete;
            string path = FileBrowser.Instance.CurrentSaveFile;
            if (string.IsNullOrEmpty(path))
            {
                Debug.Log("[GroupIO] Share cancelled");
                return;
            }
            if (CustomNodeLibrary.Export(shareEntry, path))
                Debug.Log("[GroupIO] Shared " + shareEntry.name + " to " + path);
        }

        /// <summary>
        /// Checks run in order: read-only placement target, file present, JSON parses, ProjectName
        /// set. The import is then started without awaiting, as a plain copy that is not bound to a
        /// definition.
        /// </summary>
        public void ImportGroupFromFile(string path, Vector2 position)
        {
            if (CustomNodeSync.IsReadOnly(edgeManager.PlacementProject))
            {
                Debug.LogWarning("[CustomNode] Custom Node の中にはグループを取り込めない: " + path);
                return;
            }
            if (string.IsNullOrEmpty(path) || !File.Exists(path))
            {
                Debug.LogWarning("[GroupIO] Import failed: file not found " + path);
                return;
            }
            NodeProjectInformation tree;
            try
            {
                tree = JsonUtility.FromJson<NodeProjectInformation>(File.ReadAllText(path));
            }
            catch (Exception e)
            {
                Debug.LogError($"[GroupIO] Import failed: unreadable {path}\n{e}");
                return;
            }
            if (tree == null || tree.ProjectName == null)
            {
                Debug.LogWarning("[GroupIO] Import failed: not a group file " + path);
                return;
            }
            ImportGroupIntoActiveAsync(tree, position, null, null, null).Forget();
        }

        public void PlaceCustomNode(string definitionId, Vector2 position)
        {
            PlaceCustomNodeAsync(definitionId, position).Forget();
        }

        /// <summary>
        /// Returns null when the placement target is read-only, the definition is unknown or its
        /// graph cannot be read; otherwise imports it as an instance bound to the definition, with
        /// a stamp of its JSON.
        /// </summary>
        public async UniTask<GroupModule> PlaceCustomNodeAsync(string definitionId, Vector2 position)
        {
            if (CustomNodeSync.IsReadOnly(edgeManager.PlacementProject))
            {
                Debug.LogWarning("[CustomNode] Custom Node の中にはノードを足せない");
                return null;
            }
            var entry = CustomNodeLibrary.Find(definitionId);
            if (entry == null)
            {
                Debug.LogWarning("[CustomNode] 定義が見つからないので置けない: " + definitionId);
                return null;
            }
            if (!CustomNodeLibrary.TryReadGraph(entry, out var json, out var tree)) return null;
            return await ImportGroupIntoActiveAsync(tree, position, entry.id, entry.name, CustomNodeSync.Stamp(json));
        }

        // ツリーを新しい GroupModule としてアクティブプロジェクトへ取り込む。
        // UI 状態（窓位置・固定）は捨て、親の中に箱として収める。
        async UniTask<GroupModule> ImportGroupIntoActiveAsync(
            NodeProjectInformation tree, Vector2 position,
            string definitionId, string definitionName, string definitionStamp)
        {
            bool asInstance = !string.IsNullOrEmpty(definitionId);
            var target = projectManager.ActiveProject;
            if (target == null)
            {
                Debug.LogWarning("[GroupIO] Import failed: no active project");
                return null;
            }
            // グラフを置き換える操作なので、履歴処理や他のグループ操作が終わり排他を取れるまで待つ
            while (true)
            {
                if (GraphHistory.instance != null && GraphHistory.instance.IsBusy)
                    await UniTask.Yield();
                else if (GroupSelectionCommand.TryBeginExclusive())
                    break;
                else
                    await UniTask.Yield();
            }
            var blockers = GroupSelectionCommand.ShowInputBlockers(edgeManager, "Importing…");
            try
            {
                // The target project can be deleted during the wait, so its presence is checked
                // again.
                if (!projectManager.Projects.Contains(target))
                {
                    Debug.LogWarning("[GroupIO] Import cancelled: target project was removed while waiting");
                    return null;
                }
                if (projectManager.ActiveProject != target) projectManager.SetActiveProject(target);

                // Plain imports get fresh guids only when a guid collides with a module in any
                // open project; the map is applied to the JSON text and parsed back. Instance
                // imports are instead always remapped against the new group's guid below.
                if (!asInstance && TreeGuidsCollide(tree))
                {
                    var freshMap = BuildFreshGuidMap(tree);
                    tree = JsonUtility.FromJson<NodeProjectInformation>(
                        ApplyGuidMap(JsonUtility.ToJson(tree), freshMap));
                    Debug.Log("[GroupIO] Imported group had guid collisions → remapped");
                }

                var data = ModuleFactory.instance?.CreateModuleFromID("Group", position, null);
                var group = data as GroupModule;
                if (group == null)
                {
                    Debug.LogWarning("[GroupIO] Import failed: could not create GroupModule");
                    return null;
                }
                // The position is set both on the node and on its data, so both the display and
                // the next save agree.
                group.GeneratedNode?.SetPosition(position);
                if (group.moduleData != null) group.moduleData.position = position;
                if (asInstance)
                {
                    tree = CustomNodeSync.Remap(tree, group.moduleData.guidStr);
                    group.BindDefinition(definitionId, definitionName, definitionStamp);
                }
                await RestoreGroupChild(group, target, tree);
                await UniTask.Yield();
                GenericNode.PlaceCentered(group, position);
                Debug.Log("[GroupIO] Imported group '" + tree.ProjectName + "'");
                return group;
            }
            finally
            {
                GroupSelectionCommand.EndExclusive();
                foreach (var blocker in blockers)
                    blocker.RemoveFromHierarchy();
            }
        }

        /// <summary>
        /// True as soon as one tree guid matches a module guid in any open project; a tree with no
        /// guids never collides.
        /// </summary>
        bool TreeGuidsCollide(NodeProjectInformation tree)
        {
            var treeGuids = new HashSet<string>();
            CollectNodeGuids(tree, treeGuids);
            if (treeGuids.Count == 0) return false;
            foreach (var proj in projectManager.Projects)
                foreach (var m in proj.modules)
                    if (m != null && m.moduleData != null && treeGuids.Contains(m.moduleData.guidStr))
                        return true;
            return false;
        }

        //====================================================
        NodeProjectInformation SerializeProject()
        {
            var projectData = new NodeProjectInformation();
            projectData.version = 2; // v2（入れ子ツリー形式）
            projectData.ProjectName = currentProjectName;
            projectData.NodeProjectVersion = NodeProjectVersion.n_b0_1_0;

            var moduleDataList = new List<String>();
            if (NodeRegistry.instance != null)
            {
                foreach (var node in NodeRegistry.instance.GetAllBehaviours())
                {
                    if (node is Module m)
                    {
                        var data = m.GetModuleData();
                        string raw = (m as MissingNodeModule)?.GetOriginalJsonForSave();
                        moduleDataList.Add(raw ?? JsonUtility.ToJson(data));
                    }
                }
            }
            projectData.ModuleDataJsonList = moduleDataList;

            if (connectionManager != null)
            {
                projectData.edges = connectionManager.GetEdgeSaveData();
            }

            projectData.controlPanels = new List<ControlPanelData>();
            foreach (var kvp in controlPanels)
            {
                var panelData = kvp.Value.SerializeState();
                projectData.controlPanels.Add(panelData);
            }

            projectData.widgetPanels = new List<WidgetPanelData>();
            foreach (var kvp in widgetPanels)
            {
                projectData.widgetPanels.Add(kvp.Value.SerializeState());
            }

            Debug.Log($"[NodeProjectSerializer] Saved {moduleDataList.Count} nodes, {projectData.edges.Count} edges");
            return projectData;
        }

        /// <summary>
        /// The handler is attached before the dialog opens; the file name defaults to the current
        /// project name with the "node" extension.
        /// </summary>
        void SaveProjectToFile(string json)
        {
            FileBrowser.Instance.OnSaveFileComplete += OnSaveFileComplete;
            resultJson = json;
            FileBrowser.Instance.SaveFileAsync("Save Project", "", currentProjectName, "node");
        }

        /// <summary>
        /// On success the project name becomes the chosen file's name without extension; the
        /// handler is detached in both branches.
        /// </summary>
        void OnSaveFileComplete(bool selected, string file)
        {
            string path = FileBrowser.Instance.CurrentSaveFile;
            if (string.IsNullOrEmpty(path))
            {
                Debug.Log("[NodeProjectSerializer] Save cancelled");
                FileBrowser.Instance.OnSaveFileComplete -= OnSaveFileComplete;
                return;
            }
            File.WriteAllText(path, resultJson);
            Debug.Log("[NodeProjectSerializer] Saved to " + path);
            SetProjectName(Path.GetFileNameWithoutExtension(path));
            FileBrowser.Instance.OnSaveFileComplete -= OnSaveFileComplete;
        }

        void LoadProjectFromFile()
        {
            FileBrowser.Instance.OnOpenFilesComplete += OnOpenFilesComplete;
            FileBrowser.Instance.OpenSingleFileAsync("Open Project", "", "", "node");
        }

        /// <summary>
        /// The file name is applied to the project right away and passed again to the restore,
        /// which renames the top-level project once more.
        /// </summary>
        void OnOpenFilesComplete(bool selected, string singleFile, string[] files)
        {
            FileBrowser.Instance.OnOpenFilesComplete -= OnOpenFilesComplete;
            string path = FileBrowser.Instance.CurrentOpenSingleFile;
            if (string.IsNullOrEmpty(path))
            {
                Debug.Log("[NodeProjectSerializer] Load cancelled");
                return;
            }

            var json = File.ReadAllText(path);
            var projectData = JsonUtility.FromJson<NodeProjectInformation>(json);
            SetProjectName(Path.GetFileNameWithoutExtension(path));
            Debug.Log("[NodeProjectSerializer] Loading project: " + currentProjectName);

            string fileProjectName = Path.GetFileNameWithoutExtension(path);
            LoadProjectAsync(projectData, fileProjectName).Forget();
        }
        /// <summary>
        /// Waits until no group operation is running, shows a loading dialog and clears every
        /// panel, both in the managers and in the local dictionaries, before restoring. A fatal
        /// exception is logged and the dialog is hidden in every case.
        /// </summary>
        async UniTask LoadProjectAsync(NodeProjectInformation projectData, string projectName)
        {
            // グループ操作の実行中は終わるまで待つ
            while (GroupSelectionCommand.IsRunning)
                await UniTask.Yield();
            DialogManager.ShowLoading("Loading project");
            try
            {
                // Clear existing panels before loading new project
                controlPanelManager?.ClearAllPanels();
                controlPanels.Clear();
                widgetPanelManager?.ClearAllPanels();
                widgetPanels.Clear();

                await RestoreProjectAsync(projectData, projectName);
            }
            catch (Exception e)
            {
                // 致命的な読み込みエラーはログに出す
                Debug.LogError($"[Restore] Fatal load error: {e}");
            }
            finally
            {
                DialogManager.HideLoading();
            }
        }

        //====================================================
        public void SetControlPanelManager(SymeVex.ModularSystemV2.ControlPanelManager manager)
        {
            controlPanelManager = manager;
            Debug.Log("[NodeProjectSerializer] ControlPanelManager set");
        }

        /// <summary>
        /// Registering an ID that already exists replaces the earlier panel.
        /// </summary>
        public void RegisterControlPanel(string panelID, SymeVex.ModularSystemV2.ControlPanel panel)
        {
            controlPanels[panelID] = panel;
            Debug.Log("[NodeProjectSerializer] Registered ControlPanel: " + panelID);
        }

        /// <summary>
        /// Removing an unknown ID does nothing.
        /// </summary>
        public void UnregisterControlPanel(string panelID)
        {
            controlPanels.Remove(panelID);
        }

        public void SetWidgetPanelManager(SymeVex.ModularSystemV2.WidgetPanelManager manager)
        {
            widgetPanelManager = manager;
        }

        public void RegisterWidgetPanel(string panelID, SymeVex.ModularSystemV2.WidgetPanel panel)
        {
            widgetPanels[panelID] = panel;
        }

        public void UnregisterWidgetPanel(string panelID)
        {
            widgetPanels.Remove(panelID);
        }
    }
}
