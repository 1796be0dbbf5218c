/*
 * Draws the incoming path each frame into a render texture sized from the global settings, with
 * each polyline segment drawn as one rotated and scaled quad instance. Update reads the path,
 * color and width inputs, records a clear, an orthographic projection and batched instanced draws
 * into one command buffer, and runs it immediately. Instance matrices build up in a fixed array
 * and are drawn 1023 at a time by Push and Flush. SetupEvent must create the material and command
 * buffer before Update draws anything. The saved color and width move between strokeData and the
 * input ports in both directions, with width clamped to MaxWidth.
 */
using System;
using Cysharp.Threading.Tasks;
using Newtonsoft.Json;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.UIElements;
using SymeVex.UIToolkit;
using SymeVex.Render3D;

using static SymeVex.UIToolkit.ModuleUIHelper;

namespace SymeVex.ModularSystemV2
{
    [NodeCategory("Path", "Stroke Render", "Draw a Path into a render texture", 1, "StrokeRender", false, null)]
    public class StrokeRenderModule : Module
    {
        // 共有シェーダ（Resources/SRShape2D）で、ストロークの各区間をインスタンス描画する。
        // 投影は ortho 0..aspect × 0..1（aspect は出力テクスチャから算出）。
        // 1 回の描画あたりのインスタンス数は最大 1023。
        private const int ChunkSize = 1023;

        // 1 フレームの区間上限（同時描画数のコスト保護）。
        public const int MaxSegments = 16384;

        // ストローク幅の上限クランプ。
        private const float MaxWidth = 0.05f;

        // シェーダの図形はサイズの 90% を占める。
        private const float ShapeFillRatio = 0.9f;

        /// <summary>
        /// Shader property IDs are looked up once and shared by all instances.
        /// </summary>
        private static readonly int InstanceColorId = Shader.PropertyToID("_InstanceColor");
        private static readonly int ShapeColorId = Shader.PropertyToID("_ShapeColor");
        private static readonly int ShapeId = Shader.PropertyToID("_Shape");
        private static readonly int StrokeId = Shader.PropertyToID("_Stroke");
        private static readonly int SoftId = Shader.PropertyToID("_Soft");

        [Serializable]
        public class StrokeRenderModuleData : PolymorphicModuleData
        {
            public Color strokeColor = Color.white;
            /// <summary>
            /// The default width is in projection units, where the output height spans 0..1.
            /// </summary>
            public float width = 0.005f;
        }

        [SerializeField]
        private StrokeRenderModuleData strokeData;

        [InputPort("Path", "Path", 0)]
        public PathInput pathInput = new PathInput();

        [InputPort("Color", "StrokeColor", 1)]
        public ColorInput strokeColorInput = new ColorInput(true);

        [InputPort("Width", "Width", 2)]
        public FloatInput widthInput = new FloatInput(true);

        [OutputPort("Out", "Out", 0)]
        public RenderTextureOutput output = new RenderTextureOutput();

        /// <summary>
        /// Stays null if the shader is missing, which turns Update into a no-op.
        /// </summary>
        private Material material;
        private CommandBuffer cmd;
        private MaterialPropertyBlock propertyBlock;
        private RenderTexture outputTexture;
        private Mesh quad;

        // 描画対象がない状態で一度クリアした後は、描画対象が戻るまで再描画しない。
        private bool needsRedraw = true;

        /// <summary>
        /// Number of matrices in chunkMatrices that have not yet been drawn.
        /// </summary>
        private int chunkFill;
        private readonly Matrix4x4[] chunkMatrices = new Matrix4x4[ChunkSize];
        /// <summary>
        /// Filled with white once in SetupEvent and never changed.
        /// </summary>
        private readonly Vector4[] chunkColors = new Vector4[ChunkSize];

        protected override PolymorphicModuleData OnInitializeDerivedModuleData(string id)
        {
            // New data starts from the class defaults, which are then pushed into the input ports.
            strokeData = new StrokeRenderModuleData
            {
                moduleType = ModuleType.Normal,
                moduleID = id
            };
            ApplyDataToWrappers();
            return strokeData;
        }

        protected override bool TryLoadModuleData(PolymorphicModuleData baseData, string rawJson)
        {
            // If the cast fails, the method returns false and the current data is left unchanged.
            if (!PolymorphicModuleData.TryCast(baseData, rawJson, out StrokeRenderModuleData loaded)) return false;
            strokeData = loaded;
            // moduleData is updated as well, so the base class refers to the same loaded object.
            moduleData = strokeData;
            ApplyDataToWrappers();
            return true;
        }

