/*
 * Turns closed 2D outlines given in 0..1 texture space into a flat-shaded, extruded Unity mesh
 * with an optional rounded bevel and optional front and back caps. Build runs a fixed pipeline.
 * Each polyline is smoothed, simplified and mapped to world XY, and the contours are trimmed to a
 * vertex budget. They are then classified as outers or holes by even-odd nesting and rewound,
 * outers counter-clockwise and holes clockwise. Bevel widths are fitted for each group of an outer
 * and its holes, and finally caps and side walls are appended to shared output lists. Apply copies
 * those lists into a Mesh, so it must follow Build. All working buffers and Contour objects are
 * instance fields that every call reuses, so calls on one instance share this state.
 */
using System;
using System.Collections.Generic;
using SymeVex.ModularSystemV2;
using UnityEngine;
using UnityEngine.Rendering;

namespace SymeVex.Render3D
{
    /// <summary>
    /// Holds every intermediate and output buffer. Each Build overwrites them, and the results stay
    /// available for Apply until the next Build.
    /// </summary>
    public sealed class PolygonExtruder
    {
        /// <summary>
        /// Input parameters, all sanitised in Build: size is the world width of one UV unit and is
        /// at least 0.01, aspect divides the Y span, depth is the total thickness taken as an
        /// absolute value, and a non-positive maxVertices selects MaxVertices.
        /// </summary>
        public struct Settings
        {
            public float size;
            public float aspect;
            public float depth;
            /// <summary>
            /// Douglas-Peucker tolerance measured in UV units, because Simplify runs before the
            /// world mapping; it is raised to at least MinSimplifyTolerance.
            /// </summary>
            public float simplifyTolerance;
            public int maxVertices;
            /// <summary>
            /// Number of neighbour-averaging passes, clamped to 0..MaxSmoothIterations; zero leaves
            /// the raw points untouched.
            /// </summary>
            public int smoothIterations;
            /// <summary>
            /// Requested bevel width in world units, kept below half the depth and possibly shrunk
            /// for each contour group.
            /// </summary>
            public float bevel;
            /// <summary>
            /// Arc steps of the rounded bevel, clamped to 1..MaxBevelSegments, and forced to 0 when
            /// the bevel is dropped.
            /// </summary>
            public int bevelSegments;
            /// <summary>
            /// The front cap sits at negative Z with normal -Z; the back cap sits at positive Z
            /// with normal +Z.
            /// </summary>
            public bool frontCap;
            public bool backCap;
        }

        // 1輪郭。インスタンスをプールに保持して再利用する。
        private sealed class Contour
        {
            /// <summary>
            /// World-space points, index-aligned with uv. Both are cleared on rent and reversed
            /// together by EnsureWinding.
            /// </summary>
            public readonly List<Vector2> world = new List<Vector2>();
            public readonly List<Vector2> uv = new List<Vector2>();

            // 上面ハルと穴抜き用の頂点列。面取りのインセット列（あれば）。
            public readonly List<Vector2> insetWorld = new List<Vector2>();
            /// <summary>
            /// Filled by BuildCapRing only when the contour has a non-zero bevel, so an empty list
            /// means no bevel for this contour.
            /// </summary>
            public readonly List<Vector2> insetUV = new List<Vector2>();

            /// <summary>
            /// Shoelace area of world. Once ClassifyNesting has run it is positive for outers and
            /// negative for holes, and it is kept in step with every reversal and decimation.
            /// </summary>
            public float signedArea;
            /// <summary>
            /// Index of the rightmost world vertex; ClassifyNesting uses it as the point-in-polygon
            /// probe.
            /// </summary>
            public int maxXIndex;
            public bool isHole;
            /// <summary>
            /// Index into contours of the smallest enclosing contour, set only for holes; it is -1
            /// for outers and for holes with no container.
            /// </summary>
            public int parent;

            /// <summary>
            /// Rightmost vertex of CapWorld, the start point for bridging this hole into its
            /// outer's cap.
            /// </summary>
            public int capMaxXIndex;

            // この輪郭に実際に使う面取り幅
            public float bevel;

            /// <summary>
            /// The ring the cap polygon is built from: the bevel inset when one exists, otherwise
            /// the contour itself. CapUV applies the same test, so the two lists always match.
            /// </summary>
            public List<Vector2> CapWorld
            {
                get { return insetWorld.Count > 0 ? insetWorld : world; }
            }

            public List<Vector2> CapUV
            {
                get { return insetWorld.Count > 0 ? insetUV : uv; }
            }
        }

        /// <summary>
        /// Default input vertex budget when Settings.maxVertices is not positive.
        /// </summary>
        public const int MaxVertices = 8192;
        /// <summary>
        /// Ceiling for output vertices. Build derives the input budget from it by dividing by the
        /// worst-case number of vertices emitted per input vertex.
        /// </summary>
        public const int MaxOutputVertices = 1000000;

        /// <summary>
        /// Squared distance below which two points count as the same. It is used for de-duplication
        /// in UV space and for coincident-vertex tests in world space.
        /// </summary>
        private const float SameUVSqr = 0.000001f * 0.000001f;
        private const float SameWorldSqr = 0.000001f * 0.000001f;
        /// <summary>
        /// Also reused as the floor for aspect, the minimum edge length in HasFlippedEdge, and the
        /// divide-by-zero guard for perimeters and V lengths.
        /// </summary>
        private const float MinSimplifyTolerance = 0.000001f;

        public const int MaxSmoothIterations = 8;
        public const int MaxBevelSegments = 8;
        // 隅の内向き最大距離を w / MinMiterCos に抑える。
        private const float MinMiterCos = 1f / 3f;
        // これ以下の面取りは無いものとして扱う。
        private const float MinEffectiveBevel = 0.00001f;
        // 縮退検出で面取りを半分にしていく最大回数。
        private const int MaxBevelShrinkSteps = 6;
        // 隣接していない2辺を交差判定する最大ペア数。超えたら「自己交差なし」と推定して通す。
        private const int MaxIntersectionPairTests = 400000;

        // Collect: 再利用する輪郭スロット。要素ごと再生成しない
        private readonly List<Contour> contourPool = new List<Contour>();
        /// <summary>
        /// Next pool slot to hand out. It is reset to zero at the start of each collection, so
        /// pooled contours are reused in the same order.
        /// </summary>
        private int rentCursor;

        // Collect: 今回採用した輪郭（pool内での並び順）。数は contours.Count
        private readonly List<Contour> contours = new List<Contour>();

        // Collect: Smooth / Simplify のワーク配列。Build ごとに再利用する
        private List<Vector2> smoothSource = new List<Vector2>();
        /// <summary>
        /// Double buffer for Smooth. The two references are swapped after every pass, so when
        /// Smooth returns, smoothSource holds the result.
        /// </summary>
        private List<Vector2> smoothWork = new List<Vector2>();
        private readonly List<Vector2> simplified = new List<Vector2>();
        /// <summary>
        /// Per-index keep marks for Douglas-Peucker, sized n+1 so that index n can stand for the
        /// closing return to vertex 0.
        /// </summary>
        private bool[] keepFlags = Array.Empty<bool>();
        /// <summary>
        /// Explicit stack of (start, end) index pairs, used in place of recursion in SimplifyRange.
        /// </summary>
        private readonly List<int> dpStack = new List<int>();

        // Collect: 輪郭の上限超過で捨てる順序決めに使う（一時）
        private readonly List<int> dropOrder = new List<int>();
        /// <summary>
        /// Indexed by contour position; marks the contours removed to meet the budget before
        /// compaction.
        /// </summary>
        private readonly List<bool> dropFlags = new List<bool>();

        // BuildWalls: 段数 n の面取りプロファイル（n+1 要素）。
        private readonly List<float> profileInset = new List<float>();
        private readonly List<float> profileDepth = new List<float>();
        private readonly List<float> profileV = new List<float>(); // 0..1 のV座標
        // BuildWalls: rings[0] = キャップ縁、rings[n] = 元の輪郭
        private readonly List<List<Vector2>> rings = new List<List<Vector2>>();

