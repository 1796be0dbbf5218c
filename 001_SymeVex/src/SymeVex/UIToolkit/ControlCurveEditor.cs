/*
 * Draws a function of phase 0–1 as a filled and stroked curve with a playhead, and lets points in
 * a shared list be edited by pointer. CurveScope samples Shape across the width on each repaint
 * and scales values into the middle 80% of the height. CurveEditor draws its point handles on top
 * of that curve, edits the caller's list in place and fires OnChanged after every edit.
 * CurveScopeGroup keeps only the scopes currently attached to a panel, so one SetPhase followed by
 * Repaint moves every visible playhead.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;

namespace SymeVex.UIToolkit
{
    /// <summary>
    /// 波形と再生ヘッドの描画。
    /// </summary>
    public class CurveScope : VisualElement
    {
        /// <summary>
        /// Evaluated at phases from 0 to 1; when null no curve is drawn, though CurveEditor still
        /// draws its handles.
        /// </summary>
        public Func<float, float> Shape;
        /// <summary>
        /// Playhead position in phase units, clamped to 0–1 when drawn; it is read only while the
        /// content is generated, so a change shows only after a repaint is requested.
        /// </summary>
        public float Phase;
        /// <summary>
        /// When false, values are mapped as if they lie in 0–1; when true, the range widens to
        /// cover the sampled curve but never becomes narrower than 0–1.
        /// </summary>
        public bool AutoFit;

        static readonly Color GridColor = new Color(1f, 1f, 1f, 0.06f);
        static readonly Color WaveColor = new Color(0.40f, 0.68f, 1.00f);
        static readonly Color WaveFillColor = new Color(0.40f, 0.68f, 1.00f, 0.12f);
        static readonly Color PlayheadColor = new Color(1f, 1f, 1f, 0.15f);

        /// <summary>
        /// Segments per curve; each pass evaluates Shape Samples + 1 = 97 times, both ends
        /// included.
        /// </summary>
        const int Samples = 96;

        // AutoFitはmin/maxの計算がSamples+1回の波形評価を要するため、生成直前に取りここでは再計算しない。
        private float rangeMin;
        private float rangeMax = 1f;

        public CurveScope()
        {
            style.height = 38;
            style.marginTop = 4;
            style.marginBottom = 2;
            style.backgroundColor = new Color(0.08f, 0.08f, 0.11f);
            style.borderTopLeftRadius = style.borderTopRightRadius = 3;
            style.borderBottomLeftRadius = style.borderBottomRightRadius = 3;

            // Registered in the base constructor, so in CurveEditor this runs before
            // OnGenerateHandles and the handles paint over the curve.
            generateVisualContent += OnGenerate;
        }

        /// <summary>
        /// Maps phase to x across the full width and the normalized value into the band from 10% to
        /// 90% of the height, measured up from the bottom; with height 38, a value at the top of
        /// the range lands 3.8 px below the top edge.
        /// </summary>
        Vector2 Point(Rect r, float ph, float v)
        {
            return new Vector2(r.x + r.width * ph, r.yMax - r.height * (0.10f + 0.80f * Mathf.Clamp01(Normalize(v))));
        }

        private float Normalize(float v)
        {
            float span = rangeMax - rangeMin;
            if (span < 0.0001f) return 0.5f;
            return (v - rangeMin) / span;
        }

        /// <summary>自動ゲイン評価（Samples+1回の波形呼び出し）。MeshGenerationContext生成直後に呼び出すこと。</summary>
        private void UpdateRange()
        {
            if (!AutoFit)
            {
                rangeMin = 0f;
                rangeMax = 1f;
                return;
            }

            float min = float.MaxValue, max = float.MinValue;
            for (int i = 0; i <= Samples; i++)
            {
                float v = Shape(i / (float)Samples);
                if (v < min) min = v;
                if (v > max) max = v;
            }
            // Example: a curve sampled between -0.5 and 2 gives a range of -0.5 to 2, so a value
            // of 0.75 normalizes to 1.25 / 2.5 = 0.5 and is drawn mid-band; a curve that stays
            // inside 0–1 keeps the plain 0–1 range.
            rangeMin = Mathf.Min(min, 0f);
            rangeMax = Mathf.Max(max, 1f);
        }

        void OnGenerate(MeshGenerationContext ctx)
        {
            Rect r = contentRect;
            // Nothing is drawn when the element is narrower than 8 px (which includes before
            // layout) or has no curve.
            if (r.width < 8f || Shape == null) return;
            // Must run before any Point call so that the fill, the stroke and the playhead dot all
            // use the same range.
            UpdateRange();
            var p = ctx.painter2D;

            p.strokeColor = GridColor;
            p.lineWidth = 1f;
            for (int i = 1; i <= 3; i++)
            {
                // Three faint guides at a quarter, half and three quarters of the height, inset 2
                // px from each side.
                float y = r.y + r.height * i / 4f;
                p.BeginPath();
                p.MoveTo(new Vector2(r.x + 2f, y));
                p.LineTo(new Vector2(r.xMax - 2f, y));
                p.Stroke();
            }

            // 塗りと線を波形1回ずつの評価にまとめる
            p.fillColor = WaveFillColor;
            p.BeginPath();
            // The fill polygon starts at the bottom-left corner, follows the curve and returns
            // along the bottom edge, which shades the area under the curve.
            p.MoveTo(new Vector2(r.x, r.yMax));
            for (int i = 0; i <= Samples; i++)
            {
                float ph = i / (float)Samples;
                p.LineTo(Point(r, ph, Shape(ph)));
            }
            p.LineTo(new Vector2(r.xMax, r.yMax));
            p.ClosePath();
            p.Fill();

            p.strokeColor = WaveColor;
            p.lineWidth = 1.6f;
            p.lineJoin = LineJoin.Round;
            p.BeginPath();
            for (int i = 0; i <= Samples; i++)
            {
                float ph = i / (float)Samples;
                Vector2 pt = Point(r, ph, Shape(ph));
                if (i == 0) p.MoveTo(pt); else p.LineTo(pt);
            }
            p.Stroke();

            float playhead = Mathf.Clamp01(Phase);
            float px = r.x + r.width * playhead;
            p.strokeColor = PlayheadColor;
            p.lineWidth = 1f;
            p.BeginPath();
            p.MoveTo(new Vector2(px, r.y));
            p.LineTo(new Vector2(px, r.yMax));
            p.Stroke();

            // The dot sits on the curve at the clamped phase and costs one extra Shape evaluation.
            Vector2 now = Point(r, playhead, Shape(playhead));
            p.fillColor = Color.white;
            p.BeginPath();
            p.Arc(now, 3f, Angle.Degrees(0), Angle.Degrees(360));
            p.Fill();
        }
    }

    /// <summary>
    /// 調整点ハンドル列。左ボタンでドラッグ（横はX方向隣接点を超えない）、余白クリックで追加、
    /// ハンドル右クリックで削除。始点・終点は削除できず、横位置も固定。
    /// </summary>
    public class CurveEditor : CurveScope
    {
        /// <summary>
        /// Raised after each insert, each removal and every pointer move during a drag, so handlers
        /// may run many times in one gesture.
        /// </summary>
        public Action OnChanged;

        static readonly Color HandleColor = new Color(1f, 1f, 1f, 0.85f);
        static readonly Color HandleActiveColor = new Color(1f, 0.85f, 0.40f);

        const float GrabRadius = 9f;
        const float HandleRadius = 3.5f;
        const float MinGap = 0.005f;
        /// <summary>
        /// The caller's list, held by reference and edited in place; the code expects it sorted by
        /// x, with the first and last entries as fixed ends and both coordinates in 0–1.
        /// </summary>
        private readonly List<Vector2> points;
        /// <summary>
        /// Both are -1 when no drag is active; draggingIndex also selects which handle gets the
        /// active color.
        /// </summary>
        private int draggingPointerId = -1;
        private int draggingIndex = -1;

        public CurveEditor(List<Vector2> points)
        {
            this.points = points;
            style.height = 78;
            AddToClassList("non-draggable-node-ui");

            generateVisualContent += OnGenerateHandles;
            RegisterCallback<PointerDownEvent>(OnPointerDown);
            RegisterCallback<PointerMoveEvent>(OnPointerMove);
            RegisterCallback<PointerUpEvent>(OnPointerUp);
            // Clears the drag if capture is lost without a pointer up, so later moves are ignored.
            RegisterCallback<PointerCaptureOutEvent>(_ =>
            {
                draggingPointerId = -1;
                draggingIndex = -1;
                MarkDirtyRepaint();
            });
        }

        /// <summary>
        /// Uses the same vertical band as CurveScope.Point, but y is taken as already normalized,
        /// so AutoFit scaling does not apply to handles.
        /// </summary>
        Vector2 ToLocal(Rect r, Vector2 point)
        {
            return new Vector2(r.x + r.width * point.x, r.yMax - r.height * (0.10f + 0.80f * Mathf.Clamp01(point.y)));
        }

        /// <summary>
        /// Inverse of ToLocal, clamped to 0–1; with r at y 0 and height 100, a pointer at y 50
        /// gives (100 - 50) / 100 = 0.5, then (0.5 - 0.1) / 0.8 = 0.5, and anything below y 90
        /// clamps to 0.
        /// </summary>
        Vector2 ToNormalized(Rect r, Vector2 local)
        {
            float x = r.width <= 0f ? 0f : (local.x - r.x) / r.width;
            float y = r.height <= 0f ? 0f : ((r.yMax - local.y) / r.height - 0.10f) / 0.80f;
            return new Vector2(Mathf.Clamp01(x), Mathf.Clamp01(y));
        }

        /// <summary>
        /// Returns the first point in list order within 9 px, so where handles overlap the lower
        /// index wins.
        /// </summary>
        int FindHandle(Rect r, Vector2 local)
        {
            for (int i = 0; i < points.Count; i++)
            {
                if (Vector2.Distance(ToLocal(r, points[i]), local) <= GrabRadius)
                    return i;
            }
            return -1;
        }

        void OnPointerDown(PointerDownEvent evt)
        {
            Rect r = contentRect;
            if (r.width < 8f) return;
            int hit = FindHandle(r, evt.localPosition);

            if (evt.button == 1)
            {
                // Right-click removes only interior handles and leaves the ends at index 0 and
                // Count - 1; the event is consumed even when nothing is removed.
                if (hit > 0 && hit < points.Count - 1)
                {
                    points.RemoveAt(hit);
                    Changed();
                }
                evt.StopPropagation();
                return;
            }
            if (evt.button != 0) return;

            // A click on empty space inserts a point there and then falls through to start
            // dragging it in the same gesture.
            if (hit < 0)
            {
                hit = InsertPoint(ToNormalized(r, evt.localPosition));
                Changed();
            }

            // Pointer capture keeps move events coming after the pointer leaves the element;
            // ToNormalized clamps those positions to the edges.
            draggingPointerId = evt.pointerId;
            draggingIndex = hit;
            CapturePointer(evt.pointerId);
            evt.StopPropagation();
            MarkDirtyRepaint();
        }

        void OnPointerMove(PointerMoveEvent evt)
        {
            if (draggingPointerId != evt.pointerId || draggingIndex < 0)
                return;

            Rect r = contentRect;
            if (r.width < 8f) return;
            Vector2 n = ToNormalized(r, evt.localPosition);

            // End points keep x at 0 and 1. Interior points stay MinGap away from their
            // neighbours, which keeps the list sorted by x; with neighbours at 0.3 and 0.6, x is
            // limited to 0.305–0.595.
            float x;
            if (draggingIndex == 0) x = 0f;
            else if (draggingIndex == points.Count - 1) x = 1f;
            else x = Mathf.Clamp(n.x, points[draggingIndex - 1].x + MinGap, points[draggingIndex + 1].x - MinGap);

            points[draggingIndex] = new Vector2(x, n.y);
            Changed();
            evt.StopPropagation();
        }

        void OnPointerUp(PointerUpEvent evt)
        {
            if (draggingPointerId != evt.pointerId) return;
            draggingPointerId = -1;
            draggingIndex = -1;
            ReleasePointer(evt.pointerId);
            evt.StopPropagation();
            MarkDirtyRepaint();
        }

        int InsertPoint(Vector2 point)
        {
            float x = Mathf.Clamp(point.x, MinGap, 1f - MinGap);
            // Inserts before the first point with a larger x, which keeps the order; with x values
            // 0, 0.5 and 1, a click at 0.7 goes in at index 2, and that index is returned for
            // dragging.
            for (int i = 0; i < points.Count; i++)
            {
                if (x < points[i].x)
                {
                    points.Insert(i, new Vector2(x, point.y));
                    return i;
                }
            }
            // Reached only when no point has a larger x; the new point goes just before the last
            // one and sits at Count - 2 after the insert.
            points.Insert(points.Count - 1, new Vector2(x, point.y));
            return points.Count - 2;
        }

        void Changed()
        {
            OnChanged?.Invoke();
            MarkDirtyRepaint();
        }

        void OnGenerateHandles(MeshGenerationContext ctx)
        {
            Rect r = contentRect;
            if (r.width < 8f) return;
            var p = ctx.painter2D;

            for (int i = 0; i < points.Count; i++)
            {
                p.fillColor = i == draggingIndex ? HandleActiveColor : HandleColor;
                p.BeginPath();
                p.Arc(ToLocal(r, points[i]), HandleRadius, Angle.Degrees(0), Angle.Degrees(360));
                p.Fill();
            }
        }
    }

    /// <summary>
    /// 複数の波形スコープの集合。Trackで登録したスコープをパネルへの着脱に合わせて追跡する。
    /// </summary>
    public class CurveScopeGroup
    {
        /// <summary>
        /// Holds only the scopes currently on a panel, each at most once.
        /// </summary>
        private readonly List<CurveScope> scopes = new List<CurveScope>();
        public bool HasAny => scopes.Count > 0;

        /// <summary>displayAsMultiGrid and showKnob are other names callers give autoFit.</summary>
        public CurveScope Create(Func<float, float> shape, bool autoFit = false, bool displayAsMultiGrid = false, bool showKnob = false)
        {
            return Track(new CurveScope { Shape = shape, AutoFit = autoFit || displayAsMultiGrid || showKnob });
        }

        public T Track<T>(T scope) where T : CurveScope
        {
            // These callbacks keep the list in step as the scope joins and leaves a panel; the
            // Contains checks stop duplicates when Track is called again for the same scope.
            scope.RegisterCallback<AttachToPanelEvent>(_ => { if (!scopes.Contains(scope)) scopes.Add(scope); });
            scope.RegisterCallback<DetachFromPanelEvent>(_ => scopes.Remove(scope));
            // A scope that is already on a panel gets no attach event, so it is added here.
            if (scope.panel != null && !scopes.Contains(scope)) scopes.Add(scope);
            return scope;
        }

        public void SetPhase(float phase)
        {
            // Only sets the field; call Repaint afterwards to redraw.
            foreach (var s in scopes) s.Phase = phase;
        }

        public void Repaint()
        {
            foreach (var s in scopes)
                if (s.panel != null) s.MarkDirtyRepaint();
        }
    }
}
