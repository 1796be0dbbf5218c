/*
 * Turns a stream of stored frames into a granular video texture: up to four voices each pick a
 * start frame in the incoming frame buffer and move a read head through it at a randomized speed
 * and direction for a randomized length. Each Update, a blend shader mixes the frames the voices
 * read, weighted by a sine window, into one output texture. Six float parameters live both as
 * input ports and as reactive properties, which SetupEvent keeps in step with clamping; seed and
 * voice count are properties only. Apply and GetDerivedModuleData move values between these
 * properties and the serialized data class, and a seeded System.Random drives every grain.
 */
using System;
using Newtonsoft.Json;
using SymeVex.UIToolkit;
using UniRx;
using UnityEngine;
using UnityEngine.UIElements;

namespace SymeVex.ModularSystemV2
{
    [NodeCategory("Record", "Buffer Granular", "Plays short grains cut from a buffer", 5, "BufferGranular", false, null)]
    public class BufferGranularModule : Module
    {
        /// <summary>
        /// Serialized copy of the settings; it is replaced on load and refilled from the reactive
        /// properties when saving.
        /// </summary>
        [SerializeField] private BufferGranularModuleData data;

        [InputPort("Buffer", "Buffer", 0)]
        public FrameBufferInput buffer = new();
        [InputPort("Position", "Position", 1)]
        public FloatInput positionInput = new(true);
        [InputPort("Spray", "Spray", 2)]
        public FloatInput sprayInput = new(true);
        [InputPort("Grain", "GrainSeconds", 3)]
        public FloatInput grainSecondsInput = new(true);
        [InputPort("Speed", "Speed", 4)]
        public FloatInput speedInput = new(true);
        [InputPort("Reverse", "ReverseProbability", 5)]
        public FloatInput reverseInput = new(true);
        [InputPort("Speed Jitter", "SpeedJitter", 6)]
        public FloatInput speedJitterInput = new(true);
        [OutputPort("Out", "Out", 0)]
        public RenderTextureOutput output = new();

        /// <summary>
        /// Clamped working values shown by the UI; each float is mirrored to its input port, and
        /// these defaults match BufferGranularModuleData.
        /// </summary>
        public readonly ReactiveProperty<float> currentPosition = new(0.5f);
        public readonly ReactiveProperty<float> currentSpray = new(0.3f);
        public readonly ReactiveProperty<float> currentGrainSeconds = new(0.08f);
        public readonly ReactiveProperty<float> currentSpeed = new(1f);
        public readonly ReactiveProperty<float> currentReverseProbability = new(0.25f);
        public readonly ReactiveProperty<float> currentSpeedJitter = new(0.35f);
        public readonly ReactiveProperty<int> currentSeed = new(1);
        public readonly ReactiveProperty<int> currentVoices = new(1);

        /// <summary>
        /// Shared by all voices and recreated whenever the seed changes, so the draw order in
        /// BeginGrain decides which numbers each grain gets.
        /// </summary>
        private System.Random random;
        private RenderTexture outputTexture;
        /// <summary>
        /// Per-voice arrays are sized for the four-voice maximum that currentVoices is clamped to;
        /// the shader always receives all four slots.
        /// </summary>
        private readonly RenderTexture[] grainTextures = new RenderTexture[4];
        private Material blendMaterial;
        private FrameBuffer activeBuffer;
        /// <summary>
        /// Read head positions in absolute buffer frames, kept as doubles so sub-frame steps
        /// accumulate between Updates and are rounded only when a frame is read.
        /// </summary>
        private readonly double[] grainHeads = new double[4];
        private readonly float[] grainElapsed = new float[4];
        private readonly float[] grainDurations = new float[4];
        private readonly float[] grainSpeeds = new float[4];

        protected override PolymorphicModuleData OnInitializeDerivedModuleData(string id)
        {
            // A new module starts from the data defaults with a fresh seed, and Apply pushes them
            // into the properties and ports.
            data = new BufferGranularModuleData { moduleType = ModuleType.Normal, moduleID = id, seed = NewSeed() };
            Apply(data);
            return data;
        }

