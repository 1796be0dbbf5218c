/*
 * Turns live audio from an input device into a flow field. A LASP SpectrumAnalyzer on a child
 * GameObject analyses the selected device. Each frame Update copies its 256 log-spectrum bands
 * into a one-row float texture. Shader pass 0 then draws the field into a half-float red/green
 * texture at a quarter of the global output size. That texture is sent on the output port each
 * time it is created or resized. Gain can come from the input port, the slider, MIDI or saved
 * data, and each source is clamped to 0..2. The device ID comes from saved data, the endpoint
 * options or the dropdown; a saved device that is no longer present falls back to the first one
 * found.
 */
using SymeVex.UIToolkit;
using UniRx;
using UnityEngine;
using UnityEngine.UIElements;

namespace SymeVex.ModularSystemV2
{
    /// <summary>
    /// 音声スペクトラムを Flow に変換する。
    /// </summary>
    [NodeCategory("Field", "Spectrum Field", "Audio spectrum → flow field (sound pushes pixels)", VersePort.Time,
        searchKeywords: "SpectrumField")]
    public class SpectrumFieldModule : Module
    {
        [System.Serializable]
        public class SpectrumFieldModuleData : PolymorphicModuleData
        {
            public string deviceID;
            public int mode;
            public float gain = 1f;
        }

        public enum FieldMode
        {
            Radial = 0,
            Vertical = 1,
            Horizontal = 2
        }

        [SerializeField] private SpectrumFieldModuleData data;
        private Lasp.SpectrumAnalyzer analyzer;
        private GameObject laspGameObject;
        private Material material;
        private Texture2D stripTexture;
        private RenderTexture outputTexture;
        /// <summary>
        /// Managed buffer that holds one frame of band values on its way from the analyzer into
        /// stripTexture.
        /// </summary>
        private readonly float[] bandLevels = new float[Bands];
        /// <summary>
        /// deviceIDs and deviceNames are parallel lists: entry i in one matches entry i in the
        /// other. RefreshDeviceList rebuilds both together.
        /// </summary>
        private readonly System.Collections.Generic.List<string> deviceIDs = new System.Collections.Generic.List<string>();
        private readonly System.Collections.Generic.List<string> deviceNames = new System.Collections.Generic.List<string>();
        public RenderTexture OutputTexture => outputTexture;

        [InputPort("Gain", "Gain", 0)]
        public FloatInput gainInput = new FloatInput(true);

        [OutputPort("Flow", "Flow", 0)]
        public FlowFieldOutput flowOutput = new FlowFieldOutput();

        public readonly ReactiveProperty<float> currentGain = new ReactiveProperty<float>(1f);
        [Endpoint("mode", "Field Mode", 0)]
        public readonly ReactiveProperty<FieldMode> currentMode = new ReactiveProperty<FieldMode>(FieldMode.Radial);
        [Endpoint("device", "Device", 0, Options = nameof(DeviceOptions))]
        public ReactiveProperty<string> currentDeviceID = new ReactiveProperty<string>("");

        private const int SpectrumFieldPass = 0;
        /// <summary>
        /// Sets the analyzer resolution, the length of the band buffer and the width of the strip
        /// texture, so all three stay equal.
        /// </summary>
        private const int Bands = 256;
        /// <summary>
        /// The output is a quarter of the global resolution along each axis.
        /// </summary>
        private const int ResolutionDivisor = 4;
        private const float MaxGain = 2f;
        /// <summary>
        /// Shader property IDs are looked up once and shared by all instances.
        /// </summary>
        private static readonly int SpectrumTexId = Shader.PropertyToID("_SpectrumTex");
        private static readonly int GainId = Shader.PropertyToID("_Gain");
        private static readonly int ModeId = Shader.PropertyToID("_Mode");
        private static readonly int AspectId = Shader.PropertyToID("_Aspect");

        protected override bool TryLoadModuleData(PolymorphicModuleData baseData, string rawJson)
        {
            if (!PolymorphicModuleData.TryCast(baseData, rawJson, out SpectrumFieldModuleData loaded))
                return false;

            data = loaded;
            Apply(data);
            moduleData = data;
            return true;
        }

        protected override PolymorphicModuleData OnInitializeDerivedModuleData(string id)
        {
            data = new SpectrumFieldModuleData
            {
                moduleType = ModuleType.Normal,
                moduleID = id
            };
            Apply(data);
            return data;
        }

        private void Apply(SpectrumFieldModuleData value)
        {
            currentGain.Value = Mathf.Clamp(value.gain, 0f, MaxGain);
            gainInput.Value = currentGain.Value;
            // Mode is stored as an int, and an undefined value such as 5 falls back to Radial. An
            // empty stored device ID leaves the current device unchanged.
            currentMode.Value = System.Enum.IsDefined(typeof(FieldMode), value.mode)
                ? (FieldMode)value.mode
                : FieldMode.Radial;
            if (!string.IsNullOrEmpty(value.deviceID))
                currentDeviceID.Value = value.deviceID;
        }

