/*
 * Lights a pad on a MIDI controller by sending a note-on whose velocity stands for a color. A
 * color input, trigger or picker change calls SendLedMessage. That method maps the current color
 * to a velocity through the selected preset, or through grayscale when there is none, and sends it
 * on the stored channel and note to the device chosen by name. Loading, saving and the node's
 * controls all read and write the same reactive properties. Each control subscribes to its
 * property, so outside changes redraw it without firing its own callback. The device is saved both
 * as a name and as an index into the current port list.
 */
using Newtonsoft.Json;
using System.Collections.Generic;
using SymeVex.UIToolkit;
using UniRx;
using UnityEngine;
using UnityEngine.UIElements;

namespace SymeVex.ModularSystemV2
{
    [NodeCategory("I/O", "MIDI LED", "MIDI LED", 2, "midi_led")]
    public class MidiLedModule : Module
    {
        [SerializeField]
        private MidiLedModuleData midiLedModuleData;

        [InputPort("Color", "Color", 0)]
        public ColorInput colorInput = new ColorInput();
        [InputPort("Note", "Note", 0)]
        public FloatInput noteInput = new FloatInput(false);
        [InputPort("Trigger", "Trig", 0)]
        public TriggerInput triggerInput = new TriggerInput(true);

        /// <summary>
        /// The Endpoint attributes expose device and preset to the control system, with option
        /// lists from DeviceNameOptions and PresetOptions.
        /// </summary>
        [Endpoint("device", "Device", 0, Options = nameof(DeviceNameOptions))]
        public ReactiveProperty<string> currentDeviceName = new ReactiveProperty<string>("");
        [Endpoint("preset", "Preset", 0, Options = nameof(PresetOptions))]
        public ReactiveProperty<string> currentPresetName = new ReactiveProperty<string>("");
        /// <summary>
        /// Channel and note are clamped again when sent, so out-of-range loaded or learned values
        /// still produce valid MIDI.
        /// </summary>
        public ReactiveProperty<int> currentChannel = new ReactiveProperty<int>(0);
        public ReactiveProperty<int> currentNote = new ReactiveProperty<int>(36);
        public ReactiveProperty<Color> currentColor = new ReactiveProperty<Color>(Color.green);

        [System.Serializable]
        public class MidiLedModuleData : PolymorphicModuleData
        {
            /// <summary>
            /// Used only when deviceName is empty on load; see ResolveLoadedDeviceName.
            /// </summary>
            public int deviceIndex = 0;
            public int channel = 0;
            public int note = 0;
            public string deviceName = "";
            public string presetName = "";
            public Color defaultColor = Color.green;
        }

        protected override PolymorphicModuleData OnInitializeDerivedModuleData(string id)
        {
            midiLedModuleData = new MidiLedModuleData();
            midiLedModuleData.moduleType = ModuleType.Normal;
            midiLedModuleData.moduleID = id;
            return midiLedModuleData;
        }

        protected override bool TryLoadModuleData(PolymorphicModuleData baseData, string rawJson)
        {
            if (PolymorphicModuleData.TryCast<MidiLedModuleData>(baseData, rawJson, out var typed))
            {
                midiLedModuleData = typed;

                // Prefers the saved name and falls back to the saved index only when the name is
                // empty.
                currentDeviceName.Value = ResolveLoadedDeviceName(typed.deviceName, typed.deviceIndex);
                currentPresetName.Value = midiLedModuleData.presetName;
                currentChannel.Value = midiLedModuleData.channel;
                currentNote.Value = midiLedModuleData.note;
                currentColor.Value = midiLedModuleData.defaultColor;

                moduleData = midiLedModuleData;
                return true;
            }
            return false;
        }

        /// <summary>
        /// Looked up again on every preset name change. When it is null, SendLedMessage falls back
        /// to grayscale.
        /// </summary>
        private MidiLedPreset currentPreset;

