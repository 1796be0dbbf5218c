/*
 * Delays a flow field. It keeps a ring of up to 61 downscaled snapshots of the incoming field
 * texture, written at a fixed 30 per second. Each frame it copies the snapshot matching the chosen
 * delay into one output texture. Update drives this: EnsureTextures sizes or rebuilds the ring and
 * output, then snapshots are written and one is read back. The delay lives in currentDelaySeconds,
 * is kept within 0–2 s, and is mirrored to the Delay port, the slider and saved data. A
 * disconnect, or one connected field replacing another, empties the history and clears the output.
 */
using System;
using UniRx;
using UnityEngine;
using UnityEngine.UIElements;

namespace SymeVex.ModularSystemV2
{
    /// <summary>
    /// A motion ("ghost") trail built from flow fields: keeps a short history of the
    /// incoming flow and re-emits the snapshot from Delay seconds ago.
    /// </summary>
    [UIToolkit.NodeCategory("Field", "Field Delay", "Delays a flow field (ghost motion)", 11, "FieldDelay")]
    public class FieldDelayModule : Module
    {
        /// <summary>
        /// Upper bound for the delay. Data load, port input, slider, MIDI and Update all clamp to
        /// it.
        /// </summary>
        const float MaxDelaySeconds = 2f;
        const int WriteFps = 30;
        /// <summary>
        /// About 0.0333 s between snapshots. Update writes one snapshot for each whole interval
        /// gathered in writeAccumulator.
        /// </summary>
        const float WriteInterval = 1f / WriteFps;
        /// <summary>
        /// Must stay at least MaxDelaySeconds × WriteFps + 1. If it is smaller, the delayFrames
        /// clamp in Update quietly caps the delay below MaxDelaySeconds.
        /// </summary>
        const int RingCapacity = 61; // 30fps * 2s + 1 snapshot

        [SerializeField] FieldDelayModuleData data;
        /// <summary>
        /// Last field seen by OnFlowFieldChanged. It is used only to tell a change of source from
        /// the same field arriving again.
        /// </summary>
        FlowField trackedField;

        RenderTexture[] ring;
        RenderTexture outputTexture;
        int ringWidth;
        int ringHeight;
        int writeIndex;     // next slot to write
        int filledCount;    // slots holding valid history
        float writeAccumulator;

        public RenderTexture OutputTexture => outputTexture;

        [UIToolkit.InputPort("Flow", "Flow", 0)]
        public UIToolkit.FlowFieldInput flowInput = new UIToolkit.FlowFieldInput();
        [UIToolkit.InputPort("Delay", "Delay", 1)]
        public UIToolkit.FloatInput delayInput = new UIToolkit.FloatInput(true);
        [UIToolkit.OutputPort("Out", "Out", 0)]
        public UIToolkit.FlowFieldOutput flowOutput = new UIToolkit.FlowFieldOutput();

        /// <summary>
        /// Delay in seconds, shared by the port, slider, MIDI and saving. Update rounds it to whole
        /// snapshots.
        /// </summary>
        public readonly ReactiveProperty<float> currentDelaySeconds = new ReactiveProperty<float>(0.5f);

        [Serializable]
        public class FieldDelayModuleData : PolymorphicModuleData
        {
            public float delaySeconds = 0.5f;
        }

        protected override PolymorphicModuleData OnInitializeDerivedModuleData(string id)
        {
            data = new FieldDelayModuleData
            {
                moduleType = ModuleType.Normal,
                moduleID = id,
            };
            Apply(data);
            return data;
        }

        protected override bool TryLoadModuleData(PolymorphicModuleData baseData, string rawJson)
        {
            if (!PolymorphicModuleData.TryCast(baseData, rawJson, out FieldDelayModuleData casted))
                return false;

            data = casted;
            Apply(data);
            moduleData = data;
            return true;
        }