        protected override bool TryLoadModuleData(PolymorphicModuleData baseData, string rawJson)
        {
            // Returns false without touching current state if the stored data is not of this type.
            if (!PolymorphicModuleData.TryCast(baseData, rawJson, out BufferGranularModuleData value)) return false;
            data = value;
            Apply(data);
            moduleData = data;
            return true;
        }

        private void Apply(BufferGranularModuleData value)
        {
            // Saved data may hold values outside the port ranges, so each value is clamped with
            // the same bounds SetupEvent uses.
            currentPosition.Value = Mathf.Clamp01(value.grainPosition);
            currentSpray.Value = Mathf.Clamp01(value.spray);
            currentGrainSeconds.Value = Mathf.Clamp(value.grainSeconds, 0.01f, 10f);
            currentSpeed.Value = Mathf.Clamp(value.speed, -8f, 8f);
            currentReverseProbability.Value = Mathf.Clamp01(value.reverseProbability);
            currentSpeedJitter.Value = Mathf.Clamp01(value.speedJitter);
            currentSeed.Value = value.seed;
            currentVoices.Value = Mathf.Clamp(value.voices, 1, 4);
            positionInput.Value = currentPosition.Value;
            sprayInput.Value = currentSpray.Value;
            grainSecondsInput.Value = currentGrainSeconds.Value;
            speedInput.Value = currentSpeed.Value;
            reverseInput.Value = currentReverseProbability.Value;
            speedJitterInput.Value = currentSpeedJitter.Value;
            // Reseeding and restarting all grains here makes a loaded module begin its draw
            // sequence afresh; grains start with no source, so heads sit at 0 until Update sees a
            // buffer and restarts them.
            random = new System.Random(currentSeed.Value);
            for (int i = 0; i < grainHeads.Length; i++) BeginGrain(i, null, true);
        }

        protected override void SetupEvent()
        {
            Shader blendShader = Resources.Load<Shader>("GranularBlend");
            // A missing shader is logged rather than thrown; Update then keeps the output black
            // because blendMaterial stays null.
            if (blendShader == null) Debug.LogError("[BufferGranular] GranularBlend shader was not found.");
            else blendMaterial = new Material(blendShader);

            // Port to property: clamp the incoming value and, if it was out of range, write the
            // clamped value back so the port shows what is actually used.
            positionInput.OnFloatChanged.Subscribe(v =>
            {
                float clamped = Mathf.Clamp01(v);
                currentPosition.Value = clamped;
                if (!Mathf.Approximately(clamped, v)) positionInput.Value = clamped;
            }).AddTo(this);
            sprayInput.OnFloatChanged.Subscribe(v =>
            {
                float clamped = Mathf.Clamp01(v);
                currentSpray.Value = clamped;
                if (!Mathf.Approximately(clamped, v)) sprayInput.Value = clamped;
            }).AddTo(this);
            grainSecondsInput.OnFloatChanged.Subscribe(v =>
            {
                float clamped = Mathf.Clamp(v, 0.01f, 10f);
                currentGrainSeconds.Value = clamped;
                if (!Mathf.Approximately(clamped, v)) grainSecondsInput.Value = clamped;
            }).AddTo(this);
            speedInput.OnFloatChanged.Subscribe(v =>
            {
                float clamped = Mathf.Clamp(v, -8f, 8f);
                currentSpeed.Value = clamped;
                if (!Mathf.Approximately(clamped, v)) speedInput.Value = clamped;
            }).AddTo(this);
            reverseInput.OnFloatChanged.Subscribe(v =>
            {
                float clamped = Mathf.Clamp01(v);
                currentReverseProbability.Value = clamped;
                if (!Mathf.Approximately(clamped, v)) reverseInput.Value = clamped;
            }).AddTo(this);
            speedJitterInput.OnFloatChanged.Subscribe(v =>
            {
                float clamped = Mathf.Clamp01(v);
                currentSpeedJitter.Value = clamped;
                if (!Mathf.Approximately(clamped, v)) speedJitterInput.Value = clamped;
            }).AddTo(this);

            // Property to port: slider and MIDI changes made on the properties reach the ports.
            currentPosition.Subscribe(v => positionInput.Value = v).AddTo(this);
            currentSpray.Subscribe(v => sprayInput.Value = v).AddTo(this);
            currentGrainSeconds.Subscribe(v => grainSecondsInput.Value = v).AddTo(this);
            currentSpeed.Subscribe(v => speedInput.Value = v).AddTo(this);
            currentReverseProbability.Subscribe(v => reverseInput.Value = v).AddTo(this);
            currentSpeedJitter.Subscribe(v => speedJitterInput.Value = v).AddTo(this);
            // Voices is edited through an unbounded int field, so out-of-range entries are pulled
            // back into 1..4 by setting the property again.
            currentVoices.Subscribe(v => { int clamped = Mathf.Clamp(v, 1, 4); if (clamped != v) currentVoices.Value = clamped; }).AddTo(this);
            // Skip(1) drops the current value a ReactiveProperty sends on subscribe, so grains
            // restart, against the current buffer, only on an actual seed change.
            currentSeed.Skip(1).Subscribe(v =>
            {
                random = new System.Random(v);
                for (int i = 0; i < grainHeads.Length; i++) BeginGrain(i, buffer.Value, true);
            }).AddTo(this);
            // Disconnecting blacks the output; Update returns early while buffer.Value is null, so
            // the cleared frame stays.
            buffer.OnDisconnect.Subscribe(_ => ClearOutput()).AddTo(this);
        }

