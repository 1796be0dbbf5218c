/*
 * Places a single instance of a mesh with a material at a translation, Euler rotation and uniform
 * scale, tinted by a color, and emits a scene holding that one draw item. The scene, the draw item
 * and the one-element matrix, color and time-offset arrays are allocated once and rewritten in
 * Update every frame. The scene itself is emitted only once, in SetupEvent. Missing inputs fall
 * back to a built-in cube and to a default lit material created at setup. When the node UI exists,
 * the same one-item scene is also rendered into a node preview.
 */
using Newtonsoft.Json;
using UniRx;
using UnityEngine;
using UnityEngine.UIElements;
using SymeVex.Render3D;
using SymeVex.UIToolkit;

namespace SymeVex.ModularSystemV2
{
    // One mesh + one material + TRS → Scene. Shader-agnostic: any material works as
    // long as the shader supports GPU instancing.
    [NodeCategory("3D", "Mesh Renderer", "Place one mesh with a material → Scene (position / rotation / scale)", 13, "MeshRenderer")]
    public class MeshRendererModule : Module
    {
        [SerializeField] MeshRendererModuleData rendererData;

        [InputPort("Mesh", "Mesh", 0)]
        public MeshInput meshInput = new MeshInput();
        [InputPort("Material", "Material", 1)]
        public MaterialInput materialInput = new MaterialInput();
        [InputPort("X", "Translate X", 2)]
        public FloatInput txInput = new FloatInput(isConnectionOptional: true);
        [InputPort("Y", "Translate Y", 3)]
        public FloatInput tyInput = new FloatInput(isConnectionOptional: true);
        [InputPort("Z", "Translate Z", 4)]
        public FloatInput tzInput = new FloatInput(isConnectionOptional: true);
        [InputPort("Rot X", "Rotate X", 5)]
        public FloatInput rxInput = new FloatInput(isConnectionOptional: true);
        [InputPort("Rot Y", "Rotate Y", 6)]
        public FloatInput ryInput = new FloatInput(isConnectionOptional: true);
        [InputPort("Rot Z", "Rotate Z", 7)]
        public FloatInput rzInput = new FloatInput(isConnectionOptional: true);
        [InputPort("Scale", "Uniform Scale", 8)]
        public FloatInput scaleInput = new FloatInput(isConnectionOptional: true);
        [InputPort("Color", "Color", 9)]
        public ColorInput colorInput = new ColorInput(isConnectionOptional: true);

        [OutputPort("Scene", "Scene", 0)]
        public SceneDataOutput sceneOutput = new SceneDataOutput();

        readonly SceneData scene = new SceneData();
        readonly DrawItem drawItem = new DrawItem();
        /// <summary>
        /// One-element buffers reused every frame so Update allocates nothing; the draw item points
        /// at these arrays.
        /// </summary>
        readonly Matrix4x4[] matrices = new Matrix4x4[1];
        readonly Vector4[] colors = new Vector4[1];
        readonly float[] timeOffsets = new float[1];
        /// <summary>
        /// Fallback created in SetupEvent and destroyed in OnModuleDestroy; it is null until setup
        /// runs.
        /// </summary>
        Material defaultMaterial;
        VisualElement previewContainer;
        MiniPreviewRenderer preview;

        protected override PolymorphicModuleData OnInitializeDerivedModuleData(string id)
        {
            rendererData = new MeshRendererModuleData
            {
                moduleType = ModuleType.Normal,
                moduleID = id
            };
            return rendererData;
        }

        protected override bool TryLoadModuleData(PolymorphicModuleData baseData, string rawJson)
        {
            // If TryCast fails, rendererData and moduleData stay unchanged and the method reports
            // false.
            if (PolymorphicModuleData.TryCast(baseData, rawJson, out MeshRendererModuleData data))
            {
                rendererData = data;
                moduleData = rendererData;
                ApplyDataToWrappers();
                return true;
            }
            return false;
        }

        protected override void SetupEvent()
        {
            defaultMaterial = BuiltinMeshUtil.CreateDefaultLitMaterial();
            ApplyDataToWrappers();
            // Added once here; Update changes the item's contents, not the list.
            scene.Items.Add(drawItem);
            sceneOutput.OnNext(scene);
        }

