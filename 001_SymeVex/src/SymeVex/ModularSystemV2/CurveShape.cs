using System;
using System.Collections.Generic;
using UnityEngine;

namespace SymeVex.ModularSystemV2
{
    /// <summary>
    /// A piecewise cubic Hermite curve over [0, 1] → [0, 1].
    ///
    /// Tangents are derived from the control points with a monotone-preserving
    /// scheme, so the curve follows its points without ringing.
    /// </summary>
    public class CurveShape
    {
        /// <summary>Control points, x ascending after every rebuild.</summary>
        public readonly List<Vector2> Points = new List<Vector2>
        {
            new Vector2(0f, 0f),
            new Vector2(1f, 1f),
        };

        /// <summary>
        /// Slopes in dy/dx, one for each point, valid only while dirty is false.
        /// </summary>
        private readonly List<float> tangents = new List<float>();
        private bool dirty = true;

        public void Invalidate() => dirty = true;

        /// <summary>Replace the control points (restore path) and mark for rebuild.</summary>
        public void SetPoints(List<Vector2> source)
        {
            Points.Clear();
            if (source != null)
            {
                Points.AddRange(source);
            }

            dirty = true;
        }

        /// <summary>Evaluate the curve at x (clamped to [0, 1]).</summary>
        public float Evaluate(float x)
        {
            // Rebuilding lazily here means callers can edit Points freely as long as they call
            // Invalidate afterwards.
            if (dirty)
            {
                Rebuild();
            }

            if (Points.Count == 0)
            {
                return 0f;
            }

            if (Points.Count == 1)
            {
                return Points[0].y;
            }

            float cx = Mathf.Clamp01(x);

            // Defaults to the last segment; after a rebuild the last x is 1, so the scan always
            // finds one.
            int segment = Points.Count - 2;
            for (int i = 0; i < Points.Count - 1; i++)
            {
                if (cx <= Points[i + 1].x)
                {
                    segment = i;
                    break;
                }
            }

            Vector2 a = Points[segment];
            Vector2 b = Points[segment + 1];

            float dx = b.x - a.x;
            // Two points at the same x form a vertical step, so the right-hand y is returned.
            if (dx <= 0.00001f)
            {
                return b.y;
            }

            float t = (cx - a.x) / dx;

            // Tangents are stored in dy/dx; convert to units of the normalized
            // (0..1) Hermite parameter by multiplying with the segment width.
            float m0 = tangents[segment] * dx;
            float m1 = tangents[segment + 1] * dx;

            float t2 = t * t;
            float t3 = t2 * t;

            return (2f * t3 - 3f * t2 + 1f) * a.y
                 + (t3 - 2f * t2 + t) * m0
                 + (-2f * t3 + 3f * t2) * b.y
                 + (t3 - t2) * m1;
        }

        private void Rebuild()
        {
            dirty = false;

            // Fewer than two points cannot form a segment: none becomes the identity line, and one
            // becomes a flat line at its y.
            if (Points.Count == 0)
            {
                Points.Add(new Vector2(0f, 0f));
                Points.Add(new Vector2(1f, 1f));
            }
            else if (Points.Count == 1)
            {
                Vector2 only = Points[0];
                Points.Clear();
                Points.Add(new Vector2(0f, Mathf.Clamp01(only.y)));
                Points.Add(new Vector2(1f, Mathf.Clamp01(only.y)));
            }

            // Sorted before clamping, so points pushed past 0 or 1 keep their order relative to
            // each other.
            Points.Sort((a, b) => a.x.CompareTo(b.x));

            for (int i = 0; i < Points.Count; i++)
            {
                Points[i] = new Vector2(Mathf.Clamp01(Points[i].x), Mathf.Clamp01(Points[i].y));
            }

            // The curve always spans the full 0..1 range.
            Points[0] = new Vector2(0f, Points[0].y);
            Points[Points.Count - 1] = new Vector2(1f, Points[Points.Count - 1].y);

            RebuildTangents();
        }

        /// <summary>
        /// Monotone-preserving tangents (Fritsch–Carlson): the curve overshoots
        /// only as far as its control points do, so it can be used as a signal
        /// shaper (output range = the y values of its points) without ringing.
        /// </summary>
        private void RebuildTangents()
        {
            int n = Points.Count;
            tangents.Clear();

            for (int i = 0; i < n; i++)
            {
                tangents.Add(0f);
            }

            if (n < 2)
            {
                return;
            }

            float[] secant = new float[n - 1];
            for (int i = 0; i < n - 1; i++)
            {
                float dx = Points[i + 1].x - Points[i].x;
                // Points with the same x get a zero slope instead of an infinite one.
                secant[i] = dx <= 0.00001f ? 0f : (Points[i + 1].y - Points[i].y) / dx;
            }

            tangents[0] = secant[0];
            tangents[n - 1] = secant[n - 2];

            // Where the neighbouring slopes disagree in sign, a flat tangent
            // keeps the point a local extremum.
            for (int i = 1; i < n - 1; i++)
            {
                tangents[i] = secant[i - 1] * secant[i] <= 0f ? 0f : (secant[i - 1] + secant[i]) * 0.5f;
            }

            // Fritsch–Carlson limit: if (a, b) falls outside the circle of radius 3, both are
            // scaled back onto it, keeping the segment monotone.
            for (int i = 0; i < n - 1; i++)
            {
                // A flat segment forces flat tangents at both ends, so the curve cannot bulge
                // between equal y values.
                if (Mathf.Abs(secant[i]) < 0.000001f)
                {
                    tangents[i] = 0f;
                    tangents[i + 1] = 0f;
                    continue;
                }

                float a = tangents[i] / secant[i];
                float b = tangents[i + 1] / secant[i];
                float s = a * a + b * b;
                if (s > 9f)
                {
                    float scale = 3f / Mathf.Sqrt(s);
                    tangents[i] = scale * a * secant[i];
                    tangents[i + 1] = scale * b * secant[i];
                }
            }
        }
    }
}
