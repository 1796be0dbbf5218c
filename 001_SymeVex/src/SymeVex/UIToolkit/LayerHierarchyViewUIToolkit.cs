/*
 * Shows layers as a scrollable list of rows that is rebuilt from a flattened tree on every
 * UpdateHierarchy call, carrying each row's open and selected state across rebuilds by id.
 * Dragging a row works through shared fields: pointer down records the source and captures the
 * pointer, pointer moves pick the row under the pointer and a drop zone, and pointer up turns that
 * zone into an AddChild, InsertUp or InsertDown call on CommandHandler. Reset then clears the drag
 * fields, hides the indicators and restores row styles. Subjects report selection, delete
 * requests, drag state and drag end to subscribers, and LayerRevealBus relays folder-reveal
 * requests through a static event.
 */
using System;
using System.Collections.Generic;
using Cysharp.Threading.Tasks;
using DG.Tweening;
using Newtonsoft.Json;
using UnityEngine;
using UnityEngine.UIElements;
using UniRx;
using SymeVex.Command;
using SymeVex.Layer;
using UniRx.Triggers;
using Debug = UnityEngine.Debug;

namespace SymeVex.UIToolkit
{
    /// <summary>
    /// A VisualElement, so it can be placed in code or, through UxmlFactory, in UXML.
    /// </summary>
    public class LayerHierarchyViewUIToolkit : VisualElement
    {
        private ScrollView scrollView;
        private VisualElement container;
        /// <summary>
        /// Not added in InitializeUI: ShowLineIndicator inserts it into the container between rows
        /// as needed, and HideAllIndicators takes it out again.
        /// </summary>
        private VisualElement dropIndicatorLine;
        /// <summary>
        /// Absolutely positioned over the row that will receive a dragged layer as a child.
        /// </summary>
        private VisualElement dropTargetHighlight;

        // ドラッグ管理用
        private string sourceID;
        /// <summary>
        /// Updated only while the pointer is over another row, so a drop over empty space uses the
        /// last row hit.
        /// </summary>
        private string targetID;
        private LayerHierarchyElement draggedElement;
        private bool anyElementDragging;

        // ドロップ位置の管理
        private DropPosition currentDropPosition;

        /// <summary>
        /// Maps layer id to its row for the current build; refilled on every UpdateHierarchy.
        /// </summary>
        private Dictionary<string, LayerHierarchyElement> elementDict = new();

        /// <summary>
        /// Open and selected states taken just before a rebuild and passed to each new row's Init.
        /// </summary>
        private List<HierarchyElementData> previousElementDatas = new List<HierarchyElementData>();
        public IObservable<LayerAbstract> OnLayerSelect => layerSelectSubject;
        public IObservable<LayerAbstract> OnLayerDeleteRequest => layerDeleteRequestSubject;
        public IObservable<bool> IsDrag => isDragSubject;
        /// <summary>
        /// Emits from Reset, so a drop that reaches a command emits twice: once from the drop
        /// method and once from EndDrag.
        /// </summary>
        public UniRx.Subject<Unit> OnEndSubject = new();
        public UniRx.Subject<LayerAbstract> layerSelectSubject = new();

        public UniRx.Subject<LayerAbstract> layerDeleteRequestSubject = new();

        private UniRx.Subject<bool> isDragSubject = new();
        public LayerStructureManagerCommandHandler CommandHandler { get; set; }

        /// <summary>
        /// Public setters let outside code set the ids before calling a DropFor method directly.
        /// </summary>
        public string SourceID
        {
            get => sourceID;

            set => sourceID = value;
        }

        public string TargetID
        {
            get => targetID;

            set => targetID = value;
        }


        public LayerHierarchyViewUIToolkit()
        {
            style.flexGrow = 1;
            style.backgroundColor = Theme.Background;
            InitializeUI();
        }