        void ApplyDataToWrappers()
        {
            // Returns without touching the wrappers when no data record exists yet.
            if (rendererData == null) return;
            txInput.Value = rendererData.tx;
            tyInput.Value = rendererData.ty;
            tzInput.Value = rendererData.tz;
            rxInput.Value = rendererData.rx;
            ryInput.Value = rendererData.ry;
            rzInput.Value = rendererData.rz;
            scaleInput.Value = rendererData.scale;
            colorInput.Value = rendererData.color;
        }

        void Update()
        {
            // No custom mesh → a cube stand-in, so the node still shows a preview.
            Mesh mesh = meshInput.Value != null ? meshInput.Value : BuiltinMeshUtil.Cube();
            // The instancing switch below mutates the connected Material object itself, not a
            // copy.
            Material mat = materialInput.Value != null ? materialInput.Value : defaultMaterial;
            // Clearing Count keeps a stale instance from being drawn when no mesh or material is
            // available, for example before SetupEvent has made the default material.
            if (mesh == null || mat == null) { drawItem.Count = 0; return; }

            // A connected custom material may have instancing off → turn it on.
            if (!mat.enableInstancing) mat.enableInstancing = true;

            Vector3 pos = new Vector3(txInput.Value, tyInput.Value, tzInput.Value);
            Quaternion rot = Quaternion.Euler(rxInput.Value, ryInput.Value, rzInput.Value);
            // A scale of 0 or any negative value becomes 0.0001, so a negative input never mirrors
            // the mesh.
            float s = Mathf.Max(0.0001f, scaleInput.Value);   // keep the matrix non-degenerate
            matrices[0] = Matrix4x4.TRS(pos, rot, Vector3.one * s);
            colors[0] = colorInput.Value;
            timeOffsets[0] = 0f;  // single instance → no per-instance time offset

            drawItem.Mesh = mesh;
            drawItem.Material = mat;
            drawItem.Matrices = matrices;
            drawItem.Colors = colors;
            drawItem.TimeOffset = timeOffsets;
            // Count 1 marks the single buffered instance as live again after an earlier frame set
            // it to 0.
            drawItem.Count = 1;

            // Self-contained preview: a one-item solo scene rendered to the node's own RT.
            if (previewContainer != null && NodePreviewUI.ShouldTick(this))
            {
                if (preview == null) preview = new MiniPreviewRenderer();
                // scene.Items holds only drawItem, so the preview shows exactly what this node
                // outputs, apart from any other node.
                preview.RenderItems(scene.Items);
                NodePreviewUI.SetTexture(previewContainer, preview.Texture);
            }
        }

        public override void InitCustomUI()
        {
            previewContainer = NodePreviewUI.CreateContainer(this);
            GeneratedNode.AddContent(previewContainer);
        }

        public override void RefreshFromData() => ApplyDataToWrappers();

        protected override PolymorphicModuleData GetDerivedModuleData(PolymorphicModuleData md)
        {
            // The cast is unchecked: md must be this module's own data type, as created in
            // OnInitializeDerivedModuleData or loaded by TryLoadModuleData.
            rendererData = (MeshRendererModuleData)md;
            rendererData.tx = txInput.Value;
            rendererData.ty = tyInput.Value;
            rendererData.tz = tzInput.Value;
            rendererData.rx = rxInput.Value;
            rendererData.ry = ryInput.Value;
            rendererData.rz = rzInput.Value;
            rendererData.scale = scaleInput.Value;
            rendererData.color = colorInput.Value;
            return rendererData;
        }

        protected override void OnModuleDestroy()
        {
            preview?.Dispose();
            if (defaultMaterial != null) Object.Destroy(defaultMaterial);
            meshInput.Dispose();
            materialInput.Dispose();
            txInput.Dispose();
            tyInput.Dispose();
            tzInput.Dispose();
            rxInput.Dispose();
            ryInput.Dispose();
            rzInput.Dispose();
            scaleInput.Dispose();
            colorInput.Dispose();
        }

        [System.Serializable]
        public class MeshRendererModuleData : PolymorphicModuleData
        {
            /// <summary>
            /// Defaults give an untransformed, unit-scaled, white instance at the origin.
            /// </summary>
            public float tx = 0f;
            public float ty = 0f;
            public float tz = 0f;
            public float rx = 0f;
            public float ry = 0f;
            public float rz = 0f;
            public float scale = 1f;
            public Color color = Color.white;
        }
    }
}