        void Apply(FieldDelayModuleData value)
        {
            // Clamps before publishing, so loaded data such as 3.5 arrives as 2.
            currentDelaySeconds.Value = Mathf.Clamp(value.delaySeconds, 0f, MaxDelaySeconds);
            delayInput.Value = currentDelaySeconds.Value;
        }

        protected override void SetupEvent()
        {
            // Port values are clamped to 0–2 s. If clamping changed a value, the clamped value is
            // written back so the port shows the value actually used.
            delayInput.OnFloatChanged.Subscribe(v =>
            {
                float clamped = Mathf.Clamp(v, 0f, MaxDelaySeconds);
                currentDelaySeconds.Value = clamped;
                if (!Mathf.Approximately(clamped, v))
                    delayInput.Value = clamped;
            }).AddTo(this);
            currentDelaySeconds.Subscribe(v => delayInput.Value = v).AddTo(this);

            // A disconnect forgets the source and restarts history. ClearOutput fills the output
            // with zero vectors rather than leaving the last delayed frame.
            flowInput.OnDisconnect.Subscribe(_ =>
            {
                trackedField = null;
                ResetHistory();
                ClearOutput();
            }).AddTo(this);

            flowInput.OnFlowFieldChanged.Subscribe(f =>
            {
                if (ReferenceEquals(f, trackedField))
                    return;

                // True only when one non-null field replaces another. Going from no field to a
                // field, or from a field to null, keeps the history.
                bool hadSource = trackedField != null && f != null;
                trackedField = f;
                // New source field: its coordinates are unrelated to the buffered history.
                if (hadSource)
                {
                    ResetHistory();
                    ClearOutput();
                }
            }).AddTo(this);
        }

        void Update()
        {
            FlowField field = flowInput.Value;
            if (field == null || field.Texture == null)
                return;

            // This can rebuild every texture and reset history when the size changes, so it runs
            // before snapshots are counted.
            EnsureTextures(field.Width, field.Height);
            if (ring == null || outputTexture == null)
                return;

            // Write at a fixed rate so delay is measured in real time.
            writeAccumulator += Time.deltaTime;
            int snapshots;
            // After a reset there is nothing to read, so exactly one snapshot is written and
            // leftover time is dropped. With filledCount at 1, the read clamps to 0 and the output
            // is the current frame until history builds up.
            if (filledCount == 0)
            {
                snapshots = 1;          // seed so the delay is fully primed
                writeAccumulator = 0f;
            }
            else
            {
                // Each whole interval gives one snapshot, and every one is a copy of the current
                // field. For example, 0.05 s accumulated writes 1 snapshot and keeps 0.0167 s. The
                // cap and the clamp on the remainder drop time from long stalls instead of
                // replaying it.
                snapshots = Mathf.Min(Mathf.FloorToInt(writeAccumulator / WriteInterval), RingCapacity);
                writeAccumulator = Mathf.Clamp(writeAccumulator - snapshots * WriteInterval, 0f, WriteInterval);
            }

            for (int i = 0; i < snapshots; i++)
            {
                Graphics.Blit(field.Texture, ring[writeIndex]);
                writeIndex = (writeIndex + 1) % RingCapacity;
                // filledCount stops at RingCapacity. From then on each write replaces the oldest
                // slot.
                if (filledCount < RingCapacity)
                    filledCount++;
            }

            // Delay in whole snapshots, limited by the history held. A delay of 0.5 s gives 15,
            // but with only 5 slots filled the value is capped at 4.
            int delayFrames = Mathf.Clamp(Mathf.RoundToInt(Mathf.Clamp(currentDelaySeconds.Value, 0f, MaxDelaySeconds) * WriteFps), 0, filledCount - 1);
            // Counts back from the newest slot, writeIndex - 1. Adding 2 × RingCapacity keeps the
            // operand non-negative, because C# % keeps the dividend's sign. Example: writeIndex 10
            // and delayFrames 15 give (10 - 1 - 15 + 122) % 61 = 55.
            int readIndex = (writeIndex - 1 - delayFrames + RingCapacity * 2) % RingCapacity;
            Graphics.Blit(ring[readIndex], outputTexture);
        }

