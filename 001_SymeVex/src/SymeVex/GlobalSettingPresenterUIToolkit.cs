/*
 * Connects a UI Toolkit settings view to four things: the master output resolution, the OSC
 * manager, a list of MIDI input devices, and a runtime UI scale. Start initialises the view,
 * builds the scale dropdown and MIDI list, swaps in a private PanelSettings copy and loads the
 * saved scale index before subscribing, so the first scale application already has a copy to write
 * to. OSC values flow both ways: the manager pushes into the view, and the view assigns back into
 * the manager. The Apply button saves the scale index and sends the typed width and height to the
 * master output. The MIDI rows are rebuilt whenever the device list changes, and their toggles are
 * resynced whenever device states change.
 */
using Cysharp.Threading.Tasks;
using UniRx;
using UnityEngine;
using UnityEngine.UIElements;
using DG.Tweening;
using SymeVex.Layer;
using SymeVex.UIToolkit;
using System.Collections.Generic;

namespace SymeVex
{
    public class GlobalSettingPresenterUIToolkit : MonoBehaviour
    {
        /// <summary>
        /// Supplies the resolution streams shown in the view and receives the new resolution when
        /// Apply is clicked.
        /// </summary>
        [SerializeField] private MasterOutput masterOutput;
        [SerializeField] private OSCManager oscManager;
        [SerializeField] private GlobalSettingViewUIToolkit view;
        [SerializeField] private UnityEngine.UIElements.UIDocument uiDocument;

        // UI Scale presets (percentage values)
        public static readonly float[] ScalePresets = { 0.75f, 1.0f, 1.25f, 1.5f, 1.75f, 2.0f };

        /// <summary>
        /// Must stay index-aligned with ScalePresets, because the selected dropdown index is used
        /// directly as an index into that array; for example "150%" is index 3, which maps to 1.5f.
        /// </summary>
        public static readonly List<string> ScaleChoices = new List<string> { "75%", "100%", "125%", "150%", "175%", "200%" };

        /// <summary>
        /// Copy of the document's PanelSettings made in SetupUIScale; ApplyUIScale changes only
        /// this copy and does nothing while it is null.
        /// </summary>
        private PanelSettings runtimePanelSettings;

        // MIDI device list
        private readonly Dictionary<string, ReactiveProperty<bool>> midiDeviceToggles
            = new Dictionary<string, ReactiveProperty<bool>>();
        /// <summary>
        /// Holds each row's toggle subscription and its toggle property; it is cleared on every
        /// rebuild so old rows stop writing device state, and disposed in OnDestroy.
        /// </summary>
        private readonly CompositeDisposable midiDeviceDisposables = new CompositeDisposable();
        /// <summary>
        /// Stays null when the named element is missing, which turns RebuildMidiDeviceList into a
        /// no-op.
        /// </summary>
        private VisualElement midiDeviceListContainer;

