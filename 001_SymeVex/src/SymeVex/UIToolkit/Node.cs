/*
 * Draws an absolutely positioned graph node in Unity UI Toolkit, with a header title and a
 * three-column body: input ports on the left, content in the centre and output ports on the right.
 * The constructor builds this layout, and the first panel attach wires pointer handling. Pressing
 * and dragging moves the node, its selected peers and any companion nodes by keeping fixed offsets
 * to them. A press without movement raises OnClicked. Port rows come from attributed fields or are
 * added, removed and reordered at runtime, and each such change raises OnPortsChanged. FindPort
 * and the two port getters look ports up by direction within the matching column.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;
using UnityEngine.UIElements;

namespace SymeVex.UIToolkit
{
    /// <summary>
    /// Derived classes fill the columns, and may override the title, bring-to-front behaviour and
    /// drag companions.
    /// </summary>
    public abstract class Node : VisualElement
    {
        /// <summary>
        /// Header strip that holds titleLabel and, while a rename is in progress, the text field
        /// placed right after it.
        /// </summary>
        protected VisualElement header;

        protected VisualElement body;

        /// <summary>
        /// leftColumn holds input port rows, centerColumn holds AddContent elements and rightColumn
        /// holds output port rows; the port getters and FindPort search these columns.
        /// </summary>
        protected VisualElement leftColumn;
        protected VisualElement centerColumn;
        protected VisualElement rightColumn;

        protected Label titleLabel;

        /// <summary>
        /// Position last written by SetPosition or a drag, read by GetPosition; stays at zero until
        /// one of those runs.
        /// </summary>
        private Vector2 lastKnownPosition;

        /// <summary>
        /// Guards OnAttachToPanel so that pointer handlers are added on the first attach only.
        /// </summary>
        private bool pointerCallbacksRegistered;

        public const float MinWidth = 250f;
        public const float MaxWidth = 640f;

        /// <summary>
        /// Created lazily by InitDynamicPortContainers, so they stay null until the first call.
        /// </summary>
        protected VisualElement dynamicInputPortContainer;
        protected VisualElement dynamicOutputPortContainer;

        private TextField labelEditField;

        /// <summary>
        /// May be null, in which case drags skip selection handling and renaming does nothing.
        /// </summary>
        public NodeBehaviour Behaviour { get; set; }

        public event Action<Node> OnClicked;
        public event Action<Node> OnPortsChanged;

        protected virtual string GetNodeTitle()
        {
            // string.Replace removes every occurrence, not only a suffix: "ConstantNode" gives
            // "Constant". Because BuildUI calls this from the base constructor, an override runs
            // before the derived constructor body, when derived fields are still unassigned.
            return GetType().Name.Replace("Node", "");
        }

        /// <summary>
        /// Holds subscriptions for the current attachment; OnDetachFromPanel disposes them and
        /// installs a fresh set.
        /// </summary>
        protected UniRx.CompositeDisposable Disposables { get; private set; } = new UniRx.CompositeDisposable();

        public Node()
        {
            // Absolute positioning makes style.left and style.top the node's coordinates in its
            // parent, which the drag code and SetPosition rely on.
            style.position = Position.Absolute;

            RegisterCallback<AttachToPanelEvent>(OnAttachToPanel);
            RegisterCallback<DetachFromPanelEvent>(OnDetachFromPanel);
            AddToClassList("node");

            BuildUI();
        }

        private void OnDetachFromPanel(DetachFromPanelEvent evt)
        {
            Disposables?.Dispose();
            // A disposed CompositeDisposable cannot be reused, so a new one is created for the
            // next attach.
            Disposables = new UniRx.CompositeDisposable();
        }

        /// <summary>
        /// ノードを押したら BringToFront() するか。
        /// Group のように「移動しない領域」では false にしてタイトルドラッグを邪魔しない。
        /// </summary>
        protected virtual bool BringToFrontOnPointerDown => true;

        /// <summary>
        /// ドラッグ時に一緒に動くノード。デフォルトはなし。
        /// Group は「矩形に完全に含まれるノード」をここで返す。
        /// </summary>
        protected virtual IEnumerable<Node> GetDragCompanions(PointerDownEvent evt)
            => System.Linq.Enumerable.Empty<Node>();

        /// <summary>
        /// たとえ選択中でも「自分だけ」動かすなら true。
        /// Group はコメントが選択に含まれていても rect だけ移動させたいので true。
        /// </summary>
        protected virtual bool DragsAlone(PointerDownEvent evt) => false;

        private void OnAttachToPanel(AttachToPanelEvent evt)
        {
            // Callbacks stay on the element across detach, so they are registered only once.
            if (pointerCallbacksRegistered) return;
            pointerCallbacksRegistered = true;
            // ノードを押したら最前面に（Group は除外。詳細は BringToFrontOnPointerDown 参照）。
            if (BringToFrontOnPointerDown)
            {
                // TrickleDown runs this before child handlers, so the node comes to the front even
                // when a child stops the event.
                RegisterCallback<PointerDownEvent>(a => BringToFront(), TrickleDown.TrickleDown);
            }

            // Drag areas are looked up here, on first attach, so an element must carry
            // window-drag-area by then to become a handle.
            SetupDrag();
        }

        private void SetupDrag()
        {
            // If any descendant carries window-drag-area, only those elements start drags;
            // otherwise the whole node does.
            List<VisualElement> dragAreas = this.Query<VisualElement>(className: "window-drag-area").ToList();
            if (dragAreas.Count > 0)
            {
                foreach (VisualElement dragArea in dragAreas)
                {
                    SetupDragArea(dragArea);
                }
            }
            else
            {
                SetupDragArea(this);
            }
        }

        /// <summary>
        /// Each drag area captures its own locals in the closures below, so two handles on one node
        /// never share drag state.
        /// </summary>
        private void SetupDragArea(VisualElement dragArea)
        {
            // ドラッグ領域ごとにローカル状態を持つ
            bool localDragging = false;
            bool hasMoved = false;
            Vector2 localDragOffset = Vector2.zero;
            Vector2 pointerDownPos = Vector2.zero;
            Dictionary<NodeBehaviour, Vector2> nodeSelectedOffsets = new Dictionary<NodeBehaviour, Vector2>();

            dragArea.RegisterCallback<PointerDownEvent>(evt =>
            {
                VisualElement target = evt.target as VisualElement;
                // Returns without stopping propagation, so buttons, fields and similar controls
                // still receive the press.
                if (HasNonDraggableInHierarchy(target)) return;

                localDragging = true;
                hasMoved = false;
                pointerDownPos = evt.position;

                // Top left position of the node in parent space
                Vector2 size = new Vector2(resolvedStyle.left, resolvedStyle.top);

                Vector2 parentSpace = parent.WorldToLocal(evt.position);
                // Offset from the node's top-left to the pointer, both in parent space. With the
                // node at (100, 50) and the press at parent (130, 60), the offset is (30, 10); a
                // later move to (200, 100) puts the node at (170, 90).
                localDragOffset = parentSpace - size;

                // Check if this node is in the selection
                // Calculate Dictionary of offset to other selected/grouped nodes
                nodeSelectedOffsets.Clear();

                // Read before the selection code below changes it. Selected peers are collected
                // only when the node was already selected, so a press on an unselected node, even
                // with shift held, drags just this node and its companions.
                bool wasSelected = Behaviour != null && Behaviour.IsSelected;
                bool dragsAlone = DragsAlone(evt);

                if (wasSelected && !dragsAlone)
                {
                    // Add offset for all selected nodes
                    foreach (var node in SelectionManager.instance.GetSelectedNodes())
                    {
                        if (node.GeneratedNode == null) continue;
                        if (node == Behaviour) continue;

                        // Offsets are relative to this node at press time. Another node at (300,
                        // 80) against this one at (100, 50) stores (200, 30) and is kept that far
                        // away for the whole drag.
                        Vector2 offset = new Vector2(
                            node.GeneratedNode.resolvedStyle.left - resolvedStyle.left,
                            node.GeneratedNode.resolvedStyle.top - resolvedStyle.top
                        );
                        nodeSelectedOffsets[node] = offset;
                    }
                }

                // 派生クラスが決める追随ノードも同じ offset 表にマージ
                foreach (Node companion in dragsAlone ? Enumerable.Empty<Node>() : GetDragCompanions(evt))
                {
                    if (companion == this) continue;
                    if (companion.Behaviour == null) continue;
                    // Nodes already added from the selection are skipped; their offset would be
                    // the same.
                    if (nodeSelectedOffsets.ContainsKey(companion.Behaviour)) continue;

                    nodeSelectedOffsets[companion.Behaviour] = new Vector2(
                        companion.resolvedStyle.left - resolvedStyle.left,
                        companion.resolvedStyle.top - resolvedStyle.top
                    );
                }

                // Handle Selection
                if (Behaviour != null)
                {
                    if (evt.shiftKey)
                    {
                        SelectionManager.instance?.Select(Behaviour, true);
                    }
                    else
                    {
                        // 選択済みノードの上で押した時は単独選択に置き換えず維持（複数選択ドラッグ用）。
                        if (!wasSelected)
                        {
                            SelectionManager.instance?.Select(Behaviour, false);
                        }
                    }
                }

                // Auto-scroll stays on until PointerUp or PointerCancel turns it off.
                EdgeManager.instance?.panZoomManipulator?.EnableAutoScroll();

                // Capturing routes later move and up events to this drag area even when the
                // pointer leaves it. Stopping propagation keeps the press from reaching ancestors.
                PointerCaptureHelper.CapturePointer(dragArea, evt.pointerId);
                evt.StopPropagation();
            });

            dragArea.RegisterCallback<PointerUpEvent>(evt =>
            {
                if (localDragging)
                {
                    localDragging = false;
                    EdgeManager.instance?.panZoomManipulator?.DisableAutoScroll();
                    PointerCaptureHelper.ReleasePointer(dragArea, evt.pointerId);

                    // A release within 3 pixels of the press counts as a click, not a drag.
                    if (!hasMoved)
                    {
                        OnClicked?.Invoke(this);
                    }
                }
            });

            dragArea.RegisterCallback<PointerMoveEvent>(evt =>
            {
                if (!localDragging) return;

                // The 3-pixel threshold only separates click from drag; the node follows the
                // pointer from the first move either way.
                if (!hasMoved &&
                    Vector2.Distance(pointerDownPos, evt.position) > 3f)
                {
                    hasMoved = true;
                }

                var pz = EdgeManager.instance?.panZoomManipulator;
                if (pz != null)
                {
                    var target = pz.GetEventTarget();
                    if (target != null)
                    {
                        // Auto-scroll gets the pointer in the pan-zoom target's local space, not
                        // in the node's parent space.
                        Vector2 pointerInTarget = target.WorldToLocal(evt.position);
                        pz.UpdateAutoScroll(pointerInTarget);
                    }
                }

                // WorldToLocal undoes the parent's transform, including any scale, so the node
                // tracks the pointer at any zoom.
                Vector2 localPosition =
                    parent.WorldToLocal(evt.position) - localDragOffset;

                style.left = localPosition.x;
                style.top = localPosition.y;
                lastKnownPosition = localPosition;

                // Peers take the new position plus their stored offset; nodes whose GeneratedNode
                // has gone since the press are skipped.
                foreach (var kvp in nodeSelectedOffsets)
                {
                    var genNode = kvp.Key.GeneratedNode;
                    if (genNode == null) continue;

                    Vector2 offset = kvp.Value;
                    Vector2 newPos = new Vector2(
                        localPosition.x + offset.x,
                        localPosition.y + offset.y
                    );

                    genNode.style.left = newPos.x;
                    genNode.style.top = newPos.y;
                    // Writing the peer's private field keeps its GetPosition in step with its
                    // style.
                    genNode.lastKnownPosition = newPos;
                }
            });

            // A cancel ends the drag without raising OnClicked, and releases capture only if the
            // area still holds it.
            dragArea.RegisterCallback<PointerCancelEvent>(evt =>
            {
                if (localDragging)
                {
                    localDragging = false;
                    EdgeManager.instance?.panZoomManipulator?.DisableAutoScroll();
                    if (PointerCaptureHelper.HasPointerCapture(dragArea, evt.pointerId))
                    {
                        PointerCaptureHelper.ReleasePointer(dragArea, evt.pointerId);
                    }
                }
            });
        }

        /// <summary>
        /// 要素自身かその祖先（このノードの手前まで）に non-draggable-node-ui（EditorField のボタン等）があるか。
        /// 自前で親をたどって判定する。
        /// </summary>
        private bool HasNonDraggableInHierarchy(VisualElement element)
        {
            // The walk stops at this node or at the root, so classes on elements outside the node
            // are ignored.
            if (element == null || element == this) return false;
            if (element.ClassListContains("non-draggable-node-ui")) return true;
            return HasNonDraggableInHierarchy(element.parent);
        }

        private void BuildUI()
        {
            // MinWidth and MaxWidth bound the node's width; the layout decides the width in
            // between.
            style.minWidth = MinWidth;
            style.maxWidth = MaxWidth;

            style.position = Position.Absolute;

            style.overflow = Overflow.Visible;

            header = new VisualElement();
            header.AddToClassList("node-header");

            titleLabel = new Label(GetNodeTitle());
            titleLabel.AddToClassList("node-title");

            titleLabel.RegisterCallback<PointerDownEvent>(evt =>
            {
                Debug.Log($"[Node] Title clicked, clickCount: {evt.clickCount}");
                // Only a double click opens the rename field; single presses still go on to drag
                // handling.
                if (evt.clickCount == 2)
                {
                    Debug.Log("[Node] Double click detected!");
                    ShowLabelEditField();
                }
            });

            header.Add(titleLabel);
            Add(header);

            body = new VisualElement();
            body.AddToClassList("node-body");
            body.style.flexDirection = FlexDirection.Row;
            body.style.overflow = Overflow.Visible;

            leftColumn = new VisualElement();
            leftColumn.AddToClassList("node-column-left");
            leftColumn.style.overflow = Overflow.Visible;
            leftColumn.style.flexShrink = 0;
            body.Add(leftColumn);

            centerColumn = new VisualElement();
            centerColumn.AddToClassList("node-column-center");
            centerColumn.style.flexGrow = 1;
            body.Add(centerColumn);

            rightColumn = new VisualElement();
            rightColumn.AddToClassList("node-column-right");
            rightColumn.style.flexShrink = 0;
            body.Add(rightColumn);

            Add(body);
        }

        /// <summary>
        /// 派生などで、入力ポート／出力ポートを動的に増やす行の置き場。初回 Add* 時に初期化される。
        /// </summary>
        public void InitDynamicPortContainers()
        {
            // Each container is created once and appended after whatever the column already holds,
            // so calling this again changes nothing.
            if (dynamicInputPortContainer == null)
            {
                dynamicInputPortContainer = new VisualElement { name = "DynamicInputPorts" };
                leftColumn.Add(dynamicInputPortContainer);
            }
            if (dynamicOutputPortContainer == null)
            {
                dynamicOutputPortContainer = new VisualElement { name = "DynamicOutputPorts" };
                rightColumn.Add(dynamicOutputPortContainer);
            }
        }

        public void AddDynamicPortRow(VisualElement row, bool isOutput = false)
        {
            InitDynamicPortContainers();
            (isOutput ? dynamicOutputPortContainer : dynamicInputPortContainer).Add(row);
            OnPortsChanged?.Invoke(this);
        }

        public void RemoveDynamicPortRow(VisualElement row)
        {
            if (row != null)
            {
                row.RemoveFromHierarchy();
            }
            // OnPortsChanged fires even when row is null.
            OnPortsChanged?.Invoke(this);
        }

        /// <summary>
        /// 動的に追加した行（DynamicInputPorts / DynamicOutputPorts）の子だけを入れ替える。<c>newOrder</c> の順が DOM 順になる。
        /// </summary>
        public void ReorderDynamicPortRows(List<VisualElement> newOrder, bool isOutput = false)
        {
            // Expects the container to exist already, through InitDynamicPortContainers or
            // AddDynamicPortRow. Rows left out of newOrder are removed from the node.
            VisualElement container = isOutput ? dynamicOutputPortContainer : dynamicInputPortContainer;
            container.Clear();
            foreach (var v in newOrder)
            {
                container.Add(v);
            }
            OnPortsChanged?.Invoke(this);
        }

        private void ShowLabelEditField()
        {
            Debug.Log("[Node] ShowLabelEditField called");

            if (Behaviour == null)
            {
                Debug.LogWarning("[Node] Behaviour is null!");
                return;
            }

            // 既存のカスタムラベルを取得
            string currentLabel = "";
            // Only Module behaviours have a stored label; for any other behaviour the field starts
            // empty and Apply stores nothing.
            var module = Behaviour as SymeVex.ModularSystemV2.Module;
            if (module != null)
            {
                currentLabel = module.UserLabel;
                Debug.Log($"[Node] Current label: '{currentLabel}'");
            }

            // テキストフィールドを作成
            labelEditField = new TextField();
            labelEditField.value = currentLabel;
            labelEditField.AddToClassList("node-title");

            // タイトルの直後にテキストフィールドを配置
            int titleIndex = header.IndexOf(titleLabel);
            // The title is hidden, not removed, so CancelLabelEdit can show it again at the same
            // index.
            titleLabel.style.display = DisplayStyle.None;

            if (titleIndex >= 0)
            {
                header.Insert(titleIndex + 1, labelEditField);
            }
            else
            {
                header.Add(labelEditField);
            }
            Debug.Log("[Node] TextField added");

            // フォーカスを当てて全選択
            labelEditField.schedule.Execute(() =>
            {
                labelEditField.Focus();
                labelEditField.SelectAll();
                Debug.Log("[Node] TextField focused");
            });

            // Enter キーで確定
            labelEditField.RegisterCallback<KeyDownEvent>(evt =>
            {
                Debug.Log($"[Node] Key pressed: {evt.keyCode}");
                if (evt.keyCode == KeyCode.Return || evt.keyCode == KeyCode.KeypadEnter)
                {
                    Debug.Log("[Node] Enter pressed, applying edit");
                    ApplyLabelEdit();
                    // Stopping the key event keeps Enter and Escape from reaching handlers outside
                    // the field.
                    evt.StopPropagation();
                }
                else if (evt.keyCode == KeyCode.Escape)
                {
                    Debug.Log("[Node] Escape pressed, canceling edit");
                    CancelLabelEdit();
                    evt.StopPropagation();
                }
            });

            // フォーカスが外れたら確定
            labelEditField.RegisterCallback<FocusOutEvent>(evt =>
            {
                Debug.Log("[Node] Focus lost, applying edit");
                ApplyLabelEdit();
            });
        }

        private void ApplyLabelEdit()
        {
            Debug.Log("[Node] ApplyLabelEdit called");

            // After CancelLabelEdit has cleared the field, a late call, such as a focus-out after
            // Enter or Escape, returns here and does nothing.
            if (labelEditField == null || Behaviour == null) return;

            var module = Behaviour as SymeVex.ModularSystemV2.Module;
            if (module != null)
            {
                Debug.Log($"[Node] Setting label to: '{labelEditField.value}'");
                // Only the module's UserLabel changes here; the visible title text is changed
                // through SetTitle.
                module.UserLabel = labelEditField.value;
            }

            CancelLabelEdit();
        }

        private void CancelLabelEdit()
        {
            Debug.Log("[Node] CancelLabelEdit called");

            if (labelEditField != null)
            {
                labelEditField.RemoveFromHierarchy();
                labelEditField = null;
            }

            // Flex undoes the None set in ShowLabelEditField.
            titleLabel.style.display = DisplayStyle.Flex;
            Debug.Log("[Node] Title label restored");
        }

        public void SetTitle(string title)
        {
            if (titleLabel != null)
            {
                titleLabel.text = title;
            }
        }

        /// <summary>
        /// Input/OutputPortAttribute を持つフィールドからポート行を自動生成する。
        /// </summary>
        protected virtual void AutoGeneratePorts()
        {
            // Reflection on the runtime type returns its public and non-public instance fields,
            // but not private fields declared on base classes. A field carrying both attributes
            // gets both an input and an output row.
            FieldInfo[] fields = GetType().GetFields(BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
            foreach (FieldInfo field in fields)
            {
                InputPortAttribute inAttr = field.GetCustomAttribute<InputPortAttribute>();
                if (inAttr != null)
                {
                    CreateInputPortRow(field, inAttr);
                }

                OutputPortAttribute outAttr = field.GetCustomAttribute<OutputPortAttribute>();
                if (outAttr != null)
                {
                    CreateOutputPortRow(field, outAttr);
                }
            }
        }

        protected virtual void CreateInputPortRow(FieldInfo field, InputPortAttribute attr)
        {
            var row = new VisualElement();
            row.style.flexDirection = FlexDirection.Row;
            row.style.alignItems = Align.Center;
            row.style.marginTop = 4;
            row.style.marginBottom = 4;

            var port = new Port();
            row.Add(port);

            // Without a label in the attribute, the field name is shown.
            var label = new Label(attr.Label ?? field.Name);
            label.style.marginLeft = 4;
            label.style.fontSize = 12;
            label.style.color = new Color(0.8f, 0.8f, 0.8f);
            row.Add(label);

            leftColumn.Add(row);

            // Only FloatInput fields receive an object bound to the new port; fields of other
            // types get the row but keep their value.
            if (field.FieldType == typeof(FloatInput))
            {
                var input = new FloatInput { Port = port };
                field.SetValue(this, input);
            }
        }

        protected virtual void CreateOutputPortRow(FieldInfo field, OutputPortAttribute attr)
        {
            var row = new VisualElement();
            // RowReverse puts the port at the right edge with the label to its left, mirroring
            // input rows.
            row.style.flexDirection = FlexDirection.RowReverse;
            row.style.alignItems = Align.Center;
            row.style.marginTop = 4;
            row.style.marginBottom = 4;

            var port = new Port();
            row.Add(port);

            var label = new Label(attr.Label ?? field.Name);
            label.style.marginRight = 4;
            label.style.fontSize = 12;
            label.style.color = new Color(0.8f, 0.8f, 0.8f);
            row.Add(label);

            rightColumn.Add(row);

            if (field.FieldType == typeof(FloatOutput))
            {
                var output = new FloatOutput { Port = port };
                field.SetValue(this, output);
            }
        }

        protected virtual void SetupEvent()
        {

        }

        public void AddContent(VisualElement element)
        {
            // The listed control types are tagged so that presses on them, or on their children,
            // do not start a node drag; any other element stays a drag handle.
            if (element is Button ||
                element is TextField ||
                element is Toggle ||
                element is Slider ||
                element is ScrollView ||
                element is Foldout ||
                element is SynapseSlider ||
                element is LayerButton ||
                element is DropdownField)
            {
                element.AddToClassList("non-draggable-node-ui");
            }
            centerColumn.Add(element);
        }

        /// <summary>
        /// 入力ポート一覧を取得
        /// </summary>
        public List<Port> GetInputPorts()
        {
            // Searches the whole left column, dynamic rows included, and keeps only
            // input-direction ports in tree order.
            return leftColumn.Query<Port>()
                .Where(p => p.Direction == PortDirection.Input)
                .ToList();
        }

        /// <summary>
        /// 出力ポート一覧を取得
        /// </summary>
        public List<Port> GetOutputPorts()
        {
            // Searches the whole right column, dynamic rows included, and keeps only
            // output-direction ports in tree order.
            return rightColumn.Query<Port>()
                .Where(p => p.Direction == PortDirection.Output)
                .ToList();
        }

        /// <summary>
        /// ポート名からポートを検索。<paramref name="isOutput"/> が true なら出力ポートを、false なら入力ポートを探す。
        /// </summary>
        /// <summary>
        /// <paramref name="output"/> を省略すると出力ポートを先に探し、無ければ入力ポートを探す。
        /// </summary>
        public Port FindPort(string portName, bool? output = null)
            => output.HasValue ? FindPort(portName, output.Value) : FindPort(portName, true) ?? FindPort(portName, false);

        /// <summary>
        /// With no direction given, the other overload checks outputs first, so when an input and
        /// an output share a name, FindPort(name) returns the output.
        /// </summary>
        public Port FindPort(string portName, bool isOutput)
        {
            // The direction filter also drops any port of the other direction placed in this
            // column.
            var container = isOutput ? rightColumn : leftColumn;
            var direction = isOutput ? PortDirection.Output : PortDirection.Input;
            var ports = container.Query<Port>()
                .Where(p => p.Direction == direction)
                .ToList();

            // 1) 現行のポート名または PortID で検索
            Port byName = ports.FirstOrDefault(p => p.GetPortName() == portName || p.PortID == portName);
            if (byName != null) return byName;

            // 2) 見つからない場合は FormerPortIDs（過去 IDのリストのみ）で検索して現行のポートを返す
            Port byFormerId = ports.FirstOrDefault(p =>
                p.FormerPortIDs != null &&
                Array.IndexOf(p.FormerPortIDs, portName) >= 0);
            if (byFormerId != null)
            {
                Debug.Log($"[FormerPortID] legacy PortID '{portName}' を現行ID '{byFormerId.PortID}' に移行しました。次回保存時に現行IDで永続化されます。");
                return byFormerId;
            }

            return null;
        }

        public Vector2 GetPosition()
        {
            // Reports the stored position, not the laid-out style, so a move made through style
            // alone is not reflected here.
            return lastKnownPosition;
        }

        public void SetPosition(Vector2 position)
        {
            style.left = position.x;
            style.top = position.y;
            // Keeps the style and the stored position in step, as the drag code does.
            lastKnownPosition = position;
        }
    }
}
