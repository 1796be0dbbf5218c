using System;
using System.Collections.Generic;
using SymeVex.UIToolkit;
using UniRx;
using UnityEngine;
using UnityEngine.Rendering;

namespace SymeVex.ModularSystemV2
{
    /// <summary>
    /// Filter node for one FxShaderDatabase entry: its material is one step of an FX chain
    /// (FxIn → this step appended → FxOut), and each Float/Range/Color/Texture property of the shader
    /// (except _MainTex, the chain's image) gets an input port. ShaderGeneratorModule is the
    /// generator sibling.
    /// </summary>
    public class FxShaderModule : Module, IFxChainStepProvider
    {
        /// <summary>Shows or hides every node preview (global setting).</summary>
        public static readonly ReactiveProperty<bool> GlobalPreviewEnabled = new ReactiveProperty<bool>(true);

        [Serializable]
        public class FxShaderModuleData : PolymorphicModuleData
        {
            public string shaderName;
            public string fxId;
            public bool isEnable = true;
            public List<string> floatNames = new List<string>();
            public List<float> floatValues = new List<float>();
            public List<string> colorNames = new List<string>();
            public List<Color> colorValues = new List<Color>();
        }

        [SerializeField] private FxShaderModuleData data;

        [InputPort("In", "FxIn", 0)]
        public FxChainInput fxChainInput = new FxChainInput();
        [InputPort("Enable", "Enable", 1)]
        public BoolInput enableInput = new BoolInput(true);
        [OutputPort("Out", "FxOut", 0)]
        public FxChainOutput fxChainOutput = new FxChainOutput();

        private FxShaderDatabase.FxShaderEntry shaderEntry;
        private Shader targetShader;
        private Material material;
        private MaterialFxChainStep chainStep;
        private bool enableValue = true;

        private readonly List<ShaderPropertyInfo> properties = new List<ShaderPropertyInfo>();
        private readonly Dictionary<string, DynamicPort<FloatInput>> floatPorts = new Dictionary<string, DynamicPort<FloatInput>>();
        private readonly Dictionary<string, DynamicPort<ColorInput>> colorPorts = new Dictionary<string, DynamicPort<ColorInput>>();
        private readonly List<DynamicPort<RenderTextureInput>> texturePorts = new List<DynamicPort<RenderTextureInput>>();

        public IFxChainStep ChainStep => enableValue ? chainStep : null;

        /// <summary>The shader properties this node exposes, in shader order.</summary>
        public IReadOnlyList<ShaderPropertyInfo> ShaderProperties => properties;

        public override string NodeTitle =>
            !string.IsNullOrEmpty(shaderEntry?.displayName) ? shaderEntry.displayName : targetShader != null ? targetShader.name : "Fx Shader";

        /// <summary>Port wrapper a shader property becomes on this node; a texture is a second image (mixers).</summary>
        public static Type PortWrapperTypeFor(ShaderPropertyType type)
        {
            switch (type)
            {
                case ShaderPropertyType.Color: return typeof(ColorInput);
                case ShaderPropertyType.Float:
                case ShaderPropertyType.Range: return typeof(FloatInput);
                case ShaderPropertyType.Texture: return typeof(RenderTextureInput);
                default: return null;
            }
        }

        public void InitWithEntry(FxShaderDatabase.FxShaderEntry entry)
        {
            shaderEntry = entry;
            InitWithShader(entry?.shader);
        }

        private void InitWithShader(Shader shader)
        {
            if (shader == null) return;
            targetShader = shader;
            material = new Material(shader);
            chainStep = new MaterialFxChainStep(material);
            properties.Clear();
            for (int i = 0; i < shader.GetPropertyCount(); i++)
            {
                string name = shader.GetPropertyName(i);
                // _MainTex is the chain's source texture, not a parameter.
                if (name == "_MainTex") continue;
                var type = shader.GetPropertyType(i);
                if (PortWrapperTypeFor(type) == null) continue;
                var info = new ShaderPropertyInfo { propertyName = name, propertyID = Shader.PropertyToID(name), propertyType = type, order = i };
                if (type == ShaderPropertyType.Range)
                {
                    Vector2 limits = shader.GetPropertyRangeLimits(i);
                    info.rangeMin = limits.x;
                    info.rangeMax = limits.y;
                }
                properties.Add(info);
            }
        }

