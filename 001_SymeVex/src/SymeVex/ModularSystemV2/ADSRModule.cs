/*
 * Produces an envelope level from 0 to 1 that a gate level or a trigger starts and that falls back
 * to 0 on release. Input events only change the state fields, such as the gate on and off times,
 * the release start level and the auto-close time. Update reads Time.time each time it runs,
 * derives the current level from that state, publishes it only when it changes, and fires the end
 * output once a release finishes. Stage times and the ease come from the serialized data through
 * ApplyDataToWrappers and are written back in GetDerivedModuleData. A preview curve built from the
 * same formulas shows a moving phase marker while the envelope runs.
 */
using System.Collections.Generic;
using SymeVex.UIToolkit;
using DG.Tweening;
using UnityEngine;
using UnityEngine.UIElements;
using UniRx;

namespace SymeVex.ModularSystemV2
{
    [NodeCategory("Signal", "ADSR", "Gate-driven envelope (attack/decay/sustain/release)", 2, "ADSR")]
    public class ADSRModule : Module
    {
        /// <summary>
        /// Serialized snapshot of the settings; times are in seconds because they are compared with
        /// Time.time differences, and sustain is a level that is clamped to 0..1 when used.
        /// </summary>
        [System.Serializable]
        public class ADSRModuleData : PolymorphicModuleData
        {
            public float attack = 0.05f;
            public float decay = 0.2f;
            public float sustain = 0.6f;
            public float release = 0.4f;
            /// <summary>
            /// Stored as the ease name; a name that EaseCatalog cannot parse leaves the current
            /// ease unchanged on load.
            /// </summary>
            public string easeTypeName = Ease.OutQuad.ToString();
        }

        [SerializeField] private ADSRModuleData adsrData;

        [InputPort("Gate", "Gate", 0)]
        public BoolInput gateInput = new BoolInput(true);

        [InputPort("Trig", "Trigger", 1)]
        public TriggerInput trigInput = new TriggerInput(true);

        [InputPort("Attack", "Attack", 2)]
        public FloatInput attackInput = new FloatInput(true);

        [InputPort("Decay", "Decay", 3)]
        public FloatInput decayInput = new FloatInput(true);

        [InputPort("Sustain", "Sustain", 4)]
        public FloatInput sustainInput = new FloatInput(true);

        [InputPort("Release", "Release", 5)]
        public FloatInput releaseInput = new FloatInput(true);

        [OutputPort("Envelope", "Envelope", 0)]
        public FloatOutput output = new FloatOutput();

        [OutputPort("End", "On Release End", 1)]
        public TriggerOutput endOutput = new TriggerOutput();

        /// <summary>
        /// Shapes every envelope segment and the preview curve; changes repaint the scopes and
        /// update any dropdown built for this module.
        /// </summary>
        public ReactiveProperty<Ease> currentEase = new ReactiveProperty<Ease>(Ease.OutQuad);

        private bool gateOpen;
        /// <summary>
        /// Last gate level seen, kept apart from gateOpen so that a repeated level is ignored while
        /// a trigger can still open the gate on its own.
        /// </summary>
        private bool gateSignalHigh;
        private bool releasing;
        private float gateOnTime;
        private float gateOffTime;
        /// <summary>
        /// Level at the moment the gate closed, so closing mid-attack at 0.4 releases from 0.4
        /// rather than from sustain.
        /// </summary>
        private float releaseFrom;
        private float autoCloseTime; // -1 while the gate is held open
        private float current;
        /// <summary>
        /// Together with hasPublished, suppresses output events when the level has not changed.
        /// </summary>
        private float lastPublished;
        private bool hasPublished;

        /// <summary>
        /// Preview-only width of the sustain hold, as a fraction of attack+decay+release; with the
        /// defaults 0.35 * 0.65 gives 0.2275 seconds.
        /// </summary>
        private const float SustainDisplayRatio = 0.35f;

        private readonly CurveScopeGroup scopes = new CurveScopeGroup();