        /// <summary>
        /// The container holds only rows and, while dragging, the indicator line, so container
        /// indices match row order.
        /// </summary>
        private void InitializeUI()
        {
            scrollView = new ScrollView();
            scrollView.style.flexGrow = 1;
            scrollView.style.backgroundColor = Theme.Background;

            container = new VisualElement();
            container.style.flexDirection = FlexDirection.Column;
            container.style.backgroundColor = Theme.Background;
            scrollView.Add(container);
            Add(scrollView);

            // ドロップインジケーター
            dropIndicatorLine = new VisualElement();
            dropIndicatorLine.style.height = 2;
            dropIndicatorLine.style.backgroundColor = Theme.Accent;
            dropIndicatorLine.style.display = DisplayStyle.None;
            dropIndicatorLine.pickingMode = PickingMode.Ignore;

            dropTargetHighlight = new VisualElement();
            dropTargetHighlight.style.position = Position.Absolute;
            dropTargetHighlight.style.backgroundColor = Theme.SelectionHighlight;
            dropTargetHighlight.style.display = DisplayStyle.None;
            dropTargetHighlight.pickingMode = PickingMode.Ignore;

            Add(dropTargetHighlight);

            // 全体のポインターアップイベント（ドロップ処理用）
            RegisterCallback<PointerUpEvent>(OnGlobalPointerUp);
        }

        /// <summary>
        /// SaveCurrentState must run before both Clear calls, because it reads the rows still in
        /// elementDict. A null tree leaves the view empty after saving state.
        /// </summary>
        public void UpdateHierarchy(List<LayerStructureManager.FlattenedLayerData> flattenedTree)
        {
            SaveCurrentState();
            container.Clear();
            elementDict.Clear();

            // Creating every row first matters: SetupChildrenTransform can only link a child to a
            // parent that appears later in the list once both exist.
            if (flattenedTree == null) return;

            // まずすべての要素を作成
            foreach (var data in flattenedTree)
            {
                CreateElement(data);
            }

            // 親子関係を再構築
            SetupChildrenTransform();
        }

        private void SaveCurrentState()
        {
            previousElementDatas.Clear();
            foreach (var item in elementDict)
            {
                var element = item.Value;
                var state = new HierarchyElementData
                {
                    id = element.ID,
                    isOpen = element.IsOpen,
                    isSelect = element.IsSelected
                };
                previousElementDatas.Add(state);
            }
        }

        /// <summary>
        /// A repeated id replaces the earlier dictionary entry, but both rows stay in the
        /// container.
        /// </summary>
        private void CreateElement(LayerStructureManager.FlattenedLayerData flattenedData)
        {
            var element = new LayerHierarchyElement(this);
            element.Init(
                flattenedData,
                previousElementDatas
            );

            SetupElementEvents(element);
            container.Add(element);
            elementDict[flattenedData.id] = element;
        }

        private void SetupElementEvents(LayerHierarchyElement element)
        {
            // クリック
            element.RegisterCallback<PointerDownEvent>(evt =>
            {
                // Clicks on buttons inside a row are left to the button; any other left-button
                // press starts a drag, and stopping propagation keeps the view from handling the
                // same press.
                if (evt.button == 0 && evt.target is not Button)
                {
                    StartDrag(element, evt);
                    evt.StopPropagation();
                }
            });
            element.RegisterCallback<PointerUpEvent>(evt =>
            {
                if (draggedElement == element)
                {
                    EndDrag(evt);
                }
            });
            element.RegisterCallback<PointerMoveEvent>(evt =>
            {
                if (draggedElement == element)
                {
                    UpdateDropPosition(evt.position);
                }
            });
        }

        /// <summary>
        /// Compares every row with every other row (n² checks) and attaches each row whose ParentID
        /// equals another row's ID to that row.
        /// </summary>
        private void SetupChildrenTransform()
        {
            // エレメント内の子要素を設定

            foreach (var item in elementDict)
            {
                var element = item.Value;
                element.ClearChildren();
                foreach (var item2 in elementDict)
                {
                    if (item2.Key == item.Key) continue;
                    var child = item2.Value;
                    if (child.ParentID == element.ID)
                    {
                        element.AddChild(child);
                    }
                }
            }
        }

