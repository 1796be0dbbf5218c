/*
 * Redraws a source texture onto a cols×rows grid mesh whose vertex positions come from a point
 * cloud, so 2×2 pins the four corners and larger grids warp freely. Update clamps each side of the
 * grid to 2..64 and rebuilds UVs and triangles only when the size changes. It then scales each
 * point into output pixels and draws the mesh through an orthographic command buffer. With too few
 * points it copies the source through unwarped, and a status label reports which case ran. Column,
 * row, size and flip values live on the input ports and are copied to and from the saved data.
 */
using System;
using Newtonsoft.Json;
using UniRx;
using Cysharp.Threading.Tasks;
using SymeVex.Render3D;
using SymeVex.UIToolkit;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.UIElements;

namespace SymeVex.ModularSystemV2
{
    /// <summary>
    /// Warps a texture with a cols×rows grid whose vertices are each taken
    /// from a PointCloud input — 2×2 is a 4-corner pin warp, larger grids
    /// are a free mesh warp.
    /// </summary>
    [NodeCategory("Fx", "Mesh Warp", "Warp a texture with a point-cloud grid as control points (2x2 = corner pin)", 45, "MeshWarp")]
    public class MeshWarpModule : Module
    {
        [Serializable]
        public class MeshWarpModuleData : PolymorphicModuleData
        {
            public bool flipV;
            public int columns = 2;
            public int rows = 2;
            /// <summary>
            /// Width in point units that maps onto the full output width; see the scaling in
            /// Update.
            /// </summary>
            public float size = 1.5f;
        }

        [SerializeField] private MeshWarpModuleData data;

        [InputPort("Source", "Render Texture", 0)]
        public RenderTextureInput sourceInput = new RenderTextureInput();
        [InputPort("Points", "PointCloud", 1)]
        public PointCloudInput pointsInput = new PointCloudInput();
        [InputPort("Columns", "Columns", 2)]
        public IntInput columnsInput = new IntInput(true);
        [InputPort("Rows", "Rows", 3)]
        public IntInput rowsInput = new IntInput(true);
        [InputPort("Size", "Size", 4)]
        public FloatInput sizeInput = new FloatInput(true);
        [InputPort("Flip V", "FlipV", 5)]
        public BoolInput flipVInput = new BoolInput(true);

        [OutputPort("Out", "Out", 0)]
        public RenderTextureOutput output = new RenderTextureOutput();

        private const string ShaderName = "SymeVex/MeshWarp";
        /// <summary>
        /// With both sides clamped to 64, the grid tops out at 64 × 64 = 4096 vertices.
        /// </summary>
        private const int MaxVertices = 4096;

        private Material material;
        private CommandBuffer cmd;
        private Mesh mesh;
        private RenderTexture outputTexture;
        /// <summary>
        /// Sized by EnsureTopology to exactly cols×rows; each frame only the positions are
        /// rewritten.
        /// </summary>
        private Vector3[] vertices = Array.Empty<Vector3>();
        private Vector2[] uvs = Array.Empty<Vector2>();
        private int[] triangles = Array.Empty<int>();
        /// <summary>
        /// Both start at 0, which no clamped size equals, so the first EnsureTopology call always
        /// builds.
        /// </summary>
        private int builtCols;
        private int builtRows;
        private Label statusLabel;

        protected override PolymorphicModuleData OnInitializeDerivedModuleData(string id)
        {
            data = new MeshWarpModuleData { moduleType = ModuleType.Normal, moduleID = id };
            Apply(data);
            return data;
        }

        protected override bool TryLoadModuleData(PolymorphicModuleData baseData, string rawJson)
        {
            MeshWarpModuleData loaded;
            if (!PolymorphicModuleData.TryCast(baseData, rawJson, out loaded)) return false;
            data = loaded;
            Apply(data);
            moduleData = data;
            return true;
        }

        private void Apply(MeshWarpModuleData value)
        {
            // Saved values are written into the port values, which Update reads.
            columnsInput.Value = value.columns;
            rowsInput.Value = value.rows;
            sizeInput.Value = value.size;
            flipVInput.Value = value.flipV;
        }

