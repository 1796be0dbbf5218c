using System;
using UnityEngine;
using DG.Tweening;
using SymeVex.UIToolkit;
using UniRx;

namespace SymeVex.ModularSystemV2
{
    /// <summary>
    /// Eye-like motion: the opposite of Smooth. The gaze sits still on its input and then jumps to it
    /// with a fast, settling ease. While fixating it makes small random microsaccades within the jitter
    /// radius. With Active off it wanders instead: it jumps to random points around the input, holding
    /// each for a random time.
    /// </summary>
    [NodeCategory("Signal", "Saccade", "Eye-like motion: jump fast then settle (the opposite of Smooth)", 1, nodeName: "Saccade")]
    public class SaccadeModule : Module
    {
        [System.Serializable]
        public class SaccadeModuleData : PolymorphicModuleData
        {
            /// <summary>
            /// Threshold is a distance in input units. Saccade is a duration in seconds, and Jitter
            /// and Wander are radii around the input.
            /// </summary>
            public float threshold = 0.1f;
            public float saccade = 0.08f;
            public float jitter = 0.03f;
            public bool active = true;
            public float wander = 0.4f;
            public float holdMin = 1.5f;
            public float holdMax = 4f;
            /// <summary>
            /// The seed fixes the random sequence, so a reload repeats the same microsaccades and
            /// wander.
            /// </summary>
            public int seed = 1;
        }

        // The eye keeps moving inside a fixation, so a nonzero jitter keeps animating even with the
        // threshold at 0.
        const float PursuitTau = 0.05f;
        /// <summary>
        /// The gap between microsaccades, in seconds, is drawn uniformly from this range.
        /// </summary>
        const float MicroIntervalMin = 0.3f;
        const float MicroIntervalMax = 1.2f;

        // The vertical wander is half the horizontal.
        const float WanderVerticalRatio = 0.5f;

        // A fast approach that settles.
        const Ease SaccadeEase = Ease.OutQuart;

        [InputPort("X", "X", 0)]
        public FloatInput xInput = new(true);
        [InputPort("Y", "Y", 1)]
        public FloatInput yInput = new(true);
        [InputPort("Jump", "Jump", 2)]
        public TriggerInput jumpInput = new(true);
        [InputPort("Threshold", "Threshold", 3)]
        public FloatInput thresholdInput = new(true);
        [InputPort("Saccade", "Saccade", 4)]
        public FloatInput saccadeInput = new(true);
        [InputPort("Jitter", "Jitter", 5)]
        public FloatInput jitterInput = new(true);
        [InputPort("Active", "Active", 6)]
        public BoolInput activeInput = new(true);
        [InputPort("Wander", "Wander", 7)]
        public FloatInput wanderInput = new(true);
        [InputPort("Hold Min", "HoldMin", 8)]
        public FloatInput holdMinInput = new(true);
        [InputPort("Hold Max", "HoldMax", 9)]
        public FloatInput holdMaxInput = new(true);

        [OutputPort("X", "X", 0)]
        public FloatOutput xOutput = new();
        [OutputPort("Y", "Y", 1)]
        public FloatOutput yOutput = new();
        [OutputPort("Moving", "Moving", 2)]
        public BoolOutput movingOutput = new();
        [OutputPort("Landed", "Landed", 3)]
        public TriggerOutput landedOutput = new();

        [SerializeField]
        SaccadeModuleData saccadeData;

        /// <summary>The saved seed, so two instances can be given different wanders.</summary>
        public int Seed => saccadeData.seed;

        /// <summary>
        /// Apply recreates this from the seed, so a refresh restarts the random sequence.
        /// </summary>
        System.Random rng;

        Vector2 position;
        Vector2 saccadeFrom;
        float saccadeT = 1f;
        bool bigSaccade;
        // The target when the last microsaccade began; the threshold gate measures against it while a
        // saccade is in flight.
        Vector2 microGoal;

        Vector2 fixOffset;
        float nextMicroTime;

        Vector2 wanderOffset;
        float nextWanderTime;
        // Set by the jump trigger and consumed by the next Update.
        bool jumpRequested;
        bool wasActive = true;

        // NaN forces the first publish.
        float publishedX = float.NaN;
        float publishedY = float.NaN;
        bool publishedMoving;
        bool hasPublishedMoving;

