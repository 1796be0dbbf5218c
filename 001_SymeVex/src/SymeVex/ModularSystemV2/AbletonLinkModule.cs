/*
 * A node-graph module that drives the shared AbletonLink instance and republishes its timing every
 * frame. Tempo, quantum and enabled state live in ReactiveProperty fields. Input ports, the
 * control panel and Update write to them; persistence subscriptions copy them into linkModuleData;
 * and label subscriptions redraw from them. linkModuleData must be created or loaded before
 * SetupEvent, because the persistence subscriptions write to it as soon as they subscribe. Update
 * reads beat, phase, tempo and peer count from Link, sends them to the outputs, and fires the beat
 * and bar triggers when their floored counts change.
 */
using System;
using UnityEngine;
using UnityEngine.UIElements;
using UniRx;
using SymeVex.UIToolkit;

namespace SymeVex.ModularSystemV2
{
    [NodeCategory("Tempo", "AbletonLink", "AbletonLink", 0, "AbletonLink", false, null)]
    public class AbletonLinkModule : Module
    {
        [Serializable]
        public class AbletonLinkModuleData : PolymorphicModuleData
        {
            /// <summary>
            /// These defaults match the initial ReactiveProperty values, so a fresh module and its
            /// data agree before any load.
            /// </summary>
            public double tempo = 120.0;
            public double quantum = 4.0;
            public bool enabled = true;
        }

        /// <summary>
        /// The serialized copy that the persistence subscriptions keep in step with the reactive
        /// properties; it is replaced on load and in GetDerivedModuleData.
        /// </summary>
        [SerializeField] private AbletonLinkModuleData linkModuleData;

        // Input Ports
        [InputPort("SetTempo", "Set Tempo", 0)]
        public FloatInput setTempoInput = new FloatInput(true);

        [InputPort("SetQuantum", "Set Quantum", 1)]
        public FloatInput setQuantumInput = new FloatInput(true);

        [InputPort("Enable", "Enable", 2)]
        public BoolInput enableInput = new BoolInput(true);

        [InputPort("ResetBeat", "Reset Beat", 3)]
        public TriggerInput resetBeatTrigger = new TriggerInput(true);

        // Output Ports
        [OutputPort("Beat", "Beat", 0)]
        public FloatOutput beatOutput = new FloatOutput();

        [OutputPort("Phase", "Phase", 1)]
        public FloatOutput phaseOutput = new FloatOutput();

        [OutputPort("Tempo", "Tempo", 2)]
        public FloatOutput tempoOutput = new FloatOutput();

        [OutputPort("Peers", "Num Peers", 3)]
        public FloatOutput peersOutput = new FloatOutput();

        [OutputPort("BeatTrig", "Beat Trigger", 4)]
        public TriggerOutput beatTriggerOutput = new TriggerOutput();

        [OutputPort("BarTrig", "Bar Trigger", 5)]
        public TriggerOutput barTriggerOutput = new TriggerOutput();

        // Reactive States
        public ReactiveProperty<double> currentTempo = new ReactiveProperty<double>(120.0);
        public ReactiveProperty<double> currentQuantum = new ReactiveProperty<double>(4.0);
        public ReactiveProperty<bool> isEnabled = new ReactiveProperty<bool>(true);
        /// <summary>
        /// Written only in Update, so it stops changing while the module is disabled.
        /// </summary>
        public ReactiveProperty<int> numPeers = new ReactiveProperty<int>(0);

        /// <summary>
        /// Starting at -1 makes the first enabled frame fire both triggers, unless the floored beat
        /// or bar is itself -1.
        /// </summary>
        private int lastBeat = -1;
        private int lastBar = -1;

        protected override PolymorphicModuleData OnInitializeDerivedModuleData(string id)
        {
            linkModuleData = new AbletonLinkModuleData();
            linkModuleData.moduleType = ModuleType.Normal;
            linkModuleData.moduleID = id;
            linkModuleData.tempo = 120.0;
            linkModuleData.quantum = 4.0;
            linkModuleData.enabled = true;

            // The properties are set here so that SetupEvent pushes the new values to Link and the
            // persistence subscriptions write back the same values.
            currentTempo.Value = linkModuleData.tempo;
            currentQuantum.Value = linkModuleData.quantum;
            isEnabled.Value = linkModuleData.enabled;

            return linkModuleData;
        }

