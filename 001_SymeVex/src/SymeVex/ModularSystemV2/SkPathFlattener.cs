/*
 * Flattens an SKPath, including quad, conic and cubic curves, into polylines stored in one shared
 * point list, with one start, length and closed flag per contour. Flatten walks the path's raw
 * verbs: Move starts a contour, Line and curve verbs append sampled points, and Close or the next
 * Move ends the contour. Each contour is checked and kept or dropped as it ends. Points are
 * Y-flipped, consecutive near-duplicates are dropped, and the bounds cover kept points only. The
 * output lists are reused, so each Flatten call replaces the previous result.
 */
using System.Collections.Generic;
using SkiaSharp;
using UnityEngine;

namespace SymeVex.ModularSystemV2
{
    /// <summary>
    /// SKPath（Bezier/Conic 込み）を、シェーダが扱える XY 平面の折れ線＋
    /// ContourStarts/ContourLengths/ContourClosed レイアウトへ変換する。Y 軸だけ反転し、
    /// SR のパス表現へ合わせている。
    /// 出力バッファはフィールドに保持し、Clear で再利用する。
    /// </summary>
    public sealed class SkPathFlattener
    {
        // コニックは 2^1 = 2 本のクワッドへ分割する。
        private const int ConicPow2 = 1;
        /// <summary>
        /// Squared distance: points closer than 1e-4 units count as the same point.
        /// </summary>
        private const float SamePointSqr = 1e-8f;

        /// <summary>
        /// Parallel layout: contour i occupies points[contourStarts[i]] through
        /// points[contourStarts[i] + contourLengths[i] - 1], and contourClosed[i] says whether its
        /// last point joins back to its first.
        /// </summary>
        private readonly List<Vector2> points = new List<Vector2>();
        private readonly List<int> contourStarts = new List<int>();
        private readonly List<int> contourLengths = new List<int>();
        private readonly List<bool> contourClosed = new List<bool>();

        /// <summary>
        /// Sized for a cubic verb, which yields four points: the previous endpoint and three new
        /// ones.
        /// </summary>
        private readonly SKPoint[] verbPoints = new SKPoint[4];
        /// <summary>
        /// Two quads share their middle endpoint, so 1 + 2 * 2 = 5 points.
        /// </summary>
        private readonly SKPoint[] conicQuads = new SKPoint[5];

        /// <summary>
        /// Index in points where the current contour began; it is only meaningful while contourOpen
        /// is true.
        /// </summary>
        private int openStart = -1;
        private bool contourOpen;
        private bool keepOpen;

        /// <summary>
        /// detail(0-1) とセグメント数の対応曲線。detail 0 で 2、detail 1 で 16。
        /// </summary>
        public static int SegmentsFor(float detail)
        {
            // Detail is clamped to 0..1 and mapped linearly. For example, 0.25 gives 3.5,
            // Math.Round rounds half to even to get 4, and the result is 6 segments.
            float t = detail < 0f ? 0f : detail > 1f ? 1f : detail;
            return 2 + (int)System.Math.Round(t * 14.0);
        }

        public IReadOnlyList<Vector2> Points => points;
        public int ContourCount => contourStarts.Count;
        public int ContourStart(int index) => contourStarts[index];
        public int ContourLength(int index) => contourLengths[index];
        public bool IsClosed(int index) => contourClosed[index];
        public int PointCount => points.Count;
        /// <summary>
        /// These bounds are valid only when ContourCount &gt; 0; otherwise they keep the sentinel
        /// values set in Flatten, with MinX &gt; MaxX.
        /// </summary>
        public float MinX { get; private set; }
        public float MinY { get; private set; }
        public float MaxX { get; private set; }
        public float MaxY { get; private set; }

        /// <summary>
        /// SKPath（Bezier/Conic 込み）を折れ線＋輪郭レイアウトへ展開する。
        /// keepOpenContours=true なら Close 命令なしの開いた輪郭もそのまま残す。
        /// </summary>
        public void Flatten(SKPath source, int segments, bool keepOpenContours)
        {
            // All state is reset first, so lists returned by Points keep no data from earlier
            // calls.
            points.Clear();
            contourStarts.Clear();
            contourLengths.Clear();
            contourClosed.Clear();
            openStart = -1;
            contourOpen = false;
            keepOpen = keepOpenContours;

            MinX = float.MaxValue;
            MinY = float.MaxValue;
            MaxX = float.MinValue;
            MaxY = float.MinValue;

            // A null path leaves empty output with sentinel bounds.
            if (source == null) return;

            using (SKPath.RawIterator it = source.CreateRawIterator())
            {
                for (;;)
                {
                    // For Line, Quad, Conic and Cubic, verbPoints[0] is the previous endpoint,
                    // which is already in the list, so only the later points are appended.
                    SKPathVerb verb = it.Next(verbPoints);
                    if (verb == SKPathVerb.Done) break;

                    switch (verb)
                    {
                        case SKPathVerb.Move:
                            // A Move without a preceding Close ends the previous contour as not
                            // closed by a verb.
                            EndContour(false);
                            BeginContour(verbPoints[0]);
                            break;
                        case SKPathVerb.Line:
                            AppendPoint(verbPoints[1].X, verbPoints[1].Y);
                            break;
                        case SKPathVerb.Quad:
                            AppendQuad(verbPoints[0], verbPoints[1], verbPoints[2], segments);
                            break;
                        case SKPathVerb.Conic:
                            AppendConic(verbPoints[0], verbPoints[1], verbPoints[2], it.ConicWeight(), segments);
                            break;
                        case SKPathVerb.Cubic:
                            AppendCubic(verbPoints[0], verbPoints[1], verbPoints[2], verbPoints[3], segments);
                            break;
                        case SKPathVerb.Close:
                            EndContour(true);
                            break;
                    }
                }
            }

            // Ends the last contour when the path does not finish with Close.
            EndContour(false);
        }

