/*
 * Port is a 20-pixel circular UI Toolkit element that stands for one typed input or output. It
 * colours itself and builds a hover label from its direction and data type, and it widens its
 * pointer hit area. Pointer presses become drag and right-click events that other code can handle.
 * Values move through the reactive Value property, and OnValueChanged merges Value with one-shot
 * events sent by FireEvent. Connections are kept in a list next to reactive counts;
 * ConnectionCount controls whether an optional inline field from the IPortWrapper is shown. The
 * Reconnect methods push values across connections, and TryCast accepts values of exactly DataType
 * or values the wrapper can convert.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UIElements;
using UniRx;

namespace SymeVex.UIToolkit
{
    public class Port : VisualElement
    {
        /// <summary>
        /// TryCast uses this as a type converter when it implements ITypeConverter, and
        /// AttachInlineField gets its inline field from it.
        /// </summary>
        public IPortWrapper Wrapper { get; set; }

        // プロパティ
        private PortDirection direction;
        /// <summary>
        /// Setting the direction recolours the port, because inputs use darker shades and outputs
        /// brighter ones.
        /// </summary>
        public PortDirection Direction
        {
            get => direction;
            set
            {
                direction = value;
                UpdateColor();
            }
        }

        private System.Type dataType;
        /// <summary>
        /// Setting the type recolours the port. The constructor turns a null type into
        /// typeof(object). If the type is later set to null, the port takes the default colour and
        /// the hover label stays hidden.
        /// </summary>
        public System.Type DataType
        {
            get => dataType;
            set
            {
                dataType = value;
                UpdateColor();
            }
        }

        public string PortID { get; set; }

        /// <summary>
        /// 現在の接続リスト
        /// </summary>
        public List<EdgeConnection> Connections { get; } = new List<EdgeConnection>();

        /// <summary>バインディングで参照される接続数</summary>
        public ReactiveProperty<int> ConnectionCount { get; } = new ReactiveProperty<int>(0);

        /// <summary>ミュートされていない接続の数</summary>
        public ReactiveProperty<int> ActiveConnectionCount { get; } = new ReactiveProperty<int>(0);

        /// <summary>
        /// Counts connections that are non-null and not muted; for example, three connections with
        /// one muted give 2. The count is only recomputed when this method is called.
        /// </summary>
        public void RefreshActiveConnectionCount()
        {
            ActiveConnectionCount.Value = Connections.Count(c => c != null && !c.Muted.Value);
        }

        /// <summary>接続可能な最大数。-1=無制限、1=1接続まで</summary>
        public int MaxConnections { get; set; } = -1;

        /// <summary>このポートが追加の接続を受け付けられるか</summary>
        public bool CanAcceptMoreConnections => MaxConnections < 0 || Connections.Count < MaxConnections;

        /// <summary>
        /// Holds the latest value carried by the port. ReactiveProperty skips notifications for an
        /// equal value, so code that must re-send a value uses SetValueAndForceNotify.
        /// </summary>
        public ReactiveProperty<object> Value { get; private set; } = new ReactiveProperty<object>();

        // ==========================================
        // Event Driven Support
        // ==========================================

        private readonly Subject<object> eventSubject = new Subject<object>();

        /// <summary>値変更 + イベント発火の統合ストリーム</summary>
        public IObservable<object> OnValueChanged => Observable.Merge(Value, eventSubject);

        /// <summary>
        /// The nested UxmlFactory needs this parameterless constructor; it builds an input port of
        /// type object.
        /// </summary>
        public Port() : this(PortDirection.Input)
        {
        }

        /// <summary>
        /// Direction is assigned before DataType, so the first UpdateColor call sees a null type
        /// and takes the default branch; assigning DataType then sets the real colour. Null options
        /// become an empty array so that HasOption can call Contains.
        /// </summary>
        public Port(
            PortDirection direction = PortDirection.Input,
            IPortWrapper wrapper = null,
            System.Type dataType = null,
            string portID = null,
            params string[] options
        )
        {
            Direction = direction;
            Wrapper = wrapper;
            DataType = dataType ?? typeof(object);
            PortID = portID;
            Options = options ?? new string[0];

            // nodeクラス設定がドラッグ開始してしまうため
            AddToClassList("non-draggable-node-ui");

            SetupUI();
            SetupDragHandlers();
        }
        /// <summary>以前のポートIDの一覧</summary>
        public string[] FormerPortIDs { get; set; }

        /// <summary>
        /// Flags that HasOption checks by exact string match.
        /// </summary>
        public string[] Options { get; set; }

        #region UI Setup

        // 型名に対応する短縮キーワードの辞書
        private static readonly Dictionary<System.Type, string> TypeKeywords = new Dictionary<System.Type, string>
        {
            { typeof(int), "int" },
            { typeof(float), "float" },
            { typeof(double), "double" },
            { typeof(bool), "bool" },
            { typeof(string), "string" },
            { typeof(long), "long" },
            { typeof(short), "short" },
            { typeof(byte), "byte" },
            { typeof(char), "char" },
            { typeof(decimal), "decimal" },
            { typeof(object), "object" },
            { typeof(UniRx.Unit), "trigger" },
            { typeof(SymeVex.ModularSystemV2.FrameBuffer), "Buffer" },
            { typeof(SymeVex.ModularSystemV2.FlowField), "Field" },
            { typeof(SymeVex.ModularSystemV2.PathData), "Path" },
            { typeof(SymeVex.ModularSystemV2.BlobData), "Blobs" },
            { typeof(SymeVex.ModularSystemV2.ScreenLightData), "Lights" },
            { typeof(SymeVex.ModularSystemV2.LayerRef), "Layer" },
        };

        /// <summary>周囲に拡張する当たり判定のピクセル数。見た目の円は変えない</summary>
        private const float GrabExtend = 8f;

        private void SetupUI()
        {
            // 円形のポート
            style.width = 20f;
            style.height = 20f;
            // A flexShrink of 0 stops the circle from being squeezed in a crowded row.
            style.flexShrink = 0;

            // Corner radii of 10, half the 20px size, turn the square into a circle.
            style.borderTopLeftRadius = 10f;
            style.borderTopRightRadius = 10f;
            style.borderBottomLeftRadius = 10f;
            style.borderBottomRightRadius = 10f;

            UpdateColor();
            SetupHoverLabel();
            SetupHitArea();
        }

        /// <summary>
        /// A transparent, absolutely positioned child reaches GrabExtend past every edge, so the
        /// pickable area grows from 20x20 to a 36x36 square (20 + 8 + 8). PickingMode.Position lets
        /// the child receive pointer events, which bubble up to this port's handlers. The class on
        /// the child keeps node dragging from starting there.
        /// </summary>
        private void SetupHitArea()
        {
            // 周囲にはみ出す透明な子要素で当たり判定を広げる
            var hitArea = new VisualElement { name = "port-hit-area", pickingMode = PickingMode.Position };
            hitArea.AddToClassList("non-draggable-node-ui");
            hitArea.style.position = Position.Absolute;
            hitArea.style.left = -GrabExtend;
            hitArea.style.right = -GrabExtend;
            hitArea.style.top = -GrabExtend;
            hitArea.style.bottom = -GrabExtend;
            Add(hitArea);
        }

        private Label hoverLabel;

        /// <summary>
        /// The label is hidden and absolutely positioned, 25px above the port's bottom edge (5px
        /// above the 20px circle) and 20px to the left. NoWrap keeps its text on one line.
        /// </summary>
        private void SetupHoverLabel()
        {
            hoverLabel = new Label();
            hoverLabel.style.position = Position.Absolute;
            hoverLabel.style.backgroundColor = new Color(0.2f, 0.2f, 0.2f, 0.95f);
            hoverLabel.style.color = Color.white;
            hoverLabel.style.paddingLeft = 4;
            hoverLabel.style.paddingRight = 4;
            hoverLabel.style.paddingTop = 2;
            hoverLabel.style.paddingBottom = 2;
            hoverLabel.style.borderTopLeftRadius = 3;
            hoverLabel.style.borderTopRightRadius = 3;
            hoverLabel.style.borderBottomLeftRadius = 3;
            hoverLabel.style.borderBottomRightRadius = 3;
            hoverLabel.style.fontSize = 11f;
            hoverLabel.style.display = DisplayStyle.None;
            hoverLabel.style.whiteSpace = WhiteSpace.NoWrap;

            hoverLabel.style.bottom = 25f;
            hoverLabel.style.left = -20f;

            Add(hoverLabel);

            // イベント登録
            RegisterCallback<PointerEnterEvent>(OnPointerEnter);
            // Enter and leave only toggle the label's display; the label stays a child of the
            // port.
            RegisterCallback<PointerLeaveEvent>(OnPointerLeave);
        }

        /// <summary>
        /// Shows text such as "Output: Buffer", built from the enum name and the keyword table.
        /// With a null DataType the label stays hidden.
        /// </summary>
        private void OnPointerEnter(PointerEnterEvent evt)
        {
            if (DataType != null)
            {
                // キーワードへの変換を適用
                string typeName = GetFriendlyTypeName(DataType);

                // "Input: int" のように表示
                hoverLabel.text = $"{Direction}: {typeName}";
                hoverLabel.style.display = DisplayStyle.Flex;
            }
        }

        /// <summary>イベントとして値を発火する(省略時はトリガー)</summary>
        public void FireEvent(object value = null)
        {
            // A null argument becomes Unit.Default, so subscribers see a trigger instead of null.
            // Unlike writes to Value, repeated equal events are each delivered.
            eventSubject.OnNext(value ?? UniRx.Unit.Default);
        }

        private void OnPointerLeave(PointerLeaveEvent evt)
        {
            hoverLabel.style.display = DisplayStyle.None;
        }

        /// <summary>
        /// The lookup matches the exact type only. A subclass of a listed type, or a generic type,
        /// falls back to Type.Name; for example, List&lt;int&gt; shows as List`1.
        /// </summary>
        string GetFriendlyTypeName(System.Type type)
        {
            if (TypeKeywords.TryGetValue(type, out string keyword))
            {
                return keyword;
            }

            return type.Name; // 辞書にないカスタムクラスならそのまま返す
        }

        #endregion

        #region Inline Field

        /// <summary>
        /// The attached inline field and its visibility subscription; SetInlineField replaces both
        /// together.
        /// </summary>
        private VisualElement inlineField;
        private IDisposable inlineFieldSubscription;

        /// <summary>新しいフィールドをセットする</summary>
        public void SetInlineField(VisualElement field)
        {
            // 前のフィールドがあれば破棄
            if (inlineField != null)
            {
                // Removes the old field from its parent and drops its subscription, so the
                // detached element is no longer toggled.
                inlineField.RemoveFromHierarchy();
                inlineFieldSubscription?.Dispose();
            }

            inlineField = field;

            // 新しいフィールドがあれば表示設定
            if (inlineField != null)
            {
                // ReactiveProperty emits its current value on subscribe, so visibility is set at
                // once: the field shows when the count is 0 and hides when it is 1 or more.
                inlineFieldSubscription = ConnectionCount.Subscribe(count =>
                {
                    if (inlineField != null)
                    {
                        inlineField.style.display = count == 0 ? DisplayStyle.Flex : DisplayStyle.None;
                    }
                });
            }
        }

        /// <summary>
        /// WrapperにInlineFieldがあれば、渡されたrow (nodeBodyなど) にabsoluteで配置する。
        /// 作成したフィールドを戻り値で返す
        /// </summary>
        public VisualElement AttachInlineField(VisualElement row)
        {
            // Returns null without touching the row unless this is an input port whose wrapper
            // both reports an inline field and actually creates one.
            if (row == null) return null;
            if (Direction != PortDirection.Input) return null;
            if (Wrapper == null || !Wrapper.HasInlineField) return null;

            VisualElement field = Wrapper.CreateInlineField();
            if (field == null) return null;

            // フィールドが行の外にはみ出して描かれる
            row.style.overflow = Overflow.Visible;
            field.style.position = Position.Absolute;
            field.style.right = Length.Percent(100);
            field.style.marginRight = 4f;
            field.style.top = 0f;
            SetInlineField(field);
            row.Add(field);
            return field;
        }

        public VisualElement GetInlineField()
        {
            return inlineField;
        }

        #endregion

        #region Color

        /// <summary>
        /// Picks the background colour by exact DataType match, darker for inputs and brighter for
        /// outputs. int, float and double share one pair; other numeric types such as long fall to
        /// the default blue/orange pair.
        /// </summary>
        private void UpdateColor()
        {
            Color color;
            // DataTypeによって色を変える
            if (dataType == typeof(float) || dataType == typeof(int) || dataType == typeof(double))
            {
                color = Direction == PortDirection.Input
                    ? new Color(0.3f, 0.0f, 0.3f) // Purple
                    : new Color(0.2f, 0.8f, 0.2f); // Green
            }
            else if (dataType == typeof(SymeVex.ModularSystemV2.FrameBuffer))
            {
                color = Direction == PortDirection.Input
                    ? new Color(0.45f, 0.30f, 0.75f) // 明るめのメタルパープル
                    : new Color(0.70f, 0.35f, 0.90f); // さらに鮮やかなパープルピンク
            }
            else if (dataType == typeof(SymeVex.ModularSystemV2.FlowField))
            {
                color = Direction == PortDirection.Input
                    ? new Color(0.20f, 0.55f, 0.60f) // ティール (暗)
                    : new Color(0.25f, 0.85f, 0.90f); // ティール (明)
            }
            else if (dataType == typeof(SymeVex.ModularSystemV2.PathData))
            {
                color = Direction == PortDirection.Input
                    ? new Color(0.55f, 0.62f, 0.20f) // 黄緑 (暗)
                    : new Color(0.82f, 0.95f, 0.25f); // 黄緑 (明)
            }
            else if (dataType == typeof(SymeVex.ModularSystemV2.BlobData))
            {
                color = Direction == PortDirection.Input
                    ? new Color(0.60f, 0.22f, 0.22f) // 赤 (暗)
                    : new Color(0.95f, 0.30f, 0.30f); // 赤 (明)
            }
            else if (dataType == typeof(SymeVex.ModularSystemV2.ScreenLightData))
            {
                color = Direction == PortDirection.Input
                    ? new Color(0.62f, 0.52f, 0.15f) // ゴールド (暗)
                    : new Color(1.00f, 0.84f, 0.30f); // ゴールド (明)
            }
            else if (dataType == typeof(SymeVex.ModularSystemV2.LayerRef))
            {
                color = Direction == PortDirection.Input
                    ? new Color(0.50f, 0.35f, 0.75f) // ラベンダー (暗)
                    : new Color(0.72f, 0.50f, 0.95f); // ラベンダー (明)
            }
            else if (dataType == typeof(string))
            {
                color = Direction == PortDirection.Input
                    ? new Color(0.8f, 0.4f, 0.6f) // ピンク (暗)
                    : new Color(0.9f, 0.3f, 0.5f); // ピンク (明)
            }
            else
            {
                color = Direction == PortDirection.Input
                    ? new Color(0.3f, 0.5f, 0.8f) // Default
                    : new Color(0.8f, 0.5f, 0.3f);
            }

            style.backgroundColor = color;
        }
        #endregion

        #region Event Handlers

        /// <summary>
        /// Each event carries the pointer position in panel coordinates. Drag events arrive in the
        /// order start, moves, end, gated by isDragging.
        /// </summary>
        public event System.Action<Port, Vector2> OnDragStarted;
        public event System.Action<Port, Vector2> OnDragging;
        public event System.Action<Port, Vector2> OnDragEnded;
        public event System.Action<Port, Vector2> OnRightClicked;

        private bool isDragging;

        private void SetupDragHandlers()
        {
            // Pointerイベントに統一
            RegisterCallback<PointerDownEvent>(OnPointerDown);
            RegisterCallback<PointerMoveEvent>(OnPointerMove);
            RegisterCallback<PointerUpEvent>(OnPointerUp);
            RegisterCallback<PointerCancelEvent>(OnPointerCancel);
        }

        /// <summary>
        /// The right button (1) reports a right click and stops the event. Any button other than
        /// the left (0) is ignored and left to propagate. Capturing the pointer keeps move and up
        /// events coming to this port after the cursor leaves the circle.
        /// </summary>
        private void OnPointerDown(PointerDownEvent evt)
        {
            // 右クリックの処理
            if (evt.button == 1)
            {
                OnRightClicked?.Invoke(this, evt.position);
                evt.StopPropagation();
                return;
            }

            if (evt.button != 0) return;

            isDragging = true;
            this.CapturePointer(evt.pointerId);
            OnDragStarted?.Invoke(this, evt.position);
            evt.StopPropagation(); // ここで止めないと node に push されます
        }

        private void OnPointerMove(PointerMoveEvent evt)
        {
            if (!isDragging) return;
            OnDragging?.Invoke(this, evt.position);
        }

        /// <summary>
        /// Up and cancel both clear isDragging before raising OnDragEnded, so a second up without a
        /// new press does nothing.
        /// </summary>
        private void OnPointerUp(PointerUpEvent evt)
        {
            if (!isDragging) return;
            isDragging = false;
            this.ReleasePointer(evt.pointerId);
            OnDragEnded?.Invoke(this, evt.position);
        }

        private void OnPointerCancel(PointerCancelEvent evt)
        {
            if (isDragging)
            {
                isDragging = false;
                // A cancel can arrive after the capture is already gone, so the release is
                // guarded.
                if (this.HasPointerCapture(evt.pointerId)) this.ReleasePointer(evt.pointerId);
                OnDragEnded?.Invoke(this, evt.position); // キャンセル時も終了通知を送る
            }
        }

        #endregion

        #region Logic

        /// <summary>
        /// Accepts a value directly only when its runtime type equals DataType exactly; for
        /// example, an int sent to an object port fails that check. Otherwise, a wrapper that
        /// implements ITypeConverter and reports it can convert the type produces the value. Null
        /// input returns false.
        /// </summary>
        public virtual bool TryCast(object source, out object converted)
        {
            if (source == null)
            {
                converted = null;
                return false;
            }

            var sourceType = source.GetType();

            if (sourceType == DataType)
            {
                converted = source;
                return true;
            }

            if (Wrapper is ITypeConverter converter && converter.CanConvertFrom(sourceType))
            {
                converted = converter.Convert(source);
                return true;
            }

            converted = null;
            return false;
        }

        #endregion
        #region Connection Rejection

        public event System.Action<EdgeConnection> OnConnectionRejected;

        /// <summary>
        /// Only raises OnConnectionRejected; the connection list and the counts are left unchanged.
        /// </summary>
        public void RejectConnection(EdgeConnection connection)
        {
            OnConnectionRejected?.Invoke(connection);
        }

        #endregion
        /// <summary>
        /// Exact, case-sensitive match against Options.
        /// </summary>
        public bool HasOption(string option)
        {
            return Options.Contains(option);
        }

        public void DisconnectAll()
        {
            // Iterates over a copy, so removals that change Connections during the loop do not
            // break enumeration. With no EdgeManager instance, nothing is removed.
            foreach (var conn in Connections.ToList())
            {
                EdgeManager.instance?.RemoveConnection(conn);
            }
        }

        /// <summary>
        /// Works for input ports only. Each connection whose source port holds a non-null value
        /// forces that value into Value. With several connections, every one notifies subscribers
        /// and the last non-null value stays.
        /// </summary>
        public void ReconnectFromIn()
        {
            if (Direction != PortDirection.Input) return;

            foreach (var conn in Connections)
            {
                if (conn.FromPort?.Value.Value != null)
                {
                    Value.SetValueAndForceNotify(conn.FromPort.Value.Value);
                }
            }
        }

        public void ReconnectFromOut()
        {

            // Works for output ports only. Forces this port's current value, null included, into
            // every connected target, so targets re-notify even when the value is unchanged.
            if (Direction != PortDirection.Output) return;

            foreach (var conn in Connections)
            {
                conn.ToPort?.Value.SetValueAndForceNotify(Value.Value);
            }
        }

        public void SetVisible(bool visible)
        {
            style.display = visible ? DisplayStyle.Flex : DisplayStyle.None;
        }

        /// <summary>
        /// Centre of worldBound in panel coordinates, the same space as the positions passed with
        /// the drag events.
        /// </summary>
        public Vector2 GetWorldCenter()
        {
            return worldBound.center;
        }

        /// <summary>
        /// Lets UXML documents create ports through the parameterless constructor.
        /// </summary>
        public class UxmlFactory : UxmlFactory<Port>
        {
        }
    }
}
