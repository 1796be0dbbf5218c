/*
 * Runs a beat clock from an internal BPM accumulator or from an external beat-position input, and
 * turns the beat position into cycles of the selected division. Each frame Update picks the
 * source, which is external whenever the Beat Position port has an active connection, gets a beat
 * position and passes it to ProcessBeatPosition. ProcessBeatPosition divides the position by the
 * division length, fires one Beat trigger per cycle boundary crossed, keeps a running count and
 * outputs the 0–1 phase within the current cycle. Sync snaps the position to the nearest whole
 * beat and Reset returns it to zero. For an external source both work through an offset, so the
 * upstream value is never changed. BPM and beats-per-bar are mirrored between reactive properties
 * and their input wires, clamped, and saved through ClockModuleData.
 */
using System;
using System.Collections.Generic;
using SymeVex.UIToolkit;
using UniRx;
using UnityEngine;
using UnityEngine.UIElements;

namespace SymeVex.ModularSystemV2
{
    [NodeCategory("Tempo", "Clock", "Generates divided triggers and phase from BPM or an external continuous beat position", 3, "Clock", false, null)]
    public class ClockModule : Module
    {
        [Serializable]
        public class ClockModuleData : PolymorphicModuleData
        {
            /// <summary>
            /// Default 2 selects "1 beat" in DivisionLabels.
            /// </summary>
            public int divisionIndex = 2;
            public float bpm = 120f;
            public int beatsPerBar = 4;
        }

        [InputPort("BPM", "BPM", 0)] public FloatInput bpmInput = new FloatInput(true);
        [InputPort("Beat Position", "BeatPosition", 1)] public FloatInput beatPositionInput = new FloatInput(false);
        [InputPort("Sync", "Sync", 2)] public TriggerInput syncInput = new TriggerInput(true);
        [InputPort("Reset", "Reset", 3)] public TriggerInput resetInput = new TriggerInput(true);
        [InputPort("Beats / Bar", "BeatsPerBar", 4)] public IntInput beatsPerBarInput = new IntInput(true);

        [OutputPort("Beat", "Beat", 0)] public TriggerOutput beatOutput = new TriggerOutput();
        [OutputPort("Phase", "Phase", 1)] public FloatOutput phaseOutput = new FloatOutput();
        [OutputPort("Count", "Count", 2)] public IntOutput countOutput = new IntOutput();

        [Endpoint("division", "Division", 0, Options = nameof(DivisionLabels))]
        public readonly ReactiveProperty<int> currentDivisionIndex = new ReactiveProperty<int>(2);
        public readonly ReactiveProperty<float> currentBpm = new ReactiveProperty<float>(120f);
        public readonly ReactiveProperty<int> currentBeatsPerBar = new ReactiveProperty<int>(4);
        [SerializeField] private ClockModuleData data;
        /// <summary>
        /// Lengths in beats for division indices 0–3; the bar-based indices 4–6 are computed in
        /// CurrentDivisionBeats from beats per bar.
        /// </summary>
        static readonly float[] FixedDivisionBeats = { 0.25f, 0.5f, 1f, 2f };
        static readonly List<string> DivisionLabels = new List<string>
        {
            "1/4 beat", "1/2 beat", "1 beat", "2 beats", "1 bar", "2 bars", "4 bars"
        };