        /// <summary>
        /// Capturing the pointer keeps move and up events on the dragged row even after the pointer
        /// leaves it.
        /// </summary>
        private void StartDrag(LayerHierarchyElement element, PointerDownEvent evt)
        {
            draggedElement = element;
            sourceID = element.ID;
            anyElementDragging = true;
            PointerCaptureHelper.CapturePointer(element, evt.pointerId);
            element.style.opacity = 0.3f;

            // 他の要素も半透明に
            foreach (var item in elementDict)
            {
                if (item.Value != draggedElement)
                {
                    item.Value.style.opacity = 0.5f;
                }
            }

            // OnDrag emits true again right after this, so subscribers see two true values per
            // drag start.
            isDragSubject.OnNext(true);
            OnDrag(element.LayerName);
        }

        /// <summary>
        /// Styles are cleared and set again on every move, so only the row under the pointer keeps
        /// a drop style.
        /// </summary>
        private void UpdateDropPosition(Vector2 mousePos)
        {
            if (!anyElementDragging) return;

            HideAllIndicators();
            // 他の要素も半透明に
            foreach (var item in elementDict)
            {
                if (item.Value != draggedElement)
                {
                    item.Value.style.opacity = 0.5f;
                }
            }

            // When rows overlap, the one with the highest Depth wins; among equal depths the first
            // one found in the dictionary is kept, because the comparison is strict.
            LayerHierarchyElement hitElement = null;
            int maxDepth = -1; // 最も深い要素を取得

            foreach (var item in elementDict)
            {
                var element = item.Value;
                if (element == draggedElement) continue;

                var bounds = element.worldBound;
                if (mousePos.y >= bounds.y && mousePos.y <= bounds.yMax &&
                    mousePos.x >= bounds.x && mousePos.x <= bounds.xMax)
                {
                    // より深い要素を優先
                    if (element.Depth > maxDepth)
                    {
                        hitElement = element;
                        maxDepth = element.Depth;
                    }
                }
            }

            if (hitElement != null)
            {
                DetermineDropPosition(hitElement, mousePos);
                targetID = hitElement.ID;
            }
        }

        /// <summary>
        /// Groups have three zones and plain rows have two. For a group 30 px tall, topThreshold is
        /// 6 and bottomThreshold is 24: relativeY 5 gives Above, 15 gives Inside, and 25 gives
        /// Below. For a plain row 30 px tall, relativeY 14 gives Above and 15 gives Below.
        /// </summary>
        private void DetermineDropPosition(LayerHierarchyElement element, Vector2 mousePos)
        {
            var bounds = element.worldBound;
            var relativeY = mousePos.y - bounds.y;

            if (element.IsGroup)
            {
                // グループ要素の場合
                var topThreshold = bounds.height * 0.2f;
                var bottomThreshold = bounds.height * 0.8f;

                if (relativeY < topThreshold)
                {
                    // 上部：その上に挿入
                    ShowLineIndicator(element, true);
                    currentDropPosition = DropPosition.Above;
                    element.style.opacity = 0.5f;
                }
                else if (relativeY > bottomThreshold)
                {
                    // 下部：その下に挿入
                    ShowLineIndicator(element, false);
                    currentDropPosition = DropPosition.Below;
                    element.style.opacity = 0.5f;
                }
                else
                {
                    // 中央：グループの中に追加
                    ShowGroupHighlight(element);
                    currentDropPosition = DropPosition.Inside;
                    element.style.opacity = 0.9f;
                    element.style.backgroundColor = Theme.DragHighlight;
                }
            }
            else
            {
                // 通常要素の場合：上半分か下半分で判定
                if (relativeY < bounds.height / 2)
                {
                    ShowLineIndicator(element, true);
                    currentDropPosition = DropPosition.Above;
                }
                else
                {
                    ShowLineIndicator(element, false);
                    currentDropPosition = DropPosition.Below;
                }

                element.style.opacity = 0.5f;
            }
        }

