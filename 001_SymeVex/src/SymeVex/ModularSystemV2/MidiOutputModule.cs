/*
 * Turns values and triggers from graph input ports into MIDI messages sent to a named output
 * device through RtMidiMultiDevice. Each incoming value is stored and sent at once, and each
 * trigger resends the last stored value. Both paths use the channel, number, message type and
 * value scaling held in reactive properties. Those properties are filled from saved data in
 * TryLoadModuleData, edited by the node's custom UI and copied back into MidiOutputModuleData by
 * GetDerivedModuleData. The Learn button briefly hooks incoming note-on and knob events to capture
 * a channel and number, then unhooks itself after the first event.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;
using SymeVex.UIToolkit;
using UniRx;

namespace SymeVex.ModularSystemV2
{
    [NodeCategory("I/O", "MIDI Output", "MIDI Out", 0, "midi_output")]
    public class MidiOutputModule : Module
    {
        // 入力ポート
        [InputPort("Value", "Val")]
        public FloatInput valueInput = new FloatInput(true);

        [InputPort("Trigger", "Trig")]
        public TriggerInput triggerInput = new TriggerInput(true);

        /// <summary>
        /// Drives currentNumber: SetupEvent rounds incoming floats and clamps them to 0-127.
        /// </summary>
        [InputPort("Number", "Number")]
        public FloatInput numberInput = new FloatInput(false);

        // MIDIデバイスリスト

        [Endpoint("device", "Device", Options = "DeviceNameOptions")]
        public ReactiveProperty<string> currentDeviceName = new ReactiveProperty<string>("");

        // MIDI設定


        public ReactiveProperty<int> currentChannel = new ReactiveProperty<int>(0);
        /// <summary>
        /// Note, controller or program number, clamped to 0-127 at send time.
        /// </summary>
        public ReactiveProperty<int> currentNumber = new ReactiveProperty<int>(0);

        [Endpoint("type", "Type")]
        public ReactiveProperty<MidiOutputMessageType> currentMessageType = new ReactiveProperty<MidiOutputMessageType>(MidiOutputMessageType.NoteOn);

        // 生値か0-127か
        public ReactiveProperty<bool> currentRawValue = new ReactiveProperty<bool>(false);

        /// <summary>
        /// Last float received on valueInput. Triggers resend this value unchanged.
        /// </summary>
        private float currentValue = 0f;

        [SerializeField] private MidiOutputModuleData midiOutputModuleData;
        [System.Serializable]
        public class MidiOutputModuleData : PolymorphicModuleData
        {
            /// <summary>
            /// Fallback for saved data that has no deviceName; see ResolveLoadedDeviceName.
            /// </summary>
            public int deviceIndex;
            public string deviceName = "";
            public int channel;
            public int number;
            public MidiOutputMessageType messageType;
            public bool rawValue;
        }

        protected override PolymorphicModuleData OnInitializeDerivedModuleData(string id)
        {
            midiOutputModuleData = new MidiOutputModuleData();
            midiOutputModuleData.moduleType = ModuleType.Normal;
            midiOutputModuleData.moduleID = id;
            return midiOutputModuleData;
        }

        /// <summary>
        /// Returns false and leaves state untouched when the data is not MidiOutputModuleData. On
        /// success, setting the reactive properties also pushes the values into any UI bound to
        /// them.
        /// </summary>
        protected override bool TryLoadModuleData(PolymorphicModuleData baseData, string rawJson)
        {
            if (PolymorphicModuleData.TryCast<MidiOutputModuleData>(baseData, rawJson, out var loaded))
            {
                midiOutputModuleData = loaded;
                currentDeviceName.Value = ResolveLoadedDeviceName(loaded.deviceName, loaded.deviceIndex);
                currentChannel.Value = midiOutputModuleData.channel;
                currentNumber.Value = midiOutputModuleData.number;
                currentMessageType.Value = midiOutputModuleData.messageType;
                currentRawValue.Value = midiOutputModuleData.rawValue;
                // Points the base moduleData at the same loaded instance, so both refer to one
                // object.
                moduleData = midiOutputModuleData;
                return true;
            }
            return false;
        }

        protected override void SetupEvent()
        {
            // Every value change is stored and sent. The trigger path below resends without
            // changing currentValue.
            valueInput.OnFloatChanged
                .Subscribe(value =>
                {
                    currentValue = value;
                    SendMidiMessage();
                })
                .AddTo(this);

            triggerInput.OnTriggerChanged
                .Subscribe(_ =>
                {
                    SendMidiMessage();
                })
                .AddTo(this);

            // Seeds the port with the loaded number before subscribing. A later 64.6 becomes 65,
            // and -3 becomes 0.
            numberInput.Value = currentNumber.Value;
            numberInput.OnFloatChanged
                .Subscribe(n => currentNumber.Value = Mathf.Clamp(Mathf.RoundToInt(n), 0, 127))
                .AddTo(this);

        }

        /// <summary>
        /// Returns without sending when no RtMidiMultiDevice instance exists. With raw off,
        /// currentValue 0.25 gives val = round(31.75) = 32 for 7-bit messages and bendVal =
        /// round(4095.75) = 4096 for pitch bend. NoteOff and ProgramChange ignore val, and
        /// ChannelPressure ignores num.
        /// </summary>
        void SendMidiMessage()
        {
            var dm = RtMidiMultiDevice.instance;
            if (dm == null) return;

            int val = currentRawValue.Value ? Mathf.Clamp(Mathf.RoundToInt(currentValue), 0, 127)
                                        : Mathf.Clamp(Mathf.RoundToInt(currentValue * 127f), 0, 127);
            int ch = Mathf.Clamp(currentChannel.Value, 0, 15);
            int num = Mathf.Clamp(currentNumber.Value, 0, 127);
            string dev = currentDeviceName.Value;

            switch (currentMessageType.Value)
            {
                case MidiOutputMessageType.NoteOn:
                    dm.SendNoteOnByName(dev, ch, num, val);
                    break;

                case MidiOutputMessageType.NoteOff:
                    dm.SendNoteOffByName(dev, ch, num);
                    break;

                case MidiOutputMessageType.ControlChange:
                    dm.SendCCByName(dev, ch, num, val);
                    break;

                case MidiOutputMessageType.ProgramChange:
                    dm.SendProgramChangeByName(dev, ch, num);
                    break;

                case MidiOutputMessageType.PitchBend:
                    // bendVal is 0-16383 here
                    int bendVal = currentRawValue.Value ? Mathf.Clamp(Mathf.RoundToInt(currentValue), 0, 16383)
                                                        : Mathf.Clamp(Mathf.RoundToInt(currentValue * 16383f), 0, 16383);
                    dm.SendPitchBendByName(dev, ch, bendVal);
                    break;

                case MidiOutputMessageType.ChannelPressure:
                    dm.SendChannelPressureByName(dev, ch, val);
                    break;

                case MidiOutputMessageType.PolyPressure:
                    dm.SendPolyAftertouchByName(dev, ch, num, val);
                    break;
            }
        }
        List<string> DeviceNameOptions()
            => MidiOutputDeviceDropdown.EnumerateDeviceNames(currentDeviceName.Value);

        /// <summary>
        /// A non-empty saved name is used even if no current port has it. Otherwise the saved index
        /// picks from the current output port list, so index 1 with ports [A, B] gives B. With no
        /// device instance, or an index out of range, the result is an empty name.
        /// </summary>
        string ResolveLoadedDeviceName(string savedName, int savedIndex)
        {
            if (!string.IsNullOrEmpty(savedName))
            {
                return savedName;
            }

            var names = RtMidiMultiDevice.instance?.GetOutputPortNames() ?? new string[0];
            if (savedIndex >= 0 && savedIndex < names.Length)
            {
                return names[savedIndex];
            }

            return "";
        }

        /// <summary>
        /// Gives the name's position in the current port list, or 0 when the name is absent or no
        /// device instance exists. The index is therefore only meaningful alongside the saved name.
        /// </summary>
        int ResolveDeviceIndexForSave(string deviceName)
        {
            var names = RtMidiMultiDevice.instance?.GetOutputPortNames() ?? new string[0];
            var index = System.Array.IndexOf(names, deviceName);
            return index >= 0 ? index : 0;
        }



        /// <summary>
        /// Each control writes its reactive property when edited. A subscription mirrors the
        /// property back with SetValueWithoutNotify, so changes from loading, ports or Learn update
        /// the UI without firing the control's callback again.
        /// </summary>
        public override void InitCustomUI()
        {
            // デバイスリスト
            var deviceDropdown = MidiOutputDeviceDropdown.Create(currentDeviceName, this);
            GeneratedNode.AddContent(deviceDropdown);
            ControlEndpointAnchors.Register(this, "device", deviceDropdown);

            // メッセージタイプ
            var typeOptions = new List<string>(System.Enum.GetNames(typeof(MidiOutputMessageType)));
            // The enum's int value is used directly as the index into its list of names.
            var typeDropdown = new DropdownField("Type", typeOptions, (int)currentMessageType.Value);
            typeDropdown.RegisterValueChangedCallback(evt =>
            {
                if (System.Enum.TryParse<MidiOutputMessageType>(evt.newValue, out var t))
                    currentMessageType.Value = t;
            });
            currentMessageType.Subscribe(v => typeDropdown.SetValueWithoutNotify(v.ToString())).AddTo(this);
            GeneratedNode.AddContent(typeDropdown);
            ControlEndpointAnchors.Register(this, "type", typeDropdown);

            // Channel
            var ch = new IntegerField("Channel") { value = currentChannel.Value };
            // UI edits are clamped to 0-15 here, while loaded values are only clamped when a
            // message is sent.
            ch.RegisterValueChangedCallback(evt => currentChannel.Value = Mathf.Clamp(evt.newValue, 0, 15));
            currentChannel.Subscribe(v => ch.SetValueWithoutNotify(v)).AddTo(this);
            GeneratedNode.AddContent(ch);

            // Number (always visible)
            var numberField = new IntegerField("Number") { value = currentNumber.Value };
            numberField.RegisterValueChangedCallback(evt => currentNumber.Value = Mathf.Clamp(evt.newValue, 0, 127));
            currentNumber.Subscribe(v => numberField.SetValueWithoutNotify(v)).AddTo(this);
            GeneratedNode.AddContent(numberField);

            // Raw value toggle
            var rawToggle = new Toggle("Raw value (0-127)");
            rawToggle.SetValueWithoutNotify(currentRawValue.Value);
            rawToggle.RegisterValueChangedCallback(evt => currentRawValue.Value = evt.newValue);
            currentRawValue.Subscribe(v => rawToggle.SetValueWithoutNotify(v)).AddTo(this);
            GeneratedNode.AddContent(rawToggle);

            // MIDI Learn button
            var learnButton = new Button();
            learnButton.text = "Learn";
            learnButton.style.marginTop = 4;

            // isLearning and learnHandler are locals captured by the click lambda, so each node's
            // button keeps its own learn state.
            bool isLearning = false;
            System.Action<string, MidiInputManager.MidiChannel, int, float> learnHandler = null;

            // The first click arms learning and a second click cancels it. The cancel branch
            // removes the same delegate instance that was added.
            learnButton.clicked += () =>
            {
                if (!isLearning)
                {
                    isLearning = true;
                    learnButton.text = "Learning...";
                    learnButton.style.backgroundColor = new Color(0.8f, 0.2f, 0.2f);

                    // MIDI Learnハンドラーを登録
                    learnHandler = (deviceName, channel, number, value) =>
                    {
                        // MIDI信号受信時にパラメータを更新
                        currentChannel.Value = (int)channel;
                        currentNumber.Value = number;

                        // LEARNモードを終了
                        isLearning = false;
                        learnButton.text = "Learn";
                        learnButton.style.backgroundColor = StyleKeyword.Null;

                        // ハンドラーを削除
                        RtMidiMultiDevice.noteOnDelegate -= learnHandler;
                        RtMidiMultiDevice.knobDelegate -= learnHandler;
                    };

                    // Note On / Control Changeの両方に対応
                    RtMidiMultiDevice.noteOnDelegate += learnHandler;
                    RtMidiMultiDevice.knobDelegate += learnHandler;
                }
                else
                {
                    // キャンセルボタン
                    isLearning = false;
                    learnButton.text = "Learn";
                    learnButton.style.backgroundColor = StyleKeyword.Null;

                    // ハンドラーを削除
                    RtMidiMultiDevice.noteOnDelegate -= learnHandler;
                    RtMidiMultiDevice.knobDelegate -= learnHandler;
                }
            };

            GeneratedNode.AddContent(learnButton);
        }

        /// <summary>
        /// Overwrites the passed data's fields with current state. Both the device name and its
        /// resolved index are saved.
        /// </summary>
        protected override PolymorphicModuleData GetDerivedModuleData(PolymorphicModuleData md)
        {
            midiOutputModuleData = (MidiOutputModuleData)md;
            midiOutputModuleData.deviceName = currentDeviceName.Value;
            midiOutputModuleData.deviceIndex = ResolveDeviceIndexForSave(currentDeviceName.Value);
            midiOutputModuleData.channel = currentChannel.Value;
            midiOutputModuleData.number = currentNumber.Value;
            midiOutputModuleData.messageType = currentMessageType.Value;
            midiOutputModuleData.rawValue = currentRawValue.Value;
            md = midiOutputModuleData;
            return md;
        }



    }
}