        protected override PolymorphicModuleData OnInitializeDerivedModuleData(string id)
        {
            saccadeData = new SaccadeModuleData
            {
                moduleType = ModuleType.Normal,
                moduleID = id,
                seed = NewSeed()
            };
            Apply(saccadeData);
            return saccadeData;
        }

        protected override bool TryLoadModuleData(PolymorphicModuleData baseData, string rawJson)
        {
            SaccadeModuleData loaded;
            if (!PolymorphicModuleData.TryCast(baseData, rawJson, out loaded))
            {
                return false;
            }

            saccadeData = loaded;
            Apply(saccadeData);
            moduleData = saccadeData;
            return true;
        }

        void Apply(SaccadeModuleData value)
        {
            thresholdInput.Value = value.threshold;
            saccadeInput.Value = value.saccade;
            jitterInput.Value = value.jitter;
            activeInput.Value = value.active;
            wanderInput.Value = value.wander;
            holdMinInput.Value = value.holdMin;
            holdMaxInput.Value = value.holdMax;
            // Applying the data resets the generator, and the draws then replay from the start.
            rng = new System.Random(value.seed);
        }

        protected override void SetupEvent()
        {
            jumpInput.OnTriggerChanged
                .Subscribe(_ => jumpRequested = true)
                .AddTo(this);

            Apply(saccadeData);
            wasActive = activeInput.Value;
            // The gaze starts on its input with no jump, and Moving is published once at start.
            position = new Vector2(xInput.Value, yInput.Value);
            Publish(false);
        }

        void Update()
        {
            float now = Time.time;
            float dt = Time.deltaTime;

            Vector2 target = new Vector2(xInput.Value, yInput.Value);
            bool isActive = activeInput.Value;

            // Turning active on jumps at once; turning it off picks a wander point at once.
            if (isActive != wasActive)
            {
                wasActive = isActive;

                if (isActive)
                {
                    // The request is handled below in this same frame.
                    jumpRequested = true;
                }
                else
                {
                    nextWanderTime = now;
                }
            }

            if (jumpRequested)
            {
                if (isActive)
                {
                    // A forced jump lands exactly on the target, with no microsaccade offset
                    // carried over.
                    fixOffset = Vector2.zero;
                    nextMicroTime = now + RandomRange(MicroIntervalMin, MicroIntervalMax);
                }
                else
                {
                    PickWanderPoint(now);
                }

                StartSaccade(true);
            }

            // This clears even when no jump was taken, so a trigger never carries into a later
            // frame.
            jumpRequested = false;

            // Outside a big saccade, a target that has moved past the threshold starts a new one. While
            // fixating the aim is measured against the gaze; during a microsaccade the target is measured
            // against where it was when that began.
            float threshold = thresholdInput.Value;
            if (threshold > 0 && !bigSaccade)
            {
                Vector2 wander = isActive ? fixOffset : wanderOffset;
                // Example: with threshold 0.1, a target 0.15 away from the fixated gaze starts a
                // big saccade. A shift of 0.05 is only followed by pursuit.
                float drift = saccadeT >= 1 ? Vector2.Distance(target + wander, position) : Vector2.Distance(target, microGoal);

                if (drift > threshold)
                {
                    StartSaccade(true);
                }
            }

            if (isActive)
            {
                // Microsaccades only start while the eye is fixating.
                if (saccadeT >= 1 && now >= nextMicroTime)
                {
                    // A negative jitter is treated as zero, which makes microsaccades re-aim at
                    // the bare target.
                    fixOffset = RandomInUnitCircle() * Mathf.Max(0, jitterInput.Value);
                    nextMicroTime = now + RandomRange(MicroIntervalMin, MicroIntervalMax);

                    microGoal = target;
                    StartSaccade(false);
                }
            }
            else
            {
                if (now >= nextWanderTime)
                {
                    PickWanderPoint(now);
                    StartSaccade(true);
                }
            }

            // The aim is rebuilt every frame from the live target, so a saccade in flight bends
            // toward a moving target.
            Vector2 aim = target + (isActive ? fixOffset : wanderOffset);

            bool landed = false;
            if (saccadeT < 1)
            {
                // A zero duration lands at once.
                float duration = Mathf.Max(0, saccadeInput.Value);
                // Example: at 60 fps with a duration of 0.08 s, a saccade takes about five frames.
                saccadeT = duration <= 1e-4f ? 1 : Mathf.Min(1, saccadeT + dt / duration);

                float alpha = DOVirtual.EasedValue(0, 1, saccadeT, SaccadeEase);

                // LerpUnclamped keeps any overshoot of the ease curve instead of cutting it off at
                // the aim.
                position = Vector2.LerpUnclamped(saccadeFrom, aim, alpha);

                // Only big saccades raise Landed. Microsaccades stay silent.
                if (saccadeT >= 1 && bigSaccade)
                {
                    bigSaccade = false;
                    landed = true;
                }
            }
            else
            {
                // Between saccades the gaze follows the aim with an exponential pursuit.
                position = Vector2.Lerp(aim, position, Mathf.Exp(-dt / PursuitTau));
            }

            Publish(landed);
        }