        //ライン表示
        private void ShowLineIndicator(VisualElement target, bool above)
        {
            dropIndicatorLine.style.display = DisplayStyle.Flex;

            // The line must leave the container before IndexOf runs, or its own slot would shift
            // the target's index.
            if (dropIndicatorLine.parent != null)
            {
                dropIndicatorLine.parent.Remove(dropIndicatorLine);
            }

            // インデントを考慮
            var depth = target is LayerHierarchyElement element ? element.Depth : 0;
            // 20 px per depth level, so the line for a depth-2 row starts 40 px in.
            var indent = depth * 20;
            dropIndicatorLine.style.marginLeft = indent;

            int targetIndex = container.IndexOf(target);
            if (above)
            {
                container.Insert(targetIndex, dropIndicatorLine);
            }
            else
            {
                // Inserting after the target puts the line below it; index Count is valid, so this
                // also works for the last row.
                container.Insert(targetIndex + 1, dropIndicatorLine);
            }
        }

        //ハイライト表示
        private void ShowGroupHighlight(VisualElement target)
        {
            var bounds = target.worldBound;
            var containerBounds = container.worldBound;

            dropTargetHighlight.style.display = DisplayStyle.Flex;
            // Offsets are measured from the container's world bounds, but the highlight's parent
            // is this view.
            dropTargetHighlight.style.left = bounds.x - containerBounds.x;
            dropTargetHighlight.style.top = bounds.y - containerBounds.y;
            dropTargetHighlight.style.width = bounds.width;
            dropTargetHighlight.style.height = bounds.height;
        }

        //インジケーターの表示を全て隠す
        private void HideAllIndicators()
        {
            dropIndicatorLine.style.display = DisplayStyle.None;
            if (dropIndicatorLine.parent != null)
            {
                dropIndicatorLine.parent.Remove(dropIndicatorLine);
            }

            dropTargetHighlight.style.display = DisplayStyle.None;

            // Clears backgroundColor set inline by DetermineDropPosition so the rows fall back to
            // their stylesheet colour.
            foreach (var item in elementDict)
            {
                item.Value.style.backgroundColor = StyleKeyword.Null;
            }
        }


        //ドラッグ終了
        private void EndDrag(PointerUpEvent evt)
        {
            if (draggedElement == null)
                return;

            PerformDrop();

            PointerCaptureHelper.ReleasePointer(draggedElement, evt.pointerId);


            // 全要素の状態を復元
            foreach (var item in elementDict)
            {
                item.Value.style.opacity = 1f;
                item.Value.style.backgroundColor = StyleKeyword.Null;
            }

            draggedElement = null;
            Reset();
        }

        //何もない場所でPointerを離した場合にEndDragを実行
        private void OnGlobalPointerUp(PointerUpEvent evt)
        {
            if (anyElementDragging)
            {
                EndDrag(evt);
            }
        }

        private void PerformDrop()
        {
            // Reset puts empty strings in both ids, so a release with no target row since the last
            // reset does nothing.
            if (string.IsNullOrEmpty(sourceID) || string.IsNullOrEmpty(targetID)) return;
            // A row dropped onto itself issues no command.
            if (sourceID == targetID) return;


            switch (currentDropPosition)
            {
                case DropPosition.Above:
                    DropForInsertUp();
                    break;

                case DropPosition.Below:
                    DropForInsertDown();

                    break;

                case DropPosition.Inside:
                    DropForAddChild();

                    break;
            }
        }

        //ドロップ処理
        public void DropForAddChild()
        {
            // With no CommandHandler set, no command runs, but the target group is still opened
            // and the drag state reset.
            CommandHandler?.AddChild(sourceID, targetID);
            TryForceOpen(targetID);
            Reset();
        }

        public void DropForInsertUp()
        {
            CommandHandler?.InsertUp(sourceID, targetID);
            Reset();
        }

        public void DropForInsertDown()
        {
            CommandHandler?.InsertDown(sourceID, targetID);
            Reset();
        }

