/*
 * Extracts iso-lines from a row-major scalar grid with marching squares and writes them into a
 * PathData as polylines in 0..1 coordinates. Trace first classifies each 2×2 cell, registers one
 * interpolated point per crossed grid edge and links the two points of each cell segment;
 * neighbouring cells reach the same edge index, which joins their segments. It then walks the link
 * graph: chains starting at a point with a single link become open polylines, and whatever stays
 * unvisited forms closed loops. Working arrays persist between calls and are reallocated only when
 * width or height changes.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace SymeVex.ModularSystemV2
{
    /// <summary>marching squares でスカラー場の iso-contour を辿り、PathData に書く。
    /// 座標は 0..1 に正規化する。</summary>
    public sealed class ContourTracer
    {
        /// <summary>
        /// An edge point joins at most two segments, one from each cell sharing the edge; Walk
        /// checks this many neighbours.
        /// </summary>
        private const int MaxLinksPerEdge = 2;

        // セルの case ごとに (辺, 辺) の組を最大 2 本。辺: 0=下, 1=右, 2=上, 3=左
        private static readonly int[] CaseTable =
        {
            -1, -1, -1, -1,
             3,  0, -1, -1,
             0,  1, -1, -1,
             3,  1, -1, -1,
             1,  2, -1, -1,
             3,  0,  1,  2,
             0,  2, -1, -1,
             3,  2, -1, -1,
             2,  3, -1, -1,
             2,  0, -1, -1,
             0,  1,  2,  3,
             2,  1, -1, -1,
             1,  3, -1, -1,
             1,  0, -1, -1,
             0,  3, -1, -1,
            -1, -1, -1, -1,
        };

        private readonly List<Vector2> scratch = new List<Vector2>();

        /// <summary>
        /// Per-edge arrays indexed by the numbering from EnsureBuffers: crossing point, up to two
        /// linked edges (-1 for none), whether the edge was crossed in this call, and whether Walk
        /// has consumed it.
        /// </summary>
        private Vector2[] edgePoint;
        private int[] linkA;
        private int[] linkB;
        private bool[] hasPoint;
        private bool[] visited;
        private int edgeCount;
        /// <summary>
        /// Index of the first vertical edge, equal to the number of horizontal edges.
        /// </summary>
        private int verticalOffset;
        private int gridWidth;
        private int bufferWidth;
        private int bufferHeight;
        private float invWidth;
        private float invHeight;

        public void Trace(float[] field, int width, int height, float iso, PathData output)
        {
            if (output == null)
            {
                return;
            }

            output.Clear();

            if (field == null || width < 2 || height < 2)
            {
                return;
            }

            if (field.Length < width * height)
            {
                return;
            }

            EnsureBuffers(width, height);
            // Only hasPoint is cleared here; the other per-edge arrays are reset in
            // RegisterCrossing the first time an edge is hit in this call.
            Array.Clear(hasPoint, 0, edgeCount);

            for (int y = 0; y < height - 1; y++)
            {
                for (int x = 0; x < width - 1; x++)
                {
                    // v0..v3 are the corners bottom-left, bottom-right, top-right, top-left,
                    // matching the edge order in CaseTable: edge 0 joins v0-v1, 1 joins v1-v2, 2
                    // joins v3-v2, 3 joins v0-v3.
                    float v0 = field[y * width + x];
                    float v1 = field[y * width + x + 1];
                    float v2 = field[(y + 1) * width + x + 1];
                    float v3 = field[(y + 1) * width + x];

                    // Bit i is set when corner vi is strictly above iso, so a value equal to iso
                    // counts as below; e.g. only v0 above gives case 1, whose table row links the
                    // left and bottom edges.
                    int cellCase = (v0 > iso ? 1 : 0) | (v1 > iso ? 2 : 0) | (v2 > iso ? 4 : 0) | (v3 > iso ? 8 : 0);

                    // Cells entirely below or entirely above iso have no crossing.
                    if (cellCase == 0 || cellCase == 15)
                    {
                        continue;
                    }

                    int tableBase = cellCase * 4;

                    // Each table row holds two edge pairs; saddle cases 5 and 10 use both and emit
                    // two separate segments, the others stop at the -1 entry.
                    for (int pair = 0; pair < 4; pair += 2)
                    {
                        int edgeFrom = CaseTable[tableBase + pair];

                        if (edgeFrom < 0)
                        {
                            continue;
                        }

                        int edgeTo = CaseTable[tableBase + pair + 1];
                        int from = RegisterCrossing(x, y, edgeFrom, iso, v0, v1, v2, v3);
                        int to = RegisterCrossing(x, y, edgeTo, iso, v0, v1, v2, v3);

                        // Links go both ways so Walk can move in either direction along a chain.
                        if (from >= 0 && to >= 0 && from != to)
                        {
                            AddLink(from, to);
                            AddLink(to, from);
                        }
                    }
                }
            }

            // 端点（リンク 1 本）から開いた線を先に辿り、残りを閉曲線として辿る
            for (int i = 0; i < edgeCount; i++)
            {
                // A point with exactly one link ends an open chain; since an interior crossed edge
                // is shared by two crossed cells, this happens on the grid border.
                if (hasPoint[i] && !visited[i] && linkA[i] >= 0 && linkB[i] < 0)
                {
                    Walk(i, output);
                }
            }

            // A point still unvisited after the first pass belongs to a loop with no endpoint, so
            // walking from it yields a closed contour.
            for (int i = 0; i < edgeCount; i++)
            {
                if (hasPoint[i] && !visited[i] && linkA[i] >= 0)
                {
                    Walk(i, output);
                }
            }
        }

        /// <summary>
        /// Drops the buffers; the next Trace reallocates them because edgePoint is null.
        /// </summary>
        public void ReleaseBuffers()
        {
            edgePoint = null;
            linkA = null;
            linkB = null;
            hasPoint = null;
            visited = null;
            bufferWidth = 0;
            bufferHeight = 0;
            edgeCount = 0;
        }

        // 辺の番号: 横辺が先頭 height*(width-1) 本、その後に縦辺 width*(height-1) 本
        private void EnsureBuffers(int width, int height)
        {
            // These per-size values are set before the reuse check. Example: a 64×64 grid has
            // 64×63 = 4032 horizontal edges, so verticalOffset is 4032 and edgeCount is 8064.
            gridWidth = width;
            invWidth = 1f / (width - 1);
            invHeight = 1f / (height - 1);
            verticalOffset = height * (width - 1);
            edgeCount = verticalOffset + width * (height - 1);

            if (edgePoint != null && bufferWidth == width && bufferHeight == height)
            {
                return;
            }

            bufferWidth = width;
            bufferHeight = height;
            edgePoint = new Vector2[edgeCount];
            linkA = new int[edgeCount];
            linkB = new int[edgeCount];
            hasPoint = new bool[edgeCount];
            visited = new bool[edgeCount];
        }

        private int RegisterCrossing(int x, int y, int edge, float iso, float v0, float v1, float v2, float v3)
        {
            int index;
            float px;
            float py;

            switch (edge)
            {
                case 0:
                    // Horizontal edge of row y; the cell below reaches the same index through case
                    // 2, so both cells share one point.
                    index = y * (gridWidth - 1) + x;
                    px = x + Interpolate(v0, v1, iso);
                    py = y;
                    break;
                case 1:
                    // Vertical edge at column x+1; it is edge 3 of the cell to the right, which
                    // gives the same index.
                    index = verticalOffset + y * gridWidth + (x + 1);
                    px = x + 1;
                    py = y + Interpolate(v1, v2, iso);
                    break;
                case 2:
                    index = (y + 1) * (gridWidth - 1) + x;
                    px = x + Interpolate(v3, v2, iso);
                    py = y + 1;
                    break;
                case 3:
                    index = verticalOffset + y * gridWidth + x;
                    px = x;
                    py = y + Interpolate(v0, v3, iso);
                    break;
                default:
                    return -1;
            }

            // The first cell to hit an edge stores the point and resets its links and visited
            // flag; later cells reuse it, and both compute it from the same two corner values.
            if (!hasPoint[index])
            {
                hasPoint[index] = true;
                visited[index] = false;
                linkA[index] = -1;
                linkB[index] = -1;
                // Dividing by width-1 and height-1 maps grid coordinates to 0..1, e.g. x = 63 on a
                // 64-wide grid becomes 1.
                edgePoint[index] = new Vector2(px * invWidth, py * invHeight);
            }

            return index;
        }

        private static float Interpolate(float a, float b, float iso)
        {
            float delta = b - a;

            // Nearly equal corner values would divide by almost zero, so the crossing goes to the
            // edge midpoint.
            if (Math.Abs(delta) < 1e-6f)
            {
                return 0.5f;
            }

            // Example: a = 0.2, b = 0.8, iso = 0.5 gives t = 0.5; the clamps below keep the point
            // on the edge.
            float t = (iso - a) / delta;

            if (t < 0f)
            {
                return 0f;
            }

            if (t > 1f)
            {
                return 1f;
            }

            return t;
        }

        private void AddLink(int from, int to)
        {
            // Fills linkA first, then linkB; a third link is dropped.
            if (linkA[from] < 0)
            {
                linkA[from] = to;
                return;
            }

            if (linkB[from] < 0)
            {
                linkB[from] = to;
            }
        }

        private void Walk(int start, PathData output)
        {
            scratch.Clear();

            int previous = -1;
            int current = start;
            bool isClosed = false;

            // Follows links, skipping the edge just left, until no unvisited neighbour remains or
            // the start comes back around.
            while (current >= 0)
            {
                visited[current] = true;
                scratch.Add(edgePoint[current]);

                int next = -1;

                for (int k = 0; k < MaxLinksPerEdge; k++)
                {
                    int neighbor = k == 0 ? linkA[current] : linkB[current];

                    if (neighbor < 0 || neighbor == previous)
                    {
                        continue;
                    }

                    // Reaching the start again after more than two points closes the loop; the
                    // start point is not appended a second time.
                    if (neighbor == start && scratch.Count > 2)
                    {
                        isClosed = true;
                        break;
                    }

                    if (!visited[neighbor])
                    {
                        next = neighbor;
                        break;
                    }
                }

                if (isClosed)
                {
                    break;
                }

                previous = current;
                current = next;
            }

            // PathData discards results with fewer than two points.
            output.Add(scratch.ToArray(), isClosed);
        }
    }
}
