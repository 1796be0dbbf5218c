/*
 * Feeds a live render texture through an ffmpeg re-encode pipe (FfmpegMoshPipe) and displays the
 * frames it returns. Each Update scales the source size, makes sure a pipe and matching textures
 * exist for the current size, FPS and keyframe interval, and then, at the chosen FPS, blits the
 * source into a staging texture. That texture is read back asynchronously and the bytes are pushed
 * into the pipe. Decoded frames are drained every Update; only the newest is uploaded into a CPU
 * texture and blitted to the output. The Keyframe Gate port and currentKeyframePass mirror each
 * other, and the Refresh trigger, button and MIDI control all ask the pipe for a keyframe pass.
 */
using System;
using SymeVex.Content.FFmpeg;
using SymeVex.UIToolkit;
using UniRx;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.UIElements;
using ModuleUIHelper = SymeVex.UIToolkit.ModuleUIHelper;

namespace SymeVex.ModularSystemV2
{
    [NodeCategory("Record", "Mosh Live", "Drops keyframes while re-encoding the live input for a true datamosh", 10, "MoshLive", false, null)]
    public class MoshLiveModule : Module
    {
        /// <summary>
        /// Scale maps these to 0.25, 0.5 and 1; any other value falls back to 0.5.
        /// </summary>
        public enum ResolutionScale
        {
            Quarter,
            Half,
            Full
        }

        /// <summary>
        /// These bounds are enforced on load in Apply and again on every change by the clamping
        /// subscriptions in SetupEvent.
        /// </summary>
        private const int MinFps = 10;
        private const int MaxFps = 60;
        private const int DefaultFps = 30;
        private const int MinKeyframeInterval = 5;
        private const int MaxKeyframeInterval = 300;
        private const int DefaultKeyframeInterval = 30;

        public readonly ReactiveProperty<int> currentFps = new ReactiveProperty<int>(DefaultFps);
        public readonly ReactiveProperty<ResolutionScale> currentScale = new ReactiveProperty<ResolutionScale>(ResolutionScale.Half);
        public readonly ReactiveProperty<int> currentKeyframeInterval = new ReactiveProperty<int>(DefaultKeyframeInterval);
        /// <summary>
        /// Kept equal to the keyframeGate port in both directions and copied into the live pipe's
        /// KeyframePass.
        /// </summary>
        public readonly ReactiveProperty<bool> currentKeyframePass = new ReactiveProperty<bool>();

        [InputPort("In", "In", 0)]
        public RenderTextureInput input = new RenderTextureInput();

        [InputPort("Keyframe Gate", "KeyframeGate", 1)]
        public BoolInput keyframeGate = new BoolInput(true);

        [InputPort("Refresh", "Refresh", 2)]
        public TriggerInput refresh = new TriggerInput(true);

        [OutputPort("Out", "Out", 0)]
        public RenderTextureOutput output = new RenderTextureOutput();

        [SerializeField] private MoshLiveModuleData data;

        private FfmpegMoshPipe pipe;
        private bool pipeStartFailed;
        /// <summary>
        /// The config of the last failed start; EnsurePipe will not retry while the requested
        /// config equals it.
        /// </summary>
        private (int width, int height, int fps, int gop) failedPipeConfig;

        private RenderTexture stagingTexture;
        private RenderTexture outputTexture;
        private Texture2D uploadTexture;

        /// <summary>
        /// Seconds since the last frame was sent to the pipe; reset to 0 whenever a new pipe
        /// starts.
        /// </summary>
        private float accumulator;

        /// <summary>
        /// Null until InitCustomUI runs, which is why every write to it is guarded.
        /// </summary>
        private Label statusLabel;

        public RenderTexture OutputTexture => outputTexture;

        protected override PolymorphicModuleData OnInitializeDerivedModuleData(string id)
        {
            data = new MoshLiveModuleData
            {
                moduleType = ModuleType.Normal,
                moduleID = id
            };
            Apply(data);
            return data;
        }