        private void ApplyDataToWrappers()
        {
            if (strokeData == null) return;
            strokeColorInput.Value = strokeData.strokeColor;
            // For example, a stored width of 0.2 becomes 0.05.
            widthInput.Value = Mathf.Clamp(strokeData.width, 0f, MaxWidth);
        }

        protected override void SetupEvent()
        {
            Shader shader = Resources.Load<Shader>("SRShape2D");
            if (shader == null)
            {
                Debug.LogError("[StrokeRender] Resources/SRShape2D shader was not found.");
            }
            else
            {
                material = new Material(shader)
                {
                    name = "Stroke Render (Runtime)",
                    enableInstancing = true
                };
                // These shape settings are set once; per frame, only _ShapeColor changes.
                material.SetFloat(ShapeId, 1f);
                material.SetFloat(StrokeId, 0f);
                material.SetFloat(SoftId, 0f);
            }

            cmd = new CommandBuffer { name = "SR_StrokeRender_" + moduleData.guidStr };
            propertyBlock = new MaterialPropertyBlock();

            // One quad mesh is shared by every segment instance.
            quad = BuiltinMeshUtil.Get("Quad.fbx", PrimitiveType.Quad);

            // インスタンス色は全件白で固定（色はマテリアルの _ShapeColor で与える）。
            for (int i = 0; i < ChunkSize; i++) chunkColors[i] = Vector4.one;
            // The property block's color array has the full chunk length, so it covers any chunk
            // size.
            propertyBlock.SetVectorArray(InstanceColorId, chunkColors);

            ApplyDataToWrappers();
            // Creates the texture and publishes it downstream before the first Update.
            EnsureOutput();
        }

        private void Update()
        {
            if (material == null || cmd == null) return;

            // Recreates the texture if the global resolution has changed.
            EnsureOutput();

            PathData path = pathInput.Value;
            float lineWidth = Mathf.Clamp(widthInput.Value, 0f, MaxWidth);
            // Drawing needs a positive width and a non-empty path. After one frame with nothing to
            // draw clears the texture, later empty frames return early until drawing resumes or
            // EnsureOutput sets needsRedraw again.
            bool drawing = lineWidth > 0f && path != null && path.Count > 0;
            if (!drawing && !needsRedraw) return;
            needsRedraw = drawing;  // 描画なしでクリアした後は再描画しない

            // For example, a 1920x1080 texture gives an aspect of about 1.778, so x spans 0..1.778
            // while y spans 0..1.
            float aspect = (float)outputTexture.width / outputTexture.height;

            cmd.Clear();
            cmd.SetRenderTarget(outputTexture);
            cmd.ClearRenderTarget(true, true, Color.clear);
            // GetGPUProjectionMatrix adjusts the orthographic matrix to the graphics API's
            // clip-space conventions.
            cmd.SetViewProjectionMatrices(
                Matrix4x4.identity,
                GL.GetGPUProjectionMatrix(Matrix4x4.Ortho(0f, aspect, 0f, 1f, -1f, 1f), false));

            // The color is set on the material, so every instance in this frame shares it.
            material.SetColor(ShapeColorId, strokeColorInput.Value);

            if (drawing)
                PushPath(path, aspect, lineWidth);

            // Draws the last partial chunk; a full chunk is already drawn by Push.
            Flush();
            Graphics.ExecuteCommandBuffer(cmd);
        }