        // FitContourBevels: 局所的な縮退を先にグループ全体で読む
        private readonly List<int> groupMembers = new List<int>();
        /// <summary>
        /// One inset ring per group member, indexed like groupMembers and reused between shrink
        /// attempts.
        /// </summary>
        private readonly List<List<Vector2>> fitRings = new List<List<Vector2>>();
        /// <summary>
        /// Parallel arrays describing every edge of the fitted rings: the owning ring, the start
        /// vertex and the X extent. segOrder holds edge ids sorted by minimum X.
        /// </summary>
        private readonly List<int> segRing = new List<int>();
        private readonly List<int> segVertex = new List<int>();
        private readonly List<float> segMinX = new List<float>();
        private readonly List<float> segMaxX = new List<float>();
        private readonly List<int> segOrder = new List<int>();
        /// <summary>
        /// Cached delegate, so sorting segOrder does not allocate a new delegate on each call.
        /// </summary>
        private Comparison<int> segOrderComparer;

        // BuildCaps / Triangulate
        private readonly List<Vector2> mergedWorld = new List<Vector2>();
        /// <summary>
        /// UV list kept index-aligned with mergedWorld through every bridge insertion.
        /// </summary>
        private readonly List<Vector2> mergedUV = new List<Vector2>();
        private readonly List<int> holeOrder = new List<int>();
        private readonly List<Vector2> spliceWorld = new List<Vector2>();
        private readonly List<Vector2> spliceUV = new List<Vector2>();
        /// <summary>
        /// Doubly linked ring over polygon indices, used by ear clipping. It grows to a power of
        /// two and is reinitialised on every Triangulate.
        /// </summary>
        private int[] prevIndex = Array.Empty<int>();
        private int[] nextIndex = Array.Empty<int>();
        /// <summary>
        /// Triangles from the last Triangulate, as index triples into mergedWorld. The front and
        /// back caps share them.
        /// </summary>
        private readonly List<int> earTriangles = new List<int>();

        // BuildWalls
        private readonly List<float> edgeParam = new List<float>();

        // 出力
        private readonly List<Vector3> vertices = new List<Vector3>();
        private readonly List<Vector3> normals = new List<Vector3>();
        private readonly List<Vector2> uvs = new List<Vector2>();
        /// <summary>
        /// Index triples into vertices; AddTriangle sets their winding.
        /// </summary>
        private readonly List<int> triangles = new List<int>();

        /// <summary>
        /// Each flag limits its warning to one log per instance.
        /// </summary>
        private bool warnedBridgeFailure;
        private bool warnedEarFailure;

        /// <summary>
        /// Returns the total vertex count of the kept input contours, not the output vertex count.
        /// status reports the output count and any dropped or shrunk contours.
        /// </summary>
        public int Build(PathData path, in Settings s, out string status)
        {
            status = "空";

            // Inputs are clamped so the world mapping cannot divide by zero and the mesh always
            // has some thickness.
            float size = Mathf.Max(0.01f, s.size);
            float aspect = Mathf.Max(MinSimplifyTolerance, s.aspect);
            float halfDepth = Mathf.Max(0.001f, Mathf.Abs(s.depth)) * 0.5f;
            int vertexBudget = s.maxVertices > 0 ? s.maxVertices : MaxVertices;
            int smoothIterations = Mathf.Clamp(s.smoothIterations, 0, MaxSmoothIterations);
            // 面取りは 0..深さの半分未満に収める
            float bevel = Mathf.Min(Mathf.Max(0f, s.bevel), halfDepth * 0.99f);
            // Example: a depth of 0.2 gives a halfDepth of 0.1, so a requested bevel of 0.5
            // becomes 0.099.
            if (bevel <= MinEffectiveBevel) bevel = 0f;
            int bevelSegments = bevel > 0f ? Mathf.Clamp(s.bevelSegments, 1, MaxBevelSegments) : 0;

            // 1隅あたりの最悪出力がこの上限を超えないように、入力頂点数の上限を決める。
            int outputRings = 2 + 4 * (2 * bevelSegments + 1);
            // For each input vertex, the walls emit 4 vertices for each of the 2*segments bevel
            // quads plus one cuff quad, and each cap adds roughly one vertex. With 8 segments that
            // is 2 + 4*17 = 70, so the budget is at most 1000000 / 70 = 14285; with no bevel it is
            // 6, giving 166666.
            vertexBudget = Mathf.Min(vertexBudget, Mathf.Max(3, MaxOutputVertices / outputRings));

            float tolerance = Mathf.Max(MinSimplifyTolerance, s.simplifyTolerance);

            // The output lists are cleared after collection but before the early return, so an
            // empty result also leaves Apply with an empty mesh.
            CollectContours(path, size, aspect, tolerance, vertexBudget, smoothIterations, out int discarded);

            vertices.Clear();
            normals.Clear();
            uvs.Clear();
            triangles.Clear();

            if (contours.Count == 0)
            {
                return 0;
            }

            // Nesting and winding must be settled before bevel fitting. InsetRing moves each
            // vertex to the left of its edge and relies on outers being CCW and holes CW.
            ClassifyNesting();

            // 面を踏み越える縮退した輪郭の面取りを落とす（外周単位で縮める）
            int fitted = FitContourBevels(bevel);
            // The profile depends only on the global segment count; each contour scales it by its
            // own bevel.
            BuildProfile(bevelSegments);

            for (int i = 0; i < contours.Count; i++)
            {
                // Cap rings must exist before any BuildCaps call, because an outer's cap bridges
                // to its holes' inset rings and their capMaxXIndex.
                BuildCapRing(contours[i], size, aspect);
            }

            int surfaceCount = 0;
            int vertexCount = 0;
            for (int i = 0; i < contours.Count; i++)
            {
                vertexCount += contours[i].world.Count;
                if (!contours[i].isHole)
                {
                    surfaceCount++;
                    BuildCaps(i, halfDepth, s.frontCap, s.backCap);
                }
            }

            for (int i = 0; i < contours.Count; i++)
            {
                // Walls are built for holes and outers alike. Holes get walls facing into the
                // opening because their winding is reversed.
                BuildWalls(contours[i], halfDepth, bevelSegments);
            }

            status = $"{surfaceCount} polys / {vertices.Count} verts";
            if (discarded > 0)
            {
                status += $" / 上限超過で{discarded}本落とした";
            }
            if (fitted > 0)
            {
                status += $" / 面取りを縮めた輪郭{fitted}本";
            }

            // Sum of the contour vertex counts after smoothing, simplification and any decimation.
            return vertexCount;
        }

        public void Apply(Mesh target)
        {
            // Switching to 32-bit indices lets the mesh exceed 65535 vertices, which the budget in
            // Build allows.
            if (target == null) return;
            target.Clear(false);
            if (target.indexFormat != IndexFormat.UInt32)
            {
                target.indexFormat = IndexFormat.UInt32;
            }
            target.SetVertices(vertices);
            target.SetNormals(normals);
            target.SetUVs(0, uvs);
            target.subMeshCount = 1;
            target.SetTriangles(triangles, 0);
            // RecalculateBounds is skipped for an empty mesh, and a zero-size box at the origin is
            // set instead.
            if (vertices.Count > 0)
            {
                target.RecalculateBounds();
            }
            else
            {
                target.bounds = new Bounds(Vector3.zero, Vector3.zero);
            }
        }

