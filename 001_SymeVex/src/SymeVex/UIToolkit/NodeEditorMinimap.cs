/*
 * Overlays a small map in the bottom-right corner of the node editor that shows a worldRange-sized
 * square of canvas space centered on the current view. A fixed, centered rectangle stands for the
 * visible viewport, and pooled green boxes stand for the nodes of the active project's modules.
 * Nothing refreshes on its own: UpdateMinimap must be called from outside, and it recomputes
 * viewportCenter from the PanZoomManipulator's pan and zoom before placing node boxes relative to
 * that center. Pressing or dragging in the map turns the pointer position into a world point
 * offset from the center saved at press time, then pans the editor there with SetPanOffsetDirect.
 * The header button instead pans the world origin to the middle of the screen.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;

namespace SymeVex.UIToolkit {
    /// <summary>
    /// ノードエディタ専用のミニマップ
    /// </summary>
    public class NodeEditorMinimap : VisualElement {
        /// <summary>
        /// Read for the current pan offset and zoom, and given new pan offsets when the map is
        /// pressed or the home button is clicked.
        /// </summary>
        private PanZoomManipulator panZoomManipulator;
        /// <summary>
        /// Only its resolved width and height are used; divided by the zoom, they give the visible
        /// viewport size in world units.
        /// </summary>
        private VisualElement transformedArea;
        private VisualElement mapArea;
        private VisualElement viewportIndicator; // 現在見てるrect領域
        private float minimapWidth = 200f; // minimapの横幅
        private float minimapHeight = 150f; // minimapの縦幅
        /// <summary>
        /// Both map axes span this many world units, so a map area wider than it is tall covers
        /// fewer world units per pixel horizontally than vertically; at 200 px wide, each
        /// horizontal pixel is 4 units.
        /// </summary>
        private float worldRange = 800f;      // minimapに表示するワールド範囲
        
        private bool isDragging = false;
        /// <summary>
        /// World point at the middle of the screen, refreshed only by UpdateViewportCenter; node
        /// boxes are placed relative to it, and a drag starts from it.
        /// </summary>
        private Vector2 viewportCenter;
        private Vector2 dragBaseCenter;  // ドラッグ開始時のviewportCenter（累積を防ぐ）
        
        // ノード表示用：ノード位置のリスト
        private List<VisualElement> nodeIndicators = new List<VisualElement>();
        
        /// <summary>
        /// Both arguments are dereferenced by the pan and layout calculations below, so neither may
        /// be null.
        /// </summary>
        public NodeEditorMinimap(PanZoomManipulator panZoomManipulator, VisualElement transformedArea) {
            this.panZoomManipulator = panZoomManipulator;
            this.transformedArea = transformedArea;
            
            BuildUI();
            RegisterCallbacks();
        }

        private void BuildUI() {
            // ミニマップ全体
            style.position = Position.Absolute;
            // Absolute position with right and bottom offsets pins the minimap 10 px from its
            // parent's bottom-right corner, outside the parent's flow layout.
            style.right = 10;
            style.bottom = 10;
            style.width = minimapWidth;
            style.height = minimapHeight;
            style.backgroundColor = new Color(0.1f, 0.1f, 0.12f, 0.9f);
            style.borderTopLeftRadius = 4;
            style.borderTopRightRadius = 4;
            style.borderBottomLeftRadius = 4;
            style.borderBottomRightRadius = 4;
            style.borderTopWidth = 1;
            style.borderBottomWidth = 1;
            style.borderLeftWidth = 1;
            style.borderRightWidth = 1;
            style.borderTopColor = new Color(0.3f, 0.3f, 0.35f);
            style.borderBottomColor = new Color(0.08f, 0.08f, 0.09f);
            style.borderLeftColor = new Color(0.2f, 0.2f, 0.22f);
            style.borderRightColor = new Color(0.2f, 0.2f, 0.22f);
            // Position picking lets the minimap itself receive pointer events, so its trickle-down
            // handlers see presses anywhere on it.
            pickingMode = PickingMode.Position;

            // ヘッダー
            var header = new VisualElement();
            // OnMinimapPointerDown ignores presses above y 20 in the minimap's local space, so
            // this height and that check must change together.
            header.style.height = 20;
            header.style.backgroundColor = new Color(0.15f, 0.15f, 0.16f);
            header.style.borderBottomWidth = 1;
            header.style.borderBottomColor = new Color(0.08f, 0.08f, 0.09f);
            header.style.flexDirection = FlexDirection.Row;
            header.style.alignItems = Align.Center;
            header.style.justifyContent = Justify.SpaceBetween;
            header.style.paddingLeft = 6;
            header.style.paddingRight = 4;
            header.pickingMode = PickingMode.Position;
            
            var title = new Label("Minimap");
            title.style.fontSize = 10;
            title.style.color = new Color(0.7f, 0.7f, 0.7f);
            // The label ignores picking so that presses on it count as presses on the header.
            title.pickingMode = PickingMode.Ignore;
            header.Add(title);

            // センタリングボタン
            var centerButton = new Button(() => CenterOnOrigin());
            centerButton.text = "⌂";  // ホームアイコン
            centerButton.style.width = 20;
            centerButton.style.height = 16;
            centerButton.style.fontSize = 10;
            centerButton.style.paddingLeft = 0;
            centerButton.style.paddingRight = 0;
            centerButton.style.paddingTop = 0;
            centerButton.style.paddingBottom = 0;
            centerButton.style.marginLeft = 0;
            centerButton.style.marginRight = 0;
            centerButton.style.backgroundColor = new Color(0.2f, 0.2f, 0.22f);
            centerButton.style.borderTopWidth = 0;
            centerButton.style.borderBottomWidth = 0;
            centerButton.style.borderLeftWidth = 0;
            centerButton.style.borderRightWidth = 0;
            centerButton.style.borderTopLeftRadius = 2;
            centerButton.style.borderTopRightRadius = 2;
            centerButton.style.borderBottomLeftRadius = 2;
            centerButton.style.borderBottomRightRadius = 2;
            centerButton.style.color = new Color(0.8f, 0.8f, 0.8f);
            centerButton.tooltip = "Center on origin (0, 0)";
            // The leave handler restores the button's base background color, so both colors must
            // change together.
            centerButton.RegisterCallback<MouseEnterEvent>(evt => {
                centerButton.style.backgroundColor = new Color(0.3f, 0.5f, 0.7f);
            });
            centerButton.RegisterCallback<MouseLeaveEvent>(evt => {
                centerButton.style.backgroundColor = new Color(0.2f, 0.2f, 0.22f);
            });
            header.Add(centerButton);
            
            Add(header);

            // ミニマップ描画エリア
            mapArea = new VisualElement();
            mapArea.name = "MapArea";
            mapArea.style.flexGrow = 1;
            // Node boxes and the viewport rectangle can fall partly or fully outside the map when
            // they lie beyond worldRange or when the viewport is larger than it; hidden overflow
            // clips them to the map area.
            mapArea.style.overflow = Overflow.Hidden;
            mapArea.pickingMode = PickingMode.Position;
            Add(mapArea);

            // 現在見てる領域のインジケーター
            viewportIndicator = new VisualElement();
            viewportIndicator.name = "ViewportIndicator";
            viewportIndicator.style.position = Position.Absolute;
            viewportIndicator.style.backgroundColor = new Color(0.3f, 0.5f, 0.8f, 0.3f); // 半透過の青
            viewportIndicator.style.borderTopWidth = 1;
            viewportIndicator.style.borderBottomWidth = 1;
            viewportIndicator.style.borderLeftWidth = 1;
            viewportIndicator.style.borderRightWidth = 1;
            viewportIndicator.style.borderTopColor = new Color(0.4f, 0.6f, 1.0f, 0.8f);
            viewportIndicator.style.borderBottomColor = new Color(0.4f, 0.6f, 1.0f, 0.8f);
            viewportIndicator.style.borderLeftColor = new Color(0.4f, 0.6f, 1.0f, 0.8f);
            viewportIndicator.style.borderRightColor = new Color(0.4f, 0.6f, 1.0f, 0.8f);
            // The rectangle ignores picking so it never takes presses meant for the map.
            viewportIndicator.pickingMode = PickingMode.Ignore;
            mapArea.Add(viewportIndicator);
        }

        private void RegisterCallbacks() {
            // ミニマップ上のクリック/ドラッグでパン移動
            RegisterCallback<PointerDownEvent>(OnMinimapPointerDown, TrickleDown.TrickleDown);
            // Down, move and up are registered in the trickle-down phase so the minimap handles
            // them before its children do; leave uses the default phase.
            RegisterCallback<PointerMoveEvent>(OnMinimapPointerMove, TrickleDown.TrickleDown);
            RegisterCallback<PointerUpEvent>(OnMinimapPointerUp, TrickleDown.TrickleDown);
            RegisterCallback<PointerLeaveEvent>(OnMinimapPointerLeave);
        }

        private void OnMinimapPointerDown(PointerDownEvent evt) {
            // Only the primary button starts a drag.
            if (evt.button == 0) { // 左クリック
                // ヘッダー領域（高さ20px）のクリックはドラッグを開始しない
                if (evt.localPosition.y < 20) {
                    return;
                }
                // Capturing the pointer keeps move and up events coming to this element while the
                // pointer is outside it during the drag.
                isDragging = true;
                this.CapturePointer(evt.pointerId);
                dragBaseCenter = viewportCenter;  // 現在の中心を基準として保存
                // evt.position is in panel space; converting it to mapArea space puts (0, 0) at
                // the map area's top-left corner, just below the header.
                Vector2 localPos = mapArea.WorldToLocal(evt.position);
                NavigateToPosition(localPos);
                // Stopping propagation keeps the press from being handled again further along the
                // event path.
                evt.StopPropagation();
            }
        }

        private void OnMinimapPointerMove(PointerMoveEvent evt) {
            if (isDragging) {
                // Each move navigates from the fixed dragBaseCenter, so the view follows the
                // pointer's absolute spot on the map instead of adding up deltas from every move.
                Vector2 localPos = mapArea.WorldToLocal(evt.position);
                NavigateToPosition(localPos);
                evt.StopPropagation();
            }
        }

        private void OnMinimapPointerUp(PointerUpEvent evt) {
            if (isDragging) {
                isDragging = false;
                this.ReleasePointer(evt.pointerId);
                evt.StopPropagation();
            }
        }

        private void OnMinimapPointerLeave(PointerLeaveEvent evt) {
            // While the element still holds the capture, leaving its bounds keeps the drag going;
            // the drag is dropped here only if the capture was already lost.
            if (isDragging && !this.HasPointerCapture(evt.pointerId)) {
                isDragging = false;
                this.ReleasePointer(evt.pointerId);
            }
        }

        /// <summary>
        /// Converts a point in map-area pixels into a world point relative to dragBaseCenter, then
        /// pans so that point lands in the middle of the screen.
        /// </summary>
        private void NavigateToPosition(Vector2 mapLocalPos) {
            // ミニマップ座標からワールド座標に変換
            Vector2 mapSize = new Vector2(mapArea.resolvedStyle.width, mapArea.resolvedStyle.height);
            
            // A map area with no size yet has nothing to map onto, and returning here avoids
            // dividing by zero.
            if (mapSize.x <= 0 || mapSize.y <= 0) return;

            // ミニマップ上の点を-400~400の範囲（合計800の幅）でワールド座標に変換
            float normalizedX = (mapLocalPos.x / mapSize.x) - 0.5f;
            float normalizedY = (mapLocalPos.y / mapSize.y) - 0.5f;
            
            // Each axis maps the map's full extent to -0.5 through 0.5; on a 200 px wide map, a
            // press at x 150 gives 0.25, and 0.25 × 800 is a shift of 200 units to the right of
            // the base center.
            float deltaWorldX = normalizedX * worldRange;
            float deltaWorldY = normalizedY * worldRange;
            
            // 移動量を加算してviewportCenterを計算
            float worldX = dragBaseCenter.x + deltaWorldX;
            // Pressing the exact middle of the map gives a zero offset, so the view stays centered
            // where it was when the press began.
            float worldY = dragBaseCenter.y + deltaWorldY;

            // Every world-size calculation below divides by this scale, so it must be nonzero.
            float zoomScale = panZoomManipulator.GetZoomScale();
            
            // ビューポートのサイズ（ワールド座標）
            float viewportWorldWidth = transformedArea.resolvedStyle.width / zoomScale;
            // Screen size divided by zoom is the viewport size in world units; a 1000 px wide area
            // at zoom 2 covers 500 units.
            float viewportWorldHeight = transformedArea.resolvedStyle.height / zoomScale;

            // 指定位置が画面中央に来るようなpanOffsetを計算
            float panX = -(worldX - viewportWorldWidth / 2f) * zoomScale;
            // The pan offset puts the view's left edge at world -panX / zoom; for worldX 300,
            // width 500 and zoom 2, panX is -(300 - 250) × 2 = -100, which puts the left edge at
            // 50 and the screen center at 300.
            float panY = -(worldY - viewportWorldHeight / 2f) * zoomScale;

            // パンオフセットを直接設定
            panZoomManipulator.SetPanOffsetDirect(panX, panY);
        }
        
        /// <summary>
        /// Uses the same formula as NavigateToPosition with the target world point fixed at (0, 0),
        /// and does not depend on the drag state.
        /// </summary>
        private void CenterOnOrigin() {
            // 原点 (0, 0) を画面中央に移動
            float zoomScale = panZoomManipulator.GetZoomScale();
            float viewportWorldWidth = transformedArea.resolvedStyle.width / zoomScale;
            float viewportWorldHeight = transformedArea.resolvedStyle.height / zoomScale;
            
            // 原点を画面中央に来るようなpanOffsetを計算
            float panX = (viewportWorldWidth / 2f) * zoomScale;
            // The zoom factors cancel, so the offset is just half the area's pixel size; a 1000 ×
            // 600 area gives (500, 300) at any zoom.
            float panY = (viewportWorldHeight / 2f) * zoomScale;

            panZoomManipulator.SetPanOffsetDirect(panX, panY);
        }

        /// <summary>
        /// ミニマップを更新（外部から呼ぶ用）
        /// </summary>
        public void UpdateMinimap() {
            // The center must be refreshed first, because UpdateNodeIndicators positions every
            // node box relative to it.
            UpdateViewportCenter();
            UpdateViewportIndicator();
            UpdateNodeIndicators();
        }

        /// <summary>
        /// 現在の画面中央位置を計算
        /// </summary>
        private void UpdateViewportCenter() {
            // Inverts the pan formula used by NavigateToPosition: the screen's left edge is at
            // -panOffset.x / zoom, and the center is half a viewport width further on.
            Vector2 panOffset = panZoomManipulator.GetPanOffset();
            float zoomScale = panZoomManipulator.GetZoomScale();

            float viewportWorldWidth = transformedArea.resolvedStyle.width / zoomScale;
            float viewportWorldHeight = transformedArea.resolvedStyle.height / zoomScale;

            // パンオフセットからワールド座標の中心位置を逆算
            float worldX = (-panOffset.x) / zoomScale;
            float worldY = (-panOffset.y) / zoomScale;
            
            // For panOffset.x -100, zoom 2 and a 500-unit-wide viewport, the left edge is at 50
            // and the center x is at 300.
            viewportCenter = new Vector2(worldX + viewportWorldWidth / 2f, worldY + viewportWorldHeight / 2f);
        }

        /// <summary>
        /// ビューポートインジケーターを更新
        /// </summary>
        private void UpdateViewportIndicator() {
            Vector2 mapSize = new Vector2(mapArea.resolvedStyle.width, mapArea.resolvedStyle.height);
            
            // Leaves the rectangle as it was while the map area has no size.
            if (mapSize.x <= 0 || mapSize.y <= 0) return;

            float zoomScale = panZoomManipulator.GetZoomScale();

            // ビューポートのワールドサイズ
            float viewportWorldWidth = transformedArea.resolvedStyle.width / zoomScale;
            float viewportWorldHeight = transformedArea.resolvedStyle.height / zoomScale;

            // ミニマップ上のインジケーターサイズを逆算
            float indicatorWidth = (viewportWorldWidth / worldRange) * mapSize.x;
            // The rectangle's share of the map equals the viewport's share of worldRange; a
            // 500-unit-wide viewport on a 200 px map gives 125 px, and a viewport wider than 800
            // units gives a rectangle wider than the map, which is clipped.
            float indicatorHeight = (viewportWorldHeight / worldRange) * mapSize.y;

            // ミニマップ上の表示位置（常に画面中央）
            // viewportCenterは無限キャンバス座標なので位置計算には使わない
            float posX = (mapSize.x - indicatorWidth) / 2f;
            // Because the map is always centered on viewportCenter, only the rectangle's size
            // changes with zoom and window size; a rectangle larger than the map gets a negative
            // offset.
            float posY = (mapSize.y - indicatorHeight) / 2f;

            // インジケーターを更新
            viewportIndicator.style.left = posX;
            viewportIndicator.style.top = posY;
            // The 10 px floor keeps the rectangle visible when zoomed far in, where the viewport
            // covers only a few world units.
            viewportIndicator.style.width = Mathf.Max(indicatorWidth, 10f);
            viewportIndicator.style.height = Mathf.Max(indicatorHeight, 10f);
        }

        /// <summary>
        /// ノード位置インジケーターを更新
        /// </summary>
        private void UpdateNodeIndicators() {
            // Number of pooled boxes filled in this pass; boxes at this index and beyond are
            // hidden at the end.
            int usedCount = 0;
            
            // With no active project, or with no laid-out map, no node is drawn and every existing
            // box is hidden by the loop at the end.
            var project = EdgeManager.instance?.projectManager?.ActiveProject;
            Vector2 mapSize = new Vector2(mapArea.resolvedStyle.width, mapArea.resolvedStyle.height);

            if (project != null && mapSize.x > 0 && mapSize.y > 0) {
                foreach (var module in project.modules) {
                    if (module?.GeneratedNode != null) {
                        VisualElement nodeEl = module.GeneratedNode;
                        
                        // ノードのワールド座標（left/top）を取得
                        var transform = nodeEl.style.left.value;
                        var topTransform = nodeEl.style.top.value;
                        
                        // Position is read from each node's inline left and top style, which are
                        // the world coordinates it was placed at, not its resolved layout.
                        float worldX = transform.value;
                        float worldY = topTransform.value;
                        
                        // ワールドサイズ
                        float nodeWidth = nodeEl.resolvedStyle.width;
                        // Resolved sizes can be NaN or zero before the node's first layout; this
                        // case is handled below.
                        float nodeHeight = nodeEl.resolvedStyle.height;
                        
                        // 位置が NaN のノードはスキップし、未確定のサイズは既定値を使う
                        if (float.IsNaN(worldX) || float.IsNaN(worldY)) continue;
                        // A node without a usable size is drawn as if it were 100 × 50 world
                        // units.
                        if (float.IsNaN(nodeWidth) || nodeWidth <= 0) nodeWidth = 100f;
                        if (float.IsNaN(nodeHeight) || nodeHeight <= 0) nodeHeight = 50f;
                        
                        // ノード中心のワールド座標
                        float nodeWorldX = worldX + (nodeWidth / 2f);
                        float nodeWorldY = worldY + (nodeHeight / 2f);

                        // 画面中央からの相対位置を計算
                        float relativeX = nodeWorldX - viewportCenter.x;
                        // These are offsets from the screen center; zero means the node sits in
                        // the middle of the viewport rectangle.
                        float relativeY = nodeWorldY - viewportCenter.y;

                        // ミニマップ座標に変換（800x800の無限キャンバスを200x150のミニマップに表示）
                        float indicatorX = ((relativeX / worldRange + 0.5f) * mapSize.x) - ((nodeWidth / worldRange) * mapSize.x / 2f);
                        // Centers the box on the node's mapped center: for relativeX 200, a node
                        // 100 units wide and a 200 px map, the center maps to (0.25 + 0.5) × 200 =
                        // 150, the width to 25 px, and the left edge to 150 - 12.5 = 137.5.
                        float indicatorY = ((relativeY / worldRange + 0.5f) * mapSize.y) - ((nodeHeight / worldRange) * mapSize.y / 2f);
                        // Floors of 4 × 3 px keep small nodes visible as a dot.
                        float indicatorWidth = Mathf.Max((nodeWidth / worldRange) * mapSize.x, 4f);
                        float indicatorHeight = Mathf.Max((nodeHeight / worldRange) * mapSize.y, 3f);

                        // Boxes are reused by index, so the number of created elements only grows
                        // to the largest node count seen.
                        var indicator = GetIndicator(usedCount);
                        // 使用するインジケーターは明示的に表示状態に戻す
                        indicator.style.display = DisplayStyle.Flex;
                        indicator.style.left = indicatorX;
                        indicator.style.top = indicatorY;
                        indicator.style.width = indicatorWidth;
                        indicator.style.height = indicatorHeight;

                        usedCount++;
                    }
                }
            }

            // 余ったインジケーターを非表示
            for (int i = usedCount; i < nodeIndicators.Count; i++) {
                // Surplus boxes are hidden rather than removed, so a later pass with more nodes
                // can reuse them.
                nodeIndicators[i].style.display = DisplayStyle.None;
            }
        }

        /// <summary>
        /// The only caller passes indices in ascending order from 0, so an index past the pool
        /// always equals its count and exactly one new box is appended.
        /// </summary>
        private VisualElement GetIndicator(int index) {
            if (index < nodeIndicators.Count) {
                return nodeIndicators[index];
            }

            var indicator = new VisualElement();
            indicator.style.position = Position.Absolute;
            indicator.style.backgroundColor = new Color(0.5f, 0.7f, 0.5f, 0.8f);
            indicator.style.borderTopLeftRadius = 1;
            indicator.style.borderTopRightRadius = 1;
            indicator.style.borderBottomLeftRadius = 1;
            indicator.style.borderBottomRightRadius = 1;
            indicator.pickingMode = PickingMode.Ignore;
            
            // Add appends the box as mapArea's last child, which draws over earlier children,
            // including the viewport rectangle, until the rectangle is brought forward below.
            mapArea.Add(indicator);
            nodeIndicators.Add(indicator);
            
            // viewportIndicatorを最前面に保つ
            viewportIndicator.BringToFront();
            
            return indicator;
        }
    }
}
