/*
 * Binds a node-graph module to the shared GlobalTempo transport from GlobalTempoWrapper.Instance.
 * Incoming BPM and beats-per-bar are clamped and written to the transport. The transport's
 * reactive values flow back into the inputs, the public mirrors and the outputs, so a change from
 * any source reaches all of them. Beat position and phases are pushed each frame from Update, and
 * beat, bar and resync events become triggers. Saving reads the live transport; loading clamps
 * values into it.
 */
using System;
using Newtonsoft.Json;
using SymeVex.UIToolkit;
using SymeVex.Wrapper;
using UniRx;
using UnityEngine;
using UnityEngine.UIElements;

namespace SymeVex.ModularSystemV2
{
    [NodeCategory("Tempo", "GlobalTempo", "Exposes the shared global transport as BPM, beat position, phase, and triggers", 0, "GlobalTempo", false, null)]
    public class GlobalTempoModule : Module
    {
        /// <summary>
        /// Fixed width plus ellipsis keeps the node from resizing as the status text changes
        /// length.
        /// </summary>
        internal const float StatusLabelWidth = 180f;

        [Serializable]
        public class GlobalTempoModuleData : PolymorphicModuleData
        {
            public float bpm = 128f;
            public int beatsPerBar = 4;
        }

        [InputPort("BPM", "In", 0)]
        public FloatInput bpmInput = new(false);

        [InputPort("Sync", "Sync", 1)]
        public TriggerInput syncInput = new(true);

        [InputPort("Reset", "Reset", 2)]
        public TriggerInput resetInput = new(true);

        [InputPort("Beats / Bar", "BeatsPerBar", 3)]
        public IntInput beatsPerBarInput = new(true);

        [OutputPort("BPM", "Out", 0)]
        public FloatOutput bpmOutput = new();

        [OutputPort("Beat Position", "BeatPosition", 1)]
        public FloatOutput beatPositionOutput = new();

        [OutputPort("Beats / Bar", "BeatsPerBar", 2)]
        public IntOutput beatsPerBarOutput = new();

        [OutputPort("Beat Phase", "BeatPhase", 3)]
        public FloatOutput beatPhaseOutput = new();

        [OutputPort("Bar Phase", "BarPhase", 4)]
        public FloatOutput barPhaseOutput = new();

        [OutputPort("Beat Trigger", "BeatTrig", 5)]
        public TriggerOutput beatTriggerOutput = new();

        [OutputPort("Bar Trigger", "BarTrig", 6)]
        public TriggerOutput barTriggerOutput = new();

        [OutputPort("Reset", "Reset", 7)]
        public TriggerOutput resetOutput = new();

        [SerializeField] GlobalTempoModuleData data;

        GlobalTempo tempo;
        Label statusLabel;

        /// <summary>
        /// Mirrors of the transport values, defaulting to 128 and 4; they feed the control slider
        /// and are the saved values when no transport is bound.
        /// </summary>
        public readonly UniRx.ReactiveProperty<float> currentBpm = new(128f);
        public readonly UniRx.ReactiveProperty<int> currentBeatsPerBar = new(4);

        public double CurrentBeatPosition => tempo?.BeatPosition ?? 0d;
        public float CurrentBeatPhase => tempo?.BeatPhase ?? 0f;
        public float CurrentBarPhase => tempo?.BarPhase ?? 0f;

        protected override PolymorphicModuleData OnInitializeDerivedModuleData(string id)
        {
            // New modules copy their defaults from the live transport, falling back to 128 BPM and
            // 4 beats per bar.
            tempo = GlobalTempoWrapper.Instance != null
                ? GlobalTempoWrapper.Instance.globalTempo
                : null;

            data = new GlobalTempoModuleData
            {
                moduleType = ModuleType.Normal,
                moduleID = id,
                bpm = tempo != null ? tempo.bpm.Value : 128f,
                beatsPerBar = tempo != null ? tempo.beatsPerBar.Value : 4
            };

            return data;
        }

        protected override bool TryLoadModuleData(PolymorphicModuleData baseData, string rawJson)
        {
            if (!PolymorphicModuleData.TryCast(baseData, rawJson, out GlobalTempoModuleData loadedData))
            {
                return false;
            }

            data = loadedData;
            if (tempo != null)
            {
                // Saved values are normalised: bpm at or below 0 becomes 128, then clamps to
                // 1..500 (700 becomes 500); beatsPerBar at or below 0 becomes 4, then clamps to
                // 1..32 (40 becomes 32). Without a bound transport the loaded values are only kept
                // in data.
                tempo.bpm.Value = Mathf.Clamp(data.bpm <= 0f ? 128f : data.bpm, 1f, 500f);
                tempo.beatsPerBar.Value = Mathf.Clamp(data.beatsPerBar <= 0 ? 4 : data.beatsPerBar, 1, 32);
            }

            moduleData = data;
            return true;
        }