        /// <summary>
        /// PathData（オブジェクト空間の XY）を x だけ aspect 倍して区間ごとに積む。
        /// 閉じた折れ線は末尾→先頭の区間も描く。開いた折れ線の最後の区間以外は、
        /// 終点側を幅の半分だけ伸ばして継ぎ目を埋める。
        /// </summary>
        private void PushPath(PathData path, float aspect, float width)
        {
            // drawn counts across all polylines, so MaxSegments caps the total for the frame.
            int drawn = 0;
            int skipped = 0;

            for (int p = 0; p < path.polylines.Count; p++)
            {
                Vector2[] pl = path.polylines[p];
                if (pl == null || pl.Length < 2) continue;
                // A polyline without a matching closed entry is treated as open.
                bool wrap = p < path.closed.Count && path.closed[p];
                // 閉じた折れ線は i+1 を (i+1) % n で畳み込む。
                int segs = wrap ? pl.Length : pl.Length - 1;

                for (int i = 0; i < segs; i++)
                {
                    if (drawn >= MaxSegments)
                    {
                        skipped++;
                        continue;
                    }

                    Vector2 a0 = pl[i];
                    // The modulo only takes effect for the closing segment of a wrapped polyline,
                    // joining the last point to the first.
                    Vector2 b0 = pl[(i + 1) % pl.Length];
                    // x is scaled by aspect to match the projection's 0..aspect horizontal range.
                    Vector2 a = new Vector2(a0.x * aspect, a0.y);
                    Vector2 b = new Vector2(b0.x * aspect, b0.y);
                    Vector2 d = b - a;
                    float len = d.magnitude;
                    // Degenerate segments are skipped and do not count toward MaxSegments.
                    if (len < 1e-6f) continue;  // 退化区間

                    // 終点側の延長量（開いた折れ線の最後の区間は延長しない）。
                    float extend = wrap || i < segs - 1 ? width * 0.5f : 0f;
                    Vector2 end = b + d / len * extend;

                    // Dividing by the fill ratio makes the drawn shape cover exactly len + extend.
                    // For example, len 0.1 and width 0.01 give extend 0.005, shapeWidth ≈ 0.1167
                    // and shapeHeight ≈ 0.0111.
                    float shapeWidth = (len + extend) / ShapeFillRatio;
                    float shapeHeight = width / ShapeFillRatio;

                    // The quad is centered between a and the extended end and rotated to the
                    // segment direction, so the extension grows only on the end side.
                    Push(Matrix4x4.TRS(
                        new Vector3((a.x + end.x) * 0.5f, (a.y + end.y) * 0.5f, 0f),
                        Quaternion.Euler(0f, 0f, Mathf.Atan2(d.y, d.x) * Mathf.Rad2Deg),
                        new Vector3(shapeWidth, shapeHeight, 1f)));
                    drawn++;
                }
            }

            // The warning is throttled to frames divisible by 300.
            if (skipped > 0 && Time.frameCount % 300 == 0)
            {
                Debug.LogWarning($"[StrokeRender:{moduleData.guidStr}] セグメント上限 {MaxSegments} 超過。{skipped} 本を描画スキップ");
            }
        }

        private void Push(Matrix4x4 matrix)
        {
            // For example, 2500 segments are drawn as 1023 and 1023 here, and the remaining 454
            // are drawn by the Flush in Update.
            if (chunkFill >= ChunkSize) Flush();
            chunkMatrices[chunkFill] = matrix;
            chunkFill++;
        }

        private void Flush()
        {
            if (chunkFill == 0 || quad == null) return;
            // Shader pass -1 draws all passes of the material.
            cmd.DrawMeshInstanced(quad, 0, material, -1, chunkMatrices, chunkFill, propertyBlock);
            chunkFill = 0;
        }

        private void EnsureOutput()
        {
            // Both dimensions are at least 1, which keeps the aspect division in Update finite.
            int width = Mathf.Max(1, GlobalSettings.Instance.Global_x_width);
            int height = Mathf.Max(1, GlobalSettings.Instance.Global_y_height);

            if (outputTexture != null && outputTexture.width == width && outputTexture.height == height)
                return;

            ReleaseOutput();

            outputTexture = new RenderTexture(width, height, 0, RenderTextureFormat.ARGB32)
            {
                name = "Stroke Render Output",
                filterMode = FilterMode.Bilinear,
                wrapMode = TextureWrapMode.Clamp
            };
            outputTexture.Create();

            // The new texture is cleared through RenderTexture.active, and the previous target is
            // restored afterward.
            RenderTexture prev = RenderTexture.active;
            RenderTexture.active = outputTexture;
            GL.Clear(false, true, Color.clear);
            RenderTexture.active = prev;

            // Forces one draw pass into the new texture and sends it to downstream modules.
            needsRedraw = true;
            output.OnNext(outputTexture);
        }

        public override void InitCustomUI()
        {
            var container = new VisualElement();
            // The lambda reads the field on each call, so the preview follows a recreated texture.
            container.Add(CreateTexturePreview(() => outputTexture));
            GeneratedNode.AddContent(container);
        }

        public override void RefreshFromData() => ApplyDataToWrappers();

        protected override PolymorphicModuleData GetDerivedModuleData(PolymorphicModuleData md)
        {
            strokeData = (StrokeRenderModuleData)md;
            // Writes the current input values back into the saved data, with width clamped as on
            // load.
            strokeData.strokeColor = strokeColorInput.Value;
            strokeData.width = Mathf.Clamp(widthInput.Value, 0f, MaxWidth);
            return strokeData;
        }

        private void ReleaseOutput()
        {
            if (outputTexture == null) return;
            // Frees the GPU resource before destroying the texture object.
            outputTexture.Release();
            Destroy(outputTexture);
            outputTexture = null;
        }

        protected override void OnModuleDestroy()
        {
            ReleaseOutput();

            cmd?.Release();
            cmd = null;

            if (material != null) Destroy(material);

            // The input ports are disposed after the GPU resources are released.
            pathInput.Dispose();
            strokeColorInput.Dispose();
            widthInput.Dispose();
        }
    }
}
