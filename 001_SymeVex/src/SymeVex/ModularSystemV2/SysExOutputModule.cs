/*
 * Sends raw MIDI byte messages, typed as hex text, to one named output device through
 * RtMidiMultiDevice. A send happens on each trigger input event, on the Send button, and, when
 * send on connect is on, in any frame where Update sees the device appear after being absent. The
 * text is parsed only at send time: ParseHexLines splits it into lines and hands each to
 * ParseHexString, and a single bad line cancels the whole batch. The reactive properties hold the
 * live values; TryLoadModuleData fills them from saved data, and GetDerivedModuleData writes them
 * back, storing both the device name and its current index.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using UnityEngine.UIElements;
using SymeVex.UIToolkit;
using UniRx;
using UnityEngine;

namespace SymeVex.ModularSystemV2
{
    [NodeCategory("I/O", "MIDI Bytes", "Raw MIDI bytes out (hex, one message per line)", priority: 1, registryKey: "sysex_output")]
    public class SysExOutputModule : Module
    {
        [Serializable]
        public class SysExOutputModuleData : PolymorphicModuleData
        {
            public int deviceIndex = 0;
            public string deviceName = "";
            public string sysExHex = "F0 47 7F 29 60 00 04 41 01 00 00 F7";
            public bool sendOnConnect = false;    // When to send the SysEx message
        }
        
        [SerializeField]
        SysExOutputModuleData sysExOutputModuleData;
        
        [InputPort("Trigger", "Trig")]
        private TriggerInput triggerInput = new TriggerInput(true);
        
        public ReactiveProperty<string> currentDeviceName = new ReactiveProperty<string>("");
        public ReactiveProperty<string> currentSysExHex = new ReactiveProperty<string>("F0 47 7F 29 60 00 04 41 01 00 00 F7");

        public ReactiveProperty<bool> currentSendOnConnect = new ReactiveProperty<bool>(false);

        // State for sendOnConnect detection
        private bool wasConnected = false;
        
        protected override PolymorphicModuleData OnInitializeDerivedModuleData(string id)
        {
            sysExOutputModuleData = new SysExOutputModuleData();
            sysExOutputModuleData.moduleType = ModuleType.Normal;
            sysExOutputModuleData.moduleID = id;
            return sysExOutputModuleData;
        }

        protected override bool TryLoadModuleData(PolymorphicModuleData baseData, string rawJson)
        {
            if (PolymorphicModuleData.TryCast<SysExOutputModuleData>(baseData, rawJson, out var data))
            {
                sysExOutputModuleData = data;
                // The saved name wins; the index is used only when no name was saved, and it is
                // looked up in the port list as it stands now, so it can point at a different
                // device if the ports have changed order.
                currentDeviceName.Value = ResolveLoadedDeviceName(data.deviceName, data.deviceIndex);
                currentSysExHex.Value = sysExOutputModuleData.sysExHex;
                currentSendOnConnect.Value = data.sendOnConnect;
                this.moduleData = sysExOutputModuleData;
                return true;
            }
            return false;
        }

        protected override void SetupEvent()
        {
            // Every emission sends, and the emitted value is ignored. This runs from SetupEvent,
            // which Init calls before any saved data is loaded.
            triggerInput.OnTriggerChanged.Subscribe(_ => 
            {
                SendSysExMessage();
            }).AddTo(this);
        }

        void Update()
        {           
            // Polled once per frame; with no RtMidiMultiDevice instance the device counts as
            // disconnected.
            bool isConnected = RtMidiMultiDevice.instance?.HasOutputDevice(currentDeviceName.Value) ?? false;

            // Only the absent-to-present transition sends. Because wasConnected starts false, a
            // device that is already present on the first Update also counts as newly connected.
            if (isConnected && !wasConnected)
            {
                if (currentSendOnConnect.Value)
                {
                    SendSysExMessage();
                }
            }
            
            wasConnected = isConnected;
        }
        
        private void SendSysExMessage()
        {
            var multiDevice = RtMidiMultiDevice.instance;
            if (multiDevice == null) return;
            
            // Parsed on each send so text edits take effect at once without any cached bytes.
            var messages = ParseHexLines(currentSysExHex.Value);
            if (messages == null || messages.Count == 0)
            {
                Debug.LogWarning($"[SysEx] Invalid hex string");
                return;
            }

            foreach (var msg in messages)
            {
                // All messages go to the same device, in line order.
                multiDevice.SendSysExByName(currentDeviceName.Value, msg);
            }
        }

        // One SysEx message per non-empty line; # starts a comment
        private List<byte[]> ParseHexLines(string text)
        {
            if (string.IsNullOrEmpty(text)) return null;
            var result = new List<byte[]>();
            foreach (var raw in text.Split('\n'))
            {
                var line = raw;
                // The comment is cut before trimming, so "12 34 # tail" becomes "12 34".
                int comment = line.IndexOf('#');
                if (comment >= 0) line = line.Substring(0, comment);
                line = line.Trim();
                if (line.Length == 0) continue;
                var bytes = ParseHexString(line);
                // One unparsable line returns null for the whole text, so nothing is sent. Text
                // with only comments or blank lines returns an empty list, which the caller also
                // rejects with a warning.
                if (bytes == null || bytes.Length == 0) return null;
                result.Add(bytes);
            }
            return result;
        }

        // Prefer the saved name; fall back to the saved index into the output port list
        private string ResolveLoadedDeviceName(string savedName, int savedIndex)
        {
            if (!string.IsNullOrEmpty(savedName)) return savedName;
            string[] ports = RtMidiMultiDevice.instance?.GetOutputPortNames() ?? Array.Empty<string>();
            // A negative or out-of-range index resolves to an empty name.
            return (savedIndex >= 0 && savedIndex < ports.Length) ? ports[savedIndex] : "";
        }

        private int ResolveDeviceIndexForSave(string deviceName)
        {
            string[] ports = RtMidiMultiDevice.instance?.GetOutputPortNames() ?? Array.Empty<string>();
            int index = Array.IndexOf(ports, deviceName);
            // A name that is not currently listed is saved as index 0. The name is saved as well,
            // and on load the name takes precedence over the index.
            return index < 0 ? 0 : index;
        }

        private byte[] ParseHexString(string hex)
        {
            try
            {
                // Spaces, commas and 0x prefixes are removed, so "0x12, 0x34" becomes "1234" and
                // yields two bytes. Any other non-hex character makes Convert.ToByte throw, and
                // the catch turns that into null.
                hex = hex.Replace(" ", "").Replace(",", "").Replace("0x", "").Replace("0X", "");
                
                // An odd length, such as "1 234" becoming "1234"… or "123", cannot split into byte
                // pairs and is rejected.
                if (hex.Length % 2 != 0) return null;
                
                var bytes = new byte[hex.Length / 2];
                for (int i = 0; i < bytes.Length; i++)
                {
                    bytes[i] = Convert.ToByte(hex.Substring(i * 2, 2), 16);
                }
                return bytes;
            }
            catch
            {
                return null;
            }
        }
        
        public override void InitCustomUI()
        {
            var deviceDropdown = MidiOutputDeviceDropdown.Create(currentDeviceName);
            GeneratedNode.AddContent(deviceDropdown);
            
            var sysExField = new TextField("SysEx");
            sysExField.value = currentSysExHex.Value;
            sysExField.multiline = true;
            sysExField.style.minHeight = 40;
            // Each edit only updates the property; the bytes are read from it at send time and at
            // save time.
            sysExField.RegisterValueChangedCallback(evt =>
            {
                currentSysExHex.Value = evt.newValue;
            });
            GeneratedNode.AddContent(sysExField);
            
            var hint = new Label("One message per line. # = comment");
            hint.style.fontSize = 10;
            hint.style.color = new Color(0.55f, 0.55f, 0.55f);
            hint.style.whiteSpace = WhiteSpace.Normal;
            GeneratedNode.AddContent(hint);
            
            var sendBtn = new Button(() => SendSysExMessage()) { text = "Send" };
            GeneratedNode.AddContent(sendBtn);
            
            var autoToggle = new Toggle("Send on connect");
            autoToggle.SetValueWithoutNotify(currentSendOnConnect.Value);
            autoToggle.RegisterValueChangedCallback(evt =>
            {
                currentSendOnConnect.Value = evt.newValue;
            });
            // SetValueWithoutNotify keeps the toggle in step with the property without firing its
            // own callback, so an update cannot loop back.
            currentSendOnConnect.Subscribe(v => autoToggle.SetValueWithoutNotify(v)).AddTo(this);
            GeneratedNode.AddContent(autoToggle);
        }
        
        protected override PolymorphicModuleData GetDerivedModuleData(PolymorphicModuleData md)
        {
            sysExOutputModuleData = (SysExOutputModuleData)md;
            sysExOutputModuleData.deviceName = currentDeviceName.Value;
            // Both the name and the index are stored, so a load can fall back on the index when
            // the name is empty.
            sysExOutputModuleData.deviceIndex = ResolveDeviceIndexForSave(currentDeviceName.Value);
            sysExOutputModuleData.sysExHex = currentSysExHex.Value;
            sysExOutputModuleData.sendOnConnect = currentSendOnConnect.Value;
            md = sysExOutputModuleData;
            return md;
        }
    }
}
