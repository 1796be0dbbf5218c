/*
 * Provides pointer hit testing and rectangle overlap tests for a connection curve built with
 * ConnectionLine's control-point formula. The element sizes itself to the padded bounding box of
 * the endpoints. SetPoints keeps the absolute endpoints for IntersectsRect and box-local ones for
 * ContainsPoint and IsOnToggle. Both tests approximate the curve with 24 straight segments.
 * ContainsPoint accepts points within 15 units of those segments, except near the endpoints or
 * where the optional occlusion callback reports cover. A pointer down on the element raises
 * OnClicked with the local position and stops propagation.
 */
using System;
using UnityEngine;
using UnityEngine.UIElements;

namespace SymeVex.UIToolkit
{
    public class ConnectionLineHitBox : VisualElement
    {
        private Vector2 startPos;
        private Vector2 endPos;
        private Vector2 absStart;
        private Vector2 absEnd;

        /// <summary>
        /// HitThreshold is the maximum distance from the curve that counts as a hit, and it also
        /// pads the rectangle test. EndpointDeadZone is the radius around each end where hits are
        /// rejected.
        /// </summary>
        private const float HitThreshold = 15f;
        private const float EndpointDeadZone = 22f;
        private const int CurveSegments = 24;
        private const float ToggleHoleRadius = 12f;
        /// <summary>
        /// This callback is optional. When it returns true for a world-space point, ContainsPoint
        /// rejects that point.
        /// </summary>
        public Func<Vector2, bool> IsWorldPointOccluded;

        public event Action<Vector2> OnClicked;

        public ConnectionLineHitBox()
        {
            generateVisualContent += DrawHitBox;
            pickingMode = PickingMode.Position;

            style.position = Position.Absolute;
            style.left = 0;
            style.top = 0;
            style.right = 0;
            style.bottom = 0;

            // Picking uses ContainsPoint, so this fires when a press lands where that test
            // succeeds. Stopping propagation keeps ancestors from also handling the press.
            RegisterCallback<PointerDownEvent>(evt =>
            {
                OnClicked?.Invoke(evt.localPosition);
                evt.StopPropagation();
            }, TrickleDown.NoTrickleDown);
        }

        public bool IsOnToggle(Vector2 localPoint)
        {
            // For this curve shape the control offsets cancel at t = 0.5, so the curve passes
            // exactly through the chord midpoint. The toggle is therefore a circle of radius 12 on
            // the curve's center.
            Vector2 mid = (startPos + endPos) * 0.5f;
            return Vector2.Distance(localPoint, mid) <= ToggleHoleRadius;
        }

        public void SetPoints(Vector2 start, Vector2 end)
        {
            // The absolute inputs are compared so that an unchanged call skips the layout update.
            if (absStart == start && absEnd == end) return;

            float padding = 20f;

            // Each edge is padded by 20. For start (100,50) and end (300,150), the box gets left
            // 80, top 30, width 240 and height 140, and the local points become (20,20) and
            // (220,120).
            float minX = Mathf.Min(start.x, end.x) - padding;
            float minY = Mathf.Min(start.y, end.y) - padding;

            float maxX = Mathf.Max(start.x, end.x) + padding;
            float maxY = Mathf.Max(start.y, end.y) + padding;

            style.left = minX;
            style.top = minY;
            style.width = maxX - minX;
            style.height = maxY - minY;

            startPos = new Vector2(start.x - minX, start.y - minY);
            endPos = new Vector2(end.x - minX, end.y - minY);

            absStart = start;
            absEnd = end;

            MarkDirtyRepaint();
        }

        private void DrawHitBox(MeshGenerationContext ctx)
        {
        }

        public override bool ContainsPoint(Vector2 localPoint)
        {
            float totalDist = Vector2.Distance(startPos, endPos);

            // The dead zones apply only when the endpoints are more than 44 apart, so short links
            // stay clickable.
            if (totalDist > EndpointDeadZone * 2f)
            {
                if (Vector2.Distance(localPoint, startPos) < EndpointDeadZone ||
                    Vector2.Distance(localPoint, endPos) < EndpointDeadZone)
                    return false;
            }

            if (IsWorldPointOccluded != null && IsWorldPointOccluded(this.LocalToWorld(localPoint)))
                return false;

            // Translating into local coordinates preserves distances, so this offset yields the
            // same shape as the drawn line.
            float controlOffset = Mathf.Min(totalDist * 0.5f, 100f);

            Vector2 p0 = startPos;
            Vector2 p1 = startPos + Vector2.right * controlOffset;
            Vector2 p2 = endPos + Vector2.left * controlOffset;
            Vector2 p3 = endPos;

            Vector2 prev = p0;
            // The loop walks 24 chords from t = 1/24 to t = 1 and stops at the first chord within
            // the threshold.
            for (int i = 1; i <= CurveSegments; i++)
            {
                float t = (float)i / CurveSegments;
                Vector2 cur = CubicBezier(p0, p1, p2, p3, t);

                if (DistanceToSegment(localPoint, prev, cur) <= HitThreshold)
                    return true;

                prev = cur;
            }
            return false;
        }

