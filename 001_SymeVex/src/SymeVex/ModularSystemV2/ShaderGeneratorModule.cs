/*
 * Renders a chosen shader into a render texture every frame and exposes the shader's float, range
 * and color properties as dynamic input ports. InitWithEntry or TryLoadModuleData builds a
 * material and scans the shader's properties, and InitCustomUI then creates one port per scanned
 * property, so it must run after loading for any ports to appear. Update advances time, sets the
 * _SR_ uniforms and blits into outputRT, which is pushed on renderOutput whenever it is recreated.
 * Per-property values live in floatValues and colorValues, indexed by position in floatProps and
 * colorProps, and are copied into genData on save and read back on load.
 */
using SymeVex.Render3D;
using SymeVex.UIToolkit;
using System;
using System.Collections.Generic;
using UniRx;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.UIElements;

namespace SymeVex.ModularSystemV2
{
    [NodeCategory("Generator", "ShaderGenerator", "Shader Generator Base", 0)]
    public class ShaderGeneratorModule : Module
    {
        public enum ResolutionPreset { FullHD, HD, SD }

        /// <summary>
        /// Indexed by the numeric value of ResolutionPreset, so the order must match the enum:
        /// FullHD 0 gives 1920x1080, HD 1 gives 1280x720 and SD 2 gives 854x480.
        /// </summary>
        private static readonly Vector2Int[] Resolutions =
        {
            new Vector2Int(1920, 1080),
            new Vector2Int(1280, 720),
            new Vector2Int(854, 480)
        };

        /// <summary>
        /// Uniforms written by Update every frame; ScanProperties skips any name starting with
        /// _SR_, so these never get ports.
        /// </summary>
        private static readonly int SrTimeId = Shader.PropertyToID("_SR_Time");
        private static readonly int SrPhaseId = Shader.PropertyToID("_SR_Phase");
        private static readonly int SrResolutionId = Shader.PropertyToID("_SR_Resolution");
        private static readonly int SrSeedId = Shader.PropertyToID("_SR_Seed");

        public override string NodeTitle
        {
            // Uses the entry's display name if it has one, otherwise the shader name, otherwise
            // "Generator".
            get
            {
                if (shaderEntry == null || string.IsNullOrEmpty(shaderEntry.displayName))
                    return targetShader != null ? targetShader.name : "Generator";
                return shaderEntry.displayName;
            }
        }

        [Serializable]
        public class ShaderGeneratorModuleData : PolymorphicModuleData
        {
            public string shaderName;
            public string fxId;
            /// <summary>
            /// Stored as the enum's int value; the default of 1 means HD, and loading clamps it
            /// into 0..2.
            /// </summary>
            public int resolution = 1;
            public float speed = 1f;
            public int seed = 1;
            /// <summary>
            /// Values bind by position, not by name: element i belongs to the i-th float (or color)
            /// property in the shader's scan order.
            /// </summary>
            public List<float> floatValues = new List<float>();
            public List<Color> colorValues = new List<Color>();
        }

        [SerializeField] private ShaderGeneratorModuleData genData;

        private FxShaderDatabase.FxShaderEntry shaderEntry;
        private Shader targetShader;
        private Material genMaterial;
        private RenderTexture outputRT;

        private readonly List<ShaderPropertyInfo> floatProps = new List<ShaderPropertyInfo>();
        private readonly List<ShaderPropertyInfo> colorProps = new List<ShaderPropertyInfo>();

        /// <summary>
        /// Working copies that the port callbacks write into; they are replaced on load and copied
        /// into genData on save.
        /// </summary>
        private List<float> floatValues = new List<float>();
        private List<Color> colorValues = new List<Color>();
        /// <summary>
        /// One reactive per created port, in port order; RefreshFromData writes into them by index
        /// to push saved values into the material and ports.
        /// </summary>
        private readonly List<ReactiveProperty<float>> floatReactive = new List<ReactiveProperty<float>>();
        private readonly List<ReactiveProperty<Color>> colorReactive = new List<ReactiveProperty<Color>>();

        private readonly List<DynamicPort<FloatInput>> floatPorts = new List<DynamicPort<FloatInput>>();
        private readonly List<DynamicPort<ColorInput>> colorPorts = new List<DynamicPort<ColorInput>>();

        /// <summary>
        /// Accumulated shader time, advanced by deltaTime scaled by the speed input.
        /// </summary>
        private float time;

        private VisualElement previewContainer;

