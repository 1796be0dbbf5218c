/*
 * Shows the selected quad's source texture scaled to fit this element, and draws that quad's
 * source rectangle over it as a frame with four corner handles. Dragging a handle resizes the
 * rectangle and dragging inside it moves the rectangle. ContentRect gives the letterboxed area the
 * texture fills, and UvToLocal and LocalToUv use it to convert between UV space and element
 * pixels. A pointer-down picks the drag mode and captures the pointer, each move writes srcRect
 * through editWrapper, and pointer-up releases the pointer and calls onDragFinished.
 */
using System;
using UnityEngine;
using UnityEngine.UIElements;

namespace SymeVex.Mapper
{
    internal sealed class MapperInputView : VisualElement
    {
        private enum DragMode { None, Move, Resize }

        /// <summary>
        /// Measured in local pixels from each handle's drawn centre, so the grab area stays the
        /// same size on screen whatever the texture's resolution.
        /// </summary>
        private const float HandleHitRadius = 9f;
        /// <summary>
        /// Smallest width and height, in UV units, that a resize can produce.
        /// </summary>
        private const float MinSize = 0.02f;

        private readonly SynapseMapperManager manager;
        /// <summary>
        /// Called on every use rather than cached, so the view always works on whichever quad is
        /// selected now.
        /// </summary>
        private readonly Func<MapQuadData> getSelectedQuad;
        /// <summary>
        /// Every srcRect change is passed into this as a delegate instead of being applied
        /// directly.
        /// </summary>
        private readonly Action<Action> editWrapper;
        private readonly Action onDragFinished;
        private readonly Color frameColor;

        private DragMode dragMode = DragMode.None;
        /// <summary>
        /// The UV corner that stays fixed while the user drags the opposite corner.
        /// </summary>
        private Vector2 resizeAnchorUv;
        /// <summary>
        /// UV distance from the rectangle's origin corner to the grab point, so the rectangle keeps
        /// its position under the cursor instead of jumping so its corner meets it.
        /// </summary>
        private Vector2 moveGrabOffsetUv;

        public MapperInputView(SynapseMapperManager manager, Func<MapQuadData> getSelectedQuad,
            Action<Action> editWrapper, Action onDragFinished, Color frameColor)
        {
            this.manager = manager;
            this.getSelectedQuad = getSelectedQuad;
            this.editWrapper = editWrapper;
            this.onDragFinished = onDragFinished;
            this.frameColor = frameColor;

            style.height = 130f;
            style.minHeight = 130f;
            style.backgroundColor = new Color(0.04f, 0.04f, 0.04f);
            style.backgroundSize = new BackgroundSize(BackgroundSizeType.Contain);
            style.backgroundPositionX = new BackgroundPosition(BackgroundPositionKeyword.Center);
            style.backgroundPositionY = new BackgroundPosition(BackgroundPositionKeyword.Center);
            style.backgroundRepeat = new BackgroundRepeat(Repeat.NoRepeat, Repeat.NoRepeat);
            style.marginBottom = 6f;

            generateVisualContent += DrawOverlay;
            RegisterCallback<PointerDownEvent>(OnPointerDown);
            RegisterCallback<PointerMoveEvent>(OnPointerMove);
            RegisterCallback<PointerUpEvent>(OnPointerUp);
            // The overlay's pixel positions depend on the element's size, so any layout change
            // needs a redraw.
            RegisterCallback<GeometryChangedEvent>(_ => MarkDirtyRepaint());
            // Polls every 500 ms so the background follows texture changes even when Refresh is
            // never called.
            schedule.Execute(RefreshBackground).Every(500);
        }

        public void Refresh()
        {
            RefreshBackground();
            MarkDirtyRepaint();
        }

        private Texture SourceTexture()
        {
            var quad = getSelectedQuad();
            if (quad == null || manager == null) return null;
            return manager.ResolveSourceTexture(quad.sourceGuid, out _);
        }