        // -------------------------------------------------------------
        // 輪郭の収集（Smooth → Simplify → ワールド化 → 符号面積）
        // -------------------------------------------------------------
        private void CollectContours(PathData path, float size, float aspect, float tolerance, int vertexBudget,
            int smoothIterations, out int dropped)
        {
            // Only the list of kept contours is reset. Pooled Contour objects survive and are
            // handed out again by RentContour.
            dropped = 0;
            contours.Clear();
            rentCursor = 0;

            if (path == null)
            {
                return;
            }

            for (int p = 0; p < path.polylines.Count; p++)
            {
                Vector2[] raw = path.polylines[p];
                // Polylines with fewer than three points cannot enclose an area, so they are
                // skipped before any work.
                if (raw == null || raw.Length < 3) continue;

                // Smooth leaves its result in smoothSource, which Simplify then reads into
                // simplified.
                Smooth(raw, smoothIterations);
                Simplify(smoothSource, tolerance);
                // Both filters here work in UV space. A contour with fewer than three simplified
                // points, or with near-zero UV area, never takes a pool slot.
                if (simplified.Count < 3) continue;
                // 退化した輪郭は捨てる
                if (Mathf.Abs(SignedArea(simplified)) < 0.0000001f) continue;

                Contour contour = RentContour();
                for (int i = 0; i < simplified.Count; i++)
                {
                    Vector2 uv = simplified[i];
                    contour.uv.Add(uv);
                    // The world mapping centres UV 0.5 on the origin, scales by size and divides Y
                    // by aspect. Example: with size 2 and aspect 2, UV (0.75, 1) maps to (0.5,
                    // 0.5).
                    contour.world.Add(new Vector2((uv.x - 0.5f) * size, (uv.y - 0.5f) * size / aspect));
                }

                // Area and the rightmost vertex are taken from world coordinates, since aspect
                // changes the proportions.
                contour.signedArea = SignedArea(contour.world);
                contour.maxXIndex = FindMaxX(contour.world);
                // Pooled objects keep old values, so the classification fields are reset here.
                contour.isHole = false;
                contour.parent = -1;
                contours.Add(contour);
            }

            int total = 0;
            for (int i = 0; i < contours.Count; i++)
            {
                total += contours[i].world.Count;
            }
            // Under budget, nothing more is done. Otherwise whole contours are dropped first,
            // smallest absolute area first.
            if (total <= vertexBudget)
            {
                return;
            }

            // 上限を超えた場合は面積の大きい順に残す
            dropOrder.Clear();
            dropFlags.Clear();
            for (int i = 0; i < contours.Count; i++)
            {
                dropOrder.Add(i);
                dropFlags.Add(false);
            }
            // Sorted ascending by absolute area, so the loop below removes the smallest contours
            // first.
            dropOrder.Sort((a, b) => Mathf.Abs(contours[a].signedArea).CompareTo(Mathf.Abs(contours[b].signedArea)));

            // 残す輪郭は最小1本。1輪郭だけは上限を超えても残す。
            for (int i = 0; i < dropOrder.Count - 1 && total > vertexBudget; i++)
            {
                // The loop stops one short of the end, so the largest contour is never dropped.
                // Example: with a budget of 100 and contours of 80, 50 and 30 vertices whose areas
                // increase in that order, only the 80-vertex contour is dropped, leaving 80.
                int index = dropOrder[i];
                dropFlags[index] = true;
                total -= contours[index].world.Count;
                dropped++;
            }

            // Compaction keeps the survivors in their original order.
            int write = 0;
            for (int i = 0; i < contours.Count; i++)
            {
                if (dropFlags[i]) continue;
                contours[write++] = contours[i];
            }
            contours.RemoveRange(write, contours.Count - write);

            // Reaching this branch means every contour except the largest was dropped, so
            // decimation works on that single contour.
            if (total > vertexBudget)
            {
                // 残した輪郭がまだ上限より大きい場合は、均等サンプリングで間引く
                DecimateToBudget(total, vertexBudget);
            }
        }

        // 残った輪郭を均等サンプリングで間引いて予算に収める
        private void DecimateToBudget(int total, int vertexBudget)
        {
            // Each contour keeps floor(count * ratio) points but never fewer than three, so the
            // sum can end slightly above the budget.
            float ratio = (float)vertexBudget / total;
            for (int c = 0; c < contours.Count; c++)
            {
                Contour contour = contours[c];
                int count = contour.world.Count;
                int target = Mathf.Max(3, Mathf.FloorToInt(count * ratio));
                if (target >= count) continue;

                for (int i = 0; i < target; i++)
                {
                    // Source indices are evenly spaced, and the long cast keeps i * count from
                    // overflowing. Because count exceeds target, source is never below i, so
                    // writing in place never reads a slot that was already rewritten. Example:
                    // count 10 and target 4 pick 0, 2, 5 and 7.
                    int source = (int)((long)i * count / target);
                    contour.world[i] = contour.world[source];
                    contour.uv[i] = contour.uv[source];
                }
                contour.world.RemoveRange(target, count - target);
                contour.uv.RemoveRange(target, count - target);
                // Area and the rightmost index are recomputed because the removed points change
                // both.
                contour.signedArea = SignedArea(contour.world);
                contour.maxXIndex = FindMaxX(contour.world);
            }
        }

        /// <summary>
        /// Hands out pool slots in order. Only world and uv are cleared here; BuildCapRing clears
        /// the inset lists later.
        /// </summary>
        private Contour RentContour()
        {
            if (rentCursor < contourPool.Count)
            {
                Contour reused = contourPool[rentCursor++];
                reused.world.Clear();
                reused.uv.Clear();
                return reused;
            }

            var created = new Contour();
            contourPool.Add(created);
            rentCursor++;
            return created;
        }

        // -------------------------------------------------------------
        // 包含関係（奇偶規則）と向き統一
        // -------------------------------------------------------------
        private void ClassifyNesting()
        {
            // Even-odd nesting: a contour inside an odd number of others is a hole, the probe is
            // its rightmost vertex, and the parent is the smallest-area container. Example: for
            // three nested rings the counts are 0, 1 and 2, so the middle ring is a hole of the
            // outermost and the innermost is a new outer.
            for (int i = 0; i < contours.Count; i++)
            {
                Contour contour = contours[i];
                Vector2 probe = contour.world[contour.maxXIndex];

                int containers = 0;
                int parent = -1;
                float parentArea = float.MaxValue;

                for (int j = 0; j < contours.Count; j++)
                {
                    if (j == i) continue;
                    if (!ContainsPoint(contours[j].world, probe)) continue;

                    containers++;
                    float area = Mathf.Abs(contours[j].signedArea);
                    // The smallest absolute area among the containers picks the nearest enclosing
                    // contour in a properly nested set.
                    if (area < parentArea)
                    {
                        parentArea = area;
                        parent = j;
                    }
                }

                contour.isHole = (containers & 1) == 1;
                // Outers keep -1 even when enclosed, so a parent link always runs from a hole to
                // its container.
                contour.parent = contour.isHole ? parent : -1;

                // 外周=CCW、穴=CW に統一する
                EnsureWinding(contour, ccw: !contour.isHole);
            }
        }

        /// <summary>
        /// Reverses world and uv together so they stay index-aligned. It then negates the stored
        /// area and finds the rightmost index again, because reversal moves it.
        /// </summary>
        private static void EnsureWinding(Contour contour, bool ccw)
        {
            bool isCcw = contour.signedArea > 0f;
            if (isCcw == ccw) return;

            contour.world.Reverse();
            contour.uv.Reverse();
            contour.signedArea = -contour.signedArea;
            contour.maxXIndex = FindMaxX(contour.world);
        }

        // -------------------------------------------------------------
        // 縮退検出（グループ単位に縮める）
        //
        // 面取りリングは元の輪郭の内側インセット。インセットが反転・消失・
        // 交差する場合は、グループ全体の面取りを半分ずつ縮める。
        // -------------------------------------------------------------
        private int FitContourBevels(float bevel)
        {
            // Every contour starts at the global width. The return value counts contours, not
            // groups, that ended up with a smaller width.
            for (int i = 0; i < contours.Count; i++)
            {
                contours[i].bevel = bevel;
            }
            if (bevel <= 0f) return 0;

            int totalShrunk = 0;
            for (int c = 0; c < contours.Count; c++)
            {
                // グループの根（外周、または孤立穴）ごとに処理する
                if (GroupRoot(c) != c) continue;

                // A group is the root plus every hole whose root it is, so one outer and its
                // direct holes shrink together.
                groupMembers.Clear();
                for (int i = 0; i < contours.Count; i++)
                {
                    if (GroupRoot(i) == c) groupMembers.Add(i);
                }

                float w = bevel;
                int step = 0;
                // Tries the widths bevel, bevel/2, and so on down to bevel/64, at most seven
                // tests. If all fail, the loop exits with step 7 and the bevel is removed.
                // Example: a bevel of 0.1 is tested down to 0.0015625.
                while (step <= MaxBevelShrinkSteps && !GroupInsetIsSane(w))
                {
                    w *= 0.5f;
                    step++;
                }
                // 縮め切れなかった/極小なら面取り自体を外す
                if (step > MaxBevelShrinkSteps || w <= MinEffectiveBevel) w = 0f;
                // A width that has not changed leaves the group as it is and is not counted.
                if (w >= bevel) continue;

                for (int i = 0; i < groupMembers.Count; i++)
                {
                    contours[groupMembers[i]].bevel = w;
                    totalShrunk++;
                }
            }
            return totalShrunk;
        }