        protected override void SetupEvent()
        {
            tempo = GlobalTempoWrapper.Instance != null
                ? GlobalTempoWrapper.Instance.globalTempo
                : null;

            if (tempo == null)
            {
                return;
            }

            // One connection each, so a single upstream node drives BPM and beats per bar.
            bpmInput.Port.MaxConnections = 1;
            beatsPerBarInput.Port.MaxConnections = 1;

            bpmInput.Value = tempo.bpm.Value;
            beatsPerBarInput.Value = tempo.beatsPerBar.Value;

            bpmInput.OnFloatChanged.Subscribe(value =>
            {
                // Connected values are clamped to 1..500 BPM here and 1..32 beats per bar below
                // before reaching the transport.
                tempo.bpm.Value = Mathf.Clamp(value, 1f, 500f);
            }).AddTo(this);

            beatsPerBarInput.OnIntChanged.Subscribe(value =>
            {
                tempo.beatsPerBar.Value = Mathf.Clamp(value, 1, 32);
            }).AddTo(this);

            // The Reset output is driven by the transport's OnResync event, not directly by this
            // input.
            syncInput.OnTriggerChanged.Subscribe(_ => tempo.SyncToNearestBeat()).AddTo(this);
            resetInput.OnTriggerChanged.Subscribe(_ => tempo.Resync()).AddTo(this);

            // Transport changes from any source, including the slider or other users of the shared
            // transport, update the mirror, the input and the output.
            tempo.bpm.Subscribe(value =>
            {
                currentBpm.Value = value;
                // The input is written only when it differs, so a matching value is not set again.
                if (!Mathf.Approximately(bpmInput.Value, value))
                {
                    bpmInput.Value = value;
                }
                bpmOutput.OnNext(value);
            }).AddTo(this);

            tempo.beatsPerBar.Subscribe(value =>
            {
                currentBeatsPerBar.Value = value;
                if (beatsPerBarInput.Value != value)
                {
                    beatsPerBarInput.Value = value;
                }
                beatsPerBarOutput.OnNext(value);
            }).AddTo(this);

            // Subscriptions are tied to this component with AddTo, so they end when it is
            // destroyed.
            tempo.OnBeat.Subscribe(_ => beatTriggerOutput.OnNext()).AddTo(this);
            tempo.OnBar.Subscribe(_ => barTriggerOutput.OnNext()).AddTo(this);
            tempo.OnResync.Subscribe(_ => resetOutput.OnNext()).AddTo(this);
        }

        void Update()
        {
            if (tempo == null) return;

            // Continuous values are emitted every frame, not only on change; beat position is
            // narrowed from double to float.
            beatPositionOutput.OnNext((float)tempo.BeatPosition);
            beatPhaseOutput.OnNext(tempo.BeatPhase);
            barPhaseOutput.OnNext(tempo.BarPhase);

            // The label refreshes every sixth frame and only while the node is shown, about ten
            // times a second at 60 fps, e.g. "128.00 BPM  Beat 3.50".
            if (statusLabel != null && Time.frameCount % 6 == 0 && IsNodeShownInEditor)
            {
                statusLabel.text = $"{tempo.bpm.Value:F2} BPM  Beat {tempo.BeatPosition:F2}";
            }
        }

        public override void InitCustomUI()
        {
            var customUIContainer = new VisualElement();

            statusLabel = new Label();
            statusLabel.name = "global-tempo-status";
            statusLabel.AddToClassList("module-label");
            statusLabel.style.width = StatusLabelWidth;
            statusLabel.style.minWidth = StatusLabelWidth;
            statusLabel.style.maxWidth = StatusLabelWidth;
            statusLabel.style.flexShrink = 0f;
            statusLabel.style.whiteSpace = WhiteSpace.NoWrap;
            statusLabel.style.overflow = Overflow.Hidden;
            statusLabel.style.textOverflow = TextOverflow.Ellipsis;
            customUIContainer.Add(statusLabel);

            var syncButton = ModuleUIHelper.CreateButton("Sync", () => tempo?.SyncToNearestBeat());
            customUIContainer.Add(syncButton);

            // MIDI values above 0.5 act as a press; 0.5 or less does nothing.
            RegisterMidiControl("sync",
                value => { if (value > 0.5f) tempo?.SyncToNearestBeat(); },
                syncButton);

            var resetButton = ModuleUIHelper.CreateButton("Reset", () => tempo?.Resync());
            customUIContainer.Add(resetButton);

            RegisterMidiControl("reset",
                value => { if (value > 0.5f) tempo?.Resync(); },
                resetButton);

            GeneratedNode.AddContent(customUIContainer);
        }

        protected override PolymorphicModuleData GetDerivedModuleData(PolymorphicModuleData md)
        {
            data = (GlobalTempoModuleData)md;
            // Saved values come from the live transport, or from the mirrors when none is bound.
            data.bpm = tempo != null ? tempo.bpm.Value : currentBpm.Value;
            data.beatsPerBar = tempo != null ? tempo.beatsPerBar.Value : currentBeatsPerBar.Value;
            return data;
        }

        public override VisualElement CreateControlUI()
        {
            var container = new VisualElement();
            // The slider spans 60 to 200 and writes straight to the transport.
            var slider = new Slider("BPM", 60f, 200f)
            {
                value = currentBpm.Value
            };
            slider.RegisterValueChangedCallback(evt =>
            {
                if (tempo != null)
                {
                    tempo.bpm.Value = evt.newValue;
                }
            });
            // SetValueWithoutNotify updates the slider without firing its callback, so a transport
            // change is not written back.
            currentBpm.Subscribe(value => slider.SetValueWithoutNotify(value)).AddTo(this);
            container.Add(slider);
            return container;
        }

        protected override void OnModuleDestroy()
        {
            bpmInput.Dispose();
            syncInput.Dispose();
            resetInput.Dispose();
            beatsPerBarInput.Dispose();
        }
    }
}
