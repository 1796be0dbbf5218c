/*
 * Generates a point cloud by area-weighted random sampling of a mesh's triangle surfaces. Any
 * change to the mesh, count, seed or align input triggers Rebuild, and a mesh change also clears
 * the cached mesh so its geometry is read again. TryCacheMesh copies the vertices and triangle
 * indices and builds a running total of triangle areas. Rebuild uses that total to pick a triangle
 * for each point, then places the point inside it. One PointCloud instance is published once in
 * SetupEvent and refilled in place on every rebuild, while Update renders it into the node
 * preview.
 */
using System;
using UniRx;
using UnityEngine;
using UnityEngine.UIElements;
using SymeVex.Render3D;
using SymeVex.UIToolkit;
using Random = System.Random;

namespace SymeVex.ModularSystemV2
{
    /// <summary>
    /// Scatter points on a mesh surface. Vertices are read from the Mesh asset,
    /// so the mesh must be Read/Write enabled ("isReadable" = true).
    /// </summary>
    [NodeCategory("3D", "PointScatter", "Scatter points on mesh surface", 14, "PointScatter", false, null)]
    public class PointScatterModule : Module
    {
        /// <summary>
        /// Upper bound for the clamped Count input; EnsureCapacity is asked for at most this many
        /// points.
        /// </summary>
        const int MaxPoints = 65536;

        [InputPort("Mesh", "Mesh", 0)]
        public MeshInput meshInput = new MeshInput();

        [InputPort("Count", "Count", 1)]
        public IntInput countInput = new IntInput(true);

        [InputPort("Seed", "Seed", 2)]
        public IntInput seedInput = new IntInput(true);

        [InputPort("Align", "Align to Normal", 3)]
        public BoolInput alignInput = new BoolInput(true);

        [OutputPort("Points", "PointCloud", 0)]
        public PointCloudOutput pointsOutput = new PointCloudOutput();

        [SerializeField] PointScatterModuleData scatterData;

        readonly PointCloud points = new PointCloud();

        // Mesh sampling cache
        Mesh cachedMesh;
        Vector3[] verts;
        int[] tris;
        /// <summary>
        /// Running sum of triangle areas, where entry t holds the area of triangles 0..t. The last
        /// entry is the total surface area.
        /// </summary>
        float[] cumAreas;

        /// <summary>
        /// Last message passed to LogStateOnce, kept so repeated rebuilds in the same state do not
        /// log again.
        /// </summary>
        string lastStateLog;

        // Preview of the latest generated cloud
        VisualElement previewContainer;
        MiniPreviewRenderer preview;

        protected override PolymorphicModuleData OnInitializeDerivedModuleData(string id)
        {
            scatterData = new PointScatterModuleData { moduleType = ModuleType.Normal, moduleID = id };
            return scatterData;
        }

        protected override bool TryLoadModuleData(PolymorphicModuleData baseData, string rawJson)
        {
            if (!PolymorphicModuleData.TryCast(baseData, rawJson, out PointScatterModuleData loaded)) return false;
            scatterData = loaded;
            moduleData = scatterData;
            ApplyDataToWrappers();
            return true;
        }

        protected override void SetupEvent()
        {
            // Mesh replaced -> invalidate cache
            meshInput.OnMeshChanged.Subscribe(_ => cachedMesh = null).AddTo(this);

            Observable.Merge(
                meshInput.OnMeshChanged.AsUnitObservable(),
                countInput.OnIntChanged.AsUnitObservable(),
                seedInput.OnIntChanged.AsUnitObservable(),
                alignInput.OnBoolChanged.AsUnitObservable()
            ).Subscribe(_ => Rebuild()).AddTo(this);

            ApplyDataToWrappers();
            pointsOutput.OnNext(points);
        }

        void ApplyDataToWrappers()
        {
            if (scatterData == null) return;
            countInput.Value = scatterData.count;
            seedInput.Value = scatterData.seed;
            alignInput.Value = scatterData.alignToNormal;
        }