        /// <summary>
        /// Clamp bounds for BPM and beats per bar; the MIDI BPM control also maps its 0–1 value
        /// onto the BPM range.
        /// </summary>
        const float MinBpm = 1f, MaxBpm = 500f;
        const int MinBeatsPerBar = 1, MaxBeatsPerBar = 32;
        UnityEngine.UIElements.VisualElement beatIndicator;
        UnityEngine.UIElements.ProgressBar phaseBar;
        UnityEngine.UIElements.Label countLabel;
        UnityEngine.UIElements.Label sourceLabel;
        /// <summary>
        /// Beats accumulated from BPM and frame time while no external source is connected.
        /// </summary>
        double internalBeatPosition;
        /// <summary>
        /// Subtracted from the external input so Sync and Reset can shift the position without
        /// touching the upstream signal.
        /// </summary>
        double externalBeatOffset;
        double effectiveBeatPosition;
        /// <summary>
        /// Last position in division units (beats divided by division length); its floor is
        /// compared with the new floor to detect cycle crossings.
        /// </summary>
        double previousCyclePosition;
        /// <summary>
        /// Starts false, so the first processed position only sets a baseline and fires no beats.
        /// </summary>
        bool cycleInitialized;
        bool usingExternalBeat;
        float phase;
        int count;
        /// <summary>
        /// Set to 1 on a beat and faded toward 0 in UpdateVisuals to flash the indicator.
        /// </summary>
        float beatFlash;

        public float CurrentPhase => phase;
        public int CurrentCount => count;
        public double CurrentBeatPosition => effectiveBeatPosition;
        public bool UsingExternalBeat => usingExternalBeat;

        /// <summary>
        /// Fresh data with the field defaults is applied at once, so the properties, the input
        /// wires and the clock state match it from the start.
        /// </summary>
        protected override PolymorphicModuleData OnInitializeDerivedModuleData(string id)
        {
            data = new ClockModuleData { moduleType = ModuleType.Normal, moduleID = id };
            Apply(data);
            return data;
        }

        protected override bool TryLoadModuleData(PolymorphicModuleData baseData, string rawJson)
        {
            if (!PolymorphicModuleData.TryCast<ClockModuleData>(baseData, rawJson, out var loaded)) return false;
            data = loaded;
            Apply(data);
            moduleData = data;
            return true;
        }

        /// <summary>
        /// Clamps each stored value before use, e.g. a saved bpm of 900 becomes 500. It then resets
        /// the clock, so loaded settings start from beat zero.
        /// </summary>
        void Apply(ClockModuleData value)
        {
            currentDivisionIndex.Value = Mathf.Clamp(value.divisionIndex, 0, DivisionLabels.Count - 1);
            currentBpm.Value = Mathf.Clamp(value.bpm, MinBpm, MaxBpm);
            currentBeatsPerBar.Value = Mathf.Clamp(value.beatsPerBar, MinBeatsPerBar, MaxBeatsPerBar);
            bpmInput.Value = currentBpm.Value;
            beatsPerBarInput.Value = currentBeatsPerBar.Value;
            ResetClock();
        }

        protected override void SetupEvent()
        {
            // Each of these inputs accepts a single wire.
            bpmInput.Port.MaxConnections = 1;
            beatPositionInput.Port.MaxConnections = 1;
            beatsPerBarInput.Port.MaxConnections = 1;
            bpmInput.Value = currentBpm.Value;
            beatsPerBarInput.Value = currentBeatsPerBar.Value;

            bpmInput.OnFloatChanged.Subscribe(v => currentBpm.Value = Mathf.Clamp(v, MinBpm, MaxBpm)).AddTo(this);
            beatsPerBarInput.OnIntChanged.Subscribe(v => currentBeatsPerBar.Value = Mathf.Clamp(v, MinBeatsPerBar, MaxBeatsPerBar)).AddTo(this);
            // Handles values set from anywhere, such as UI fields, MIDI or the wire. An
            // out-of-range value is reassigned clamped, which runs this handler again. An in-range
            // value is copied to bpmInput so the input shows the same number. The Approximately
            // checks stop the two from writing back to each other endlessly.
            currentBpm.Subscribe(v =>
            {
                float clampedBpm = Mathf.Clamp(v, MinBpm, MaxBpm);
                if (!Mathf.Approximately(v, clampedBpm)) currentBpm.Value = clampedBpm;
                else if (!Mathf.Approximately(bpmInput.Value, clampedBpm)) bpmInput.Value = clampedBpm;
            }).AddTo(this);
            currentBeatsPerBar.Subscribe(v =>
            {
                int clampedBeats = Mathf.Clamp(v, MinBeatsPerBar, MaxBeatsPerBar);
                if (v != clampedBeats) currentBeatsPerBar.Value = clampedBeats;
                else if (beatsPerBarInput.Value != clampedBeats) beatsPerBarInput.Value = clampedBeats;
            }).AddTo(this);
            // Skip(1) drops the value a ReactiveProperty emits on subscribe, so setup does not
            // reset. Later changes to division or beats per bar restart count and phase on the new
            // cycle grid.
            currentDivisionIndex.Skip(1).Subscribe(_ => ResetClock()).AddTo(this);
            currentBeatsPerBar.Skip(1).Subscribe(_ => ResetClock()).AddTo(this);
            syncInput.OnTriggerChanged.Subscribe(_ => SyncToNearestBeat()).AddTo(this);
            resetInput.OnTriggerChanged.Subscribe(_ => ResetClock()).AddTo(this);
            // Publishes initial zeros so downstream modules have values before the first frame.
            countOutput.OnNext(0);
            phaseOutput.OnNext(0f);
        }