        private void Start()
        {
            // Runs first because every later step reads or subscribes to the view's properties.
            view.Init();

            SetupUIScaleDropdown();
            SetupMidiDeviceList();
            SetupUIScale();
            // LoadUIScale comes after SetupUIScale, so the runtime copy already exists when the
            // saved index reaches ApplyUIScale through the subscription below.
            LoadUIScale();

            // UIスケール変更時に即座に反映
            view.uiScaleIndex.Subscribe(index =>
            {
                // Scale changes take effect immediately but are written to system settings only on
                // Apply.
                ApplyUIScale(index);
            }).AddTo(this);

            // Applyボタンを押したときにsystem_settingsにUIスケールを保存
            view.applyClicked.Subscribe(_ => { SaveUIScale(); }).AddTo(this);

            // Presenter -> View
            masterOutput.OnMasterResolutionX.Subscribe(x => view.width.SetValueAndForceNotify(x))
                .AddTo(this);
            // SetValueAndForceNotify makes the view react even when the incoming value equals the
            // one it already holds.
            masterOutput.OnMasterResolutionY.Subscribe(y => view.height.SetValueAndForceNotify(y))
                .AddTo(this);

            // A second subscriber to the same click, so one Apply both saves the UI scale and sets
            // the master resolution.
            view.applyClicked.Subscribe(_ =>
                {
                    var width = view.width.Value;
                    var height = view.height.Value;
                    masterOutput.SetMasterResolution(width, height);
                })
                .AddTo(this);

            // When the manager pushes a value, the view subscription below writes the same value
            // back into the manager; a UniRx ReactiveProperty does not re-emit an unchanged value,
            // so the round trip stops there.
            oscManager.OscInputToggle.Subscribe(value =>
                view.oscInputEnabled.SetValueAndForceNotify(value)).AddTo(this);
            oscManager.InputPort.Subscribe(value =>
                view.inputPort.SetValueAndForceNotify(value)).AddTo(this);
            oscManager.OscOutputToggle.Subscribe(value =>
                view.oscOutputEnabled.SetValueAndForceNotify(value)).AddTo(this);
            oscManager.IpAddress.Subscribe(value =>
            {
                // The loopback address selects Localhost mode and any other address selects
                // Custom; the address text is pushed in both cases.
                if (value == "127.0.0.1")
                {
                    view.outputMode.Value = GlobalSettingViewUIToolkit.OutputMode.Localhost;
                    view.outputAddress.SetValueAndForceNotify(value);
                }
                else
                {
                    view.outputMode.Value = GlobalSettingViewUIToolkit.OutputMode.Custom;
                    view.outputAddress.SetValueAndForceNotify(value);
                }
            }).AddTo(this);
            oscManager.OutputPort.Subscribe(value =>
                view.outputPort.SetValueAndForceNotify(value)).AddTo(this);

            // View -> Presenter
            view.oscInputEnabled.Subscribe(value => oscManager.OscInputToggle.Value = value)
                .AddTo(this);
            view.inputPort.Subscribe(value => oscManager.InputPort.Value = value).AddTo(this);
            view.oscOutputEnabled.Subscribe(value => oscManager.OscOutputToggle.Value = value)
                .AddTo(this);
            // Any address the view emits is assigned as is; OSCManager then applies it to its
            // client and persists it.
            view.outputAddress.Subscribe(value => oscManager.IpAddress.Value = value).AddTo(this);
            view.outputPort.Subscribe(value => oscManager.OutputPort.Value = value).AddTo(this);
        }

        private void SetupMidiDeviceList()
        {
            var root = uiDocument.rootVisualElement;
            midiDeviceListContainer = root.Q<VisualElement>("midi-device-list");
            if (midiDeviceListContainer == null)
            {
                // When the container is missing, neither the rescan button nor the device events
                // are hooked up.
                Debug.LogWarning("[GlobalSettingPresenter] midi-device-list not found");
                return;
            }

            // Rescan button
            var rescanBtn = root.Q<Button>("midi-rescan-button");
            if (rescanBtn != null)
            {
                rescanBtn.clicked += () =>
                {
                    // A missing MIDI instance makes the click do nothing.
                    RtMidiMultiDevice.instance?.ForceRescan();
                };
            }

            // Subscribe to device change events
            if (RtMidiMultiDevice.instance != null)
            {
                // These handlers are attached only if the instance exists when Start runs, and
                // they are detached in OnDestroy.
                RtMidiMultiDevice.instance.OnInputDevicesChanged += RebuildMidiDeviceList;
                RtMidiMultiDevice.instance.OnInputDeviceStatesChanged += SyncMidiToggleStates;
            }

            // Builds the initial list; later rebuilds come from the device-change event.
            RebuildMidiDeviceList();
        }

        private void RebuildMidiDeviceList()
        {
            if (midiDeviceListContainer == null) return;

            // Dispose old subscriptions
            midiDeviceDisposables.Clear();
            // Clearing the CompositeDisposable first disposes the old rows' subscriptions, so
            // removed toggles can no longer call SetInputDeviceEnabled.
            midiDeviceToggles.Clear();

            midiDeviceListContainer.Clear();

            var instance = RtMidiMultiDevice.instance;
            // A missing instance is treated the same as having no devices.
            var deviceNames = instance != null ? instance.GetInputDeviceNames() : new List<string>();

            // With no devices, a grey placeholder label is shown instead of rows, and
            // midiDeviceToggles stays empty.
            if (deviceNames.Count == 0)
            {
                var emptyLabel = new Label("No MIDI input devices");
                emptyLabel.style.color = new StyleColor(new Color(0.5f, 0.5f, 0.5f));
                emptyLabel.style.fontSize = 12;
                midiDeviceListContainer.Add(emptyLabel);
                return;
            }

            foreach (var deviceName in deviceNames)
            {
                var row = CreateMidiDeviceRow(deviceName);
                midiDeviceListContainer.Add(row);
            }
        }

