/*
 * Plays frames from a frame buffer into a RenderTexture, either following the newest frame (live)
 * or scratching, where a fractional playhead moves through the buffer's absolute frame numbers at
 * Speed times StoreFps frames per second. Any speed other than 1 while live starts a scratch;
 * Reset returns to live at speed 1 and, if the Speed port is still connected at another value,
 * holds speed at 1 until the incoming value comes back to 1. Without Loop the head stops at a
 * buffer edge and stays there until the direction reverses; with Loop it wraps. State changes only
 * set readPending, and Update performs at most one buffer read per frame. The speed and loop ports
 * are mirrored into reactive properties, with syncingSpeedState guarding the speed echo.
 */
using System;
using UnityEngine;
using UnityEngine.UIElements;
using UniRx;
using SymeVex.UIToolkit;

namespace SymeVex.ModularSystemV2
{
    [NodeCategory
    (
        category: "Record",
        moduleTitle: "Time Scratch",
        description: "Follows the live head until Speed or Scratch starts a temporary buffer scratch",
        priority: 3,
        defaultName: "TimeScratch"
    )]
    public class TimeScratchModule : Module
    {
        /// <summary>
        /// Used twice: speeds within this of zero leave the head still, and speeds within this of 1
        /// count as neutral.
        /// </summary>
        const float SpeedDeadZone = 0.0001f;
        const float ResetSpeed = 1f;

        [InputPort("Buffer", "Buffer", priority: 0)]
        public FrameBufferInput buffer = new FrameBufferInput();

        [InputPort("Speed", "Speed", priority: 1)]
        public FloatInput speed = new FloatInput(true);

        [InputPort("Scratch", "Scratch", priority: 2)]
        public TriggerInput scratch = new TriggerInput(true);

        [InputPort("Reset", "Reset", priority: 3)]
        public TriggerInput reset = new TriggerInput(true);

        [InputPort("Loop", "Loop", priority: 4)]
        public BoolInput loop = new BoolInput(true);

        [OutputPort("Out", "Out", priority: 0)]
        public RenderTextureOutput output = new RenderTextureOutput();

        public readonly ReactiveProperty<float> currentSpeed = new ReactiveProperty<float>(ResetSpeed);
        public readonly ReactiveProperty<bool> currentLoopEnabled = new ReactiveProperty<bool>();
        public readonly ReactiveProperty<bool> currentActive = new ReactiveProperty<bool>();

        [Serializable]
        public class TimeScratchModuleData : PolymorphicModuleData
        {
            public bool loopEnabled;
            public float speed = ResetSpeed;
        }

        [SerializeField] TimeScratchModuleData data;

        FrameBuffer activeBuffer;
        /// <summary>
        /// Fractional position in the buffer's absolute frame numbering, so it stays meaningful as
        /// the buffer's window moves forward.
        /// </summary>
        double absolutePlayhead;
        bool headInitialized;
        /// <summary>
        /// Set when a non-looping move hits an edge; further moves in boundaryHoldDirection are
        /// ignored until a move goes the other way.
        /// </summary>
        bool boundaryHold;
        int boundaryHoldDirection;
        /// <summary>
        /// Set by every head change; Update consumes it with one read and clears it.
        /// </summary>
        bool readPending;
        bool awaitingSpeedNeutral;
        /// <summary>
        /// Re-entrancy guard so writes made by SetSpeedState do not come back through RequestSpeed
        /// or the currentSpeed subscription.
        /// </summary>
        bool syncingSpeedState;
        RenderTexture outputTexture;

        /// <summary>
        /// Math.Round defaults to round-half-to-even, so 2.5 reads frame 2 and 3.5 reads frame 4.
        /// </summary>
        public long AbsolutePlayhead => (long)Math.Round(absolutePlayhead);
        public bool IsAwaitingSpeedNeutral => awaitingSpeedNeutral;

        protected override PolymorphicModuleData OnInitializeDerivedModuleData(string id)
        {
            data = new TimeScratchModuleData
            {
                moduleType = ModuleType.Normal,
                moduleID = id
            };
            // Applying here puts a new module in live mode at the default speed with loop off.
            Apply(data);
            return data;
        }

        protected override bool TryLoadModuleData(PolymorphicModuleData baseData, string rawJson)
        {
            if (!PolymorphicModuleData.TryCast(baseData, rawJson, out TimeScratchModuleData loaded))
                return false;

            data = loaded;
            Apply(data);
            moduleData = data;
            return true;
        }