        protected override void SetupEvent()
        {
            var shader = Resources.Load<Shader>("SRSpectrumField");
            if (shader == null)
                Debug.LogError("[SpectrumField] Resources/SRSpectrumField シェーダが見つかりません。");
            else
                material = new Material(shader) { name = "SpectrumField (Runtime)" };

            // One texel per band in a single row. Bilinear filtering lets the shader sample
            // between bands.
            stripTexture = new Texture2D(Bands, 1, TextureFormat.RFloat, false)
            {
                wrapMode = TextureWrapMode.Clamp,
                filterMode = FilterMode.Bilinear,
                name = "SpectrumField Bands"
            };

            // Port values are clamped before they become currentGain. For example, 3 becomes 2,
            // and that 2 is written back to the port.
            gainInput.OnFloatChanged.Subscribe(v =>
            {
                float clamped = Mathf.Clamp(v, 0f, MaxGain);
                currentGain.Value = clamped;
                if (!Mathf.Approximately(clamped, v))
                    gainInput.Value = clamped;
            }).AddTo(this);

            // Copies gain set by the slider, MIDI or a load back into the port value, so both hold
            // the same number.
            currentGain.Subscribe(v => gainInput.Value = v).AddTo(this);
            // A UniRx ReactiveProperty emits its current value on Subscribe, so a device ID that
            // is already set opens at once. Setting the same value again does not emit, so
            // choosing the current device again does not rebuild the analyzer.
            currentDeviceID.Subscribe(deviceID =>
            {
                if (!string.IsNullOrEmpty(deviceID))
                    SetupAudioDevice(deviceID);
            }).AddTo(this);

            // Runs after the device subscription, so a first device chosen here is opened through
            // that subscriber.
            InitializeDevice();
        }

        private void InitializeDevice()
        {
            RefreshDeviceList();
            if (string.IsNullOrEmpty(currentDeviceID.Value) && deviceIDs.Count > 0)
                currentDeviceID.Value = deviceIDs[0];
        }

        private void RefreshDeviceList()
        {
            deviceIDs.Clear();
            deviceNames.Clear();
            foreach (var device in Lasp.AudioSystem.InputDevices)
            {
                deviceIDs.Add(device.ID);
                deviceNames.Add(device.Name);
            }
        }

        /// <summary>
        /// Supplies the choices for the device endpoint. It rescans on each call so that newly
        /// attached devices appear.
        /// </summary>
        private System.Collections.Generic.List<ControlOption> DeviceOptions()
        {
            RefreshDeviceList();
            var options = new System.Collections.Generic.List<ControlOption>();
            for (int i = 0; i < deviceIDs.Count; i++)
                options.Add(new ControlOption(deviceIDs[i], deviceNames[i]));
            return options;
        }

        private void ClearFieldOutput()
        {
            if (outputTexture == null) return;
            var previous = RenderTexture.active;
            RenderTexture.active = outputTexture;
            // Clears colour only, because the texture was created without a depth buffer.
            GL.Clear(false, true, Color.clear);
            RenderTexture.active = previous;
        }

        private void SetupAudioDevice(string deviceID)
        {
            // Removes the analyzer of the previous device and zeroes the field, so the old
            // spectrum stops driving the flow.
            if (laspGameObject != null)
            {
                Destroy(laspGameObject);
                analyzer = null;
                ClearFieldOutput();
            }

            RefreshDeviceList();
            // When there are no devices at all, analyzer stays null and Update returns after
            // EnsureOutput.
            if (!deviceIDs.Contains(deviceID))
            {
                if (deviceIDs.Count == 0)
                {
                    Debug.LogWarning("[SpectrumField] 入力デバイスが1つも無い");
                    return;
                }
                Debug.LogWarning($"[SpectrumField] 保存デバイス '{deviceID}' が見つからない → '{deviceNames[0]}' にフォールバック");
                deviceID = deviceIDs[0];
            }

            laspGameObject = new GameObject("SpectrumAnalyzer");
            laspGameObject.transform.SetParent(transform);
            analyzer = laspGameObject.AddComponent<Lasp.SpectrumAnalyzer>();
            analyzer.deviceID = deviceID;
            // Matching Bands lets Update copy a full 256-band row from logSpectrumArray.
            analyzer.resolution = Bands;
            analyzer.autoGain = true;
            analyzer.dynamicRange = 40f;
        }

