/*
 * Builds a polyline out of stretched cube instances, one per segment between consecutive points,
 * and adds a closing segment when the loop toggle is on. A trim range cut from the whole path lets
 * the line draw on progressively. SetupEvent creates a fallback material, adds one reusable
 * DrawItem to the scene and publishes the scene once. Update then refills that item's arrays and
 * count every frame. Saved data and the reactive wrappers are kept in step by ApplyDataToWrappers
 * and GetDerivedModuleData, and LateUpdate renders the scene into the node preview.
 */
using System;
using SymeVex.Render3D;
using SymeVex.UIToolkit;
using UniRx;
using UnityEngine;
using UnityEngine.UIElements;

namespace SymeVex.ModularSystemV2
{
    [NodeCategory("3D", "ConnectSequential", "Polyline with trim (draw-on)",
        35, "ConnectSequential")]
    public class ConnectSequentialModule : Module
    {
        public ReactiveProperty<bool> closed = new ReactiveProperty<bool>(true);

        [SerializeField] private ConnectSequentialModuleData connectData;

        [Serializable]
        public class ConnectSequentialModuleData : PolymorphicModuleData
        {
            public float trimStart;
            public float thickness = 0.15f;
            public float trimEnd   = 1f;
            public bool  closed    = true;
        }

        [InputPort("Points", "PointCloud", 0)] public PointCloudInput pointsInput = new PointCloudInput();
        [InputPort("Material", "Material", 1)] public MaterialInput materialInput = new MaterialInput();
        [InputPort("Thick", "Thickness", 2)] public FloatInput thicknessInput = new FloatInput(exposeAsPortWhenConnected: true);
        [InputPort("Start", "Trim Start", 3)] public FloatInput trimStartInput = new FloatInput(exposeAsPortWhenConnected: true);
        [InputPort("End", "Trim End", 4)] public FloatInput trimEndInput = new FloatInput(exposeAsPortWhenConnected: true);
        [OutputPort("Scene", "Scene", 0)] public SceneDataOutput sceneOutput = new SceneDataOutput();

        private readonly SceneData scene = new SceneData();
        private readonly DrawItem drawItem = new DrawItem();
        /// <summary>
        /// These instance buffers only ever grow, and DrawItem.Count marks how many leading entries
        /// are valid this frame.
        /// </summary>
        private Matrix4x4[] matrices = Array.Empty<Matrix4x4>();
        private Vector4[] colors = Array.Empty<Vector4>();
        private float[] timeOffsets = Array.Empty<float>();
        private Material defaultMaterial;

        protected override PolymorphicModuleData OnInitializeDerivedModuleData(string id)
        {
            connectData = new ConnectSequentialModuleData { moduleType = ModuleType.Normal, moduleID = id };
            return connectData;
        }

        protected override bool TryLoadModuleData(PolymorphicModuleData baseData, string rawJson)
        {
            if (PolymorphicModuleData.TryCast<ConnectSequentialModuleData>(baseData, rawJson, out var parsed))
            {
                connectData = parsed;
                moduleData = connectData;
                ApplyDataToWrappers();
                return true;
            }
            return false;
        }

        protected override void SetupEvent()
        {
            // If the shader is not found, the fallback material stays null and Update draws
            // nothing until a material is connected.
            var shader = Shader.Find("SymeVex/SRLit");
            if (shader != null)
            {
                defaultMaterial = new Material(shader) { enableInstancing = true };
                BuiltinMeshUtil.ApplyDepthConvention(defaultMaterial);
            }
            ApplyDataToWrappers();
            // The draw item is added once. Update changes its fields but never replaces it, so the
            // published scene stays valid.
            scene.Items.Add(drawItem);
            sceneOutput.OnNext(scene);
        }

        private void ApplyDataToWrappers()
        {
            if (connectData == null) return;
            thicknessInput.Value = connectData.thickness;
            trimStartInput.Value = connectData.trimStart;
            trimEndInput.Value = connectData.trimEnd;
            closed.Value = connectData.closed;
        }

