/*
 * Builds one node-browser tile, a thumbnail over a truncated name, and wires pointer handling that
 * tells a click apart from a drag. The press, drag, start-position and ghost state lives in locals
 * captured by the callbacks, so each tile tracks its own gesture. Once movement passes a
 * threshold, a ghost thumbnail follows the cursor inside the editor content area. On release, a
 * drag goes through DropAt, which maps the cursor into canvas coordinates, and a click spawns at
 * the view centre; both end in SpawnCentered and the module factory.
 */
using SymeVex;
using SymeVex.Localization;
using SymeVex.ModularSystemV2;
using SymeVex.UIToolkit.NodeThumbnail;
using UnityEngine;
using UnityEngine.UIElements;

namespace SymeVex.UIToolkit.NodeBrowser
{
    /// <summary>
    /// Grid tile for one node: thumbnail on top, name below. Two interaction modes:
    ///   - click:     spawn immediately at the canvas view centre
    ///   - left-drag: a ghost thumbnail follows the cursor; releasing inside the canvas
    ///     drops a node there, releasing elsewhere does nothing.
    /// </summary>
    public static class NodeTile
    {
        public static VisualElement Create(NodeThumbnailDatabase db, NodeInfo info, int thumbHeight, int captionFontSize, int cornerRadius = 5)
        {
            var tile = new VisualElement();
            tile.style.marginTop = 6;
            tile.style.marginBottom = 6;
            tile.style.alignItems = Align.Center;
            // The tooltip carries the description; without one it falls back to the name.
            tile.tooltip = string.IsNullOrEmpty(info.Description) ? info.Name : Loc.T(info.Description);

            var img = NodeThumbnailUI.MakeThumbnail(db, info, thumbHeight, cornerRadius);
            tile.Add(img);

            // Single-line name below the thumbnail, truncated with an ellipsis.
            var label = new Label(info.Name);
            label.style.fontSize = captionFontSize;
            label.style.color = new Color(0.95f, 0.95f, 0.97f);
            label.style.unityTextAlign = TextAnchor.MiddleCenter;
            // The caption is capped at 1.7 times the thumbnail height, so a thumbHeight of 80
            // allows 136 px before the ellipsis.
            label.style.maxWidth = thumbHeight * 1.7f;
            label.style.marginTop = 3;
            label.style.whiteSpace = WhiteSpace.NoWrap;
            label.style.overflow = Overflow.Hidden;
            label.style.textOverflow = TextOverflow.Ellipsis;
            tile.Add(label);

            // Hover only dims the image; the label keeps full opacity.
            tile.RegisterCallback<MouseEnterEvent>(_ => img.style.opacity = 0.78f);
            tile.RegisterCallback<MouseLeaveEvent>(_ => img.style.opacity = 1.0f);

            // --- Drag-to-drop (left button) ---
            bool pressed = false, dragging = false;
            Vector2 downPos = Vector2.zero;
            VisualElement ghost = null;

            tile.RegisterCallback<PointerDownEvent>(evt =>
            {
                // Only button 0 starts a gesture; with any other button pressed stays false and
                // the move and up handlers return early.
                if (evt.button != 0) return;
                pressed = true; dragging = false;
                downPos = evt.position;
                // Capturing keeps move and up events coming to this tile after the cursor leaves
                // it, which is how a drag can finish over the canvas.
                tile.CapturePointer(evt.pointerId);
            });
            tile.RegisterCallback<PointerMoveEvent>(evt =>
            {
                if (!pressed) return;
                // A press at (100,100) moved to (104,104) is about 5.66 px away and is still a
                // click; at (105,104) it is about 6.40 px and becomes a drag.
                if (!dragging && Vector2.Distance(downPos, evt.position) >= 6f)
                {
                    dragging = true;
                    ghost = MakeGhost(db, info);
                    EdgeManager.instance?.NodeEditorContentArea?.Add(ghost);
                }
                var area = EdgeManager.instance?.NodeEditorContentArea;
                if (ghost != null && area != null)
                {
                    // Converts the panel position into the content area's space; the 12 px offset
                    // places the ghost below and to the right of the cursor.
                    Vector2 lp = area.WorldToLocal(evt.position);
                    ghost.style.left = lp.x + 12f;
                    ghost.style.top = lp.y + 12f;
                }
            });
            tile.RegisterCallback<PointerUpEvent>(evt =>
            {
                if (!pressed) return;
                // Saved before the reset so the spawn choice below still sees the drag state.
                bool wasDragging = dragging;
                pressed = false; dragging = false;
                if (ghost != null) { ghost.RemoveFromHierarchy(); ghost = null; }
                // By the time releasing capture can fire the capture-out handler, the state is
                // already cleared.
                if (tile.HasPointerCapture(evt.pointerId)) tile.ReleasePointer(evt.pointerId);
                if (wasDragging) DropAt(info, evt.position);
                else SpawnAtViewCenter(info);
            });
            // If capture is lost some other way, the gesture is cancelled with no spawn.
            tile.RegisterCallback<PointerCaptureOutEvent>(_ =>
            {
                if (ghost != null) { ghost.RemoveFromHierarchy(); ghost = null; }
                pressed = false; dragging = false;
            });
            return tile;
        }

        private static VisualElement MakeGhost(NodeThumbnailDatabase db, NodeInfo info)
        {
            // The ghost is always 72 px high with radius 5, whatever the tile size.
            var g = NodeThumbnailUI.MakeThumbnail(db, info, 72f, 5);
            g.style.position = Position.Absolute;
            // Ignoring picking stops the ghost under the cursor from becoming the target of
            // pointer events.
            g.pickingMode = PickingMode.Ignore;
            g.style.opacity = 0.85f;
            return g;
        }

        private static void SpawnAtViewCenter(NodeInfo info)
        {
            var mgr = EdgeManager.instance;
            // With no manager or manipulator, a click does nothing.
            if (mgr == null || mgr.panZoomManipulator == null) return;
            SpawnCentered(info, mgr.panZoomManipulator.GetViewCenter());
        }

        /// <summary>Drop at the cursor if it's over the canvas; otherwise nothing is spawned.</summary>
        private static void DropAt(NodeInfo info, Vector2 worldPos)
        {
            var mgr = EdgeManager.instance;
            if (mgr == null || mgr.panZoomManipulator == null || mgr.PannableArea == null)
            {
                return;
            }
            // Releasing outside the canvas bounds, for example back over the browser, spawns
            // nothing.
            if (!mgr.PannableArea.worldBound.Contains(worldPos))
            {
                return;
            }
            // Two steps: world to pannable-area local, then PannnableToTransformed to undo the pan
            // and zoom and get canvas coordinates.
            Vector2 pannableLocal = mgr.PannableArea.WorldToLocal(worldPos);
            Vector2 canvasPoint = mgr.panZoomManipulator.PannnableToTransformed(pannableLocal);
            SpawnCentered(info, canvasPoint);
        }

        private static void SpawnCentered(NodeInfo info, Vector2 canvasCenter)
        {
            if (ModuleFactory.instance == null)
            {
                return;
            }
            var node = ModuleFactory.instance.CreateModuleFromNodeInfo(info, canvasCenter);
            // The same canvas point is given to both the factory and PlaceCentered.
            GenericNode.PlaceCentered(node, canvasCenter);
        }
    }
}