        private void Update()
        {
            if (material == null || stripTexture == null) return;

            EnsureOutput();
            if (outputTexture == null || analyzer == null) return;

            var dst = analyzer.logSpectrumArray;
            // Skips frames where the spectrum buffer is not yet allocated or holds fewer than 256
            // values.
            if (!dst.IsCreated || dst.Length < Bands) return;

            Unity.Collections.NativeArray<float>.Copy(dst, 0, bandLevels, 0, Bands);
            // Writes the 256 floats into the RFloat row, and Apply(false) uploads it without
            // rebuilding mipmaps.
            stripTexture.SetPixelData(bandLevels, 0);
            stripTexture.Apply(false);

            material.SetTexture(SpectrumTexId, stripTexture);
            material.SetFloat(GainId, currentGain.Value);
            material.SetFloat(ModeId, (int)currentMode.Value);
            // A 480x270 output gives an aspect of about 1.78. The floor of 1 on the height
            // prevents division by zero.
            material.SetFloat(AspectId, (float)outputTexture.width / Mathf.Max(1, outputTexture.height));
            // With no source texture, the shader draws the field from _SpectrumTex and the other
            // properties alone.
            Graphics.Blit(null, outputTexture, material, SpectrumFieldPass);
        }

        private void EnsureOutput()
        {
            // A 1280x720 global size gives 320x180. The texture is rebuilt whenever the global
            // size changes.
            int width = Mathf.Max(1, GlobalSettings.Instance.Global_x_width / ResolutionDivisor);
            int height = Mathf.Max(1, GlobalSettings.Instance.Global_y_height / ResolutionDivisor);
            if (outputTexture != null && outputTexture.width == width && outputTexture.height == height)
                return;
            ReleaseOutput();
            outputTexture = new RenderTexture(width, height, 0, RenderTextureFormat.RGHalf)
            {
                filterMode = FilterMode.Bilinear,
                wrapMode = TextureWrapMode.Clamp,
                name = "SpectrumField Flow"
            };
            outputTexture.Create();
            ClearFieldOutput();
            // Publishes the new FlowField so that downstream modules receive the new texture.
            flowOutput.OnNext(new FlowField(outputTexture));
        }

        public override void InitCustomUI()
        {
            if (deviceNames.Count == 0) RefreshDeviceList();

            var root = new VisualElement();
            // With no devices, a single "No Device" entry is shown. Choosing it matches no name,
            // so the device stays unchanged.
            var deviceDropdown = new DropdownField(deviceNames.Count > 0 ? deviceNames : new System.Collections.Generic.List<string> { "No Device" }, 0);

            if (!string.IsNullOrEmpty(currentDeviceID.Value))
            {
                int idx = deviceIDs.IndexOf(currentDeviceID.Value);
                if (idx >= 0) deviceDropdown.SetValueWithoutNotify(deviceNames[idx]);
            }

            deviceDropdown.RegisterValueChangedCallback(evt =>
            {
                // Names map back to IDs by position. If two devices share a name, IndexOf returns
                // the first, so that device is chosen.
                int index = deviceNames.IndexOf(evt.newValue);
                if (index >= 0) currentDeviceID.Value = deviceIDs[index];
            });

            // Keeps the dropdown in step with device changes made through the endpoint or a load.
            // SetValueWithoutNotify keeps the callback above from firing and writing the ID again.
            currentDeviceID
                .Subscribe(id =>
                {
                    int idx = deviceIDs.IndexOf(id);
                    if (idx >= 0) deviceDropdown.SetValueWithoutNotify(deviceNames[idx]);
                })
                .AddTo(this);
            deviceDropdown.AddToClassList("non-draggable-node-ui");
            root.Add(deviceDropdown);
            // These anchor keys match the names given in the Endpoint attributes.
            ControlEndpointAnchors.Register(this, "device", deviceDropdown);

            var modeField = ModuleUIHelper.CreateEnumDropdown<FieldMode>(currentMode, this);
            root.Add(modeField);
            ControlEndpointAnchors.Register(this, "mode", modeField);

            var slider = ModuleUIHelper.CreateSlider(currentGain, this, 0f, MaxGain);
            slider.label = "Gain";
            root.Add(slider);
            // Maps a MIDI value of 0..1 onto 0..MaxGain, so 0.25 gives 0.5.
            RegisterMidiControl("gain", v => currentGain.Value = Mathf.Lerp(0f, MaxGain, v), slider);

            GeneratedNode.AddContent(root);
        }

        public override void RefreshFromData()
        {
            // Pushes the stored values back into the reactive properties and the gain port.
            if (data != null)
                Apply(data);
        }


        protected override PolymorphicModuleData GetDerivedModuleData(PolymorphicModuleData md)
        {
            data = (SpectrumFieldModuleData)md;
            data.deviceID = currentDeviceID.Value;
            data.gain = currentGain.Value;
            // The mode is saved as its int value, which Apply checks on load.
            data.mode = (int)currentMode.Value;
            return data;
        }

        private void ReleaseOutput()
        {
            if (outputTexture == null) return;
            outputTexture.Release();
            Destroy(outputTexture);
            outputTexture = null;
        }

        /// <summary>
        /// Frees the output render texture, the analyzer object, the strip texture and the
        /// material, then disposes the gain port.
        /// </summary>
        protected override void OnModuleDestroy()
        {
            ReleaseOutput();
            if (laspGameObject != null)
                Destroy(laspGameObject);
            if (stripTexture != null)
                Destroy(stripTexture);
            if (material != null)
                Destroy(material);
            gainInput.Dispose();
        }
    }
}
