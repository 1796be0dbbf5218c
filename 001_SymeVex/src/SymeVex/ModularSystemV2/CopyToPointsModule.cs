/*
 * Draws one instance of a mesh at every point of an incoming point cloud and outputs the result as
 * a scene with a single reusable draw item. Each instance takes its position, Euler rotation,
 * scale, color and time offset from its point, and the scale is multiplied by a saved uniform
 * factor. With no mesh connected a built-in cube is used, and with no material connected a default
 * lit material is used. State changes are logged only when the message differs from the last one.
 * Update also refreshes the node preview, since this module has no LateUpdate.
 */
using System;
using SymeVex.Render3D;
using SymeVex.UIToolkit;
using UniRx;
using UnityEngine;
using UnityEngine.UIElements;

namespace SymeVex.ModularSystemV2
{
    [NodeCategory("3D", "CopyToPoints", "Instance mesh on points → Scene",
        13, "CopyToPoints")]
    public class CopyToPointsModule : Module
    {
        [InputPort("Mesh", "Mesh", 0)] public MeshInput meshInput = new MeshInput();
        [InputPort("Points", "PointCloud", 1)] public PointCloudInput pointsInput = new PointCloudInput();
        [InputPort("Material", "Material", 2)] public MaterialInput materialInput = new MaterialInput();
        [InputPort("Scale", "Scale", 3)] public FloatInput scaleInput = new FloatInput(exposeAsPortWhenConnected: true);
        [OutputPort("Scene", "Scene", 0)] public SceneDataOutput sceneOutput = new SceneDataOutput();

        private readonly SceneData scene = new SceneData();
        private readonly DrawItem drawItem = new DrawItem();
        private Matrix4x4[] matrices = Array.Empty<Matrix4x4>();
        private Vector4[] colors = Array.Empty<Vector4>();
        private float[] timeOffsets = Array.Empty<float>();
        private Material defaultMaterial;

        [SerializeField] private CopyToPointsModuleData copyData;

        [Serializable]
        public class CopyToPointsModuleData : PolymorphicModuleData
        {
            /// <summary>
            /// A multiplier applied on top of each point's own scale.
            /// </summary>
            public float uniformScale = 0.3f;
        }

        protected override PolymorphicModuleData OnInitializeDerivedModuleData(string id)
        {
            copyData = new CopyToPointsModuleData { moduleType = ModuleType.Normal, moduleID = id };
            return copyData;
        }

        protected override bool TryLoadModuleData(PolymorphicModuleData baseData, string rawJson)
        {
            if (PolymorphicModuleData.TryCast<CopyToPointsModuleData>(baseData, rawJson, out var parsed))
            {
                copyData = parsed;
                moduleData = copyData;
                ApplyDataToWrappers();
                return true;
            }
            return false;
        }

        protected override void SetupEvent()
        {
            // The default material is owned by the module and destroyed in OnModuleDestroy.
            defaultMaterial = BuiltinMeshUtil.CreateDefaultLitMaterial();
            ApplyDataToWrappers();
            scene.Items.Add(drawItem);
            sceneOutput.OnNext(scene);
        }

        private void ApplyDataToWrappers()
        {
            if (copyData == null) return;
            scaleInput.Value = copyData.uniformScale;
        }

        private void Update()
        {
            // An unconnected mesh falls back to the built-in cube. The null check below still
            // covers the case where no mesh can be obtained at all.
            var mesh = meshInput.Value != null ? meshInput.Value : BuiltinMeshUtil.Cube();
            var src = pointsInput.Value;
            if (mesh == null || src == null || src.Count == 0)
            {
                // Logs a different message for an unconnected input than for an empty one. Both
                // clear the draw count so no stale instances stay on screen.
                LogStateOnce(src == null ? "Points 未接続" : "点数 0（上流を確認）");
                drawItem.Count = 0;
                return;
            }

            Material m = materialInput.Value != null ? materialInput.Value : defaultMaterial;
            if (m == null)
            {
                LogStateOnce("Material 無し（SRLit シェーダが見つからない）");
                drawItem.Count = 0;
                return;
            }
            // Instancing is forced on because the draw item is filled with per-instance matrices.
            if (!m.enableInstancing) m.enableInstancing = true;

            int count = src.Count;
            // The buffers grow to the point count and are never shrunk. The draw item's Count
            // limits how much of them is used.
            if (matrices.Length < count)
            {
                Array.Resize(ref matrices, count);
                Array.Resize(ref colors, count);
                Array.Resize(ref timeOffsets, count);
            }

            // The factor is floored at 0.0001 so instances never collapse to zero or flip through
            // a negative scale.
            float scale = Mathf.Max(1e-4f, scaleInput.Value);
            for (int i = 0; i < count; i++)
            {
                // Quaternion.Euler reads each point's rotation as degrees. Per-point scale is
                // multiplied by the uniform factor, so a point scale of (1,2,1) with factor 0.3
                // gives (0.3,0.6,0.3).
                matrices[i] = Matrix4x4.TRS(
                    src.Positions[i],
                    Quaternion.Euler(src.Rotations[i]),
                    src.Scales[i] * scale
                );
                colors[i] = src.Colors[i];
                timeOffsets[i] = src.TimeOffset[i];
            }

            drawItem.Mesh = mesh;
            drawItem.Material = m;
            drawItem.Matrices = matrices;
            drawItem.Colors = colors;
            drawItem.TimeOffset = timeOffsets;
            drawItem.Count = count;

            // The message includes the count, so it is logged again whenever the instance count
            // changes.
            LogStateOnce($"OK: {count} instances");

            // The preview is rendered here, after the draw item is filled, so the preview shows
            // this frame's instances.
            if (previewContainer != null && NodePreviewUI.ShouldTick(this))
            {
                if (preview == null) preview = new MiniPreviewRenderer();
                preview.RenderItems(scene.Items);
                NodePreviewUI.SetTexture(previewContainer, preview.Texture);
            }
        }

        public override void InitCustomUI()
        {
            previewContainer = NodePreviewUI.CreateContainer(this);
            GeneratedNode.AddContent(previewContainer);
        }

        private VisualElement previewContainer;
        private MiniPreviewRenderer preview;

        private string lastStateLog;
        /// <summary>
        /// Suppresses repeated messages by comparing against the last one logged. lastStateLog
        /// starts null, so the first call always logs.
        /// </summary>
        private void LogStateOnce(string state)
        {
            if (state == lastStateLog) return;
            lastStateLog = state;
            Debug.Log($"[CopyToPoints] {state}");
        }

        public override void RefreshFromData() => ApplyDataToWrappers();

        protected override PolymorphicModuleData GetDerivedModuleData(PolymorphicModuleData md)
        {
            copyData = (CopyToPointsModuleData)md;
            copyData.uniformScale = scaleInput.Value;
            return copyData;
        }

        protected override void OnModuleDestroy()
        {
            preview?.Dispose();
            if (defaultMaterial != null) UnityEngine.Object.Destroy(defaultMaterial);
        }
    }
}