        /// <summary>
        /// Restarts one voice. Four random numbers are drawn in a fixed order (spray offset,
        /// duration, direction, jitter); reordering them changes what every seed produces.
        /// </summary>
        private void BeginGrain(int voice, FrameBuffer source, bool stagger = false)
        {
            random ??= new System.Random(currentSeed.Value);
            // Offset is uniform in -spray..spray: with position 0.5, spray 0.3 and a draw of 0.75,
            // offset is 0.15 and the head lands at 0.65 of the buffer.
            float offset = ((float)random.NextDouble() * 2f - 1f) * currentSpray.Value;
            double headPosition = Mathf.Clamp01(currentPosition.Value + offset);
            // Maps the 0..1 position onto the stored range: oldest frame 100, Count 61 and
            // position 0.5 give frame 130. An empty or absent buffer puts the head at 0, which
            // Update later clamps.
            grainHeads[voice] = source == null || source.Count == 0
                ? 0
                : source.OldestAbsoluteFrame + headPosition * Math.Max(0, source.Count - 1);
            // Length varies from half to one and a half times the setting: 0.08 s gives 0.04 to
            // 0.12 s.
            grainDurations[voice] = currentGrainSeconds.Value * Mathf.Lerp(0.5f, 1.5f, (float)random.NextDouble());
            float direction = random.NextDouble() < currentReverseProbability.Value ? -1f : 1f;
            // Jitter scales speed by 1 ± jitter: with 0.35 the factor falls in 0.65..1.35, so a
            // reversed speed of 1 becomes -0.65 to -1.35.
            float jitter = 1f + ((float)random.NextDouble() * 2f - 1f) * currentSpeedJitter.Value;
            grainSpeeds[voice] = currentSpeed.Value * direction * jitter;
            // Start voices de-synced so they spread across the grain
            // instead of starting, peaking, and ending together.
            grainElapsed[voice] = stagger
                ? grainDurations[voice] * voice / Mathf.Max(1, currentVoices.Value)
                : 0;
        }

