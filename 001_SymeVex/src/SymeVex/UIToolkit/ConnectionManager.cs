/*
 * Keeps the edges of a node graph: it builds, checks, removes, saves and reloads connections
 * between ports, and carries values along each one. A drag on a port draws a temporary line. A
 * drop near another port goes through TryCreateValidatedConnection. That method orders the ports
 * with CanConnect, frees a full single-slot port, then runs CreateConnection, which builds the
 * line, hit box and mute toggle, subscribes the data flow and adds the edge to the project.
 * Loading takes the same path through TryConnectEdge and CreateConnectionPublic, then puts back
 * the saved mute MIDI mappings. Muting drops an edge's data subscription and unmuting makes a new
 * one. A right-click menu starts a move mode that re-attaches every edge of one port to another
 * port.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SymeVex.Localization;
using SymeVex.ModularSystemV2;
using UniRx;
using UnityEngine;
using UnityEngine.UIElements;

namespace SymeVex.UIToolkit
{
    /// <summary>
    /// Creation, validation, cycle checks and the fallback in RemoveConnection read the project
    /// list through CurrentProject, which a pinned project can override. Dragging, line updates,
    /// saving, occlusion tests and move mode always use the manager's ActiveProject.
    /// </summary>
    public class ConnectionManager
    {
        /// <summary>
        /// Supplies ActiveProject and the full Projects list. FindOwningProject and FindConnection
        /// search every project, not only the active one.
        /// </summary>
        private NodeProjectManager projectManager;

        /// <summary>
        /// The set of drop targets for FindPortAtPosition. SubscribeToAllPorts replaces it
        /// wholesale, so a port created after the last call is neither subscribed nor found on
        /// drop.
        /// </summary>
        private List<Port> ports = new List<Port>();
        /// <summary>
        /// Tracks mute-toggle MIDI registrations keyed by edge target id, so created/
        /// deleted mappings can be mirrored back onto the edge's serialized mapping
        /// list.
        /// </summary>
        private readonly Dictionary<string, EdgeConnection> edgeMuteMidiTargets = new();
        /// <summary>
        /// Set once, so MidiMappingManager gets exactly one subscription to each of its created and
        /// deleted events, however many edges register.
        /// </summary>
        private bool edgeMuteMidiHooked;

        /// <summary>
        /// The rubber-band line shown during a port drag. It is null whenever no drag is in
        /// progress.
        /// </summary>
        private ConnectionLine tempLine;
        /// <summary>
        /// Set at drag start and cleared at drag end. OnPortDragging moves the temporary line only
        /// for this port.
        /// </summary>
        private Port draggedPort;
        /// <summary>
        /// When non-null, CurrentProject returns this project instead of the manager's active
        /// project.
        /// </summary>
        private NodeProject pinnedProject;
        /// <summary>
        /// Grows port rectangles for drop hits and node rectangles for occlusion by 12 units on
        /// every side. For example, a port spanning x 100 to 116 catches drops from x 88 to 128.
        /// </summary>
        private const float PortDropSlop = 12f;

        // 移動モード:
        // ポート右クリック→「Move all edges」で、source の接続ケーブルを非表示にして
        // マウスに追従するゴースト線にし、別ポート上のクリックで source 側端点をそのポートへ付け替える。
        // それ以外のクリックで終了すると表示が元に戻る。
        private Port moveModeSourcePort;
        /// <summary>
        /// Snapshot of the source port's edges taken when move mode starts. CompleteMoveEdges and
        /// CancelMoveEdges both work from it.
        /// </summary>
        private readonly List<EdgeConnection> moveModeEdges = new List<EdgeConnection>();
        /// <summary>
        /// Each ghost line is paired with the end of its edge that stays fixed. The ghost is drawn
        /// from that port to the pointer.
        /// </summary>
        private readonly List<(ConnectionLine line, Port other)> moveModeGhosts = new List<(ConnectionLine, Port)>();
        /// <summary>
        /// The panel root that holds the move-mode pointer callbacks. It is kept so CancelMoveEdges
        /// can unregister them from the same element.
        /// </summary>
        private VisualElement moveModeRoot;

        public ConnectionManager(NodeProjectManager projectManager)
        {
            this.projectManager = projectManager;
        }

        #region Initialization
        /// <summary>
        /// Detaches the handlers from the old list before querying again. Calling this repeatedly
        /// therefore leaves each port that is still present with one subscription per event, not
        /// several.
        /// </summary>
        public void SubscribeToAllPorts(VisualElement transformedArea)
        {
            foreach (var port in ports)
            {
                port.OnDragStarted -= OnPortDragStart;
                port.OnDragging -= OnPortDragging;
                port.OnDragEnded -= OnPortDragEnd;
                port.OnRightClicked -= OnPortRightClicked;
            }

            // Finds every Port under transformedArea, at any depth. Ports outside that element are
            // neither drop targets nor draggable through this manager.
            ports = transformedArea.Query<Port>().ToList();

            foreach (var port in ports)
            {
                port.OnDragStarted += OnPortDragStart;
                port.OnDragging += OnPortDragging;
                port.OnDragEnded += OnPortDragEnd;
                port.OnRightClicked += OnPortRightClicked;
            }

            Debug.Log($"[ConnectionManager] Subscribed to {ports.Count} ports");
        }

        /// <summary>
        /// TryConnectEdge checks these in order: node lookup, then port lookup, then validation.
        /// The first failure decides the result.
        /// </summary>
        public enum EdgeConnectResult
        {
            /// <summary>作成に成功した。</summary>
            Connected,
            /// <summary>端点の Guid がスコープに無い。</summary>
            NodeMissing,
            /// <summary>ポート ID / インデックスから特定できなかった。</summary>
            PortMissing,
            /// <summary>有効性チェックではじかれた（方向・型・満杯・サイクル等）。</summary>
            Rejected
        }

        /// <summary>
        /// 保存データ（<paramref name="edgeData"/>）のエッジを、指定スコープ（<paramref name="nodeScope"/>：
        /// Guid → ノードのマップ）の端点どうしで接続し直す。有効性チェック
        /// （<see cref="TryCreateValidatedConnection(Port,Port,out Port,out Port,bool)"/>）を経由するため、
        /// 無効な接続は弾かれ、Mute・MIDI Mute マッピングも載せ直す。
        /// ポート特定はポートに付与された PortID を優先し、無ければ保存時のインデックスにフォールバック。
        /// </summary>
        public EdgeConnectResult TryConnectEdge(
            EdgeSaveData edgeData, IReadOnlyDictionary<string, Node> nodeScope)
        {
            // A null record reports Rejected, not NodeMissing.
            if (edgeData == null)
            {
                return EdgeConnectResult.Rejected;
            }

            // Nodes are looked up only in the scope passed in, never in the global registry. An
            // edge whose end lies outside the scope cannot be rebuilt.
            Node fromNode = ResolveScopedNode(edgeData.fromNodeGUID, nodeScope);
            Node toNode = ResolveScopedNode(edgeData.toNodeGUID, nodeScope);
            if (fromNode == null || toNode == null)
            {
                return EdgeConnectResult.NodeMissing;
            }

            Port fromPort = null;
            Port toPort = null;

            // PortID is preferred. The saved index is a fallback, because indices shift whenever
            // ports are added or reordered.
            if (!string.IsNullOrEmpty(edgeData.fromPortID))
            {
                fromPort = fromNode.FindPort(edgeData.fromPortID);
            }
            if (!string.IsNullOrEmpty(edgeData.toPortID))
            {
                toPort = toNode.FindPort(edgeData.toPortID, false);
            }

            // The index fallback runs only when the ID lookup found nothing and the saved index is
            // non-negative. GetPortIndex writes -1 for a port it could not find, which turns the
            // fallback off. For example, fromPortIndex 2 means the third Output port under the
            // node in query order.
            if (fromPort == null && edgeData.fromPortIndex >= 0)
            {
                fromPort = GetPortByIndex(fromNode, edgeData.fromPortIndex, PortDirection.Output);
            }
            if (toPort == null && edgeData.toPortIndex >= 0)
            {
                toPort = GetPortByIndex(toNode, edgeData.toPortIndex, PortDirection.Input);
            }

            // Either end still unresolved after both ID and index lookup gives PortMissing.
            if (fromPort == null || toPort == null)
            {
                return EdgeConnectResult.PortMissing;
            }

            // This passes through full validation, so a saved edge that now fails the type,
            // capacity or cycle check returns Rejected. The saved muted flag is passed in, so a
            // muted edge is rebuilt without a data subscription.
            if (!CreateConnectionPublic(fromPort, toPort, edgeData.muted))
            {
                return EdgeConnectResult.Rejected;
            }

            // 作成直後のエッジへ保存済みの Mute MIDI マッピングを載せ直す。
            RestoreMuteMidiMappingsFor(fromPort, toPort, edgeData.muteMidiMappings);
            return EdgeConnectResult.Connected;
        }

        /// <summary>
        /// An empty guid or a null scope gives null, which TryConnectEdge turns into NodeMissing.
        /// </summary>
        private static Node ResolveScopedNode(
            string guid, IReadOnlyDictionary<string, Node> nodeScope)
        {
            if (string.IsNullOrEmpty(guid) || nodeScope == null)
            {
                return null;
            }

            return nodeScope.TryGetValue(guid, out Node node) ? node : null;
        }

        /// <summary>
        /// プログラム的にポート間のエッジを作る公開エントリ。
        /// 有効性チェック（方向・型・満杯・サイクル・重複）を経由するため、無効な接続は
        /// UI へのドラッグ&ドロップと同じく拒否される。プロジェクトロード等から呼ぶこと。
        /// </summary>
        public bool CreateConnectionPublic(Port fromPort, Port toPort, bool startMuted = false)
        {
            // Null ends are refused before validation, because CanConnect would otherwise
            // dereference them.
            if (fromPort == null || toPort == null)
            {
                Debug.LogWarning("[ConnectionManager] Cannot create a connection with a null port");
                return false;
            }

            // Every validation failure collapses into this one false result. The specific reason
            // only appears in the log written by CanConnect.
            if (!TryCreateValidatedConnection(fromPort, toPort, startMuted))
            {
                Debug.LogWarning("[ConnectionManager] Programmatic connection rejected by validation");
                return false;
            }

            return true;
        }

        /// <summary>
        /// Tear-down order matters. The MIDI target id is worked out from the ports' current node
        /// ancestors, so UnregisterEdgeMuteMidi has to run while the edge still points at its
        /// ports. The project list is updated last, after the visuals are detached.
        /// </summary>
        public void RemoveConnection(EdgeConnection connection)
        {
            if (connection == null)
            {
                return;
            }

            GraphHistory.NotifyEditActivity();
            connection.Unregister();

            // Disposing MuteSubscription also stops ApplyMute from running for this edge later on.
            connection.DataFlowSubscription?.Dispose();
            connection.MuteSubscription?.Dispose();

            // If no target id can be built, for example because an end has no Module behind it,
            // nothing is unregistered here.
            UnregisterEdgeMuteMidi(connection);

            connection.MuteToggle?.RemoveFromHierarchy();
            connection.DrawLine?.RemoveFromHierarchy();
            connection.HitBox?.RemoveFromHierarchy();
            // Searches every project for the list that holds this edge and falls back to
            // CurrentProject. If both are null, the visuals are already gone and no list is
            // changed.
            NodeProject project = FindOwningProject(connection) ?? CurrentProject;
            if (project == null)
            {
                return;
            }

            project.connections.Remove(connection);
        }

        /// <summary>
        /// エッジが属するプロジェクトを <paramref name="connection"/> 実体で逆引きする。
        /// プロジェクト切替後は、渡されたエッジが現アクティブプロジェクトの
        /// <c>connections</c> に入っていないことがあるため、登録先から取り除く。
        /// </summary>
        private NodeProject FindOwningProject(EdgeConnection connection)
        {
            // Linear search over projects. The first project whose list contains the instance
            // wins, and null entries are skipped.
            if (projectManager?.Projects == null)
            {
                return null;
            }

            foreach (NodeProject p in projectManager.Projects)
            {
                if (p != null && p.connections != null && p.connections.Contains(connection))
                {
                    return p;
                }
            }

            return null;
        }

        public void ClearAllConnections()
        {
            // Only the active project is cleared. Pinned or other projects keep their edges.
            NodeProject activeProject = projectManager.ActiveProject;
            if (activeProject == null)
            {
                return;
            }
            // 削除で connections が変わるため、列挙はコピーで行う。
            foreach (EdgeConnection connection in activeProject.connections.ToList())
            {
                // Each removal goes through RemoveConnection, so subscriptions, MIDI registrations
                // and visuals are all released.
                RemoveConnection(connection);
            }
            Debug.Log("[ConnectionManager] All connections cleared");
        }

        /// <summary>
        /// Converts both port centres from world space into the active project's draw layer. The
        /// line and the hit box get identical points, so clicks match what is drawn, and the mute
        /// toggle is placed from the same pair.
        /// </summary>
        public void UpdateConnectionLine(EdgeConnection connection)
        {
            NodeProject activeProject = projectManager.ActiveProject;
            if (activeProject == null)
            {
                return;
            }
            Vector2 fromWorld = connection.FromPort.GetWorldCenter();
            Vector2 toWorld = connection.ToPort.GetWorldCenter();

            Vector2 fromLocal = activeProject.connectionDrawLayer.WorldToLocal(fromWorld);
            Vector2 toLocal = activeProject.connectionDrawLayer.WorldToLocal(toWorld);

            connection.DrawLine.SetPoints(fromLocal, toLocal);
            connection.HitBox.SetPoints(fromLocal, toLocal);
            connection.UpdateMutePosition(fromLocal, toLocal);
        }

        /// <summary>
        /// Saves only edges whose two ends sit under Module behaviours with moduleData. Any other
        /// edge is skipped without a log entry. Both PortID and the per-direction index are stored,
        /// so loading can fall back when an ID is missing.
        /// </summary>
        public List<EdgeSaveData> GetEdgeSaveData()
        {
            NodeProject activeProject = projectManager.ActiveProject;
            if (activeProject == null)
            {
                return new List<EdgeSaveData>();
            }
            List<EdgeSaveData> edgeSaveDataList = new List<EdgeSaveData>();

            foreach (EdgeConnection connection in activeProject.connections)
            {
                Node fromNode = connection.FromPort.GetFirstAncestorOfType<Node>();
                Node toNode = connection.ToPort.GetFirstAncestorOfType<Node>();

                if (fromNode?.Behaviour is Module fromModule && toNode?.Behaviour is Module toModule
                    && fromModule.moduleData != null && toModule.moduleData != null)
                {
                    // The mapping list is stored as the edge's own list rather than a copy, and as
                    // null when it is empty. TryConnectEdge and RestoreMuteMidiMappingsFor return
                    // early for null.
                    edgeSaveDataList.Add(new EdgeSaveData
                    {
                        fromNodeGUID = fromModule.moduleData.guidStr,
                        fromPortID = connection.FromPort.PortID,
                        toNodeGUID = toModule.moduleData.guidStr,
                        toPortID = connection.ToPort.PortID,
                        fromPortIndex = GetPortIndex(fromNode, connection.FromPort, PortDirection.Output),
                        toPortIndex = GetPortIndex(toNode, connection.ToPort, PortDirection.Input),
                        muted = connection.Muted.Value,
                        muteMidiMappings = (connection.MuteMidiMappings != null && connection.MuteMidiMappings.Count > 0)
                            ? connection.MuteMidiMappings : null
                    });
                }
            }

            Debug.Log($"[ConnectionManager] Saved {edgeSaveDataList.Count} edges");
            return edgeSaveDataList;
        }
        #endregion

        #region Drag Handling
        /// <summary>
        /// Without an active project this returns before draggedPort is set. The later drag end
        /// then only logs a warning.
        /// </summary>
        private void OnPortDragStart(Port port, Vector2 worldPos)
        {
            NodeProject activeProject = projectManager.ActiveProject;
            if (activeProject == null)
            {
                return;
            }
            // Remembered so OnPortDragEnd can tell which port started the drag. The dropped-on
            // port may be of either direction.
            draggedPort = port;

            tempLine = new ConnectionLine();
            // The "emphasized" class sets the temporary line apart from committed edges.
            tempLine.AddToClassList("emphasized");
            activeProject.connectionDrawLayer.Add(tempLine);

            Vector2 fromLocal = activeProject.connectionDrawLayer.WorldToLocal(port.GetWorldCenter());
            Vector2 mouseLocal = activeProject.connectionDrawLayer.WorldToLocal(worldPos);

            tempLine.SetPoints(fromLocal, mouseLocal);

            // Auto-scroll stays on until OnPortDragEnd turns it off.
            EdgeManager.instance?.panZoomManipulator?.EnableAutoScroll();

            Debug.Log("[ConnectionManager] Port drag started");
        }

        /// <summary>
        /// Runs on every pointer move during a drag. It feeds auto-scroll with the pointer in the
        /// event target's local space, then moves the free end of the temporary line.
        /// </summary>
        private void OnPortDragging(Port port, Vector2 worldPos)
        {
            NodeProject activeProject = projectManager.ActiveProject;
            if (activeProject == null)
            {
                return;
            }
            PanZoomManipulator panZoomManipulator = EdgeManager.instance?.panZoomManipulator;
            if (panZoomManipulator != null)
            {
                VisualElement currentTarget = panZoomManipulator.GetEventTarget();
                if (currentTarget != null)
                {
                    Vector2 mouseLocal = currentTarget.WorldToLocal(worldPos);
                    panZoomManipulator.UpdateAutoScroll(mouseLocal);
                }
            }

            // Only the port that started the drag moves the line, so a stray event from another
            // port cannot redraw it.
            if (tempLine != null && draggedPort == port)
            {
                Vector2 fromLocal = activeProject.connectionDrawLayer.WorldToLocal(port.GetWorldCenter());
                Vector2 mouseLocal = activeProject.connectionDrawLayer.WorldToLocal(worldPos);
                tempLine.SetPoints(fromLocal, mouseLocal);
            }
        }

        /// <summary>
        /// ポートのドラッグが別ポート上で離されず終わった時（キャンバス空所で離した時）に発火する。
        /// </summary>
        public event Action<Port, Vector2> OnDragReleasedOnEmpty;

        /// <summary>
        /// Auto-scroll is turned off first, before any early return, so it never stays on after a
        /// drag.
        /// </summary>
        private void OnPortDragEnd(Port port, Vector2 worldPos)
        {
            EdgeManager.instance?.panZoomManipulator?.DisableAutoScroll();
            if (draggedPort == null)
            {
                Debug.LogWarning($"[ConnectionManager] draggedPort is null");
                return;
            }

            // グループ化（GroupSelectionCommand）の実行中はポートドラッグでエッジを足さない。
            // 仮線だけ片付けて終わる。
            if (GroupSelectionCommand.IsRunning)
            {
                // The temporary line is removed and the drag state reset so the next drag starts
                // clean.
                Debug.Log("[ConnectionManager] グループ化中のためポートドラッグの結果を破棄");
                if (tempLine != null)
                {
                    tempLine.RemoveFromHierarchy();
                    tempLine = null;
                }
                draggedPort = null;
                return;
            }

            // An exact hit on a port rectangle wins. Otherwise the nearest port centre within
            // PortDropSlop is chosen.
            Port dropPort = FindPortAtPosition(worldPos);

            // Dropping back on the starting port falls through to cleanup only. No edge is made
            // and no event is raised.
            if (dropPort != null && dropPort != draggedPort)
            {
                // The ports may arrive in either order, because validation works out which one is
                // the output. A full single-slot port loses its old edge before the new one is
                // made.
                if (TryCreateValidatedConnection(draggedPort, dropPort, out Port outputPort, out Port inputPort))
                {
                    Debug.Log($"✓ Connection: {outputPort.DataType.Name} → {inputPort.DataType.Name}");
                }
                else
                {
                    Debug.Log("✗ Cannot connect: validation failed");
                }
            }
            else if (dropPort == null)
            {
                // ポート上で離されなかった = キャンバスの空所。
                // pan ビューポートの外・ミニマップ上で離したときは通知しない。
                VisualElement pannableArea = EdgeManager.instance?.PannableArea;
                // The event fires only for drops inside the pannable area and outside the minimap.
                // If PannableArea is null, it never fires.
                NodeEditorMinimap minimap = EdgeManager.instance?.Minimap;
                bool onMinimap = minimap != null && minimap.worldBound.Contains(worldPos);
                if (pannableArea != null && pannableArea.worldBound.Contains(worldPos) && !onMinimap)
                {
                    OnDragReleasedOnEmpty?.Invoke(draggedPort, worldPos);
                }
            }

            // Cleanup runs on every path past the grouping check, whether or not an edge was made.
            if (tempLine != null)
            {
                tempLine.RemoveFromHierarchy();
                tempLine = null;
            }
            draggedPort = null;
        }
        #endregion
        /// <summary>
        /// Pins the project that CurrentProject returns, until ClearActiveProjectOverride is
        /// called. Edges built while pinned go into the pinned project's layers and list.
        /// </summary>
        public void SetActiveProjectOverride(NodeProject project)
        {
            pinnedProject = project;
        }

        public void ClearActiveProjectOverride()
        {
            pinnedProject = null;
        }

        #region Connection Management
        /// <summary>
        /// The pinned project wins over the manager's active project whenever it is set.
        /// </summary>
        private NodeProject CurrentProject => pinnedProject ?? projectManager.ActiveProject;
        
        /// <summary>
        /// Like UpdateConnectionLine, but uses the given project's draw layer. CreateConnection can
        /// then place an edge in a pinned project that is not the active one.
        /// </summary>
        private void UpdateConnectionLineFor(EdgeConnection connection, NodeProject project)
        {
            if (project == null) return;

            Vector2 fromWorld = connection.FromPort.GetWorldCenter();
            Vector2 toWorld = connection.ToPort.GetWorldCenter();

            Vector2 fromLocal = project.connectionDrawLayer.WorldToLocal(fromWorld);
            Vector2 toLocal = project.connectionDrawLayer.WorldToLocal(toWorld);

            connection.DrawLine.SetPoints(fromLocal, toLocal);
            connection.HitBox.SetPoints(fromLocal, toLocal);
            connection.UpdateMutePosition(fromLocal, toLocal);
        }
        
        /// <summary>
        /// Expects the ports already ordered output then input; TryCreateValidatedConnection passes
        /// them that way. It repeats the duplicate and value checks that CanConnect already ran.
        /// </summary>
        private bool CreateConnection(Port fromPort, Port toPort, bool startMuted = false)
        {
            NodeProject project = CurrentProject;
            if (project == null) return false;
            
            // The duplicate check covers only this project's list and this exact ordered pair.
            EdgeConnection existingConnection = project.connections.FirstOrDefault(c => c.FromPort == fromPort && c.ToPort == toPort);
            if (existingConnection != null)
            {
                Debug.Log("[ConnectionManager] Connection already exists");
                return false;
            }

            // The data subscription needs OnValueChanged on the output side, so an edge without it
            // is refused before any visual is created.
            if (fromPort.Value == null || fromPort.OnValueChanged == null)
            {
                Debug.LogError("[ConnectionManager] fromPort.Value is null!");
                return false;
            }

            // The line is added to the draw layer. RestLayer and FrontLayer name the layers the
            // line uses at rest and when brought to the front.
            ConnectionLine drawLine = new ConnectionLine();
            project.connectionDrawLayer.Add(drawLine);

            // 線の描画レイヤー（通常時・前面）を設定する
            drawLine.RestLayer = project.connectionDrawLayer;
            drawLine.FrontLayer = project.connectionFrontLayer;

            // The hit box lives on its own hit-test layer, apart from the drawn line. The mute
            // toggle is added to that same layer later.
            ConnectionLineHitBox hitBox = new ConnectionLineHitBox();
            // ノードの背後を通るエッジは、ノードに隠れた範囲ではクリック・ホバーを譲る
            hitBox.IsWorldPointOccluded = IsPointInsideAnyNode;
            project.connectionHitTestLayer.Add(hitBox);

            EdgeConnection edgeConnection = new EdgeConnection
            {
                FromPort = fromPort,
                ToPort = toPort,
                DrawLine = drawLine,
                HitBox = hitBox
            };

            // 線をクリック: トグル上なら mute、それ以外は選択（Ctrl で追加選択）
            hitBox.OnClicked += (localPos) =>
            {
                // The toggle itself ignores picking, so a click on it reaches this hit box, and
                // the toggle area is tested here by local position.
                if (hitBox.IsOnToggle(localPos))
                {
                    edgeConnection.Muted.Value = !edgeConnection.Muted.Value;
                }
                else
                {
                    // Control is read through the legacy Input API while the click is handled.
                    // Either Control key makes the selection additive.
                    bool additive = Input.GetKey(KeyCode.LeftControl)
                        || Input.GetKey(KeyCode.RightControl);
                    SelectionManager.instance?.Select(edgeConnection, additive);
                }
            };

            // ポインターが乗っている間は線を強調表示する
            hitBox.RegisterCallback<PointerEnterEvent>(_ => drawLine.PushEmphasis());
            // Push and pop come in pairs, so enter and leave events keep the line's emphasis
            // balanced.
            hitBox.RegisterCallback<PointerLeaveEvent>(_ => drawLine.PopEmphasis());

            // Each edge adds its own handler to both of its ports. The identity check keeps a
            // rejection of another edge on the same port from removing this one.
            fromPort.OnConnectionRejected += (conn) =>
            {
                if (conn == edgeConnection)
                {
                    Debug.Log("[ConnectionManager] Connection rejected by output port");
                    RemoveConnection(edgeConnection);
                }
            };

            toPort.OnConnectionRejected += (conn) =>
            {
                if (conn == edgeConnection)
                {
                    Debug.Log("[ConnectionManager] Connection rejected by input port");
                    RemoveConnection(edgeConnection);
                }
            };

            // ミュート状態で復元する場合は購読前にフラグを立てる
            if (startMuted)
            {
                // Set before SetupMuteToggle subscribes. That subscription skips the current
                // value, so ApplyMute does not run here, and the muted look is applied by hand
                // further down.
                edgeConnection.Muted.Value = true;
            }

            // A muted edge starts with no data subscription. ApplyMute creates one when the edge
            // is later unmuted.
            if (!startMuted)
            {
                SubscribeDataFlow(edgeConnection);
            }

            // Registered and listed before the mute toggle is set up, so the edge already counts
            // as live when its MIDI registration is made.
            edgeConnection.Register();
            project.connections.Add(edgeConnection);
            GraphHistory.NotifyEditActivity();

            // Also registers the mute MIDI target. It has to come before any mapping restore,
            // which looks the edge up by its ports.
            SetupMuteToggle(edgeConnection, project);
            if (startMuted)
            {
                edgeConnection.DrawLine?.SetMuted(true);
            }
            // Positions the line, hit box and toggle at once, so the new edge does not show at the
            // origin before the next layout update.
            UpdateConnectionLineFor(edgeConnection, project);

            // Each end's behaviour is told about the connection, with its own port first and the
            // other port second.
            Node fromNodeNode = fromPort.GetFirstAncestorOfType<Node>();
            Node toNodeNode = toPort.GetFirstAncestorOfType<Node>();

            if (fromNodeNode != null && fromNodeNode.Behaviour != null)
            {
                fromNodeNode.Behaviour.OnPortConnected(fromPort, toPort, edgeConnection);
            }

            if (toNodeNode != null && toNodeNode.Behaviour != null)
            {
                toNodeNode.Behaviour.OnPortConnected(toPort, fromPort, edgeConnection);
            }

            return true;
        }
        
        /// <summary>
        /// The occlusion test for edge hit boxes. A point within PortDropSlop of any node in the
        /// active project counts as covered. For example, a node starting at x 200 covers x 190,
        /// because 190 is at least 188.
        /// </summary>
        private bool IsPointInsideAnyNode(Vector2 worldPos)
        {
            if (projectManager?.ActiveProject?.modules == null)
            {
                return false;
            }

            foreach (Module module in projectManager.ActiveProject.modules)
            {
                Node node = module?.GeneratedNode;
                if (node == null)
                    continue;

                Rect worldRect = node.worldBound;
                if (worldPos.x >= worldRect.xMin - PortDropSlop
                    && worldPos.x <= worldRect.xMax + PortDropSlop
                    && worldPos.y >= worldRect.yMin - PortDropSlop
                    && worldPos.y <= worldRect.yMax + PortDropSlop)
                    return true;
            }

            return false;
        }
        
        /// <summary>
        /// エッジのデータ伝搬購読を解除する。
        /// </summary>
        public void SuspendDataFlow(EdgeConnection edge)
        {
            // A null edge, or one whose data flow is already suspended or muted, is left
            // untouched.
            if (edge?.DataFlowSubscription == null)
            {
                return;
            }
            edge.DataFlowSubscription.Dispose();
            // Clearing the field lets ResumeDataFlow tell that a new subscription is needed.
            edge.DataFlowSubscription = null;
        }

        /// <summary>
        /// 解除したデータ伝搬購読を貼り直す（Mute 中または購読済みなら何もしない）。
        /// </summary>
        public void ResumeDataFlow(EdgeConnection edge)
        {
            if (edge?.FromPort == null || edge.ToPort == null)
            {
                return;
            }
            // A muted edge stays without data flow, and an edge that already has a subscription is
            // not subscribed twice.
            if (edge.Muted.Value || edge.DataFlowSubscription != null)
            {
                return;
            }
            SubscribeDataFlow(edge);
        }

        /// <summary>
        /// Forwards every value of the output port to the input port. The isFirst flag lives in the
        /// closure of this one subscription, so each new subscription after unmuting or resuming
        /// treats its first value as a baseline again.
        /// </summary>
        private void SubscribeDataFlow(EdgeConnection edge)
        {
            Port fromPort = edge.FromPort;
            Port toPort = edge.ToPort;

            // 購読直後の初回配信は、受け側が baseline Sink を実装していれば
            // その初期値として渡す。
            bool isFirst = true;
            // Each value passes in order through three branches: a first-value baseline seed, a
            // Unit event, and otherwise a value write with a cast.
            edge.DataFlowSubscription = fromPort.OnValueChanged
                .Subscribe(data =>
                {
                    if (isFirst)
                    {
                        isFirst = false;

                        // 受け側のラッパーが baseline Sink を実装している場合だけ、
                        // 購読時の初回配信を初期化入力として扱う。
                        if (toPort.Wrapper is IConnectionBaselineSink baselineSink)
                        {
                            // When the cast fails, the raw value is used as the baseline rather
                            // than skipping the seed.
                            object baselineValue = toPort.TryCast(data, out object castValue)
                                ? castValue
                                : data;
                            baselineSink.SeedConnectionBaseline(baselineValue);
                            // The seeded first value is not also written to the port, so a
                            // baseline sink never sees it twice.
                            return;
                        }
                    }

                    // This check comes after the first-value branch, so a first Unit sent to a
                    // baseline sink is seeded, not fired.
                    if (data is UniRx.Unit)
                    {
                        // Unit イベントは値ポートの Value を触らず、イベントとして通知する。
                        toPort.FireEvent(data);
                        return;
                    }

                    // A value that cannot be cast is still written raw rather than dropped.
                    if (toPort.TryCast(data, out object castedData))
                    {
                        // A forced notify makes a repeated equal value propagate downstream as
                        // well.
                        toPort.Value.SetValueAndForceNotify(castedData);
                    }
                    else
                    {
                        toPort.Value.SetValueAndForceNotify(data);
                    }
                });
        }
        
        /// <summary>
        /// Builds a 16 by 16 triangle that UpdateMutePosition places on the line. Picking is
        /// ignored, so clicks fall through to the hit box, which tests the toggle area itself.
        /// </summary>
        private void SetupMuteToggle(EdgeConnection edge, NodeProject project)
        {
            VisualElement muteToggle = new VisualElement();
            muteToggle.style.position = Position.Absolute;
            muteToggle.style.width = 16;
            muteToggle.style.height = 16;
            muteToggle.style.transformOrigin = new StyleTransformOrigin(new TransformOrigin(Length.Percent(50), Length.Percent(50)));
            muteToggle.pickingMode = PickingMode.Ignore;
            muteToggle.tooltip = "Mute / Unmute";

            // 三角形を描く（ミュート中は輪郭のみ、それ以外は塗りつぶし）
            muteToggle.generateVisualContent += ctx =>
            {
                Rect r = ctx.visualElement.contentRect;
                // Drawing is skipped until layout gives the element a real size.
                if (r.width < 1f || r.height < 1f)
                {
                    return;
                }

                Painter2D painter = ctx.painter2D;
                painter.BeginPath();
                // The triangle points right. On a 16-unit box its tip is at (13.12, 8) and its
                // base runs from (3.84, 2.56) to (3.84, 13.44).
                painter.MoveTo(new Vector2(r.width * 0.82f, r.height * 0.5f));
                painter.LineTo(new Vector2(r.width * 0.24f, r.height * 0.16f));
                painter.LineTo(new Vector2(r.width * 0.24f, r.height * 0.84f));
                painter.ClosePath();

                // The mute state is read at draw time. The repaint subscription below triggers a
                // redraw whenever it changes.
                if (edge.Muted.Value)
                {
                    Color c = ConnectionLine.MutedColor;
                    painter.strokeColor = new Color(c.r, c.g, c.b, 0.95f);
                    painter.lineWidth = 1.6f;
                    painter.Stroke();
                }
                else
                {
                    painter.fillColor = new Color(0.92f, 0.93f, 0.96f, 0.98f);
                    painter.Fill();
                }
            };

            // Both subscriptions share one disposable, stored as MuteSubscription and disposed by
            // RemoveConnection.
            CompositeDisposable subs = new CompositeDisposable();
            // This subscription does not skip the current value, so the toggle is painted once
            // right away as well.
            edge.Muted.Subscribe(_ => muteToggle.MarkDirtyRepaint()).AddTo(subs);

            // 購読時の現在値は飛ばし、以降の変化でのみミュートを適用する
            edge.Muted.SkipLatestValueOnSubscribe().Subscribe(m => ApplyMute(edge, m)).AddTo(subs);
            // Must be stored before RegisterEdgeMuteMidi runs, so removal can always release it.
            edge.MuteSubscription = subs;

            project.connectionHitTestLayer.Add(muteToggle);
            // RegisterEdgeMuteMidi returns early while MuteToggle is null, so this assignment must
            // come before that call.
            edge.MuteToggle = muteToggle;

            RegisterEdgeMuteMidi(edge);
        }

        /// <summary>
        /// Searches every project, not only the current one. Within a project the most recently
        /// added matching edge wins, and the first project holding a match is returned.
        /// </summary>
        private EdgeConnection FindConnection(Port fromPort, Port toPort)
        {
            if (projectManager?.Projects == null)
                return null;

            foreach (var project in projectManager.Projects)
            {
                var connection = project.connections?.LastOrDefault(c => c.FromPort == fromPort && c.ToPort == toPort);
                if (connection != null)
                    return connection;
            }
            return null;
        }

        #region Edge Mute MIDI mappings

        /// <summary>
        /// Mute は「押し込んだ瞬間にトグル」する。MIDI の 0→1 立ち上がりごとに
        /// トグルさせるため、押したまま戻した（1→0）時は何もしない。
        /// </summary>
        private static Action<float> MakeEdgeMuteToggleCallback(EdgeConnection edge)
        {
            // Each callback keeps its own high/low state, so every edge registration detects
            // rising edges on its own.
            bool wasHigh = false;
            return v =>
            {
                // Values above 0.5 count as pressed. For example, the input 0, 0.8, 1, 0.2, 0.9
                // toggles twice, at 0.8 and at 0.9.
                bool high = v > 0.5f;
                if (high && !wasHigh)
                {
                    edge.Muted.Value = !edge.Muted.Value;
                }
                wasHigh = high;
            };
        }

        private void RegisterEdgeMuteMidi(EdgeConnection edge)
        {
            // Without a manager or a mute toggle, the edge gets no MIDI target.
            MidiMappingManager manager = MidiMappingManager.instance;
            if (manager == null || edge?.MuteToggle == null)
            {
                return;
            }

            if (!TryGetEdgeMuteTargetId(edge, out string targetId))
            {
                return;
            }

            // Hooks the manager's created and deleted events on the first registration only.
            EnsureEdgeMuteMidiHooked(manager);

            // 保存リストが無ければ空リストを用意してから登録する
            edge.MuteMidiMappings ??= new List<MidiMapping>();

            // The last argument reads edge.MuteMidiMappings each time it is called, so a list
            // assigned later, as the restore does, is seen instead of the one present now.
            manager.Register(
                targetId,
                MakeEdgeMuteToggleCallback(edge),
                edge.MuteToggle,
                () => edge.MuteMidiMappings);

            // A second edge with the same target id replaces the first in this map, so created and
            // deleted mappings then go to the later edge.
            edgeMuteMidiTargets[targetId] = edge;
        }

        /// <summary>
        /// 接続作成後、保存されていた Mute MIDI マッピングを
        /// <paramref name="fromPort"/>→<paramref name="toPort"/> のエッジへ載せ直す。
        /// エッジが見つからない（接続が作成されなかった）場合は警告のみ。
        /// </summary>
        public void RestoreMuteMidiMappingsFor(Port fromPort, Port toPort, List<MidiMapping> mappings)
        {
            // A null or empty saved list leaves the edge's own list as it is.
            if (mappings == null || mappings.Count == 0)
            {
                return;
            }

            // The lookup runs over every project, keyed on the exact ordered port pair.
            EdgeConnection edge = FindConnection(fromPort, toPort);
            if (edge == null)
            {
                Debug.LogWarning("[ConnectionManager] Mute マッピングの載せ直し先エッジが見つからない（接続作成に失敗している可能性）");
                return;
            }

            // Copying keeps the edge from sharing the list passed in, such as a list inside saved
            // data.
            edge.MuteMidiMappings = new List<MidiMapping>(mappings);
            // Only adds mappings to the manager. If that raises OnMappingCreated, the signal-key
            // check there keeps the edge's list free of duplicates.
            RestoreEdgeMuteMidiMappings(edge);
        }

        /// <summary>
        /// エッジの保存済みマッピングをマネージャーへ載せ直す。
        /// </summary>
        private void RestoreEdgeMuteMidiMappings(EdgeConnection edge)
        {
            MidiMappingManager manager = MidiMappingManager.instance;
            if (manager == null || edge?.MuteMidiMappings == null)
            {
                return;
            }

            if (!TryGetEdgeMuteTargetId(edge, out string targetId))
            {
                return;
            }

            foreach (MidiMapping mapping in edge.MuteMidiMappings)
            {
                // Null entries in the saved list are skipped rather than passed to the manager.
                if (mapping != null)
                {
                    manager.AddMapping(targetId, mapping);
                }
            }
        }

        /// <summary>
        /// Builds "edge:" plus the source module guid and port ID, then the target module guid and
        /// port ID, plus ":mute". For example, guids A and B with ports out and in give
        /// edge:A:out:B:in:mute. Saved guids and port IDs go into it, so the same edge gets the
        /// same id after a reload.
        /// </summary>
        private bool TryGetEdgeMuteTargetId(EdgeConnection edge, out string targetId)
        {
            targetId = null;
            if (edge?.FromPort == null || edge.ToPort == null)
            {
                return false;
            }

            Node fromNode = edge.FromPort.GetFirstAncestorOfType<Node>();
            Node toNode = edge.ToPort.GetFirstAncestorOfType<Node>();
            // Both ends must sit under a Module with moduleData. Otherwise no id exists and the
            // edge has no MIDI target.
            if (fromNode?.Behaviour is not Module fromModule || toNode?.Behaviour is not Module toModule)
            {
                return false;
            }

            if (fromModule.moduleData == null || toModule.moduleData == null)
            {
                return false;
            }

            targetId = $"edge:{fromModule.moduleData.guidStr}:{edge.FromPort.PortID}" +
                       $":{toModule.moduleData.guidStr}:{edge.ToPort.PortID}:mute";
            return true;
        }

        private void UnregisterEdgeMuteMidi(EdgeConnection edge)
        {
            MidiMappingManager manager = MidiMappingManager.instance;
            if (manager == null)
            {
                return;
            }

            if (!TryGetEdgeMuteTargetId(edge, out string targetId))
            {
                return;
            }

            // The manager registration goes first, then the local map entry that routes mapping
            // events to this edge.
            manager.Unregister(targetId);
            edgeMuteMidiTargets.Remove(targetId);
        }

        private void EnsureEdgeMuteMidiHooked(MidiMappingManager manager)
        {
            if (edgeMuteMidiHooked)
            {
                return;
            }
            // Set before subscribing, so a call made during subscription cannot hook the events a
            // second time.
            edgeMuteMidiHooked = true;
            manager.OnMappingCreated += OnEdgeMuteMidiCreated;
            manager.OnMappingDeleted += OnEdgeMuteMidiDeleted;
        }

        private void OnEdgeMuteMidiCreated(string targetId, MidiMapping mapping)
        {
            // The manager raises this for every target, so ids without the "edge:" prefix are
            // ignored.
            if (targetId == null || !targetId.StartsWith("edge:"))
            {
                return;
            }
            // Only edges registered through this manager are found. A mapping whose signal key is
            // already in the edge's list is not added again.
            if (edgeMuteMidiTargets.TryGetValue(targetId, out EdgeConnection edge) && edge != null)
            {
                edge.MuteMidiMappings ??= new List<MidiMapping>();
                string key = MidiMappingManager.GetSignalKey(mapping);
                if (!edge.MuteMidiMappings.Exists(m => MidiMappingManager.GetSignalKey(m) == key))
                {
                    edge.MuteMidiMappings.Add(mapping);
                }
            }
        }

        /// <summary>
        /// Removes every stored mapping that shares the deleted mapping's signal key, not only the
        /// same instance.
        /// </summary>
        private void OnEdgeMuteMidiDeleted(string targetId, MidiMapping mapping)
        {
            if (targetId == null || !targetId.StartsWith("edge:"))
            {
                return;
            }
            if (edgeMuteMidiTargets.TryGetValue(targetId, out EdgeConnection edge) && edge?.MuteMidiMappings != null)
            {
                string key = MidiMappingManager.GetSignalKey(mapping);
                edge.MuteMidiMappings.RemoveAll(m => MidiMappingManager.GetSignalKey(m) == key);
            }
        }
        #endregion

        /// <summary>
        /// Runs on each change of Muted after the first. Muting refreshes the active-connection
        /// counts before the subscription is dropped. Unmuting creates a new subscription first and
        /// refreshes after, so the counts are updated while the edge is live.
        /// </summary>
        private void ApplyMute(EdgeConnection edge, bool muted)
        {
            if (edge == null)
            {
                return;
            }
            if (muted)
            {
                edge.RefreshActiveConnectionCounts();
                edge.DataFlowSubscription?.Dispose();
                edge.DataFlowSubscription = null;
                edge.DrawLine?.SetMuted(true);
            }
            else
            {
                // A new subscription starts with isFirst set again, so a baseline sink is seeded
                // once more on unmute.
                SubscribeDataFlow(edge);
                edge.RefreshActiveConnectionCounts();
                edge.DrawLine?.SetMuted(false);
            }

        }
        #endregion

        #region Validation
        private bool TryCreateValidatedConnection(Port fromPort, Port toPort, bool startMuted = false)
        {
            return TryCreateValidatedConnection(fromPort, toPort, out _, out _, startMuted);
        }

        /// <summary>
        /// CanConnect orders the ports into output and input. Full single-slot ports are then
        /// freed, and only then is the edge created in output-to-input order.
        /// </summary>
        private bool TryCreateValidatedConnection(Port fromPort, Port toPort,
            out Port outputPort, out Port inputPort, bool startMuted = false)
        {
            if (!CanConnect(fromPort, toPort, out outputPort, out inputPort))
            {
                return false;
            }

            // The input side is freed first, then the output side. Each call removes at most one
            // edge.
            ReplaceConnectionAtCapacity(inputPort);
            ReplaceConnectionAtCapacity(outputPort);

            return CreateConnection(outputPort, inputPort, startMuted);
        }

        /// <summary>
        /// Only a full port with exactly one slot loses its existing edge. Ports with more slots
        /// that are full are refused in CanConnect instead.
        /// </summary>
        private void ReplaceConnectionAtCapacity(Port port)
        {
            if (port.MaxConnections == 1 && !port.CanAcceptMoreConnections)
            {
                RemoveConnection(port.Connections[0]);
            }
        }

        /// <summary>
        /// 二つのポートがエッジで繋げられるかを調べる（UI の見た目を触らない判定）。
        /// </summary>
        public bool CanConnect(Port a, Port b)
        {
            // The public check runs the same rules as edge creation but discards the ordered
            // ports.
            return CanConnect(a, b, out _, out _);
        }

        /// <summary>
        /// Checks run in order: same port, same node, direction, project, duplicate, value
        /// availability, type, capacity and cycle. The first failure decides the result.
        /// </summary>
        private bool CanConnect(Port fromPort, Port toPort, out Port outputPort, out Port inputPort)
        {
            outputPort = null;
            inputPort = null;

            if (fromPort == toPort)
            {
                Debug.LogWarning("[ConnectionManager] Cannot connect port to itself");
                return false;
            }

            Node fromNode = fromPort.GetFirstAncestorOfType<Node>();
            Node toNode = toPort.GetFirstAncestorOfType<Node>();

            // Two ports without any Node ancestor both give null, compare equal here and are
            // refused.
            if (fromNode == toNode)
            {
                Debug.LogWarning("[ConnectionManager] Cannot connect ports on the same node");
                return false;
            }

            // Either argument order is accepted. Exactly one port must be an output and the other
            // an input.
            if (fromPort.Direction == PortDirection.Output && toPort.Direction == PortDirection.Input)
            {
                outputPort = fromPort;
                inputPort = toPort;
            }
            else if (fromPort.Direction == PortDirection.Input && toPort.Direction == PortDirection.Output)
            {
                outputPort = toPort;
                inputPort = fromPort;
            }
            else
            {
                Debug.LogWarning($"[ConnectionManager] Invalid direction: {fromPort.Direction} and {toPort.Direction}");
                return false;
            }

            NodeProject project = CurrentProject;
            if (project == null)
            {
                Debug.LogWarning("[ConnectionManager] No active project");
                return false;
            }

            // Copied into locals, because C# does not allow out parameters to be used inside a
            // lambda.
            Port existingOutputPort = outputPort;
            Port existingInputPort = inputPort;
            bool connectionExists = project.connections.Any(connection =>
                connection.FromPort == existingOutputPort && connection.ToPort == existingInputPort);
            if (connectionExists)
            {
                Debug.Log("[ConnectionManager] Connection already exists");
                return false;
            }

            if (outputPort.Value == null || outputPort.OnValueChanged == null)
            {
                Debug.LogError("[ConnectionManager] Output port value is unavailable");
                return false;
            }

            // The output's data type is tested against the input port itself, through
            // PortTypeSystem.
            if (!CanCastType(outputPort.DataType, inputPort))
            {
                Debug.LogWarning($"[ConnectionManager] Type mismatch: {outputPort.DataType.Name} → {inputPort.DataType.Name}");
                return false;
            }

            // A full port passes only when it has exactly one slot, and that old edge is replaced
            // later. For example, an input limited to 2 with 2 edges is refused, while one limited
            // to 1 with 1 edge is accepted.
            if (!inputPort.CanAcceptMoreConnections && inputPort.MaxConnections != 1)
            {
                Debug.LogWarning($"[ConnectionManager] Input port at max connections ({inputPort.MaxConnections})");
                return false;
            }

            if (!outputPort.CanAcceptMoreConnections && outputPort.MaxConnections != 1)
            {
                Debug.LogWarning($"[ConnectionManager] Output port at max connections ({outputPort.MaxConnections})");
                return false;
            }
            // 閉路判定は出力側ノード→入力側ノードの向きで行う
            Node outputNode = outputPort == fromPort ? fromNode : toNode;
            Node inputNode = outputPort == fromPort ? toNode : fromNode;
            // The ordered nodes are passed, so the search runs forward from the input node back
            // toward the output node.
            if (WouldCreateCycle(outputNode, inputNode))
            {
                Debug.LogWarning("[ConnectionManager] Connection would create a cycle");
                return false;
            }

            return true;
        }

        private bool CanCastType(Type sourceType, Port targetPort)
        {
            return PortTypeSystem.CanCast(sourceType, targetPort);
        }
        
        /// <summary>
        /// Adding output to input closes a loop exactly when output is already reachable from
        /// input. With an edge A→B present, linking B to A searches from A, reaches B and reports a
        /// cycle.
        /// </summary>
        private bool WouldCreateCycle(Node fromNode, Node toNode)
        {
            NodeProject project = CurrentProject;
            if (project == null)
            {
                return false;
            }
            
            if (fromNode == null || toNode == null)
            {
                return false;
            }

            // 有向グラフで toNode から到達できるノードの集合を BFS で列挙し、
            // fromNode が含まれるかを確認する。
            HashSet<Node> visited = new HashSet<Node>();
            Queue<Node> queue = new Queue<Node>();
            queue.Enqueue(toNode);
            visited.Add(toNode);

            while (queue.Count > 0)
            {
                Node current = queue.Dequeue();
                if (current == fromNode)
                {
                    return true;
                }

                // Each dequeued node scans every connection, so the cost grows with nodes times
                // edges. Connections whose target has no Node ancestor are not followed.
                foreach (EdgeConnection connection in project.connections)
                {
                    if (connection.FromPort.GetFirstAncestorOfType<Node>() != current)
                    {
                        continue;
                    }
                    Node neighbor = connection.ToPort.GetFirstAncestorOfType<Node>();
                    if (neighbor != null && !visited.Contains(neighbor))
                    {
                        visited.Add(neighbor);
                        queue.Enqueue(neighbor);
                    }
                }
            }

            return false;
        }
        #endregion

        #region Utility Methods
        /// <summary>
        /// Walks the subscribed ports in order. The first port whose own rectangle contains the
        /// point is returned at once; otherwise the nearest centre among the widened rectangles
        /// wins. For a 16-unit port at (100, 100), a point at (120, 108) is inside the widened area
        /// at squared distance 144.
        /// </summary>
        private Port FindPortAtPosition(Vector2 worldPos, Port exclude = null)
        {
            Port nearestPort = null;
            float nearestDistance = float.MaxValue;

            foreach (var port in ports)
            {
                // Move mode passes its source port here, so a click on that port cannot count as a
                // target.
                if (port == exclude) continue;

                Rect portWorldRect = port.worldBound;

                if (portWorldRect.Contains(worldPos))
                {
                    return port;
                }

                Rect expandedRect = new Rect(
                    portWorldRect.x - PortDropSlop,
                    portWorldRect.y - PortDropSlop,
                    portWorldRect.width + PortDropSlop * 2,
                    portWorldRect.height + PortDropSlop * 2
                );

                if (expandedRect.Contains(worldPos))
                {
                    // Squared distance ranks the candidates in the same order as real distance,
                    // without the square root.
                    float distance = (worldPos - portWorldRect.center).sqrMagnitude;
                    if (distance < nearestDistance)
                    {
                        nearestDistance = distance;
                        nearestPort = port;
                    }
                }
            }

            return nearestPort;
        }

        /// <summary>
        /// ポート右クリック: 「Move all edges」メニューを出す。
        /// 項目はポートの現在の接続数で決める。
        /// </summary>
        private void OnPortRightClicked(Port port, Vector2 worldPos)
        {
            // 移動モード中の右クリックは移動を取り消す
            if (moveModeSourcePort != null)
            {
                // A right-click on a port during move mode only ends the move; no menu opens.
                CancelMoveEdges();
                return;
            }

            var menu = new GenericDropdownMenu();
            int connectionCount = port.Connections.Count;
            if (connectionCount > 0)
            {
                // The label is passed through Loc.T with the current count.
                menu.AddItem(Loc.T("Move all edges ({0})", new object[] { connectionCount }), false, () => BeginMoveEdges(port));
            }
            else
            {
                menu.AddDisabledItem(Loc.T("No edges to move"), false);
            }

            // 表示先は pan ビューポート（無ければポート）
            VisualElement menuParent = EdgeManager.instance?.PannableArea ?? (VisualElement)port;
            // A zero-size rectangle at the pointer anchors the menu at the click point.
            menu.DropDown(new Rect(worldPos, Vector2.zero), menuParent, false);
        }

        /// <summary>
        /// 移動モードを開始: source の接続ケーブルを非表示にしてゴースト線を作り、
        /// パネルのルートでポインター移動・押下を TrickleDown で受け取る。
        /// </summary>
        private void BeginMoveEdges(Port sourcePort)
        {
            // A port without edges cannot start move mode.
            if (sourcePort == null || sourcePort.Connections.Count == 0)
            {
                return;
            }

            // Ends any earlier move first, so its ghosts are removed and its hidden lines shown
            // again before the new state is filled in.
            CancelMoveEdges();
            moveModeSourcePort = sourcePort;

            NodeProject project = projectManager.ActiveProject;
            // Iterates over a copy, so a change to the port's list during the loop does not break
            // the enumeration.
            foreach (EdgeConnection edge in sourcePort.Connections.ToList())
            {
                Port otherPort = edge.FromPort == sourcePort ? edge.ToPort : edge.FromPort;
                if (otherPort == null)
                {
                    continue;
                }

                // Edges are recorded even when no ghost can be drawn for lack of a project, so
                // cancelling still restores their display.
                moveModeEdges.Add(edge);

                // 元のケーブルと Mute トグルは非表示にするだけで、取消時に元に戻せるようにする
                if (edge.DrawLine != null)
                {
                    edge.DrawLine.style.display = DisplayStyle.None;
                }
                if (edge.MuteToggle != null)
                {
                    edge.MuteToggle.style.display = DisplayStyle.None;
                }

                if (project != null)
                {
                    ConnectionLine ghost = new ConnectionLine();
                    project.connectionDrawLayer.Add(ghost);
                    Vector2 anchorLocal = project.connectionDrawLayer.WorldToLocal(otherPort.GetWorldCenter());
                    // The ghost starts at zero length on its fixed end and follows the pointer
                    // from the first move event.
                    ghost.SetPoints(anchorLocal, anchorLocal);
                    moveModeGhosts.Add((ghost, otherPort));
                }
            }

            // Callbacks go on the panel root in the trickle-down phase, so the root sees each
            // pointer event before the element under the pointer does.
            moveModeRoot = sourcePort.panel?.visualTree;
            if (moveModeRoot != null)
            {
                moveModeRoot.RegisterCallback<PointerMoveEvent>(OnMoveModePointerMove, TrickleDown.TrickleDown);
                moveModeRoot.RegisterCallback<PointerDownEvent>(OnMoveModePointerDown, TrickleDown.TrickleDown);
            }
        }

        /// <summary>
        /// 移動モード: 各ゴースト線の端点をマウス位置へ更新する
        /// </summary>
        private void OnMoveModePointerMove(PointerMoveEvent evt)
        {
            if (moveModeSourcePort == null)
            {
                return;
            }
            NodeProject project = projectManager.ActiveProject;
            if (project == null)
            {
                return;
            }

            // The pointer and each fixed end are both converted into the draw layer on every move,
            // so ghosts stay correct while the view pans.
            Vector2 mouseLocal = project.connectionDrawLayer.WorldToLocal(evt.position);
            foreach ((ConnectionLine ghost, Port other) in moveModeGhosts)
            {
                if (ghost == null || other == null)
                {
                    continue;
                }
                Vector2 anchorLocal = project.connectionDrawLayer.WorldToLocal(other.GetWorldCenter());
                ghost.SetPoints(anchorLocal, mouseLocal);
            }
        }

        /// <summary>
        /// 移動モード: 別ポート上の左クリックで移動を確定する（左クリック以外・空所クリックで取消）
        /// </summary>
        private void OnMoveModePointerDown(PointerDownEvent evt)
        {
            if (moveModeSourcePort == null)
            {
                return;
            }

            // Any button other than the left one cancels move mode.
            if (evt.button != 0)
            {
                CancelMoveEdges();
                return;
            }

            Port dropPort = FindPortAtPosition(evt.position, moveModeSourcePort);
            if (dropPort != null && dropPort != moveModeSourcePort)
            {
                // Stopping propagation during trickle-down keeps the press from going on to the
                // elements under the pointer, including the target port.
                evt.StopPropagation();
                CompleteMoveEdges(dropPort);
            }
            else
            {
                CancelMoveEdges();
            }
        }

        /// <summary>
        /// 各エッジから source 側端点を外し、もう一方を保ったまま target 側へ付け替える。
        /// CanConnect が通ったものだけ付け替え（通らないものは元のまま復元）。
        /// </summary>
        private void CompleteMoveEdges(Port target)
        {
            Port source = moveModeSourcePort;
            if (source == null || target == null)
            {
                CancelMoveEdges();
                return;
            }

            // source と target は同方向（入力→入力 or 出力→出力）でなければならない。
            if (target.Direction != source.Direction)
            {
                Debug.Log("[ConnectionManager] MoveEdges: direction mismatch; canceled");
                CancelMoveEdges();
                return;
            }

            // 元エッジの一覧は移動モード開始時のスナップショットを使う
            int moved = 0;
            foreach (EdgeConnection edge in moveModeEdges)
            {
                // The snapshot end that is not the source stays attached.
                Port other = edge.FromPort == source ? edge.ToPort : edge.FromPort;
                if (other == null)
                {
                    continue;
                }

                // 残す側のポートと target を出力→入力の順に並べる
                Port newOutput;
                Port newInput;
                if (source.Direction == PortDirection.Output)
                {
                    newOutput = target;
                    newInput = other;
                }
                else
                {
                    newOutput = other;
                    newInput = target;
                }

                // Checked while the old edge still exists. An edge that fails is never removed,
                // and CancelMoveEdges shows its line again.
                if (!CanConnect(newOutput, newInput))
                {
                    continue;
                }

                // Read before RemoveConnection, so the new edge can start muted and take over the
                // same mapping list.
                bool startMuted = edge.Muted.Value;
                List<MidiMapping> muteMidiMappings = edge.MuteMidiMappings;

                RemoveConnection(edge);
                if (CreateConnectionPublic(newOutput, newInput, startMuted))
                {
                    moved++;
                    if (muteMidiMappings != null && muteMidiMappings.Count > 0)
                    {
                        // The new edge gets its own copy of the mappings, pushed to the manager
                        // under the new target id.
                        EdgeConnection newEdge = FindConnection(newOutput, newInput);
                        if (newEdge != null)
                        {
                            newEdge.MuteMidiMappings = new List<MidiMapping>(muteMidiMappings);
                            RestoreEdgeMuteMidiMappings(newEdge);
                        }
                    }
                }
            }

            Debug.Log($"[ConnectionManager] MoveEdges: moved {moved}/{moveModeEdges.Count} edges to target port");
            // Ends move mode on both paths, success and failure, restoring display on the snapshot
            // and clearing all move state.
            CancelMoveEdges();
        }

        /// <summary>
        /// 移動モードを終了し、source 側ケーブルの描画を復元する（確定・取消・失敗で呼ばれる）
        /// </summary>
        private void CancelMoveEdges()
        {
            if (moveModeRoot != null)
            {
                // Unregistering needs the same trickle-down phase that was used to register the
                // callbacks.
                moveModeRoot.UnregisterCallback<PointerMoveEvent>(OnMoveModePointerMove, TrickleDown.TrickleDown);
                moveModeRoot.UnregisterCallback<PointerDownEvent>(OnMoveModePointerDown, TrickleDown.TrickleDown);
                moveModeRoot = null;
            }

            foreach ((ConnectionLine ghost, Port _) in moveModeGhosts)
            {
                ghost?.RemoveFromHierarchy();
            }
            moveModeGhosts.Clear();

            foreach (EdgeConnection edge in moveModeEdges)
            {
                if (edge?.DrawLine != null)
                {
                    // Flex brings back the lines of edges that were not moved.
                    edge.DrawLine.style.display = DisplayStyle.Flex;
                }
                if (edge?.MuteToggle != null)
                {
                    edge.MuteToggle.style.display = DisplayStyle.Flex;
                }
            }
            moveModeEdges.Clear();
            moveModeSourcePort = null;
        }

        /// <summary>
        /// Searches every behaviour in the global registry, not a scoped map. The first Module
        /// whose guid matches gives its generated node.
        /// </summary>
        private Node FindNodeByGUID(string guid)
        {
            if (string.IsNullOrEmpty(guid))
            {
                return null;
            }

            if (NodeRegistry.instance == null)
            {
                return null;
            }

            foreach (var behaviour in NodeRegistry.instance.GetAllBehaviours())
            {
                if (behaviour is Module module && module.moduleData?.guidStr == guid)
                {
                    return behaviour.GeneratedNode;
                }
            }

            return null;
        }

        /// <summary>
        /// Works by port ID only, with no index fallback. The edge is always made unmuted and no
        /// MIDI mappings are restored.
        /// </summary>
        public bool TryConnectByGuid(string fromGuid, string fromPortId, string toGuid, string toPortId)
        {
            Node fromNode = FindNodeByGUID(fromGuid);
            Node toNode = FindNodeByGUID(toGuid);

            if (fromNode == null || toNode == null)
            {
                return false;
            }

            var fromPort = string.IsNullOrEmpty(fromPortId) ? null : fromNode.FindPort(fromPortId);
            var toPort = string.IsNullOrEmpty(toPortId) ? null : toNode.FindPort(toPortId, false);

            if (fromPort == null || toPort == null)
            {
                return false;
            }

            return CreateConnectionPublic(fromPort, toPort);
        }

        /// <summary>
        /// Returns the port's position among same-direction ports in query order, or -1 when it is
        /// not found. GetPortByIndex reads the same ordering, so a saved index maps back to the
        /// same port only while the node's ports stay unchanged.
        /// </summary>
        private int GetPortIndex(Node node, Port port, PortDirection direction)
        {
            var ports = node.Query<Port>().Where(p => p.Direction == direction).ToList();
            return ports.IndexOf(port);
        }

        private Port GetPortByIndex(Node node, int index, PortDirection direction)
        {
            var ports = node.Query<Port>().Where(p => p.Direction == direction).ToList();
            // An out-of-range index, including a negative one, gives null, which TryConnectEdge
            // reports as PortMissing.
            if (index >= 0 && index < ports.Count)
            {
                return ports[index];
            }
            return null;
        }

        /// <summary>
        /// Disposes only the data subscriptions of the active project's edges. Lines, mute
        /// subscriptions, MIDI registrations and port handlers are left as they are.
        /// </summary>
        public void Dispose()
        {
            NodeProject activeProject = projectManager.ActiveProject;
            if (activeProject != null)
            {
                foreach (EdgeConnection connection in activeProject.connections)
                {
                    connection.DataFlowSubscription?.Dispose();
                }
            }
        }
        #endregion
    }
}
