/*
 * Creates one instanced material from the SymeVex/SRShape2D shader and drives its shape, colour,
 * stroke, softness and opaque state from the node's inputs and shape dropdown. SetupEvent wires
 * each input to a shader property, applies the stored settings and publishes the material once.
 * Later changes update that same material in place. If the shader is not found, nothing is wired
 * or published. The material is destroyed with the module.
 */
using Cysharp.Threading.Tasks;
using Newtonsoft.Json;
using TMPro;
using UniRx;
using UnityEngine;
using UnityEngine.UIElements;
using SymeVex.UIToolkit;
using SymeVex.Render3D;


namespace SymeVex.ModularSystemV2
{
    /// <summary>
    /// 2D 図形用マテリアル。SDF で滑らかに描く。
    /// </summary>
    [NodeCategory("3D", "ShapeMaterial", "2D SDF shape material (mograph)", 22, "ShapeMaterial")]
    public class ShapeMaterialModule : Module
    {
        /// <summary>
        /// The ordinals 0, 1 and 2 are what the shader receives as _Shape and what the data stores
        /// as an int.
        /// </summary>
        public enum ShapeKind { Circle, Box, Cross }

        [SymeVex.UIToolkit.InputPort("Color", "Color", 0)]
        public ColorInput colorInput = new ColorInput(true);
        [SymeVex.UIToolkit.InputPort("Stroke", "Stroke", 1)]
        public FloatInput strokeInput = new FloatInput(true);
        [SymeVex.UIToolkit.InputPort("Soft", "Softness", 2)]
        public FloatInput softInput = new FloatInput(true);
        [SymeVex.UIToolkit.InputPort("Opaque", "Opaque", 3)]
        public BoolInput opaqueInput = new BoolInput(true);
        [SymeVex.UIToolkit.OutputPort("Material", "Material", 0)]
        public MaterialOutput materialOutput = new MaterialOutput();

        /// <summary>
        /// Holds the dropdown's selection. As a ReactiveProperty, it calls its subscribers on
        /// subscription and again whenever the value changes.
        /// </summary>
        public ReactiveProperty<ShapeKind> currentShape = new ReactiveProperty<ShapeKind>(ShapeKind.Circle);

        [System.Serializable]
        public class ShapeMaterialModuleData : PolymorphicModuleData
        {
            /// <summary>
            /// The shape is saved as the enum's integer ordinal, and loading clamps it into 0..2.
            /// </summary>
            public int shape;
            public Color color = Color.white;
            public float stroke;
            public float soft;
            public bool opaque;
        }

        [SerializeField] ShapeMaterialModuleData shapeData;

        /// <summary>
        /// Stays null until SetupEvent finds the shader.
        /// </summary>
        Material material;

        protected override PolymorphicModuleData OnInitializeDerivedModuleData(string id)
        {
            shapeData = new ShapeMaterialModuleData { moduleType = ModuleType.Normal, moduleID = id };
            return shapeData;
        }

        protected override bool TryLoadModuleData(PolymorphicModuleData baseData, string rawJson)
        {
            if (PolymorphicModuleData.TryCast(baseData, rawJson, out ShapeMaterialModuleData d))
            {
                shapeData = d;
                moduleData = shapeData;
                ApplyDataToWrappers();
                return true;
            }
            return false;
        }

        protected override void SetupEvent()
        {
            Shader shader = Shader.Find("SymeVex/SRShape2D");
            if (shader == null)
            {
                Debug.LogError("[ShapeMaterial] Shader 'SymeVex/SRShape2D' not found");
                // Returning here leaves the material null and materialOutput without a value.
                return;
            }
            material = new Material(shader) { enableInstancing = true };
            BuiltinMeshUtil.ApplyDepthConvention(material);

            colorInput.OnColorChanged.Subscribe(c => material.SetColor("_ShapeColor", c)).AddTo(this);
            // Stroke and softness reach the shader clamped to 0..0.5, while the stored and
            // displayed values stay unclamped. For example, 0.8 is sent as 0.5.
            strokeInput.OnFloatChanged.Subscribe(v => material.SetFloat("_Stroke", Mathf.Clamp(v, 0f, 0.5f))).AddTo(this);
            softInput.OnFloatChanged.Subscribe(v => material.SetFloat("_Soft", Mathf.Clamp(v, 0f, 0.5f))).AddTo(this);
            currentShape.Subscribe(s => material.SetFloat("_Shape", (float)s)).AddTo(this);
            opaqueInput.OnBoolChanged.Subscribe(ApplyOpaque).AddTo(this);
            // The stored values are applied only after the handlers exist, so any change they
            // raise reaches the material.
            ApplyDataToWrappers();
            materialOutput.OnNext(material);
        }

        void ApplyDataToWrappers()
        {
            if (shapeData == null) return;
            // Out-of-range saved ints are clamped. For example, 5 becomes 2, which is Cross.
            currentShape.Value = (ShapeKind)Mathf.Clamp(shapeData.shape, 0, 2);
            colorInput.Value = shapeData.color;
            strokeInput.Value = shapeData.stroke;
            softInput.Value = shapeData.soft;
            opaqueInput.Value = shapeData.opaque;
        }

        void ApplyOpaque(bool opaque)
        {
            BuiltinMeshUtil.ApplyOpaqueState(material, opaque);
        }

        public override void InitCustomUI()
        {
            GeneratedNode.AddContent(ModuleUIHelper.CreateEnumDropdown(currentShape, this));
        }

        public override void RefreshFromData()
        {
            ApplyDataToWrappers();
        }

        protected override PolymorphicModuleData GetDerivedModuleData(PolymorphicModuleData md)
        {
            shapeData = (ShapeMaterialModuleData)md;
            // Writes the current selection and port values back so that they are saved.
            shapeData.shape = (int)currentShape.Value;
            shapeData.color = colorInput.Value;
            shapeData.stroke = strokeInput.Value;
            shapeData.soft = softInput.Value;
            shapeData.opaque = opaqueInput.Value;
            return shapeData;
        }

        protected override void OnModuleDestroy()
        {
            // The material was created at runtime, so it is destroyed explicitly.
            if (material != null) Destroy(material);
            opaqueInput.Dispose();
        }
    }
}
