/*
 * Draws node mini previews into a lazily created 192x108 render texture by recording a command
 * buffer and executing it at once. Each render call computes framing bounds, then Begin clears the
 * target and sets the camera, culling and light globals. Push queues instances, and End flushes
 * and executes. Push groups consecutive instances that share a mesh and material into chunks of up
 * to 1023, which Flush draws with one DrawMeshInstanced call. The command buffer, property block
 * and chunk arrays are shared, so Begin, Push and End must run in that order for one render at a
 * time.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace SymeVex.Render3D
{
    /// <summary>共有CommandBufferで192x108のミニプレビューへ1パス描画するレンダラー。</summary>
    public class MiniPreviewRenderer : System.IDisposable
    {
        private static readonly int InstanceColorId = Shader.PropertyToID("_InstanceColor");

        private static readonly int InstanceTimeOffsetId = Shader.PropertyToID("_InstanceTimeOffset");

        private static readonly int InstanceIndexId = Shader.PropertyToID("_InstanceIndex");

        private static readonly int LightCountId = Shader.PropertyToID("_SR_LightCount");

        private static readonly int LightPosId = Shader.PropertyToID("_SR_LightPos");

        private static readonly int LightColorId = Shader.PropertyToID("_SR_LightColor");

        private static readonly int LightParamsId = Shader.PropertyToID("_SR_LightParams");

        private static readonly int AmbientId = Shader.PropertyToID("_SR_Ambient");

        private static readonly int CameraPosId = Shader.PropertyToID("_SR_CameraPos");

        private static readonly int FogParamsId = Shader.PropertyToID("_SR_FogParams");

        private static readonly int CameraRightId = Shader.PropertyToID("_SR_CameraRight");

        private static readonly int CameraUpId = Shader.PropertyToID("_SR_CameraUp");

        /// <summary>
        /// 1023 is the instance limit of a single DrawMeshInstanced call, so each flush fits in one
        /// call.
        /// </summary>
        private const int ChunkSize = 1023;

        private RenderTexture rt;

        private CommandBuffer cmd;

        private MaterialPropertyBlock propertyBlock;

        private Material fallbackMaterial;

        /// <summary>
        /// Read in Begin so that End can restore it after drawing with the flipped setting.
        /// </summary>
        private bool previousInvertCulling;

        private int chunkFill;

        private Mesh chunkMesh;

        private Material chunkMaterial;

        /// <summary>
        /// Allocated once at full chunk size; only the first chunkFill entries belong to the
        /// current draw.
        /// </summary>
        private readonly Matrix4x4[] chunkMatrices = new Matrix4x4[ChunkSize];

        private readonly Vector4[] chunkColors = new Vector4[ChunkSize];

        private readonly float[] chunkTimeOffsets = new float[ChunkSize];

        private readonly float[] chunkInstanceIndices = new float[ChunkSize];

        /// <summary>
        /// Per-item cap used to derive strides, so very large inputs are thinned rather than drawn
        /// in full.
        /// </summary>
        private const int MaxPreviewInstances = 4096;

        /// <summary>
        /// All eight slots are always passed, because Unity fixes a global array's size the first
        /// time it is set.
        /// </summary>
        private readonly Vector4[] lightPos = new Vector4[8];

        private readonly Vector4[] lightColor = new Vector4[8];

        private readonly Vector4[] lightParams = new Vector4[8];

        public RenderTexture Texture
        {
            get
            {
                // Resources are created here so a UI can bind the texture before any render call
                // has run.
                EnsureResources();
                return rt;
            }
        }

        private void EnsureResources()
        {
            if (rt == null)
            {
                // The size matches NodePreviewUI.Width and Height, which Begin uses for the
                // projection aspect; the 16-bit depth buffer serves the depth test.
                rt = new RenderTexture(192, 108, 16, RenderTextureFormat.ARGB32) { name = "SR_MiniPreview" };
                rt.Create();
            }

            if (cmd == null)
            {
                cmd = new CommandBuffer { name = "SR_MiniPreview" };
            }

            if (propertyBlock == null)
            {
                propertyBlock = new MaterialPropertyBlock();
            }

            // Created only while null, so a missing SRLit shader is looked up again on the next
            // call.
            if (fallbackMaterial == null)
            {
                fallbackMaterial = BuiltinMeshUtil.CreateDefaultLitMaterial();
            }
        }

        public void RenderPoints(PointCloud points, float instanceScale)
        {
            if (points == null || points.Count == 0)
            {
                // With nothing to draw, the target is cleared instead of keeping the previous
                // image.
                Clear();
                return;
            }

            EnsureResources();
            if (fallbackMaterial == null)
            {
                return;
            }

            Bounds bounds = new Bounds(points.Positions[0], Vector3.zero);
            // Bounds use about 1024 samples: 10000 points give a stride of 9, so every ninth
            // position is encapsulated.
            int boundsStride = Mathf.Max(1, points.Count / 1024);
            for (int i = 0; i < points.Count; i += boundsStride)
            {
                bounds.Encapsulate(points.Positions[i]);
            }

            Begin(bounds);
            Mesh cubeMesh = BuiltinMeshUtil.Cube();
            // Instances are thinned to about 4096: 10000 points give ceil(10000 / 4096) = 3,
            // pushing indices 0, 3, 6 and so on, 3334 cubes in all. Counts of 4096 or fewer give a
            // stride of 1.
            int stride = Mathf.Max(1, Mathf.CeilToInt(points.Count / (float)MaxPreviewInstances));
            for (int i = 0; i < points.Count; i += stride)
            {
                Vector4 color = points.Colors[i];
                if (points.HasWeight)
                {
                    // Weight scales RGB only and maps into 0.15..1, so a weight of 0 still leaves
                    // 15 percent brightness; alpha is unchanged.
                    float w = 0.15f + (0.85f * Mathf.Clamp01(points.Weight[i]));
                    color = new Vector4(color.x * w, color.y * w, color.z * w, color.w);
                }

                Push(cubeMesh, fallbackMaterial, Matrix4x4.TRS(points.Positions[i], Quaternion.Euler(points.Rotations[i]), points.Scales[i] * instanceScale), color);
            }

            End();
        }

        /// <summary>カメラ固定+ターンテーブルY回転でメッシュ全体を描く。</summary>
        public void RenderMesh(Mesh mesh, Material material, float turntableDegrees)
        {
            if (mesh == null)
            {
                Clear();
                return;
            }

            EnsureResources();
            // Instancing is switched on in the material actually used, which can be the caller's
            // own, because drawing goes through DrawMeshInstanced.
            Material mat = material != null ? material : fallbackMaterial;
            if (mat == null)
            {
                return;
            }

            if (!mat.enableInstancing)
            {
                mat.enableInstancing = true;
            }

            Quaternion turntable = Quaternion.Euler(0f, turntableDegrees, 0f);
            // The framing box is centred on the origin, where the mesh is drawn, with a 20 percent
            // margin; it ignores the turntable angle, so the camera stays fixed while the mesh
            // turns.
            Bounds bounds = new Bounds(Vector3.zero, mesh.bounds.size * 1.2f);
            Begin(bounds);
            Push(mesh, mat, Matrix4x4.TRS(Vector3.zero, turntable, Vector3.one), Vector4.one);
            End();
        }

        /// <summary>複合描画: DrawItem列を1パスへ合成する。</summary>
        public void RenderItems(List<DrawItem> items)
        {
            EnsureResources();
            bool boundsValid = false;
            Bounds combined = default;

            foreach (DrawItem item in items)
            {
                // Items with no matrices are left out of bounds; the draw pass below skips them
                // too.
                if (item == null || item.Count == 0 || item.Matrices == null)
                {
                    continue;
                }

                // Each item is sampled at about 512 instances for bounds; for example, 2000
                // instances give a stride of 3.
                int boundsStride = Mathf.Max(1, item.Count / 512);
                Bounds unitBounds = item.Mesh != null ? item.Mesh.bounds : new Bounds(Vector3.zero, Vector3.zero);
                for (int i = 0; i < item.Count; i += boundsStride)
                {
                    Matrix4x4 matrix = item.Matrices[i];
                    Vector3 center = matrix.MultiplyPoint3x4(unitBounds.center);
                    Vector3 scale = matrix.lossyScale;
                    Vector3 half = Vector3.Scale(unitBounds.extents, new Vector3(Mathf.Abs(scale.x), Mathf.Abs(scale.y), Mathf.Abs(scale.z)));
                    // Each sample becomes a cube whose side is the diagonal of the scaled extents,
                    // large enough to hold the mesh however the matrix rotates it.
                    Bounds instanceBounds = new Bounds(center, Vector3.one * (half.magnitude * 2f));
                    if (!boundsValid)
                    {
                        combined = instanceBounds;
                        boundsValid = true;
                    }
                    else
                    {
                        combined.Encapsulate(instanceBounds);
                    }
                }
            }

            // With no sampled instance, the preview is cleared rather than framed on empty bounds.
            if (!boundsValid)
            {
                Clear();
                return;
            }

            Begin(combined);
            int remainingBudget = MaxPreviewInstances;
            foreach (DrawItem item in items)
            {
                if (item == null || item.Count == 0 || item.Mesh == null || item.Matrices == null)
                {
                    continue;
                }

                // Items without their own material use the SRLit fallback; the item is skipped
                // when both are missing.
                Material material = item.Material != null ? item.Material : fallbackMaterial;
                if (material == null)
                {
                    continue;
                }

                // Each item is thinned against the 4096 budget: 5000 instances give a stride of 2
                // and 2500 pushes.
                int stride = Mathf.Max(1, Mathf.CeilToInt(item.Count / (float)remainingBudget));
                for (int i = 0; i < item.Count; i += stride)
                {
                    // Colors and time offsets are optional and may be shorter than Count; missing
                    // entries become white and 0. The source index i is passed, so thinned
                    // instances keep their original index.
                    Push(item.Mesh, material, item.Matrices[i], item.Colors != null && item.Colors.Length > i ? item.Colors[i] : Vector4.one, item.TimeOffset != null && item.TimeOffset.Length > i ? item.TimeOffset[i] : 0f, i);
                }
            }

            End();
        }

        /// <summary>XY正射影カメラでチェッカー板+UV線を描く。</summary>
        public void RenderUVLayout(Mesh uvLines, Material checker)
        {
            EnsureResources();
            if (fallbackMaterial == null)
            {
                return;
            }

            // Framing always covers the 0..1 UV square and grows to include any UV lines outside
            // it.
            Vector2 min = new Vector2(0f, 0f);
            Vector2 max = new Vector2(1f, 1f);
            if (uvLines != null && uvLines.vertexCount > 0)
            {
                Bounds b = uvLines.bounds;
                min = Vector2.Min(min, new Vector2(b.min.x, b.min.y));
                max = Vector2.Max(max, new Vector2(b.max.x, b.max.y));
            }

            Vector2 center = (min + max) * 0.5f;
            float aspect = NodePreviewUI.Width / (float)NodePreviewUI.Height;
            float halfH = (max.y - min.y) * 0.5f;
            // Width is divided by the aspect so that both extents fit. For the 0..1 square, halfH
            // is 0.5 and halfW is 0.5 / (192 / 108), about 0.28. With the 10 percent margin this
            // gives 0.55, which is also the floor below.
            float halfW = ((max.x - min.x) * 0.5f) / aspect;
            float orthoSize = Mathf.Max(halfH, halfW) * 1.1f;

            CameraData cam = new CameraData
            {
                Position = new Vector3(center.x, center.y, -10f),
                Rotation = Quaternion.identity,
                Fov = 60f,
                Near = 0.1f,
                Far = 100f,
                Orthographic = true,
                OrthoSize = Mathf.Max(orthoSize, 0.55f),
            };

            // The camera at z -10 looks along +Z, and the light is given that same direction.
            Begin(cam, Vector3.forward);
            Material checkerMat = checker != null ? checker : fallbackMaterial;

            if (!checkerMat.enableInstancing)
            { checkerMat.enableInstancing = true; }

            // The built-in quad is a unit square centred on its origin, so moving it to (0.5, 0.5)
            // covers UV 0..1. z 0.01 places it slightly farther from the camera than z 0.
            Push(BuiltinMeshUtil.Get("Quad.fbx", PrimitiveType.Quad), checkerMat, Matrix4x4.TRS(new Vector3(0.5f, 0.5f, 0.01f), Quaternion.identity, Vector3.one), new Vector4(0.35f, 0.35f, 0.35f, 1f));
            if (uvLines != null && uvLines.vertexCount > 0)
            {
                if (!fallbackMaterial.enableInstancing)
                { fallbackMaterial.enableInstancing = true; }

                Push(uvLines, fallbackMaterial, Matrix4x4.identity, new Vector4(0.2f, 0.9f, 1f, 1f));
            }

            End();
        }

        public void Clear()
        {
            // Before the first render there is no texture, and Clear does not create one.
            if (rt == null)
            {
                return;
            }

            EnsureResources();
            cmd.Clear();
            cmd.SetRenderTarget(rt);
            // Depth is cleared to the far value, given as 1 because the engine remaps it for reversed-Z.
            cmd.ClearRenderTarget(true, true, new Color(0.05f, 0.05f, 0.06f), 1f);
            Graphics.ExecuteCommandBuffer(cmd);
        }

        private void Begin(Bounds bounds)
        {
            // The camera sits 2.6 radii back along a fixed view direction: a radius of 2 puts it
            // 5.2 units from the centre, with near 0.1 and far 40. The 0.5 floor keeps
            // single-point bounds visible.
            float radius = Mathf.Max(0.5f, bounds.extents.magnitude);
            Vector3 viewDir = (Quaternion.Euler(22f, -32f, 0f) * Vector3.forward).normalized;
            Vector3 pos = bounds.center - (viewDir * (radius * 2.6f));
            Quaternion rot = Quaternion.LookRotation(viewDir);
            CameraData cam = new CameraData
            {
                Position = pos,
                Rotation = rot,
                Fov = 35f,
                Near = Mathf.Max(0.01f, radius * 0.05f),
                Far = radius * 20f,
            };
            Begin(cam, viewDir);
        }

        private void Begin(CameraData cam, Vector3 lightDirection)
        {
            cmd.Clear();
            cmd.SetRenderTarget(rt);
            cmd.ClearRenderTarget(true, true, new Color(0.05f, 0.05f, 0.06f), 1f);
            // GetGPUProjectionMatrix with renderIntoTexture true flips Y on platforms whose UV
            // origin is at the top. That flip reverses triangle winding, hence the culling
            // inversion XORed with graphicsUVStartsAtTop below.
            cmd.SetViewProjectionMatrices(cam.GetViewMatrix(), GL.GetGPUProjectionMatrix(cam.GetProjectionMatrix(NodePreviewUI.Width / (float)NodePreviewUI.Height), true));
            previousInvertCulling = GL.invertCulling;
            cmd.SetInvertCulling(previousInvertCulling ^ SystemInfo.graphicsUVStartsAtTop);
            cmd.SetGlobalVector(CameraPosId, cam.Position);
            cmd.SetGlobalVector(CameraRightId, cam.Rotation * Vector3.right);
            cmd.SetGlobalVector(CameraUpId, cam.Rotation * Vector3.up);

            // 視線方向の平行光1灯のみ使用し、残りの枠はゼロ埋めする。
            lightPos[0] = new Vector4(lightDirection.x, lightDirection.y, lightDirection.z, 0f);
            lightColor[0] = new Vector4(1f, 1f, 1f, 1f);
            lightParams[0] = new Vector4(1f, 0f, 0f, 0f);
            for (int i = 1; i < 8; i++)
            {
                lightPos[i] = Vector4.zero;
                lightColor[i] = Vector4.zero;
                lightParams[i] = new Vector4(1f, 0f, 0f, 0f);
            }

            cmd.SetGlobalInt(LightCountId, 1);
            cmd.SetGlobalVectorArray(LightPosId, lightPos);
            cmd.SetGlobalVectorArray(LightColorId, lightColor);
            cmd.SetGlobalVectorArray(LightParamsId, lightParams);
            cmd.SetGlobalVector(AmbientId, new Color(0.12f, 0.12f, 0.14f));
            cmd.SetGlobalVector(FogParamsId, new Vector4(1000000f, 2000000f, 0f, 0f));
            // The chunk is reset so that the first Push after Begin never flushes leftovers from
            // an earlier render.
            chunkFill = 0;
            chunkMesh = null;
            chunkMaterial = null;
        }

        private void Push(Mesh mesh, Material material, Matrix4x4 matrix, Vector4 color, float timeOffset = 0f, int instanceIndex = 0)
        {
            // A pending chunk is flushed when the mesh or material changes or all 1023 slots are
            // used. The flush must come before chunkMesh and chunkMaterial are overwritten below.
            if (chunkFill > 0 && (mesh != chunkMesh || material != chunkMaterial || chunkFill >= ChunkSize))
            {
                Flush();
            }

            chunkMesh = mesh;
            chunkMaterial = material;
            chunkMatrices[chunkFill] = matrix;
            chunkColors[chunkFill] = color;
            chunkTimeOffsets[chunkFill] = timeOffset;
            chunkInstanceIndices[chunkFill] = instanceIndex;
            chunkFill++;
        }

        private void Flush()
        {
            if (chunkFill == 0 || chunkMesh == null || chunkMaterial == null)
            {
                return;
            }

            // Full-length arrays are set each time so the block's arrays keep one size. Entries
            // past chunkFill are stale, and the instance count leaves them out of the draw.
            propertyBlock.Clear();
            propertyBlock.SetVectorArray(InstanceColorId, chunkColors);
            propertyBlock.SetFloatArray(InstanceTimeOffsetId, chunkTimeOffsets);
            propertyBlock.SetFloatArray(InstanceIndexId, chunkInstanceIndices);
            // Only submesh 0 is drawn, and pass index -1 runs every pass of the shader.
            cmd.DrawMeshInstanced(chunkMesh, 0, chunkMaterial, -1, chunkMatrices, chunkFill, propertyBlock);
            chunkFill = 0;
        }

        private void End()
        {
            Flush();
            // The last partial chunk is flushed and culling restored before the buffer executes,
            // so no queued instance is lost.
            cmd.SetInvertCulling(previousInvertCulling);
            Graphics.ExecuteCommandBuffer(cmd);
        }

        public void Dispose()
        {
            // Fields are nulled after release so that a later EnsureResources rebuilds them
            // instead of using released objects.
            cmd?.Release();
            cmd = null;
            if (rt != null)
            {
                rt.Release();
                Object.Destroy(rt);
                rt = null;
            }

            if (fallbackMaterial != null)
            {
                Object.Destroy(fallbackMaterial);
                fallbackMaterial = null;
            }
        }
    }
}
