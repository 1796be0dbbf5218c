/*
 * Draws a rubber-band rectangle when the left button is pressed on empty space of the target and
 * then dragged, and selects the nodes and connections it touches. The pointer handlers move
 * through three states: pending after a press on empty space, dragging once the pointer passes the
 * threshold, and a separate port flag that lets port drags pass through. Presses on nodes, hit
 * boxes, popups and tagged inline UI are left alone. On release, the box is mapped into the
 * content layer's space and tested against node bounds and connection hit boxes, while a click
 * with no drag clears the selection instead.
 */
using UnityEngine;
using UnityEngine.UIElements;

namespace SymeVex.UIToolkit
{
    public class BoxSelectionManipulator : PointerManipulator
    {
        /// <summary>
        /// Distance in target-local units the pointer must move from the press before a pending
        /// press becomes a drag; for example, (10,10) to (12,12) is about 2.83 and stays pending,
        /// while (13,12) is about 3.61 and starts the box.
        /// </summary>
        private const float DragThreshold = 3f;
        
        /// <summary>
        /// Set by a left press on empty space and cleared on release or cancel; a release while
        /// only pending counts as a click that clears the selection.
        /// </summary>
        private bool isPending = false;
        private bool isDragging = false;
        /// <summary>
        /// Marks a press that began on a port, so that the matching release is skipped and is
        /// treated neither as a click nor as a box selection.
        /// </summary>
        private bool isPortDragging = false;
        /// <summary>
        /// Press point in the target's local space; every box rectangle is measured from here.
        /// </summary>
        private Vector2 startPos;
        private VisualElement selectionBox;
        /// <summary>
        /// Coordinate space in which node bounds and hit boxes are tested; used only when
        /// converting the final rectangle.
        /// </summary>
        private VisualElement contentLayer;

        public BoxSelectionManipulator(VisualElement target, VisualElement contentLayer)
        {
            this.contentLayer = contentLayer;

            selectionBox = new VisualElement();
            selectionBox.name = "SelectionBox";
            selectionBox.style.position = Position.Absolute;
            selectionBox.style.borderLeftWidth = 1;
            selectionBox.style.borderRightWidth = 1;
            selectionBox.style.borderTopWidth = 1;
            selectionBox.style.borderBottomWidth = 1;
            selectionBox.style.borderLeftColor = new Color(0.3f, 0.5f, 1f);
            selectionBox.style.borderRightColor = new Color(0.3f, 0.5f, 1f);
            selectionBox.style.borderTopColor = new Color(0.3f, 0.5f, 1f);
            selectionBox.style.borderBottomColor = new Color(0.3f, 0.5f, 1f);
            selectionBox.style.backgroundColor = new Color(0.3f, 0.5f, 1f, 0.1f);
            selectionBox.style.display = DisplayStyle.None;
            // Ignoring picking lets presses and moves over the box reach the elements beneath it.
            selectionBox.pickingMode = PickingMode.Ignore;
            // Set last: the target's registration adds the selection box, which must exist by then.
            this.target = target;
        }

        protected override void RegisterCallbacksOnTarget()
        {
            // TrickleDown gives the target each event before its descendants, so a press on empty
            // space can be claimed and stopped before children react.
            target.RegisterCallback<PointerDownEvent>(OnPointerDown, TrickleDown.TrickleDown);
            target.RegisterCallback<PointerMoveEvent>(OnPointerMove, TrickleDown.TrickleDown);
            target.RegisterCallback<PointerUpEvent>(OnPointerUp, TrickleDown.TrickleDown);
            target.RegisterCallback<PointerCancelEvent>(OnPointerCancel, TrickleDown.TrickleDown);

            // As a child of the target, the box's left/top styles line up with evt.localPosition
            // measured on the target.
            target.Add(selectionBox);
        }

        protected override void UnregisterCallbacksFromTarget()
        {
            target.UnregisterCallback<PointerDownEvent>(OnPointerDown, TrickleDown.TrickleDown);
            target.UnregisterCallback<PointerMoveEvent>(OnPointerMove, TrickleDown.TrickleDown);
            target.UnregisterCallback<PointerUpEvent>(OnPointerUp, TrickleDown.TrickleDown);
            target.UnregisterCallback<PointerCancelEvent>(OnPointerCancel, TrickleDown.TrickleDown);

            selectionBox.RemoveFromHierarchy();
        }

