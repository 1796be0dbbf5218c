/*
 * A graph node that turns a chosen primitive kind into a mesh and publishes it on its Mesh output.
 * Loading clamps the saved integer into the enum and writes it to currentKind. The subscription
 * made in SetupEvent maps every kind change to a mesh through GetMesh and pushes it downstream.
 * Saving copies the enum back into the data object. The dropdown in the UI drives the same
 * property. Update renders a spinning thumbnail of the current mesh, and destroy frees the preview
 * and the procedurally built torus.
 */
using System;
using Cysharp.Threading.Tasks;
using Newtonsoft.Json;
using SymeVex.Render3D;
using SymeVex.UIToolkit;
using UniRx;
using UnityEngine;
using UnityEngine.UIElements;

namespace SymeVex.ModularSystemV2
{
    // Emits a Mesh port from one of five built-in primitives or a procedural torus.
    // Torus isn't part of Unity's built-in primitive set — see GetTorusMesh below.
    [NodeCategory("3D", "Primitive", "Primitive mesh source", 10, "Primitive3D", false, null)]
    public class PrimitiveModule : Module
    {
        /// <summary>
        /// Saved data stores these as their ordinal ints, and the clamp to 0..5 assumes Torus stays
        /// last, so reordering or appending members changes what old saves mean.
        /// </summary>
        public enum PrimitiveKind
        {
            Cube,
            Sphere,
            Cylinder,
            Capsule,
            Quad,
            Torus,
        }

        [Serializable]
        public class PrimitiveModuleData : PolymorphicModuleData
        {
            public int primitiveKind;
        }

        [OutputPort("Mesh", "Mesh", 0)]
        public MeshOutput meshOutput = new MeshOutput();

        public ReactiveProperty<PrimitiveKind> currentKind = new ReactiveProperty<PrimitiveKind>(PrimitiveKind.Cube);

        [SerializeField]
        private PrimitiveModuleData primitiveData;

        private Mesh torusMesh;
        private Mesh currentMesh;
        private VisualElement previewContainer;
        private MiniPreviewRenderer preview;

        protected override PolymorphicModuleData OnInitializeDerivedModuleData(string id)
        {
            // primitiveKind starts at 0, which is Cube, matching currentKind's initial value.
            primitiveData = new PrimitiveModuleData
            {
                moduleType = ModuleType.Normal,
                moduleID = id
            };
            return primitiveData;
        }

        protected override bool TryLoadModuleData(PolymorphicModuleData baseData, string rawJson)
        {
            // On a failed cast both data fields and currentKind stay untouched.
            if (!PolymorphicModuleData.TryCast<PrimitiveModuleData>(baseData, rawJson, out var castedData))
                return false;

            primitiveData = castedData;
            // Points the base class's moduleData at the same object, so base and derived code
            // share one instance.
            moduleData = primitiveData;
            // Out-of-range saved values are pulled to the nearest member, so 9 becomes Torus and
            // -1 becomes Cube.
            currentKind.Value = (PrimitiveKind)Mathf.Clamp(primitiveData.primitiveKind, 0, 5);
            return true;
        }

        protected override void SetupEvent()
        {
            // UniRx's ReactiveProperty emits its current value on Subscribe, so the output gets a
            // mesh immediately, not only after the first change.
            currentKind.Subscribe(kind =>
            {
                currentMesh = GetMesh(kind);
                meshOutput.OnNext(currentMesh);
            }).AddTo(this);
        }

        public override void InitCustomUI()
        {
            var kindField = ModuleUIHelper.CreateEnumDropdown(currentKind, this);
            GeneratedNode.AddContent(kindField);

            previewContainer = NodePreviewUI.CreateContainer(this);
            GeneratedNode.AddContent(previewContainer);
        }

        private void Update()
        {
            // Does nothing until InitCustomUI has built the container.
            if (previewContainer == null || !NodePreviewUI.ShouldTick(this)) return;
            // The renderer is created lazily on the first tick that actually draws.
            preview ??= new MiniPreviewRenderer();
            // Slow spin so the shape's silhouette is readable at thumbnail size.
            preview.RenderMesh(currentMesh, null, Time.time * 30f);
            NodePreviewUI.SetTexture(previewContainer, preview.Texture);
        }