        void Update()
        {
            bool external = beatPositionInput.Port != null && beatPositionInput.Port.ActiveConnectionCount.Value > 0;
            if (external != usingExternalBeat) SwitchBeatSource(external);
            if (usingExternalBeat) ProcessBeatPosition(beatPositionInput.Value - externalBeatOffset);
            else
            {
                // Beats are seconds × BPM / 60; e.g. at 120 BPM a 0.5 s frame adds 1 beat.
                internalBeatPosition += Time.deltaTime * currentBpm.Value / 60d;
                ProcessBeatPosition(internalBeatPosition);
            }
            UpdateVisuals();
        }

        /// <summary>
        /// Switching to external clears the offset and takes the current input as the baseline, so
        /// a jump in position fires no burst of beats. Switching back continues the internal
        /// accumulator from the last effective position, so phase stays continuous.
        /// </summary>
        void SwitchBeatSource(bool useExternal)
        {
            if (useExternal)
            {
                usingExternalBeat = true;
                externalBeatOffset = 0d;
                SetPositionBaseline(beatPositionInput.Value);
            }
            else
            {
                internalBeatPosition = effectiveBeatPosition;
                usingExternalBeat = false;
                SetPositionBaseline(internalBeatPosition);
            }
        }

        /// <summary>
        /// Counts floor crossings in division units. Example at the 1/4-beat division (0.25): a
        /// previous position of 0.9 beats is cycle 3.6, and a new position of 1.3 beats is 5.2.
        /// Floors 3 → 5 give two triggers and count += 2. When the position moves backwards no
        /// triggers fire, but phase still follows.
        /// </summary>
        void ProcessBeatPosition(double beatPosition)
        {
            effectiveBeatPosition = beatPosition;
            double cyclePosition = beatPosition / CurrentDivisionBeats;
            if (!cycleInitialized) { SetPositionBaseline(beatPosition); return; }

            long previousCycle = (long)Math.Floor(previousCyclePosition);
            long currentCycle = (long)Math.Floor(cyclePosition);
            if (currentCycle > previousCycle)
            {
                long advancedCycles = currentCycle - previousCycle;
                // The crossing count is capped to int, and at most 1024 triggers are fired per
                // call; count still adds the full number.
                int advanced = advancedCycles > int.MaxValue ? int.MaxValue : (int)advancedCycles;
                int visible = Math.Min(advanced, 1024);
                for (int i = 0; i < visible; i++) beatOutput.OnNext();
                beatFlash = 1f;
                // Saturates at int.MaxValue instead of wrapping to negative.
                count = advanced > int.MaxValue - count ? int.MaxValue : count + advanced;
                countOutput.OnNext(count);
            }
            previousCyclePosition = cyclePosition;
            phase = Repeat01(cyclePosition);
            phaseOutput.OnNext(phase);
        }

