/*
 * Turns the shared tempo into MIDI clock pulses and sends transport triggers as single status
 * bytes to the output port chosen by name. Loading copies the saved device name and clock flag
 * into reactive properties. SetupEvent wires the inputs to those properties, Update emits pulses
 * each frame while the clock is on, and GetDerivedModuleData writes the properties back for
 * saving. The clock input and clockEnabled are kept mirrored so a saved "on" state survives a
 * reload. Transport bytes go out at once, whatever the clock state.
 */
using System;
using Newtonsoft.Json;
using SymeVex.UIToolkit;
using SymeVex.Wrapper;
using UniRx;
using UnityEngine;

namespace SymeVex.ModularSystemV2
{
    /// <summary>
    /// Sends MIDI clock (0xF8), and Start / Stop / Continue commands, to an RtMidi
    /// output device by name. Clock pulses follow the global tempo (BPM, 120 if none)
    /// at 24 pulses per beat while the clock input is on.
    /// </summary>
    [NodeCategory("I/O", "MIDI Clock", "MIDI clock / transport out (sync hardware to BPM)", 3, "midi_clock_out")]
    public class MidiClockOutModule : Module
    {
        /// <summary>
        /// Holds the saved settings; it is replaced on load and refilled from the reactive
        /// properties on save.
        /// </summary>
        [SerializeField]
        private MidiClockOutModuleData clockModuleData;

        /// <summary>
        /// Single-byte MIDI real-time messages, one static array per kind, shared by every instance
        /// and sent as they are.
        /// </summary>
        private static readonly byte[] ClockMsg    = { 0xF8 };
        private static readonly byte[] StartMsg    = { 0xFA };
        private static readonly byte[] ContinueMsg = { 0xFB };
        private static readonly byte[] StopMsg     = { 0xFC };

        // Fractional clock pulses carried over between frames.
        private double tickAccumulator;

        [InputPort("Clock", "Clock", 0)]
        private BoolInput  clockInput      = new BoolInput(true);
        [InputPort("Start", "Start", 1)]
        private TriggerInput startInput    = new TriggerInput(true);
        [InputPort("Stop", "Stop", 2)]
        private TriggerInput stopInput     = new TriggerInput(true);
        [InputPort("Continue", "Continue", 3)]
        private TriggerInput continueInput = new TriggerInput(true);

        /// <summary>
        /// Live device name and clock state; the device dropdown writes currentDeviceName directly.
        /// </summary>
        public readonly ReactiveProperty<string> currentDeviceName = new ReactiveProperty<string>("");
        public readonly ReactiveProperty<bool>   clockEnabled      = new ReactiveProperty<bool>(false);

        [System.Serializable]
        public class MidiClockOutModuleData : PolymorphicModuleData
        {
            public string deviceName = "";
            public bool   clockEnabled;
        }

        protected override PolymorphicModuleData OnInitializeDerivedModuleData(string id)
        {
            clockModuleData = new MidiClockOutModuleData { moduleType = ModuleType.Normal, moduleID = id };
            return clockModuleData;
        }

        protected override bool TryLoadModuleData(PolymorphicModuleData baseData, string rawJson)
        {
            if (PolymorphicModuleData.TryCast<MidiClockOutModuleData>(baseData, rawJson, out var typed))
            {
                clockModuleData = typed;
                currentDeviceName.Value = typed.deviceName ?? "";
                clockEnabled.Value = typed.clockEnabled;
                // Sets the clock input as well, so it already matches the loaded flag when
                // SetupEvent runs.
                clockInput.Value = typed.clockEnabled;
                moduleData = clockModuleData;
                return true;
            }
            return false;
        }

        protected override void SetupEvent()
        {
            clockInput.OnBoolChanged.Subscribe(on =>
            {
                clockEnabled.Value = on;
                // Dropping the leftover fraction on stop makes the next start begin a fresh pulse
                // count rather than firing early.
                if (!on) tickAccumulator = 0d;
            }).AddTo(this);

            startInput.OnTriggerChanged.Subscribe(_ => SendTransport(StartMsg)).AddTo(this);
            stopInput.OnTriggerChanged.Subscribe(_ => SendTransport(StopMsg)).AddTo(this);
            continueInput.OnTriggerChanged.Subscribe(_ => SendTransport(ContinueMsg)).AddTo(this);

            // Pushes the loaded state back through the input after subscribing, so the input and
            // clockEnabled agree from the start.
            clockInput.Value = clockEnabled.Value;
        }

        private void SendTransport(byte[] message)
        {
            RtMidiMultiDevice.instance?.SendRawBytesByName(currentDeviceName.Value, message);
        }

        private void Update()
        {
            if (!clockEnabled.Value) return;

            var manager = RtMidiMultiDevice.instance;
            if (manager == null || string.IsNullOrEmpty(currentDeviceName.Value)) return;

            // Falls back to 120 BPM when there is no tempo wrapper or no tempo.
            float bpm = GlobalTempoWrapper.Instance?.globalTempo?.bpm.Value ?? 120f;
            if (bpm <= 0f) return;

            // Pulses per second are bpm × 24 / 60. At 120 BPM that is 48, so a 1/60 s frame adds
            // 0.8 and a pulse fires on about four frames in five.
            tickAccumulator += Time.deltaTime * (bpm * 24d / 60d);
            int ticks = (int)tickAccumulator;
            if (ticks <= 0) return;
            // Keeps only the fraction. For example, 2.3 sends two pulses and leaves 0.3.
            tickAccumulator -= ticks;

            // At most one beat of pulses per frame after a long stall.
            if (ticks > 24) ticks = 24;
            // Pulses above 24 are dropped, not deferred, because they were already removed from
            // the accumulator.
            for (int i = 0; i < ticks; i++)
                manager.SendRawBytesByName(currentDeviceName.Value, ClockMsg);
        }

        public override void InitCustomUI()
        {
            GeneratedNode.AddContent(MidiOutputDeviceDropdown.Create(currentDeviceName));
        }

        protected override PolymorphicModuleData GetDerivedModuleData(PolymorphicModuleData md)
        {
            // The cast assumes the base hands back this module's own data type.
            clockModuleData = (MidiClockOutModuleData)md;
            clockModuleData.deviceName = currentDeviceName.Value;
            clockModuleData.clockEnabled = clockEnabled.Value;
            return clockModuleData;
        }
    }
}
