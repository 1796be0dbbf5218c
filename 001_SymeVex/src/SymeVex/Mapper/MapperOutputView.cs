/*
 * Shows the mapped output texture as a preview that fits the panel and can be zoomed and panned,
 * draws each quad's outline over it, and lets the user edit the selected quad with pointer and
 * keys. Positions live in master coordinates, where the origin is the centre of the mapped
 * resolution and y points up. ContentRect, MasterToLocal and LocalToMaster convert those to
 * element pixels, where y points down. A pointer press picks a DragMode, pointer moves apply it
 * through editWrapper, and release resets it and calls onDragFinished. TryGetControlGrid fills
 * controlU/controlV, which the drawing code and the grid-point drag both read.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;

namespace SymeVex.Mapper
{
    internal sealed class MapperOutputView : VisualElement
    {
        /// <summary>
        /// Chosen on pointer press, dispatched on in OnPointerMove, and reset to None on pointer
        /// release.
        /// </summary>
        private enum DragMode
        {
            None,
            Corner,
            GridPoint,
            MoveQuad,
            Pan,
        }

        /// <summary>
        /// Hit radii are in element pixels, so handles stay equally easy to grab at any zoom.
        /// </summary>
        private const float CornerHitRadius = 10f;
        private const float GridHitRadius = 7f;
        /// <summary>
        /// In element pixels; Snap and SnapMoveDelta convert it to master units through
        /// LocalToMasterScale.
        /// </summary>
        private const float SnapRadius = 8f;
        /// <summary>
        /// Arrow-key steps are in master units; Shift selects the large step.
        /// </summary>
        private const float NudgeStep = 1f;
        private const float NudgeStepLarge = 10f;
        /// <summary>
        /// Returned by Quads when there is no screen, so loops over it run zero times.
        /// </summary>
        private static readonly List<MapQuadData> NoQuads = new List<MapQuadData>();

        private readonly SynapseMapperManager manager;
        private readonly Func<ScreenData> getScreen;
        private readonly Func<string> getSelectedGuid;
        private readonly Action<string> setSelectedGuid;
        /// <summary>
        /// Every change to quad data (corners and warp offsets) is made inside a delegate passed to
        /// this wrapper.
        /// </summary>
        private readonly Action<Action> editWrapper;
        private readonly Action onDragFinished;
        private readonly Color outlineColor;
        private readonly Color selectedColor;

        private DragMode dragMode;
        private Image previewImage;
        private VisualElement overlay;
        private Vector2 panStartOffset;
        private Vector2 panStartPointer;
        /// <summary>
        /// Together with dragGridIu/dragGridIv, these record which handle the press hit; they are
        /// read only while dragMode matches.
        /// </summary>
        private int dragCornerIndex;
        private int dragGridIu;
        private int dragGridIv;
        /// <summary>
        /// This and dragStartCorners are snapshots taken at press, so move offsets are measured
        /// from the original position and never accumulate.
        /// </summary>
        private Vector2 dragStartMaster;
        /// <summary>
        /// Multiplies the fit-to-panel scale. The wheel clamps it to 0.1..8, and F resets it along
        /// with viewOffset, which is a pixel shift from the centred position.
        /// </summary>
        private float viewScale = 1f;
        private Vector2 viewOffset = Vector2.zero;

        // ドラッグ開始時のコーナー位置
        private readonly List<Vector2> dragStartCorners = new List<Vector2>();

        // 制御点・スナップ計算用の作業リスト
        private readonly List<float> controlU = new List<float>();
        private readonly List<float> controlV = new List<float>();
        /// <summary>
        /// Rebuilt by CollectSnapTargets on every snap call.
        /// </summary>
        private readonly List<float> snapXs = new List<float>();
        private readonly List<float> snapYs = new List<float>();
        private readonly List<Vector2> snapPoints = new List<Vector2>();

        public MapperOutputView(SynapseMapperManager manager, Func<ScreenData> getScreen,
            Func<string> getSelectedGuid, Action<string> setSelectedGuid, Action<Action> editWrapper,
            Action onDragFinished, Color outlineColor, Color selectedColor)
        {
            this.manager = manager;
            this.getScreen = getScreen;
            this.getSelectedGuid = getSelectedGuid;
            this.setSelectedGuid = setSelectedGuid;
            this.editWrapper = editWrapper;
            this.onDragFinished = onDragFinished;
            this.outlineColor = outlineColor;
            this.selectedColor = selectedColor;

            style.flexGrow = 1;
            style.minWidth = 0;
            style.minHeight = 0;
            // Clips the preview and overlay when zoomed beyond the panel.
            style.overflow = Overflow.Hidden;
            style.backgroundColor = new Color(0.04f, 0.04f, 0.04f);
            // Required so the Focus() call in OnPointerDown lets KeyDownEvent reach this element.
            focusable = true;

            previewImage = new Image();
            previewImage.scaleMode = ScaleMode.StretchToFill;
            previewImage.style.position = Position.Absolute;
            // The preview and overlay ignore picking, so pointer events land on this element and
            // their localPosition is in its coordinates.
            previewImage.pickingMode = PickingMode.Ignore;
            Add(previewImage);

            overlay = new VisualElement();
            overlay.style.position = Position.Absolute;
            overlay.style.left = 0f;
            overlay.style.top = 0f;
            overlay.style.right = 0f;
            overlay.style.bottom = 0f;
            overlay.pickingMode = PickingMode.Ignore;
            // The overlay draws through DrawOverlay whenever RefreshView marks it dirty.
            overlay.generateVisualContent += DrawOverlay;
            Add(overlay);

            RegisterCallback<PointerDownEvent>(OnPointerDown);
            RegisterCallback<PointerMoveEvent>(OnPointerMove);
            RegisterCallback<PointerUpEvent>(OnPointerUp);
            RegisterCallback<KeyDownEvent>(OnKeyDown);
            RegisterCallback<WheelEvent>(OnWheel);
            RegisterCallback<GeometryChangedEvent>(_ => RefreshView());

            // Polls every 500 ms. It swaps in the manager's current texture when it has changed,
            // clears the image when there is none, and redraws the overlay even without input.
            schedule.Execute(() =>
            {
                RenderTexture rt = manager != null ? manager.MappedRenderTextureOrNull(getScreen()) : null;
                if (rt != null && previewImage.image != rt)
                {
                    previewImage.image = rt;
                }
                else if (rt == null && previewImage.image != null)
                {
                    previewImage.image = null;
                }
                RefreshView();
            }).Every(500);
        }

        // 外部から明示的に見た目を更新する
        public void Refresh()
        {
            RefreshView();
        }

        private void RefreshView()
        {
            // The preview image is laid out to exactly the content rect, so the overlay's
            // coordinate mapping lines up with the pixels underneath.
            Rect content = ContentRect();
            previewImage.style.left = content.x;
            previewImage.style.top = content.y;
            previewImage.style.width = content.width;
            previewImage.style.height = content.height;
            overlay.MarkDirtyRepaint();
        }

        private Rect ContentRect()
        {
            float viewW = contentRect.width;
            float viewH = contentRect.height;
            // Before layout, or without a manager, a 1×1 placeholder rect is returned.
            if (viewW <= 0 || viewH <= 0 || manager == null)
            {
                return new Rect(0f, 0f, 1f, 1f);
            }
            float masterW = manager.MappedResolutionX(getScreen());
            float masterH = manager.MappedResolutionY(getScreen());
            // The master resolution is letterboxed into the panel. For an 800×600 panel and a
            // 1920×1080 master, scale is min(0.417, 0.556) = 0.417, giving an 800×450 rect at y =
            // 75. With viewScale 2 the rect becomes 1600×900 at x = -400, y = -150.
            float scale = Mathf.Min(viewW / masterW, viewH / masterH) * viewScale;
            float width = masterW * scale;
            float height = masterH * scale;
            return new Rect((viewW - width) * 0.5f + viewOffset.x, (viewH - height) * 0.5f + viewOffset.y, width, height);
        }

        private void OnWheel(WheelEvent evt)
        {
            Vector2 mouse = evt.localMousePosition;
            // Zooms about the cursor. It remembers the master point under the mouse, rescales,
            // then shifts viewOffset so that point maps back to the mouse. A delta.y of 3 scales
            // by exp(-0.15) ≈ 0.86, which zooms out.
            Vector2 m = LocalToMaster(mouse);
            viewScale = Mathf.Clamp(viewScale * Mathf.Exp(-evt.delta.y * 0.05f), 0.1f, 8f);
            Vector2 newLocal = MasterToLocal(m);
            viewOffset += mouse - newLocal;
            RefreshView();
            evt.StopPropagation();
        }

        // マスター座標 -> このビュー要素のローカル座標
        private Vector2 MasterToLocal(Vector2 m)
        {
            Rect r = ContentRect();
            // x is normalised by adding 0.5 after dividing by the width, and y is flipped. For a
            // 1920-wide master, m.x = 480 gives 0.75, so the point sits three quarters across the
            // rect; m.y = +height/2 maps to the top edge.
            float x = r.x + ((m.x / manager.MappedResolutionX(getScreen())) + 0.5f) * r.width;
            float y = r.y + (0.5f - (m.y / manager.MappedResolutionY(getScreen()))) * r.height;
            return new Vector2(x, y);
        }

        private Vector2 LocalToMaster(Vector2 local)
        {
            Rect r = ContentRect();
            // Inverse of MasterToLocal: element pixels become a 0..1 fraction of the rect, which
            // is then re-centred and y-flipped into master units.
            float lx = (local.x - r.x) / r.width;
            float ly = (local.y - r.y) / r.height;
            return new Vector2((lx - 0.5f) * manager.MappedResolutionX(getScreen()), (0.5f - ly) * manager.MappedResolutionY(getScreen()));
        }

        // スクリーンピクセル値をマスター座標値にスケーリングするための比率
        private float LocalToMasterScale()
        {
            // Only the x ratio is used because ContentRect scales both axes by the same factor.
            // For example, 1920 / 800 = 2.4 master units per pixel, so the 8 px snap radius
            // becomes 19.2. A non-positive or NaN width gives 1.
            Rect r = ContentRect();
            if (!(r.width > 0))
            {
                return 1f;
            }
            return manager.MappedResolutionX(getScreen()) / r.width;
        }

        private void DrawOverlay(MeshGenerationContext mgc)
        {
            if (manager == null)
            {
                return;
            }
            // The overlay draws in list order: the master frame, then every valid quad's outline.
            // Only the selected quad also gets corner handles and grid points.
            Painter2D painter = mgc.painter2D;
            string selectedGuid = getSelectedGuid();
            Rect r = ContentRect();

            // マスタービュー全体の枠線
            painter.strokeColor = new Color(0.5f, 0.5f, 0.5f, 0.6f);
            painter.lineWidth = 1f;
            painter.BeginPath();
            painter.MoveTo(new Vector2(r.xMin, r.yMin));
            painter.LineTo(new Vector2(r.xMax, r.yMin));
            painter.LineTo(new Vector2(r.xMax, r.yMax));
            painter.LineTo(new Vector2(r.xMin, r.yMax));
            painter.ClosePath();
            painter.Stroke();

            List<MapQuadData> quads = Quads;
            for (int i = 0; i < quads.Count; i++)
            {
                MapQuadData quad = quads[i];
                if (quad == null || !quad.HasValidCorners)
                {
                    continue;
                }
                // A null selection guid matches no quad, so nothing is drawn as selected.
                bool isSelected = quad.guid == selectedGuid;
                DrawQuadOutline(painter, quad, isSelected);
                if (isSelected)
                {
                    DrawCornerHandles(painter, quad);
                    DrawGridPoints(painter, quad);
                }
            }
        }

        private void DrawQuadOutline(Painter2D painter, MapQuadData quad, bool isSelected)
        {
            painter.strokeColor = isSelected ? selectedColor : outlineColor;
            painter.lineWidth = isSelected ? 2f : 1f;
            painter.BeginPath();
            painter.MoveTo(MasterToLocal(quad.corners[0]));
            painter.LineTo(MasterToLocal(quad.corners[1]));
            // 0 -> 1 -> 3 -> 2 の順で外周を描く
            painter.LineTo(MasterToLocal(quad.corners[3]));
            painter.LineTo(MasterToLocal(quad.corners[2]));
            painter.ClosePath();
            painter.Stroke();
        }

        private void DrawCornerHandles(Painter2D painter, MapQuadData quad)
        {
            // Each handle is an 8×8 square in element pixels, so its size does not change with
            // zoom.
            painter.fillColor = selectedColor;
            for (int i = 0; i < quad.corners.Count; i++)
            {
                Vector2 p = MasterToLocal(quad.corners[i]);
                painter.BeginPath();
                painter.MoveTo(new Vector2(p.x - 4f, p.y - 4f));
                painter.LineTo(new Vector2(p.x + 4f, p.y - 4f));
                painter.LineTo(new Vector2(p.x + 4f, p.y + 4f));
                painter.LineTo(new Vector2(p.x - 4f, p.y + 4f));
                painter.ClosePath();
                painter.Fill();
            }
        }

        private void DrawGridPoints(Painter2D painter, MapQuadData quad)
        {
            // For a perspective quad whose outline crosses itself, grid points are neither drawn
            // nor hit-tested in OnPointerDown.
            if (quad.perspective && QuadProjection.IsCrossedOutline(quad.corners))
            {
                return;
            }
            if (!TryGetControlGrid(quad, out QuadProjection projection))
            {
                return;
            }
            painter.fillColor = Color.white;
            for (int iv = 0; iv < controlV.Count; iv++)
            {
                for (int iu = 0; iu < controlU.Count; iu++)
                {
                    // The four outer grid corners are skipped because the quad's own corner
                    // handles sit there.
                    if ((iu == 0 || iu == controlU.Count - 1) && (iv == 0 || iv == controlV.Count - 1))
                    {
                        continue;
                    }
                    Vector2 p = MasterToLocal(GridPointMaster(quad, projection, iu, iv));
                    painter.BeginPath();
                    painter.Arc(p, 3f, 0f, 360f);
                    painter.Fill();
                }
            }
        }

        private bool TryGetControlGrid(MapQuadData quad, out QuadProjection projection)
        {
            projection = default;
            // With no warp lines on either axis there is no control grid, and controlU/controlV
            // are left untouched.
            if (quad.warpLinesU.Count == 0 && quad.warpLinesV.Count == 0)
            {
                return false;
            }
            BuildControlAxis(controlU, quad.warpLinesU);
            BuildControlAxis(controlV, quad.warpLinesV);
            // Offsets are expected row-major, one per control point. For warpLinesU {0.5} and
            // warpLinesV {0.3, 0.7}, the axes become [0, 0.5, 1] and [0, 0.3, 0.7, 1], so exactly
            // 12 offsets are needed.
            if (quad.warpOffsets == null || quad.warpOffsets.Count != controlU.Count * controlV.Count)
            {
                return false;
            }
            projection = QuadProjection.FromCorners(quad.corners, quad.perspective);
            return true;
        }

        private static void BuildControlAxis(List<float> axis, List<float> lines)
        {
            // The result always starts at 0 and ends at 1, with the clamped lines sorted in
            // between. A trailing 1 is appended only when the largest value is more than 0.0005
            // from 1, so a line at 1.0 does not add a second endpoint.
            axis.Clear();
            axis.Add(0f);
            foreach (float line in lines)
            {
                axis.Add(Mathf.Clamp01(line));
            }
            axis.Sort();
            if (Mathf.Abs(axis[axis.Count - 1] - 1f) > 0.0005f)
            {
                axis.Add(1f);
            }
        }

        private Vector2 GridPointMaster(MapQuadData quad, QuadProjection projection, int iu, int iv)
        {
            // The offset is added in the quad's normalised UV space before projection, so warp
            // offsets are fractions of the quad, not master units. The projected z is dropped.
            Vector2 offset = quad.warpOffsets[iv * controlU.Count + iu];
            Vector3 pos3 = projection.Project(controlU[iu] + offset.x, controlV[iv] + offset.y);
            return new Vector2(pos3.x, pos3.y);
        }

        private void OnPointerDown(PointerDownEvent evt)
        {
            if (manager == null)
            {
                return;
            }
            Focus();
            Vector2 pos = evt.localPosition;

            // 中ボタン、または左ボタン+Alt で表示をパン
            if (evt.button == 2 || (evt.button == 0 && evt.altKey))
            {
                dragMode = DragMode.Pan;
                panStartOffset = viewOffset;
                panStartPointer = pos;
                this.CapturePointer(evt.pointerId);
                evt.StopPropagation();
                return;
            }
            if (evt.button != 0)
            {
                return;
            }

            MapQuadData selected = FindQuad(getSelectedGuid());
            // A selected quad without valid corners is treated as no selection, so none of its
            // handles can be grabbed.
            if (selected != null && !selected.HasValidCorners)
            {
                selected = null;
            }

            // 1) 選択中 quad のワープ制御点
            if (selected != null && !(selected.perspective && QuadProjection.IsCrossedOutline(selected.corners))
                && TryGetControlGrid(selected, out QuadProjection selectedProjection))
            {
                // The condition above rebuilt controlU/controlV for the selected quad. The
                // GridPoint drag later indexes those same lists with the stored iu/iv.
                for (int iv = 0; iv < controlV.Count; iv++)
                {
                    for (int iu = 0; iu < controlU.Count; iu++)
                    {
                        if ((iu == 0 || iu == controlU.Count - 1) && (iv == 0 || iv == controlV.Count - 1))
                        {
                            continue;
                        }
                        Vector2 gridLocal = MasterToLocal(GridPointMaster(selected, selectedProjection, iu, iv));
                        if (Vector2.Distance(pos, gridLocal) <= GridHitRadius)
                        {
                            dragMode = DragMode.GridPoint;
                            dragGridIu = iu;
                            dragGridIv = iv;
                            this.CapturePointer(evt.pointerId);
                            evt.StopPropagation();
                            return;
                        }
                    }
                }
            }

            // 2) 選択中 quad のコーナー
            if (selected != null)
            {
                // Corners are tested after grid points, so a grid point that overlaps a corner
                // handle takes the press.
                for (int i = 0; i < 4; i++)
                {
                    Vector2 cornerLocal = MasterToLocal(selected.corners[i]);
                    if (Vector2.Distance(pos, cornerLocal) <= CornerHitRadius)
                    {
                        dragMode = DragMode.Corner;
                        dragCornerIndex = i;
                        this.CapturePointer(evt.pointerId);
                        evt.StopPropagation();
                        return;
                    }
                }
            }

            // Quad bodies are hit-tested in master space against the stored corners.
            Vector2 posMaster = LocalToMaster(pos);
            // 3) quads を後ろ（index 大）から前（index 小）へ走査して最初にヒットしたものを選択
            List<MapQuadData> quads = Quads;
            for (int i = quads.Count - 1; i >= 0; i--)
            {
                MapQuadData quad = quads[i];
                if (quad == null || !quad.HasValidCorners)
                {
                    continue;
                }
                if (PointInQuad(quad, posMaster))
                {
                    setSelectedGuid(quad.guid);
                    dragMode = DragMode.MoveQuad;
                    dragStartMaster = posMaster;
                    dragStartCorners.Clear();
                    // The corner snapshot is what OnPointerMove adds the pointer offset to, and
                    // what SnapMoveDelta tests for alignment.
                    dragStartCorners.AddRange(quad.corners);
                    this.CapturePointer(evt.pointerId);
                    evt.StopPropagation();
                    RefreshView();
                    return;
                }
            }

            // 何も掴めなかった場合は選択解除
            setSelectedGuid(null);
            RefreshView();
        }

        private void OnPointerMove(PointerMoveEvent evt)
        {
            // Moves are ignored unless a drag is active and this element still holds the pointer
            // capture.
            if (dragMode == DragMode.None || !this.HasPointerCapture(evt.pointerId))
            {
                return;
            }
            if (dragMode == DragMode.Pan)
            {
                // Pan is absolute: the start offset plus the pointer's pixel travel since the
                // press.
                viewOffset = panStartOffset + ((Vector2)evt.localPosition - panStartPointer);
                RefreshView();
                return;
            }
            // The quad is looked up by the selected guid on every move, so a drag stops acting if
            // that quad disappears or loses valid corners.
            MapQuadData quad = FindQuad(getSelectedGuid());
            if (quad == null || !quad.HasValidCorners)
            {
                return;
            }
            Vector2 posMaster = LocalToMaster(evt.localPosition);
            // Snapping is on by default; holding Ctrl or Command turns it off for that move.
            bool snapEnabled = !evt.commandKey && !evt.ctrlKey;

            switch (dragMode)
            {
                case DragMode.Corner:
                    editWrapper(() =>
                    {
                        quad.corners[dragCornerIndex] = snapEnabled ? Snap(posMaster, quad) : posMaster;
                    });
                    break;
                case DragMode.GridPoint:
                    // The pointer is mapped back into the quad's UV space, and the offset becomes
                    // uv minus the point's base UV so the point lands under the cursor. A base of
                    // (0.5, 0.3) with a pointer at uv (0.55, 0.3) stores (0.05, 0). If the inverse
                    // fails or the index is out of range, nothing changes.
                    QuadProjection projection = QuadProjection.FromCorners(quad.corners, quad.perspective);
                    if (projection.TryInverse(posMaster, out Vector2 uv) &&
                        dragGridIv * controlU.Count + dragGridIu < quad.warpOffsets.Count)
                    {
                        Vector2 baseUv = new Vector2(controlU[dragGridIu], controlV[dragGridIv]);
                        editWrapper(() => quad.warpOffsets[dragGridIv * controlU.Count + dragGridIu] = uv - baseUv);
                    }
                    break;
                case DragMode.MoveQuad:
                    // The total pointer offset since the press is applied to the snapshot, so the
                    // quad follows the cursor without drift.
                    Vector2 delta = posMaster - dragStartMaster;
                    if (snapEnabled)
                    {
                        delta = SnapMoveDelta(delta, quad);
                    }
                    editWrapper(() =>
                    {
                        for (int i = 0; i < 4; i++)
                        {
                            quad.corners[i] = dragStartCorners[i] + delta;
                        }
                    });
                    break;
            }
            RefreshView();
        }

        private void OnPointerUp(PointerUpEvent evt)
        {
            // Releasing after any drag, including a pan, resets the mode, releases capture and
            // calls onDragFinished.
            if (dragMode == DragMode.None)
            {
                return;
            }
            dragMode = DragMode.None;
            this.ReleasePointer(evt.pointerId);
            onDragFinished();
        }

        private void OnKeyDown(KeyDownEvent evt)
        {
            // F resets zoom and pan whether or not a quad is selected.
            if (evt.keyCode == KeyCode.F)
            {
                viewScale = 1f;
                viewOffset = Vector2.zero;
                RefreshView();
                evt.StopPropagation();
                return;
            }
            MapQuadData quad = FindQuad(getSelectedGuid());
            if (quad == null || !quad.HasValidCorners)
            {
                return;
            }
            // Arrow keys move all four corners of the selected quad. Up adds to y because master y
            // points up. Other keys return without stopping propagation.
            float step = evt.shiftKey ? NudgeStepLarge : NudgeStep;
            Vector2 delta;
            switch (evt.keyCode)
            {
                case KeyCode.LeftArrow: delta = new Vector2(-step, 0f); break;
                case KeyCode.RightArrow: delta = new Vector2(step, 0f); break;
                case KeyCode.UpArrow: delta = new Vector2(0f, step); break;
                case KeyCode.DownArrow: delta = new Vector2(0f, -step); break;
                default: return;
            }
            editWrapper(() =>
            {
                for (int i = 0; i < 4; i++)
                {
                    quad.corners[i] += delta;
                }
            });
            RefreshView();
            // Each nudge counts as a finished edit, so onDragFinished runs once per key press.
            onDragFinished();
            evt.StopPropagation();
        }

        // スナップ対象を収集（マスター解像度の両端と中央、自身以外の quad の全コーナー）
        private void CollectSnapTargets(MapQuadData draggingQuad)
        {
            // Axis targets are the master edges and centre (for 1920×1080: x -960, 0, 960 and y
            // -540, 0, 540), plus every corner coordinate of the other valid quads. Point targets
            // are only those other corners.
            snapXs.Clear();
            snapYs.Clear();
            snapPoints.Clear();
            float halfW = manager.MappedResolutionX(getScreen()) * 0.5f;
            float halfH = manager.MappedResolutionY(getScreen()) * 0.5f;
            snapXs.Add(-halfW);
            snapXs.Add(0f);
            snapXs.Add(halfW);
            snapYs.Add(-halfH);
            snapYs.Add(0f);
            snapYs.Add(halfH);

            List<MapQuadData> quads = Quads;
            for (int q = 0; q < quads.Count; q++)
            {
                MapQuadData other = quads[q];
                if (other == null || other == draggingQuad || !other.HasValidCorners)
                {
                    continue;
                }
                for (int i = 0; i < other.corners.Count; i++)
                {
                    Vector2 c = other.corners[i];
                    snapPoints.Add(c);
                    snapXs.Add(c.x);
                    snapYs.Add(c.y);
                }
            }
        }

        // コーナーのスナップ（点対点を軸整列スナップより優先する）
        private Vector2 Snap(Vector2 pos, MapQuadData draggingQuad)
        {
            // Corner snapping tries the nearest other-quad corner first and returns it outright.
            // Otherwise x and y each snap on their own to the nearest axis target. The strict
            // less-than comparison means a target exactly at the radius is ignored.
            CollectSnapTargets(draggingQuad);
            float radiusMaster = SnapRadius * LocalToMasterScale();

            // 点へのスナップ
            float bestPointDist = radiusMaster;
            Vector2 pointResult = pos;
            bool pointFound = false;
            foreach (Vector2 target in snapPoints)
            {
                float d = Vector2.Distance(pos, target);
                if (d < bestPointDist)
                {
                    bestPointDist = d;
                    pointResult = target;
                    pointFound = true;
                }
            }
            if (pointFound)
            {
                return pointResult;
            }

            // 軸整列スナップ（X/Y を独立に追跡）
            Vector2 result = pos;
            float bestDistX = radiusMaster;
            float bestDistY = radiusMaster;
            foreach (float tx in snapXs)
            {
                SnapAxis(ref result.x, ref bestDistX, pos.x, tx);
            }
            foreach (float ty in snapYs)
            {
                SnapAxis(ref result.y, ref bestDistY, pos.y, ty);
            }
            return result;
        }

        // quad 移動用のスナップ（マウス移動量 delta を補正して返す）
        private Vector2 SnapMoveDelta(Vector2 delta, MapQuadData quad)
        {
            // Each of the four moved snapshot corners is tested against the axis targets. Per
            // axis, the single closest match within the radius decides the correction. For
            // example, a corner at x = 955 with target 960 and radius 19.2 adds 5 to delta.x.
            // Point targets are not used here.
            CollectSnapTargets(quad);
            float radiusMaster = SnapRadius * LocalToMasterScale();
            float bestDistX = radiusMaster;
            float bestDistY = radiusMaster;
            float snapDeltaX = 0f;
            float snapDeltaY = 0f;
            for (int ci = 0; ci < 4 && ci < dragStartCorners.Count; ci++)
            {
                Vector2 started = dragStartCorners[ci] + delta;
                foreach (float tx in snapXs)
                {
                    float d = Mathf.Abs(started.x - tx);
                    if (d < bestDistX)
                    {
                        bestDistX = d;
                        snapDeltaX = tx - started.x;
                    }
                }
                foreach (float ty in snapYs)
                {
                    float d = Mathf.Abs(started.y - ty);
                    if (d < bestDistY)
                    {
                        bestDistY = d;
                        snapDeltaY = ty - started.y;
                    }
                }
            }
            return delta + new Vector2(snapDeltaX, snapDeltaY);
        }

        private static void SnapAxis(ref float result, ref float best, float value, float target)
        {
            // Updates result and best only for a strictly closer target, so with equal distances
            // the first target in the list wins.
            float d = Mathf.Abs(value - target);
            if (d < best)
            {
                best = d;
                result = target;
            }
        }

        private List<MapQuadData> Quads
        {
            get
            {
                // With no screen, the shared empty NoQuads list is returned instead of null.
                ScreenData screen = getScreen();
                return screen?.quads ?? NoQuads;
            }
        }

        private MapQuadData FindQuad(string guid)
        {
            // Returns null for a null guid or missing manager, and otherwise the first quad with
            // that guid.
            if (guid == null || manager == null)
            {
                return null;
            }
            return Quads.Find(q => q.guid == guid);
        }

        // 外周（0 -> 1 -> 3 -> 2）の各エッジとの交差の偶奇で内外を判定する
        private static bool PointInQuad(MapQuadData quad, Vector2 p)
        {
            // Even-odd ray cast toward +x over the outline 0, 1, 3, 2. The (a.y > p.y) != (b.y >
            // p.y) test skips horizontal edges, so the division never has a zero denominator.
            Vector2[] poly = { quad.corners[0], quad.corners[1], quad.corners[3], quad.corners[2] };
            bool inside = false;
            for (int i = 0, j = poly.Length - 1; i < poly.Length; j = i++)
            {
                Vector2 a = poly[i];
                Vector2 b = poly[j];
                if ((a.y > p.y) != (b.y > p.y) && p.x < (b.x - a.x) * (p.y - a.y) / (b.y - a.y) + a.x)
                {
                    inside = !inside;
                }
            }
            return inside;
        }
    }
}