        [InputPort("Speed", "Speed", 0)] public FloatInput speedInput = new FloatInput(true);
        [InputPort("Phase", "Phase", 1)] public FloatInput phaseInput = new FloatInput(true);
        [InputPort("Seed", "Seed", 2)] public IntInput seedInput = new IntInput(true);

        [OutputPort("Out", "Render Texture", 0)]
        public RenderTextureOutput renderOutput = new RenderTextureOutput();

        public ReactiveProperty<ResolutionPreset> currentResolution = new ReactiveProperty<ResolutionPreset>(ResolutionPreset.HD);

        public void InitWithEntry(FxShaderDatabase.FxShaderEntry entry)
        {
            // entry is dereferenced here, so it must not be null.
            shaderEntry = entry;
            InitWithShader(entry.shader);
        }

        private void InitWithShader(Shader shader)
        {
            // A null shader leaves the material unset, so Update returns early and the node
            // renders nothing and gets no property ports.
            if (shader == null)
                return;

            targetShader = shader;
            genMaterial = new Material(shader);
            ScanProperties();
        }

        private void ScanProperties()
        {
            // Lists are cleared before the shader check, so a missing shader yields no ports
            // rather than stale ones.
            floatProps.Clear();
            colorProps.Clear();
            if (targetShader == null)
                return;

            int count = targetShader.GetPropertyCount();
            for (int i = 0; i < count; i++)
            {
                string name = targetShader.GetPropertyName(i);
                // _MainTex is left out because Graphics.Blit uses it for its source texture;
                // vector and texture properties fall through the switch and are ignored.
                if (name.StartsWith("_SR_") || name == "_MainTex")
                    continue;

                ShaderPropertyType propType = targetShader.GetPropertyType(i);
                var info = new ShaderPropertyInfo
                {
                    propertyName = name,
                    propertyID = Shader.PropertyToID(name),
                    propertyType = propType,
                    order = i
                };

                switch (propType)
                {
                    case ShaderPropertyType.Float:
                        floatProps.Add(info);
                        break;
                    case ShaderPropertyType.Range:
                        // The range limits are kept so CreateFloatPort can clamp incoming values;
                        // plain Float properties are left unbounded.
                        Vector2 limits = targetShader.GetPropertyRangeLimits(i);
                        info.rangeMin = limits.x;
                        info.rangeMax = limits.y;
                        floatProps.Add(info);
                        break;
                    case ShaderPropertyType.Color:
                        colorProps.Add(info);
                        break;
                }
            }
        }

        /// <summary>
        /// Matches the property kinds ScanProperties keeps; any other type returns null.
        /// </summary>
        public static System.Type PortWrapperTypeFor(ShaderPropertyType type)
        {
            switch (type)
            {
                case ShaderPropertyType.Color: return typeof(ColorInput);
                case ShaderPropertyType.Float:
                case ShaderPropertyType.Range: return typeof(FloatInput);
                default: return null;
            }
        }

        protected override PolymorphicModuleData OnInitializeDerivedModuleData(string id)
        {
            genData = new ShaderGeneratorModuleData
            {
                moduleType = ModuleType.Normal,
                moduleID = id,
                shaderName = targetShader != null ? targetShader.name : "",
                fxId = shaderEntry?.fxId ?? id
            };
            return genData;
        }

        protected override bool TryLoadModuleData(PolymorphicModuleData baseData, string rawJson)
        {
            if (!PolymorphicModuleData.TryCast(baseData, rawJson, out ShaderGeneratorModuleData castedData))
                return false;

            genData = castedData;
            moduleData = genData;

            // Only looks up a shader when none is set yet, so a module already built through
            // InitWithEntry keeps its shader. The entry found by fxId wins; otherwise the shader
            // is found by its saved name.
            if (targetShader == null && !string.IsNullOrEmpty(genData.shaderName))
            {
                shaderEntry = NodeLibrary.GetFxShaderEntry(genData.fxId);
                Shader shader = shaderEntry?.shader != null ? shaderEntry.shader : Shader.Find(genData.shaderName);
                if (shader == null)
                    Debug.LogError("[ShaderGenerator] Shader not found: " + genData.shaderName);
                // Called even with null after the error is logged; it then does nothing, so
                // loading still succeeds with no property ports.
                InitWithShader(shader);
            }

            floatValues = genData.floatValues ?? new List<float>();
            colorValues = genData.colorValues ?? new List<Color>();
            ApplyDataToWrappers();
            return true;
        }

        protected override void SetupEvent()
        {
            // A UniRx ReactiveProperty emits its current value on subscribe, so this builds the
            // texture at once; later resolution changes rebuild it.
            currentResolution.Subscribe(_ => EnsureOutputRT()).AddTo(this);
            ApplyDataToWrappers();
            EnsureOutputRT();
        }