        protected override void SetupEvent()
        {
            // Initialize color input with current value
            colorInput.Value = currentColor.Value;
            noteInput.Value = currentNote.Value;

            // Subscribe to preset changes
            currentPresetName.Subscribe(name =>
            {
                // A ReactiveProperty replays its current value on subscribe, so the loaded preset
                // name is resolved at once.
                currentPreset = MidiLedPresetManager.GetPreset(name);
            }).AddTo(this);

            // Color input changes the color and sends it at once
            colorInput.OnColorChanged.Subscribe(color =>
            {
                // A new color also fires the currentColor subscription below, which sends too.
                // This explicit send covers an unchanged color, which ReactiveProperty does not
                // publish again.
                currentColor.Value = color;
                SendLedMessage();
            }).AddTo(this);

            // Direct note-in to change note immediately
            noteInput.OnFloatChanged.Subscribe(note =>
            {
                // Rounds to the nearest whole note, so 60.6 becomes 61. This only retargets the
                // note and sends nothing.
                currentNote.Value = Mathf.RoundToInt(note);
            }).AddTo(this);

            // Direct trigger-in to output directly
            triggerInput.OnTriggerChanged.Subscribe(_ =>
            {
                SendLedMessage();
            }).AddTo(this);

            // Direct currentColor changing to output
            currentColor.Subscribe(_ =>
            {
                // Subscribing replays the current color, so one LED message goes out when setup
                // runs.
                SendLedMessage();
            }).AddTo(this);
        }

        /// <summary>
        /// Lists the available ports plus the saved name when that device is not currently present.
        /// </summary>
        private System.Collections.Generic.List<string> DeviceNameOptions()
        {
            return MidiOutputDeviceDropdown.EnumerateDeviceNames(currentDeviceName.Value);
        }

        /// <summary>
        /// The first option has an empty value labelled (None), which clears the preset.
        /// </summary>
        private System.Collections.Generic.List<ControlOption> PresetOptions()
        {
            var options = new System.Collections.Generic.List<ControlOption>
            {
                new ControlOption("", "(None)")
            };
            foreach (string name in MidiLedPresetManager.GetPresetNames())
                options.Add(new ControlOption(name, name));
            return options;
        }

        private void SendLedMessage()
        {
            var manager = RtMidiMultiDevice.instance;
            if (manager == null) return;

            int velocity;
            if (currentPreset != null)
            {
                velocity = currentPreset.FindClosestVelocity(currentColor.Value);
            }
            else
            {
                // Fallback to simple grayscale if no valid preset
                velocity = Mathf.RoundToInt(currentColor.Value.grayscale * 127f);
            }

            // Clamping keeps values in MIDI range: channels 0–15 and notes 0–127. A saved note of
            // 200, for example, is sent as 127.
            int channel = Mathf.Clamp(currentChannel.Value, 0, 15);
            int note = Mathf.Clamp(currentNote.Value, 0, 127);

            manager.SendNoteOnByName(currentDeviceName.Value, channel, note, velocity);
        }

        private string ResolveLoadedDeviceName(string savedName, int savedIndex)
        {
            if (!string.IsNullOrEmpty(savedName)) return savedName;
            // With no device manager the list is empty, so any saved index resolves to an empty
            // name.
            var names = RtMidiMultiDevice.instance?.GetOutputPortNames() ?? new string[0];
            if (savedIndex < 0 || savedIndex >= names.Length) return "";
            return names[savedIndex];
        }

        private int ResolveDeviceIndexForSave(string deviceName)
        {
            var names = RtMidiMultiDevice.instance?.GetOutputPortNames() ?? new string[0];
            int idx = System.Array.IndexOf(names, deviceName);
            // An unknown or empty name saves index 0, which on load resolves to whatever port is
            // first at that time.
            return idx < 0 ? 0 : idx;
        }