        private static Vector2 CubicBezier(Vector2 p0, Vector2 c1, Vector2 c2, Vector2 p3, float t)
        {
            float u = 1f - t;
            float u2 = u * u;
            float t2 = t * t;
            // This is the Bernstein form with weights u³, 3u²t, 3ut² and t³.
            return u2 * u * p0 + 3f * u2 * t * c1 + 3f * u * t2 * c2 + t2 * t * p3;
        }

        internal static float DistanceToSegment(Vector2 p, Vector2 a, Vector2 b)
        {
            Vector2 ab = b - a;
            float sqLen = ab.sqrMagnitude;
            // A near zero-length segment is treated as a point to avoid dividing by almost zero.
            if (sqLen < 1e-6f) return Vector2.Distance(p, a);

            // The projection parameter is clamped to the segment. For a = (0,0), b = (10,0) and p
            // = (15,5), t is 1.5 clamped to 1, the closest point is (10,0) and the distance is
            // about 7.07.
            float tOnAb = Mathf.Clamp01(Vector2.Dot(p - a, ab) / sqLen);
            Vector2 closest = a + ab * tOnAb;
            return Vector2.Distance(p, closest);
        }

        public bool IntersectsRect(Rect rect)
        {
            // The rectangle grows by the hit threshold on every side, so selection tolerance
            // matches click tolerance. The rectangle must use the same coordinate space as the
            // SetPoints inputs.
            rect = new Rect(
                rect.xMin - HitThreshold,
                rect.yMin - HitThreshold,
                rect.width + HitThreshold * 2f,
                rect.height + HitThreshold * 2f
            );

            float controlOffset = Mathf.Min(Vector2.Distance(absStart, absEnd) * 0.5f, 100f);

            Vector2 p0 = absStart;
            Vector2 p1 = absStart + Vector2.right * controlOffset;
            Vector2 p2 = absEnd + Vector2.left * controlOffset;
            Vector2 p3 = absEnd;

            Vector2 prev = p0;
            for (int i = 1; i <= CurveSegments; i++)
            {
                float t = (float)i / CurveSegments;
                Vector2 cur = CubicBezier(p0, p1, p2, p3, t);

                if (SegmentIntersectsRect(prev, cur, rect))
                    return true;

                prev = cur;
            }
            return false;
        }

        private static bool SegmentIntersectsRect(Vector2 a, Vector2 b, Rect rect)
        {
            // Checking endpoint containment catches segments that lie wholly inside the rectangle,
            // where no edge is crossed.
            if (rect.Contains(a) || rect.Contains(b))
                return true;

            Vector2 tl = new Vector2(rect.xMin, rect.yMin);
            Vector2 tr = new Vector2(rect.xMax, rect.yMin);
            Vector2 br = new Vector2(rect.xMax, rect.yMax);
            Vector2 bl = new Vector2(rect.xMin, rect.yMax);

            return SegmentsIntersect(a, b, tl, tr) ||
                   SegmentsIntersect(a, b, tr, br) ||
                   SegmentsIntersect(a, b, br, bl) ||
                   SegmentsIntersect(a, b, bl, tl);
        }

        private static bool SegmentsIntersect(Vector2 p1, Vector2 p2, Vector2 p3, Vector2 p4)
        {
            float d1 = Cross(p4 - p3, p1 - p3);
            float d2 = Cross(p4 - p3, p2 - p3);
            float d3 = Cross(p2 - p1, p3 - p1);
            float d4 = Cross(p2 - p1, p4 - p1);

            // This is a strict sign test that counts only proper crossings. Touching or collinear
            // cases give false here.
            if (((d1 > 0 && d2 < 0) || (d1 < 0 && d2 > 0)) &&
                ((d3 > 0 && d4 < 0) || (d3 < 0 && d4 > 0)))
                return true;

            return false;
        }

        private static float Cross(Vector2 a, Vector2 b)
        {
            // This returns the z component of the 2D cross product. Its sign tells which side of a
            // the vector b lies on.
            return a.x * b.y - a.y * b.x;
        }
    }
}