        /// <summary>
        /// Records a position as the new reference without firing triggers or changing count.
        /// </summary>
        void SetPositionBaseline(double beatPosition)
        {
            effectiveBeatPosition = beatPosition;
            previousCyclePosition = beatPosition / CurrentDivisionBeats;
            phase = Repeat01(previousCyclePosition);
            cycleInitialized = true;
            phaseOutput.OnNext(phase);
        }

        /// <summary>
        /// External example with offset 0: an input of 7.3 rounds to 7 and the offset becomes 0.3,
        /// so a later input of 8.3 reads as 8.0. Internally the accumulator itself is rounded.
        /// Math.Round sends exact .5 values to the even neighbour.
        /// </summary>
        void SyncToNearestBeat()
        {
            if (usingExternalBeat)
            {
                double oldBeat = beatPositionInput.Value - externalBeatOffset;
                double nearestBeat = Math.Round(oldBeat);
                externalBeatOffset += oldBeat - nearestBeat;
                SetPositionBaseline(nearestBeat);
            }
            else
            {
                internalBeatPosition = Math.Round(internalBeatPosition);
                SetPositionBaseline(internalBeatPosition);
            }
        }

        /// <summary>
        /// For an external source the current input becomes the offset, so the effective position
        /// reads 0 from here on. With previousCyclePosition at 0 and cycleInitialized true, the
        /// next cycle boundary crossed fires a beat normally.
        /// </summary>
        void ResetClock()
        {
            if (usingExternalBeat) externalBeatOffset = beatPositionInput.Value;
            else internalBeatPosition = 0d;
            effectiveBeatPosition = 0d;
            previousCyclePosition = 0d;
            phase = 0f;
            count = 0;
            beatFlash = 0f;
            cycleInitialized = true;
            phaseOutput.OnNext(0f);
            countOutput.OnNext(0);
            UpdateVisuals();
        }

        /// <summary>
        /// Forces the internal source and advances by the given seconds instead of Time.deltaTime.
        /// Negative values count as 0. Visuals are not updated here.
        /// </summary>
        internal void AdvanceInternal(double deltaSeconds)
        {
            if (usingExternalBeat) SwitchBeatSource(false);
            internalBeatPosition += Math.Max(0.0, deltaSeconds) * currentBpm.Value / 60d;
            ProcessBeatPosition(internalBeatPosition);
        }

        /// <summary>
        /// Repeats the source check from Update and reprocesses an external position, but does not
        /// advance the internal clock or redraw.
        /// </summary>
        internal void RefreshBeatSourceForTest()
        {
            bool external = beatPositionInput.Port != null && beatPositionInput.Port.ActiveConnectionCount.Value > 0;
            if (external != usingExternalBeat) SwitchBeatSource(external);
            if (usingExternalBeat) ProcessBeatPosition(beatPositionInput.Value - externalBeatOffset);
        }

        /// <summary>
        /// Indices 4–6 give 1, 2 and 4 bars of beatsPerBar beats; e.g. index 5 with 3 beats per bar
        /// is 6 beats.
        /// </summary>
        double CurrentDivisionBeats
        {
            get
            {
                int index = Mathf.Clamp(currentDivisionIndex.Value, 0, DivisionLabels.Count - 1);
                if (index < FixedDivisionBeats.Length) return FixedDivisionBeats[index];
                int barCount = index switch { 4 => 1, 5 => 2, _ => 4 };
                return Math.Max(MinBeatsPerBar, currentBeatsPerBar.Value) * barCount;
            }
        }

        /// <summary>
        /// Fractional part in [0,1), also for negatives: -0.25 gives 0.75.
        /// </summary>
        static float Repeat01(double value) => (float)(value - Math.Floor(value));