        protected override bool TryLoadModuleData(PolymorphicModuleData baseData, string rawJson)
        {
            if (!TryCast<MoshLiveModuleData>(baseData, rawJson, out var typedData))
                return false;

            data = typedData;
            Apply(data);
            moduleData = data;
            return true;
        }

        /// <summary>
        /// Clamps stored values so that bad saves still load: fps 120 becomes 60, keyframeInterval
        /// 2 becomes 5, and an undefined resolutionScale becomes Half. The gate port is then set so
        /// it matches the restored pass state.
        /// </summary>
        private void Apply(MoshLiveModuleData value)
        {
            currentFps.Value = Mathf.Clamp(value.fps, MinFps, MaxFps);
            currentScale.Value = Enum.IsDefined(typeof(ResolutionScale), value.resolutionScale)
                ? (ResolutionScale)value.resolutionScale
                : ResolutionScale.Half;
            currentKeyframeInterval.Value = Mathf.Clamp(value.keyframeInterval, MinKeyframeInterval, MaxKeyframeInterval);
            currentKeyframePass.Value = value.keyframePass;
            keyframeGate.Value = currentKeyframePass.Value;
        }

        protected override void SetupEvent()
        {
            // Two-way binding; the inequality check inside the second subscription stops the
            // port-to-property echo from looping.
            keyframeGate.OnBoolChanged.Subscribe(v => currentKeyframePass.Value = v).AddTo(this);
            currentKeyframePass.Subscribe(v =>
            {
                if (keyframeGate.Value != v)
                    keyframeGate.Value = v;
                if (pipe != null)
                    pipe.KeyframePass = v;
            }).AddTo(this);
            refresh.OnTriggerChanged.Subscribe(_ => pipe?.RequestKeyframePass()).AddTo(this);

            // Rewrites out-of-range values, such as 100 FPS typed into the int field becoming 60;
            // the nested set re-enters once with an in-range value and stops there.
            currentFps.Subscribe(v =>
                {
                    var clamped = Mathf.Clamp(v, MinFps, MaxFps);
                    if (clamped != v) currentFps.Value = clamped;
                })
                .AddTo(this);
            currentKeyframeInterval.Subscribe(v =>
                {
                    var clamped = Mathf.Clamp(v, MinKeyframeInterval, MaxKeyframeInterval);
                    if (clamped != v) currentKeyframeInterval.Value = clamped;
                })
                .AddTo(this);

            // Disposing sets pipe to null, so the next Update that has an input builds a fresh
            // pipe; the textures stay allocated and are cleared to black.
            input.OnDisconnect.Subscribe(_ =>
                {
                    DisposePipe();
                    ClearOutput();
                })
                .AddTo(this);
        }

        private float Scale => currentScale.Value switch
        {
            ResolutionScale.Quarter => 0.25f,
            ResolutionScale.Full => 1f,
            _ => 0.5f
        };

