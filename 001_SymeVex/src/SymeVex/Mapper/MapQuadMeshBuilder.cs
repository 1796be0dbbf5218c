/*
 * Turns a MapQuadData into a mesh: a grid of (u,v) points is shifted by bilinearly blended warp
 * offsets, placed through a QuadProjection and given texture coordinates from the source
 * rectangle. In perspective mode, points whose projective denominator is below ClipW are clipped
 * triangle by triangle, and triangles whose warped winding flips are dropped so folds do not draw.
 * The working lists and the cull flag are static and rebuilt by each Build, and the helpers read
 * them, so calls must not overlap.
 */
using System.Collections.Generic;
using UnityEngine;

namespace SymeVex.Mapper
{
    public static class MapQuadMeshBuilder
    {
        /// <summary>
        /// Nine even lines per axis, 0 to 1 in steps of 0.125.
        /// </summary>
        private const int MinSubdiv = 8;
        /// <summary>
        /// Smallest projective denominator kept; clipped edges are cut where the denominator equals
        /// this value.
        /// </summary>
        private const float ClipW = 0.001f;

        private static readonly List<Vector3> vertices = new List<Vector3>();
        private static readonly List<Vector2> uvs = new List<Vector2>();
        private static readonly List<Color> colors = new List<Color>();
        private static readonly List<int> triangles = new List<int>();
        private static readonly List<float> axisU = new List<float>();
        private static readonly List<float> axisV = new List<float>();
        private static readonly List<float> controlU = new List<float>();
        private static readonly List<float> controlV = new List<float>();
        /// <summary>
        /// Displaced (u,v) and denominator of each vertex, indexed like vertices, used by the
        /// winding tests and by clipping.
        /// </summary>
        private static readonly List<Vector2> warpedUvs = new List<Vector2>();
        private static readonly List<float> vertexW = new List<float>();
        private static readonly List<ClipVertex> clipPoly = new List<ClipVertex>();
        private static bool cullFolds;

        public static void Build(MapQuadData quad, Mesh mesh)
        {
            if (!quad.HasValidCorners)
            {
                mesh.Clear();
                return;
            }

            // 透視射影で外周 4 角が交差するときは描画しない。
            // バイリニアでは UV グリッドがそのまま射影されるので、表裏反転があっても破綻しない。
            if (quad.perspective && QuadProjection.IsCrossedOutline(quad.corners)) {
                mesh.Clear();
                return;
            }

            QuadProjection projection = QuadProjection.FromCorners(quad.corners, quad.perspective);
            cullFolds = quad.perspective;

            // Render axes hold the nine even lines plus each distinct warp line; control axes hold
            // only 0, the warp lines and 1, and define the offset grid.
            BuildAxis(axisU, quad.warpLinesU);
            BuildAxis(axisV, quad.warpLinesV);
            BuildControlAxis(controlU, quad.warpLinesU);
            BuildControlAxis(controlV, quad.warpLinesV);

            // Offsets are used only when their count fits the control grid, stored row by row in
            // v: no warp lines needs 2 x 2 = 4, one U line needs 3 x 2 = 6.
            bool hasGrid = quad.warpOffsets != null
                        && quad.warpOffsets.Count == controlU.Count * controlV.Count;

            vertices.Clear();
            uvs.Clear();
            colors.Clear();
            triangles.Clear();
            warpedUvs.Clear();
            vertexW.Clear();

            bool anyClipped = false;

            for (int j = 0; j < axisV.Count; j++)
            {
                for (int i = 0; i < axisU.Count; i++)
                {
                    float u = axisU[i];
                    float v = axisV[j];
                    Vector2 w = new Vector2(u, v);
                    if (hasGrid)
                        w += SampleOffset(quad.warpOffsets, u, v);

                    float den = projection.DenominatorAt(w.x, w.y);
                    warpedUvs.Add(w);
                    vertexW.Add(den);

                    if (den < ClipW)
                    {
                        anyClipped = true;
                        // No emitted triangle uses this placeholder, because triangles touching it
                        // are either skipped or rebuilt from new vertices.
                        vertices.Add(Vector3.zero);
                    }
                    else
                    {
                        vertices.Add(projection.Project(w.x, w.y));
                    }
                    // Texture coordinates use the unwarped (u,v), so warping moves geometry while
                    // the image follows the grid; srcRect (0.25, 0, 0.5, 1) maps u = 1 to 0.75.
                    uvs.Add(new Vector2(quad.srcRect.x + u * quad.srcRect.z,
                                        quad.srcRect.y + v * quad.srcRect.w));
                    colors.Add(Color.white);
                }
            }

            int colCount = axisU.Count;
            // Index a is grid point (i, j); a + colCount is the same i one row up in v.
            for (int j = 0; j < axisV.Count - 1; j++)
            {
                for (int i = 0; i < axisU.Count - 1; i++)
                {
                    int a = j * colCount + i;
                    if (!anyClipped)
                    {
                        EmitTriangle(a, a + colCount, a + 1);
                        EmitTriangle(a + colCount, a + colCount + 1, a + 1);
                    }
                    else
                    {
                        EmitTriangleClipped(a, a + colCount, a + 1, projection);
                        EmitTriangleClipped(a + colCount, a + colCount + 1, a + 1, projection);
                    }
                }
            }

            mesh.Clear();
            mesh.SetVertices(vertices);
            mesh.SetUVs(0, uvs);
            mesh.SetColors(colors);
            mesh.SetTriangles(triangles, 0);
        }