        protected override bool TryLoadModuleData(PolymorphicModuleData baseData, string rawJson)
        {
            // On a type mismatch, nothing is changed and false is returned.
            if (PolymorphicModuleData.TryCast<AbletonLinkModuleData>(baseData, rawJson, out var d))
            {
                linkModuleData = d;
                currentTempo.Value = linkModuleData.tempo;
                currentQuantum.Value = linkModuleData.quantum;
                isEnabled.Value = linkModuleData.enabled;
                // The base moduleData is pointed at the same object, so both fields refer to the
                // loaded data.
                moduleData = linkModuleData;
                return true;
            }
            return false;
        }

        protected override void SetupEvent()
        {
            // The restored state is pushed to the shared Link instance before the subscriptions
            // are wired, so a loaded tempo takes effect without any input.
            AbletonLink.Instance.enable(isEnabled.Value);
            AbletonLink.Instance.setTempo(currentTempo.Value);
            AbletonLink.Instance.setQuantum(currentQuantum.Value);

            // Input ports setup
            setTempoInput.OnFloatChanged.
                Subscribe((value) =>
                { 
                    // Zero and negative values are ignored here and for quantum; this keeps an
                    // input from setting a zero quantum, which Update divides by.
                    if (value > 0) 
                    {
                        currentTempo.Value = value;
                        AbletonLink.Instance.setTempo(value);
                    } 
                })
            .AddTo(this);

            setQuantumInput.OnFloatChanged.
                Subscribe((value) => 
                { 
                    if (value > 0)
                    {
                        currentQuantum.Value = value;
                        AbletonLink.Instance.setQuantum(value);
                    }
                })
            .AddTo(this);

            // Seeds the port with the current state before subscribing to its changes.
            enableInput.Value = isEnabled.Value;
            enableInput.OnBoolChanged.
                Subscribe((value) => 
                { 
                    isEnabled.Value = value; 
                    AbletonLink.Instance.enable(value); 
                })
            .AddTo(this);

            resetBeatTrigger.OnTriggerChanged.
                Subscribe((_) => 
                { 
                    // Any trigger event requests beat 0.0 from Link; the trigger payload is not
                    // used.
                    AbletonLink.Instance.requestBeatAtTime(0.0); 
                })
            .AddTo(this);

            // Persistence mapping
            currentTempo.Subscribe((value) => { linkModuleData.tempo = value; }).AddTo(this);
            // ReactiveProperty emits its current value on subscribe, so these subscriptions also
            // sync linkModuleData immediately.
            currentQuantum.Subscribe((value) => { linkModuleData.quantum = value; }).AddTo(this);
            isEnabled.Subscribe((value) => { linkModuleData.enabled = value; }).AddTo(this);
        }

        void Update()
        {
            // While disabled, Link is not polled and lastBeat and lastBar keep their old values,
            // so re-enabling fires the triggers if the counts moved meanwhile.
            if (!isEnabled.Value) return;

            AbletonLink.Instance.update(
                out double beat,
                out double phase,
                out double tempo,
                out double barPhase,
                out int peers
            );

            // Always output raw values
            beatOutput.OnNext((float)beat);
            phaseOutput.OnNext((float)phase);
            tempoOutput.OnNext((float)tempo);
            peersOutput.OnNext(peers);

            // Update internal states
            if (Math.Abs(tempo - currentTempo.Value) > 0.01)
            {
                // Link's tempo is copied back only when it differs by more than 0.01, e.g. 120.004
                // against 120.0 is ignored, so tiny drifts do not trigger persistence writes or
                // label redraws.
                currentTempo.Value = tempo;
            }
            numPeers.Value = peers;

            // Triggers
            int currentBeat = (int)Math.Floor(beat);
            // Fires at most once per frame even if several beats passed, e.g. beat 3.9 then 6.1
            // gives a single trigger; a backward jump also fires.
            if (currentBeat != lastBeat)
            {
                beatTriggerOutput.OnNext();
                lastBeat = currentBeat;
            }

            // The bar number is beats divided by quantum and floored, e.g. beat 9.5 with quantum 4
            // gives bar 2.
            int currentBar = (int)Math.Floor(beat / currentQuantum.Value);
            if (currentBar != lastBar)
            {
                barTriggerOutput.OnNext();
                lastBar = currentBar;
            }
        }