        protected override void SetupEvent()
        {
            Shader shader = Shader.Find(ShaderName);
            if (shader == null)
            {
                Debug.LogError($"[MeshWarp] Shader '{ShaderName}' が見つからない（Resources 配下に無い／ビルドから外れた）");
                // Returning here leaves material, cmd and mesh null, so Update exits at once and
                // nothing is drawn.
                return;
            }

            material = new Material(shader);
            cmd = new CommandBuffer { name = "MeshWarp" };
            mesh = new Mesh { name = "MeshWarp Grid" };

            sourceInput.OnDisconnect.Subscribe(_ => ClearOutput()).AddTo(this);
        }

        private void Update()
        {
            if (material == null) return;

            RenderTexture source = sourceInput.Value;
            PointCloud points = pointsInput.Value;

            if (source == null)
            {
                ClearOutput();
                SetStatus("Source なし");
                return;
            }

            // The output matches the source resolution and is recreated only when that resolution
            // changes.
            EnsureOutput(source.width, source.height);

            int cols = Mathf.Clamp(columnsInput.Value, 2, 64);
            int rows = Mathf.Clamp(rowsInput.Value, 2, 64);
            int vertexCount = cols * rows;

            // Points are consumed in row-major order, so a 3×2 grid needs at least 6 points, and
            // any extra points are ignored.
            if (points == null || points.Count < vertexCount || vertexCount > MaxVertices)
            {
                // No control points yet — pass through unwarped.
                Graphics.Blit(source, outputTexture);
                SetStatus(points == null ? "Points なし" : $"点が足りない {points.Count}/{vertexCount}");
                return;
            }

            EnsureTopology(cols, rows);

            float size = Mathf.Max(0.01f, sizeInput.Value);
            // Pixels per point unit: a width of 1920 and size 1.5 give 1280, so x = ±0.75 lands on
            // the left and right edges (±960), and with a height of 1080, y = ±0.421875 reaches
            // the top and bottom.
            float unitsPerPixel = outputTexture.width / size;
            for (int i = 0; i < vertexCount; i++)
            {
                Vector3 p = points.Positions[i];
                // Point positions → pixel units of an orthographic frame
                // centered on the output, scaled by width / size.
                vertices[i] = new Vector3(p.x * unitsPerPixel, p.y * unitsPerPixel, 0f);
            }

            // Only the first vertexCount entries are uploaded; RecalculateBounds keeps the bounds
            // matching the moved vertices.
            mesh.SetVertices(vertices, 0, vertexCount);
            mesh.RecalculateBounds();

            material.SetTexture("_MainTex", source);
            material.SetFloat("_FlipV", flipVInput.Value ? 1f : 0f);

            cmd.Clear();
            cmd.SetRenderTarget(outputTexture);
            // Only colour is cleared, to transparent, so areas the warped mesh does not cover stay
            // empty.
            cmd.ClearRenderTarget(false, true, Color.clear);
            float halfW = outputTexture.width * 0.5f;
            float halfH = outputTexture.height * 0.5f;
            // The view is identity and the projection is an orthographic box in pixels centred on
            // the texture, matching the vertex scaling above; GetGPUProjectionMatrix adapts it to
            // the graphics API's clip-space conventions.
            cmd.SetViewProjectionMatrices(
                Matrix4x4.identity,
                GL.GetGPUProjectionMatrix(Matrix4x4.Ortho(-halfW, halfW, -halfH, halfH, -1f, 1f), false));
            cmd.DrawMesh(mesh, Matrix4x4.identity, material, 0, 0);
            // Runs immediately, so the output is filled within this Update.
            Graphics.ExecuteCommandBuffer(cmd);

            SetStatus($"{cols}x{rows}");
        }