        void Apply(TimeScratchModuleData value)
        {
            SetSpeedState(value.speed);
            currentLoopEnabled.Value = value.loopEnabled;
            loop.Value = currentLoopEnabled.Value;
            currentActive.Value = false;
            awaitingSpeedNeutral = false;
            // Clearing the head makes the next Update place it fresh rather than reuse a position
            // from before the load.
            ResetPlayheadState();
        }

        protected override void SetupEvent()
        {
            // The first value from the stream is skipped, so only later port changes go through
            // RequestSpeed and can start a scratch.
            speed.OnFloatChanged.Skip(1).Subscribe(RequestSpeed).AddTo(this);
            currentSpeed.Subscribe(v =>
            {
                // Skips echoes from SetSpeedState and values the port already holds, preventing a
                // subscription loop between port and property.
                if (syncingSpeedState || Mathf.Approximately(speed.Value, v))
                    return;
                syncingSpeedState = true;
                speed.Value = v;
                syncingSpeedState = false;
            }).AddTo(this);

            loop.OnBoolChanged.Subscribe(v => currentLoopEnabled.Value = v).AddTo(this);
            currentLoopEnabled.Subscribe(v =>
            {
                if (loop.Value != v)
                    loop.Value = v;
            }).AddTo(this);

            scratch.OnTriggerChanged.Subscribe(_ => ActivateScratch()).AddTo(this);
            reset.OnTriggerChanged.Subscribe(_ => ResetScratch()).AddTo(this);
            // Losing the buffer drops back to live, forgets the head and blanks the texture.
            buffer.OnDisconnect.Subscribe(_ =>
            {
                activeBuffer = null;
                currentActive.Value = false;
                awaitingSpeedNeutral = false;
                ResetPlayheadState();
                ClearOutput();
            }).AddTo(this);
        }

        void Update()
        {
            FrameBuffer source = buffer.Value;
            if (source == null)
                return;

            // The texture is sized before the count check, so an empty buffer still gets a
            // correctly sized black output.
            EnsureOutput(source.Width, source.Height);
            // A different buffer instance resets the head before any of the logic below uses it.
            PrepareSource(source);
            if (source.Count == 0)
            {
                ResetPlayheadState();
                ClearOutput();
                return;
            }

            if (!currentActive.Value)
            {
                FollowLive(source);
            }
            else
            {
                PrepareScratchHead(source);
                float requestedSpeed = currentSpeed.Value;
                if (Mathf.Abs(requestedSpeed) > SpeedDeadZone)
                    AdvanceScratch(source, requestedSpeed * Time.deltaTime * source.StoreFps);
            }

            if (!readPending)
                return;
            // A failed read, such as a frame no longer held, blanks the output instead of leaving
            // the last image.
            if (!source.TryReadAbsolute(AbsolutePlayhead, outputTexture))
                ClearOutput();
            readPending = false;
        }

        /// <summary>
        /// Entry point for the port, slider and MIDI. While a reset lock is in place, every request
        /// is forced back to 1, and the lock lifts once a request lands within the dead zone of 1.
        /// </summary>
        void RequestSpeed(float requestedSpeed)
        {
            if (syncingSpeedState)
                return;

            if (awaitingSpeedNeutral)
            {
                if (Mathf.Abs(requestedSpeed - ResetSpeed) <= SpeedDeadZone)
                    awaitingSpeedNeutral = false;
                SetSpeedState(ResetSpeed);
                return;
            }

            SetSpeedState(requestedSpeed);
            // Moving speed off 1 while live is what turns an external knob into a scratch without
            // pressing Scratch.
            if (!currentActive.Value && Mathf.Abs(requestedSpeed - ResetSpeed) > SpeedDeadZone)
                ActivateScratch();
        }

        /// <summary>
        /// Updates both the property and the port under the guard, so neither echo re-enters
        /// RequestSpeed.
        /// </summary>
        void SetSpeedState(float value)
        {
            syncingSpeedState = true;
            currentSpeed.Value = value;
            speed.Value = value;
            syncingSpeedState = false;
        }

        /// <summary>
        /// Always jumps the head to the newest frame, even when already scratching; with no frames
        /// it marks the head unset so PrepareScratchHead places it once frames exist.
        /// </summary>
        void ActivateScratch()
        {
            currentActive.Value = true;
            boundaryHold = false;
            boundaryHoldDirection = 0;
            FrameBuffer source = buffer.Value;
            if (source == null || source.Count == 0)
            {
                headInitialized = false;
                return;
            }
            PrepareSource(source);
            absolutePlayhead = source.NewestAbsoluteFrame;
            headInitialized = true;
            readPending = true;
        }

