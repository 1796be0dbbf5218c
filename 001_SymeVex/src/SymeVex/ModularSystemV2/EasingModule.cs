/*
 * Drives a float output through a DOTween tween whose start, end, duration, loop flag, loop mode
 * and ease come from input ports, saved data or editor controls, and fires a trigger when a
 * non-looping run ends. Every change to any of these reactive values kills the running tween and
 * builds a new one, so at most one tween is live. EaseCatalog supplies the eases a user may pick,
 * both as dropdown names and as an options endpoint keyed by the enum's integer value. The scope
 * views plot the current ease as a 0-to-1 curve, with a phase marker taken from the live tween in
 * Update.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DG.Tweening;
using Newtonsoft.Json;
using SymeVex.UIToolkit;
using UnityEngine;
using UnityEngine.UIElements;
using UniRx;

namespace SymeVex.ModularSystemV2
{
    /// <summary>
    /// Static field initializers run in textual order, so Selectable must stay above Names and
    /// EndpointOptions, which both read it.
    /// </summary>
    public static class EaseCatalog
    {
        /// <summary>
        /// Ordered as Enum.GetValues returns them, by underlying value.
        /// </summary>
        public static readonly IReadOnlyList<Ease> Selectable = BuildSelectable();
        public static readonly List<string> Names = Selectable.Select(e => e.ToString()).ToList();

        // Built once, so the options provider hands out the same list on every call.
        private static readonly List<ControlOption> EndpointOptions =
            Selectable.Select(e => new ControlOption(((int)e).ToString(System.Globalization.CultureInfo.InvariantCulture), e.ToString()))
                      .ToList();

        /// <summary>
        /// Plain Enum.TryParse, which is case-sensitive here. Unlike the endpoint setter, it does
        /// not check the result against Selectable.
        /// </summary>
        public static bool TryParse(string name, out Ease ease) => Enum.TryParse(name, out ease);

        /// <summary>
        /// Wires an ease property to a remote picker: the getter and the change stream send the
        /// integer key, and the setter accepts only keys of selectable eases.
        /// </summary>
        public static SymeVex.UIToolkit.OptionsEndpoint CreateEndpoint(string id, string label,
            UniRx.ReactiveProperty<Ease> source, int order = 0)
        {
            // Keyed by the enum's integer value. Invariant culture keeps the key stable wherever the host runs.
            return new SymeVex.UIToolkit.OptionsEndpoint(id, label,
                () => ((int)source.Value).ToString(System.Globalization.CultureInfo.InvariantCulture),
                raw =>
                {
                    // Non-numeric text, such as "Linear" or an empty string, fails here and leaves
                    // the property unchanged.
                    if (!int.TryParse(raw, System.Globalization.NumberStyles.Integer,
                                      System.Globalization.CultureInfo.InvariantCulture, out int parsed))
                    {
                        return;
                    }

                    // The cast succeeds for any integer, even one that matches no enum member, so
                    // the membership check below is what filters the value.
                    var ease = (Ease)parsed;

                    // Reject a key the picker could not have produced.
                    if (!Selectable.Contains(ease))
                    {
                        // This also rejects the two trailing enum members that BuildSelectable
                        // drops.
                        return;
                    }

                    source.Value = ease;
                },
                source.Select(e => ((int)e).ToString(System.Globalization.CultureInfo.InvariantCulture)),
                () => EndpointOptions,
                order);
        }

        // Every ease except the enum's last two members.
        private static List<Ease> BuildSelectable()
        {
            // An enum with N members yields its first N-2 values in value order.
            var result = Enum.GetValues(typeof(Ease)).Cast<Ease>().ToList();
            return result.Take(result.Count - 2).ToList();
        }
    }

    /// <summary>
    /// Lerps a float from a start value to an end value over a duration with a selectable ease.
    /// </summary>
    [NodeCategory("Signal", "Easing", "Easing")]
    public class EasingModule : Module
    {
        /// <summary>
        /// Feeds isLoop, which rebuilds the tween whenever it changes.
        /// </summary>
        [InputPort("Loop", "Is Loop", 0)]
        public BoolInput isLoopInput = new BoolInput(false);

        [InputPort("Start", "Start Value", 1)]
        public FloatInput startInput = new FloatInput(false);

        [InputPort("End", "End Value", 2)]
        public FloatInput endInput = new FloatInput(false);

        [InputPort("Time", "Duration", 3)]
        public FloatInput timeInput = new FloatInput(false);

        /// <summary>
        /// Any pulse rebuilds the tween, so output restarts from the start value even if no setting
        /// changed.
        /// </summary>
        [InputPort("Restart", "Restart Trigger", 4)]
        public TriggerInput restartInput = new TriggerInput(true);

        [OutputPort("Out", "Easing Value", 0)]
        public FloatOutput easingFloatOutput = new FloatOutput();

        [OutputPort("Complete", "On Complete", 1)]
        public TriggerOutput easingOnCompleteOutput = new TriggerOutput();

        /// <summary>
        /// Together with the five fields below, this holds the state the tween is built from, and
        /// every write that changes a value triggers CreateTween.
        /// </summary>
        public ReactiveProperty<float> startValue = new ReactiveProperty<float>(0f);
        public ReactiveProperty<float> endValue = new ReactiveProperty<float>(1f);
        public ReactiveProperty<float> timeValue = new ReactiveProperty<float>(1f);
        public ReactiveProperty<bool> isLoop = new ReactiveProperty<bool>(false);

        /// <summary>
        /// True selects LoopType.Restart and false selects Yoyo. The endpoint id matches the anchor
        /// registered for the mode dropdown.
        /// </summary>
        [Endpoint("loopmode", "Loop Mode")]
        public ReactiveProperty<bool> isLoopA = new ReactiveProperty<bool>(true);

        public ReactiveProperty<Ease> currentEase = new ReactiveProperty<Ease>(Ease.Linear);

        readonly CurveScopeGroup scopes = new CurveScopeGroup();

        /// <summary>
        /// Curve drawn by the scopes: t is clamped to 0..1 and mapped through the current ease from
        /// 0 to 1, so t = 1.5 plots the same as t = 1.
        /// </summary>
        float EaseShape(float t) => DG.Tweening.DOVirtual.EasedValue(0f, 1f, Mathf.Clamp01(t), currentEase.Value);

        /// <summary>
        /// Persisted form of the module state. The ease is stored by enum name rather than by
        /// number.
        /// </summary>
        [Serializable]
        public class EasingModuleData : PolymorphicModuleData
        {
            public bool isLoop;
            public float startValue;
            public string easeTypeName = nameof(Ease.Linear);
            public bool isLoopA = true;
            public float endValue = 1f;
            public float time = 1f;
        }

        [SerializeField]
        private EasingModuleData easingModuleData = default;
        /// <summary>
        /// The one live tween. CreateTween and OnModuleDestroy kill it before it is replaced or
        /// abandoned.
        /// </summary>
        private Tween tween;

        void Update()
        {
            // Skips all work when no scope view has been created.
            if (!scopes.HasAny)
            {
                return;
            }

            if (tween != null && tween.IsActive() && tween.IsPlaying())
            {
                // Directional percentage runs back toward 0 on the return leg of a Yoyo loop, so
                // the marker follows the value and not just elapsed time.
                scopes.SetPhase(tween.ElapsedDirectionalPercentage());

                if (Time.frameCount % 2 == 0)
                {
                    // Phase moves every frame but the shape doesn't: repaint at lower rate.
                    scopes.Repaint();
                }
            }
        }

        /// <summary>
        /// Builds default data for a new module: 0 to 1 over 1 second, no loop, Restart mode,
        /// Linear ease.
        /// </summary>
        protected override PolymorphicModuleData OnInitializeDerivedModuleData(string id)
        {
            easingModuleData = new EasingModuleData();
            easingModuleData.moduleType = ModuleType.Normal;
            easingModuleData.moduleID = id;
            easingModuleData.startValue = 0;
            easingModuleData.endValue = 1f;
            easingModuleData.time = 1f;
            easingModuleData.isLoop = false;
            easingModuleData.isLoopA = true;
            easingModuleData.easeTypeName = nameof(Ease.Linear);
            startValue.Value = easingModuleData.startValue;
            endValue.Value = easingModuleData.endValue;
            timeValue.Value = easingModuleData.time;
            isLoop.Value = easingModuleData.isLoop;
            isLoopA.Value = easingModuleData.isLoopA;
            return easingModuleData;
        }

        /// <summary>
        /// Returns false, changing nothing, when the saved JSON is not this module's data type.
        /// </summary>
        protected override bool TryLoadModuleData(PolymorphicModuleData baseData, string rawJson)
        {
            if (PolymorphicModuleData.TryCast(baseData, rawJson, out EasingModuleData easingModuleData))
            {
                this.easingModuleData = easingModuleData;
                startValue.Value = easingModuleData.startValue;
                endValue.Value = easingModuleData.endValue;
                timeValue.Value = easingModuleData.time;
                isLoop.Value = easingModuleData.isLoop;
                isLoopA.Value = easingModuleData.isLoopA;

                // An unknown ease name keeps the current ease instead of failing the load.
                if (Enum.TryParse(easingModuleData.easeTypeName, out Ease ease))
                {
                    currentEase.Value = ease;
                }

                // Kept in both the base field and the local one, so both point at the loaded
                // object.
                this.moduleData = easingModuleData;
                return true;
            }

            return false;
        }

        /// <summary>
        /// Input ports write into the reactive properties, and the property subscriptions below
        /// rebuild the tween, so ports, UI and loaded data all take one path.
        /// </summary>
        protected override void SetupEvent()
        {
            isLoopInput.OnBoolChanged.Subscribe(value =>
            {
                isLoop.Value = value;
            }).AddTo(this);
            startInput.OnFloatChanged.Subscribe(value =>
            {
                startValue.Value = value;
            }).AddTo(this);
            endInput.OnFloatChanged.Subscribe(value =>
            {
                endValue.Value = value;
            }).AddTo(this);
            timeInput.OnFloatChanged.Subscribe(value =>
            {
                timeValue.Value = value;
            }).AddTo(this);
            restartInput.OnTriggerChanged.Subscribe(value =>
            {
                ReStartEase();
            }).AddTo(this);
            // UniRx ReactiveProperty replays its current value on Subscribe, so each of these
            // subscriptions also builds a tween at once.
            startValue.Subscribe(value =>
            {
                CreateTween();
            }).AddTo(this);
            endValue.Subscribe(value =>
            {
                CreateTween();
            }).AddTo(this);
            timeValue.Subscribe(value =>
            {
                CreateTween();
            }).AddTo(this);
            isLoop.Subscribe(value =>
            {
                CreateTween();
            }).AddTo(this);
            isLoopA.Subscribe(value =>
            {
                CreateTween();
            }).AddTo(this);
            currentEase.Subscribe(value =>
            {
                CreateTween();
            }).AddTo(this);
            // A second subscriber, because the plotted shape depends only on the ease and must be
            // redrawn when it changes.
            currentEase.Subscribe(value =>
            {
                scopes.Repaint();
            }).AddTo(this);

            // Force-notify fires even when the value is unchanged, so each saved setting re-runs
            // CreateTween. After the last call the live tween reflects the full saved
            // configuration.
            startValue.SetValueAndForceNotify(easingModuleData.startValue);
            endValue.SetValueAndForceNotify(easingModuleData.endValue);
            timeValue.SetValueAndForceNotify(easingModuleData.time);
            isLoop.SetValueAndForceNotify(easingModuleData.isLoop);
            isLoopA.SetValueAndForceNotify(easingModuleData.isLoopA);

            // If the saved name does not parse, the ease keeps its current value and gets no
            // forced notification.
            if (Enum.TryParse(easingModuleData.easeTypeName, out Ease ease))
            {
                currentEase.SetValueAndForceNotify(ease);
            }
        }

        /// <summary>
        /// Killing first keeps the old tween from pushing values into the output alongside the new
        /// one.
        /// </summary>
        private void CreateTween()
        {
            tween?.Kill();

            if (isLoop.Value)
            {
                // Restart jumps back to start after each pass, and Yoyo alternates start to end
                // and end to start.
                var loopType = isLoopA.Value ? LoopType.Restart : LoopType.Yoyo;
                // The getter reads the start value when the tween begins, and each step goes
                // through SendResult to the output port. A loop count of -1 repeats forever, so
                // this branch never reaches OnComplete.
                tween = DOTween.To(() => startValue.Value, SendResult, endValue.Value, timeValue.Value)
                               .SetLoops(-1, loopType)
                               .SetEase(currentEase.Value)
                               .OnComplete(OnEndEase);
            }
            else
            {
                // Runs once, and on reaching the end value it fires the Complete trigger through
                // OnEndEase.
                tween = DOTween.To(() => startValue.Value, SendResult, endValue.Value, timeValue.Value)
                               .SetEase(currentEase.Value)
                               .OnComplete(OnEndEase);
            }
        }

        private void ReStartEase()
        {
            CreateTween();
        }

        private void SendResult(float value)
        {
            easingFloatOutput.OnNext(value);
        }

        private void OnEndEase()
        {
            easingOnCompleteOutput.OnNext();
        }

        public override void InitCustomUI()
        {
            var editeDropContaner = new VisualElement();
            editeDropContaner.style.flexDirection = FlexDirection.Column;
            editeDropContaner.AddToClassList("non-draggable-node-ui");

            // Options come from EaseCatalog.Names, so the dropdown offers exactly the selectable
            // eases.
            var easeDropdown = new DropdownField("Ease", EaseCatalog.Names, currentEase.Value.ToString());
            easeDropdown.RegisterValueChangedCallback(evt =>
            {
                if (Enum.TryParse(evt.newValue, out Ease ease))
                {
                    currentEase.Value = ease;
                }
            });
            // SetValueWithoutNotify updates the dropdown from the property without firing its
            // change callback back into the property.
            currentEase.Subscribe(value =>
            {
                easeDropdown.SetValueWithoutNotify(value.ToString());
            }).AddTo(this);
            editeDropContaner.Add(easeDropdown);
            // The "ease" key matches the endpoint id yielded by GetControlEndpoints.
            SymeVex.UIToolkit.ControlEndpointAnchors.Register(this, "ease", easeDropdown);

            editeDropContaner.Add(scopes.Create(EaseShape, showKnob: true));

            var loopContaner = new VisualElement();
            loopContaner.style.flexDirection = FlexDirection.Row;
            loopContaner.style.alignItems = Align.Center;
            loopContaner.style.marginTop = 4f;

            var loopLabel = new Label("Loop");
            loopLabel.style.width = 50f;
            loopContaner.Add(loopLabel);

            var loopToggle = new SynapseToggle();
            loopToggle.BorderColor = Color.white;
            loopToggle.OnColor = Color.white;
            loopToggle.Value = isLoop.Value;
            loopToggle.OnValueChanged.Subscribe(evt =>
            {
                isLoop.Value = evt;
            }).AddTo(this);
            // ReactiveProperty notifies only on a changed value, which stops an echo between the
            // toggle and isLoop.
            isLoop.Subscribe(value =>
            {
                loopToggle.Value = value;
            }).AddTo(this);
            loopContaner.Add(loopToggle);

            editeDropContaner.Add(loopContaner);

            // The dropdown text maps to the loop mode flag: "Restart" sets isLoopA true, and any
            // other choice sets it false.
            var loopModeDropdown = new DropdownField("Mode", new List<string> { "Restart", "Yoyo" }, isLoopA.Value ? "Restart" : "Yoyo");
            loopModeDropdown.RegisterValueChangedCallback(evt =>
            {
                isLoopA.Value = evt.newValue == "Restart";
            });
            isLoopA.Subscribe(value =>
            {
                loopModeDropdown.SetValueWithoutNotify(value ? "Restart" : "Yoyo");
            }).AddTo(this);
            editeDropContaner.Add(loopModeDropdown);
            SymeVex.UIToolkit.ControlEndpointAnchors.Register(this, "loopmode", loopModeDropdown);

            // The second argument is the text field's maximum input length, not a value limit.
            var startField = new FloatField("Start", 1000);
            startField.value = startValue.Value;
            startField.RegisterValueChangedCallback(evt =>
            {
                startValue.Value = evt.newValue;
            });
            startValue.Subscribe(value =>
            {
                startField.SetValueWithoutNotify(value);
            }).AddTo(this);
            editeDropContaner.Add(startField);

            var endField = new FloatField("End", 1000);
            endField.value = endValue.Value;
            endField.RegisterValueChangedCallback(evt =>
            {
                endValue.Value = evt.newValue;
            });
            endValue.Subscribe(value =>
            {
                endField.SetValueWithoutNotify(value);
            }).AddTo(this);
            editeDropContaner.Add(endField);

            var timeField = new FloatField("Time", 1000);
            timeField.value = timeValue.Value;
            timeField.RegisterValueChangedCallback(evt =>
            {
                timeValue.Value = evt.newValue;
            });
            timeValue.Subscribe(value =>
            {
                timeField.SetValueWithoutNotify(value);
            }).AddTo(this);
            editeDropContaner.Add(timeField);

            // Both panels bind to the same reactive properties, so an edit in one shows up in the
            // other.
            GeneratedNode.AddContent(editeDropContaner);
        }

        /// <summary>
        /// Passes on every base endpoint, then adds the ease picker, which is keyed by integer
        /// value rather than name.
        /// </summary>
        public override IEnumerable<ControlEndpoint> GetControlEndpoints()
        {
            foreach (var endpoint in base.GetControlEndpoints())
            {
                yield return endpoint;
            }
            yield return EaseCatalog.CreateEndpoint("ease", "Ease", currentEase);
        }

        /// <summary>
        /// Writes the live state into the given data object, so a later load through
        /// TryLoadModuleData restores it.
        /// </summary>
        protected override PolymorphicModuleData GetDerivedModuleData(PolymorphicModuleData md)
        {
            easingModuleData = (EasingModuleData)md;
            easingModuleData.easeTypeName = currentEase.Value.ToString();
            easingModuleData.isLoop = isLoop.Value;
            easingModuleData.isLoopA = isLoopA.Value;
            easingModuleData.startValue = startValue.Value;
            easingModuleData.endValue = endValue.Value;
            easingModuleData.time = timeValue.Value;

            md = easingModuleData;
            return md;
        }

        /// <summary>
        /// A compact control panel that uses sliders rather than typed fields. Start and end
        /// sliders span -10 to 10, and the time slider spans 0.1 to 10.
        /// </summary>
        public override VisualElement CreateControlUI()
        {
            var controlUIContainer = new VisualElement();

            var easeDropdown = new DropdownField("Ease", EaseCatalog.Names, currentEase.Value.ToString());
            easeDropdown.RegisterValueChangedCallback(evt =>
            {
                if (Enum.TryParse(evt.newValue, out Ease ease))
                {
                    currentEase.Value = ease;
                }
            });
            currentEase.Subscribe(value =>
            {
                easeDropdown.SetValueWithoutNotify(value.ToString());
            }).AddTo(this);
            controlUIContainer.Add(easeDropdown);

            // Each call creates another scope in the shared group, and Update feeds the same phase
            // to every scope in the group.
            controlUIContainer.Add(scopes.Create(EaseShape, showKnob: true));

            var startSlider = new Slider("Start", -10f, 10f);
            startSlider.value = startValue.Value;
            startSlider.showInputField = true;
            startSlider.RegisterValueChangedCallback(evt =>
            {
                startValue.Value = evt.newValue;
            });
            startValue.Subscribe(value =>
            {
                startSlider.SetValueWithoutNotify(value);
            }).AddTo(this);
            controlUIContainer.Add(startSlider);

            var endSlider = new Slider("End", -10f, 10f);
            endSlider.value = endValue.Value;
            endSlider.showInputField = true;
            endSlider.RegisterValueChangedCallback(evt =>
            {
                endValue.Value = evt.newValue;
            });
            endValue.Subscribe(value =>
            {
                endSlider.SetValueWithoutNotify(value);
            }).AddTo(this);
            controlUIContainer.Add(endSlider);

            var timeSlider = new Slider("Time", 0.1f, 10f);
            timeSlider.value = timeValue.Value;
            timeSlider.showInputField = true;
            timeSlider.RegisterValueChangedCallback(evt =>
            {
                timeValue.Value = evt.newValue;
            });
            timeValue.Subscribe(value =>
            {
                timeSlider.SetValueWithoutNotify(value);
            }).AddTo(this);
            controlUIContainer.Add(timeSlider);

            return controlUIContainer;
        }

        /// <summary>
        /// Stops the tween so it no longer writes to the output after the module is destroyed.
        /// </summary>
        protected override void OnModuleDestroy()
        {
            tween?.Kill();
        }
    }
}