        // --- イベント処理 ---

        private void OnPointerDown(PointerDownEvent evt)
        {
            // Only the left button starts anything; other buttons pass through unchanged.
            if (evt.button == 0)
            {
                // Ctrl は Panning などに任せる
                if (evt.ctrlKey) return;

                // ポート直下のクリックか判定
                if (IsClickingOnPort(evt))
                {
                    // Nothing is captured or stopped here, so the port's own handlers still
                    // receive the press.
                    isPortDragging = true;
                    return; 
                }

                // 要素（Node, Field）の上ならBS開始しない、かつ空白クリック時の選択解除も行わない
                if (IsClickingOnElement(evt))
                {
                    // Returning without setting isPending also means the release will not clear
                    // the selection.
                    return;
                }

                isPending = true;
                startPos = evt.localPosition;
                
                // Capture keeps later move and up events routed to the target even if the pointer
                // leaves it, so the release is always seen.
                PointerCaptureHelper.CapturePointer(target, evt.pointerId);
                
                evt.StopImmediatePropagation();
            }
        }

        private void OnPointerMove(PointerMoveEvent evt)
        {
            if (isPending && !isDragging)
            {
                if (Vector2.Distance(startPos, evt.localPosition) > DragThreshold)
                {
                    isDragging = true;
                    selectionBox.style.display = DisplayStyle.Flex;
                }
            }

            if (isDragging)
            {
                UpdateSelectionBox(startPos, evt.localPosition);
                evt.StopImmediatePropagation();
            }
        }

        private void OnPointerUp(PointerUpEvent evt)
        {
            // ポート操作中なら中断して何もしない
            if (isPortDragging)
            {
                isPortDragging = false;
                return;
            }

            if (isDragging)
            {
                // A drag released with another button still ends and hides the box, but selects
                // nothing.
                if (evt.button == 0)
                {
                    Rect rect = GetSelectionRect(startPos, evt.localPosition);
                    SelectNodesInRect(rect);
                }
                
                isDragging = false;
                isPending = false;
                selectionBox.style.display = DisplayStyle.None;
                
                if (PointerCaptureHelper.HasPointerCapture(target, evt.pointerId))
                {
                    PointerCaptureHelper.ReleasePointer(target, evt.pointerId);
                }
                
                evt.StopImmediatePropagation();
            }
            else if (isPending)
            {
                // A press and release on empty space with no drag past the threshold is a plain
                // click.
                isPending = false;
                
                // Holding Ctrl at release keeps the current selection.
                if (evt.button == 0 && !evt.ctrlKey && SelectionManager.instance != null)
                {
                    SelectionManager.instance.ClearSelection();
                }
                
                if (PointerCaptureHelper.HasPointerCapture(target, evt.pointerId))
                {
                    PointerCaptureHelper.ReleasePointer(target, evt.pointerId);
                }
                
                evt.StopImmediatePropagation();
            }
        }

        private void OnPointerCancel(PointerCancelEvent evt)
        {
            // A cancelled drag selects nothing; it only hides the box and drops capture.
            if (isDragging || isPending)
            {
                isDragging = false;
                isPending = false;
                selectionBox.style.display = DisplayStyle.None;
                
                if (PointerCaptureHelper.HasPointerCapture(target, evt.pointerId))
                {
                    PointerCaptureHelper.ReleasePointer(target, evt.pointerId);
                }
            }
        }

        // --- ヘルパーメソッド ---

        private bool IsClickingOnPort(PointerDownEvent evt)
        {
            // Walks from the hit element up through its ancestors, so a press on any child of a
            // port counts as a port press.
            var current = evt.target as VisualElement;
            while (current != null)
            {
                if (current is Port) return true;
                current = current.parent;
            }
            return false;
        }

