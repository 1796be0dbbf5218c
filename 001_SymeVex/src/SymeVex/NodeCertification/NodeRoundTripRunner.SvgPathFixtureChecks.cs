/*
 * Checks an SvgPath module's published path against a fixed fixture: a closed four-point
 * rectangle, an open two-point line and a closed circle ring. VerifySvgPathFixture reads the
 * module output, checks its counts, locates the rect and the line by closed flag and point count,
 * then uses VerifySvgCircle to find the circle centre. It records a pass on the shared report only
 * after every Require holds, and every coordinate is compared within 0.002 UV.
 */
using System;
using System.IO;
using System.Linq;
using SymeVex.ModularSystemV2;
using UnityEngine;
using UnityEngine.UI;

namespace SymeVex.NodeCertification
{
    public partial class NodeRoundTripRunner : MonoBehaviour
    {
        private void VerifySvgPathFixture(string phase, SvgPathModule svg)
        {
            PathData path = svg.output.Value;
            RequireNotNull(path, phase + ": SvgPath did not publish a PathData.");
            // The shape Count must be exactly 3, while more than 3 polylines are allowed.
            Require(ReadSvgCount(svg) == 3, string.Format(
                "{0}: SvgPath Count was {1} instead of 3 (defs/title must not count).", phase, ReadSvgCount(svg)));
            Require(path.Count >= 3, string.Format(
                "{0}: SvgPath emitted {1} polyline(s) instead of >= 3.", phase, path.Count));

            // -1 means not found; the loop keeps the last match, so with several candidates the
            // later one is tested.
            int rectIndex = -1;
            int lineIndex = -1;
            for (int i = 0; i < path.Count; i++)
            {
                if (path.closed[i] && path.polylines[i].Length == 4)
                {
                    rectIndex = i;
                }
                if (!path.closed[i])
                {
                    lineIndex = i;
                }
            }

            Require(rectIndex >= 0, phase + ": SvgPath emitted no closed 4-point rect.");
            // Each corner must lie near 0.25 or ExpectedExtrudeSmooth on both axes, so any corner
            // order or winding passes.
            foreach (Vector2 point in path.polylines[rectIndex])
            {
                Require((Mathf.Abs(point.x - 0.25f) < 0.002f || Mathf.Abs(point.x - ExpectedExtrudeSmooth) < 0.002f)
                        && (Mathf.Abs(point.y - 0.25f) < 0.002f || Mathf.Abs(point.y - ExpectedExtrudeSmooth) < 0.002f),
                    string.Format("{0}: SvgPath rect corner was off UV 0.25..0.75: {1}.", phase, point));
            }

            Require(lineIndex >= 0, phase + ": SvgPath emitted no open polyline for the line.");
            Vector2[] line = path.polylines[lineIndex];
            // Min and Max on x let a line drawn right to left pass as well.
            Require(line.Length == 2
                    && Mathf.Abs(line[0].y - 0.1f) < 0.002f
                    && Mathf.Abs(line[1].y - 0.1f) < 0.002f
                    && Mathf.Abs(Mathf.Min(line[0].x, line[1].x) - 0.1f) < 0.002f
                    && Mathf.Abs(Mathf.Max(line[0].x, line[1].x) - 0.9f) < 0.002f,
                phase + ": SvgPath line was not the 2-point segment at y=0.1: "
                + string.Join(", ", line.Select(p => p.ToString("F4"))) + ".");

            Vector2 center = VerifySvgCircle(phase, path);
            Require(Mathf.Abs(center.x - 0.5f) < 0.002f && Mathf.Abs(center.y - 0.5f) < 0.002f,
                string.Format("{0}: SvgPath circle center was {1} instead of (0.5, 0.5) (g transform lost?).",
                    phase, center));
            report.AddPass(phase + ".SvgPath.Path", string.Format("{0} polyline(s), Count=3", path.Count));
        }

        /// <summary>
        /// Averages the vertices of the first closed polyline with more than four points, which
        /// keeps the rect out of the search. For an evenly sampled ring around (0.5, 0.5), the mean
        /// is that centre. It throws if no such ring exists, so the caller never records its pass.
        /// </summary>
        private static Vector2 VerifySvgCircle(string phase, PathData path)
        {
            RequireNotNull(path, phase + ": SvgPath did not publish a PathData.");
            for (int i = 0; i < path.Count; i++)
            {
                Vector2[] points = path.polylines[i];
                if (path.closed[i] && points.Length > 4)
                {
                    Vector2 sum = Vector2.zero;
                    foreach (Vector2 point in points)
                    {
                        sum += point;
                    }
                    return sum / points.Length;
                }
            }
            throw new InvalidOperationException(phase + ": SvgPath emitted no closed circle polyline.");
        }
    }
}
