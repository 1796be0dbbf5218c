/*
 * Plays back frames from a connected frame buffer at the buffer's own storage rate, and at chunk
 * boundaries may jump the playhead to a random frame inside the buffer. A boundary fires on the
 * Chop trigger or on every Nth global tempo beat, where N is the chunk-beats setting. A seeded
 * random draw against the chaos value decides whether each boundary actually jumps. Update moves
 * the playhead by elapsed time, clamps it between the oldest and newest stored frames, and reads
 * the rounded frame into an output render texture that is rebuilt whenever the buffer size
 * changes. Settings live in reactive properties that Apply fills from saved data and
 * GetDerivedModuleData writes back.
 */
using System;
using Newtonsoft.Json;
using UniRx;
using UnityEngine;
using UnityEngine.UIElements;
using SymeVex.ModularSystemV2;
using SymeVex.UIToolkit;
using SymeVex.Wrapper;

namespace SymeVex.ModularSystemV2
{
    /// <summary>
    /// Chops a buffer in tempo-synced chunks and jumps to random points in the buffer.
    /// </summary>
    [NodeCategory("Record", "Buffer Shuffle", "Chops a buffer in tempo-synced chunks and jumps randomly", 4, "BufferShuffle", false, null)]
    public class BufferShuffleModule : Module
    {
        [InputPort("Buffer", "Buffer", 0)]
        public FrameBufferInput buffer = new FrameBufferInput();
        [InputPort("Chaos", "Chaos", 1)]
        public FloatInput chaosInput = new FloatInput(true);
        [InputPort("Chop", "Chop", 2)]
        public TriggerInput chopInput = new TriggerInput(true);

        [OutputPort("Out", "Out", 0)]
        public RenderTextureOutput output = new RenderTextureOutput();

        /// <summary>
        /// Chance in 0..1 that a chunk boundary jumps the playhead.
        /// </summary>
        public readonly ReactiveProperty<float> currentChaos = new ReactiveProperty<float>(0.5f);
        /// <summary>
        /// Beats per tempo-driven chunk, held in 1..16 by Apply and by the subscription in
        /// SetupEvent, so the modulo in TrySubscribeTempo never divides by zero.
        /// </summary>
        public readonly ReactiveProperty<int> currentChunkBeats = new ReactiveProperty<int>(1);
        /// <summary>
        /// Changes after setup rebuild the random generator, so one seed always yields the same run
        /// of jump decisions and positions.
        /// </summary>
        public readonly ReactiveProperty<int> currentSeed = new ReactiveProperty<int>(1);

        [Serializable]
        public class BufferShuffleModuleData : PolymorphicModuleData
        {
            public float chaos = 0.5f;
            public int chunkBeats = 1;
            public int seed = 1;
        }

        [SerializeField] private BufferShuffleModuleData data;

        private System.Random random;
        private RenderTexture outputTexture;
        /// <summary>
        /// Fractional absolute frame index that is rounded only when a frame is read.
        /// </summary>
        private double absolutePlayhead;
        /// <summary>
        /// While false, the next Update starts the playhead at the oldest stored frame; a
        /// disconnect clears it.
        /// </summary>
        private bool headInitialized;
        /// <summary>
        /// Update calls TrySubscribeTempo every frame, so this flag keeps the tempo subscription
        /// from being added more than once.
        /// </summary>
        private bool tempoSubscribed;
        /// <summary>
        /// Counts beats seen since subscribing, not the tempo's own count; with chunkBeats 4,
        /// boundaries fall on the 4th, 8th, 12th beat and so on.
        /// </summary>
        private int fallbackBeatCount;

        protected override PolymorphicModuleData OnInitializeDerivedModuleData(string id)
        {
            data = new BufferShuffleModuleData
            {
                moduleType = ModuleType.Normal,
                moduleID = id,
                seed = NewSeed()
            };
            Apply(data);
            return data;
        }