        private void Update()
        {
            var src = input.Value;
            if (src == null) return;

            // The encoder wants even dimensions.
            var width = Mathf.Max(2, Mathf.RoundToInt(src.width * Scale)) & ~1;
            var height = Mathf.Max(2, Mathf.RoundToInt(src.height * Scale)) & ~1;

            // May rebuild the pipe and textures, and leaves pipe null when ffmpeg is missing or
            // failed to start for this config.
            EnsurePipe(width, height);
            if (pipe == null) return;

            accumulator += Time.deltaTime;
            // At most one frame is sent per Update; at 30 FPS the interval is about 0.0333 s, so a
            // 0.05 s frame sends once and keeps about 0.0167 s.
            var interval = 1f / currentFps.Value;
            if (accumulator >= interval)
            {
                // Keep the remainder so the average rate matches the FPS exactly.
                accumulator %= interval;

                // The staging texture has the scaled size, so this blit also resizes the source.
                Graphics.Blit(src, stagingTexture);
                // Captured so the callback pushes into the pipe that was current when the readback
                // was requested, whose frame size matched the staging texture at that time.
                var p = pipe;
                AsyncGPUReadback.Request(stagingTexture, 0, TextureFormat.RGBA32, request =>
                {
                    // A failed readback is dropped, so that tick sends no frame.
                    if (request.hasError) return;
                    p?.PushFrame(request.GetData<byte>());
                });
            }

            // Draw only the newest decoded frame; older ones are returned to the pipe.
            byte[] frame = null;
            while (pipe.TryDequeueFrame(out var next))
            {
                if (frame != null)
                    pipe.ReturnFrame(frame);
                frame = next;
            }

            if (frame == null) return;

            // The bytes must fill the RGBA32 upload texture; EnsurePipe sizes the pipe and the
            // textures from the same width and height.
            uploadTexture.LoadRawTextureData(frame);
            uploadTexture.Apply(false);
            // Returned only after the upload is applied, so the pipe can reuse the buffer.
            pipe.ReturnFrame(frame);
            Graphics.Blit(uploadTexture, outputTexture);
        }

        private void EnsurePipe(int width, int height)
        {
            // Fast path: nothing that affects the encoder has changed, so the running pipe is
            // kept.
            if (pipe != null
                && pipe.Width == width
                && pipe.Height == height
                && pipe.Fps == currentFps.Value
                && pipe.GopFrames == currentKeyframeInterval.Value)
                return;

            // Tuple equality compares every field, so changing any one parameter differs from the
            // cached failure.
            var config = (width, height, fps: currentFps.Value, gop: currentKeyframeInterval.Value);

            // A previous failure is cached per config so a broken setup doesn't respawn
            // ffmpeg every frame. Changing any parameter above lets it retry.
            if (pipeStartFailed
                && failedPipeConfig == config)
                return;

            // A missing executable is not cached as a failure, so this check repeats on each
            // Update until ffmpeg appears.
            if (!FFmpegHelper.FFmpegExecutableExists())
            {
                if (statusLabel != null)
                    statusLabel.text = "ffmpeg not found";
                return;
            }

            // The old pipe is always disposed before a replacement is built; the textures are left
            // for EnsureTextures to decide.
            DisposePipe();

            try
            {
                pipe = new FfmpegMoshPipe(width, height, currentFps.Value, currentKeyframeInterval.Value)
                {
                    KeyframePass = currentKeyframePass.Value
                };
            }
            catch (Exception ex)
            {
                Debug.LogError($"[MoshLive] Failed to start ffmpeg pipe: {ex}");
                pipe = null;
                pipeStartFailed = true;
                failedPipeConfig = config;
                if (statusLabel != null)
                    statusLabel.text = "ffmpeg failed to start";
                return;
            }

            // A successful start clears the failure flag, and the reset accumulator makes the
            // first frame go out one full interval later.
            pipeStartFailed = false;
            accumulator = 0f;

            // Textures are rebuilt only on a size change; an FPS or interval change reuses them.
            EnsureTextures(width, height);

            if (statusLabel != null)
                statusLabel.text = $"{width}x{height} @{currentFps.Value} gop{currentKeyframeInterval.Value}";
        }

        private void EnsureTextures(int width, int height)
        {
            // Only outputTexture is checked, because the staging and upload textures are always
            // created and released together with it.
            if (outputTexture != null
                && outputTexture.width == width
                && outputTexture.height == height)
                return;

            ReleaseTextures();

            stagingTexture = new RenderTexture(width, height, 0, RenderTextureFormat.ARGB32)
            {
                name = "MoshLive Staging"
            };
            stagingTexture.Create();

            outputTexture = new RenderTexture(width, height, 0, RenderTextureFormat.ARGB32)
            {
                filterMode = FilterMode.Bilinear,
                wrapMode = TextureWrapMode.Clamp,
                name = "MoshLive Output"
            };
            outputTexture.Create();
            // Cleared so downstream readers see black, not uninitialised memory, until the first
            // decoded frame arrives.
            ClearOutput();

            uploadTexture = new Texture2D(width, height, TextureFormat.RGBA32, false);

            // Downstream modules are told about the texture only when it is reallocated.
            output.OnNext(outputTexture);
        }