        private void RefreshBackground()
        {
            var tex = SourceTexture();
            // Only a RenderTexture is shown as the background; ContentRect still uses the size of
            // any other texture type.
            style.backgroundImage = tex is RenderTexture renderTex
                ? Background.FromRenderTexture(renderTex) : new StyleBackground(StyleKeyword.None);
            MarkDirtyRepaint();
        }

        private Rect ContentRect()
        {
            var tex = SourceTexture();
            float w = contentRect.width;
            float h = contentRect.height;
            // The 1×1 minimum keeps the divisions in LocalToUv away from zero.
            if (tex == null || w <= 0f || h <= 0f)
                return new Rect(0f, 0f, Mathf.Max(w, 1f), Mathf.Max(h, 1f));

            // Example: a 200×130 area with a 1920×1080 texture gives scale min(0.104, 0.120) =
            // 0.104, so the display is 200×112.5 with a vertical offset of 8.75.
            float scale = Mathf.Min(w / tex.width, h / tex.height);
            float dispW = tex.width * scale;
            float dispH = tex.height * scale;
            return new Rect((w - dispW) * 0.5f, (h - dispH) * 0.5f, dispW, dispH);
        }

        // UV space uses a bottom-left origin (Y up); local space uses a top-left origin (Y down).
        private Vector2 UvToLocal(Vector2 uv)
        {
            var rect = ContentRect();
            return new Vector2(rect.x + uv.x * rect.width, rect.y + (1f - uv.y) * rect.height);
        }

        private Vector2 LocalToUv(Vector2 local)
        {
            var rect = ContentRect();
            float u = Mathf.Clamp01((local.x - rect.x) / rect.width);
            float v = Mathf.Clamp01(1f - (local.y - rect.y) / rect.height);
            return new Vector2(u, v);
        }

        /// <summary>
        /// srcRect holds the origin in x,y and the size in z,w. The corners come out as
        /// bottom-left, bottom-right, top-left, top-right, so index 3 - i is always the diagonally
        /// opposite corner.
        /// </summary>
        private static void GetRectCorners(Vector4 srcRect, Span<Vector2> corners)
        {
            corners[0] = new Vector2(srcRect.x, srcRect.y);
            corners[1] = new Vector2(srcRect.x + srcRect.z, srcRect.y);
            corners[2] = new Vector2(srcRect.x, srcRect.y + srcRect.w);
            corners[3] = new Vector2(srcRect.x + srcRect.z, srcRect.y + srcRect.w);
        }

        private void DrawOverlay(MeshGenerationContext mgc)
        {
            var quad = getSelectedQuad();
            if (quad == null) return;

            var painter = mgc.painter2D;
            Span<Vector2> corners = stackalloc Vector2[4];
            GetRectCorners(quad.srcRect, corners);

            painter.strokeColor = frameColor;
            painter.lineWidth = 1.5f;
            painter.BeginPath();
            // The order 0,1,3,2 runs around the edge of the rectangle instead of crossing the
            // diagonal.
            painter.MoveTo(UvToLocal(corners[0]));
            painter.LineTo(UvToLocal(corners[1]));
            painter.LineTo(UvToLocal(corners[3]));
            painter.LineTo(UvToLocal(corners[2]));
            painter.ClosePath();
            painter.Stroke();

            painter.fillColor = frameColor;
            // Fills a 6-pixel square centred on each corner.
            foreach (var corner in corners)
            {
                var cp = UvToLocal(corner);
                painter.BeginPath();
                painter.MoveTo(new Vector2(cp.x - 3f, cp.y - 3f));
                painter.LineTo(new Vector2(cp.x + 3f, cp.y - 3f));
                painter.LineTo(new Vector2(cp.x + 3f, cp.y + 3f));
                painter.LineTo(new Vector2(cp.x - 3f, cp.y + 3f));
                painter.ClosePath();
                painter.Fill();
            }
        }

