/*
 * Produces a periodic control value and a trigger once per cycle for the node graph. Each Update
 * advances a beat position from the chosen clock, divides it by the cycle length taken from
 * Divisions, adds the phase offset and keeps the fraction as a phase in [0,1). Shape turns that
 * phase into a 0–1 wave, which is scaled by Amp, shifted by Offset and pushed to the Out port.
 * LFOModuleData holds the saved settings: ApplyDataToWrappers copies it into the endpoints and
 * inputs on load or refresh, and GetDerivedModuleData copies the live values back for saving. The
 * beat-snap and resync hooks on the global tempo are attached once, on the first frame the tempo
 * exists.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;
using UniRx;
using SymeVex.UIToolkit;
using SymeVex.Wrapper;

namespace SymeVex.ModularSystemV2
{
    /// <summary>
    /// Tempo-synced LFO. Phase comes from a tempo source and a beat division
    /// so the wave locks to the grid.
    /// </summary>
    [NodeCategory("Signal", "LFO", "Tempo-synced LFO (beat divisions)", iconName: "LFO")]
    public class LFOModule : Module
    {
        public enum Waveform { Sine, Saw, Square, Triangle, SampleHold }
        public enum ClockSource { GlobalTempo, AbletonLink, Free }

        // Divisions, fastest to slowest — must match DivisionLabels.
        readonly static double[] Divisions = { 0.25, 0.5, 1, 2, 4, 8, 16 };
        /// <summary>
        /// Serves as the option list for the division endpoint and for the dropdown. A chosen label
        /// is mapped back to its index with IndexOf, so each label text must stay unique.
        /// </summary>
        readonly static List<string> DivisionLabels = new List<string>
        {
            "1/4 beat", "1/2 beat", "1 beat", "2 beats", "1 bar", "2 bars", "4 bars"
        };

        [Serializable]
        public class LFOModuleData : PolymorphicModuleData
        {
            /// <summary>
            /// Stored as the enum's integer value and clamped to a valid Waveform when applied.
            /// </summary>
            public int waveform;
            public int clockSource;
            /// <summary>
            /// Index into Divisions, where 2 means one beat per cycle. Saved values out of range
            /// are clamped when applied.
            /// </summary>
            public int divisionIndex = 2;
            public float amp = 1.0f;
            public float offset;
            /// <summary>
            /// Added to the cycle position before the fraction is taken, so 0.25 shifts the wave by
            /// a quarter cycle and any whole number has no effect.
            /// </summary>
            public float phaseOffset;
            /// <summary>
            /// Part of the cycle the Square wave stays high. It is clamped to 0–1 only when the
            /// shape is computed.
            /// </summary>
            public float pulseWidth = 0.5f;
            public float freeRate = 1.0f; // Hz when Clock = Free

            public LFOModuleData() { }
        }

        // Inputs.
        [InputPort("Amp", "Amp", 0)]
        public FloatInput ampInput = new FloatInput(acceptListeners: true);
        [InputPort("Offset", "Offset", 1)]
        public FloatInput offsetInput = new FloatInput(acceptListeners: true);
        [InputPort("Phase", "PhaseOffset", 2)]
        public FloatInput phaseOffsetInput = new FloatInput(acceptListeners: true);
        [InputPort("PW", "PulseWidth", 3)]
        public FloatInput pulseWidthInput = new FloatInput(acceptListeners: true);
        [InputPort("Rate", "FreeRate", 4)]
        public FloatInput freeRateInput = new FloatInput(acceptListeners: true);

        // Outputs.
        [OutputPort("Out", "Value", 0)]
        public FloatOutput valueOutput = new FloatOutput();
        /// <summary>
        /// Fires on each phase wrap, the same moment Sample &amp; Hold draws a new value.
        /// </summary>
        [OutputPort("Trig", "Cycle Trigger", 1)]
        public TriggerOutput cycleTrigger = new TriggerOutput();

        // Endpoints.
        [Endpoint("wave", "Waveform")]
        public ReactiveProperty<Waveform> currentWaveform = new ReactiveProperty<Waveform>(Waveform.Sine);

        [Endpoint("clock", "Clock")]
        public ReactiveProperty<ClockSource> currentClock = new ReactiveProperty<ClockSource>(ClockSource.GlobalTempo);

        [Endpoint("division", "Division", Options = nameof(DivisionLabels))]
        public ReactiveProperty<int> divisionIndex = new ReactiveProperty<int>(2);

        [SerializeField]
        LFOModuleData lfoData;

        /// <summary>
        /// Position in beats on the active clock. In Free mode one unit is one cycle.
        /// </summary>
        double beatPos;
        /// <summary>
        /// Phase from the previous Update, compared with the current phase to detect a wrap.
        /// </summary>
        float prevPhase;
        /// <summary>
        /// Value that Sample &amp; Hold outputs, drawn in [0,1) from rng and replaced only on a
        /// wrap.
        /// </summary>
        float heldRandom;
        System.Random rng = new System.Random();
        /// <summary>
        /// Makes TrySubscribeBeatSnap subscribe to the tempo streams at most once, even though
        /// Update calls it every frame.
        /// </summary>
        bool beatSnapSubscribed;
        /// <summary>
        /// Null until InitCustomUI runs, which is why Update and the repaint hooks check it.
        /// </summary>
        CurveScope scope;

        protected override PolymorphicModuleData OnInitializeDerivedModuleData(string id)
        {
            lfoData = new LFOModuleData
            {
                moduleType = ModuleType.Normal,
                moduleID = id
            };
            return lfoData;
        }

        protected override bool TryLoadModuleData(PolymorphicModuleData baseData, string rawJson)
        {
            if (PolymorphicModuleData.TryCast(baseData, rawJson, out LFOModuleData modified))
            {
                // The field and the base moduleData both point to the loaded object, so later
                // saves write into it.
                lfoData = modified;
                moduleData = lfoData;
                ApplyDataToWrappers();
                return true;
            }
            return false;
        }

        protected override void SetupEvent()
        {
            ApplyDataToWrappers();
            TrySubscribeBeatSnap();
        }

        // The global tempo may not exist at SetupEvent time; retry
        // from Update until it shows up.
        void TrySubscribeBeatSnap()
        {
            if (beatSnapSubscribed) return;
            var tempo = GlobalTempoWrapper.Instance != null ? GlobalTempoWrapper.Instance.globalTempo : null;
            if (tempo == null) return;

            // Snap to the nearest whole beat on every beat so the accumulated
            // position does not drift away from the tempo.
            tempo.OnBeatCountChanged
                .Subscribe(_ =>
                {
                    // Only the global-tempo clock is rounded, because Link assigns beatPos
                    // outright and Free mode has no tempo beats. For example, 7.98 becomes 8 on
                    // the beat tick.
                    if (currentClock.Value == ClockSource.GlobalTempo)
                        beatPos = Math.Round(beatPos);
                })
                .AddTo(this);
            // Resync re-zeroes phase.
            tempo.OnResync
                .Subscribe(_ => beatPos = 0)
                .AddTo(this);
            beatSnapSubscribed = true;
        }

        void ApplyDataToWrappers()
        {
            if (lfoData == null) return;
            // Enums are saved as ints, so each value is clamped to the declared range before the
            // cast. A saved 9 for the waveform becomes SampleHold.
            currentWaveform.Value = (Waveform)Mathf.Clamp(lfoData.waveform, 0, (int)Waveform.SampleHold);
            currentClock.Value = (ClockSource)Mathf.Clamp(lfoData.clockSource, 0, (int)ClockSource.Free);
            divisionIndex.Value = Mathf.Clamp(lfoData.divisionIndex, 0, Divisions.Length - 1);
            ampInput.Value = lfoData.amp;
            offsetInput.Value = lfoData.offset;
            phaseOffsetInput.Value = lfoData.phaseOffset;
            pulseWidthInput.Value = lfoData.pulseWidth;
            freeRateInput.Value = lfoData.freeRate;
        }

        public override void InitCustomUI()
        {
            var waveDropdown = ModuleUIHelper.CreateEnumDropdown(currentWaveform, this);
            GeneratedNode.AddContent(waveDropdown);
            ControlEndpointAnchors.Register(this, "wave", waveDropdown);

            // Division shows musical names; the data keeps the numeric index.
            var divDropdown = new DropdownField(
                choices: DivisionLabels,
                defaultIndex: divisionIndex.Value);
            divDropdown.AddToClassList("non-draggable-node-ui");
            divDropdown.RegisterValueChangedCallback(evt =>
            {
                int idx = DivisionLabels.IndexOf(evt.newValue);
                if (idx >= 0) divisionIndex.Value = idx;
            });
            // SetValueWithoutNotify keeps changes that come from loading or the endpoint from
            // firing the callback above and writing the index back again.
            divisionIndex
                .Subscribe(idx =>
                {
                    if (idx >= 0 && idx < DivisionLabels.Count)
                        divDropdown.SetValueWithoutNotify(DivisionLabels[idx]);
                })
                .AddTo(this);
            GeneratedNode.AddContent(divDropdown);
            ControlEndpointAnchors.Register(this, "division", divDropdown);

            var clockDropdown = ModuleUIHelper.CreateEnumDropdown(currentClock, this);
            GeneratedNode.AddContent(clockDropdown);
            ControlEndpointAnchors.Register(this, "clock", clockDropdown);

            scope = new CurveScope
            {
                Shape = DisplayShape
            };
            GeneratedNode.AddContent(scope);

            // The static preview depends only on the waveform and the pulse width, so only these
            // two trigger a repaint here; phase motion is handled in Update.
            currentWaveform
                .Subscribe(_ => scope?.MarkDirtyRepaint())
                .AddTo(this);
            pulseWidthInput.OnFloatChanged
                .Subscribe(_ => scope?.MarkDirtyRepaint())
                .AddTo(this);
        }

        // Sample & hold draws a stepped staircase instead of a flat line,
        // so the scope reads as stepped random values.
        float DisplayShape(float p)
        {
            // A single held value would draw a flat line, so the preview uses eight segments. Each
            // segment gets a fixed level from seg * 7919 % 97 / 97, which lies in [0,1), and
            // segment 0 is always 0.
            if (currentWaveform.Value == Waveform.SampleHold)
            {
                int segments = 8;
                int seg = Mathf.FloorToInt(Mathf.Clamp01(p) * segments);
                return seg * 7919 % 97 / 97f;
            }
            return Shape(p);
        }

        void Update()
        {
            TrySubscribeBeatSnap();

            // Advance beatPos on the chosen clock.
            switch (currentClock.Value)
            {
                case ClockSource.GlobalTempo:
                    {
                        var tempo = GlobalTempoWrapper.Instance != null ? GlobalTempoWrapper.Instance.globalTempo : null;
                        // With no global tempo present, the clock runs at 120 BPM.
                        float bpm = tempo != null ? tempo.bpm.Value : 120f;
                        // Beats per second are bpm / 60. At 120 BPM and a 0.016 s frame, beatPos
                        // grows by 0.032.
                        beatPos += Time.deltaTime * bpm / 60.0;
                        break;
                    }

                case ClockSource.AbletonLink:
                    {
                        // Only the beat value is used; Link's phase, tempo, quantum and peer count
                        // are ignored.
                        AbletonLink.Instance.update(out double beat, out double linkPhase, out double bpm, out double quantum, out int peers);
                        // beatPos is assigned here, not accumulated, so zeroing it on a resync
                        // lasts only until the next frame.
                        beatPos = beat;
                        break;
                    }

                // A negative Rate input is clamped to zero, so the wave can stop but never runs
                // backwards.
                case ClockSource.Free:
                    // Free rate is Hz = cycles per second. One beat is the
                    // cycle length in Free mode, so beats advance at that rate.
                    beatPos += Time.deltaTime * Mathf.Max(0f, freeRateInput.Value);
                    break;
            }

            // Clamped again because the endpoint can set divisionIndex to any int.
            int divIdx = Mathf.Clamp(divisionIndex.Value, 0, Divisions.Length - 1);
            // Free mode has no grid: one beat per cycle, phase advancing at Hz.
            // A stale grid division then cannot change the rate.
            double cycleLen = currentClock.Value == ClockSource.Free ? 1.0 : Divisions[divIdx];

            // Example: beatPos 10 with the 4-beat division and no offset gives t = 2.5, so the
            // phase is 0.5.
            double t = beatPos / cycleLen + phaseOffsetInput.Value;
            // Taking the fraction with Floor keeps the result in [0,1) for negative t as well:
            // -0.25 gives 0.75.
            float phase = (float)(t - Math.Floor(t));

            // Detect wrap for cycle trigger and S&H new value.
            if (phase < prevPhase - 0.5f)
            {
                // A wrap is a drop of more than half a cycle, such as 0.97 to 0.02. Smaller
                // backward steps are not treated as a wrap.
                cycleTrigger.OnNext();
                heldRandom = (float)rng.NextDouble();
            }
            prevPhase = phase;

            // Shape returns 0–1, so amp 2 with offset -1 gives a swing from -1 to 1.
            valueOutput.OnNext(Shape(phase) * ampInput.Value + offsetInput.Value);

            // Keep the scope moving only while it is actually shown.
            if (scope != null && Time.frameCount % 2 == 0 && NodeBehaviour.IsElementShown(scope))
            {
                // Updates happen only on even frame counts, so the scope's phase marker moves at
                // half the frame rate.
                scope.Phase = phase;
                scope.MarkDirtyRepaint();
            }
        }

        float Shape(float p)
        {
            switch (currentWaveform.Value)
            {
                // Starts at 0 at phase 0 and peaks at 1 at phase 0.5.
                case Waveform.Sine: return 0.5f - 0.5f * Mathf.Cos(p * Mathf.PI * 2f);
                case Waveform.Saw: return p;
                // A pulse width of 0.25 holds 1 for the first quarter of the cycle and 0 for the
                // rest.
                case Waveform.Square: return p < Mathf.Clamp01(pulseWidthInput.Value) ? 1f : 0f;
                // Rises from 0 to 1 at mid-cycle and falls back to 0 at the end.
                case Waveform.Triangle: return 1f - Mathf.Abs(p * 2f - 1f);
                case Waveform.SampleHold: return heldRandom;
                default: return 0f;
            }
        }

        public override void RefreshFromData() => ApplyDataToWrappers();

        protected override PolymorphicModuleData GetDerivedModuleData(PolymorphicModuleData md)
        {
            // Writes the live endpoint and input values into the data object it is given and keeps
            // that object as the current data, the reverse of ApplyDataToWrappers.
            lfoData = (LFOModuleData)md;
            lfoData.waveform = (int)currentWaveform.Value;
            lfoData.clockSource = (int)currentClock.Value;
            lfoData.divisionIndex = divisionIndex.Value;
            lfoData.amp = ampInput.Value;
            lfoData.offset = offsetInput.Value;
            lfoData.phaseOffset = phaseOffsetInput.Value;
            lfoData.pulseWidth = pulseWidthInput.Value;
            lfoData.freeRate = freeRateInput.Value;
            return lfoData;
        }
    }
}