        // Node, MIDIオーバーレイ, パーティクルやスライダー等の入力要素を検知
        private bool IsClickingOnElement(PointerDownEvent evt)
        {
            // Any ancestor of one of these types, or carrying one of these USS classes, blocks box
            // selection.
            var current = evt.target as VisualElement;
            while (current != null)
            {
                // Nodeそのもの、モジュール固有UI(非ドラッグゾーン)、MIDIアサイン中のOverlay等
                if (current is Node || 
                    current is ConnectionLineHitBox || 
                    current is NodeCreatorWindow ||
                    current is MidiAssignOverlay ||
                    current.ClassListContains("node-editor-popup") || 
                    current.ClassListContains("non-draggable-node-ui") ||
                    current.ClassListContains("port-inline-field"))
                {
                    return true;
                }
                current = current.parent;
            }
            return false;
        }

        private void UpdateSelectionBox(Vector2 start, Vector2 end)
        {
            // Normalizes a drag in any direction: (50,40) to (20,70) gives left 20, top 40, width
            // 30 and height 30.
            float x = Mathf.Min(start.x, end.x);
            float y = Mathf.Min(start.y, end.y);
            float width = Mathf.Abs(end.x - start.x);
            float height = Mathf.Abs(end.y - start.y);

            selectionBox.style.left = x;
            selectionBox.style.top = y;
            selectionBox.style.width = width;
            selectionBox.style.height = height;
        }

        private Rect GetSelectionRect(Vector2 start, Vector2 end)
        {
            // Same normalization as UpdateSelectionBox, so the tested area matches the drawn box.
            float x = Mathf.Min(start.x, end.x);
            float y = Mathf.Min(start.y, end.y);
            float width = Mathf.Abs(end.x - start.x);
            float height = Mathf.Abs(end.y - start.y);
            
            return new Rect(x, y, width, height);
        }

        private void SelectNodesInRect(Rect rect)
        {
            if (SelectionManager.instance == null) return;

            // Ctrl is read at release; because a press with Ctrl never starts a box, Ctrl must be
            // pressed during the drag to add to the selection instead of replacing it.
            bool isMultiSelect = Input.GetKey(KeyCode.LeftControl) || Input.GetKey(KeyCode.RightControl);

            if (!isMultiSelect)
            {
                SelectionManager.instance.ClearSelection();
            }

            Rect worldRectInContent = TransformRectToContentLayer(rect);

            if (NodeRegistry.instance != null)
            {
                var allBehaviours = NodeRegistry.instance.GetAllBehaviours();
                foreach (var nb in allBehaviours)
                {
                    if (nb.GeneratedNode != null)
                    {
                        // Overlaps counts any shared area, so a node that is only partly covered
                        // is still selected.
                        var nodeRect = nb.GeneratedNode.localBound;
                        if (worldRectInContent.Overlaps(nodeRect))
                        {
                            SelectionManager.instance.Select(nb, true);
                        }
                    }
                }
            }

            if (EdgeManager.instance != null)
            {
                var connections = EdgeManager.instance.GetAllConnections();
                foreach (var edge in connections)
                {
                    if (edge.HitBox != null)
                    {
                        // Connections are tested through their hit box, so a box that crosses a
                        // line selects it even when neither end node is inside.
                        if (edge.HitBox.IntersectsRect(worldRectInContent))
                        {
                            SelectionManager.instance.Select(edge, true);
                        }
                    }
                }
            }
        }

        private Rect TransformRectToContentLayer(Rect rect)
        {
            // Each corner goes from target-local to world to content-local, which undoes pan or
            // zoom on the layer; with the layer scaled 2× and no offset, a 100×50 box becomes
            // 50×25.
            var worldMin = target.LocalToWorld(new Vector2(rect.xMin, rect.yMin));
            var worldMax = target.LocalToWorld(new Vector2(rect.xMax, rect.yMax));

            Vector2 layerMin = contentLayer.WorldToLocal(worldMin);
            Vector2 layerMax = contentLayer.WorldToLocal(worldMax);

            return new Rect(layerMin.x, layerMin.y, layerMax.x - layerMin.x, layerMax.y - layerMin.y);
        }
    }
}