        //ドロップ後に開状態にする
        public void TryForceOpen(string targetID)
        {
            if (!elementDict.TryGetValue(targetID, out var element)) return;
            element.TryForceOpen();
        }

        public void OnDrag(string layerName)
        {
            isDragSubject.OnNext(true);
            Debug.Log("Dragging: " + layerName);
        }


        //初期状態に戻す
        public void Reset()
        {
            OnEndSubject.OnNext(Unit.Default);


            anyElementDragging = false;
            isDragSubject.OnNext(false);
            sourceID = "";
            targetID = "";
            HideAllIndicators();

            foreach (var item in elementDict)
            {
                item.Value.style.opacity = 1f;
                item.Value.style.backgroundColor = StyleKeyword.Null;
            }
        }

        //要素が選択された時の処理
        public void OnElementSelected(LayerHierarchyElement element)
        {
            foreach (var item in elementDict.Values)
            {
                item.SetSelected(false);
            }

            element.SetSelected(true);

            if (element.LayerData != null)
            {
                layerSelectSubject.OnNext(element.LayerData);
            }
        }


        /// <summary>
        /// Disposes the four subjects; the OnLayerSelect, OnLayerDeleteRequest and IsDrag
        /// properties return the same disposed objects afterwards.
        /// </summary>
        public void Dispose()
        {
            OnEndSubject?.Dispose();
            layerSelectSubject?.Dispose();
            layerDeleteRequestSubject?.Dispose();
            isDragSubject?.Dispose();
        }

        /// <summary>
        /// Row state kept across rebuilds and matched by id.
        /// </summary>
        [Serializable]
        public class HierarchyElementData
        {
            public string id;
            public bool isOpen;
            public bool isSelect;
        }

        private enum DropPosition
        {
            Above, // 要素の上に挿入
            Inside, // 要素の中に追加
            Below // 要素の下に挿入
        }

        /// <summary>
        /// Lets UXML create the view through the parameterless constructor.
        /// </summary>
        public class UxmlFactory : UxmlFactory<LayerHierarchyViewUIToolkit>
        {
        }

        /// <summary>
        /// Colours used for the view's background, indicator line, group highlight and drag
        /// highlight.
        /// </summary>
        private static class Theme
        {
            public static readonly Color Background = new Color(0.08235294f, 0.08235294f, 0.08235294f, 1f);
            public static readonly Color Surface = new Color(0.17254902f, 0.17254902f, 0.17254902f, 1f);
            public static readonly Color SurfaceDark = new Color(0.05490196f, 0.05490196f, 0.05490196f, 1f);
            public static readonly Color Black = new Color(0 / 255f, 0 / 255f, 0 / 255f, 1f);

            public static readonly Color Accent = Color.cyan;
            public static readonly Color AccentHover = new Color(0.300f, 0.500f, 0.700f, 0.3f);

            public static readonly Color TextPrimary = new Color(1.000f, 1.000f, 1.000f, 1f);
            public static readonly Color TextSecondary = new Color(0.700f, 0.700f, 0.700f, 1f);
            public static readonly Color TextMuted = new Color(0.500f, 0.500f, 0.500f, 1f);
            public static readonly Color SelectionHighlight = new Color(0f, 0.7f, 1f, 0.15f);
            public static readonly Color DragHighlight = new Color(0.3f, 0.5f, 0.7f, 0.3f);
            public static readonly Color HoverBackground = new Color(0.19607843f, 0.19607843f, 0.19607843f, 1f);
        }
    }

    /// <summary>
    /// Decouples anyone asking for a folder to be revealed from the code that handles it. Because
    /// the event is static, handlers stay attached until they remove themselves.
    /// </summary>
    public static class LayerRevealBus
    {
        public static event Action<string> RevealFolderRequested;

        public static void RequestRevealFolder(string layerId)
        {
            // Null or empty ids are dropped without raising the event.
            if (string.IsNullOrEmpty(layerId)) return;
            RevealFolderRequested?.Invoke(layerId);
        }
    }
}