        /// <summary>
        /// AddTo(this) ties the label subscriptions to the module's lifetime, so the labels follow
        /// currentTempo and numPeers until the module is destroyed.
        /// </summary>
        public override void InitCustomUI()
        {
            VisualElement container = new VisualElement();
            container.style.flexDirection = FlexDirection.Column;
            container.style.alignItems = Align.Center;
            container.AddToClassList("non-draggable-node-ui");

            Label tempoLabel = new Label();
            tempoLabel.style.fontSize = 24;
            tempoLabel.style.unityFontStyleAndWeight = FontStyle.Bold;
            currentTempo.Subscribe((value) => { tempoLabel.text = $"{value:F1} BPM"; }).AddTo(this);
            container.Add(tempoLabel);

            Label peersLabel = new Label();
            peersLabel.style.fontSize = 14;
            numPeers.Subscribe((value) => { peersLabel.text = $"Peers: {value}"; }).AddTo(this);
            container.Add(peersLabel);

            GeneratedNode.AddContent(container);
        }

        /// <summary>
        /// Writes the live reactive values into the passed data object and adopts it as
        /// linkModuleData; the cast throws if md is another data type.
        /// </summary>
        protected override PolymorphicModuleData GetDerivedModuleData(PolymorphicModuleData md)
        {
            linkModuleData = (AbletonLinkModuleData)md;
            linkModuleData.tempo = currentTempo.Value;
            linkModuleData.quantum = currentQuantum.Value;
            linkModuleData.enabled = isEnabled.Value;
            md = linkModuleData;
            return md;
        }

        /// <summary>
        /// Each field writes both the reactive property and Link. It listens back through
        /// SetValueWithoutNotify, so changes from ports or Update show in the field without
        /// re-entering its own callback.
        /// </summary>
        public override VisualElement CreateControlUI()
        {
            VisualElement control = new VisualElement();

            FloatField tempoField = new FloatField("Tempo");
            tempoField.value = (float)currentTempo.Value;
            tempoField.RegisterValueChangedCallback((evt) =>
            {
                // The same positive-only guard as the input ports applies, so a zero or negative
                // entry leaves the tempo unchanged while the field keeps showing the typed value.
                if (evt.newValue > 0)
                {
                    currentTempo.Value = evt.newValue;
                    AbletonLink.Instance.setTempo(evt.newValue);
                }
            });
            currentTempo.Subscribe((val) => tempoField.SetValueWithoutNotify((float)val)).AddTo(this);
            control.Add(tempoField);

            FloatField quantumField = new FloatField("Quantum");
            quantumField.value = (float)currentQuantum.Value;
            quantumField.RegisterValueChangedCallback((evt) =>
            {
                if (evt.newValue > 0)
                {
                    currentQuantum.Value = evt.newValue;
                    AbletonLink.Instance.setQuantum(evt.newValue);
                }
            });
            currentQuantum.Subscribe((val) => quantumField.SetValueWithoutNotify((float)val)).AddTo(this);
            control.Add(quantumField);

            Toggle enableToggle = new Toggle("Enabled");
            enableToggle.value = isEnabled.Value;
            enableToggle.RegisterValueChangedCallback((evt) =>
            {
                isEnabled.Value = evt.newValue;
                AbletonLink.Instance.enable(evt.newValue);
            });
            isEnabled.Subscribe((val) => enableToggle.SetValueWithoutNotify(val)).AddTo(this);
            control.Add(enableToggle);

            Label statusLabel = new Label();
            numPeers.Subscribe((val) => statusLabel.text = $"Connected Peers: {val}").AddTo(this);
            control.Add(statusLabel);

            return control;
        }

        protected override void OnModuleDestroy()
        {
            // We don't necessarily want to destroy the global Ableton Link instance
            // as other modules might be using it.
        }
    }
}
