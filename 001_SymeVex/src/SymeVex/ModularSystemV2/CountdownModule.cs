/*
 * Drives a countdown node in two modes: a duration that can be started, paused, resumed and reset,
 * or a wall-clock time of day to count down to. Remaining time is never decremented;
 * RemainingSeconds derives it from the run's start in unscaled game time or from DateTime.Now.
 * Publish turns it into text, a remaining-seconds float, a 0 to 1 progress value and a one-shot
 * Done trigger. Apply and Rearm reset the state when data loads or the mode, target or stopped
 * duration changes, Update republishes while the count is ticking, and GetDerivedModuleData copies
 * the reactive settings back into the persisted data.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using SymeVex.UIToolkit;
using UniRx;
using UnityEngine;
using UnityEngine.UIElements;

namespace SymeVex.ModularSystemV2
{
    [NodeCategory("Generator", "Countdown", "Remaining time as text, progress and a Done trigger (duration or clock time)", 9, "Countdown", false)]
    public class CountdownModule : Module
    {
        /// <summary>
        /// Persisted settings, with mode and format stored as the integer constants below; Apply
        /// coerces them on load, so out-of-range numbers come back as Duration mode or a valid
        /// format index.
        /// </summary>
        [Serializable]
        public class CountdownModuleData : PolymorphicModuleData
        {
            /// <summary>
            /// 1 means clock mode; Apply treats every other value, including negatives, as duration
            /// mode.
            /// </summary>
            public int mode;
            public float durationSeconds = 60f;
            /// <summary>
            /// Parsed by Rearm against TargetTimeFormats; text that does not parse leaves the clock
            /// unarmed, showing zero.
            /// </summary>
            public string targetTime = "00:00:00";
            /// <summary>
            /// Index into FormatLabels, clamped by Apply to 0..3, so 7 loads as 3 (Seconds).
            /// </summary>
            public int format;
        }

        private const int ModeDuration = 0;
        private const int ModeClock = 1;

        /// <summary>
        /// These values are positions in FormatLabels, because the format dropdown writes the
        /// selected label's index straight into currentFormat.
        /// </summary>
        private const int FormatAuto = 0;
        private const int FormatMinSec = 1;
        private const int FormatHourMinSec = 2;
        private const int FormatSeconds = 3;

        private const float MinDuration = 0f;
        private const float MaxDuration = 359999f; // 99:59:59

        /// <summary>
        /// Order must match ModeDuration and ModeClock, since the dropdown's label index becomes
        /// the mode value; the Endpoint attributes refer to these lists by field name.
        /// </summary>
        private static readonly List<string> ModeLabels = new List<string> { "Duration", "Clock" };
        private static readonly List<string> FormatLabels = new List<string> { "Auto", "mm:ss", "hh:mm:ss", "Seconds" };

        // Target time accepts h:mm through hh:mm:ss.
        private static readonly string[] TargetTimeFormats = { @"h\:mm", @"h\:mm\:ss", @"hh\:mm", @"hh\:mm\:ss" };

        /// <summary>
        /// Kept in two-way sync with currentDuration; SetupEvent limits it to one connection.
        /// </summary>
        [InputPort("Duration", "Duration", 0)]
        public FloatInput durationInput = new FloatInput(true);

        [InputPort("Start", "Start", 1)]
        public TriggerInput startTrigger = new TriggerInput(true);

        [InputPort("Stop", "Stop", 2)]
        public TriggerInput stopTrigger = new TriggerInput(true);

        [InputPort("Reset", "Reset", 3)]
        public TriggerInput resetTrigger = new TriggerInput(true);

        [OutputPort("Text", "Text", 0)]
        public StringOutput textOutput = new StringOutput();

        [OutputPort("Remaining", "Remaining", 1)]
        public FloatOutput remainingOutput = new FloatOutput();

        [OutputPort("Progress", "Progress", 2)]
        public FloatOutput progressOutput = new FloatOutput();

        [OutputPort("Done", "Done", 3)]
        public TriggerOutput doneOutput = new TriggerOutput();

        [Endpoint("mode", "Mode", 0, Options = "ModeLabels")]
        public readonly ReactiveProperty<int> currentMode = new ReactiveProperty<int>(0);

        /// <summary>
        /// Every write from the port or from Apply is clamped to 0..359999 seconds.
        /// </summary>
        public readonly ReactiveProperty<float> currentDuration = new ReactiveProperty<float>(60f);

        public readonly ReactiveProperty<string> currentTargetTime = new ReactiveProperty<string>("00:00:00");

        [Endpoint("format", "Format", 0, Options = "FormatLabels")]
        public readonly ReactiveProperty<int> currentFormat = new ReactiveProperty<int>(0);

        /// <summary>
        /// The same instance is reused by Apply, RefreshFromData and GetDerivedModuleData.
        /// </summary>
        [SerializeField]
        private CountdownModuleData data;

        // --- duration mode ---
        // The remaining time is always computed on demand from these, so pausing is simple and
        // frame-rate independent.
        private bool running;
        private double startedAt;          // unscaled seconds when the current run began
        private double pausedRemaining;    // remaining seconds while stopped / after finishing
        private double runTotal;           // seconds the current run started from

        // --- clock mode ---
        private bool armed;
        /// <summary>
        /// Local date and time of the next occurrence of the target, set by Rearm.
        /// </summary>
        private DateTime targetAt;
        private double clockTotal;         // seconds counted from arm time to the target

        // --- shared ---
        private bool doneFired;            // Done fires once per arm; Reset rearms
        /// <summary>
        /// Last text sent to the Text output; Publish compares against it so unforced calls emit
        /// only when the shown text changes.
        /// </summary>
        private string lastText;

        /// <summary>
        /// Null until InitCustomUI runs, which is why Publish checks it before writing.
        /// </summary>
        private Label displayLabel;
        private TextField targetField;

        /// <summary>
        /// Fresh data carries the field defaults (duration mode, 60 seconds, target 00:00:00, Auto
        /// format), and applying it brings the reactive values and timer state into line with it.
        /// </summary>
        protected override PolymorphicModuleData OnInitializeDerivedModuleData(string id)
        {
            data = new CountdownModuleData
            {
                moduleType = ModuleType.Normal,
                moduleID = id
            };
            Apply(data);
            return data;
        }

        /// <summary>
        /// On a failed cast this returns false and leaves the current data and state untouched.
        /// </summary>
        protected override bool TryLoadModuleData(PolymorphicModuleData baseData, string rawJson)
        {
            if (!PolymorphicModuleData.TryCast(baseData, rawJson, out CountdownModuleData typed))
            {
                return false;
            }

            data = typed;
            Apply(data);
            moduleData = data;
            return true;
        }

        /// <summary>
        /// Normalises the stored values, for example durationSeconds -10 becomes 0 and mode 5
        /// becomes duration, then ends with Rearm so the timer restarts from the loaded settings.
        /// </summary>
        private void Apply(CountdownModuleData value)
        {
            currentMode.Value = value.mode == ModeClock ? ModeClock : ModeDuration;
            currentDuration.Value = Mathf.Clamp(value.durationSeconds, MinDuration, MaxDuration);
            currentTargetTime.Value = value.targetTime ?? "00:00:00";
            currentFormat.Value = Mathf.Clamp(value.format, 0, FormatLabels.Count - 1);

            // Pushes the clamped value back so the port shows the stored duration rather than its
            // own earlier value.
            durationInput.Value = currentDuration.Value;
            Rearm();
        }

        protected override void SetupEvent()
        {
            // The port value is set before the subscriptions below so the first change they see
            // matches the current duration.
            durationInput.Port.MaxConnections = 1;
            durationInput.Value = currentDuration.Value;

            // Port values are clamped before use, so 400000 becomes 359999, which the handler
            // below then writes back to the port.
            durationInput.OnFloatChanged
                .Subscribe(v => currentDuration.Value = Mathf.Clamp(v, MinDuration, MaxDuration))
                .AddTo(this);

            // Changing the duration re-arms a stopped count; a running count keeps going.
            currentDuration.Subscribe(v =>
            {
                // Writes the port only when it differs, which happens after clamping or when the
                // duration changed from elsewhere.
                if (!Mathf.Approximately(durationInput.Value, v))
                {
                    durationInput.Value = v;
                }

                if (!running)
                {
                    Rearm();
                }
            }).AddTo(this);

            // Skip(1) drops the current value that a ReactiveProperty replays on subscribe, so
            // only real changes to mode or target rearm.
            currentMode.Skip(1).Subscribe(_ => Rearm()).AddTo(this);
            currentTargetTime.Skip(1).Subscribe(_ => Rearm()).AddTo(this);

            startTrigger.OnTriggerChanged.Subscribe(_ => StartCountdown()).AddTo(this);
            stopTrigger.OnTriggerChanged.Subscribe(_ => StopCountdown()).AddTo(this);

            // Reset clears Done and stops any run, then republishes.
            resetTrigger.OnTriggerChanged.Subscribe(_ => Rearm()).AddTo(this);

            // Publish the initial label/outputs.
            currentFormat.Skip(1).Subscribe(_ => Publish(force: true)).AddTo(this);
            Publish(force: true);
        }

        /// <summary>
        /// Unscaled time keeps the countdown independent of Time.timeScale.
        /// </summary>
        private static double Now => Time.unscaledTimeAsDouble;

        /// <summary>
        /// Does nothing in clock mode, where the target time alone drives the count.
        /// </summary>
        private void StartCountdown()
        {
            if (currentMode.Value != ModeDuration)
            {
                return;
            }

            // Start on a finished or running timer restarts it; a paused one resumes.
            if (running || doneFired || pausedRemaining <= 0d)
            {
                // A restart reloads the full duration; runTotal is floored at 0.001 so progress
                // never divides by zero, and a 0-second duration reaches Done on the next Publish
                // with progress 1.
                pausedRemaining = currentDuration.Value;
                runTotal = Math.Max(0.001, currentDuration.Value);
            }

            doneFired = false;
            // A resume keeps pausedRemaining and restarts the clock from now, so a timer paused at
            // 42.5 shows 32.5 ten seconds after resuming.
            startedAt = Now;
            running = true;
        }

        /// <summary>
        /// Freezes the live remaining time into pausedRemaining; forcing Publish makes the outputs
        /// show the frozen value, since Update stops publishing once running is false.
        /// </summary>
        private void StopCountdown()
        {
            if (currentMode.Value != ModeDuration || !running)
            {
                return;
            }

            pausedRemaining = RemainingSeconds();
            running = false;
            Publish(force: true);
        }

        /// <summary>
        /// Resets both modes together whatever the current mode is: the duration side goes back to
        /// a full, stopped run, and the clock side is re-parsed and re-armed.
        /// </summary>
        private void Rearm()
        {
            running = false;
            doneFired = false;
            pausedRemaining = currentDuration.Value;
            runTotal = Math.Max(0.001, currentDuration.Value);

            // Only h:mm, h:mm:ss, hh:mm and hh:mm:ss with invariant culture are accepted, and the
            // range check keeps the result within one day.
            if (TimeSpan.TryParseExact(
                    currentTargetTime.Value?.Trim() ?? string.Empty,
                    TargetTimeFormats,
                    CultureInfo.InvariantCulture,
                    out TimeSpan clock) && clock >= TimeSpan.Zero && clock < TimeSpan.FromDays(1))
            {
                DateTime now = DateTime.Now;
                targetAt = now.Date + clock;
                // A target at or before now rolls to tomorrow: at 18:30 a target of 08:00 becomes
                // 08:00 tomorrow, giving clockTotal 13.5 h, which is 48600 seconds.
                if (targetAt <= now)
                {
                    targetAt = targetAt.AddDays(1); // a time already passed today means tomorrow
                }

                // Floored at one second so progress never divides by zero.
                clockTotal = Math.Max(1d, (targetAt - now).TotalSeconds);
                armed = true;
            }
            else
            {
                // Unparseable target: show all zeros.
                armed = false;
            }

            Publish(force: true);
        }

        /// <summary>
        /// Clock mode counts down to targetAt and returns 0 while unarmed; duration mode returns
        /// the frozen value when stopped, otherwise subtracts elapsed time. Results are never
        /// negative.
        /// </summary>
        private double RemainingSeconds()
        {
            if (currentMode.Value == ModeClock)
            {
                if (!armed)
                {
                    return 0d;
                }

                return Math.Max(0d, (targetAt - DateTime.Now).TotalSeconds);
            }

            if (!running)
            {
                return Math.Max(0d, pausedRemaining);
            }

            // For example, pausedRemaining 60 with a run started 15 seconds ago gives 45.
            return Math.Max(0d, pausedRemaining - (Now - startedAt));
        }

        /// <summary>
        /// Denominator for progress; an unarmed clock uses 1 so its zero remaining reads as
        /// progress 1.
        /// </summary>
        private double TotalSeconds()
        {
            if (currentMode.Value == ModeClock)
            {
                return armed ? clockTotal : 1d;
            }

            return runTotal;
        }

        /// <summary>
        /// Publishes unforced only while counting; stopped or unarmed states are published by the
        /// forced calls in StopCountdown and Rearm.
        /// </summary>
        private void Update()
        {
            bool ticking = currentMode.Value == ModeClock ? armed : running;
            if (!ticking)
            {
                return;
            }

            Publish(force: false);
        }

        private void Publish(bool force)
        {
            double remaining = RemainingSeconds();
            // Progress is the fraction already used: 45 of 60 seconds remaining gives 0.25.
            float progress = Mathf.Clamp01((float)(1d - remaining / TotalSeconds()));
            string text = Format(remaining);

            if (force || text != lastText)
            {
                lastText = text;
                textOutput.OnNext(text);

                if (displayLabel != null)
                {
                    displayLabel.text = text;
                }
            }

            var remainingFloat = (float)remaining;
            // lastRemaining starts as NaN, and Approximately is false against NaN, so the first
            // unforced call emits.
            if (force || !Mathf.Approximately(remainingFloat, lastRemaining))
            {
                lastRemaining = remainingFloat;
                remainingOutput.OnNext(remainingFloat);
            }

            if (force || !Mathf.Approximately(progress, lastProgress))
            {
                lastProgress = progress;
                progressOutput.OnNext(progress);
            }

            // Done fires once, on the tick the count hits zero; a duration run then stops.
            bool ticking = currentMode.Value == ModeClock ? armed : running;
            // Requiring the count to be ticking keeps a stopped timer or unarmed clock at zero
            // from firing Done; in clock mode armed stays true afterwards, and doneFired blocks
            // any repeat until Rearm.
            if (ticking && !doneFired && remaining <= 0d)
            {
                doneFired = true;
                running = false;
                pausedRemaining = 0d;
                doneOutput.OnNext();
            }
        }

        /// <summary>
        /// Initialised to NaN so the first comparison in Publish always reports a change.
        /// </summary>
        private float lastRemaining = float.NaN;
        private float lastProgress = float.NaN;

        private string Format(double remaining)
        {
            // Rounds up so 0.2 s still shows 1; the small offset keeps float noise from adding a
            // second, so 45.0000004 shows 45 rather than 46.
            long total = (long)Math.Ceiling(remaining - 1e-6);
            if (total < 0)
            {
                total = 0;
            }

            var span = TimeSpan.FromSeconds(total);
            int format = currentFormat.Value;
            if (format == FormatAuto)
            {
                // Auto switches at a whole hour of rounded time: 3599 s shows 59:59, 3600 s shows
                // 1:00:00.
                format = span.TotalHours >= 1d ? FormatHourMinSec : FormatMinSec;
            }

            switch (format)
            {
                case FormatHourMinSec:
                    // Hours come from TotalHours, so they do not wrap at 24.
                    return string.Format(CultureInfo.InvariantCulture, "{0}:{1:00}:{2:00}", (long)span.TotalHours, span.Minutes, span.Seconds);
                case FormatSeconds:
                    return total.ToString(CultureInfo.InvariantCulture);
                case FormatMinSec:
                default:
                    // Minutes come from TotalMinutes, so 5400 s in mm:ss shows 90:00.
                    return string.Format(CultureInfo.InvariantCulture, "{0}:{1:00}", (long)span.TotalMinutes, span.Seconds);
            }
        }

        /// <summary>
        /// Builds the readout, mode dropdown, clock-only target field, format dropdown and start,
        /// pause and reset buttons, then forces a Publish so the readout shows the current text.
        /// </summary>
        public override void InitCustomUI()
        {
            var container = new VisualElement();
            container.style.flexDirection = FlexDirection.Column;
            container.AddToClassList("non-draggable-node-ui");

            // The time readout.
            displayLabel = new Label(lastText ?? "00:00:00")
            {
                style =
                {
                    fontSize = 18,
                    unityTextAlign = TextAnchor.MiddleCenter,
                    marginBottom = 2
                }
            };
            container.Add(displayLabel);

            var modeDropdown = new DropdownField("Mode", ModeLabels, currentMode.Value);
            modeDropdown.RegisterValueChangedCallback(evt =>
            {
                // The selected label is mapped back to its index; an unknown label leaves the mode
                // unchanged.
                int index = ModeLabels.IndexOf(evt.newValue);
                if (index >= 0)
                {
                    currentMode.Value = index;
                }
            });
            // Runs at once with the current mode, before targetField exists, and
            // SetValueWithoutNotify keeps the dropdown from firing its own callback back into
            // currentMode.
            currentMode.Subscribe(idx =>
            {
                if (idx >= 0 && idx < ModeLabels.Count)
                {
                    modeDropdown.SetValueWithoutNotify(ModeLabels[idx]);
                }

                if (targetField != null)
                {
                    targetField.style.display = idx == ModeClock ? DisplayStyle.Flex : DisplayStyle.None;
                }
            }).AddTo(this);
            container.Add(modeDropdown);
            ControlEndpointAnchors.Register(this, "mode", modeDropdown);

            targetField = ModuleUIHelper.CreateStringField(currentTargetTime, this);
            targetField.label = "Time";
            // Sets the initial visibility here because the subscription above first ran while
            // targetField was still null.
            targetField.style.display = currentMode.Value == ModeClock ? DisplayStyle.Flex : DisplayStyle.None;
            container.Add(targetField);

            var formatDropdown = new DropdownField("Format", FormatLabels, currentFormat.Value);
            formatDropdown.RegisterValueChangedCallback(evt =>
            {
                int index = FormatLabels.IndexOf(evt.newValue);
                if (index >= 0)
                {
                    currentFormat.Value = index;
                }
            });
            currentFormat.Subscribe(idx =>
            {
                if (idx >= 0 && idx < FormatLabels.Count)
                {
                    formatDropdown.SetValueWithoutNotify(FormatLabels[idx]);
                }
            }).AddTo(this);
            container.Add(formatDropdown);
            ControlEndpointAnchors.Register(this, "format", formatDropdown);

            var transport = new VisualElement
            {
                style =
                {
                    flexDirection = FlexDirection.Row,
                    marginTop = 2
                }
            };
            // The buttons call the same methods as the trigger ports, so the same mode and state
            // rules apply.
            transport.Add(ModuleUIHelper.CreateButton("▶", StartCountdown));
            transport.Add(ModuleUIHelper.CreateButton("⏸", StopCountdown));
            transport.Add(ModuleUIHelper.CreateButton("⏮", Rearm));
            container.Add(transport);

            GeneratedNode.AddContent(container);
            Publish(force: true);
        }

        // Re-applies the persisted mode, format and durations to the node.
        public override void RefreshFromData()
        {
            // Apply ends with Rearm, so refreshing also stops a running count.
            Apply(data);
        }

        /// <summary>
        /// Adopts the passed instance as the module's data and copies the current settings into it.
        /// </summary>
        protected override PolymorphicModuleData GetDerivedModuleData(PolymorphicModuleData md)
        {
            data = (CountdownModuleData)md;
            data.mode = currentMode.Value;
            data.durationSeconds = currentDuration.Value;
            data.targetTime = currentTargetTime.Value;
            data.format = currentFormat.Value;
            return data;
        }
    }
}