        protected override bool TryLoadModuleData(PolymorphicModuleData baseData, string rawJson)
        {
            if (!PolymorphicModuleData.TryCast(baseData, rawJson, out BufferShuffleModuleData typed))
            {
                return false;
            }

            data = typed;
            Apply(data);
            moduleData = data;
            return true;
        }

        private void Apply(BufferShuffleModuleData value)
        {
            // Out-of-range saved values are clamped here, e.g. a saved chunkBeats of 40 becomes
            // 16.
            currentChaos.Value = Mathf.Clamp01(value.chaos);
            currentChunkBeats.Value = Mathf.Clamp(value.chunkBeats, 1, 16);
            currentSeed.Value = value.seed;

            chaosInput.Value = currentChaos.Value;

            // Reseeding on every load restarts the jump sequence for the saved seed.
            random = new System.Random(currentSeed.Value);
        }

        protected override void SetupEvent()
        {
            chaosInput.OnFloatChanged.Subscribe(value =>
            {
                float clamped = Mathf.Clamp01(value);
                currentChaos.Value = clamped;
                // The clamped value is written back to the port only when it differs, so the
                // second change notification finds it in range and stops.
                if (!Mathf.Approximately(clamped, value))
                {
                    chaosInput.Value = clamped;
                }
            }).AddTo(this);

            // Carries UI and MIDI changes of the property back to the input port.
            currentChaos.Subscribe(value => chaosInput.Value = value).AddTo(this);
            currentChunkBeats.Subscribe(value => {
                int clamped = Mathf.Clamp(value, 1, 16);
                // Resetting the property inside its own subscription re-fires it once with the
                // clamped value, which then passes unchanged.
                if (clamped != value)
                {
                    currentChunkBeats.Value = clamped;
                }
            }).AddTo(this);
            // Skip(1) ignores the value emitted at subscribe time, because Apply has already built
            // the generator for it.
            currentSeed.Skip(1).Subscribe(value => random = new System.Random(value)).AddTo(this);

            buffer.OnDisconnect.Subscribe(_ =>
            {
                // Forgetting the head makes a newly connected buffer start from its oldest frame.
                headInitialized = false;
                ClearOutput();
            }).AddTo(this);

            chopInput.OnTriggerChanged.Subscribe(_ => OnChunkBoundary()).AddTo(this);

            TrySubscribeTempo();
        }

        private void TrySubscribeTempo()
        {
            if (tempoSubscribed)
            {
                return;
            }

            // The tempo instance may not exist yet during setup; Update keeps retrying until it
            // does.
            GlobalTempo tempo = GlobalTempoWrapper.Instance != null ? GlobalTempoWrapper.Instance.globalTempo : null;
            if (tempo == null)
            {
                return;
            }

            tempo.OnBeatCountChanged.Subscribe(_ =>
            {
                fallbackBeatCount++;
                // If chunkBeats changes mid-run the running count is reused, so the next boundary
                // can come sooner than a full chunk.
                if (fallbackBeatCount % currentChunkBeats.Value == 0)
                {
                    OnChunkBoundary();
                }
            }).AddTo(this);
            tempoSubscribed = true;
        }

        private void OnChunkBoundary()
        {
            if (random == null)
            {
                random = new System.Random(currentSeed.Value);
            }

            // NextDouble is in [0,1), so chaos 1 jumps on every boundary and chaos 0.5 jumps on
            // roughly half of them.
            if (random.NextDouble() > currentChaos.Value)
            {
                return;
            }

            FrameBuffer frameBuffer = buffer.Value;
            if (frameBuffer == null || frameBuffer.Count == 0)
            {
                return;
            }

            // Picks a uniform position over the stored range; with oldest frame 100 and Count 50
            // the target lies in [100, 149), and with Count 1 it is the oldest frame.
            absolutePlayhead = frameBuffer.OldestAbsoluteFrame + random.NextDouble() * Math.Max(0, frameBuffer.Count - 1);
            headInitialized = true;
        }

