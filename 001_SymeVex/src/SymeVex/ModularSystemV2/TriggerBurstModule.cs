/*
 * A trigger on In starts a burst. One output trigger fires at once, and Update sends the rest of
 * Count spaced Interval seconds apart, measured against Time.time. Count and interval live in
 * reactive properties that are linked both ways with their input ports and clamped to 1–16 and
 * 0.01–2 s. Saved data enters through ApplyDataToWrappers and leaves through GetDerivedModuleData.
 * The UI fields and MIDI controls write the same reactive properties, so every path meets the same
 * clamping.
 */
using System;
using SymeVex.UIToolkit;
using UnityEngine;
using UniRx;
using UnityUI = UnityEngine.UIElements;

namespace SymeVex.ModularSystemV2
{
    [NodeCategory("Signal", "Trigger Burst", "Expand one trigger into N repeats", 19, "TriggerBurst")]
    public class TriggerBurstModule : Module
    {
        private const int MinCount = 1;
        private const int MaxCount = 16;
        private const int DefaultCount = 4;
        private const float MinInterval = 0.01f;
        private const float MaxInterval = 2f;
        private const float DefaultInterval = 0.1f;

        [InputPort("In", "In", 0)]
        public TriggerInput inTrigger = new TriggerInput(isActive: true);

        [InputPort("Count", "Count", 1)]
        public IntInput countInput = new IntInput(isActive: true);

        [InputPort("Interval", "Interval", 2)]
        public FloatInput intervalInput = new FloatInput(isActive: true);

        [OutputPort("Out", "Out", 0)]
        public TriggerOutput outTrigger = new TriggerOutput();

        [Serializable]
        public class TriggerBurstModuleData : PolymorphicModuleData
        {
            public int count = DefaultCount;
            public float intervalSeconds = DefaultInterval;
        }

        [SerializeField] private TriggerBurstModuleData burstData;
        /// <summary>
        /// Serves as the single value behind the count field, the MIDI control, the Count port and
        /// the saved data.
        /// </summary>
        public readonly ReactiveProperty<int> currentCount = new ReactiveProperty<int>(DefaultCount);
        public readonly ReactiveProperty<float> currentInterval = new ReactiveProperty<float>(DefaultInterval);

        /// <summary>
        /// Outputs still due in the current burst; zero means idle, and Update returns early on it.
        /// </summary>
        private int remaining;
        /// <summary>
        /// Measured in Time.time seconds and advanced by whole intervals, not reset to the current
        /// time.
        /// </summary>
        private float nextFireTime;
        private int fireCount;

        protected override PolymorphicModuleData OnInitializeDerivedModuleData(string id)
        {
            burstData = new TriggerBurstModuleData { moduleType = ModuleType.Normal, moduleID = id };
            return burstData;
        }

        protected override bool TryLoadModuleData(PolymorphicModuleData baseData, string rawJson)
        {
            if (TryCast(baseData, rawJson, out TriggerBurstModuleData loaded))
            {
                burstData = loaded;
                moduleData = burstData;
                ApplyDataToWrappers();
                return true;
            }

            return false;
        }

        protected override void SetupEvent()
        {
            // A UniRx ReactiveProperty pushes its current value on subscribe, so this also syncs
            // the default into the port during setup.
            currentCount.Subscribe(value =>
            {
                int clamped = Mathf.Clamp(value, MinCount, MaxCount);
                // An out-of-range value is overwritten and the callback returns; the reassignment
                // re-enters this callback with the in-range value, which then reaches the port.
                // Example: 20 becomes 16, then countInput is set to 16.
                if (clamped != value)
                {
                    currentCount.Value = clamped;
                    return;
                }

                // The inequality guard stops a loop between the port and the property, since the
                // port's change event writes straight back here.
                if (countInput.Value != clamped) countInput.Value = clamped;
            }).AddTo(this);

            countInput.OnIntChanged.Subscribe(value => currentCount.Value = value).AddTo(this);

            currentInterval.Subscribe(value =>
            {
                float clamped = Mathf.Clamp(value, MinInterval, MaxInterval);
                // Approximately avoids re-setting over float rounding noise, which could otherwise
                // ping-pong between the property and the port.
                if (!Mathf.Approximately(clamped, value))
                {
                    currentInterval.Value = clamped;
                    return;
                }

                if (!Mathf.Approximately(intervalInput.Value, clamped)) intervalInput.Value = clamped;
            }).AddTo(this);

            intervalInput.OnFloatChanged.Subscribe(value => currentInterval.Value = value).AddTo(this);

            // Each trigger overwrites remaining and nextFireTime, so a trigger arriving mid-burst
            // restarts the burst rather than queueing one.
            inTrigger.OnTriggerChanged.Subscribe(_ => StartBurst()).AddTo(this);

            ApplyDataToWrappers();
        }