        void EnsureTextures(int sourceWidth, int sourceHeight)
        {
            const int maxRingWidth = 512;
            // Width is capped at 512 and the aspect ratio is kept. A 1920×1080 source gives ratio
            // 0.2667 and a 512×288 ring. At that size, 62 RGHalf textures take about 36.6 million
            // bytes.
            float ratio = Mathf.Min(1f, maxRingWidth / (float)Mathf.Max(1, sourceWidth));
            int width = Mathf.Max(1, Mathf.RoundToInt(sourceWidth * ratio));
            int height = Mathf.Max(1, Mathf.RoundToInt(sourceHeight * ratio));

            // Rebuilds only when the downscaled size changes, not on every source size change.
            if (ring != null && ringWidth == width && ringHeight == height)
                return;

            ReleaseTextures();

            ring = new RenderTexture[RingCapacity];
            for (int i = 0; i < RingCapacity; i++)
                ring[i] = CreateFieldTexture(width, height, $"FieldDelay Ring {i}");
            outputTexture = CreateFieldTexture(width, height, "FieldDelay Output");

            ringWidth = width;
            ringHeight = height;
            ResetHistory();
            // Downstream receives a FlowField only when the output is recreated, not every frame.
            flowOutput.OnNext(new FlowField(outputTexture));
        }

        static RenderTexture CreateFieldTexture(int width, int height, string name)
        {
            // RGHalf holds two half-float channels per texel, one per vector component.
            var texture = new RenderTexture(width, height, 0, RenderTextureFormat.RGHalf)
            {
                filterMode = FilterMode.Bilinear,
                wrapMode = TextureWrapMode.Clamp,
                name = name,
            };
            texture.Create();
            return texture;
        }

        void ResetHistory()
        {
            // Only the counters reset. Old texels remain in the slots but are never read, because
            // the read reaches at most filledCount - 1 back.
            writeIndex = 0;
            filledCount = 0;
            writeAccumulator = 0f;
        }

        void ClearOutput()
        {
            if (outputTexture == null)
                return;
            // Restores the previous active target so the clear does not redirect rendering done
            // elsewhere.
            var previous = RenderTexture.active;
            RenderTexture.active = outputTexture;
            GL.Clear(true, true, Color.clear);
            RenderTexture.active = previous;
        }

        public override void InitCustomUI()
        {
            var root = new VisualElement();

            var slider = UIToolkit.ModuleUIHelper.CreateSlider(currentDelaySeconds, this, 0f, MaxDelaySeconds);
            slider.label = "Delay";
            root.Add(slider);
            // Maps MIDI 0..1 to 0..2 s, so 0.25 sets 0.5 s.
            RegisterMidiControl("delay", v => currentDelaySeconds.Value = Mathf.Lerp(0f, MaxDelaySeconds, v), slider);

            GeneratedNode.AddContent(root);
        }

        protected override PolymorphicModuleData GetDerivedModuleData(PolymorphicModuleData md)
        {
            // Throws InvalidCastException if md is not FieldDelayModuleData.
            data = (FieldDelayModuleData)md;
            data.delaySeconds = currentDelaySeconds.Value;
            return data;
        }

        void ReleaseTextures()
        {
            if (ring != null)
            {
                for (int i = 0; i < ring.Length; i++)
                    ReleaseTexture(ref ring[i]);
                ring = null;
            }
            ReleaseTexture(ref outputTexture);
            // A null ring plus zero sizes forces the next EnsureTextures to rebuild.
            ringWidth = 0;
            ringHeight = 0;
        }

        void ReleaseTexture(ref RenderTexture texture)
        {
            if (texture == null)
                return;
            // Release frees the GPU storage, and Destroy removes the Unity object.
            texture.Release();
            Destroy(texture);
            texture = null;
        }

        protected override void OnModuleDestroy()
        {
            ReleaseTextures();
            flowInput.Dispose();
            delayInput.Dispose();
        }
    }
}