        /// <summary>
        /// contourOpen must be set before AppendPoint, which ignores points when no contour is
        /// open; segments before any Move are dropped.
        /// </summary>
        private void BeginContour(SKPoint start)
        {
            openStart = points.Count;
            contourOpen = true;
            AppendPoint(start.X, start.Y);
        }

        private void EndContour(bool closedByVerb)
        {
            // Makes the call a no-op after Close, so a Close followed by a Move or the path end
            // does not end the contour twice.
            if (!contourOpen) return;
            contourOpen = false;

            int pointsInContour = points.Count - openStart;
            // A contour counts as closed when it has a Close verb, or when open contours are not
            // kept.
            bool closed = !keepOpen | closedByVerb;

            // 閉じてくる最終点が始点と重複していたら落とす。
            // 開いた輪郭では始点=終点が正しい形状なので重複除去しない。
            if (closed && pointsInContour >= 2 && SamePoint(points[points.Count - 1], points[openStart]))
            {
                // For example, Move(0,0), Line(1,0), Line(1,1), Line(0,1), Line(0,0), Close gives
                // 5 points; the repeated start is removed, leaving 4.
                points.RemoveAt(points.Count - 1);
                pointsInContour--;
            }

            // 閉じた輪郭が 3 点未満なら、keepOpen 時は開いた輪郭として残し、それ以外は捨てる。
            if (closed && pointsInContour < 3)
            {
                // A closed two-point contour, which is a single line, survives as an open line
                // only when keepOpen is set.
                if (keepOpen && pointsInContour >= 2) closed = false;
                else { points.RemoveRange(openStart, pointsInContour); return; }
            }

            // 開いた輪郭は 2 点（線分 1 本）以上が要る
            if (pointsInContour < 2)
            {
                // Zero or one point cannot form a segment, so those points are removed and no
                // contour is recorded.
                points.RemoveRange(openStart, pointsInContour);
                return;
            }

            contourStarts.Add(openStart);
            contourLengths.Add(pointsInContour);
            contourClosed.Add(closed);

            // Bounds include only contours that survive the checks above.
            for (int i = openStart; i < openStart + pointsInContour; i++)
            {
                Vector2 p = points[i];
                if (p.x < MinX) MinX = p.x;
                if (p.x > MaxX) MaxX = p.x;
                if (p.y < MinY) MinY = p.y;
                if (p.y > MaxY) MaxY = p.y;
            }
        }

        private void AppendPoint(float x, float y)
        {
            // Points that arrive outside a contour are ignored.
            if (!contourOpen) return;

            // Skia は Y 下向き、SR のシェーダ座標は Y 上向き。
            var p = new Vector2(x, -y);

            // 連続重複点を落とす（退化エッジ抑止）
            if (points.Count > openStart && SamePoint(points[points.Count - 1], p)) return;

            points.Add(p);
        }

        /// <summary>
        /// Sampling starts at i = 1 because t = 0 is the start point, which is already appended; at
        /// i = segments the weights are (0, 0, 1), giving the endpoint exactly. If segments is 0 or
        /// less, nothing is appended.
        /// </summary>
        private void AppendQuad(SKPoint p0, SKPoint p1, SKPoint p2, int segments)
        {
            for (int i = 1; i <= segments; i++)
            {
                // With segments = 2, the midpoint weights are a = 0.25, b = 0.5 and c = 0.25.
                float t = (float)i / segments;
                float u = 1f - t;
                float a = u * u;
                float b = 2f * u * t;
                float c = t * t;
                AppendPoint(a * p0.X + b * p1.X + c * p2.X,
                            a * p0.Y + b * p1.Y + c * p2.Y);
            }
        }

        /// <summary>
        /// The cubic is sampled at t = i / segments like AppendQuad, using Bernstein weights; the t
        /// = 0 start point is skipped.
        /// </summary>
        private void AppendCubic(SKPoint p0, SKPoint p1, SKPoint p2, SKPoint p3, int segments)
        {
            for (int i = 1; i <= segments; i++)
            {
                float t = (float)i / segments;
                float u = 1f - t;
                float a = u * u * u;
                float b = 3f * u * u * t;
                float c = 3f * u * t * t;
                float d = t * t * t;
                // i == segments の最後の点は終点に一致する。
                AppendPoint(a * p0.X + b * p1.X + c * p2.X + d * p3.X,
                            a * p0.Y + b * p1.Y + c * p2.Y + d * p3.Y);
            }
        }

        private void AppendConic(SKPoint p0, SKPoint p1, SKPoint p2, float weight, int segments)
        {
            // pow2 = 1 で最大 2 本のクワッド（5 点）が返る。
            int quadCount = SKPath.ConvertConicToQuads(p0, p1, p2, weight, conicQuads, ConicPow2);
            // If no quads are returned, the conic is replaced by a straight line to its endpoint.
            if (quadCount <= 0)
            {
                AppendPoint(p2.X, p2.Y);
                return;
            }

            for (int q = 0; q < quadCount; q++)
            {
                // Quad q uses points 2q through 2q + 2; for example, quad 1 uses indices 2, 3 and
                // 4.
                int o = q * 2;
                AppendQuad(conicQuads[o], conicQuads[o + 1], conicQuads[o + 2], segments);
            }
        }

        private static bool SamePoint(Vector2 a, Vector2 b)
        {
            float dx = a.x - b.x;
            float dy = a.y - b.y;
            return (dx * dx + dy * dy) <= SamePointSqr;
        }
    }
}