        private void StartBurst()
        {
            remaining = Mathf.Clamp(currentCount.Value, MinCount, MaxCount);
            // The first output fires immediately, so it is taken off here. Example: count 4 gives
            // remaining 3 for Update, and count 1 leaves 0, so only the immediate fire happens.
            remaining--;
            fireCount++;
            outTrigger.OnNext();
            nextFireTime = Time.time + Mathf.Clamp(currentInterval.Value, MinInterval, MaxInterval);
        }

        private void Update()
        {
            if (remaining <= 0) return;

            // Re-read each frame, so changing the interval mid-burst changes the remaining gaps.
            float interval = Mathf.Clamp(currentInterval.Value, MinInterval, MaxInterval);
            // The loop catches up when a frame lasts longer than the interval. Example: with a
            // 0.01 s interval and a 0.033 s frame, up to three triggers fire in one frame.
            while (remaining > 0 && Time.time >= nextFireTime)
            {
                remaining--;
                fireCount++;
                outTrigger.OnNext();
                nextFireTime += interval;
            }
        }

        private void ApplyDataToWrappers()
        {
            if (burstData == null) return;

            currentCount.Value = Mathf.Clamp(burstData.count, MinCount, MaxCount);
            currentInterval.Value = Mathf.Clamp(burstData.intervalSeconds, MinInterval, MaxInterval);
        }

        public override void InitCustomUI()
        {
            var ui = new UnityUI.VisualElement();

            var countField = ModuleUIHelper.CreateIntField(currentCount, this);
            countField.label = "Count";
            countField.AddToClassList("non-draggable-node-ui");
            ui.Add(countField);
            RegisterMidiControl("count", v =>
            {
                // Mathf.Lerp clamps v to 0..1. Example: v 0.5 gives 8.5, which RoundToInt rounds
                // to even, giving 8.
                currentCount.Value = Mathf.RoundToInt(Mathf.Lerp(MinCount, MaxCount, v));
            }, countField);

            var intvSlider = ModuleUIHelper.CreateSlider(currentInterval, this, MinInterval, MaxInterval);
            intvSlider.label = "Interval";
            intvSlider.AddToClassList("non-draggable-node-ui");
            ui.Add(intvSlider);
            RegisterMidiControl("interval", v =>
            {
                // Example: v 0.5 gives an interval of 1.005 s.
                currentInterval.Value = Mathf.Lerp(MinInterval, MaxInterval, v);
            }, intvSlider);

            ui.Add(new TriggerStatusLabel(
                () => remaining > 0 ? $"burst {remaining} left" : "idle",
                () => fireCount));

            GeneratedNode.AddContent(ui);
        }

        public override void RefreshFromData()
        {
            ApplyDataToWrappers();
        }

        protected override PolymorphicModuleData GetDerivedModuleData(PolymorphicModuleData md)
        {
            burstData = (TriggerBurstModuleData)md;
            // Clamped again so saved data stays in range even if the property was written without
            // the subscription running.
            burstData.count = Mathf.Clamp(currentCount.Value, MinCount, MaxCount);
            burstData.intervalSeconds = Mathf.Clamp(currentInterval.Value, MinInterval, MaxInterval);
            return burstData;
        }

        protected override void OnModuleDestroy()
        {
            inTrigger.Dispose();
            countInput.Dispose();
            intervalInput.Dispose();
        }
    }
}