        private void EnsureTopology(int cols, int rows)
        {
            if (builtCols == cols && builtRows == rows) return;

            builtCols = cols;
            builtRows = rows;

            int vertexCount = cols * rows;
            vertices = new Vector3[vertexCount];
            uvs = new Vector2[vertexCount];
            for (int y = 0; y < rows; y++)
            {
                for (int x = 0; x < cols; x++)
                {
                    // Grid vertex (0,0) samples UV (0,0) and vertex (cols-1, rows-1) samples
                    // (1,1); with cols = 3, the u values are 0, 0.5 and 1.
                    uvs[y * cols + x] = new Vector2((float)x / (cols - 1), (float)y / (rows - 1));
                }
            }

            // Each cell is two triangles of three indices each, so a 3×2 grid has 2 cells and 12
            // indices.
            triangles = new int[(cols - 1) * (rows - 1) * 6];
            int t = 0;
            for (int y = 0; y < rows - 1; y++)
            {
                for (int x = 0; x < cols - 1; x++)
                {
                    int i0 = y * cols + x;
                    int i1 = i0 + 1;
                    int i2 = i0 + cols;
                    int i3 = i2 + 1;
                    // Each cell is split into (i0, i2, i1) and (i1, i2, i3), where i2 and i3 sit
                    // on the next row.
                    triangles[t++] = i0;
                    triangles[t++] = i2;
                    triangles[t++] = i1;
                    triangles[t++] = i1;
                    triangles[t++] = i2;
                    triangles[t++] = i3;
                }
            }

            // Clearing first keeps the new arrays from being checked against the previous vertex
            // count when the grid shrinks.
            mesh.Clear();
            mesh.vertices = vertices;
            mesh.uv = uvs;
            mesh.triangles = triangles;
        }

        private void EnsureOutput(int width, int height)
        {
            if (outputTexture != null && outputTexture.width == width && outputTexture.height == height)
            {
                return;
            }

            ReleaseOutput();
            outputTexture = new RenderTexture(width, height, 0, RenderTextureFormat.ARGB32)
            {
                name = "MeshWarpRT",
            };
            outputTexture.Create();
            ClearOutput();
            output.OnNext(outputTexture);
        }

        private void ClearOutput()
        {
            if (outputTexture == null) return;

            RenderTexture prev = RenderTexture.active;
            RenderTexture.active = outputTexture;
            // Cleared to transparent, unlike the pass-through and draw paths, which fill the
            // texture.
            GL.Clear(true, true, Color.clear);
            RenderTexture.active = prev;
        }

        private void ReleaseOutput()
        {
            if (outputTexture == null) return;
            outputTexture.Release();
            UnityEngine.Object.Destroy(outputTexture);
            outputTexture = null;
        }

        private void SetStatus(string message)
        {
            // The label exists only after InitCustomUI, so status updates before then are dropped.
            if (statusLabel != null) statusLabel.text = message;
        }

        public override void InitCustomUI()
        {
            VisualElement container = new VisualElement();
            container.AddToClassList("non-draggable-node-ui");

            statusLabel = new Label("");
            statusLabel.style.fontSize = 9;
            container.Add(statusLabel);

            // The lambda reads the field on each call, so the preview follows a recreated output
            // texture.
            container.Add(ModuleUIHelper.CreateTexturePreview(() => outputTexture));

            GeneratedNode.AddContent(container);
        }

        public override void RefreshFromData()
        {
            Apply(data);
        }

        protected override PolymorphicModuleData GetDerivedModuleData(PolymorphicModuleData md)
        {
            data = (MeshWarpModuleData)md;
            // Raw port values are saved; the 2..64 clamp and the 0.01 minimum size are applied
            // only in Update.
            data.columns = columnsInput.Value;
            data.rows = rowsInput.Value;
            data.size = sizeInput.Value;
            data.flipV = flipVInput.Value;
            return data;
        }

        protected override void OnModuleDestroy()
        {
            ReleaseOutput();
            // cmd is null when the shader was not found.
            cmd?.Release();
            if (mesh != null) Destroy(mesh);
            if (material != null) Destroy(material);
            sourceInput.Dispose();
        }
    }
}
