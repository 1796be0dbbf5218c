/*
 * Rebuilds a copy of the input mesh whose UV channel 0 is regenerated by projecting each vertex
 * with a planar, box, cylinder or sphere mapping. Update polls each frame and rebuilds when the
 * dirty flag was set by a parameter or mesh-reference change, or when the source's fingerprint
 * (reference, vertex count, first-submesh index count, bounds) differs. Rebuild reads the source
 * into reused lists and projects each vertex to a UV centered on zero. For cylinder and sphere it
 * then splits triangles that cross the seam by duplicating vertices, and applies scale, rotation
 * and offset. Finally it writes one owned output mesh and a Lines mesh of the UV layout for the
 * preview. Settings round-trip through UVProjectModuleData: Apply pushes stored values into the
 * ports and properties, and GetDerivedModuleData writes them back.
 */
using System;
using System.Collections.Generic;
using UniRx;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.UIElements;
using SymeVex.UIToolkit;
using SymeVex.Render3D;

namespace SymeVex.ModularSystemV2
{
    /// <summary>
    /// メッシュの UV を投影（planar / box / cylinder / sphere）で作り直すノード。
    /// 描画・絶対サイズには触わず、UV だけを作り直す。
    /// </summary>
    [NodeCategory("3D", "UV Project", "Rebuild mesh UVs by projection (planar / box / cylinder / sphere)", 19, "UVProject", false)]
    public class UVProjectModule :
        Module
    {
        /// <summary>
        /// Mode and axis are stored as ints; Apply checks them with Enum.IsDefined and falls back
        /// to Box and Z, so a stored mode of 7 loads as Box.
        /// </summary>
        [Serializable]
        public class UVProjectModuleData : PolymorphicModuleData
        {
            public int mode = (int)ProjectionMode.Box;
            public int axis = (int)ProjectionAxis.Z;
            public float scaleX = 1f;
            public float scaleY = 1f;
            public float offsetX;
            public float offsetY;
            public float rotation;
            public bool showUVLayout;
        }

        public enum ProjectionMode
        {
            Planar,
            Box,
            Cylinder,
            Sphere,
        }

        public enum ProjectionAxis
        {
            X,
            Y,
            Z,
        }

        /// <summary>
        /// Floor for each bounds extent in Normalize and cutoff for the sphere direction length.
        /// For a flat plane with size.y = 0, the divisor becomes 1e-5 and every vertex sits at
        /// center.y, so q.y is 0 instead of NaN.
        /// </summary>
        private const float MinBoundsSize = 1e-5f;
        /// <summary>
        /// Raw U from Cylinder and Sphere lies in [-0.5, 0.5], so a span of at most 1; a triangle
        /// wider than half a turn is only a seam candidate.
        /// </summary>
        private const float SeamSpanThreshold = 0.5f; // これ以上の U 幅を「折り返す範囲」とみなす

        [SerializeField] private UVProjectModuleData projectData;
        [InputPort("Mesh", "Mesh", 0)] public MeshInput meshInput = new MeshInput();
        [InputPort("Scale X", "UVScaleX", 1)] public FloatInput scaleXInput = new FloatInput(true);
        [InputPort("Scale Y", "UVScaleY", 2)] public FloatInput scaleYInput = new FloatInput(true);
        [InputPort("Offset X", "UVOffsetX", 3)] public FloatInput offsetXInput = new FloatInput(true);
        [InputPort("Offset Y", "UVOffsetY", 4)] public FloatInput offsetYInput = new FloatInput(true);
        [InputPort("Rotate", "UVRotate", 5)] public FloatInput rotationInput = new FloatInput(true);
        [OutputPort("Mesh", "Mesh", 0)] public MeshOutput meshOutput = new MeshOutput();

        /// <summary>
        /// Bound to the UI dropdowns; any change is merged into the dirty subscription in
        /// SetupEvent.
        /// </summary>
        public readonly ReactiveProperty<ProjectionMode> currentMode = new ReactiveProperty<ProjectionMode>(ProjectionMode.Box);
        public readonly ReactiveProperty<ProjectionAxis> currentAxis = new ReactiveProperty<ProjectionAxis>(ProjectionAxis.Z);
        /// <summary>
        /// Only selects which preview is drawn; it is not part of the dirty merge, so toggling it
        /// never rebuilds the mesh.
        /// </summary>
        public readonly ReactiveProperty<bool> showUVLayout = new ReactiveProperty<bool>(false);

        /// <summary>
        /// Output mesh created once in SetupEvent, refilled by every rebuild, emitted as the same
        /// object and destroyed in OnModuleDestroy.
        /// </summary>
        private Mesh mesh;
        /// <summary>
        /// Set by reactive subscriptions and RefreshFromData, cleared in Update just before
        /// Rebuild.
        /// </summary>
        private bool dirty;
        /// <summary>
        /// Working lists reused across rebuilds to avoid allocation; seam splitting appends
        /// duplicates to vertices, normals and uvs in lockstep and rewrites indices, and the lists
        /// are then copied into the output mesh.
        /// </summary>
        private readonly List<Vector3> vertices = new List<Vector3>();
        private readonly List<Vector3> normals = new List<Vector3>();
        private readonly List<int> indices = new List<int>();
        private readonly List<Vector2> uvs = new List<Vector2>();
        // 折り返し分割で複製した頂点の UV を、元 index → 複製 index で引くための作業配列（毎フレーム作り直し回避）
        private int[] shiftedIndex = Array.Empty<int>();

        // UV layout 線を Lines トポロジのメッシュとして持つ（プレビュー用）。
        private Mesh uvLineMesh;
        /// <summary>
        /// Line-mesh lists: one vertex per UV and two indices per triangle edge.
        /// </summary>
        private readonly List<Vector3> lineVertices = new List<Vector3>();
        private readonly List<Vector3> lineNormals = new List<Vector3>();
        private readonly List<int> lineIndices = new List<int>();

        // メッシュの中身（頂点数・インデックス数・バウンズ）が変わったのを検知するための指紋。
        // Update でポーリングする。
        private Mesh fingerprintMesh;
        /// <summary>
        /// Fingerprint fields hold the values of the last rebuilt source; CaptureFingerprint writes
        /// them and HasSourceChanged compares against them.
        /// </summary>
        private int fingerprintVertexCount;
        private uint fingerprintIndexCount;
        private Vector3 fingerprintCenter;
        private Vector3 fingerprintSize;
        /// <summary>
        /// Last unreadable mesh that was warned about, so the warning is logged once per arrival
        /// instead of every rebuild; switching to another unreadable mesh and back warns again.
        /// </summary>
        private Mesh warnedUnreadableMesh;

        // プレビュー用
        private Material checkerMaterial;
        private VisualElement previewContainer;
        private MiniPreviewRenderer preview;

        /// <summary>
        /// Fresh data keeps the field defaults (Box, Z, scale 1, no offset or rotation) and only
        /// takes the module type and id.
        /// </summary>
        protected override PolymorphicModuleData OnInitializeDerivedModuleData(string id)
        {
            projectData = new UVProjectModuleData
            {
                moduleType = ModuleType.Normal,
                moduleID = id,
            };
            return projectData;
        }

        /// <summary>
        /// On a failed cast, returns false and leaves the current data untouched.
        /// </summary>
        protected override bool TryLoadModuleData(PolymorphicModuleData baseData, string rawJson)
        {
            if (!PolymorphicModuleData.TryCast<UVProjectModuleData>(baseData, rawJson, out var value))
            {
                return false;
            }
            projectData = value;
            // Points the base-class field at the same object, so later base-side saves and
            // GetDerivedModuleData work on this instance.
            moduleData = projectData;
            Apply(projectData);
            return true;
        }

        /// <summary>
        /// A null value leaves every current setting as it is.
        /// </summary>
        private void Apply(UVProjectModuleData value)
        {
            if (value == null)
            {
                return;
            }
            currentMode.Value = Enum.IsDefined(typeof(ProjectionMode), value.mode) ? (ProjectionMode)value.mode : ProjectionMode.Box;
            currentAxis.Value = Enum.IsDefined(typeof(ProjectionAxis), value.axis) ? (ProjectionAxis)value.axis : ProjectionAxis.Z;
            // Float parameters go straight into the input ports, so stored values become the port
            // values when nothing is connected.
            scaleXInput.Value = value.scaleX;
            scaleYInput.Value = value.scaleY;
            offsetXInput.Value = value.offsetX;
            offsetYInput.Value = value.offsetY;
            rotationInput.Value = value.rotation;
            showUVLayout.Value = value.showUVLayout;
        }

        protected override void SetupEvent()
        {
            // Both meshes are created here; Rebuild, ClearMesh and RebuildUVLayout return early
            // while they are null. MarkDynamic hints that they are rewritten often.
            mesh = new Mesh { name = "SR_UVProject" };
            mesh.MarkDynamic();
            uvLineMesh = new Mesh { name = "SR_UVLayoutLines" };
            uvLineMesh.MarkDynamic();

            // プレビュー用のチェッカーマテリアル（1本だけ）
            checkerMaterial = BuiltinMeshUtil.CreateCheckerMaterial();

            // Runs before the subscriptions below; dirty is set explicitly at the end anyway, so
            // the first Update always rebuilds.
            Apply(projectData);
            // パラメータ系（モード／軸／縮尺／オフセット／回転）を束ねて Unit に変換→まとめて購読。
            Observable.Merge(
                    scaleXInput.OnFloatChanged.AsUnitObservable(),
                    scaleYInput.OnFloatChanged.AsUnitObservable(),
                    offsetXInput.OnFloatChanged.AsUnitObservable(),
                    offsetYInput.OnFloatChanged.AsUnitObservable(),
                    rotationInput.OnFloatChanged.AsUnitObservable(),
                    currentMode.AsUnitObservable(),
                    currentAxis.AsUnitObservable())
                .Subscribe(_ => dirty = true)
                .AddTo(this);
            // 入力が null でもモジュール内メッシュを一度初期化する
            ClearMesh();

            // 入力メッシュ実体そのものが差し替わった時も拾う
            meshInput.OnMeshChanged
                .Subscribe(_ => dirty = true)
                .AddTo(this);

            // Emits the empty mesh so downstream nodes hold a reference at once; later rebuilds
            // refill this same object.
            meshOutput.OnNext(mesh);
            dirty = true; // 初回にも作り直す
        }

        /// <summary>
        /// Polls once per frame. The fingerprint catches changes to the same source object that
        /// fire no event, as long as its vertex count, index count or bounds change. An edit that
        /// keeps all three, such as moving vertices inside the same bounds, is not seen until
        /// something sets dirty.
        /// </summary>
        private void Update()
        {
            var source = meshInput.Value;
            if (!dirty && !HasSourceChanged(source))
            {
                return;
            }
            dirty = false;
            Rebuild(source);
        }

        /// <summary>入力メッシュの中身・サイズが前回作り直した時から変わったか。</summary>
        private bool HasSourceChanged(Mesh source)
        {
            // A different object, including null against a mesh, counts as a change; Unity's ==
            // also treats a destroyed mesh as null here.
            if (source != fingerprintMesh)
            {
                return true;
            }
            if (source == null)
            {
                return false; // 参照が同じなら null でも変化なし
            }
            if (source.vertexCount != fingerprintVertexCount)
            {
                return true;
            }
            if (SourceIndexCount(source) != fingerprintIndexCount)
            {
                return true;
            }
            var b = source.bounds;
            return b.center != fingerprintCenter || b.size != fingerprintSize;
        }

        private static uint SourceIndexCount(Mesh source)
        {
            // Only submesh 0 is counted, matching Rebuild, which reads only submesh 0; a mesh with
            // no submeshes counts 0.
            return source.subMeshCount > 0 ? source.GetIndexCount(0) : 0;
        }

        /// <summary>
        /// Produces the output from the current source and parameters, or an empty output when the
        /// source is null or unreadable.
        /// </summary>
        private void Rebuild(Mesh source)
        {
            // Captured first, so a null or unreadable source is recorded too and does not
            // retrigger a rebuild every frame.
            CaptureFingerprint(source);

            if (mesh == null)
            {
                return;
            }
            if (source == null)
            {
                ClearMesh();
                return;
            }
            // Without Read/Write Enabled the vertex data cannot be read, so the output is emptied
            // instead.
            if (!source.isReadable)
            {
                // Read/Write Enabled オフのメッシュは頂点を読めない。
                if (warnedUnreadableMesh != source)
                {
                    warnedUnreadableMesh = source;
                    Debug.LogWarning($"[UVProject] Mesh '{source.name}' が読めない（isReadable=false）ので UV を作り直せない");
                }
                ClearMesh();
                return;
            }

            // These List overloads clear and refill the lists, so nothing from the previous
            // rebuild remains.
            source.GetVertices(vertices);
            source.GetNormals(normals);
            // Only submesh 0's indices and topology are used; the output has a single submesh, so
            // any further submeshes are dropped.
            bool hasIndices = source.subMeshCount > 0;
            var topology = hasIndices ? source.GetTopology(0) : MeshTopology.Triangles;
            if (hasIndices)
            {
                source.GetIndices(indices, 0);
            }
            else
            {
                indices.Clear();
            }

            // Without normals, for example when the source has none and the count is 0, Box falls
            // back to planar Z and the output gets no normals.
            bool hasNormals = normals.Count == vertices.Count;
            // Source bounds drive normalization and are also set as output bounds; seam duplicates
            // copy existing positions, so these bounds stay valid.
            var bounds = source.bounds;
            var center = bounds.center;
            var mode = currentMode.Value;
            var axis = currentAxis.Value;
            float scaleX = scaleXInput.Value;
            float scaleY = scaleYInput.Value;
            float offsetX = offsetXInput.Value;
            float offsetY = offsetYInput.Value;
            float rotation = rotationInput.Value;
            uvs.Clear();
            // Grow-only capacity so repeated rebuilds of similar meshes reuse the buffer.
            if (uvs.Capacity < vertices.Count)
            {
                uvs.Capacity = vertices.Count;
            }
            // Each vertex is projected independently into a zero-centered UV; scale, rotation and
            // offset come later.
            for (int i = 0; i < vertices.Count; i++)
            {
                var position = vertices[i];
                var normal = hasNormals ? normals[i] : Vector3.zero;
                uvs.Add(Project(position, normal, center, bounds.size, mode, axis, hasNormals));
            }

            // 円筒 / 球の経度方向は周期関数なので、U 幅が大きく開いた三角形は折り返しを跨いでいる。
            // ここを分割して、低い側の頂点を U + 1 した複製に付け替える。
            if (topology == MeshTopology.Triangles && (mode == ProjectionMode.Cylinder || mode == ProjectionMode.Sphere))
            {
                // Runs on raw, zero-centered U, before TransformUV, so the threshold is in turns
                // whatever the scale or rotation is.
                SplitSeamTriangles(hasNormals);
            }

            // Also transforms the duplicates appended by seam splitting, which keep their +1 U
            // shift through scale and rotation.
            for (int i = 0; i < uvs.Count; i++)
            {
                uvs[i] = TransformUV(uvs[i], scaleX, scaleY, rotation, offsetX, offsetY);
            }

            // Cleared before refilling so old indices never refer past a shorter new vertex list.
            mesh.Clear(false);
            // 32-bit indices so meshes over 65535 vertices, seam duplicates included, can still be
            // indexed.
            if (mesh.indexFormat != IndexFormat.UInt32)
            {
                mesh.indexFormat = IndexFormat.UInt32;
            }
            mesh.SetVertices(vertices);
            if (hasNormals)
            {
                mesh.SetNormals(normals);
            }
            mesh.SetUVs(0, uvs);
            mesh.subMeshCount = 1;
            // calculateBounds is false because the bounds are assigned explicitly on the next
            // line.
            mesh.SetIndices(indices, topology, 0, false);
            mesh.bounds = bounds;

            // Built from the final transformed UVs and the rewritten indices, so the layout shows
            // the seam duplicates as the mesh uses them.
            RebuildUVLayout(topology);
            meshOutput.OnNext(mesh);
        }

        /// <summary>
        /// 折り返しを跨ぐ三角形を、低い側を +1 した複製頂点へ付け替える。
        /// U 幅が <see cref="SeamSpanThreshold"/> を超え、ずらすと幅が縮む三角形だけを見る。
        /// </summary>
        private void SplitSeamTriangles(bool hasNormals)
        {
            // Count taken before any duplicates are appended; every index at or above it belongs
            // to a duplicate.
            int originalVertexCount = uvs.Count;
            if (originalVertexCount == 0 || indices.Count < 3)
            {
                return;
            }
            // The array only grows; each call resets the used range to -1, meaning no duplicate
            // made yet.
            if (shiftedIndex.Length < originalVertexCount)
            {
                shiftedIndex = new int[originalVertexCount];
            }
            for (int i = 0; i < originalVertexCount; i++)
            {
                shiftedIndex[i] = -1;
            }

            // A trailing group of fewer than three indices is ignored.
            for (int tri = 0; tri + 2 < indices.Count; tri += 3)
            {
                int i0 = indices[tri];
                int i1 = indices[tri + 1];
                int i2 = indices[tri + 2];
                // Skips any triangle whose index lies outside the vertex range read from the
                // source.
                if (!IsOriginalVertex(i0, originalVertexCount) || !IsOriginalVertex(i1, originalVertexCount) || !IsOriginalVertex(i2, originalVertexCount))
                {
                    continue;
                }
                float u0 = uvs[i0].x;
                float u1 = uvs[i1].x;
                float u2 = uvs[i2].x;
                // Example: U values 0.45, 0.48 and -0.47 give a span of 0.95, above the threshold.
                float span = Mathf.Max(u0, Mathf.Max(u1, u2)) - Mathf.Min(u0, Mathf.Min(u1, u2));
                if (span <= SeamSpanThreshold)
                {
                    continue;
                }
                // 低い側を +1 して並べ、幅が縮まなければそのまま。
                float s0 = ShiftLowSide(u0);
                float s1 = ShiftLowSide(u1);
                float s2 = ShiftLowSide(u2);
                float shiftedSpan = Mathf.Max(s0, Mathf.Max(s1, s2)) - Mathf.Min(s0, Mathf.Min(s1, s2));
                // Shifting can also widen a triangle. For -0.3, 0.3 and 0.0 the span is 0.6, but
                // shifted to 0.7, 0.3 and 0.0 it is 0.7, so the triangle is left as is. In the
                // earlier example, 0.45, 0.48 and 0.53 span 0.08, so it is split.
                if (shiftedSpan >= span)
                {
                    continue;
                }

                // 既存頂点を上書きせず、複製を足して差し替える。
                if (u0 < 0f)
                {
                    // Only corners with negative U are moved to duplicates. The originals stay for
                    // triangles on the other side, and ShiftedVertex caches each duplicate, so
                    // neighbouring seam triangles share one copy.
                    indices[tri] = ShiftedVertex(i0, hasNormals);
                }
                if (u1 < 0f)
                {
                    indices[tri + 1] = ShiftedVertex(i1, hasNormals);
                }
                if (u2 < 0f)
                {
                    indices[tri + 2] = ShiftedVertex(i2, hasNormals);
                }
            }
        }

        /// <summary>
        /// Moves U from the negative half up by a full turn; e.g. -0.47 becomes 0.53, while 0.45
        /// stays.
        /// </summary>
        private static float ShiftLowSide(float u)
        {
            return u < 0f ? u + 1f : u;
        }

        /// <summary>
        /// True only for indices that existed before seam duplicates were appended.
        /// </summary>
        private static bool IsOriginalVertex(int index, int originalCount)
        {
            return index >= 0 && index < originalCount;
        }

        /// <summary>U + 1 した複製頂点を作り（同じ頂点は使い回す）、その index を返す。</summary>
        private int ShiftedVertex(int index, bool hasNormals)
        {
            // A vertex already duplicated for an earlier seam triangle reuses that copy.
            if (shiftedIndex[index] >= 0)
            {
                return shiftedIndex[index];
            }
            // The new index is the current count, and vertices, normals and uvs grow together so
            // they stay index-aligned; normals grow only when present, because otherwise they are
            // not written to the mesh.
            int newIndex = vertices.Count;
            vertices.Add(vertices[index]);
            if (hasNormals)
            {
                normals.Add(normals[index]);
            }
            var shifted = uvs[index];
            // Same position and normal as the original but U one turn higher, e.g. -0.47 becomes
            // 0.53.
            shifted.x += 1f;
            uvs.Add(shifted);
            shiftedIndex[index] = newIndex;
            return newIndex;
        }

        /// <summary>
        /// UV layout 表示用メッシュ（Lines トポロジ）。UV 値そのものを頂点位置にする。
        /// 三角形ごとに 3 辺（ab, bc, ca ＝ ワイヤフレーム相当）を積む。
        /// </summary>
        private void RebuildUVLayout(MeshTopology topology)
        {
            // Each UV becomes a vertex at (u, v, 0) and each triangle adds its three edges as
            // separate line segments. Only triangle topology produces lines; other topologies and
            // an empty mesh yield an empty line mesh.
            if (uvLineMesh == null)
            {
                return;
            }

            lineVertices.Clear();
            lineNormals.Clear();
            lineIndices.Clear();

            // Default extent when no UVs are drawn; with the size floor below this gives a unit
            // square centered on (0.5, 0.5).
            Vector2 boundsMin = new Vector2(0.5f, 0.5f);
            Vector2 boundsMax = new Vector2(0.5f, 0.5f);
            if (topology == MeshTopology.Triangles && uvs.Count > 0)
            {
                // 頂点位置にはそのまま UV 値を積む。
                if (lineVertices.Capacity < uvs.Count)
                {
                    lineVertices.Capacity = uvs.Count;
                }
                if (lineNormals.Capacity < uvs.Count)
                {
                    lineNormals.Capacity = uvs.Count;
                }
                // Seeded from the first UV so the bounds cover exactly the UVs present.
                boundsMin = uvs[0];
                boundsMax = uvs[0];
                for (int i = 0; i < uvs.Count; i++)
                {
                    var uv = uvs[i];
                    lineVertices.Add(new Vector3(uv.x, uv.y, 0f));
                    // Constant normal facing -Z for every line vertex.
                    lineNormals.Add(new Vector3(0f, 0f, -1f));
                    boundsMin = Vector2.Min(boundsMin, uv);
                    boundsMax = Vector2.Max(boundsMax, uv);
                }

                // Six indices per triangle: two for each of its three edges.
                int triangleCount = indices.Count / 3;
                if (lineIndices.Capacity < triangleCount * 6)
                {
                    lineIndices.Capacity = triangleCount * 6;
                }
                for (int tri = 0; tri + 2 < indices.Count; tri += 3)
                {
                    int i0 = indices[tri];
                    int i1 = indices[tri + 1];
                    int i2 = indices[tri + 2];
                    // 3 辺を 2 頂点ずつの独立した線として積む（共有辺は二重に描かれるだけ）。
                    lineIndices.Add(i0);
                    lineIndices.Add(i1);
                    lineIndices.Add(i1);
                    lineIndices.Add(i2);
                    lineIndices.Add(i2);
                    lineIndices.Add(i0);
                }
            }

            // Replaced in full on every call, including the empty case.
            uvLineMesh.Clear(false);
            if (uvLineMesh.indexFormat != IndexFormat.UInt32)
            {
                uvLineMesh.indexFormat = IndexFormat.UInt32;
            }
            uvLineMesh.SetVertices(lineVertices);
            uvLineMesh.SetNormals(lineNormals);
            uvLineMesh.subMeshCount = 1;
            uvLineMesh.SetIndices(lineIndices, MeshTopology.Lines, 0, false);
            // Each axis is at least 1 wide and depth is 1. UVs spanning 0.2 to 0.8 in x give
            // center 0.5 and width 1, so a small layout still yields a unit-sized box.
            uvLineMesh.bounds = new Bounds(
                new Vector3((boundsMin.x + boundsMax.x) * 0.5f, (boundsMin.y + boundsMax.y) * 0.5f, 0f),
                new Vector3(
                    Mathf.Max(boundsMax.x - boundsMin.x, 1f),
                    Mathf.Max(boundsMax.y - boundsMin.y, 1f),
                    1f));
        }

        /// <summary>
        /// Records the values HasSourceChanged compares against; a null source stores zeros
        /// alongside the null reference.
        /// </summary>
        private void CaptureFingerprint(Mesh source)
        {
            fingerprintMesh = source;
            if (source == null)
            {
                fingerprintVertexCount = 0;
                fingerprintIndexCount = 0;
                fingerprintCenter = Vector3.zero;
                fingerprintSize = Vector3.zero;
                return;
            }
            fingerprintVertexCount = source.vertexCount;
            fingerprintIndexCount = SourceIndexCount(source);
            var b = source.bounds;
            fingerprintCenter = b.center;
            fingerprintSize = b.size;
        }

        /// <summary>
        /// Empties the working lists along with the mesh, so RebuildUVLayout then finds no UVs and
        /// builds an empty line mesh; the emptied mesh is emitted so downstream sees the change.
        /// </summary>
        private void ClearMesh()
        {
            if (mesh == null)
            {
                return;
            }
            vertices.Clear();
            normals.Clear();
            indices.Clear();
            uvs.Clear();
            mesh.Clear(false);
            mesh.subMeshCount = 1;
            // An empty index list still leaves submesh 0 defined with triangle topology.
            mesh.SetIndices(indices, MeshTopology.Triangles, 0, false);
            mesh.bounds = new Bounds(Vector3.zero, Vector3.zero);
            RebuildUVLayout(MeshTopology.Triangles);
            meshOutput.OnNext(mesh);
        }

        /// <summary>
        /// Each axis is divided by its own extent, so vertices inside the bounds map into [-0.5,
        /// 0.5]. With center 0 and size.x 4, x = 2 gives 0.5.
        /// </summary>
        private static Vector3 Normalize(Vector3 position, Vector3 center, Vector3 size)
        {
            return new Vector3(
                (position.x - center.x) / Mathf.Max(size.x, MinBoundsSize),
                (position.y - center.y) / Mathf.Max(size.y, MinBoundsSize),
                (position.z - center.z) / Mathf.Max(size.z, MinBoundsSize));
        }

        /// <summary>
        /// Planar, Box and Cylinder work on the bounds-normalized position. Sphere takes the raw
        /// offset from the bounds center, since it needs only a direction and per-axis division
        /// would change that direction.
        /// </summary>
        private static Vector2 Project(Vector3 position, Vector3 normal, Vector3 center, Vector3 size, ProjectionMode mode, ProjectionAxis axis, bool hasNormals)
        {
            var q = Normalize(position, center, size);
            switch (mode)
            {
                case ProjectionMode.Planar:
                    return Planar(q, axis);
                case ProjectionMode.Box:
                    // Box needs normals to pick a face; without them every vertex uses a planar Z
                    // projection.
                    return hasNormals ? Box(q, normal) : Planar(q, ProjectionAxis.Z);
                case ProjectionMode.Cylinder:
                    return Cylinder(q, axis);
                default:
                    return Sphere(
                        new Vector3(position.x - center.x, position.y - center.y, position.z - center.z),
                        axis);
            }
        }

        /// <summary>
        /// Drops the chosen axis: X maps to (z, y), Y to (x, z) and Z to (x, y).
        /// </summary>
        private static Vector2 Planar(Vector3 q, ProjectionAxis axis)
        {
            switch (axis)
            {
                case ProjectionAxis.X:
                    return new Vector2(q.z, q.y);
                case ProjectionAxis.Y:
                    return new Vector2(q.x, q.z);
                default:
                    return new Vector2(q.x, q.y);
            }
        }

        /// <summary>法線の最大成分が向く軸で面に投影する。反転した側は U を反転して鏡写しにする。</summary>
        private static Vector2 Box(Vector3 q, Vector3 normal)
        {
            // Uses absolute components, so the largest axis wins whichever way the normal points.
            float ax = Mathf.Abs(normal.x);
            float ay = Mathf.Abs(normal.y);
            float az = Mathf.Abs(normal.z);

            ProjectionAxis primary;
            bool mirror;
            // Comparisons are strict, so ties such as (0.7, 0.7, 0) and a zero normal fall through
            // to Z.
            if (ax > ay && ax > az)
            {
                primary = ProjectionAxis.X;
                mirror = normal.x < 0f;
            }
            else if (ay > ax && ay > az)
            {
                primary = ProjectionAxis.Y;
                mirror = normal.y < 0f;
            }
            else
            {
                primary = ProjectionAxis.Z;
                // On Z the mirror applies when the normal points toward +Z, whereas X and Y mirror
                // when it points negative.
                mirror = normal.z > 0f;
            }

            var uv = Planar(q, primary);
            if (mirror)
            {
                uv.x = -uv.x;
            }
            return uv;
        }

        /// <summary>
        /// 横 = 軸まわりの角度（-π 〜 +π を -0.5〜0.5 に正規化。継ぎ目は呼び出し側で折り返し分割する）、
        /// 縦 = 軸方向の位置。
        /// </summary>
        private static Vector2 Cylinder(Vector3 q, ProjectionAxis axis)
        {
            // For axis Z, q = (0.5, 0, z) gives Atan2(0.5, 0) = π/2, so U 0.25; q = (0, -0.5, z)
            // gives π, so U 0.5. The jump from +0.5 to -0.5 where v is negative and w crosses zero
            // is the seam.
            float along;
            float w;
            float v;
            switch (axis)
            {
                case ProjectionAxis.X:
                    along = q.x;
                    w = -q.y;
                    v = -q.z;
                    break;
                case ProjectionAxis.Y:
                    along = q.y;
                    w = q.x;
                    v = -q.z;
                    break;
                default:
                    along = q.z;
                    w = q.x;
                    v = q.y;
                    break;
            }
            // U lies in [-0.5, 0.5]; V is the normalized position along the axis, also in [-0.5,
            // 0.5] inside the bounds.
            float u = Mathf.Atan2(w, v) / (2f * Mathf.PI);
            return new Vector2(u, along);
        }

        /// <summary>経度 = 軸まわりの角度、緯度 = 軸に沿った高さ。極は緯度の両端（普通の緯度経度 UV）。</summary>
        private static Vector2 Sphere(Vector3 direction, ProjectionAxis axis)
        {
            // A vertex at the bounds center has no direction and gets (0, 0).
            var mag = direction.magnitude;
            if (mag < MinBoundsSize)
            {
                return new Vector2(0f, 0f);
            }
            float nx = direction.x / mag;
            float ny = direction.y / mag;
            float nz = direction.z / mag;

            float along;
            float w;
            float v;
            switch (axis)
            {
                case ProjectionAxis.X:
                    along = nx;
                    w = -ny;
                    v = -nz;
                    break;
                case ProjectionAxis.Y:
                    along = ny;
                    w = nx;
                    v = -nz;
                    break;
                default:
                    along = nz;
                    w = nx;
                    v = ny;
                    break;
            }

            float u = Mathf.Atan2(w, v) / (2f * Mathf.PI);
            // The clamp keeps rounding just past ±1 from making Asin return NaN. Latitude in
            // [-π/2, π/2] divided by π gives V in [-0.5, 0.5], so a pole with along = 1 gets 0.5.
            float latitude = Mathf.Asin(Mathf.Clamp(along, -1f, 1f));
            float y = latitude / Mathf.PI;
            return new Vector2(u, y);
        }

        /// <summary>
        /// 中心原点の UV を scale → rotate の順で変形し、0.5 + offset だけ移す。
        /// 折り返し分割はこの変形より前に済ませてある。
        /// </summary>
        private static Vector2 TransformUV(Vector2 centered, float scaleX, float scaleY, float rotation, float offsetX, float offsetY)
        {
            // Example: centered (0.25, 0) with scale (2, 1) and rotation 90 becomes (0.5, 0) after
            // scaling, (0, 0.5) after rotating, and (0.5, 1.0) plus the offset at the end.
            float radians = rotation * Mathf.Deg2Rad;
            float cos = Mathf.Cos(radians);
            float sin = Mathf.Sin(radians);
            float x = centered.x * scaleX;
            float y = centered.y * scaleY;
            float rotatedX = x * cos - y * sin;
            float rotatedY = x * sin + y * cos;
            return new Vector2(rotatedX + 0.5f + offsetX, rotatedY + 0.5f + offsetY);
        }

        // ---- プレビュー ----

        private void LateUpdate()
        {
            // Nothing renders until InitCustomUI has built the container, and then only on frames
            // NodePreviewUI.ShouldTick allows.
            if (previewContainer == null || !NodePreviewUI.ShouldTick(this))
            {
                return;
            }
            if (preview == null)
            {
                // Created lazily on the first frame that draws, and disposed in OnModuleDestroy.
                preview = new MiniPreviewRenderer();
            }
            // Both views use the same checker material; the layout view draws the Lines mesh built
            // in RebuildUVLayout.
            if (showUVLayout.Value)
            {
                preview.RenderUVLayout(uvLineMesh, checkerMaterial);
            }
            else
            {
                // The last argument grows by 30 per second of Time.time.
                preview.RenderMesh(mesh, checkerMaterial, Time.time * 30f);
            }
            NodePreviewUI.SetTexture(previewContainer, preview.Texture);
        }

        // ---- UI ----

        public override void InitCustomUI()
        {
            // The dropdowns and toggle write into the reactive properties; mode and axis changes
            // then set dirty through the subscription made in SetupEvent.
            var root = new VisualElement();
            root.AddToClassList("non-draggable-node-ui");
            root.Add(ModuleUIHelper.CreateEnumDropdown<ProjectionMode>(currentMode, this));
            root.Add(ModuleUIHelper.CreateEnumDropdown<ProjectionAxis>(currentAxis, this));
            root.Add(ModuleUIHelper.CreateToggle(showUVLayout, this, "UV Layout"));

            previewContainer = NodePreviewUI.CreateContainer(this);
            root.Add(previewContainer);

            GeneratedNode.AddContent(root);
        }

        /// <summary>
        /// Re-applies the stored settings and forces a rebuild on the next Update.
        /// </summary>
        public override void RefreshFromData()
        {
            Apply(projectData);
            dirty = true;
        }

        /// <summary>
        /// Writes the live state into the passed object and adopts it as projectData, so the saved
        /// data and this module share one instance.
        /// </summary>
        protected override PolymorphicModuleData GetDerivedModuleData(PolymorphicModuleData md)
        {
            projectData = (UVProjectModuleData)md;
            projectData.mode = (int)currentMode.Value;
            projectData.axis = (int)currentAxis.Value;
            projectData.scaleX = scaleXInput.Value;
            projectData.scaleY = scaleYInput.Value;
            projectData.offsetX = offsetXInput.Value;
            projectData.offsetY = offsetYInput.Value;
            projectData.rotation = rotationInput.Value;
            projectData.showUVLayout = showUVLayout.Value;
            return projectData;
        }

        /// <summary>
        /// Releases the objects this module created: both meshes, and the checker material with its
        /// texture. The texture is read from the material before the material is destroyed.
        /// </summary>
        protected override void OnModuleDestroy()
        {
            preview?.Dispose();
            if (mesh != null)
            {
                UnityEngine.Object.Destroy(mesh);
            }
            if (uvLineMesh != null)
            {
                UnityEngine.Object.Destroy(uvLineMesh);
            }
            if (checkerMaterial != null)
            {
                var tex = checkerMaterial.mainTexture;
                if (tex != null)
                {
                    UnityEngine.Object.Destroy(tex);
                }
                UnityEngine.Object.Destroy(checkerMaterial);
            }
            meshInput.Dispose();
            scaleXInput.Dispose();
            scaleYInput.Dispose();
            offsetXInput.Dispose();
            offsetYInput.Dispose();
            rotationInput.Dispose();
            currentMode.Dispose();
            currentAxis.Dispose();
            showUVLayout.Dispose();
        }
    }
}