        protected override PolymorphicModuleData OnInitializeDerivedModuleData(string id)
        {
            adsrData = new ADSRModuleData
            {
                moduleType = ModuleType.Normal,
                moduleID = id
            };

            return adsrData;
        }

        /// <summary>
        /// Returns false and keeps the current data when the cast fails; on success the base
        /// moduleData and adsrData share one object before the values are pushed into the inputs.
        /// </summary>
        protected override bool TryLoadModuleData(PolymorphicModuleData baseData, string rawJson)
        {
            if (!PolymorphicModuleData.TryCast<ADSRModuleData>(baseData, rawJson, out var castedData))
                return false;

            adsrData = castedData;
            moduleData = adsrData;
            ApplyDataToWrappers();
            return true;
        }

        protected override void SetupEvent()
        {
            ApplyDataToWrappers();

            // Gate is level-based: a rising level opens the envelope, a falling level releases it.
            gateInput.OnBoolChanged.Subscribe(value =>
            {
                // A repeated high level does not restart the attack.
                if (value == gateSignalHigh) return;
                gateSignalHigh = value;
                if (value)
                {
                    // A level-driven open holds at sustain until the gate level falls.
                    OpenGate(autoClose: false);
                }
                else
                {
                    // CloseGate ignores this when the gate is not open, for example a low level
                    // that arrives after a trigger has already auto-closed.
                    CloseGate();
                }
            }).AddTo(this);

            // Trigger runs the attack/decay half of the curve and then releases automatically.
            trigInput.OnTriggerChanged.Subscribe(_ => OpenGate(autoClose: true)).AddTo(this);

            // Any change to a curve parameter or the ease redraws the preview.
            currentEase.Subscribe(_ => scopes.Repaint()).AddTo(this);
            attackInput.OnFloatChanged.Subscribe(_ => scopes.Repaint()).AddTo(this);
            decayInput.OnFloatChanged.Subscribe(_ => scopes.Repaint()).AddTo(this);
            sustainInput.OnFloatChanged.Subscribe(_ => scopes.Repaint()).AddTo(this);
            releaseInput.OnFloatChanged.Subscribe(_ => scopes.Repaint()).AddTo(this);
        }

        private void ApplyDataToWrappers()
        {
            // Nothing to apply before the data has been created or loaded.
            if (adsrData == null) return;

            attackInput.Value = adsrData.attack;
            decayInput.Value = adsrData.decay;
            sustainInput.Value = adsrData.sustain;
            releaseInput.Value = adsrData.release;

            if (EaseCatalog.TryParse(adsrData.easeTypeName, out var ease))
            {
                currentEase.Value = ease;
            }
        }

        private float Segment(float from, float to, float t)
        {
            // The progress value is clamped to 0..1, so a value of 1 or more yields exactly "to"
            // and marks the end of the segment.
            return DOVirtual.EasedValue(from, to, Mathf.Clamp01(t), currentEase.Value);
        }

        // Value at "seconds" after the gate opened: rises 0->1 over Attack, falls 1->Sustain over
        // Decay, then holds Sustain.
        private float HeldValue(float seconds)
        {
            // Negative times count as zero and sustain is clamped, so out-of-range inputs cannot
            // run the curve backwards.
            var attack = Mathf.Max(0f, attackInput.Value);
            var decay = Mathf.Max(0f, decayInput.Value);
            var sustain = Mathf.Clamp01(sustainInput.Value);

            if (seconds < attack)
            {
                // A zero attack uses progress 1 to avoid dividing by zero, so the level jumps
                // straight to 1.
                return Segment(0f, 1f, attack <= 0f ? 1f : seconds / attack);
            }

            var afterAttack = seconds - attack;
            if (afterAttack < decay)
            {
                // With attack 0.05, decay 0.2 and sustain 0.6, at 0.15 s afterAttack is 0.1, so
                // the progress is 0.5 and the level is eased halfway from 1 toward 0.6.
                return Segment(1f, sustain, decay <= 0f ? 1f : afterAttack / decay);
            }

            return sustain;
        }