        void Rebuild()
        {
            Mesh mesh = meshInput.Value;
            if (mesh == null)
            {
                LogStateOnce("Mesh 未接続");
                points.Count = 0;
                return;
            }

            if (mesh != cachedMesh)
            {
                if (!TryCacheMesh(mesh))
                {
                    points.Count = 0;
                    return;
                }
            }

            // A mesh with no triangles still caches successfully with an empty area array, so it
            // ends here with an empty cloud.
            if (cumAreas == null || cumAreas.Length == 0)
            {
                points.Count = 0;
                return;
            }

            // A count of zero or less still yields one point.
            int count = Mathf.Clamp(countInput.Value, 1, MaxPoints);
            bool align = alignInput.Value;
            // A fresh generator seeded from the Seed input means the same mesh, count and seed
            // always give the same points.
            var rng = new Random(seedInput.Value);
            float total = cumAreas[cumAreas.Length - 1];

            points.EnsureCapacity(count);

            for (int i = 0; i < count; i++)
            {
                // Pick a triangle proportional to its area
                float r = (float)rng.NextDouble() * total;
                // BinarySearch returns the bitwise complement of the first larger entry when r
                // falls between sums. With cumAreas [2,5,6], r = 3.5 gives ~1, so triangle 1 is
                // chosen, and its share of the range is 5-2 = 3 out of 6.
                int tri = Array.BinarySearch(cumAreas, r);
                if (tri < 0) tri = ~tri;
                // Keeps the index in range if r lands at or past the last sum.
                tri = Mathf.Clamp(tri, 0, cumAreas.Length - 1);

                Vector3 a = verts[tris[tri * 3]];
                Vector3 b = verts[tris[tri * 3 + 1]];
                Vector3 c = verts[tris[tri * 3 + 2]];

                // Uniform barycentric sampling
                float su = Mathf.Sqrt((float)rng.NextDouble());
                float sv = (float)rng.NextDouble();
                float w0 = 1f - su;
                float w1 = su * (1f - sv);
                float w2 = su * sv;
                points.Positions[i] = a * w0 + b * w1 + c * w2;

                if (align)
                {
                    // Edge cross product gives the face normal, oriented by the triangle's
                    // winding. A degenerate triangle has a near-zero normal and falls back to no
                    // rotation.
                    Vector3 n = Vector3.Cross(b - a, c - a);
                    // Point cloud's own convention is "Up = normal"; convert the
                    // surface normal into the equivalent Euler rotation.
                    points.Rotations[i] = n.sqrMagnitude > 1e-12f
                        ? Quaternion.FromToRotation(Vector3.up, n.normalized).eulerAngles
                        : Vector3.zero;
                }
                else
                {
                    points.Rotations[i] = Vector3.zero;
                }

                points.Scales[i] = Vector3.one;
                points.Colors[i] = Vector4.one;
            }

            points.Count = count;
            LogStateOnce($"OK: {count} points on {mesh.name}");
        }

        // Reads mesh geometry (requires import setting Read/Write = enabled) and
        // precomputes cumulative triangle areas for area-weighted sampling.
        bool TryCacheMesh(Mesh mesh)
        {
            // If reading the geometry throws, the cache is reset and Rebuild outputs an empty
            // cloud.
            try
            {
                verts = mesh.vertices;
                tris = mesh.triangles;
            }
            catch (Exception)
            {
                LogStateOnce("Mesh '" + mesh.name + "' が読めない（isReadable=false）");
                cachedMesh = null;
                cumAreas = null;
                return false;
            }

            int triCount = tris.Length / 3;
            // The area array is reused when the triangle count is unchanged.
            if (cumAreas == null || cumAreas.Length != triCount)
                cumAreas = new float[triCount];

            float running = 0f;
            for (int t = 0; t < triCount; t++)
            {
                Vector3 a = verts[tris[t * 3]];
                Vector3 b = verts[tris[t * 3 + 1]];
                Vector3 c = verts[tris[t * 3 + 2]];
                // Half the cross-product magnitude is the triangle's area.
                running += Vector3.Cross(b - a, c - a).magnitude * 0.5f;
                cumAreas[t] = running;
            }
            cachedMesh = mesh;
            return true;
        }

        void LogStateOnce(string state)
        {
            if (state == lastStateLog) return;
            lastStateLog = state;
            Debug.Log($"[PointScatter] {state}");
        }

        public override void InitCustomUI()
        {
            previewContainer = NodePreviewUI.CreateContainer(this);
            GeneratedNode.AddContent(previewContainer);
        }

        /// <summary>
        /// Only redraws the preview when it exists and NodePreviewUI allows a tick this frame.
        /// </summary>
        void Update()
        {
            if (previewContainer == null || !NodePreviewUI.ShouldTick(this)) return;
            if (preview == null) preview = new MiniPreviewRenderer();
            preview.RenderPoints(points, 0.1f);
            NodePreviewUI.SetTexture(previewContainer, preview.Texture);
        }

        public override void RefreshFromData()
        {
            ApplyDataToWrappers();
        }

        protected override PolymorphicModuleData GetDerivedModuleData(PolymorphicModuleData md)
        {
            scatterData = (PointScatterModuleData)md;
            scatterData.count = countInput.Value;
            scatterData.seed = seedInput.Value;
            scatterData.alignToNormal = alignInput.Value;
            return scatterData;
        }

        protected override void OnModuleDestroy()
        {
            preview?.Dispose();
        }

        [Serializable]
        public class PointScatterModuleData : PolymorphicModuleData
        {
            public int count = 2000;
            public int seed = 1;
            public bool alignToNormal = true;
        }
    }
}
