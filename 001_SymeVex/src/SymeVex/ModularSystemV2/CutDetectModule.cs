/*
 * Detects scene cuts in a render texture by comparing the brightness of successive small GPU
 * readbacks. An RTProbe built in SetupEvent is ticked from Update and delivers pixels to
 * AccumulateDifference, which turns them into a mean per-pixel luma change between 0 and 1. Update
 * publishes that value, passes it with the threshold to a detector, and fires the Cut trigger when
 * the detector reports a hit and the minimum interval has passed. A generation counter ties each
 * readback to the detection state it was issued for, so data requested before a reset is dropped.
 * Threshold and minimum interval live in reactive properties that load from and save back to the
 * serialized data.
 */
using System;
using Newtonsoft.Json;
using SymeVex.UIToolkit;
using UniRx;
using Unity.Collections;
using UnityEngine;
using UnityEngine.UIElements;

namespace SymeVex.ModularSystemV2
{
    //  ──────────────────────────────────────────────
    //  Cut Detect: scene cut detection → Trigger + interval
    //  ──────────────────────────────────────────────

    [NodeCategory("Signal", "Cut Detect", "Scene cut detection → Trigger + interval", 32, "CutDetect")]
    public class CutDetectModule : Module
    {
        /// <summary>
        /// Persisted settings; Apply clamps both values, so out-of-range JSON still loads.
        /// </summary>
        [Serializable]
        public class CutDetectModuleData : PolymorphicModuleData
        {
            public float threshold = DefaultThreshold;
            public float minInterval = DefaultMinInterval;
        }

        // ──────────────────────────────────────────────
        //  Serialized
        // ──────────────────────────────────────────────

        [SerializeField] private CutDetectModuleData cutData;

        // ──────────────────────────────────────────────
        //  Ports
        // ──────────────────────────────────────────────

        [InputPort("In", "In", 0)] public RenderTextureInput inInput = new();

        [OutputPort("Cut", "Cut", 0)] public TriggerOutput cutTrigger = new();
        [OutputPort("Diff", "Difference", 1)] public FloatOutput differenceOutput = new();
        [OutputPort("Interval", "Interval", 2)] public FloatOutput intervalOutput = new();

        // ──────────────────────────────────────────────
        //  Internal state
        // ──────────────────────────────────────────────
        public readonly ReactiveProperty<float> currentThreshold = new(DefaultThreshold);
        public readonly ReactiveProperty<float> currentMinInterval = new(DefaultMinInterval);

        private RenderTexture inTex;
        // Readbacks issued before the last reset are ignored when they arrive
        private int readbackGeneration;
        /// <summary>
        /// Generation current when the probe last reported an issued readback; AccumulateDifference
        /// compares it with readbackGeneration.
        /// </summary>
        private int issuedReadbackGeneration;

        private RTProbe probe;

        /// <summary>
        /// Luma of the previous readback, one byte per pixel; null means the next readback only
        /// primes it and yields no difference.
        /// </summary>
        private byte[] previousLuma;
        /// <summary>
        /// Mean absolute luma change from 0 (identical frames) to 1 (every pixel flipped between
        /// black and white), written by AccumulateDifference and read in Update and by the meter.
        /// </summary>
        private float difference;
        private float publishedDifference;

        private readonly ThresholdMeterUI.Detector detector = new(0.03f);

        private float lastCutTime;
        /// <summary>
        /// False until the first cut after a reset, so the first cut sends no interval.
        /// </summary>
        private bool hasCut;
        private int cutCount;

        private const int ProbeSize = 16;
        private const float DefaultThreshold = 0.25f;
        private const float DefaultMinInterval = 0.2f;
        private const float MinIntervalMin = 0.05f;
        private const float MinIntervalMax = 2.0f;

        protected override PolymorphicModuleData OnInitializeDerivedModuleData(string id)
        {
            cutData = new CutDetectModuleData
            {
                moduleType = ModuleType.Normal,
                moduleID = id,
            };
            Apply(cutData);
            return cutData;
        }

        protected override bool TryLoadModuleData(PolymorphicModuleData baseData, string rawJson)
        {
            if (!TryCast(baseData, rawJson, out CutDetectModuleData typed))
                return false;

            cutData = typed;
            Apply(cutData);
            moduleData = cutData;
            return true;
        }

        private void Apply(CutDetectModuleData value)
        {
            if (value == null)
                return;
            // Threshold is kept in 0–1 and the interval in 0.05–2 seconds; for example, a stored
            // minInterval of 5 becomes 2.
            currentThreshold.Value = Mathf.Clamp01(value.threshold);
            currentMinInterval.Value = Mathf.Clamp(value.minInterval, MinIntervalMin, MinIntervalMax);
        }

        protected override void SetupEvent()
        {
            // Async readback via RTProbe; the frame diff is accumulated in AccumulateDifference.
            probe = new RTProbe(ProbeSize);
            probe.OnRawData += AccumulateDifference;

            // Reconnecting the same texture is ignored, and going from no texture to one keeps the
            // state. Only a switch from one live texture to another resets detection, so frames
            // from two different sources are never diffed.
            inInput.OnRenderTextureChanged.Subscribe(rt =>
            {
                if (ReferenceEquals(rt, inTex))
                    return;
                var kept = inTex != null && rt != null;
                inTex = rt;
                if (kept)
                    ResetDetection();
            }).AddTo(this);

            // On disconnect, clearing inTex stops Update from ticking the probe, and the reset
            // drops the stored luma and publishes 0.
            inInput.OnDisconnect.Subscribe(_ =>
            {
                inTex = null;
                ResetDetection();
            }).AddTo(this);

            Apply(cutData);
        }