        void ResetScratch()
        {
            float preResetSpeed = currentSpeed.Value;
            bool externallyControlled = speed.Port != null && speed.Port.ActiveConnectionCount.Value > 0;
            // Example: connected port at speed 2 sets the lock, so the port's next values are
            // ignored until it sends 1; an unconnected port or a speed already at 1 sets no lock.
            awaitingSpeedNeutral = externallyControlled && Mathf.Abs(preResetSpeed - ResetSpeed) > SpeedDeadZone;
            SetSpeedState(ResetSpeed);
            currentActive.Value = false;
            ResetPlayheadState();
            FrameBuffer source = buffer.Value;
            if (source == null || source.Count == 0)
            {
                ClearOutput();
                return;
            }
            PrepareSource(source);
            FollowLive(source);
        }

        /// <summary>
        /// Moves the head by a signed number of frames. With no frames it does nothing, and when
        /// not scratching it just follows live.
        /// </summary>
        internal void AdvanceScratch(FrameBuffer source, double deltaFrames)
        {
            if (source == null || source.Count == 0)
                return;
            PrepareSource(source);
            if (!currentActive.Value)
            {
                FollowLive(source);
                return;
            }
            PrepareScratchHead(source);
            // A zero move leaves any boundary hold in place.
            if (Math.Abs(deltaFrames) <= double.Epsilon)
                return;

            int direction = deltaFrames < 0.0 ? -1 : 1;
            // A move in the held direction is dropped; an opposite move releases the hold and
            // first re-clamps the head, since the buffer edges may have moved while holding.
            if (boundaryHold)
            {
                if (direction == boundaryHoldDirection)
                    return;
                boundaryHold = false;
                boundaryHoldDirection = 0;
                absolutePlayhead = Math.Max(source.OldestAbsoluteFrame,
                    Math.Min(source.NewestAbsoluteFrame, absolutePlayhead));
            }

            double next = absolutePlayhead + deltaFrames;
            long oldest = source.OldestAbsoluteFrame;
            long newest = source.NewestAbsoluteFrame;

            // Non-looping example: oldest 100, newest 199, head 198.5 plus 3 gives 201.5, which
            // clamps to 199 and holds forward.
            if (!currentLoopEnabled.Value)
            {
                if (next < oldest)
                {
                    absolutePlayhead = oldest;
                    boundaryHold = true;
                    boundaryHoldDirection = -1;
                }
                else if (next > newest)
                {
                    absolutePlayhead = newest;
                    boundaryHold = true;
                    boundaryHoldDirection = 1;
                }
                else
                {
                    absolutePlayhead = next;
                }
                readPending = true;
                return;
            }

            // The loop path is directional, not a shortest-distance
            // fold: forward crossings wrap at the oldest edge, reverse crossings
            // wrap at the newest edge, and 0.5 frames past the edge are dead.
            double length = Math.Max(1.0, (double)(newest - oldest + 1));
            // Reverse example: oldest 100, newest 199, next 99.0 gives overflow 0.5, reduced to 0,
            // so the head lands on 199.
            if (next < oldest - 0.5)
            {
                double overflow = oldest - 0.5 - next;
                absolutePlayhead = newest - Repeat(Math.Max(0.0, overflow - 0.5), length);
            }
            else if (next > newest + 0.5)
            {
                // Forward example: newest 199, next 200.2 gives overflow 0.7, reduced to 0.2, so
                // the head lands at 100.2 with oldest 100.
                double overflow = next - (newest + 0.5);
                absolutePlayhead = oldest + Repeat(Math.Max(0.0, overflow - 0.5), length);
            }
            else
            {
                absolutePlayhead = next;
            }
            readPending = true;
        }

        /// <summary>
        /// Compares by reference, so the same buffer keeps its head even as its contents change.
        /// </summary>
        void PrepareSource(FrameBuffer source)
        {
            if (ReferenceEquals(source, activeBuffer))
                return;
            activeBuffer = source;
            ResetPlayheadState();
        }

        /// <summary>
        /// Places a scratch head at the newest frame only when none is set, covering a scratch
        /// started while the buffer was empty or just swapped.
        /// </summary>
        void PrepareScratchHead(FrameBuffer source)
        {
            if (headInitialized)
                return;
            absolutePlayhead = source.NewestAbsoluteFrame;
            headInitialized = true;
            readPending = true;
        }