        private static void EmitTriangle(int ia, int ib, int ic)
        {
            // An unfolded cell gives cross = -du·dv < 0 for both of its triangles; zero or
            // positive means the offsets folded or collapsed it.
            if (cullFolds)
            {
                Vector2 a = warpedUvs[ia];
                Vector2 b = warpedUvs[ib];
                Vector2 c = warpedUvs[ic];
                float cross = (b.x - a.x) * (c.y - a.y) - (c.x - a.x) * (b.y - a.y);
                if (cross >= 0f)
                    return;
            }
            triangles.Add(ia);
            triangles.Add(ib);
            triangles.Add(ic);
        }

        private struct ClipVertex
        {
            public Vector2 warped;
            public Vector2 uv;
            public float w;
        }

        /// <summary>
        /// With one corner in front the clipped shape is a triangle, with two it is a
        /// quadrilateral; it is appended as new vertices and fanned from its first point.
        /// </summary>
        private static void EmitTriangleClipped(int ia, int ib, int ic, QuadProjection projection)
        {
            bool aFront = vertexW[ia] >= ClipW;
            bool bFront = vertexW[ib] >= ClipW;
            bool cFront = vertexW[ic] >= ClipW;

            if (aFront && bFront && cFront)
            {
                EmitTriangle(ia, ib, ic);
                return;
            }
            if (!aFront && !bFront && !cFront)
                return;

            clipPoly.Clear();
            ClipEdge(ia, ib);
            ClipEdge(ib, ic);
            ClipEdge(ic, ia);
            if (clipPoly.Count < 3)
                return;

            // Twice the signed area of the clipped polygon, held to the same sign rule as
            // EmitTriangle.
            if (cullFolds)
            {
                float signedArea = 0f;
                for (int i = 0; i < clipPoly.Count; i++)
                {
                    Vector2 p0 = clipPoly[i].warped;
                    Vector2 p1 = clipPoly[(i + 1) % clipPoly.Count].warped;
                    signedArea += p0.x * p1.y - p1.x * p0.y;
                }
                if (signedArea >= 0f)
                    return;
            }

            int newBase = vertices.Count;
            for (int i = 0; i < clipPoly.Count; i++)
            {
                ClipVertex vertex = clipPoly[i];
                vertices.Add(projection.Project(vertex.warped.x, vertex.warped.y));
                uvs.Add(vertex.uv);
                colors.Add(Color.white);
                warpedUvs.Add(vertex.warped);
                vertexW.Add(vertex.w);
            }
            for (int i = 1; i < clipPoly.Count - 1; i++)
            {
                triangles.Add(newBase);
                triangles.Add(newBase + i);
                triangles.Add(newBase + i + 1);
            }
        }