        public override void InitCustomUI()
        {
            // Passing this module as owner makes the dropdown refresh whenever the device name
            // changes.
            var deviceDropdown = MidiOutputDeviceDropdown.Create(currentDeviceName, this);
            GeneratedNode.AddContent(deviceDropdown);
            ControlEndpointAnchors.Register(this, "device", deviceDropdown);

            // Preset dropdown
            string[] presetNames = MidiLedPresetManager.GetPresetNames();
            // (None) sits at index 0, so every preset name is shifted by one position.
            var presetChoices = new List<string> { "(None)" };
            presetChoices.AddRange(presetNames);

            var presetDropdown = new DropdownField("Preset", presetChoices, 0);

            // Set initial value if preset is set
            if (!string.IsNullOrEmpty(currentPresetName.Value))
            {
                int index = presetChoices.IndexOf(currentPresetName.Value);
                // The index lookup only matches presets present in the list when the UI is built.
                if (index >= 0) presetDropdown.index = index;
            }

            presetDropdown.RegisterValueChangedCallback(evt =>
            {
                // Maps the (None) label back to the empty name that means no preset.
                currentPresetName.Value = evt.newValue == "(None)" ? "" : evt.newValue;
            });

            // Preset changes sent from outside
            currentPresetName.Subscribe(name =>
            {
                // Sync dropdown (SetValueWithoutNotify)
                presetDropdown.SetValueWithoutNotify(string.IsNullOrEmpty(name) ? "(None)" : name);
            }).AddTo(this);

            GeneratedNode.AddContent(presetDropdown);
            ControlEndpointAnchors.Register(this, "preset", presetDropdown);

            // Channel field (IntegerField uses Subscribe—no custom classes)
            var channelField = new IntegerField("Channel");
            channelField.value = currentChannel.Value;
            channelField.RegisterValueChangedCallback(evt =>
            {
                // Typed values are clamped, so 20 becomes 15. The subscription below then writes
                // the clamped value back into the field.
                currentChannel.Value = Mathf.Clamp(evt.newValue, 0, 15);
            });
            currentChannel.Subscribe(v =>
            {
                channelField.SetValueWithoutNotify(v);
            }).AddTo(this);
            GeneratedNode.AddContent(channelField);

            // Note field (IntegerField)
            var noteField = new IntegerField("Note");
            noteField.value = currentNote.Value;
            noteField.RegisterValueChangedCallback(evt =>
            {
                currentNote.Value = Mathf.Clamp(evt.newValue, 0, 127);
            });
            currentNote.Subscribe(v =>
            {
                noteField.SetValueWithoutNotify(v);
            }).AddTo(this);
            GeneratedNode.AddContent(noteField);

            // Learn button
            var learnButton = new Button();
            learnButton.text = "Learn";
            learnButton.style.marginTop = 4f;
            // Learn state lives in locals captured by the closures, so it belongs to this one
            // button.
            bool isLearning = false;
            System.Action<string, MidiInputManager.MidiChannel, int, float> learnHandler = null;
            learnButton.clicked += () =>
            {
                if (!isLearning)
                {
                    isLearning = true;
                    learnButton.text = "Learning...";
                    learnButton.style.backgroundColor = new Color(0.8f, 0.2f, 0.2f);
                    // The first note-on from any device sets channel and note, ends learning and
                    // unhooks itself. The device name and velocity are ignored.
                    learnHandler = (deviceName, channel, note, value) =>
                    {
                        currentChannel.Value = (int)channel;
                        currentNote.Value = note;
                        isLearning = false;
                        learnButton.text = "Learn";
                        learnButton.style.backgroundColor = StyleKeyword.Null;
                        RtMidiMultiDevice.noteOnDelegate -= learnHandler;
                    };
                    RtMidiMultiDevice.noteOnDelegate += learnHandler;
                }
                else
                {
                    isLearning = false;
                    learnButton.text = "Learn";
                    learnButton.style.backgroundColor = StyleKeyword.Null;
                    // A second click while learning cancels and leaves channel and note unchanged.
                    RtMidiMultiDevice.noteOnDelegate -= learnHandler;
                }
            };
            GeneratedNode.AddContent(learnButton);

            // Color picker (no mode dropdown, no sliders, no alpha)
            var colorPicker = new SynapseColorPicker();
            colorPicker.Value = currentColor.Value;
            colorPicker.ShowModeDropdown = false;
            colorPicker.SliderMode = ColorSliderMode.None;
            colorPicker.ShowAlpha = false;
            colorPicker.style.minHeight = 120f;
            colorPicker.style.marginTop = 4f;
            colorPicker.AddToClassList("non-draggable-node-ui");

            // Picker changes → internal state
            colorPicker.OnColorChanged.Subscribe(color =>
            {
                // Writing currentColor sends the LED message through the subscription made in
                // SetupEvent.
                currentColor.Value = color;
            }).AddTo(this);

            // Internal state changes (e.g. from a ColorInput connection) → refresh picker
            currentColor.Subscribe(color =>
            {
                // If setting Value raises OnColorChanged again, currentColor does not republish
                // the same color, so the loop stops.
                colorPicker.Value = color;
            }).AddTo(this);

            GeneratedNode.AddContent(colorPicker);
        }

        protected override PolymorphicModuleData GetDerivedModuleData(PolymorphicModuleData md)
        {
            midiLedModuleData = (MidiLedModuleData)md;

            midiLedModuleData.deviceName = currentDeviceName.Value;
            // The index is saved alongside the name as a load fallback.
            midiLedModuleData.deviceIndex = ResolveDeviceIndexForSave(currentDeviceName.Value);
            midiLedModuleData.presetName = currentPresetName.Value;
            midiLedModuleData.channel = currentChannel.Value;
            midiLedModuleData.note = currentNote.Value;
            midiLedModuleData.defaultColor = currentColor.Value;

            md = midiLedModuleData;
            return md;
        }
    }
}