        private Mesh GetMesh(PrimitiveKind kind)
        {
            switch (kind)
            {
                case PrimitiveKind.Cube:
                    return BuiltinMeshUtil.Get("Cube.fbx", PrimitiveType.Cube);
                case PrimitiveKind.Sphere:
                    return BuiltinMeshUtil.Get("New-Sphere.fbx", PrimitiveType.Sphere);
                case PrimitiveKind.Cylinder:
                    return BuiltinMeshUtil.Get("New-Cylinder.fbx", PrimitiveType.Cylinder);
                case PrimitiveKind.Capsule:
                    return BuiltinMeshUtil.Get("New-Capsule.fbx", PrimitiveType.Capsule);
                case PrimitiveKind.Quad:
                    return BuiltinMeshUtil.Get("Quad.fbx", PrimitiveType.Quad);
                case PrimitiveKind.Torus:
                    return GetTorusMesh();
                default:
                    // Catches enum values outside the named members, such as a raw cast of an
                    // unclamped int.
                    return BuiltinMeshUtil.Get("Cube.fbx", PrimitiveType.Cube);
            }
        }

        // Torus is NOT part of Unity's built-in primitive set (only Cube, Sphere,
        // Capsule, Cylinder, Plane, Quad). So this one procedurally builds a
        // radius-0.5, tube-0.2 torus ring ("donut") centered at the origin, cached
        // after the first call.
        private Mesh GetTorusMesh()
        {
            if (torusMesh != null) return torusMesh;
            torusMesh = BuildTorus(radius: 0.5f, tube: 0.2f, segments: 32, sides: 16);
            return torusMesh;
        }

        /// <summary>
        /// Vertices form a (segments+1) by (sides+1) grid whose last row and column repeat the
        /// first, closing the seams. With the 32 and 16 used here that is 33*17=561 vertices and
        /// 32*16*6=3072 triangle indices.
        /// </summary>
        private static Mesh BuildTorus(float radius, float tube, int segments, int sides)
        {
            var mesh = new Mesh { name = "SR_Torus" };
            int vertCount = (segments + 1) * (sides + 1);
            var verts = new Vector3[vertCount];
            var normals = new Vector3[vertCount];
            var tris = new int[segments * sides * 6];

            for (int j = 0; j <= segments; j++)
            {
                float loopAngle = (float)j / segments * Mathf.PI * 2f;
                var loopPos = new Vector3(Mathf.Cos(loopAngle) * radius, 0f, Mathf.Sin(loopAngle) * radius);
                var loopNormal = loopPos.normalized;
                for (int i = 0; i <= sides; i++)
                {
                    float tubeAngle = (float)i / sides * Mathf.PI * 2f;
                    // Blends the outward ring direction with up by the tube angle. At i=0 the
                    // normal points straight out; at i=sides/4 it points up.
                    var normal = loopNormal * Mathf.Cos(tubeAngle) + Vector3.up * Mathf.Sin(tubeAngle);
                    int idx = j * (sides + 1) + i;
                    // For j=0 the ring point is (0.5,0,0). With i=0 this gives (0.7,0,0), and with
                    // i=4 of 16 it gives (0.5,0.2,0).
                    verts[idx] = loopPos + normal * tube;
                    normals[idx] = normal;
                }
            }

            int t = 0;
            for (int j = 0; j < segments; j++)
            {
                for (int i = 0; i < sides; i++)
                {
                    // a and b are the same tube position on this ring and on the next one.
                    int a = j * (sides + 1) + i;
                    int b = (j + 1) * (sides + 1) + i;
                    // Two triangles per grid cell, sharing the edge between a+1 and b.
                    tris[t++] = a;
                    tris[t++] = a + 1;
                    tris[t++] = b;
                    tris[t++] = b;
                    tris[t++] = a + 1;
                    tris[t++] = b + 1;
                }
            }

            // Vertices are assigned before triangles so every index is valid when triangles are
            // set. Normals are the analytic ones from above, not recalculated.
            mesh.vertices = verts;
            mesh.normals = normals;
            mesh.triangles = tris;
            mesh.RecalculateBounds();
            return mesh;
        }

        public override void RefreshFromData()
        {
            if (primitiveData == null) return;
            // Setting the same kind again does not re-emit, because ReactiveProperty only notifies
            // on a changed value.
            currentKind.Value = (PrimitiveKind)Mathf.Clamp(primitiveData.primitiveKind, 0, 5);
        }

        protected override PolymorphicModuleData GetDerivedModuleData(PolymorphicModuleData md)
        {
            // Throws InvalidCastException if md is not a PrimitiveModuleData.
            primitiveData = (PrimitiveModuleData)md;
            primitiveData.primitiveKind = (int)currentKind.Value;
            return primitiveData;
        }

        protected override void OnModuleDestroy()
        {
            preview?.Dispose();
            // Only the torus is destroyed; meshes from BuiltinMeshUtil are not owned by this
            // module.
            if (torusMesh != null) UnityEngine.Object.Destroy(torusMesh);
        }
    }
}