        private float ReleaseValue(float seconds, float from)
        {
            var release = Mathf.Max(0f, releaseInput.Value);
            // Eases from the given level to 0; a zero release gives progress 1 and returns 0 at
            // once.
            return Segment(from, 0f, release <= 0f ? 1f : seconds / release);
        }

        public float GateOpenTimeForTest => gateOnTime;

        /// <summary>
        /// Restarts the curve at its attack start even during a release, so it does not continue
        /// from the current level.
        /// </summary>
        private void OpenGate(bool autoClose)
        {
            gateOpen = true;
            releasing = false;
            gateOnTime = Time.time;
            var attack = Mathf.Max(0f, attackInput.Value);
            var decay = Mathf.Max(0f, decayInput.Value);
            // Attack and decay are read now, so the trigger's close time is fixed: opening at 10 s
            // with 0.05 and 0.2 closes at 10.25 s.
            autoCloseTime = autoClose ? Time.time + attack + decay : -1f;
        }

        private void CloseGate()
        {
            // Guards against a second release restarting from an already-falling level.
            if (!gateOpen) return;
            gateOpen = false;
            releasing = true;
            gateOffTime = Time.time;
            releaseFrom = current;
            autoCloseTime = -1f;
        }

        private void Update()
        {
            if (gateOpen)
            {
                // The level is computed before the auto-close check, so CloseGate captures this
                // frame's value as releaseFrom.
                current = HeldValue(Time.time - gateOnTime);
                if (autoCloseTime >= 0f && Time.time >= autoCloseTime) CloseGate();
            }
            else if (releasing)
            {
                var since = Time.time - gateOffTime;
                current = ReleaseValue(since, releaseFrom);
                // The release time is read live, so shortening it mid-release can end the release
                // on the next frame.
                if (since >= Mathf.Max(0f, releaseInput.Value))
                {
                    releasing = false;
                    current = 0f;
                    // Fires once per release, because releasing is cleared here.
                    endOutput.OnNext();
                }
            }
            else
            {
                current = 0f;
            }

            // The first frame always publishes, even 0, so downstream modules get an initial
            // value.
            if (!hasPublished || !Mathf.Approximately(current, lastPublished))
            {
                lastPublished = current;
                hasPublished = true;
                output.OnNext(current);
            }

            // No scope work is done when no scope exists or the envelope is idle; while the
            // envelope runs, the marker moves every frame and the curve is redrawn every other
            // frame.
            if (!scopes.HasAny || (!gateOpen && !releasing)) return;
            scopes.SetPhase(DisplayPhase());
            if (Time.frameCount % 2 == 0) scopes.Repaint();
        }

        // Timeline used by the preview curve: attack, decay, an emphasized sustain display span,
        // and release. The sustain display ratio is fixed so parameter changes do not make the
        // sustain segment disappear.
        private void DisplayTimeline(out float attack, out float decay, out float sustainSpan, out float total)
        {
            attack = Mathf.Max(0f, attackInput.Value);
            decay = Mathf.Max(0f, decayInput.Value);
            var release = Mathf.Max(0f, releaseInput.Value);
            var active = attack + decay + release;
            // The 0.001 floor keeps the sustain span above zero when all three times are zero.
            sustainSpan = SustainDisplayRatio * Mathf.Max(active, 0.001f);
            total = attack + decay + sustainSpan + release;
        }

        /// <summary>
        /// Maps x from 0 to 1 across the whole display timeline; with the defaults the total is
        /// 0.8775 and blackOut is 0.4775, so x=0.8 is 0.702 s, which is 0.2245 s into a release
        /// from the sustain level.
        /// </summary>
        private float DisplayShape(float x)
        {
            DisplayTimeline(out var attack, out var decay, out var sustainSpan, out var total);
            if (total <= 0.0001f) return 0f;
            var seconds = Mathf.Clamp01(x) * total;
            var blackOut = attack + decay + sustainSpan;
            return seconds <= blackOut
                ? HeldValue(seconds)
                : ReleaseValue(seconds - blackOut, Mathf.Clamp01(sustainInput.Value));
        }

