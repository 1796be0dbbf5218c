/*
 * Records an incoming render texture into a `FrameBuffer` at a chosen rate, resolution scale and
 * length in seconds, and publishes that buffer plus two progress values. Saved settings pass
 * through `Apply` into reactive properties, and `SetupEvent` subscribes `Reconfigure` to those
 * properties so any later change rebuilds the buffer. `Reconfigure` creates the buffer once and
 * publishes it, and reshapes that same instance in place afterwards. `Update` throttles writes to
 * the store rate and reports progress, and `GetDerivedModuleData` copies the live properties back
 * for saving.
 */
using System;
using SymeVex.UIToolkit;
using UniRx;
using UnityEngine;
using UnityEngine.UIElements;

namespace SymeVex.ModularSystemV2
{
    [NodeCategory("Record", "Frame Buffer", "Keeps recent video in a ring buffer", 0, "FrameBuffer")]
    public class FrameBufferModule : Module
    {
        [Serializable]
        public class FrameBufferModuleData : PolymorphicModuleData
        {
            public bool shaderAccess;
            /// <summary>
            /// Length of the buffer in seconds; `Apply` clamps it to 0.5–30.
            /// </summary>
            public float capacitySeconds = 4;
            public StoreFps storeFps = StoreFps.Fps30;
            public ResolutionScale resolutionScale = ResolutionScale.Half;
            public bool recording = true;

            public FrameBufferModuleData()
            {
            }
        }

        public enum StoreFps
        {
            /// <summary>
            /// The numeric values are the frames stored per second, read directly by the `(int)`
            /// cast in `Reconfigure`.
            /// </summary>
            Fps1 = 1,
            Fps15 = 15,
            Fps30 = 30,
            Fps60 = 60
        }

        public enum ResolutionScale
        {
            Quarter,
            Half,
            Full
        }

        [InputPort("In", "In")]
        public RenderTextureInput input = new();

        [InputPort("Record", "Record", 1)]
        public BoolInput recordGate = new(true);

        [OutputPort("Buffer", "Buffer")]
        public FrameBufferOutput bufferOutput = new();

        [OutputPort("Write Head", "WriteHead", 1)]
        public FloatOutput writeHeadOutput = new();

        [OutputPort("Filled", "Filled", 2)]
        public FloatOutput filledOutput = new();

        [SerializeField] private FrameBufferModuleData data;

        public readonly ReactiveProperty<float> currentCapacitySeconds = new(4f);
        public readonly ReactiveProperty<StoreFps> currentStoreFps = new(StoreFps.Fps30);
        public readonly ReactiveProperty<ResolutionScale> currentResolutionScale = new(ResolutionScale.Half);
        public readonly ReactiveProperty<bool> currentRecording = new(true);
        public readonly ReactiveProperty<bool> currentShaderAccess = new(false);

        private FrameBuffer frameBuffer;
        /// <summary>
        /// Seconds gathered since the last stored frame, compared against the store interval in
        /// `Update`.
        /// </summary>
        private float accumulator;
        /// <summary>
        /// Starts at -1 so the first `PublishProgress` always sends, even for a write head of 0.
        /// </summary>
        private int lastWriteHead = -1;
        private int lastCount = -1;

        public FrameBuffer Buffer => frameBuffer;

        protected override PolymorphicModuleData OnInitializeDerivedModuleData(string id)
        {
            data = new FrameBufferModuleData { moduleType = ModuleType.Normal, moduleID = id };
            Apply(data);

            return data;
        }

        protected override bool TryLoadModuleData(PolymorphicModuleData baseData, string rawJson)
        {
            if (!TryCast(baseData, rawJson, out FrameBufferModuleData cast)) return false;

            data = cast;
            Apply(data);
            moduleData = data;

            return true;
        }

        private void Apply(FrameBufferModuleData value)
        {
            // A `storeFps` or `resolutionScale` deserialized as an integer outside the enum falls
            // back to the default here, so `Reconfigure` never multiplies by an unknown fps or
            // scale.
            currentCapacitySeconds.Value = Mathf.Clamp(value.capacitySeconds, 0.5f, 30f);
            currentStoreFps.Value = Enum.IsDefined(typeof(StoreFps), value.storeFps) ? value.storeFps : StoreFps.Fps30;
            currentResolutionScale.Value = Enum.IsDefined(typeof(ResolutionScale), value.resolutionScale)
                ? value.resolutionScale : ResolutionScale.Half;
            currentRecording.Value = value.recording;
            currentShaderAccess.Value = value.shaderAccess;
            // Pushes the saved recording state onto the Record port so the port and the toggle
            // start in agreement.
            recordGate.Value = currentRecording.Value;
        }

        protected override void SetupEvent()
        {
            // The Record port and `currentRecording` are synced both ways, and the inequality
            // check stops the write-back from looping.
            recordGate.OnBoolChanged.Subscribe(v => currentRecording.Value = v).AddTo(this);
            currentRecording.Subscribe(v =>
            {
                if (recordGate.Value != v) recordGate.Value = v;
            }).AddTo(this);

            // A ReactiveProperty emits its current value on subscribe; `Skip(1)` drops that
            // emission so the explicit call below builds the buffer once rather than four times.
            currentCapacitySeconds.Skip(1).Subscribe(_ => Reconfigure()).AddTo(this);
            currentStoreFps.Skip(1).Subscribe(_ => Reconfigure()).AddTo(this);
            currentResolutionScale.Skip(1).Subscribe(_ => Reconfigure()).AddTo(this);
            currentShaderAccess.Skip(1).Subscribe(_ => Reconfigure()).AddTo(this);

            Reconfigure();
        }