        private void Update()
        {
            var src = pointsInput.Value;
            // A polyline needs at least two points, so a single point produces no segments.
            if (src == null || src.Count < 2)
            {
                drawItem.Count = 0;
                return;
            }

            Material m = materialInput.Value != null ? materialInput.Value : defaultMaterial;
            if (m == null)
            {
                drawItem.Count = 0;
                return;
            }
            // Instancing is switched on for whichever material is used, including a connected one.
            if (!m.enableInstancing) m.enableInstancing = true;

            // Closed paths add a segment from the last point back to the first. For example, 4
            // points give 4 segments when closed and 3 when open.
            int segs = closed.Value ? src.Count : (src.Count - 1);
            // Thickness is floored at 0.001 so a zero or negative input never yields a degenerate
            // scale.
            float thick = Mathf.Max(1e-3f, thicknessInput.Value);

            // Trim [0,1] of total path
            float t0 = Mathf.Clamp01(Mathf.Min(trimStartInput.Value, trimEndInput.Value));
            // Using min and max lets start and end be given in either order. The trim fractions
            // are then scaled to segment units: with 4 segments, a trim of 0.25..0.6 gives s0 = 1
            // and s1 = 2.4.
            float t1 = Mathf.Clamp01(Mathf.Max(trimStartInput.Value, trimEndInput.Value));
            float s0 = t0 * segs;
            float s1 = t1 * segs;

            // Array.Resize keeps existing contents and arrays are never shrunk, so a smaller later
            // frame reuses the larger buffers.
            if (matrices.Length < segs)
            {
                Array.Resize(ref matrices, segs);
                Array.Resize(ref colors, segs);
                Array.Resize(ref timeOffsets, segs);
            }

            int count = 0;
            for (int i = 0; i < segs; i++)
            {
                // Each segment i covers [i, i+1] in path units and is intersected with [s0, s1].
                // In the 0.25..0.6 example, segment 0 shrinks to [1,1] and is skipped, segment 1
                // stays whole, segment 2 becomes [2, 2.4], and segment 3 gives a negative span and
                // is skipped.
                float segStart = Mathf.Max(i, s0);
                float segEnd = Mathf.Min(i + 1, s1);
                if (segEnd - segStart <= 1e-4f) continue;

                Vector3 a = src.Positions[i];
                // The modulo only matters for the closing segment of a closed path, where it wraps
                // back to point 0.
                Vector3 b = src.Positions[(i + 1) % src.Count];
                // The local fractions pick the trimmed endpoints. For segment 2 in the example, p1
                // lies 0.4 of the way from a to b.
                Vector3 p0 = Vector3.Lerp(a, b, segStart - i);
                Vector3 p1 = Vector3.Lerp(a, b, segEnd - i);
                Vector3 dir = p1 - p0;
                float len = dir.magnitude;
                // Coincident points are skipped because LookRotation needs a non-zero direction.
                if (len < 1e-4f) continue;

                // Each instance sits at the segment's midpoint with its local Z axis along the
                // segment, thickness on X and Y, and the trimmed length on Z.
                matrices[count] = Matrix4x4.TRS(
                    (p0 + p1) * 0.5f,
                    Quaternion.LookRotation(dir / len, Vector3.up),
                    new Vector3(thick, thick, len)
                );
                // Color and time offset are the average of the two untrimmed endpoints, so
                // trimming a segment does not change its color.
                colors[count] = Vector4.Lerp(src.Colors[i], src.Colors[(i + 1) % src.Count], 0.5f);
                timeOffsets[count] = Mathf.Lerp(src.TimeOffset[i], src.TimeOffset[(i + 1) % src.Count], 0.5f);
                count++;
            }

            drawItem.Mesh = BuiltinMeshUtil.Cube();
            drawItem.Material = m;
            drawItem.Matrices = matrices;
            drawItem.Colors = colors;
            drawItem.TimeOffset = timeOffsets;
            // Count holds only the segments that survived trimming, and it may be smaller than
            // segs.
            drawItem.Count = count;
        }

        public override void InitCustomUI()
        {
            GeneratedNode.AddContent(ModuleUIHelper.CreateToggle(closed, this, "Closed (loop)"));
            previewContainer = NodePreviewUI.CreateContainer(this);
            GeneratedNode.AddContent(previewContainer);
        }

        private VisualElement previewContainer;
        private MiniPreviewRenderer preview;
        private void LateUpdate()
        {
            if (previewContainer == null || !NodePreviewUI.ShouldTick(this)) return;
            if (preview == null) preview = new MiniPreviewRenderer();
            preview.RenderItems(scene.Items);
            NodePreviewUI.SetTexture(previewContainer, preview.Texture);
        }

        public override void RefreshFromData() => ApplyDataToWrappers();

        protected override PolymorphicModuleData GetDerivedModuleData(PolymorphicModuleData md)
        {
            connectData       = (ConnectSequentialModuleData)md;
            connectData.thickness = thicknessInput.Value;
            connectData.trimStart = trimStartInput.Value;
            connectData.trimEnd = trimEndInput.Value;
            connectData.closed    = closed.Value;
            return connectData;
        }

        /// <summary>
        /// The fallback material was created with new Material, so it is destroyed here along with
        /// the preview renderer.
        /// </summary>
        protected override void OnModuleDestroy()
        {
            preview?.Dispose();
            if (defaultMaterial != null) UnityEngine.Object.Destroy(defaultMaterial);
        }
    }
}