        private float DisplayPhase()
        {
            DisplayTimeline(out var attack, out var decay, out var sustainSpan, out var total);
            if (total <= 0.0001f) return 0f;
            var blackOut = attack + decay + sustainSpan;
            float seconds;
            if (gateOpen)
            {
                // While the gate is held, the marker stops at the end of the sustain display span.
                seconds = Mathf.Min(Time.time - gateOnTime, blackOut);
            }
            else if (releasing)
            {
                // During a release, the marker advances from the release start and stops at the
                // release time, matching where DisplayShape draws the release.
                seconds = blackOut + Mathf.Min(Time.time - gateOffTime, Mathf.Max(0f, releaseInput.Value));
            }
            else
            {
                seconds = 0f;
            }
            // Dividing by total gives the same 0..1 fraction that DisplayShape takes as x.
            return seconds / total;
        }

        public override IEnumerable<ControlEndpoint> GetControlEndpoints()
        {
            foreach (var endpoint in base.GetControlEndpoints())
            {
                yield return endpoint;
            }
            // The "ease" key matches the anchor that InitCustomUI registers for the dropdown.
            yield return EaseCatalog.CreateEndpoint("ease", "Curve", currentEase, 0);
        }

        public override void InitCustomUI()
        {
            var controls = new VisualElement();
            controls.style.flexDirection = FlexDirection.Column;
            controls.AddToClassList("non-draggable-node-ui");

            // Only names that EaseCatalog parses reach currentEase; other selections are ignored.
            var easeDropdown = new DropdownField("Curve", EaseCatalog.Names, currentEase.Value.ToString());
            easeDropdown.RegisterValueChangedCallback(evt =>
            {
                if (EaseCatalog.TryParse(evt.newValue, out var ease))
                {
                    currentEase.Value = ease;
                }
            });
            // SetValueWithoutNotify keeps ease changes from reaching the dropdown's own change
            // callback.
            currentEase.Subscribe(value => easeDropdown.SetValueWithoutNotify(value.ToString())).AddTo(this);
            controls.Add(easeDropdown);
            ControlEndpointAnchors.Register(this, "ease", easeDropdown);

            controls.Add(scopes.Create(DisplayShape, displayAsMultiGrid: false));
            GeneratedNode.AddContent(controls);
        }

        /// <summary>
        /// Builds the same dropdown and scope as InitCustomUI but returns them without registering
        /// an anchor; each call adds another subscription and another scope to the group.
        /// </summary>
        public override VisualElement CreateControlUI()
        {
            var root = new VisualElement();

            var easeDropdown = new DropdownField("Curve", EaseCatalog.Names, currentEase.Value.ToString());
            easeDropdown.RegisterValueChangedCallback(evt =>
            {
                if (EaseCatalog.TryParse(evt.newValue, out var ease))
                {
                    currentEase.Value = ease;
                }
            });
            currentEase.Subscribe(value => easeDropdown.SetValueWithoutNotify(value.ToString())).AddTo(this);
            root.Add(easeDropdown);

            root.Add(scopes.Create(DisplayShape, displayAsMultiGrid: false));

            return root;
        }

        public override void RefreshFromData()
        {
            ApplyDataToWrappers();
        }

        /// <summary>
        /// md must be an ADSRModuleData for the cast; the current input values and ease name are
        /// copied into it, and it becomes adsrData.
        /// </summary>
        protected override PolymorphicModuleData GetDerivedModuleData(PolymorphicModuleData md)
        {
            adsrData = (ADSRModuleData)md;
            adsrData.attack = attackInput.Value;
            adsrData.decay = decayInput.Value;
            adsrData.sustain = sustainInput.Value;
            adsrData.release = releaseInput.Value;
            adsrData.easeTypeName = currentEase.Value.ToString();
            return adsrData;
        }
    }
}
