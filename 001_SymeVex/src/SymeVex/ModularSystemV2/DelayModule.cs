/*
 * Delays a float signal by recording one time and value pair per frame in a fixed ring buffer.
 * Each frame it outputs the newest recorded value that is at least Delay seconds old, or the
 * oldest one held if none is old enough. The delay comes from the Time port, which is seeded from
 * the saved delaySeconds and written back on save. Out is pushed only when its value changes.
 */
using System;
using SymeVex.UIToolkit;
using UniRx;
using UnityEngine;
using UnityEngine.UIElements;

namespace SymeVex.ModularSystemV2
{
    [NodeCategory("Signal", "Delay", "Value delay line (echo for signals)", 16, "SignalDelay")]
    public class DelayModule : Module
    {
        [InputPort("In", "In", 0)]
        public FloatInput inInput = new FloatInput(true);

        [InputPort("Time", "Delay", 1)]
        public FloatInput delayInput = new FloatInput(true);

        [OutputPort("Out", "Delayed", 0)]
        public FloatOutput output = new FloatOutput();

        [Serializable]
        public class DelayModuleData : PolymorphicModuleData
        {
            public float delaySeconds = 0.5f;
        }

        [SerializeField] private DelayModuleData delayData;

        /// <summary>Number of samples held by the ring buffer.</summary>
        private const int Capacity = 2048;

        /// <summary>
        /// Parallel arrays where each slot holds one frame's Time.time and input. At 60 fps the
        /// 2048 slots span about 34 s; at 240 fps they span about 8.5 s, so a 10 s delay then
        /// yields the oldest held sample.
        /// </summary>
        private readonly float[] times = new float[Capacity];
        private readonly float[] values = new float[Capacity];

        /// <summary>
        /// head is the next slot to write. count grows to Capacity and then stays there, after
        /// which each write overwrites the oldest sample.
        /// </summary>
        private int head;
        private int count;

        private float lastOutput;
        private bool hasPublished;

        private const float MaxDelay = 10f;

        protected override PolymorphicModuleData OnInitializeDerivedModuleData(string id)
        {
            delayData = new DelayModuleData { moduleType = ModuleType.Normal, moduleID = id };
            return delayData;
        }

        protected override bool TryLoadModuleData(PolymorphicModuleData baseData, string rawJson)
        {
            if (PolymorphicModuleData.TryCast<DelayModuleData>(baseData, rawJson, out var data))
            {
                delayData = data;
                moduleData = delayData;
                ApplyDataToWrappers();
                return true;
            }

            return false;
        }

        protected override void SetupEvent()
        {
            ApplyDataToWrappers();
        }

        private void ApplyDataToWrappers()
        {
            if (delayData == null)
            {
                return;
            }

            delayInput.Value = delayData.delaySeconds;
        }

        private void Update()
        {
            // The sample is written before the scan, so a delay of 0 finds this frame's sample
            // (its time equals target) and passes the input straight through.
            times[head] = Time.time;
            values[head] = inInput.Value;
            head = (head + 1) % Capacity;
            if (count < Capacity)
            {
                count++;
            }

            // E.g. at Time.time 12.0 with Delay 0.5 the target is 11.5. Negative delays clamp to 0
            // and delays above 10 clamp to MaxDelay.
            float target = Time.time - Mathf.Clamp(delayInput.Value, 0f, MaxDelay);

            // Newest-first scan for the most recent sample at or before the
            // target time; falls back to the oldest sample still held.
            float value = inInput.Value;
            for (int step = 1; step <= count; step++)
            {
                // Step 1 is the sample just written. Adding Capacity keeps the modulo
                // non-negative, e.g. head 0 and step 1 give slot 2047.
                int index = (head - step + Capacity) % Capacity;
                if (times[index] <= target)
                {
                    value = values[index];
                    break;
                }

                // Remembers the oldest sample seen so far, which becomes the output if none is old
                // enough.
                value = values[index];
            }

            // Approximately suppresses republishing values that differ only by float noise.
            if (hasPublished && Mathf.Approximately(value, lastOutput))
            {
                return;
            }

            lastOutput = value;
            hasPublished = true;
            output.OnNext(value);
        }

        public override void InitCustomUI()
        {
            GeneratedNode.AddContent(ModuleUIHelper.CreateMiniValueBar(
                () => inInput.Value,
                0f,
                1f,
                new Color(0.3f, 0.3f, 0.38f)));

            // Delayed output, on the same 0..1 scale as the input bar above.
            GeneratedNode.AddContent(ModuleUIHelper.CreateMiniValueBar(
                () => lastOutput,
                0f,
                1f));
        }

        public override void RefreshFromData()
        {
            ApplyDataToWrappers();
        }

        protected override PolymorphicModuleData GetDerivedModuleData(PolymorphicModuleData md)
        {
            delayData = (DelayModuleData)md;
            delayData.delaySeconds = delayInput.Value;
            return delayData;
        }
    }
}
