using System.Collections.Generic;
using UnityEngine;

namespace RendaRo.LineRenderer
{
    /// <summary>
    /// Point lists for the wire shapes. Every shape runs from p0 to p3; p1 and p2 are the control
    /// points (the SPLine handles, or the corners of a Z).
    /// </summary>
    public static class UIC3_LineUtils
    {
        const int CurveSegments = 24;
        const int CornerSegments = 8;

        /// <summary>
        /// Cubic Bézier curve through p0 and p3 pulled towards p1 and p2.
        /// </summary>
        public static Vector2[] GetSPLineCurve(Vector2 p0, Vector2 p1, Vector2 p2, Vector2 p3)
        {
            var points = new Vector2[CurveSegments + 1];
            for (int i = 0; i <= CurveSegments; i++)
            {
                float t = (float)i / CurveSegments;
                float u = 1f - t;
                points[i] = u * u * u * p0 + 3f * u * u * t * p1 + 3f * u * t * t * p2 + t * t * t * p3;
            }
            return points;
        }

        /// <summary>
        /// The Z p0, p1, p2, p3 with its two corners rounded. Each corner's radius is half its
        /// shorter neighbouring edge, so the two arcs never overlap.
        /// </summary>
        public static Vector2[] GetSoftZShape(Vector2 p0, Vector2 p1, Vector2 p2, Vector2 p3)
        {
            var points = new List<Vector2> { p0 };
            AddRoundedCorner(points, p0, p1, p2);
            AddRoundedCorner(points, p1, p2, p3);
            points.Add(p3);
            return points.ToArray();
        }

        static void AddRoundedCorner(List<Vector2> points, Vector2 from, Vector2 corner, Vector2 to)
        {
            float radius = Mathf.Min(Vector2.Distance(from, corner), Vector2.Distance(corner, to)) / 2f;
            Vector2 start = corner + (from - corner).normalized * radius;
            Vector2 end = corner + (to - corner).normalized * radius;
            for (int i = 0; i <= CornerSegments; i++)
            {
                float t = (float)i / CornerSegments;
                float u = 1f - t;
                points.Add(u * u * start + 2f * u * t * corner + t * t * end);
            }
        }

        /// <summary>
        /// The points of a wire of the given type between two ends and their control points, as
        /// a connection point draws its preview.
        /// </summary>
        public static Vector2[] GetLinePoints(UIC3_Connection.LineTypeEnum lineType, Vector2 p0, Vector2 p1, Vector2 p2, Vector2 p3)
        {
            switch (lineType)
            {
                case UIC3_Connection.LineTypeEnum.SPLine:
                    return GetSPLineCurve(p0, p1, p2, p3);
                case UIC3_Connection.LineTypeEnum.Z_Shape:
                    return new[] { p0, (p1 + p0) / 2, (p2 + p3) / 2, p3 };
                case UIC3_Connection.LineTypeEnum.Soft_Z_Shape:
                    return GetSoftZShape(p0, (p1 + p0) / 2, (p2 + p3) / 2, p3);
                default:
                    return new[] { p0, p3 };
            }
        }
    }
}