        void UpdateVisuals()
        {
            // Decays at 8 per second, so a full flash fades in about 1/8 s.
            beatFlash = Mathf.Max(0f, beatFlash - Time.deltaTime * 8f);
            if (beatIndicator != null) beatIndicator.style.backgroundColor = Color.Lerp(new Color(0.15f, 0.15f, 0.18f), new Color(0.30f, 1f, 0.50f), beatFlash);
            if (phaseBar != null) phaseBar.value = phase * 100f;
            if (countLabel != null) countLabel.text = $"Count: {count}";
            if (sourceLabel != null) sourceLabel.text = usingExternalBeat ? "Source: Beat Position" : "Source: BPM";
        }

        public override void InitCustomUI()
        {
            var root = new UnityEngine.UIElements.VisualElement();
            // The dropdown and currentDivisionIndex update each other; SetValueWithoutNotify keeps
            // the property's echo from firing the callback again.
            var dropdown = new UnityEngine.UIElements.DropdownField(DivisionLabels, currentDivisionIndex.Value);
            dropdown.AddToClassList("non-draggable-node-ui");
            dropdown.RegisterValueChangedCallback(evt =>
            {
                int selectedIndex = DivisionLabels.IndexOf(evt.newValue);
                if (selectedIndex >= 0) currentDivisionIndex.Value = selectedIndex;
            });
            currentDivisionIndex.Subscribe(index =>
            {
                if (index >= 0 && index < DivisionLabels.Count) dropdown.SetValueWithoutNotify(DivisionLabels[index]);
            }).AddTo(this);
            root.Add(dropdown);
            ControlEndpointAnchors.Register(this, "division", dropdown);

            sourceLabel = new UnityEngine.UIElements.Label("Source: BPM");
            root.Add(sourceLabel);
            root.Add(new UnityEngine.UIElements.Label("BPM"));
            var bpmField = ModuleUIHelper.CreateFloatField(currentBpm, this, "F2");
            root.Add(bpmField);
            // MIDI 0–1 maps linearly to 1–500 BPM; e.g. 0.5 gives 250.5.
            RegisterMidiControl("bpm", v => currentBpm.Value = Mathf.Lerp(MinBpm, MaxBpm, v), bpmField);

            root.Add(new UnityEngine.UIElements.Label("Beats / Bar"));
            var beatsField = ModuleUIHelper.CreateIntField(currentBeatsPerBar, this);
            root.Add(beatsField);

            var sync = ModuleUIHelper.CreateButton("Sync", SyncToNearestBeat);
            root.Add(sync);
            // A MIDI value above 0.5 counts as a press.
            RegisterMidiControl("sync", v => { if (v > 0.5f) SyncToNearestBeat(); }, sync);
            var reset = ModuleUIHelper.CreateButton("Reset", ResetClock);
            root.Add(reset);
            RegisterMidiControl("reset", v => { if (v > 0.5f) ResetClock(); }, reset);

            beatIndicator = new UnityEngine.UIElements.VisualElement();
            beatIndicator.style.height = 8; beatIndicator.style.marginTop = 4;
            beatIndicator.style.backgroundColor = new Color(0.15f, 0.15f, 0.18f);
            root.Add(beatIndicator);
            phaseBar = new UnityEngine.UIElements.ProgressBar { lowValue = 0f, highValue = 100f, title = "Phase" };
            root.Add(phaseBar);
            countLabel = new UnityEngine.UIElements.Label("Count: 0");
            root.Add(countLabel);
            GeneratedNode.AddContent(root);
        }

        /// <summary>
        /// Copies the live values into the given data object so it reflects the current state when
        /// saved.
        /// </summary>
        protected override PolymorphicModuleData GetDerivedModuleData(PolymorphicModuleData md)
        {
            data = (ClockModuleData)md;
            data.divisionIndex = currentDivisionIndex.Value;
            data.bpm = currentBpm.Value;
            data.beatsPerBar = currentBeatsPerBar.Value;
            return data;
        }

        protected override void OnModuleDestroy()
        {
            bpmInput.Dispose();
            beatPositionInput.Dispose();
            syncInput.Dispose();
            resetInput.Dispose();
            beatsPerBarInput.Dispose();
        }
    }
}