        private void Update()
        {
            TrySubscribeTempo();
            FrameBuffer frameBuffer = buffer.Value;
            if (frameBuffer == null)
            {
                return;
            }

            // The texture is ensured before the empty check so that an empty buffer still produces
            // a cleared black output.
            EnsureOutput(frameBuffer.Width, frameBuffer.Height);
            if (frameBuffer.Count == 0)
            {
                ClearOutput();
                return;
            }

            if (!headInitialized)
            {
                absolutePlayhead = frameBuffer.OldestAbsoluteFrame;
                headInitialized = true;
            }

            // Advances in buffer frames per real second; at StoreFps 30 and a 0.016 s frame the
            // head moves 0.48 frames.
            absolutePlayhead += Time.deltaTime * frameBuffer.StoreFps;
            // Holds the head inside the stored range, so it waits at the newest frame until more
            // frames are stored or a jump moves it.
            absolutePlayhead = Math.Max(frameBuffer.OldestAbsoluteFrame, Math.Min(frameBuffer.NewestAbsoluteFrame, absolutePlayhead));
            // Rounds to the nearest whole frame; a failed read blanks the output instead of
            // leaving a stale frame.
            if (!frameBuffer.TryReadAbsolute((long)Math.Round(absolutePlayhead), outputTexture))
            {
                ClearOutput();
            }
        }

        private void EnsureOutput(int width, int height)
        {
            // The texture is reused while the buffer keeps the same size.
            if (outputTexture != null && outputTexture.width == width && outputTexture.height == height)
            {
                return;
            }

            ReleaseOutput();
            outputTexture = new RenderTexture(width, height, 0, RenderTextureFormat.ARGB32)
            {
                filterMode = FilterMode.Bilinear,
                wrapMode = TextureWrapMode.Clamp
            };
            outputTexture.Create();
            ClearOutput();
            // Downstream modules get a new texture only when one has been created.
            output.OnNext(outputTexture);
        }

        private void ClearOutput()
        {
            if (outputTexture == null)
            {
                return;
            }

            // Restores the previously active target so other rendering is not redirected to this
            // texture.
            RenderTexture previous = RenderTexture.active;
            RenderTexture.active = outputTexture;
            GL.Clear(true, true, Color.black);
            RenderTexture.active = previous;
        }

        private void ReleaseOutput()
        {
            if (outputTexture == null)
            {
                return;
            }

            outputTexture.Release();
            // Release frees the GPU memory, and Destroy removes the texture object itself.
            Destroy(outputTexture);
            outputTexture = null;
        }

        public override void InitCustomUI()
        {
            var container = new VisualElement();
            container.AddToClassList("non-draggable-node-ui");

            var chaosSlider = ModuleUIHelper.CreateSlider(currentChaos, this, 0f, 1f);
            chaosSlider.label = "Chaos";
            chaosSlider.showInputField = true;
            container.Add(chaosSlider);
            // MIDI values are clamped to 0..1 before they reach the chaos property.
            RegisterMidiControl("chaos", v => currentChaos.Value = Mathf.Clamp01(v), chaosSlider);

            container.Add(new Label("Chunk Beats"));
            container.Add(ModuleUIHelper.CreateIntField(currentChunkBeats, this));

            container.Add(new Label("Seed"));
            container.Add(ModuleUIHelper.CreateIntField(currentSeed, this));

            GeneratedNode.AddContent(container);
        }

        protected override PolymorphicModuleData GetDerivedModuleData(PolymorphicModuleData md)
        {
            // Copies the live settings into the supplied data object and keeps it as this module's
            // data.
            data = (BufferShuffleModuleData)md;
            data.chaos = currentChaos.Value;
            data.chunkBeats = currentChunkBeats.Value;
            data.seed = currentSeed.Value;
            return data;
        }

        protected override void OnModuleDestroy()
        {
            // Frees the output texture and disposes the input ports.
            ReleaseOutput();
            buffer.Dispose();
            chaosInput.Dispose();
            chopInput.Dispose();
        }
    }
}