        // Corner resize anchors at the opposite corner; interior body drag preserves its size while moving.
        private void OnPointerDown(PointerDownEvent evt)
        {
            var quad = getSelectedQuad();
            if (quad == null || evt.button != 0) return;

            var local = (Vector2)evt.localPosition;
            Span<Vector2> corners = stackalloc Vector2[4];
            GetRectCorners(quad.srcRect, corners);

            // Handles are tested before the body, so a click near a corner resizes even though it
            // also falls inside the rectangle. The first corner in range wins.
            for (int i = 0; i < 4; i++)
            {
                if (Vector2.Distance(local, UvToLocal(corners[i])) <= HandleHitRadius)
                {
                    dragMode = DragMode.Resize;
                    // Example: grabbing corner 0 (bottom-left) anchors corner 3 (top-right).
                    resizeAnchorUv = corners[3 - i];
                    PointerCaptureHelper.CapturePointer(this, evt.pointerId);
                    evt.StopPropagation();
                    return;
                }
            }

            var uv = LocalToUv(local);
            bool inside = uv.x >= quad.srcRect.x && uv.x <= quad.srcRect.x + quad.srcRect.z
                && uv.y >= quad.srcRect.y && uv.y <= quad.srcRect.y + quad.srcRect.w;
            // A click outside the rectangle leaves dragMode at None and lets the event keep
            // propagating.
            if (inside)
            {
                dragMode = DragMode.Move;
                moveGrabOffsetUv = uv - new Vector2(quad.srcRect.x, quad.srcRect.y);
                PointerCaptureHelper.CapturePointer(this, evt.pointerId);
                evt.StopPropagation();
            }
        }

        private void OnPointerMove(PointerMoveEvent evt)
        {
            if (dragMode == DragMode.None) return;
            // Ignores moves from any pointer other than the captured one.
            if (!PointerCaptureHelper.HasPointerCapture(this, evt.pointerId)) return;

            var quad = getSelectedQuad();
            if (quad == null) return;

            var currentUv = LocalToUv(evt.localPosition);

            if (dragMode == DragMode.Resize)
            {
                // Taking the min and max lets the cursor cross the anchor, which flips the
                // rectangle instead of giving it a negative size.
                var min = Vector2.Min(currentUv, resizeAnchorUv);
                var max = Vector2.Max(currentUv, resizeAnchorUv);
                // Raising the size to MinSize can push the far edge past 1, so min is pulled back
                // to compensate. Example: anchor (0.99, 0.5) and cursor (1, 0.6) give size.x 0.02
                // and min.x 0.98.
                var size = Vector2.Max(max - min, new Vector2(MinSize, MinSize));
                min.x = Mathf.Min(min.x, 1f - size.x);
                min.y = Mathf.Min(min.y, 1f - size.y);
                editWrapper(() => quad.srcRect = new Vector4(min.x, min.y, size.x, size.y));
            }
            else // Move
            {
                // The origin is clamped against the current size, so the rectangle stays inside
                // 0..1 and keeps its size.
                var origin = currentUv - moveGrabOffsetUv;
                origin.x = Mathf.Clamp(origin.x, 0f, 1f - quad.srcRect.z);
                origin.y = Mathf.Clamp(origin.y, 0f, 1f - quad.srcRect.w);
                editWrapper(() => quad.srcRect = new Vector4(origin.x, origin.y, quad.srcRect.z, quad.srcRect.w));
            }

            MarkDirtyRepaint();
        }

        private void OnPointerUp(PointerUpEvent evt)
        {
            // A click that started no drag returns here without calling onDragFinished.
            if (dragMode == DragMode.None) return;
            dragMode = DragMode.None;
            PointerCaptureHelper.ReleasePointer(this, evt.pointerId);
            // Runs once per completed drag, after the pointer has been released.
            onDragFinished();
        }
    }
}