        private VisualElement CreateMidiDeviceRow(string deviceName)
        {
            var row = new VisualElement();
            row.style.flexDirection = FlexDirection.Row;
            row.style.alignItems = Align.Center;
            row.style.marginBottom = 6;

            // Toggle
            var toggle = new Toggle();
            // The property is what the rest of the class reads and writes for this row.
            var toggleRP = toggle.ToReactiveProperty();
            // Defaults to enabled when there is no MIDI instance; the value is set before
            // subscribing, so the replay on subscribe sends the device the state it just reported.
            toggleRP.Value = RtMidiMultiDevice.instance?.IsInputDeviceEnabled(deviceName) ?? true;

            toggleRP.Subscribe(enabled =>
            {
                RtMidiMultiDevice.instance?.SetInputDeviceEnabled(deviceName, enabled);
            }).AddTo(midiDeviceDisposables);
            // The property itself is disposed along with its subscription on the next rebuild.
            toggleRP.AddTo(midiDeviceDisposables);

            // Keyed by device name, so a repeated name replaces the earlier entry and only the
            // last row with that name is resynced.
            midiDeviceToggles[deviceName] = toggleRP;

            row.Add(toggle);

            // Device name label
            var nameLabel = new Label(deviceName);
            nameLabel.style.color = new StyleColor(new Color(0.85f, 0.85f, 0.85f));
            nameLabel.style.fontSize = 12;
            nameLabel.style.marginLeft = 6;
            row.Add(nameLabel);

            return row;
        }

        /// <summary>
        /// Setting each property's Value notifies only when the state actually changed, and that
        /// change is echoed back to the device through the row's subscription with the same value.
        /// </summary>
        private void SyncMidiToggleStates()
        {
            var instance = RtMidiMultiDevice.instance;
            if (instance == null) return;

            foreach (var kvp in midiDeviceToggles)
            {
                kvp.Value.Value = instance.IsInputDeviceEnabled(kvp.Key);
            }
        }

        private void OnDestroy()
        {
            midiDeviceDisposables.Dispose();

            if (RtMidiMultiDevice.instance != null)
            {
                RtMidiMultiDevice.instance.OnInputDevicesChanged -= RebuildMidiDeviceList;
                RtMidiMultiDevice.instance.OnInputDeviceStatesChanged -= SyncMidiToggleStates;
            }
        }

        /// <summary>
        /// Index 1 is the "100%" entry, used as the dropdown's starting selection.
        /// </summary>
        private void SetupUIScaleDropdown()
        {
            var dropdown = uiDocument.rootVisualElement.Q<DropdownField>("ScaleDropdown");
            if (dropdown != null)
            {
                dropdown.choices = ScaleChoices;
                dropdown.index = 1; // default 100%
                view.InitUIScaleDropdown(dropdown);
                Debug.Log("[GlobalSettingPresenter] UI Scale dropdown initialized");
            }
            else
            {
                Debug.LogWarning("[GlobalSettingPresenter] ScaleDropdown not found");
            }
        }

        /// <summary>
        /// If the document or its PanelSettings is missing, no copy is made and scaling stays
        /// disabled.
        /// </summary>
        private void SetupUIScale()
        {
            if (uiDocument == null || uiDocument.panelSettings == null) return;

            // Create a runtime instance to avoid modifying the shared asset
            runtimePanelSettings = Instantiate(uiDocument.panelSettings);
            // Changing scale on the instantiated copy leaves the PanelSettings asset itself
            // untouched.
            uiDocument.panelSettings = runtimePanelSettings;
        }

        private void ApplyUIScale(int index)
        {
            // Out-of-range indices are ignored rather than clamped.
            if (index < 0 || index >= ScalePresets.Length) return;
            if (runtimePanelSettings == null) return;

            float scale = ScalePresets[index];
            // For example, index 2 sets a scale of 1.25, which is logged as 125%.
            runtimePanelSettings.scale = scale;
            Debug.Log($"[GlobalSettingPresenter] UI Scale applied: {scale * 100f}%");
        }

        private void SaveUIScale()
        {
            // Only the scale index is saved here; the resolution is handled by the other Apply
            // subscriber.
            Serialize.SystemSettings.Values.uiScaleIndex = view.uiScaleIndex.Value;
            Serialize.SystemSettings.Save();
            Debug.Log($"[GlobalSettingPresenter] UI Scale saved: index={view.uiScaleIndex.Value}");
        }

        private void LoadUIScale()
        {
            // A stored index outside the presets is clamped: 9 becomes 5 (200%) and -1 becomes 0
            // (75%).
            int savedIndex = Mathf.Clamp(Serialize.SystemSettings.Values.uiScaleIndex, 0, ScalePresets.Length - 1);
            view.uiScaleIndex.Value = savedIndex;
            Debug.Log($"[GlobalSettingPresenter] UI Scale loaded: index={savedIndex}");
        }
    }
}