        // 穴は親（外周）の根へ、それ以外は自分が根
        private int GroupRoot(int index)
        {
            Contour c = contours[index];
            if (!c.isHole) return index;
            // 親がいないなら孤立穴
            if (c.parent < 0 || contours[c.parent].isHole) return index;
            // Otherwise the hole joins its parent outer's group, so the two are fitted with one
            // shared width.
            return c.parent;
        }

        // グループのインセットが健全か（向き・面積・辺の反転・交差）
        private bool GroupInsetIsSane(float w)
        {
            // Insets every member by w into fitRings. The width is rejected on any sign change, a
            // loss of 99% of the area, a reversed edge, or a crossing between any two inset edges
            // in the group, including edges of different rings.
            EnsureFitRings(groupMembers.Count);

            for (int m = 0; m < groupMembers.Count; m++)
            {
                Contour c = contours[groupMembers[m]];
                List<Vector2> inset = fitRings[m];
                InsetRing(c.world, w, inset);

                float areaAfter = SignedArea(inset);
                // 符号反転 or 面積の消失 → この率では縮めすぎ
                if (areaAfter * c.signedArea <= 0f) return false;
                if (Mathf.Abs(areaAfter) < Mathf.Abs(c.signedArea) * 0.01f)
                    return false;
                // 辺の向きが反転したインセットは面同士を突き合わせる
                if (HasFlippedEdge(c.world, inset)) return false;
            }
            return !GroupHasIntersection();
        }