        private void ApplyDataToWrappers()
        {
            if (genData == null)
                return;

            speedInput.Value = genData.speed;
            seedInput.Value = genData.seed;
            // Clamps bad saved values, e.g. 5 becomes 2 (SD) and -1 becomes 0 (FullHD).
            currentResolution.Value = (ResolutionPreset)Mathf.Clamp(genData.resolution, 0, Resolutions.Length - 1);
        }

        private void EnsureOutputRT()
        {
            // Keeps the existing texture when the size already matches, so renderOutput is only
            // re-emitted when the texture actually changes.
            Vector2Int res = Resolutions[(int)currentResolution.Value];
            if (outputRT != null && outputRT.width == res.x && outputRT.height == res.y)
                return;

            if (outputRT != null)
            {
                outputRT.Release();
                UnityEngine.Object.Destroy(outputRT);
            }

            // Half-float ARGB with no depth buffer; the old texture is released and destroyed
            // first.
            outputRT = new RenderTexture(res.x, res.y, 0, RenderTextureFormat.ARGBHalf);
            outputRT.Create();
            renderOutput.OnNext(outputRT);
        }

        public override void InitCustomUI()
        {
            GeneratedNode.InitDynamicPortContainers();
            GeneratedNode.SetTitle(NodeTitle);

            var resolutionEnum = ModuleUIHelper.CreateEnumDropdown<ResolutionPreset>(currentResolution, this);
            GeneratedNode.AddContent(resolutionEnum);

            // Property ports are added here, so the shader must already be scanned and the saved
            // values loaded.
            for (int i = 0; i < floatProps.Count; i++)
                CreateFloatPort(floatProps[i], i);

            for (int i = 0; i < colorProps.Count; i++)
                CreateColorPort(colorProps[i], i);

            previewContainer = NodePreviewUI.CreateContainer(this);
            GeneratedNode.AddContent(previewContainer);

            // Called after every dynamic port is added.
            EdgeManager.instance?.RefreshPortSubscriptions();
        }

        private void CreateFloatPort(ShaderPropertyInfo prop, int index)
        {
            string portKey = "gf_" + prop.propertyName;
            string displayName = prop.propertyName.TrimStart('_');

            var port = new DynamicPort<FloatInput>(displayName, portKey, PortDirection.Input);

            // The saved value is used if one exists at this index, otherwise the material's
            // default, otherwise 0; e.g. with two saved values, the property at index 2 reads its
            // default from the material.
            float initValue = index < floatValues.Count
                ? floatValues[index]
                : genMaterial != null ? genMaterial.GetFloat(prop.propertyID) : 0f;

            // Pads the list so the callbacks below can always write at capturedIndex.
            while (floatValues.Count <= index)
                floatValues.Add(0f);
            floatValues[index] = initValue;

            var reactive = new ReactiveProperty<float>(initValue);
            floatReactive.Add(reactive);

            port.Wrapper.Value = initValue;

            int capturedIndex = index;
            int propertyID = prop.propertyID;
            // E.g. for Range(0,1), an incoming 1.5 is clamped to 1 before it reaches the material,
            // the list and the reactive.
            float min = prop.propertyType == ShaderPropertyType.Range ? prop.rangeMin : float.MinValue;
            float max = prop.propertyType == ShaderPropertyType.Range ? prop.rangeMax : float.MaxValue;

            port.Wrapper
                .OnFloatChanged
                .Subscribe(v =>
                {
                    v = Mathf.Clamp(v, min, max);
                    genMaterial?.SetFloat(propertyID, v);
                    floatValues[capturedIndex] = v;
                    reactive.Value = v;
                })
                .AddTo(this);

            // Skip(1) drops the value replayed on subscribe, so only later changes such as those
            // from RefreshFromData reach the material and the port; values on this path are not
            // clamped.
            reactive.Skip(1)
                .Subscribe(v =>
                {
                    genMaterial?.SetFloat(propertyID, v);
                    port.Wrapper.Value = v;
                })
                .AddTo(this);

            // Sets the material before the first frame so the render matches the port's starting
            // value.
            genMaterial?.SetFloat(propertyID, initValue);
            floatPorts.Add(port);
            GeneratedNode.AddDynamicPortRow(port.Row);
        }