        /// <summary>
        /// Per-frame driver. It needs a connected buffer, sizes textures to it, and restarts all
        /// grains when a different buffer object arrives; then it advances and reads each active
        /// voice before blending.
        /// </summary>
        private void Update()
        {
            FrameBuffer frameBuffer = buffer.Value;
            if (frameBuffer == null) return;
            EnsureOutput(frameBuffer.Width, frameBuffer.Height);
            if (frameBuffer != activeBuffer)
            {
                activeBuffer = frameBuffer;
                // Staggered restart starts each voice voice/voices of the way through its own
                // duration: with four voices and 0.1 s grains, at 0, 0.025, 0.05 and 0.075 s.
                for (int i = 0; i < grainHeads.Length; i++) BeginGrain(i, frameBuffer, true);
            }
            bool hasValidGrain = false;
            int voices = currentVoices.Value;
            // Only the first currentVoices slots advance; the rest keep their last elapsed time
            // and texture.
            for (int voice = 0; voice < voices; voice++)
            {
                grainElapsed[voice] += Time.deltaTime;
                // A finished grain restarts before the head moves, so the new head advances from
                // its fresh start frame in this same Update.
                if (grainElapsed[voice] >= grainDurations[voice]) BeginGrain(voice, frameBuffer);
                // Heads move in stored frames: speed 1 with a 60 fps Update and a StoreFps of 30
                // advances 0.5 frame per call.
                grainHeads[voice] += grainSpeeds[voice] * Time.deltaTime * frameBuffer.StoreFps;
                // Clamping keeps the head inside the frames still held; a head that reaches either
                // end waits there until its grain restarts.
                grainHeads[voice] = Math.Max(frameBuffer.OldestAbsoluteFrame,
                    Math.Min(frameBuffer.NewestAbsoluteFrame, grainHeads[voice]));
                // The OR means one successful read is enough to render; the output is cleared only
                // when every active voice fails.
                hasValidGrain |= frameBuffer.TryReadAbsolute(
                    (long)Math.Round(grainHeads[voice]), grainTextures[voice]);
            }
            if (!hasValidGrain || blendMaterial == null) { ClearOutput(); return; }
            blendMaterial.SetTexture("_Grain0", grainTextures[0]);
            blendMaterial.SetTexture("_Grain1", grainTextures[1]);
            blendMaterial.SetTexture("_Grain2", grainTextures[2]);
            blendMaterial.SetTexture("_Grain3", grainTextures[3]);
            blendMaterial.SetFloat("_Voices", voices);
            // Sine window per voice: each voice ramps in/out independently.
            for (int i = 0; i < 4; i++)
            {
                // Weights are set for all four slots; a zero duration counts as progress 0 to
                // avoid dividing by zero.
                float progress = grainDurations[i] <= 0 ? 0 : grainElapsed[i] / grainDurations[i];
                // sin(pi*p) is 0 at grain start and end and 1 halfway; progress 0.25 gives about
                // 0.71.
                blendMaterial.SetFloat($"_W{i}", Mathf.Sin(Mathf.PI * Mathf.Clamp01(progress)));
            }
            // Blit with a null source draws the material into outputTexture; the grain frames come
            // in through the texture slots set above.
            Graphics.Blit(null, outputTexture, blendMaterial);
        }

        /// <summary>
        /// Recreates the output and all four grain textures together when the buffer size changes.
        /// The new output is cleared and published on the port only on recreation, so downstream
        /// keeps the same texture between size changes.
        /// </summary>
        private void EnsureOutput(int width, int height)
        {
            if (outputTexture != null && outputTexture.width == width && outputTexture.height == height) return;
            ReleaseOutput();
            outputTexture = new RenderTexture(width, height, 0, RenderTextureFormat.ARGB32)
            { filterMode = FilterMode.Bilinear, wrapMode = TextureWrapMode.Clamp };
            outputTexture.Create();
            for (int i = 0; i < grainTextures.Length; i++)
            {
                grainTextures[i] = new RenderTexture(width, height, 0, RenderTextureFormat.ARGB32)
                { filterMode = FilterMode.Bilinear, wrapMode = TextureWrapMode.Clamp };
                grainTextures[i].Create();
            }
            ClearOutput();
            output.OnNext(outputTexture);
        }

        private void ClearOutput()
        {
            if (outputTexture == null) return;
            // Restores the previously active render target so the clear does not redirect other
            // rendering.
            RenderTexture previous = RenderTexture.active;
            RenderTexture.active = outputTexture;
            GL.Clear(true, true, Color.black);
            RenderTexture.active = previous;
        }