        private float Scale => currentResolutionScale.Value switch
        {
            ResolutionScale.Quarter => 0.25f,
            ResolutionScale.Half => 0.5f,
            _ => 1f
        };

        private void Reconfigure()
        {
            // Size follows the global output size times the scale, floored at 1 pixel, e.g.
            // 1920×1080 at Half gives 960×540.
            int width = Mathf.Max(1, Mathf.RoundToInt(GlobalSettings.Instance.Global_x_width * Scale));
            int height = Mathf.Max(1, Mathf.RoundToInt(GlobalSettings.Instance.Global_y_height * Scale));
            int fps = (int)currentStoreFps.Value;
            // Frame count is seconds times fps, e.g. 4 s at 30 fps gives 120 frames, and never
            // below 1.
            int capacity = Mathf.Max(1, Mathf.RoundToInt(currentCapacitySeconds.Value * fps));

            if (frameBuffer == null)
            {
                frameBuffer = new FrameBuffer(width, height, fps, capacity, currentShaderAccess.Value);
                // The output receives the buffer only when it is created; later reconfigurations
                // mutate the same object, so downstream modules keep a valid reference.
                bufferOutput.OnNext(frameBuffer);
            }
            else
            {
                frameBuffer.Reconfigure(width, height, fps, capacity, currentShaderAccess.Value);
            }

            accumulator = 0f;
            // Forced so both outputs are re-sent after the capacity change, even if the raw head
            // and count are unchanged.
            PublishProgress(force: true);
        }

        private void Update()
        {
            if (frameBuffer == null) return;

            // Recomputed every frame so a change to the global resolution rebuilds the buffer
            // without a settings change.
            int width = Mathf.Max(1, Mathf.RoundToInt(GlobalSettings.Instance.Global_x_width * Scale));
            int height = Mathf.Max(1, Mathf.RoundToInt(GlobalSettings.Instance.Global_y_height * Scale));
            if (frameBuffer.Width != width || frameBuffer.Height != height) Reconfigure();

            if (!currentRecording.Value || input.Value == null) return;
            accumulator += Time.deltaTime;
            float interval = 1f / frameBuffer.StoreFps;
            if (accumulator < interval) return;

            // At 30 fps the interval is about 0.0333 s; an accumulator of 0.05 stores one frame
            // and keeps about 0.0167. At most one frame is written per `Update`, and the modulo
            // drops any further whole intervals.
            accumulator %= interval;
            frameBuffer.Write(input.Value);
            PublishProgress(false);
        }

        private void PublishProgress(bool force)
        {
            if (frameBuffer == null) return;

            if (force || lastWriteHead != frameBuffer.WriteHead)
            {
                lastWriteHead = frameBuffer.WriteHead;
                // Both outputs are normalized to 0–1, e.g. head 30 of 120 frames sends 0.25.
                writeHeadOutput.OnNext((float)frameBuffer.WriteHead / frameBuffer.CapacityFrames);
            }

            if (force || lastCount != frameBuffer.Count)
            {
                lastCount = frameBuffer.Count;
                filledOutput.OnNext((float)frameBuffer.Count / frameBuffer.CapacityFrames);
            }
        }

        public override void InitCustomUI()
        {
            var root = new VisualElement();
            root.AddToClassList("non-draggable-node-ui");

            var seconds = ModuleUIHelper.CreateSlider(currentCapacitySeconds, this, 0.5f, 30f);
            seconds.label = "Seconds";
            seconds.showInputField = true;
            root.Add(seconds);
            root.Add(ModuleUIHelper.CreateEnumDropdown(currentStoreFps, this));
            root.Add(ModuleUIHelper.CreateEnumDropdown(currentResolutionScale, this));
            root.Add(ModuleUIHelper.CreateToggle(currentRecording, this, "Record"));
            root.Add(ModuleUIHelper.CreateToggle(currentShaderAccess, this, "Shader Access"));

            var usage = new Label();
            // The `long` cast makes the width × height × 4 bytes × frames product 64-bit before
            // the division. For 960×540 and 120 frames that is about 237.3 MB.
            currentCapacitySeconds.CombineLatest(currentStoreFps, currentResolutionScale, (_, _, _) => Unit.Default)
                .Subscribe(_ => usage.text = $"VRAM ~{(long)(frameBuffer?.Width ?? 0) * (frameBuffer?.Height ?? 0) * 4 * (frameBuffer?.CapacityFrames ?? 0) / (1024f * 1024f):F1} MB")
                .AddTo(this);
            root.Add(usage);

            GeneratedNode.AddContent(root);
        }

        protected override PolymorphicModuleData GetDerivedModuleData(PolymorphicModuleData md)
        {
            // Writes the live values into the data object the caller passes in, so a save captures
            // UI and port changes made since load.
            data = (FrameBufferModuleData)md;
            data.capacitySeconds = currentCapacitySeconds.Value;
            data.storeFps = currentStoreFps.Value;
            data.resolutionScale = currentResolutionScale.Value;
            data.recording = currentRecording.Value;
            data.shaderAccess = currentShaderAccess.Value;
            return data;
        }

        protected override void OnModuleDestroy()
        {
            frameBuffer?.Dispose();
            input?.Dispose();
            recordGate?.Dispose();
        }
    }
}