        /// <summary>
        /// The previously active render texture is restored so that other rendering is not
        /// redirected.
        /// </summary>
        private void ClearOutput()
        {
            if (outputTexture == null) return;

            var previous = RenderTexture.active;
            RenderTexture.active = outputTexture;
            GL.Clear(true, true, Color.black);
            RenderTexture.active = previous;
        }

        private void ReleaseTextures()
        {
            if (stagingTexture != null)
            {
                stagingTexture.Release();
                Destroy(stagingTexture);
                stagingTexture = null;
            }

            if (outputTexture != null)
            {
                outputTexture.Release();
                Destroy(outputTexture);
                outputTexture = null;
            }

            if (uploadTexture != null)
            {
                Destroy(uploadTexture);
                uploadTexture = null;
            }
        }

        private void DisposePipe()
        {
            pipe?.Dispose();
            pipe = null;
        }

        public override void InitCustomUI()
        {
            var container = new VisualElement();

            var keyframeGateToggle = ModuleUIHelper.CreateToggle(currentKeyframePass, this, "Keyframe Gate (pass)");
            container.Add(keyframeGateToggle);
            // MIDI values above 0.5 turn the gate on; anything else turns it off.
            RegisterMidiControl("keyframeGate", v => currentKeyframePass.Value = v > 0.5f, keyframeGateToggle);

            var refreshButton = ModuleUIHelper.CreateButton("Refresh",
                () => pipe?.RequestKeyframePass());
            container.Add(refreshButton);
            // Each MIDI message above 0.5 requests a pass; lower values do nothing.
            RegisterMidiControl("refresh", v =>
            {
                if (v > 0.5f)
                    pipe?.RequestKeyframePass();
            }, refreshButton);

            container.Add(new Label("Keyframe Interval (frames)"));
            container.Add(ModuleUIHelper.CreateIntField(currentKeyframeInterval, this));

            container.Add(new Label("FPS"));
            container.Add(ModuleUIHelper.CreateIntField(currentFps, this));

            container.Add(ModuleUIHelper.CreateEnumDropdown<ResolutionScale>(currentScale, this));

            // Shows Idle until EnsurePipe writes a status or a failure message.
            statusLabel = new Label("Idle");
            container.Add(statusLabel);

            GeneratedNode.AddContent(container);
        }

        /// <summary>
        /// Adopts the given data object as data and writes the current settings into it for saving.
        /// </summary>
        protected override PolymorphicModuleData GetDerivedModuleData(PolymorphicModuleData md)
        {
            data = (MoshLiveModuleData)md;
            data.fps = currentFps.Value;
            data.resolutionScale = currentScale.Value;
            data.keyframeInterval = currentKeyframeInterval.Value;
            data.keyframePass = currentKeyframePass.Value;
            return data;
        }

        /// <summary>
        /// The pipe is disposed before the textures are released, and the ports are disposed last.
        /// </summary>
        protected override void OnModuleDestroy()
        {
            DisposePipe();
            ReleaseTextures();
            input.Dispose();
            keyframeGate.Dispose();
            refresh.Dispose();
        }

        /// <summary>
        /// The defaults match the reactive properties' initial values; Apply clamps whatever is
        /// loaded.
        /// </summary>
        [Serializable]
        public class MoshLiveModuleData : PolymorphicModuleData
        {
            public bool keyframePass;
            public int fps = DefaultFps;
            public ResolutionScale resolutionScale = ResolutionScale.Half;
            public int keyframeInterval = DefaultKeyframeInterval;
        }
    }
}