        private void ReleaseOutput()
        {
            // Grain textures are only created together with outputTexture, so a null output means
            // nothing else to release.
            if (outputTexture == null) return;
            outputTexture.Release();
            // Release frees the GPU memory and Destroy removes the Unity object; nulling the
            // fields lets EnsureOutput build new ones.
            Destroy(outputTexture);
            outputTexture = null;
            for (int i = 0; i < grainTextures.Length; i++)
            {
                if (grainTextures[i] == null) continue;
                grainTextures[i].Release();
                Destroy(grainTextures[i]);
                grainTextures[i] = null;
            }
        }

        public override void InitCustomUI()
        {
            VisualElement ui = new();
            ui.AddToClassList("non-draggable-node-ui");
            Slider positionSlider = ModuleUIHelper.CreateSlider(currentPosition, this, 0f, 1f);
            positionSlider.label = "Position"; ui.Add(positionSlider);
            RegisterMidiControl("position", v => currentPosition.Value = Mathf.Clamp01(v), positionSlider);
            Slider spraySlider = ModuleUIHelper.CreateSlider(currentSpray, this, 0f, 1f);
            spraySlider.label = "Spray"; ui.Add(spraySlider);
            RegisterMidiControl("spray", v => currentSpray.Value = Mathf.Clamp01(v), spraySlider);
            Slider speedSlider = ModuleUIHelper.CreateSlider(currentSpeed, this, -4f, 4f);
            speedSlider.label = "Speed"; speedSlider.showInputField = true; ui.Add(speedSlider);
            // MIDI input maps linearly onto the slider's -4..4 range: 0.5 gives 0 and 0.75 gives
            // 2, although the ports accept -8..8.
            RegisterMidiControl("speed", v => currentSpeed.Value = Mathf.Lerp(-4f, 4f, v), speedSlider);
            Slider reverseSlider = ModuleUIHelper.CreateSlider(currentReverseProbability, this, 0f, 1f);
            reverseSlider.label = "Reverse Chance"; ui.Add(reverseSlider);
            RegisterMidiControl("reverse", v => currentReverseProbability.Value = Mathf.Clamp01(v), reverseSlider);
            Slider speedJitterSlider = ModuleUIHelper.CreateSlider(currentSpeedJitter, this, 0f, 1f);
            speedJitterSlider.label = "Speed Jitter"; ui.Add(speedJitterSlider);
            RegisterMidiControl("speedJitter", v => currentSpeedJitter.Value = Mathf.Clamp01(v), speedJitterSlider);
            ui.Add(new Label("Seed"));
            ui.Add(ModuleUIHelper.CreateIntField(currentSeed, this));
            ui.Add(new Label("Voices"));
            ui.Add(ModuleUIHelper.CreateIntField(currentVoices, this));
            GeneratedNode.AddContent(ui);
        }

        protected override PolymorphicModuleData GetDerivedModuleData(PolymorphicModuleData md)
        {
            // Fills the data object passed in, so the caller's object and the data field end up
            // the same instance.
            data = (BufferGranularModuleData)md;
            data.grainPosition = currentPosition.Value;
            data.spray = currentSpray.Value;
            data.grainSeconds = currentGrainSeconds.Value;
            data.speed = currentSpeed.Value;
            data.reverseProbability = currentReverseProbability.Value;
            data.speedJitter = currentSpeedJitter.Value;
            data.seed = currentSeed.Value;
            data.voices = Mathf.Clamp(currentVoices.Value, 1, 4);
            return data;
        }

        protected override void OnModuleDestroy()
        {
            // Textures, ports and the material are owned by this module and freed here.
            ReleaseOutput();
            buffer.Dispose(); positionInput.Dispose(); sprayInput.Dispose();
            grainSecondsInput.Dispose(); speedInput.Dispose(); reverseInput.Dispose();
            speedJitterInput.Dispose();
            if (blendMaterial != null) Destroy(blendMaterial);
        }

        [Serializable]
        public class BufferGranularModuleData : PolymorphicModuleData
        {
            /// <summary>
            /// Defaults match the reactive properties' initial values.
            /// </summary>
            public float grainPosition = 0.5f;
            public float spray = 0.3f;
            public float grainSeconds = 0.08f;
            public float speed = 1f;
            public float reverseProbability = 0.25f;
            public float speedJitter = 0.35f;
            public int seed = 1;
            public int voices = 1;
        }
    }
}
