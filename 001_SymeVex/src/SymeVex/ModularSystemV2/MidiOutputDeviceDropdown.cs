using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;
using UniRx;

namespace SymeVex.ModularSystemV2
{
    /// <summary>
    /// MIDI output device picker used in module UIs: a dropdown listing each RtMidi output port by name.
    /// </summary>
    public static class MidiOutputDeviceDropdown
    {
        /// <summary>
        /// Builds the device dropdown bound to deviceName; the list is re-read on focus so ports
        /// plugged in later appear. Without an owner the dropdown does not follow later changes to
        /// deviceName.
        /// </summary>
        public static DropdownField Create(ReactiveProperty<string> deviceName, MonoBehaviour owner = null)
        {
            var deviceDropdown = new DropdownField("Device", new List<string> { "No Device" }, 0);
            void Refresh()
            {
                var choices = EnumerateDeviceNames(deviceName.Value);
                // An empty selection takes the first listed port, so a fresh module is bound to a
                // device at once.
                if (string.IsNullOrEmpty(deviceName.Value) && choices.Count > 0)
                    deviceName.Value = choices[0];
                // "No Device" is only a placeholder entry; the change callback never writes it
                // back into deviceName.
                if (choices.Count == 0)
                    choices.Add("No Device");
                deviceDropdown.choices = choices;
                deviceDropdown.SetValueWithoutNotify(string.IsNullOrEmpty(deviceName.Value) ? choices[0] : deviceName.Value);
            }
            Refresh();
            deviceDropdown.RegisterCallback<FocusInEvent>(evt => Refresh());
            deviceDropdown.RegisterValueChangedCallback(evt =>
            {
                if (evt.newValue != "No Device")
                    deviceName.Value = evt.newValue;
            });
            if (owner != null)
                deviceName.Subscribe(_ => Refresh()).AddTo(owner);
            return deviceDropdown;
        }

        /// <summary>
        /// Ports from the manager plus the selected name if it isn't there yet (e.g. loaded
        /// before the hardware appears).
        /// </summary>
        public static List<string> EnumerateDeviceNames(string selected)
        {
            // With no manager instance the list starts empty rather than failing.
            var names = new List<string>(RtMidiMultiDevice.instance?.GetOutputPortNames() ?? new string[0]);
            // A saved name is kept at the front so it stays selectable while its port is absent.
            if (!string.IsNullOrEmpty(selected) && !names.Contains(selected))
                names.Insert(0, selected);
            return names;
        }
    }
}