        // x で整列させて走査する。x圏が重ならない辺同士は早期打ち切りできるので
        // ほぼ平坦なストロークの輪郭では計算量が抑えられる。打ち切り判定には
        // 「ソート済み」が要るので、index配列を整列させて走査する。上限超過後は
        // この判定だけを見送り、残りの制約で出力上限と三角形分割を守る。
        private bool GroupHasIntersection()
        {
            // Each ring edge is recorded once; rings with fewer than three points add none.
            segRing.Clear();
            segVertex.Clear();
            segMinX.Clear();
            segMaxX.Clear();
            segOrder.Clear();
            for (int m = 0; m < groupMembers.Count; m++)
            {
                List<Vector2> ring = fitRings[m];
                int n = ring.Count;
                if (n < 3) continue;
                for (int i = 0; i < n; i++)
                {
                    Vector2 a = ring[i];
                    Vector2 b = ring[i + 1 == n ? 0 : i + 1];
                    segOrder.Add(segRing.Count);
                    segRing.Add(m);
                    segVertex.Add(i);
                    segMinX.Add(Mathf.Min(a.x, b.x));
                    segMaxX.Add(Mathf.Max(a.x, b.x));
                }
            }
            if (segOrderComparer == null) segOrderComparer = CompareSegmentMinX;
            // After sorting by minimum X, once a later edge's minimum X exceeds the current edge's
            // maximum X, no edge after it can overlap in X, so the inner loop breaks.
            segOrder.Sort(segOrderComparer);

            int pairTests = 0;
            int segCount = segOrder.Count;
            for (int i = 0; i < segCount; i++)
            {
                int segIndex = segOrder[i];
                float maxX = segMaxX[segIndex];
                List<Vector2> ringA = fitRings[segRing[segIndex]];
                int nA = ringA.Count;
                int vertexA = segVertex[segIndex];
                Vector2 a0 = ringA[vertexA];
                Vector2 a1 = ringA[vertexA + 1 == nA ? 0 : vertexA + 1];
                for (int j = i + 1; j < segCount; j++)
                {
                    int segIndexB = segOrder[j];
                    if (segMinX[segIndexB] > maxX) break;
                    // The counter spans the whole sweep, not a single edge, so a large group can
                    // reach the cap before the sweep is finished.
                    if (++pairTests > MaxIntersectionPairTests) return false;

                    int ringBIndex = segRing[segIndexB];
                    int vertexB = segVertex[segIndexB];
                    // Edges that share a vertex in the same ring always touch, so they are
                    // skipped. With three vertices every pair is adjacent and no test runs.
                    if (ringBIndex == segRing[segIndex] && IsAdjacentSegment(vertexA, vertexB, nA)) continue;

                    List<Vector2> ringB = fitRings[ringBIndex];
                    int nB = ringB.Count;
                    if (SegmentsIntersect(a0, a1, ringB[vertexB], ringB[vertexB + 1 == nB ? 0 : vertexB + 1]))
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Sort key for segOrder; reads segMinX by edge id.
        /// </summary>
        private int CompareSegmentMinX(int a, int b)
        {
            return segMinX[a].CompareTo(segMinX[b]);
        }

        /// <summary>
        /// Edges a and b of one n-gon share a vertex when their indices differ by one or wrap
        /// around, as edges 0 and n-1 do.
        /// </summary>
        private static bool IsAdjacentSegment(int a, int b, int n)
        {
            int diff = a - b;
            if (diff < 0) diff = -diff;
            return diff == 1 || diff == n - 1;
        }

        // インセットで辺の向きが反転していれば、面取りは別の面に届く
        private static bool HasFlippedEdge(List<Vector2> src, List<Vector2> inset)
        {
            // Compares each original edge with its inset counterpart; a negative dot product means
            // the offset turned the edge backwards. Edges shorter than MinSimplifyTolerance are
            // ignored because they have no stable direction.
            const float minSqr = MinSimplifyTolerance * MinSimplifyTolerance;
            int n = src.Count;
            for (int i = 0; i < n; i++)
            {
                int j = i + 1 == n ? 0 : i + 1;
                Vector2 edge = src[j] - src[i];
                if (edge.sqrMagnitude < minSqr) continue;
                Vector2 edgeInset = inset[j] - inset[i];
                if (Vector2.Dot(edge, edgeInset) < 0f) return true;
            }
            return false;
        }

        // 共有端点を交差に数えない向き付き交差判定
        private static bool SegmentsIntersect(Vector2 a0, Vector2 a1, Vector2 b0, Vector2 b1)
        {
            // Requires each segment's endpoints to lie strictly on opposite sides of the other
            // segment's line, so touching segments, collinear overlap and shared endpoints all
            // return false.
            Vector2 dA = a1 - a0;
            Vector2 dB = b1 - b0;
            float oA0 = Cross(dA, b0 - a0);
            float oA1 = Cross(dA, b1 - a0);
            if (!((oA0 > 0f && oA1 < 0f) || (oA0 < 0f && oA1 > 0f))) return false;
            float oB0 = Cross(dB, a0 - b0);
            float oB1 = Cross(dB, a1 - b0);
            return (oB0 > 0f && oB1 < 0f) || (oB0 < 0f && oB1 > 0f);
        }

        /// <summary>
        /// Only grows the list. Existing rings are reused, and InsetRing clears them before
        /// refilling.
        /// </summary>
        private void EnsureFitRings(int count)
        {
            while (fitRings.Count < count) fitRings.Add(new List<Vector2>());
        }

        // -------------------------------------------------------------
        // キャップ（親外周 + 子穴で1面。穴は橋で外周に繋げる）
        // -------------------------------------------------------------
        private void BuildCaps(int outerIndex, float halfDepth, bool frontCap, bool backCap)
        {
            // Builds one polygon from the outer and its holes, triangulates it once, and emits it
            // at one or both faces.
            if (!frontCap && !backCap) return;

            Contour outer = contours[outerIndex];
            mergedWorld.Clear();
            mergedUV.Clear();
            // Starts from the cap ring. With a bevel, the cap is the inset outline and the first
            // bevel band meets it at the same Z.
            mergedWorld.AddRange(outer.CapWorld);
            mergedUV.AddRange(outer.CapUV);

            holeOrder.Clear();
            for (int h = 0; h < contours.Count; h++)
            {
                // Only holes whose parent is this outer are bridged in; they are found by scanning
                // all contours.
                if (contours[h].isHole && contours[h].parent == outerIndex)
                {
                    holeOrder.Add(h);
                }
            }
            // X最大の大きい順にブリッジする
            holeOrder.Sort((a, b) =>
            {
                // Comparing b before a sorts by descending rightmost X. The rightmost hole is
                // bridged first, and later holes can bridge onto vertices that were already
                // spliced in.
                Vector2 va = contours[b].CapWorld[contours[b].capMaxXIndex];
                Vector2 vb = contours[a].CapWorld[contours[a].capMaxXIndex];
                return va.x.CompareTo(vb.x);
            });

            for (int h = 0; h < holeOrder.Count; h++)
            {
                BridgeHole(contours[holeOrder[h]]);
            }

            // If ear clipping produced nothing, no cap is emitted. A partial result from an
            // aborted clip is still emitted.
            Triangulate(mergedWorld);
            if (earTriangles.Count == 0) return;

            if (frontCap)
            {
                // Each face gets its own vertex copies with a flat normal. AddTriangle flips the
                // winding as needed, so one triangulation serves both faces.
                EmitCap(-halfDepth, new Vector3(0f, 0f, -1f));
            }
            if (backCap)
            {
                EmitCap(halfDepth, new Vector3(0f, 0f, 1f));
            }
        }

        private void EmitCap(float z, Vector3 normal)
        {
            // Triangle indices are offset by the vertex count before this cap, because
            // earTriangles index mergedWorld.
            int baseIndex = vertices.Count;
            for (int i = 0; i < mergedWorld.Count; i++)
            {
                Vector2 p = mergedWorld[i];
                vertices.Add(new Vector3(p.x, p.y, z));
                normals.Add(normal);
                uvs.Add(mergedUV[i]);
            }

            for (int t = 0; t + 2 < earTriangles.Count; t += 3)
            {
                AddTriangle(baseIndex + earTriangles[t], baseIndex + earTriangles[t + 1], baseIndex + earTriangles[t + 2], normal);
            }
        }

        // 穴の最大X頂点から右へレイを飛ばし、外周の見える頂点へ橋を渡す
        // （往復2本の辺になる）。
        private void BridgeHole(Contour hole)
        {
            // Joins a hole to the growing cap polygon with a pair of coincident edges, turning the
            // outer plus the hole into one loop that ear clipping can walk.
            List<Vector2> holeWorldList = hole.CapWorld;
            List<Vector2> holeUVList = hole.CapUV;
            int holeCount = holeWorldList.Count;
            if (holeCount < 3) return;

            int holeMaxIndex = hole.capMaxXIndex;
            Vector2 m = holeWorldList[holeMaxIndex];

            const float sameSqr = SameWorldSqr;

            // 穴の最大X頂点から右へ伸ばした水平線と交差する対辺を探す
            int edge = -1;
            float bestX = float.MaxValue;
            int count = mergedWorld.Count;
            for (int i = 0; i < count; i++)
            {
                Vector2 a = mergedWorld[i];
                Vector2 b = mergedWorld[i + 1 == count ? 0 : i + 1];
                // Half-open straddle test: an edge counts only if exactly one endpoint lies above
                // the ray, so a vertex lying exactly on the ray is not hit twice.
                if ((a.y > m.y) == (b.y > m.y)) continue;

                float ix = a.x + (m.y - a.y) / (b.y - a.y) * (b.x - a.x);
                // Only crossings at or to the right of the hole's vertex count, and the nearest
                // one wins.
                if (ix < m.x || ix >= bestX) continue;

                bestX = ix;
                edge = i;
            }

            if (edge < 0)
            {
                // Without a crossing, the hole stays out of the cap polygon, so the cap covers it.
                if (!warnedBridgeFailure)
                {
                    warnedBridgeFailure = true;
                    Debug.LogWarning("[PolygonExtruder] 穴を外周に繋げなかった（輪郭が自己交差している可能性）。以後この警告は出さない");
                }
                return;
            }

            int ea = edge;
            int eb = ea + 1 == count ? 0 : ea + 1;
            // Of the edge that was hit, the endpoint farther right becomes the first bridge
            // candidate.
            int splice = mergedWorld[ea].x > mergedWorld[eb].x ? ea : eb;

            // The cross product below equals (hit.x - m.x) * (candidate.y - m.y), so it is near
            // zero when the candidate lies on the ray itself. Then the bridge runs along the ray
            // and no blocking check is done.
            Vector2 hit = new Vector2(bestX, m.y);

            // hit が頂点そのものなら mergedWorld[splice] 自体の橋と判定して回避
            if (Mathf.Abs(Cross(hit - m, mergedWorld[splice] - m)) >= sameSqr)
            {
                // 対辺以外の頂点が橋を跨いでいたら、レイから最も近い場所に橋を架ける
                float nearest = -2f;
                // Among the reflex vertices inside the triangle m, hit, candidate, the one with
                // the largest cosine to the +X ray wins, which is the smallest angle from the ray.
                // nearest starts at -2, so any cosine in -1..1 beats it.
                int snap = -1;
                for (int k = 0; k < count; k++)
                {
                    if (k == splice) continue;
                    Vector2 v = mergedWorld[k];
                    // Vertices that coincide with the triangle's corners, such as bridge
                    // duplicates, are ignored.
                    if (Same(v, m, SameWorldSqr) || Same(v, hit, SameWorldSqr) || Same(v, mergedWorld[splice], SameWorldSqr)) continue;

                    int kPrev = k == 0 ? count - 1 : k - 1;
                    int kNext = k + 1 == count ? 0 : k + 1;
                    // 反り返った頂点だけが橋を遮りうる
                    if (TurnCross(mergedWorld[kPrev], v, mergedWorld[kNext]) >= 0f) continue;
                    // PointInTriangle includes the boundary, so vertices on the triangle's edges
                    // also count as blockers.
                    if (!PointInTriangle(m, hit, mergedWorld[splice], v)) continue;

                    Vector2 diff = v - m;
                    float mag = diff.magnitude;
                    if (mag < 1e-09f) continue;
                    float along = diff.x / mag;
                    if (along <= nearest) continue;

                    nearest = along;
                    snap = k;
                }
                if (snap >= 0) splice = snap;
            }

            spliceWorld.Clear();
            spliceUV.Clear();
            // Walks the hole from its rightmost vertex all the way round and back to it (holeCount
            // + 1 points), then repeats the outer vertex. Example: outer O0..O3 with splice 1 and
            // a 3-point hole starting at H2 gives O0, O1, H2, H0, H1, H2, O1, O2, O3.
            for (int i = 0; i <= holeCount; i++)
            {
                int holeIndex = (holeMaxIndex + i) % holeCount;
                spliceWorld.Add(holeWorldList[holeIndex]);
                spliceUV.Add(holeUVList[holeIndex]);
            }
            spliceWorld.Add(mergedWorld[splice]);
            spliceUV.Add(mergedUV[splice]);

            // Inserted right after the splice vertex, and the UV list gets the same range at the
            // same position.
            mergedWorld.InsertRange(splice + 1, spliceWorld);
            mergedUV.InsertRange(splice + 1, spliceUV);
        }

        // -------------------------------------------------------------
        // 耳切り三角形分割（O(n^2)）
        //
        // 橋を渡したあとの輪郭は重なったシーム辺を含むので、凸包で近似しない。
        // -------------------------------------------------------------
        private void Triangulate(List<Vector2> poly)
        {
            // Ear clipping over a linked list of indices. Triangles are appended to earTriangles
            // as index triples into poly.
            earTriangles.Clear();
            int n = poly.Count;
            if (n < 3) return;

            EnsureLinkArrays(n);

            for (int i = 0; i < n; i++)
            {
                prevIndex[i] = (i == 0 ? n - 1 : i - 1);
                nextIndex[i] = (i + 1 == n ? 0 : i + 1);
            }

            int remaining = n;
            int current = 0;
            int stall = 0;

            // Each clip removes one vertex, so the loop ends with three vertices, which form the
            // final triangle.
            while (remaining > 3)
            {
                if (IsEar(poly, current))
                {
                    // ClipEar returns the previous neighbour, whose corner has changed, so that
                    // vertex is tested next.
                    current = ClipEar(current);
                    remaining--;
                    stall = 0;
                    continue;
                }

                current = nextIndex[current];
                // stall counts consecutive non-ears; exceeding remaining means a full lap found
                // none.
                stall++;

                // 一周しても耳がない場合は、凸な頂点を一つ切って続ける。なければ止める
                if (stall > remaining)
                {
                    // FindConvex checks only convexity, so this clip skips the containment test
                    // that IsEar performs.
                    int salvage = FindConvex(poly, current, remaining);
                    if (salvage < 0)
                    {
                        // On abort, the triangles found so far remain in earTriangles, and
                        // BuildCaps still emits them.
                        if (!warnedEarFailure)
                        {
                            warnedEarFailure = true;
                            Debug.LogWarning("[PolygonExtruder] 三角形分割を打ち切った（輪郭が自己交差している可能性）。以後この警告は出さない");
                        }
                        return;
                    }
                    current = ClipEar(salvage);
                    remaining--;
                    stall = 0;
                }
            }

            earTriangles.Add(prevIndex[current]);
            earTriangles.Add(current);
            earTriangles.Add(nextIndex[current]);
        }

        // 残りの輪郭から、凸な先端を一つ探す
        private int FindConvex(List<Vector2> poly, int start, int remaining)
        {
            // Scans at most one lap of the remaining vertices from start. A positive turn is a
            // left turn, which is convex for a CCW ring.
            int i = start;
            for (int k = 0; k < remaining; k++)
            {
                if (TurnCross(poly[prevIndex[i]], poly[i], poly[nextIndex[i]]) > 0f) return i;
                i = nextIndex[i];
            }
            return -1;
        }

        /// <summary>
        /// Records the triangle prev, i, next and unlinks i. The links of i itself are left as they
        /// are, since no remaining vertex points to it afterwards.
        /// </summary>
        private int ClipEar(int i)
        {
            int prev = prevIndex[i];
            int next = nextIndex[i];
            earTriangles.Add(prev);
            earTriangles.Add(i);
            earTriangles.Add(next);
            nextIndex[prev] = next;
            prevIndex[next] = prev;
            return prev;
        }

        /// <summary>
        /// An ear is a convex corner with no other remaining reflex vertex inside or on its
        /// triangle. Points that coincide with a corner are skipped because bridges duplicate
        /// vertices.
        /// </summary>
        private bool IsEar(List<Vector2> poly, int i)
        {
            int prev = prevIndex[i];
            int next = nextIndex[i];
            Vector2 a = poly[prev];
            Vector2 b = poly[i];
            Vector2 c = poly[next];

            if (TurnCross(a, b, c) <= 0f) return false;

            // Scans only the vertices outside the three corners, from the one after next round to
            // prev.
            int k = nextIndex[next];
            while (k != prev)
            {
                Vector2 p = poly[k];
                if (!Same(p, a, SameWorldSqr) &&
                    !Same(p, b, SameWorldSqr) &&
                    !Same(p, c, SameWorldSqr) &&
                    // 反り返った頂点だけが耳を塞ぎうる
                    TurnCross(poly[prevIndex[k]], p, poly[nextIndex[k]]) < 0f &&
                    PointInTriangle(a, b, c, p))
                {
                    return false;
                }
                k = nextIndex[k];
            }
            return true;
        }

        // -------------------------------------------------------------
        // 側面（面取りの帯 n 段 × 前後 + 中央のカフ）
        // -------------------------------------------------------------
        private void BuildWalls(Contour contour, float halfDepth, int segments)
        {
            // Emits, per edge, one bevel quad per segment on the front, the same on the back, then
            // one cuff quad along the original outline. No vertices are shared, which gives flat
            // shading.
            int n = contour.world.Count;
            if (n < 3) return;

            edgeParam.Clear();
            float total = 0f;
            for (int i = 0; i < n; i++)
            {
                // edgeParam[i] is the perimeter distance up to vertex i, with the full perimeter
                // appended, so U runs 0..1 around the contour. Example: a unit square gives 0, 1,
                // 2, 3, 4 and U steps of 0.25.
                edgeParam.Add(total);
                total += Vector2.Distance(contour.world[i], contour.world[i + 1 == n ? 0 : i + 1]);
            }
            edgeParam.Add(total);
            float invTotal = total > MinSimplifyTolerance ? 1f / total : 0f;

            // A contour whose bevel was shrunk to zero gets no bands, even when the global segment
            // count is above zero.
            int ringCount = contour.bevel > 0f ? segments : 0;
            EnsureRings(ringCount + 1);

            rings[0].Clear();
            // rings[0] is the cap edge, and ring s is inset by profileInset[s] times the bevel.
            // The last ring has an inset of about 0, which is the outline itself.
            rings[0].AddRange(contour.CapWorld);
            for (int s = 1; s <= ringCount; s++)
            {
                InsetRing(contour.world, profileInset[s] * contour.bevel, rings[s]);
            }

            // cap is the Z where the bevel meets the cuff: halfDepth minus the full bevel when
            // bands exist, and halfDepth itself when they do not. Example: a halfDepth of 0.5 and
            // a bevel of 0.1 give a cuff from -0.4 to 0.4.
            BuildProfileV(contour.bevel, ringCount, halfDepth);

            // カフと外周の接続部
            float cap = halfDepth - profileDepth[ringCount] * contour.bevel;
            float vCap = profileV[ringCount];

            for (int e = 0; e < n; e++)
            {
                int j = e + 1 == n ? 0 : e + 1;
                Vector2 edge = contour.world[j] - contour.world[e];
                Vector2 outward = new Vector2(edge.y, -edge.x);
                // Zero-length edges are skipped entirely. The right-hand normal (y, -x) points
                // away from the solid for CCW outers and CW holes alike.
                if (outward.sqrMagnitude < 0.000000000001f) continue;
                outward.Normalize();

                float uStart = edgeParam[e] * invTotal;
                float uEnd = edgeParam[e + 1] * invTotal;

                for (int side = 0; side < 2; side++)
                {
                    bool front = side == 0;
                    float sign = front ? -1f : 1f;
                    // Band normals tilt outward and toward their face, -Z for the front and +Z for
                    // the back; this only steers the sign choice in AddQuad.
                    Vector3 intendedNormal = new Vector3(outward.x, outward.y, sign).normalized;

                    for (int s = 0; s < ringCount; s++)
                    {
                        List<Vector2> inner = rings[s];
                        List<Vector2> outer = rings[s + 1];
                        float innerZ = sign * (halfDepth - profileDepth[s] * contour.bevel);
                        float outerZ = sign * (halfDepth - profileDepth[s + 1] * contour.bevel);
                        // Front bands take V upward from 0 at the cap edge, and back bands mirror
                        // it as 1 - V, so V spans the whole wall from front to back.
                        float vInner = front ? profileV[s] : 1f - profileV[s];
                        float vOuter = front ? profileV[s + 1] : 1f - profileV[s + 1];

                        AddQuad(
                            new Vector3(inner[e].x, inner[e].y, innerZ),
                            new Vector3(inner[j].x, inner[j].y, innerZ),
                            new Vector3(outer[e].x, outer[e].y, outerZ),
                            new Vector3(outer[j].x, outer[j].y, outerZ),
                            new Vector2(uStart, vInner),
                            new Vector2(uEnd, vInner),
                            new Vector2(uStart, vOuter),
                            new Vector2(uEnd, vOuter),
                            intendedNormal);
                    }
                }

                // 中央のカフ（外周そのもの、-cap..+cap）
                Vector2 p0 = contour.world[e];
                // The cuff spans -cap..cap on the original outline, with V from vCap to 1 - vCap,
                // joining the front and back bands.
                Vector2 p1 = contour.world[j];
                AddQuad(
                    new Vector3(p0.x, p0.y, -cap),
                    new Vector3(p1.x, p1.y, -cap),
                    new Vector3(p0.x, p0.y, cap),
                    new Vector3(p1.x, p1.y, cap),
                    new Vector2(uStart, vCap),
                    new Vector2(uEnd, vCap),
                    new Vector2(uStart, 1f - vCap),
                    new Vector2(uEnd, 1f - vCap),
                    new Vector3(outward.x, outward.y, 0f));
            }

        }

        /// <summary>
        /// a0-b0 is one edge and a1-b1 the matching edge on the next ring. The quad is split into
        /// the triangles a0-b0-b1 and a0-b1-a1.
        /// </summary>
        private void AddQuad(Vector3 a0, Vector3 b0, Vector3 a1, Vector3 b1,
            Vector2 uvA0, Vector2 uvB0, Vector2 uvA1, Vector2 uvB1, Vector3 hint)
        {
            // The normal is taken from two sides at a0. If the corner at a0 has collapsed, for
            // example where inset points merge, the opposite corner at b1 is tried, and a quad
            // that is degenerate at both corners is dropped.
            Vector3 nrm = Vector3.Cross(b0 - a0, a1 - a0);
            // 縮退四辺形では残りの2辺から法線を取る
            if (nrm.sqrMagnitude < 0.0000000000000001f)
            {
                nrm = Vector3.Cross(a1 - b1, b0 - b1);
                if (nrm.sqrMagnitude < 0.0000000000000001f) return; // 四辺形が退化
            }
            nrm.Normalize();
            // The computed normal is turned to agree with hint, so the bevel bands and the cuff
            // face outward from the solid.
            if (Vector3.Dot(nrm, hint) < 0f) nrm = -nrm;

            int b = vertices.Count;
            vertices.Add(a0);
            normals.Add(nrm);
            uvs.Add(uvA0);

            vertices.Add(b0);
            normals.Add(nrm);
            uvs.Add(uvB0);

            vertices.Add(a1);
            normals.Add(nrm);
            uvs.Add(uvA1);

            vertices.Add(b1);
            normals.Add(nrm);
            uvs.Add(uvB1);

            AddTriangle(b, b + 1, b + 3, nrm);
            AddTriangle(b, b + 3, b + 2, nrm);
        }

        // n段の四分円弧
        private void BuildProfile(int segments)
        {
            // Samples a quarter circle in units of the bevel: s = 0 gives inset 1 and depth 0 (the
            // cap edge), and s = n gives inset 0 and depth 1 (the outline). Example with two
            // segments: insets 1, 0.293, 0 and depths 0, 0.293, 1. With zero segments only the
            // first sample exists.
            profileInset.Clear();
            profileDepth.Clear();
            for (int s = 0; s <= segments; s++)
            {
                float angle = segments > 0 ? (float)s / segments * (Mathf.PI * 0.5f) : 0f;
                profileInset.Add(1f - Mathf.Sin(angle));
                profileDepth.Add(1f - Mathf.Cos(angle));
            }
        }

        /// <summary>
        /// V at each profile sample is the arc length along the bevel divided by the whole wall
        /// length: two bevel arcs plus the straight middle of 2 * (halfDepth - bevel). Example: one
        /// segment, a bevel of 0.1 and a halfDepth of 0.5 give an arc of 0.1414, a total of 1.0828,
        /// and V values 0 and 0.1306.
        /// </summary>
        private void BuildProfileV(float bevel, int segments, float halfDepth)
        {
            profileV.Clear();
            float pathLength = 0f;
            profileV.Add(0f);
            for (int s = 1; s <= segments; s++)
            {
                float di = profileInset[s - 1] * bevel - profileInset[s] * bevel;
                float dd = profileDepth[s] * bevel - profileDepth[s - 1] * bevel;
                pathLength += Mathf.Sqrt(di * di + dd * dd);
                profileV.Add(pathLength);
            }
            float total = 2f * pathLength + Mathf.Max(0f, 2f * (halfDepth - bevel));
            float inv = total > MinSimplifyTolerance ? 1f / total : 0f;
            for (int s = 0; s <= segments; s++)
            {
                profileV[s] *= inv;
            }
        }

        /// <summary>
        /// Runs after bevel fitting. With no bevel, the inset lists stay empty and CapWorld falls
        /// back to world.
        /// </summary>
        private void BuildCapRing(Contour contour, float size, float aspect)
        {
            contour.insetWorld.Clear();
            contour.insetUV.Clear();
            contour.capMaxXIndex = contour.maxXIndex;

            if (contour.bevel <= 0f) return;

            InsetRing(contour.world, contour.bevel, contour.insetWorld);
            for (int i = 0; i < contour.insetWorld.Count; i++)
            {
                Vector2 p = contour.insetWorld[i];
                // Inverse of the world mapping in CollectContours, so cap UVs line up with the
                // outline's UVs. Example: with size 2 and aspect 2, world (0.5, 0.5) maps back to
                // UV (0.75, 1).
                contour.insetUV.Add(new Vector2(p.x / size + 0.5f, p.y * aspect / size + 0.5f));
            }
            contour.capMaxXIndex = FindMaxX(contour.insetWorld);
        }

        // 頂点を法線方向（隅ではマイター）へ w だけ動かす。
        // 外向き= (e.y, -e.x)/|e| の反転 = (-e.y, e.x)/|e|
        private void InsetRing(List<Vector2> src, float w, List<Vector2> dst)
        {
            // dst gets one point per source vertex, index-aligned, which HasFlippedEdge and the
            // wall quads rely on.
            dst.Clear();
            int n = src.Count;
            for (int i = 0; i < n; i++)
            {
                Vector2 p = src[i];
                Vector2 edgeIn = OutwardNormal(p - src[i == 0 ? n - 1 : i - 1]);
                Vector2 edgeOut = OutwardNormal(src[i + 1 == n ? 0 : i + 1] - p);
                // A normalised normal has squared length 1 and a zero one has 0, so a value below
                // 0.5 means the adjacent edge had zero length; the other edge's normal is used
                // instead.
                if (edgeIn.sqrMagnitude < 0.5f) edgeIn = edgeOut;
                if (edgeOut.sqrMagnitude < 0.5f) edgeOut = edgeIn;

                Vector2 bisector = edgeIn + edgeOut;
                // Opposite normals, as at a full hairpin, cancel the bisector, so the incoming
                // normal is used.
                Vector2 normal = bisector.sqrMagnitude < 0.00000001f ? edgeIn : bisector.normalized;
                // The offset is w divided by the cosine of the half-angle, so both adjacent edges
                // move by w; clamping the cosine at 1/3 caps the offset at 3w. Example: a right
                // angle gives a cosine of 0.707 and an offset of 1.414w.
                float cos = Mathf.Max(Vector2.Dot(normal, edgeIn), MinMiterCos);
                dst.Add(p - normal * (w / cos));
            }
        }

        /// <summary>
        /// Right-hand perpendicular, normalised, or zero for a near-zero edge.
        /// </summary>
        private static Vector2 OutwardNormal(Vector2 edge)
        {
            Vector2 normal = new Vector2(edge.y, -edge.x);
            return normal.sqrMagnitude < 0.000000000001f ? Vector2.zero : normal.normalized;
        }

        private void EnsureRings(int count)
        {
            while (rings.Count < count)
            {
                rings.Add(new List<Vector2>());
            }
        }

        /// <summary>
        /// Swaps the last two indices when the triangle's cross product opposes intendedNormal. A
        /// degenerate triangle gives a zero dot product and keeps its order.
        /// </summary>
        private void AddTriangle(int i0, int i1, int i2, Vector3 intendedNormal)
        {
            Vector3 p0 = vertices[i0];
            Vector3 cross = Vector3.Cross(vertices[i1] - p0, vertices[i2] - p0);
            if (Vector3.Dot(cross, intendedNormal) < 0f)
            {
                int swap = i1;
                i1 = i2;
                i2 = swap;
            }
            triangles.Add(i0);
            triangles.Add(i1);
            triangles.Add(i2);
        }

        // -------------------------------------------------------------
        // 平滑化（隣接点の平均へ寄せる）
        // -------------------------------------------------------------
        private void Smooth(Vector2[] src, int iterations)
        {
            // Copies the polyline into smoothSource. With zero iterations the copy is returned
            // unchanged, including any closing duplicate.
            smoothSource.Clear();
            smoothSource.AddRange(src);
            if (iterations <= 0) return;

            // Drops trailing points equal to the first, so the closing point does not get double
            // weight in the wrap-around average.
            while (smoothSource.Count >= 2 && Same(smoothSource[0], smoothSource[smoothSource.Count - 1], SameWorldSqr))
            {
                smoothSource.RemoveAt(smoothSource.Count - 1);
            }

            int n = smoothSource.Count;
            if (n < 3) return;

            for (int iter = 0; iter < iterations; iter++)
            {
                smoothWork.Clear();
                for (int i = 0; i < n; i++)
                {
                    Vector2 prev = smoothSource[i == 0 ? n - 1 : i - 1];
                    Vector2 curr = smoothSource[i];
                    Vector2 next = smoothSource[i + 1 == n ? 0 : i + 1];
                    // Moves each point halfway toward its neighbours' midpoint, that is 0.25 prev
                    // + 0.5 curr + 0.25 next, treating the list as closed. Example: (0,0), (1,1),
                    // (2,0) moves the middle point to (1, 0.5).
                    smoothWork.Add(curr + ((prev + next) * 0.5f - curr) * 0.5f);
                }

                List<Vector2> swap = smoothSource;
                smoothSource = smoothWork;
                smoothWork = swap;
            }
        }

        // -------------------------------------------------------------
        // 簡略化（始点と最も離れた頂点を固定点にして Douglas-Peucker）
        // -------------------------------------------------------------
        private void Simplify(List<Vector2> src, float tolerance)
        {
            // Douglas-Peucker on a closed ring: the ring is split at vertex 0 and at the vertex
            // farthest from it, and each half is simplified separately.
            simplified.Clear();
            int n = src.Count;
            if (n < 3) return;

            if (tolerance <= 0f)
            {
                for (int i = 0; i < n; i++)
                {
                    AppendUnique(src[i]);
                }
                TrimClosingDuplicate();
                return;
            }

            // Index n stands for vertex 0 again, closing the second half; SimplifyRange maps it
            // back with modulo.
            EnsureKeepFlags(n + 1);
            for (int i = 0; i <= n; i++) keepFlags[i] = false;

            // 始点から最も離れた頂点を第2の固定点にする
            int anchor = 0;
            float bestDistance = -1f;
            for (int i = 1; i < n; i++)
            {
                float d = (src[i] - src[0]).sqrMagnitude;
                if (d <= bestDistance) continue;
                bestDistance = d;
                anchor = i;
            }

            if (anchor == 0) return;

            keepFlags[0] = true;
            keepFlags[anchor] = true;
            keepFlags[n] = true;

            SimplifyRange(src, 0, anchor, tolerance);
            SimplifyRange(src, anchor, n, tolerance);

            // Kept vertices are emitted in order, skipping index n and any point identical to the
            // last kept one; trailing copies of the first point are then removed.
            for (int i = 0; i < n; i++)
            {
                if (!keepFlags[i]) continue;
                AppendUnique(src[i]);
            }
            TrimClosingDuplicate();
        }

        /// <summary>
        /// Processes (start, end) pairs from dpStack. The interior point farthest from the chord is
        /// kept if it lies farther than tolerance, and both halves are pushed; ranges with no
        /// interior point are skipped.
        /// </summary>
        private void SimplifyRange(List<Vector2> src, int first, int last, float tolerance)
        {
            int n = src.Count;
            dpStack.Clear();
            dpStack.Add(first);
            dpStack.Add(last);

            while (dpStack.Count >= 2)
            {
                int end = dpStack[dpStack.Count - 1];
                int start = dpStack[dpStack.Count - 2];
                dpStack.RemoveRange(dpStack.Count - 2, 2);

                if (end - start < 2) continue;

                Vector2 a = src[start % n];
                Vector2 b = src[end % n];

                float worstDistance = -1f;
                int worstIndex = -1;
                for (int i = start + 1; i < end; i++)
                {
                    float distance = DistanceToSegment(src[i % n], a, b);
                    if (distance <= worstDistance) continue;
                    worstDistance = distance;
                    worstIndex = i;
                }

                if (worstIndex < 0 || worstDistance <= tolerance) continue;

                keepFlags[worstIndex] = true;
                dpStack.Add(start);
                dpStack.Add(worstIndex);
                dpStack.Add(worstIndex);
                dpStack.Add(end);
            }
        }

        /// <summary>
        /// Skips p when it matches the last emitted point within SameUVSqr; only neighbouring
        /// points are compared.
        /// </summary>
        private void AppendUnique(Vector2 p)
        {
            if (simplified.Count > 0 && Same(simplified[simplified.Count - 1], p, SameUVSqr))
            {
                return;
            }
            simplified.Add(p);
        }

        /// <summary>
        /// Removes copies of the first point from the end, so the ring is not closed twice.
        /// </summary>
        private void TrimClosingDuplicate()
        {
            while (simplified.Count >= 2 && Same(simplified[0], simplified[simplified.Count - 1], SameUVSqr))
            {
                simplified.RemoveAt(simplified.Count - 1);
            }
        }

        /// <summary>
        /// Grows to the next power of two and never shrinks; Simplify clears the range it uses.
        /// </summary>
        private void EnsureKeepFlags(int size)
        {
            if (keepFlags.Length >= size) return;
            keepFlags = new bool[Mathf.NextPowerOfTwo(size)];
        }

        private void EnsureLinkArrays(int size)
        {
            if (prevIndex.Length >= size) return;
            int next = Mathf.NextPowerOfTwo(size);
            // 中身は Triangulate が毎回初期化する
            prevIndex = new int[next];
            nextIndex = new int[next];
        }

        // -------------------------------------------------------------
        // 幾何ユーティリティ
        // -------------------------------------------------------------
        private static int FindMaxX(List<Vector2> poly)
        {
            // Ties keep the earliest index because only a strictly larger X replaces it; an empty
            // list returns 0.
            int best = 0;
            for (int i = 1; i < poly.Count; i++)
            {
                if (poly[i].x > poly[best].x) best = i;
            }
            return best;
        }

        /// <summary>
        /// Shoelace formula over the closed ring, positive for counter-clockwise order. Example:
        /// (0,0), (1,0), (1,1), (0,1) gives 1.
        /// </summary>
        private static float SignedArea(List<Vector2> poly)
        {
            float area = 0f;
            int n = poly.Count;
            for (int i = 0, j = n - 1; i < n; j = i++)
            {
                area += poly[j].x * poly[i].y - poly[i].x * poly[j].y;
            }
            return area * 0.5f;
        }

        /// <summary>
        /// Even-odd ray cast toward +X: each edge that straddles p's Y and crosses to the right of
        /// p toggles the result. The straddle test is half-open, so a vertex on the ray is counted
        /// once.
        /// </summary>
        private static bool ContainsPoint(List<Vector2> poly, Vector2 p)
        {
            bool inside = false;
            int n = poly.Count;
            for (int i = 0, j = n - 1; i < n; j = i++)
            {
                Vector2 pi = poly[i];
                Vector2 pj = poly[j];
                if ((pi.y > p.y) == (pj.y > p.y)) continue;

                float cross = (p.y - pi.y) / (pj.y - pi.y);
                if (p.x < pi.x + cross * (pj.x - pi.x))
                {
                    inside = !inside;
                }
            }
            return inside;
        }

        /// <summary>
        /// Positive for a left turn at current, so convex corners of a CCW ring are positive and
        /// reflex ones negative.
        /// </summary>
        private static float TurnCross(Vector2 prev, Vector2 current, Vector2 next)
        {
            return Cross(current - prev, next - current);
        }

        private static float Cross(Vector2 a, Vector2 b)
        {
            return a.x * b.y - a.y * b.x;
        }

        /// <summary>
        /// True when the three edge cross products do not have mixed signs, so points on an edge or
        /// a corner count as inside, for either triangle orientation.
        /// </summary>
        private static bool PointInTriangle(Vector2 a, Vector2 b, Vector2 c, Vector2 p)
        {
            float d0 = Cross(b - a, p - a);
            float d1 = Cross(c - b, p - b);
            float d2 = Cross(a - c, p - c);
            bool hasNeg = d0 < 0f || d1 < 0f || d2 < 0f;
            bool hasPos = d0 > 0f || d1 > 0f || d2 > 0f;
            return !(hasNeg && hasPos);
        }

        private static bool Same(Vector2 a, Vector2 b, float sqrEpsilon)
        {
            return (a - b).sqrMagnitude < sqrEpsilon;
        }

        /// <summary>
        /// Projects p onto ab, clamps the parameter to the segment, and measures to that point. A
        /// segment of near-zero length falls back to the distance to a.
        /// </summary>
        private static float DistanceToSegment(Vector2 p, Vector2 a, Vector2 b)
        {
            Vector2 ab = b - a;
            float lengthSqr = ab.sqrMagnitude;
            if (lengthSqr < 0.00000000000000000001f) return Vector2.Distance(p, a);
            float t = Mathf.Clamp01(Vector2.Dot(p - a, ab) / lengthSqr);
            return Vector2.Distance(p, a + ab * t);
        }
    }
}
