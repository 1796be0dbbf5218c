/*
 * Turns the spectrum of a live audio input into a render texture. A LASP SpectrumAnalyzer on a
 * child GameObject supplies 256 bands. Update scales them by the gain input into a 256x1 grayscale
 * strip and blits the strip into a 256x256 texture, which is sent on the output once in
 * SetupEvent. The chosen device is held in a reactive property: each non-empty value rebuilds the
 * analyzer, and the node's dropdown both sets and mirrors it. Update does nothing until both the
 * analyzer and the output texture exist, and OnModuleDestroy frees what SetupEvent created.
 */
using System;
using System.Collections.Generic;
using Lasp;
using UnityEngine;
using UnityEngine.UIElements;
using UniRx;
using SymeVex.UIToolkit;

namespace SymeVex.ModularSystemV2
{
    [NodeCategory("Audio", "SpectrumRT", "Audio spectrum → RT (for displace etc.)", 3, "SpectrumRT")]
    public class SpectrumRTModule : Module
    {
        private const int Bands = 256;
        /// <summary>
        /// Blitting the one-pixel-high strip into this square stretches it vertically. Each column
        /// then holds one band, and bilinear filtering blends neighbouring bands horizontally.
        /// </summary>
        private const int OutSize = 256;

        [OutputPort("Out", "Spectrum RT", 0)]
        public RenderTextureOutput renderOutput = new RenderTextureOutput();

        [InputPort("Gain", "Gain", 0)]
        public FloatInput gainInput = new FloatInput(true);

        [Endpoint("device", "Device", 0, Options = "DeviceOptions")]
        public ReactiveProperty<string> currentDeviceID = new ReactiveProperty<string>("");

        [Serializable]
        public class SpectrumRTModuleData : PolymorphicModuleData
        {
            public string deviceID;
            public float gain = 1f;
        }

        [SerializeField] private SpectrumRTModuleData spectrumData;

        private readonly List<string> deviceIDs = new List<string>();
        private readonly List<string> deviceNames = new List<string>();

        private SpectrumAnalyzer analyzer;
        private GameObject laspGameObject;
        private Texture2D stripTexture;
        private RenderTexture outputBuffer;
        private Color32[] pixels;

        protected override PolymorphicModuleData OnInitializeDerivedModuleData(string id)
        {
            spectrumData = new SpectrumRTModuleData { moduleType = ModuleType.Normal, moduleID = id };
            return spectrumData;
        }

        protected override bool TryLoadModuleData(PolymorphicModuleData baseData, string rawJson)
        {
            if (PolymorphicModuleData.TryCast(baseData, rawJson, out SpectrumRTModuleData loadedData))
            {
                spectrumData = loadedData;
                moduleData = spectrumData;
                ApplyDataToWrappers();
                return true;
            }
            return false;
        }

        protected override void SetupEvent()
        {
            stripTexture = new Texture2D(Bands, 1, TextureFormat.RGBA32, false);
            stripTexture.wrapMode = TextureWrapMode.Clamp;
            stripTexture.filterMode = FilterMode.Bilinear;

            pixels = new Color32[Bands];

            outputBuffer = new RenderTexture(OutSize, OutSize, 0, RenderTextureFormat.ARGB32);
            outputBuffer.Create();
            // The same texture object is kept for the module's lifetime, so it is published once
            // and later frames only rewrite its contents.
            renderOutput.OnNext(outputBuffer);

            // A UniRx ReactiveProperty emits its current value on subscribe. The initial empty ID
            // is skipped here, so the analyzer is first built when ApplyDataToWrappers or
            // InitializeDevice assigns an ID below.
            currentDeviceID
                .Subscribe(deviceID =>
                {
                    if (!string.IsNullOrEmpty(deviceID)) SetupAudioDevice(deviceID);
                })
                .AddTo(this);

            // Order matters here: the saved device ID is applied first, and InitializeDevice falls
            // back to the first device only when nothing was saved.
            ApplyDataToWrappers();
            InitializeDevice();
        }

        private void ApplyDataToWrappers()
        {
            if (spectrumData == null) return;
            gainInput.Value = spectrumData.gain;
            if (!string.IsNullOrEmpty(spectrumData.deviceID))
                currentDeviceID.Value = spectrumData.deviceID;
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

            foreach (var device in AudioSystem.InputDevices)
            {
                deviceIDs.Add(device.ID);
                deviceNames.Add(device.Name);
            }
        }

        private List<ControlOption> DeviceOptions()
        {
            // The list is rebuilt on every call, so the options show the devices attached at that
            // moment.
            RefreshDeviceList();
            var options = new List<ControlOption>();
            for (int i = 0; i < deviceIDs.Count; i++)
                options.Add(new ControlOption(deviceIDs[i], deviceNames[i]));
            return options;
        }