        /// <summary>
        /// Live mode re-reads every frame, because the newest frame can change while the number
        /// stays the same only if the buffer is not recording.
        /// </summary>
        void FollowLive(FrameBuffer source)
        {
            absolutePlayhead = source.NewestAbsoluteFrame;
            headInitialized = true;
            boundaryHold = false;
            boundaryHoldDirection = 0;
            readPending = true;
        }

        void ResetPlayheadState()
        {
            headInitialized = false;
            boundaryHold = false;
            boundaryHoldDirection = 0;
            readPending = false;
        }

        /// <summary>
        /// Floor-based modulo gives a result in [0, length) even for negative input, for example
        /// Repeat(-0.5, 100) is 99.5; here the inputs are already non-negative.
        /// </summary>
        static double Repeat(double value, double length)
        {
            return value - Math.Floor(value / length) * length;
        }

        /// <summary>
        /// Recreates the texture only when the buffer size changes; each new texture is cleared and
        /// published, since consumers hold the old reference until told.
        /// </summary>
        void EnsureOutput(int width, int height)
        {
            if (outputTexture != null && outputTexture.width == width && outputTexture.height == height)
                return;
            ReleaseOutput();
            outputTexture = new RenderTexture(width, height, 0, RenderTextureFormat.ARGB32)
            {
                filterMode = FilterMode.Bilinear,
                wrapMode = TextureWrapMode.Clamp
            };
            outputTexture.Create();
            ClearOutput();
            output.OnNext(outputTexture);
        }

        void ClearOutput()
        {
            if (outputTexture == null)
                return;
            // Restores the previous render target so clearing does not disturb other rendering.
            RenderTexture previous = RenderTexture.active;
            RenderTexture.active = outputTexture;
            GL.Clear(true, true, Color.black);
            RenderTexture.active = previous;
        }

        void ReleaseOutput()
        {
            if (outputTexture == null)
                return;
            outputTexture.Release();
            Destroy(outputTexture);
            outputTexture = null;
        }

        public override void InitCustomUI()
        {
            var container = new VisualElement();

            var status = new Label();
            currentActive.Subscribe(active => status.text = active ? "SCRATCH" : "LIVE").AddTo(this);
            container.Add(status);

            var speedSlider = new Slider("Speed (- = Reverse)", -4.0f, 4.0f, SliderDirection.Horizontal, 0.0f)
            {
                value = currentSpeed.Value,
                showInputField = true
            };
            speedSlider.RegisterValueChangedCallback(evt => RequestSpeed(evt.newValue));
            currentSpeed.Subscribe(v => speedSlider.SetValueWithoutNotify(v)).AddTo(this);
            container.Add(speedSlider);
            // MIDI values from 0 to 1 span the slider's range: 0.5 maps to speed 0 and 0.625 to
            // speed 1.
            RegisterMidiControl("speed", value => RequestSpeed(Mathf.Lerp(-4.0f, 4.0f, value)), speedSlider);

            var loopToggle = ModuleUIHelper.CreateToggle(currentLoopEnabled, this, "Loop");
            container.Add(loopToggle);
            // MIDI values above 0.5 turn looping on and the rest turn it off; the subscriptions in
            // SetupEvent copy it to the port.
            RegisterMidiControl("loop", value => currentLoopEnabled.Value = value > 0.5f, loopToggle);

            var scratchButton = ModuleUIHelper.CreateButton("Scratch", ActivateScratch);
            container.Add(scratchButton);
            RegisterMidiControl("scratch", value => { if (value > 0.5f) ActivateScratch(); }, scratchButton);

            var resetButton = ModuleUIHelper.CreateButton("Reset / Live", ResetScratch);
            container.Add(resetButton);
            RegisterMidiControl("reset", value => { if (value > 0.5f) ResetScratch(); }, resetButton);

            GeneratedNode.AddContent(container);
        }

        /// <summary>
        /// Only speed and loop are saved; the playhead and scratch state are runtime-only and Apply
        /// resets them on load.
        /// </summary>
        protected override PolymorphicModuleData GetDerivedModuleData(PolymorphicModuleData md)
        {
            data = (TimeScratchModuleData)md;
            data.speed = currentSpeed.Value;
            data.loopEnabled = currentLoopEnabled.Value;
            return data;
        }

        protected override void OnModuleDestroy()
        {
            ReleaseOutput();
            buffer.Dispose();
            speed.Dispose();
            scratch.Dispose();
            reset.Dispose();
            loop.Dispose();
        }
    }
}