        /// <summary>
        /// Bumping the generation invalidates readbacks already in flight. Clearing previousLuma
        /// makes the next readback prime instead of diff, and clearing hasCut means the next cut is
        /// treated as a first one. cutCount is kept.
        /// </summary>
        private void ResetDetection()
        {
            readbackGeneration++;
            previousLuma = null;
            difference = 0;
            publishedDifference = 0;
            hasCut = false;
            differenceOutput.OnNext(0f);
        }

        /// <summary>
        /// Runs when the probe delivers raw pixels; it returns early for a readback from an older
        /// generation, when no input is connected, or when the data is empty.
        /// </summary>
        private void AccumulateDifference(NativeArray<Color32> data, int size)
        {
            if (issuedReadbackGeneration != readbackGeneration)
                return;
            if (inTex == null)
                return;

            if (data.Length == 0)
                return;

            // A null buffer or a changed pixel count only stores the luma and reports 0, so a
            // resize never registers as a cut.
            if (previousLuma == null || previousLuma.Length != data.Length)
            {
                // Content changed dimensions/format: restart this measurement
                previousLuma = new byte[data.Length];
                for (var i = 0; i < data.Length; i++)
                    previousLuma[i] = Luma(data[i]);
                difference = 0;
                return;
            }

            long sum = 0;
            for (var i = 0; i < data.Length; i++)
            {
                var current = Luma(data[i]);
                sum += Mathf.Abs(current - previousLuma[i]);
                // The buffer is overwritten in place, so each readback is compared only with the
                // one just before it.
                previousLuma[i] = current;
            }

            // Example: 256 pixels that each change by 51 levels give sum = 13056, so 13056 / (256
            // × 255) = 0.2.
            difference = sum / (data.Length * 255f);
        }

        /// <summary>
        /// Integer weights summing to 1000 keep the result in 0–255: white gives 255, pure red
        /// (255,0,0) gives 76245/1000 = 76.
        /// </summary>
        private static byte Luma(Color32 c)
        {
            // Integer Rec.601 approximation (max 255)
            return (byte)((c.r * 299 + c.g * 587 + c.b * 114) / 1000);
        }

        private void Update()
        {
            var tex = inTex;
            if (tex == null)
                return;

            // The generation is only recorded when Tick reports that a readback was issued, so
            // data that arrives is matched against the state at request time.
            if (probe.Tick(tex)) issuedReadbackGeneration = readbackGeneration;

            // The Diff output fires only when the value changes, not every frame.
            if (!Mathf.Approximately(difference, publishedDifference))
            {
                publishedDifference = difference;
                differenceOutput.OnNext(difference);
            }

            // The detector decides whether this frame counts as a crossing of the threshold; when
            // it does not, no cut is considered.
            if (!detector.Update(difference, currentThreshold.Value))
                return;

            var now = Time.time;
            // A hit too soon after the last cut is dropped without moving lastCutTime. With a 0.2
            // s minimum and a cut at t=1.0, hits at 1.1 are ignored, and a hit at 1.5 fires and
            // sends an interval of 0.5.
            if (hasCut && now - lastCutTime < currentMinInterval.Value)
                return;

            if (hasCut)
                intervalOutput.OnNext(now - lastCutTime);
            lastCutTime = now;
            hasCut = true;
            cutCount++;
            cutTrigger.OnNext();
        }


        public override void InitCustomUI()
        {
            var wrapper = new VisualElement();
            wrapper.style.minWidth = 180;

            CutDetectModule capturedThis = this;
            var meter = new ThresholdMeterUI(
                getValue: () => capturedThis.difference,
                getThreshold: () => capturedThis.currentThreshold.Value,
                setThreshold: v => capturedThis.currentThreshold.Value = Mathf.Clamp01(v),
                getFireCount: () => capturedThis.cutCount);
            wrapper.Add(meter);
            // The MIDI value is clamped into 0–1 and used directly as the threshold.
            RegisterMidiControl("threshold", v => currentThreshold.Value = Mathf.Clamp01(v), meter);

            var intervalSlider = ModuleUIHelper.CreateSlider(currentMinInterval, this, MinIntervalMin, MinIntervalMax);
            intervalSlider.label = "Min Interval";
            intervalSlider.showInputField = true;
            wrapper.Add(intervalSlider);
            // A normalized MIDI value is mapped into the interval range: v = 0.5 gives 0.05 + 0.5
            // × 1.95 = 1.025 seconds.
            RegisterMidiControl("minInterval", v =>
                currentMinInterval.Value = Mathf.Lerp(MinIntervalMin, MinIntervalMax, v), intervalSlider);

            GeneratedNode.AddContent(wrapper);
        }

        public override void RefreshFromData()
        {
            Apply(cutData);
        }

        protected override PolymorphicModuleData GetDerivedModuleData(PolymorphicModuleData md)
        {
            // Writes the live reactive values back into the passed data object and adopts it as
            // cutData, so the saved state matches what the UI and MIDI last set.
            cutData = (CutDetectModuleData)md;
            cutData.threshold = currentThreshold.Value;
            cutData.minInterval = currentMinInterval.Value;
            return cutData;
        }

        protected override void OnModuleDestroy()
        {
            // The handler is detached before the probe is disposed, so a late callback cannot
            // reach this destroyed module.
            if (probe != null) probe.OnRawData -= AccumulateDifference;
            probe?.Dispose();
            inInput.Dispose();
        }
    }
}