        private void SetupAudioDevice(string deviceID)
        {
            // Any previous analyzer is torn down before a new one is made, so only the newest one
            // is kept. Unity's Destroy takes effect at the end of the frame.
            if (laspGameObject != null)
            {
                Destroy(laspGameObject);
                analyzer = null;
            }

            // 保存デバイスが現環境に無ければ先頭にフォールバック
            RefreshDeviceList();
            // When falling back, only the analyzer uses the first device. currentDeviceID keeps
            // the requested ID, and that is the ID GetDerivedModuleData saves.
            if (!deviceIDs.Contains(deviceID))
            {
                // With no devices the analyzer stays null, so Update stays idle.
                if (deviceIDs.Count == 0)
                {
                    Debug.LogWarning("[SpectrumRT] 入力デバイスが1つも無い");
                    return;
                }
                Debug.LogWarning($"[SpectrumRT] 保存デバイス '{deviceID}' が見つからない → '{deviceNames[0]}' にフォールバック");
                deviceID = deviceIDs[0];
            }

            laspGameObject = new GameObject("SpectrumAnalyzer");
            laspGameObject.transform.SetParent(transform);

            analyzer = laspGameObject.AddComponent<SpectrumAnalyzer>();
            analyzer.deviceID = deviceID;
            analyzer.resolution = Bands;
            analyzer.autoGain = true;
            analyzer.dynamicRange = 40f;
        }

        // Copy LASP's spectrum into the 256x1 strip.
        private void Update()
        {
            if (analyzer == null || outputBuffer == null) return;

            ReadOnlySpan<float> spectrum;
            try
            {
                spectrum = analyzer.spectrumSpan;
            }
            catch (Exception)
            {
                return; // spectrum not ready yet
            }
            if (spectrum.Length == 0) return;

            // A negative gain is clamped to zero, which gives a black strip.
            float gain = Mathf.Max(0f, gainInput.Value);
            // If LASP returns fewer than 256 bands, the remaining pixels keep whatever they last
            // held.
            int bands = Mathf.Min(spectrum.Length, Bands);

            for (int i = 0; i < bands; i++)
            {
                // Example: a band of 0.5 with gain 1.5 gives 0.75; times 255 that is 191.25, which
                // truncates to 191. Anything at or above 1 after gain saturates at 255.
                byte v = (byte)(Mathf.Clamp01(spectrum[i] * gain) * 255f);
                pixels[i] = new Color32(v, v, v, 255);
            }

            stripTexture.SetPixels32(pixels);
            stripTexture.Apply(false);
            Graphics.Blit(stripTexture, outputBuffer);
        }

        public override void InitCustomUI()
        {
            if (deviceNames.Count == 0) RefreshDeviceList();
            // With no devices a single placeholder entry is shown. It matches no name in
            // deviceNames, so picking it never changes the device.
            var deviceDropdown = new DropdownField(deviceNames.Count > 0 ? deviceNames : new System.Collections.Generic.List<string> { "No Device" }, 0);

            if (!string.IsNullOrEmpty(currentDeviceID.Value))
            {
                int idx = deviceIDs.IndexOf(currentDeviceID.Value);
                if (idx >= 0) deviceDropdown.SetValueWithoutNotify(deviceNames[idx]);
            }

            deviceDropdown.RegisterValueChangedCallback(evt =>
            {
                // Names are mapped back to IDs by list position. IndexOf returns the first match,
                // so devices that share a name resolve to the first one's ID.
                int idx = deviceNames.IndexOf(evt.newValue);
                if (idx >= 0) currentDeviceID.Value = deviceIDs[idx];
            });

            // Keeps the dropdown in step with device changes made elsewhere, such as from loaded
            // data. SetValueWithoutNotify stops these updates from firing the callback above and
            // looping back.
            currentDeviceID
                .Subscribe(id =>
                {
                    int idx = deviceIDs.IndexOf(id);
                    if (idx >= 0) deviceDropdown.SetValueWithoutNotify(deviceNames[idx]);
                })
                .AddTo(this);

            deviceDropdown.AddToClassList("non-draggable-node-ui");
            GeneratedNode.AddContent(deviceDropdown);
            ControlEndpointAnchors.Register(this, "device", deviceDropdown);

            GeneratedNode.AddContent(ModuleUIHelper.CreateTexturePreview(() => outputBuffer));
        }

        public override void RefreshFromData()
        {
            ApplyDataToWrappers();
        }

        protected override PolymorphicModuleData GetDerivedModuleData(PolymorphicModuleData md)
        {
            spectrumData = (SpectrumRTModuleData)md;
            spectrumData.deviceID = currentDeviceID.Value;
            spectrumData.gain = gainInput.Value;
            return spectrumData;
        }

        protected override void OnModuleDestroy()
        {
            if (laspGameObject != null) Destroy(laspGameObject);
            if (stripTexture != null) Destroy(stripTexture);
            if (outputBuffer != null)
            {
                // The render texture's GPU memory is released before the object itself is
                // destroyed.
                outputBuffer.Release();
                Destroy(outputBuffer);
            }
        }
    }
}