        void StartSaccade(bool big)
        {
            // Each saccade starts from wherever the gaze is now, so a new one can interrupt a
            // saccade in flight without a visible snap.
            saccadeFrom = position;
            saccadeT = 0;
            bigSaccade = big;
        }

        void PickWanderPoint(float now)
        {
            float span = Mathf.Max(0, wanderInput.Value);
            // Example: a span of 0.4 gives an x offset in -0.4..0.4 and a y offset in -0.2..0.2.
            wanderOffset = new Vector2(RandomRange(-span, span), RandomRange(-span, span) * WanderVerticalRatio);
            nextWanderTime = now + RandomHold();
        }

        float RandomHold()
        {
            // A hold is always at least a pursuit long.
            float min = Mathf.Max(PursuitTau, holdMinInput.Value);
            // If Hold Max is below Hold Min, every hold is Hold Min.
            float max = Mathf.Max(min, holdMaxInput.Value);
            return RandomRange(min, max);
        }

        float RandomRange(float min, float max)
        {
            return min + (float)rng.NextDouble() * (max - min);
        }

        // Uniform over the disc without rejection sampling, so no draw is ever redone.
        Vector2 RandomInUnitCircle()
        {
            float angle = (float)rng.NextDouble() * Mathf.PI * 2f;

            // The sqrt keeps the points uniform over the area; without it they bunch at the centre.
            float area = Mathf.Sqrt((float)rng.NextDouble());

            return new Vector2(Mathf.Cos(angle), Mathf.Sin(angle)) * area;
        }

        // The outputs are published only when they change.
        void Publish(bool landed)
        {
            PublishFloat(xOutput, ref publishedX, position.x);
            PublishFloat(yOutput, ref publishedY, position.y);

            // Moving reports only big saccades, so microsaccades and pursuit read as still.
            bool moving = bigSaccade && saccadeT < 1;
            if (!hasPublishedMoving || publishedMoving != moving)
            {
                hasPublishedMoving = true;
                publishedMoving = moving;
                movingOutput.OnNext(moving);
            }

            if (landed)
            {
                landedOutput.OnNext();
            }
        }

        static void PublishFloat(FloatOutput output, ref float published, float value)
        {
            // The NaN starting value never compares equal, so the first call always publishes.
            if (Mathf.Approximately(published, value))
            {
                return;
            }

            published = value;
            output.OnNext(value);
        }

        public override void RefreshFromData()
        {
            Apply(saccadeData);
        }

        protected override PolymorphicModuleData GetDerivedModuleData(PolymorphicModuleData md)
        {
            saccadeData = (SaccadeModuleData)md;
            saccadeData.threshold = thresholdInput.Value;
            saccadeData.saccade = saccadeInput.Value;
            saccadeData.jitter = jitterInput.Value;
            saccadeData.active = activeInput.Value;
            saccadeData.wander = wanderInput.Value;
            saccadeData.holdMin = holdMinInput.Value;
            saccadeData.holdMax = holdMaxInput.Value;
            return saccadeData;
        }

        protected override void OnModuleDestroy()
        {
            xInput.Dispose();
            yInput.Dispose();
            jumpInput.Dispose();
            thresholdInput.Dispose();
            saccadeInput.Dispose();
            jitterInput.Dispose();
            activeInput.Dispose();
            wanderInput.Dispose();
            holdMinInput.Dispose();
            holdMaxInput.Dispose();
        }
    }
}