        protected override PolymorphicModuleData OnInitializeDerivedModuleData(string id)
        {
            data = new FxShaderModuleData
            {
                moduleType = ModuleType.Normal,
                moduleID = id,
                shaderName = targetShader != null ? targetShader.name : "",
                fxId = shaderEntry?.fxId ?? id,
            };
            return data;
        }

        protected override bool TryLoadModuleData(PolymorphicModuleData baseData, string rawJson)
        {
            if (!PolymorphicModuleData.TryCast(baseData, rawJson, out FxShaderModuleData loaded))
                return false;
            data = loaded;
            moduleData = data;
            // A node restored by its id (not through InitWithEntry) finds its entry from the data.
            if (targetShader == null)
            {
                shaderEntry = NodeLibrary.GetFxShaderEntry(data.fxId ?? data.moduleID ?? "") ?? NodeLibrary.GetFxShaderEntryByShaderName(data.shaderName);
                if (shaderEntry?.shader == null) Debug.LogError("[FxShader] Shader not found: " + data.shaderName);
                InitWithEntry(shaderEntry);
            }
            enableValue = data.isEnable;
            enableInput.Value = enableValue;
            ApplySavedValues();
            return true;
        }

        protected override void SetupEvent()
        {
            // The node's own step is kept last: upstream steps are added, then this one again.
            fxChainInput.OnStepsAdd.Subscribe(steps =>
            {
                var self = SelfStep();
                fxChainOutput.OnRemove(self);
                fxChainOutput.OnAdd(steps);
                fxChainOutput.OnAdd(self);
            }).AddTo(this);
            fxChainInput.OnStepsRemove.Subscribe(steps => fxChainOutput.OnRemove(steps)).AddTo(this);
            fxChainInput.OnFxEnableChanged.Subscribe(enable => fxChainOutput.OnFxEnableChanged(enable)).AddTo(this);

            enableInput.Value = enableValue;
            enableInput.OnBoolChanged.Subscribe(enabled =>
            {
                enableValue = enabled;
                if (data != null) data.isEnable = enabled;
                fxChainOutput.OnFxEnableChanged(enabled);
            }).AddTo(this);

            // A new downstream link receives this step and the enable state.
            fxChainOutput.Port?.ActiveConnectionCount
                .Pairwise()
                .Where(pair => pair.Previous < pair.Current)
                .Subscribe(_ =>
                {
                    fxChainOutput.OnAdd(SelfStep());
                    fxChainOutput.OnFxEnableChanged(enableInput.Value);
                }).AddTo(this);
        }

        private List<IFxChainStep> SelfStep() => chainStep != null ? new List<IFxChainStep> { chainStep } : new List<IFxChainStep>();

        public override void InitCustomUI()
        {
            GeneratedNode.InitDynamicPortContainers();
            GeneratedNode.SetTitle(NodeTitle);
            foreach (var prop in properties)
            {
                if (prop.propertyType == ShaderPropertyType.Color) CreateColorPort(prop);
                else if (prop.propertyType == ShaderPropertyType.Texture) CreateTexturePort(prop);
                else CreateFloatPort(prop);
            }
            ApplySavedValues();
            EdgeManager.instance?.RefreshPortSubscriptions();
        }