        private void CreateColorPort(ShaderPropertyInfo prop, int index)
        {
            string portKey = "gc_" + prop.propertyName;
            string displayName = prop.propertyName.TrimStart('_');

            var port = new DynamicPort<ColorInput>(displayName, portKey, PortDirection.Input);

            Color initValue = index < colorValues.Count
                ? colorValues[index]
                : genMaterial != null ? genMaterial.GetColor(prop.propertyID) : Color.white;

            while (colorValues.Count <= index)
                colorValues.Add(Color.white);
            colorValues[index] = initValue;

            var reactive = new ReactiveProperty<Color>(initValue);
            colorReactive.Add(reactive);

            port.Wrapper.Value = initValue;

            int capturedIndex = index;
            int propertyID = prop.propertyID;

            port.Wrapper
                .OnColorChanged
                .Subscribe(c =>
                {
                    genMaterial?.SetColor(propertyID, c);
                    colorValues[capturedIndex] = c;
                    reactive.Value = c;
                })
                .AddTo(this);

            // Skip(1) ignores the replay of initValue; later reactive changes update the material
            // and the port.
            reactive.Skip(1)
                .Subscribe(c =>
                {
                    genMaterial?.SetColor(propertyID, c);
                    port.Wrapper.Value = c;
                })
                .AddTo(this);

            genMaterial?.SetColor(propertyID, initValue);
            colorPorts.Add(port);
            GeneratedNode.AddDynamicPortRow(port.Row);
        }

        private void Update()
        {
            // Does nothing until a shader material and an output texture both exist.
            if (genMaterial == null || outputRT == null)
                return;

            // A speed of 0 freezes time and a negative speed runs it backwards.
            time += Time.deltaTime * speedInput.Value;

            // A connected Phase port wins; otherwise the phase is the fractional part of time,
            // e.g. 3.75 gives 0.75 and -0.25 gives 0.75, since Floor(-0.25) is -1.
            float phase = phaseInput.Port != null && phaseInput.Port.ActiveConnectionCount.Value > 0
                ? phaseInput.Value
                : time - Mathf.Floor(time);

            genMaterial.SetFloat(SrTimeId, time);
            genMaterial.SetFloat(SrPhaseId, phase);
            // Packs size and texel size; for HD this is (1280, 720, 1/1280, 1/720).
            genMaterial.SetVector(SrResolutionId, new Vector4(outputRT.width, outputRT.height, 1f / outputRT.width, 1f / outputRT.height));
            genMaterial.SetFloat(SrSeedId, seedInput.Value);

            // With a null source the material is drawn over the whole of outputRT.
            Graphics.Blit(null, outputRT, genMaterial);

            if (NodePreviewUI.ShouldTick(this))
                NodePreviewUI.SetTexture(previewContainer, outputRT);
        }

        /// <summary>
        /// Reapplies speed, seed and resolution, then pushes the saved values into the ports and
        /// the material through the reactives. Only indices present in both lists are written.
        /// After this, the working lists are the same objects as genData's, so later port edits
        /// write into genData directly.
        /// </summary>
        public override void RefreshFromData()
        {
            if (genData == null)
                return;

            ApplyDataToWrappers();

            floatValues = genData.floatValues ?? floatValues;
            colorValues = genData.colorValues ?? colorValues;

            for (int i = 0; i < floatReactive.Count && i < floatValues.Count; i++)
                floatReactive[i].Value = floatValues[i];
            for (int i = 0; i < colorReactive.Count && i < colorValues.Count; i++)
                colorReactive[i].Value = colorValues[i];
        }

        protected override PolymorphicModuleData GetDerivedModuleData(PolymorphicModuleData md)
        {
            genData = (ShaderGeneratorModuleData)md;
            genData.shaderName = targetShader != null ? targetShader.name : genData.shaderName;
            genData.fxId = shaderEntry?.fxId ?? genData.fxId;
            genData.resolution = (int)currentResolution.Value;
            genData.speed = speedInput.Value;
            genData.seed = seedInput.Value;
            // New lists, so the saved data does not share storage with the working lists.
            genData.floatValues = new List<float>(floatValues);
            genData.colorValues = new List<Color>(colorValues);
            return genData;
        }

        /// <summary>
        /// The subscriptions are tied to the module through AddTo(this); this disposes the ports
        /// and destroys the texture and material created by this module.
        /// </summary>
        protected override void OnModuleDestroy()
        {
            foreach (var port in floatPorts)
                port.Dispose();
            foreach (var port in colorPorts)
                port.Dispose();
            floatPorts.Clear();
            colorPorts.Clear();

            if (outputRT != null)
            {
                outputRT.Release();
                UnityEngine.Object.Destroy(outputRT);
            }
            if (genMaterial != null)
                UnityEngine.Object.Destroy(genMaterial);
        }
    }
}