        /// <summary>
        /// Adds the start vertex if it is in front, then the crossing point if the edge changes
        /// side; three calls in edge order give the clipped polygon in the triangle's winding.
        /// </summary>
        private static void ClipEdge(int from, int to)
        {
            float wFrom = vertexW[from];
            bool fromFront = wFrom >= ClipW;
            if (fromFront)
                clipPoly.Add(new ClipVertex { warped = warpedUvs[from], uv = uvs[from], w = wFrom });

            bool toFront = vertexW[to] >= ClipW;
            if (fromFront == toFront)
                return;

            // 交点計算の浮動小数点誤差で向きが変わらないよう、常に添字の小さい側から大きい側へ補間する。
            int lo = from < to ? from : to;
            int hi = from < to ? to : from;
            float wLo = vertexW[lo];
            float wHi = vertexW[hi];
            float denom = wLo - wHi;
            // t is where w reaches ClipW going from lo to hi, e.g. wLo = 0.5 and wHi = -0.5 give t
            // = 0.499; nearly equal w values fall back to the midpoint.
            float t = Mathf.Abs(denom) > 1e-6f ? (wLo - ClipW) / denom : 0.5f;

            clipPoly.Add(new ClipVertex {
                warped = Vector2.LerpUnclamped(warpedUvs[lo], warpedUvs[hi], t),
                uv = Vector2.LerpUnclamped(uvs[lo], uvs[hi], t),
                w = ClipW
            });
        }

        private static void BuildAxis(List<float> axis, List<float> warpLines)
        {
            axis.Clear();
            for (int i = 0; i <= MinSubdiv; i++)
                axis.Add(i / (float)MinSubdiv);

            if (warpLines != null)
            {
                foreach (float line in warpLines)
                {
                    float clamped = Mathf.Clamp01(line);
                    // Values within 0.0005 of one already present are skipped, so a line at 0.1251
                    // adds no sliver beside 0.125.
                    if (!ContainsApprox(axis, clamped))
                        axis.Add(clamped);
                }
            }
            axis.Sort();
        }

        private static void BuildControlAxis(List<float> axis, List<float> warpLines)
        {
            axis.Clear();
            axis.Add(0f);
            if (warpLines != null)
            {
                foreach (float line in warpLines)
                {
                    float clamped = Mathf.Clamp01(line);
                    if (!ContainsApprox(axis, clamped))
                        axis.Add(clamped);
                }
            }
            axis.Sort();
            // The axis always ends with at least 0 and 1, so FindSegment has a segment to return.
            if (!ContainsApprox(axis, 1f))
                axis.Add(1f);
        }

        private static bool ContainsApprox(List<float> list, float value)
        {
            foreach (float item in list)
            {
                if (Mathf.Abs(item - value) < 0.0005f)
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Blends the four offsets at the corners of the control cell that holds (u,v).
        /// </summary>
        private static Vector2 SampleOffset(List<Vector2> offsets, float u, float v)
        {
            FindSegment(controlU, u, out int iu, out float tu);
            FindSegment(controlV, v, out int iv, out float tv);
            int cols = controlU.Count;
            Vector2 o00 = offsets[iv * cols + iu];
            Vector2 o10 = offsets[iv * cols + iu + 1];
            Vector2 o01 = offsets[(iv + 1) * cols + iu];
            Vector2 o11 = offsets[(iv + 1) * cols + iu + 1];
            return Vector2.Lerp(Vector2.Lerp(o00, o10, tu), Vector2.Lerp(o01, o11, tu), tv);
        }

        /// <summary>
        /// Takes the first segment whose upper end reaches value, else the last; axis [0, 0.3, 1]
        /// and value 0.5 give index 1 and t = 0.2 / 0.7 ≈ 0.286. Zero-length segments give t = 0.
        /// </summary>
        private static void FindSegment(List<float> axis, float value, out int index, out float t)
        {
            for (int i = 0; i < axis.Count - 1; i++)
            {
                if (value <= axis[i + 1] || i == axis.Count - 2)
                {
                    index = i;
                    float len = axis[i + 1] - axis[i];
                    t = len > 0.0001f ? Mathf.Clamp01((value - axis[i]) / len) : 0f;
                    return;
                }
            }
            index = 0;
            t = 0f;
        }
    }
}
