/*
 * Draws expanding rings of LED light on a MIDI pad grid by sending note-on messages whose velocity
 * sets each pad's color. Ripples are spawned by incoming note-ons that land inside the configured
 * grid, or at the grid center by the Burst trigger. Each frame, Update advances every ripple by
 * elapsed time times speed, drops finished ones, computes an intensity per pad and sends only the
 * pads whose velocity changed. The lastSent array, together with the cached device, channel and
 * offset, records what the controller shows, so a change of grid size or target first blanks the
 * old pads.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;
using SymeVex.UIToolkit;
using UniRx;

namespace SymeVex.ModularSystemV2
{
    /// <summary>
    /// Paints an LED "ripple" across a MIDI pad grid: a wavefront expands out
    /// from the pressed pad (or the grid center on Burst) and each pad lights in
    /// proportion to how close the front is. Velocity selects the pad color
    /// sent to the controller as note-on.
    ///
    /// Defaults address the APC40 mk2 clip launch grid: 8 columns x 5 rows
    /// starting at note 0, channel 0.
    /// </summary>
    [NodeCategory("I/O", "Pad Ripple", "LED ripple across the pad grid from the pressed pad", 4, "midi_pad_ripple")]
    public class MidiPadRippleModule : Module
    {
        /// <summary>
        /// Incoming values are clamped to 0.5-60 before becoming currentSpeed.
        /// </summary>
        [InputPort("Speed", "Speed")]
        public FloatInput speedInput = new FloatInput(true);

        /// <summary>
        /// Each trigger spawns one ripple at the grid center.
        /// </summary>
        [InputPort("Burst", "Burst")]
        public TriggerInput burstInput = new TriggerInput(true);

        /// <summary>
        /// While empty, Update sends nothing.
        /// </summary>
        public readonly ReactiveProperty<string> currentDeviceName = new ReactiveProperty<string>("");
        public readonly ReactiveProperty<int> currentChannel = new ReactiveProperty<int>(0);
        public readonly ReactiveProperty<int> currentNoteOffset = new ReactiveProperty<int>(0);
        /// <summary>
        /// Column and row counts are clamped to 1-16 by the UI fields and on load.
        /// </summary>
        public readonly ReactiveProperty<int> currentCols = new ReactiveProperty<int>(8);
        public readonly ReactiveProperty<int> currentRows = new ReactiveProperty<int>(5);
        /// <summary>
        /// Velocities for the strongest, middle and faintest intensity bands; see
        /// IntensityToVelocity.
        /// </summary>
        public readonly ReactiveProperty<int> currentVelCore = new ReactiveProperty<int>(3);
        public readonly ReactiveProperty<int> currentVelMid = new ReactiveProperty<int>(9);
        public readonly ReactiveProperty<int> currentVelDim = new ReactiveProperty<int>(5);

        private float currentSpeed = 10f; // cells per second

        /// <summary>
        /// Half-width of the lit ring in cells. A pad lights only while its distance from the
        /// center is within 1.6 of the current radius, and it is brightest exactly on the radius.
        /// </summary>
        private const float BandWidth = 1.6f;

        /// <summary>
        /// Center in grid coordinates, which is fractional for Burst, plus the spawn time that sets
        /// the current radius.
        /// </summary>
        private struct Ripple
        {
            public float col;
            public float row;
            public float startTime;
        }
        private readonly List<Ripple> ripples = new List<Ripple>();

        [SerializeField] private MidiPadRippleModuleData rippleModuleData;

        [System.Serializable]
        public class MidiPadRippleModuleData : PolymorphicModuleData
        {
            public int channel;
            public int noteOffset;
            public string deviceName = "";
            public int cols = 8;
            public int rows = 5;
            public float speed = 10f;
            public int velCore = 3;
            public int velMid = 9;
            public int velDim = 5;
        }

        protected override PolymorphicModuleData OnInitializeDerivedModuleData(string id)
        {
            rippleModuleData = new MidiPadRippleModuleData();
            rippleModuleData.moduleType = ModuleType.Normal;
            rippleModuleData.moduleID = id;
            return rippleModuleData;
        }

        /// <summary>
        /// Returns false when the data is not MidiPadRippleModuleData. Speed is written to both
        /// currentSpeed and the port as saved, while cols and rows are clamped to 1-16.
        /// </summary>
        protected override bool TryLoadModuleData(PolymorphicModuleData baseData, string rawJson)
        {
            if (PolymorphicModuleData.TryCast<MidiPadRippleModuleData>(baseData, rawJson, out var loaded))
            {
                rippleModuleData = loaded;
                currentDeviceName.Value = loaded.deviceName ?? "";
                currentChannel.Value = loaded.channel;
                currentNoteOffset.Value = loaded.noteOffset;
                currentCols.Value = Mathf.Clamp(loaded.cols, 1, 16);
                currentRows.Value = Mathf.Clamp(loaded.rows, 1, 16);
                currentVelCore.Value = loaded.velCore;
                currentVelMid.Value = loaded.velMid;
                currentVelDim.Value = loaded.velDim;
                currentSpeed = loaded.speed;
                speedInput.Value = loaded.speed;
                moduleData = rippleModuleData;
                return true;
            }
            return false;
        }

        protected override void SetupEvent()
        {
            // Seeds the port with the current speed before subscribing.
            speedInput.Value = currentSpeed;
            speedInput.OnFloatChanged
                .Subscribe(v => currentSpeed = Mathf.Clamp(v, 0.5f, 60f))
                .AddTo(this);

            // An 8x5 grid centers at (3.5, 2).
            burstInput.OnTriggerChanged
                .Subscribe(_ => SpawnRipple((currentCols.Value - 1) * 0.5f, (currentRows.Value - 1) * 0.5f))
                .AddTo(this);

            // Note minus offset gives a row-major pad index. With offset 0 and 8 columns, note 19
            // lands at column 3, row 2. Notes on other channels or outside cols*rows are ignored.
            // The handler is kept in a field so OnModuleDestroy can remove it.
            noteOnHandler = (deviceName, channel, number, velocity) =>
            {
                if ((int)channel != currentChannel.Value)
                {
                    return;
                }
                int pad = number - currentNoteOffset.Value;
                int cols = currentCols.Value;
                if (pad < 0 || pad >= cols * currentRows.Value)
                {
                    return;
                }
                SpawnRipple(pad % cols, pad / cols);
            };
            RtMidiMultiDevice.noteOnDelegate += noteOnHandler;
        }

        private System.Action<string, MidiInputManager.MidiChannel, int, float> noteOnHandler;

        /// <summary>
        /// Setting anyLit makes the next Update do a full pass.
        /// </summary>
        private void SpawnRipple(float col, float row)
        {
            ripples.Add(new Ripple { col = col, row = row, startTime = Time.time });
            anyLit = true;
        }

        /// <summary>
        /// Velocity last sent for each pad index. It is used to send only changes and to know which
        /// pads ClearLitPads must blank.
        /// </summary>
        private byte[] lastSent;
        /// <summary>
        /// When false and no ripples remain, Update returns early and sends nothing.
        /// </summary>
        private bool anyLit;
        /// <summary>
        /// Target that the pads in lastSent were sent to. ClearLitPads uses it so a channel, offset
        /// or device change blanks the old pads.
        /// </summary>
        private int cacheChannel;
        private int cacheOffset;
        private string cacheDevice = "";

        private void Update()
        {
            int cols = currentCols.Value;
            int rows = currentRows.Value;
            int total = cols * rows;

            // grid topology or the controller target changed: blank what we had
            if (lastSent == null || lastSent.Length != total || cacheDevice != currentDeviceName.Value
                || cacheChannel != currentChannel.Value || cacheOffset != currentNoteOffset.Value)
            {
                // Clears using the old cached target before it is replaced. The fresh zeroed array
                // treats every pad as dark, and anyLit forces one full pass.
                ClearLitPads();
                lastSent = new byte[total];
                cacheDevice = currentDeviceName.Value;
                cacheChannel = currentChannel.Value;
                cacheOffset = currentNoteOffset.Value;
                anyLit = true;
            }

            if (ripples.Count == 0 && !anyLit)
            {
                return;
            }

            // Without an instance or a device name, nothing is sent and no ripples are aged out
            // this frame.
            var dm = RtMidiMultiDevice.instance;
            if (dm == null || string.IsNullOrEmpty(currentDeviceName.Value))
            {
                return;
            }

            float now = Time.time;
            // The grid diagonal: 8x5 gives sqrt(49+16) ≈ 8.06 cells. A ripple is dropped once its
            // radius passes about 9.66, which takes about 0.97 s at 10 cells per second. The loop
            // runs backwards so RemoveAt does not skip entries.
            float maxRadius = Mathf.Sqrt((cols - 1) * (cols - 1) + (rows - 1) * (rows - 1));
            for (int i = ripples.Count - 1; i >= 0; i--)
            {
                if ((now - ripples[i].startTime) * currentSpeed > maxRadius + BandWidth)
                {
                    ripples.RemoveAt(i);
                }
            }

            // Recomputed from the velocities chosen this frame.
            anyLit = false;
            for (int p = 0; p < total; p++)
            {
                int col = p % cols;
                int row = p / cols;
                float intensity = 0f;
                for (int r = 0; r < ripples.Count; r++)
                {
                    float radius = (now - ripples[r].startTime) * currentSpeed;
                    float dx = col - ripples[r].col;
                    float dy = row - ripples[r].row;
                    float dist = Mathf.Sqrt(dx * dx + dy * dy);
                    // band is 1 on the ring and falls linearly to 0 at 1.6 cells away. life fades
                    // from 1 at spawn to 0 at the removal radius, and overlapping ripples take the
                    // maximum. For radius 3 and a pad at distance 3.4 on an 8x5 grid: band = 0.75,
                    // life ≈ 0.69, intensity ≈ 0.52, which selects the mid velocity.
                    float band = 1f - Mathf.Abs(dist - radius) / BandWidth;
                    if (band <= 0f)
                    {
                        continue;
                    }
                    float life = 1f - Mathf.Clamp01(radius / (maxRadius + BandWidth));
                    intensity = Mathf.Max(intensity, band * life);
                }

                byte vel = IntensityToVelocity(intensity);
                // Sends only changed pads, so a steady grid produces no MIDI traffic.
                if (vel != lastSent[p])
                {
                    dm.SendNoteOnByName(currentDeviceName.Value, currentChannel.Value,
                        currentNoteOffset.Value + p, vel);
                    lastSent[p] = vel;
                }
                if (vel != 0)
                {
                    anyLit = true;
                }
            }
        }

        /// <summary>
        /// Thresholds are strict, so exactly 0.66 maps to the mid velocity. Intensity of 0.06 or
        /// less returns 0.
        /// </summary>
        private byte IntensityToVelocity(float intensity)
        {
            if (intensity > 0.66f) return (byte)Mathf.Clamp(currentVelCore.Value, 0, 127);
            if (intensity > 0.33f) return (byte)Mathf.Clamp(currentVelMid.Value, 0, 127);
            if (intensity > 0.06f) return (byte)Mathf.Clamp(currentVelDim.Value, 0, 127);
            return 0;
        }

        /// <summary>
        /// Sends velocity 0 to each pad recorded as nonzero, addressed to the cached target.
        /// lastSent itself is left unchanged.
        /// </summary>
        private void ClearLitPads()
        {
            var dm = RtMidiMultiDevice.instance;
            if (dm == null || lastSent == null || string.IsNullOrEmpty(cacheDevice))
            {
                return;
            }
            for (int p = 0; p < lastSent.Length; p++)
            {
                if (lastSent[p] != 0)
                {
                    dm.SendNoteOnByName(cacheDevice, cacheChannel, cacheOffset + p, 0);
                }
            }
        }

        /// <summary>
        /// Removes the handler registered in SetupEvent, then blanks any lit pads.
        /// </summary>
        protected override void OnModuleDestroy()
        {
            RtMidiMultiDevice.noteOnDelegate -= noteOnHandler;
            ClearLitPads();
        }

        /// <summary>
        /// Each integer field clamps edits to the range given with it.
        /// </summary>
        public override void InitCustomUI()
        {
            GeneratedNode.AddContent(MidiOutputDeviceDropdown.Create(currentDeviceName, null));
            AddIntField("Channel", currentChannel, 0, 15);
            AddIntField("Note Offset", currentNoteOffset, 0, 127);
            AddIntField("Cols", currentCols, 1, 16);
            AddIntField("Rows", currentRows, 1, 16);
            AddIntField("Vel Core", currentVelCore, 0, 127);
            AddIntField("Vel Mid", currentVelMid, 0, 127);
            AddIntField("Vel Dim", currentVelDim, 0, 127);

            // grid order: note = noteOffset + row * cols + col, col right, row down
            var help = new Label("Defaults = APC40 mk2 clip grid (8x5, white/orange/red)");
            help.style.fontSize = 10;
            help.style.color = new Color(0.55f, 0.55f, 0.55f);
            help.style.whiteSpace = WhiteSpace.Normal;
            GeneratedNode.AddContent(help);
        }

        /// <summary>
        /// Edits write the clamped value into the property. The subscription copies property
        /// changes back into the field without firing its callback.
        /// </summary>
        private void AddIntField(string label, ReactiveProperty<int> prop, int min, int max)
        {
            var field = new IntegerField(label) { value = prop.Value };
            field.RegisterValueChangedCallback(evt => prop.Value = Mathf.Clamp(evt.newValue, min, max));
            prop.Subscribe(v => field.SetValueWithoutNotify(v)).AddTo(this);
            GeneratedNode.AddContent(field);
        }

        /// <summary>
        /// Saves currentSpeed, which is either the clamped port value or the value as loaded.
        /// </summary>
        protected override PolymorphicModuleData GetDerivedModuleData(PolymorphicModuleData md)
        {
            rippleModuleData = (MidiPadRippleModuleData)md;
            rippleModuleData.deviceName = currentDeviceName.Value;
            rippleModuleData.channel = currentChannel.Value;
            rippleModuleData.noteOffset = currentNoteOffset.Value;
            rippleModuleData.cols = currentCols.Value;
            rippleModuleData.rows = currentRows.Value;
            rippleModuleData.speed = currentSpeed;
            rippleModuleData.velCore = currentVelCore.Value;
            rippleModuleData.velMid = currentVelMid.Value;
            rippleModuleData.velDim = currentVelDim.Value;
            return rippleModuleData;
        }
    }
}