        private void CreateFloatPort(ShaderPropertyInfo prop)
        {
            var port = new DynamicPort<FloatInput>(prop.propertyName.TrimStart('_'), "f_" + prop.propertyName, PortDirection.Input);
            bool ranged = prop.propertyType == ShaderPropertyType.Range;
            port.Wrapper.Value = material.GetFloat(prop.propertyID);
            port.Wrapper.OnFloatChanged.Subscribe(v =>
            {
                // Range properties are clamped to the shader's limits.
                material.SetFloat(prop.propertyID, ranged ? Mathf.Clamp(v, prop.rangeMin, prop.rangeMax) : v);
            }).AddTo(this);
            floatPorts[prop.propertyName] = port;
            GeneratedNode.AddDynamicPortRow(port.Row);
        }

        private void CreateColorPort(ShaderPropertyInfo prop)
        {
            var port = new DynamicPort<ColorInput>(prop.propertyName.TrimStart('_'), "c_" + prop.propertyName, PortDirection.Input);
            port.Wrapper.Value = material.GetColor(prop.propertyID);
            port.Wrapper.OnColorChanged.Subscribe(c => material.SetColor(prop.propertyID, c)).AddTo(this);
            colorPorts[prop.propertyName] = port;
            GeneratedNode.AddDynamicPortRow(port.Row);
        }

        private void CreateTexturePort(ShaderPropertyInfo prop)
        {
            var port = new DynamicPort<RenderTextureInput>(prop.propertyName.TrimStart('_'), "t_" + prop.propertyName, PortDirection.Input);
            port.Wrapper.OnRenderTextureChanged.Subscribe(t => material.SetTexture(prop.propertyID, t)).AddTo(this);
            texturePorts.Add(port);
            GeneratedNode.AddDynamicPortRow(port.Row);
        }

        /// <summary>Sets a Float/Range property (through its port, so the field shows it); false if the shader has none of that name.</summary>
        public bool TrySetShaderProperty(string propertyName, float value)
        {
            if (!floatPorts.TryGetValue(propertyName, out var port)) return false;
            port.Wrapper.Value = value;
            return true;
        }

        public bool TrySetShaderProperty(string propertyName, Color value)
        {
            if (!colorPorts.TryGetValue(propertyName, out var port)) return false;
            port.Wrapper.Value = value;
            return true;
        }

        private void ApplySavedValues()
        {
            if (data == null) return;
            for (int i = 0; i < data.floatNames.Count && i < data.floatValues.Count; i++)
                TrySetShaderProperty(data.floatNames[i], data.floatValues[i]);
            for (int i = 0; i < data.colorNames.Count && i < data.colorValues.Count; i++)
                TrySetShaderProperty(data.colorNames[i], data.colorValues[i]);
        }

        public override void RefreshFromData()
        {
            if (data == null) return;
            enableInput.Value = data.isEnable;
            ApplySavedValues();
        }

        protected override PolymorphicModuleData GetDerivedModuleData(PolymorphicModuleData md)
        {
            data = (FxShaderModuleData)md;
            data.shaderName = targetShader != null ? targetShader.name : data.shaderName;
            data.fxId = shaderEntry?.fxId ?? data.fxId;
            data.isEnable = enableValue;
            data.floatNames = new List<string>(floatPorts.Keys);
            data.floatValues = new List<float>();
            foreach (var port in floatPorts.Values) data.floatValues.Add(port.Wrapper.Value);
            data.colorNames = new List<string>(colorPorts.Keys);
            data.colorValues = new List<Color>();
            foreach (var port in colorPorts.Values) data.colorValues.Add(port.Wrapper.Value);
            return data;
        }

        protected override void OnModuleDestroy()
        {
            fxChainOutput.OnRemove(SelfStep());
            foreach (var port in floatPorts.Values) port.Dispose();
            foreach (var port in colorPorts.Values) port.Dispose();
            foreach (var port in texturePorts) port.Dispose();
            texturePorts.Clear();
            floatPorts.Clear();
            colorPorts.Clear();
            if (material != null) Destroy(material);
        }
    }
}
