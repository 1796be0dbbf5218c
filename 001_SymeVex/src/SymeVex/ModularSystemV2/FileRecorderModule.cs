/*
 * Node that turns either a live RenderTexture stream or a stored FrameBuffer into mp4 files
 * through an ffmpeg-backed encoder. Live recording is driven by the Record gate. Turning it on
 * creates an encoder. Update then crops the In texture into a shared staging texture at the chosen
 * fps and hands each frame over through an asynchronous GPU readback. Turning the gate off
 * finishes the file. Buffer dump reads every held frame synchronously into its own encoder and
 * refuses to run during a live recording. Both paths name files through NewPath, size output
 * through GetSize and publish the finished path on Last File.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using SymeVex.UIToolkit;
using SymeVex.Content;
using SymeVex.Content.FFmpeg;
using SymeVex.Utility;
using UniRx;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.UIElements;

namespace SymeVex.ModularSystemV2
{
    [NodeCategory("Record", "File Recorder", "Records video to mp4 / dumps a buffer retroactively", 3, "FileRecorder")]
    public class FileRecorderModule : Module
    {
        public enum ResolutionPreset { Source, FullHD, Square, Vertical }

        /// <summary>
        /// Persisted settings. Apply clamps and repairs them after creation or load, and
        /// GetDerivedModuleData copies the reactive values back into them before saving.
        /// </summary>
        [Serializable] public class FileRecorderModuleData : PolymorphicModuleData
        {
            public ResolutionPreset resolutionPreset = ResolutionPreset.Source;
            public int fps = 30;
            [NotPackageDependency("録画ファイル名の頭に付ける文字列で、既存のファイルは指さない")]
            public string fileNamePrefix = "recording";
        }

        [InputPort("In", "In", 0)]
        public RenderTextureInput input = new RenderTextureInput();
        [InputPort("Record", "Record", 1)]
        public BoolInput recordGate = new BoolInput(true);
        [InputPort("Dump Buffer", "DumpSource", 2)]
        public FrameBufferInput dumpSource = new FrameBufferInput();
        [InputPort("Dump", "DumpTrigger", 3)]
        public TriggerInput dumpTrigger = new TriggerInput(true);
        [OutputPort("Last File", "LastFilePath", 0)]
        public StringOutput lastFilePath = new StringOutput();

        /// <summary>
        /// Reactive mirrors of the saved settings, bound to the UI fields. The subscription in
        /// SetupEvent keeps currentFps within 1..60.
        /// </summary>
        public readonly ReactiveProperty<int> currentFps = new ReactiveProperty<int>(30);
        public readonly ReactiveProperty<ResolutionPreset> currentResolutionPreset = new ReactiveProperty<ResolutionPreset>();
        public readonly ReactiveProperty<string> currentFileNamePrefix = new ReactiveProperty<string>("recording");
        /// <summary>
        /// Seconds since the live recording started. The UI label reads it together with encoder to
        /// show Idle or progress.
        /// </summary>
        public readonly ReactiveProperty<float> elapsedSeconds = new ReactiveProperty<float>();
        [SerializeField] FileRecorderModuleData data;
        /// <summary>
        /// Non-null exactly while a live recording runs. IsRecording, StartRecording, Update and
        /// DumpBuffer all key off it.
        /// </summary>
        FfmpegVideoEncoder encoder;
        /// <summary>
        /// Output-sized RenderTexture shared by live frames and dumps. EnsureStaging rebuilds it
        /// only when the size changes.
        /// </summary>
        RenderTexture stagingTexture;
        /// <summary>
        /// Time carried over since the last captured live frame.
        /// </summary>
        float accumulator;
        /// <summary>
        /// Count of outstanding AsyncGPUReadback requests. FinishRecording waits, for up to one
        /// second, for it to reach zero before finishing the file.
        /// </summary>
        int pendingReadbacks;
        Label encoderLabel, droppedFramesLabel;
        /// <summary>
        /// The value -1 forces the dropped-frame label to refresh on the first Update of each
        /// recording.
        /// </summary>
        int lastDroppedShown = -1;

        public bool IsRecording => encoder != null;

        protected override PolymorphicModuleData OnInitializeDerivedModuleData(string id)
        {
            data = new FileRecorderModuleData { moduleType = ModuleType.Normal, moduleID = id };
            Apply(data);
            return data;
        }
        protected override bool TryLoadModuleData(PolymorphicModuleData baseData, string rawJson)
        {
            if (!TryCast(baseData, rawJson, out FileRecorderModuleData value)) return false;
            data = value;
            Apply(data);
            moduleData = data;
            return true;
        }
        void Apply(FileRecorderModuleData value)
        {
            currentFps.Value = Mathf.Clamp(value.fps, 1, 60);
            // Enum.IsDefined rejects integers from saved data that match no preset, so a stored 7
            // falls back to Source.
            currentResolutionPreset.Value = Enum.IsDefined(typeof(ResolutionPreset), value.resolutionPreset) ? value.resolutionPreset : ResolutionPreset.Source;
            currentFileNamePrefix.Value = string.IsNullOrWhiteSpace(value.fileNamePrefix) ? "recording" : value.fileNamePrefix;
        }

        protected override void SetupEvent()
        {
            // DistinctUntilChanged stops repeated equal values from restarting or finishing. When
            // a failed start forces the gate back to false, the resulting FinishRecording call
            // returns at once because encoder is null.
            recordGate.OnBoolChanged.DistinctUntilChanged()
                .Subscribe(value => { if (value) StartRecording(); else FinishRecording(); })
                .AddTo(this);
            // Handles Record being on before any texture was connected. In that case
            // StartRecording returned early, so recording begins here once a texture arrives.
            input.OnRenderTextureChanged.Where(texture => texture != null).Subscribe(_ =>
            {
                if (recordGate.Value && encoder == null) StartRecording();
            }).AddTo(this);
            dumpTrigger.OnTriggerChanged.Subscribe(_ => DumpBuffer()).AddTo(this);
            // Values outside 1..60 are written back clamped, for example 120 becomes 60. The
            // second notification then passes unchanged, so the write does not loop.
            currentFps.Subscribe(value =>
            {
                int clamped = Mathf.Clamp(value, 1, 60);
                if (clamped != value) currentFps.Value = clamped;
            }).AddTo(this);
        }

        (int width, int height) GetSize(int sourceWidth, int sourceHeight)
        {
            // Fixed presets ignore the source size. Source rounds each side down to an even number
            // with a floor of 2. For example, 1281x721 gives 1280x720, and 1x1 gives 2x2.
            switch (currentResolutionPreset.Value)
            {
                case ResolutionPreset.FullHD: return (1920, 1080);
                case ResolutionPreset.Square: return (1080, 1080);
                case ResolutionPreset.Vertical: return (1080, 1920);
                default: return (Mathf.Max(2, sourceWidth & ~1), Mathf.Max(2, sourceHeight & ~1));
            }
        }
        string NewPath()
        {
            // Splitting on invalid filename characters with RemoveEmptyEntries and rejoining with
            // underscores drops those characters and collapses runs of them, so "a/b//c" becomes
            // "a_b_c". A prefix made only of such characters becomes empty and falls back to
            // "recording".
            var safePrefix = string.Join("_", currentFileNamePrefix.Value.Split(Path.GetInvalidFileNameChars(), StringSplitOptions.RemoveEmptyEntries));
            if (string.IsNullOrWhiteSpace(safePrefix)) safePrefix = "recording";
            var stamp = DateTime.Now.ToString("yyyyMMdd_HHmmss_fff");
            var path = Path.Combine(ContentPathManager.recordingsFolder, $"{safePrefix}_{stamp}.mp4");
            // The timestamp has millisecond resolution. If a file with that name already exists,
            // _1, _2 and so on are appended until a free name is found.
            int suffix = 1;
            while (File.Exists(path)) path = Path.Combine(ContentPathManager.recordingsFolder, $"{safePrefix}_{stamp}_{suffix++}.mp4");
            return path;
        }
        void StartRecording()
        {
            if (encoder != null) return;
            // The gate stays armed. The OnRenderTextureChanged subscription calls back here once a
            // texture is connected.
            if (input.Value == null) { Debug.LogWarning("[FileRecorder] Live Rec is armed; recording starts when a texture is connected to In. Buffer Dump does not use In."); return; }
            // Staging is sized to the output resolution so that BlitCenterCrop can scale and crop
            // into it on every captured frame.
            var size = GetSize(input.Value.width, input.Value.height); EnsureStaging(size.width, size.height);
            // Turning the gate off keeps the node from staying armed. The FinishRecording call
            // this triggers does nothing because no encoder exists.
            if (!FFmpegHelper.FFmpegExecutableExists()) { Debug.LogError("[FileRecorder] ffmpeg was not found; recording is unavailable."); recordGate.Value = false; return; }
            try { encoder = new FfmpegVideoEncoder(size.width, size.height, currentFps.Value, NewPath()); }
            catch (Exception exception) { Debug.LogError($"[FileRecorder] Failed to start recording: {exception}"); encoder = null; recordGate.Value = false; return; }
            accumulator = 0f; elapsedSeconds.Value = 0f; lastDroppedShown = -1;
            if (encoderLabel != null) encoderLabel.text = "Encoder: " + encoder.EncoderName;
        }
        async void FinishRecording()
        {
            // encoder is cleared before any await, so Update stops capturing at once and a new
            // StartRecording can create a fresh encoder while this one finishes. The forced notify
            // reruns the elapsed-label subscription, which now sees a null encoder and shows Idle
            // even if the value was already 0.
            var finishing = encoder; if (finishing == null) return; encoder = null; elapsedSeconds.SetValueAndForceNotify(0f);
            if (encoderLabel != null) encoderLabel.text = "Encoder: Idle";
            // Readbacks issued before the stop still push into the encoder they captured. Waiting
            // up to one second lets them land before the file is finalized.
            var readbackDeadline = DateTime.UtcNow + TimeSpan.FromSeconds(1d);
            while (pendingReadbacks > 0 && DateTime.UtcNow < readbackDeadline) await Task.Yield();
            var path = await finishing.FinishAsync(); finishing.Dispose(); if (!string.IsNullOrEmpty(path)) lastFilePath.OnNext(path);
        }
        void Update()
        {
            if (encoder == null || input.Value == null) return;
            accumulator += Time.deltaTime; elapsedSeconds.Value += Time.deltaTime;
            if (droppedFramesLabel != null && encoder.DroppedFrames != lastDroppedShown) { lastDroppedShown = encoder.DroppedFrames; droppedFramesLabel.text = $"Dropped: {lastDroppedShown}"; }
            // At most one frame is captured per Update, and the remainder of the interval is kept.
            // At 30 fps the interval is about 0.0333 s. With 60 Hz updates, every second Update
            // captures. A 0.05 s Update captures once and carries 0.0167 s over.
            float interval = 1f / currentFps.Value; if (accumulator < interval) return; accumulator %= interval;
            // The encoder is captured in target, so a readback completing after FinishRecording
            // goes to the encoder it was requested for, never to a newer one.
            BlitCenterCrop(input.Value, stagingTexture); var target = encoder; pendingReadbacks++;
            AsyncGPUReadback.Request(stagingTexture, 0, TextureFormat.RGBA32, request =>
            {
                // Clamped so the counter never drops below zero.
                pendingReadbacks = Mathf.Max(0, pendingReadbacks - 1);
                if (request.hasError) { Debug.LogError("[FileRecorder] AsyncGPUReadback failed."); return; }
                target?.PushFrame(request.GetData<byte>(0));
            });
        }
        async void DumpBuffer()
        {
            if (encoder != null) { Debug.LogWarning("[FileRecorder] Buffer dump is unavailable while recording."); return; }
            // Frames come only from the FrameBuffer. The In port and the Record gate play no part
            // in a dump.
            var buffer = dumpSource.Value; if (buffer == null || buffer.Count == 0) { Debug.LogWarning("[FileRecorder] Buffer Dump requires a non-empty FrameBuffer connected to Dump Buffer. Live Rec input is not used."); return; }
            var size = GetSize(buffer.Width, buffer.Height); EnsureStaging(size.width, size.height);
            if (!FFmpegHelper.FFmpegExecutableExists()) { Debug.LogError("[FileRecorder] ffmpeg was not found; buffer dump is unavailable."); return; }
            FfmpegVideoEncoder dumpEncoder;
            // The dump's frame rate is the buffer's StoreFps, not the node's FPS setting.
            try { dumpEncoder = new FfmpegVideoEncoder(size.width, size.height, buffer.StoreFps, NewPath()); }
            catch (Exception exception) { Debug.LogError($"[FileRecorder] Failed to start buffer dump: {exception}"); return; }
            // source holds one stored frame at the buffer's own size, and readback is the CPU-side
            // copy at output size.
            var source = new RenderTexture(buffer.Width, buffer.Height, 0, RenderTextureFormat.ARGB32); source.Create();
            var readback = new Texture2D(size.width, size.height, TextureFormat.RGBA32, false); var previous = RenderTexture.active;
            // Offsets run from the oldest to the newest held frame, and frames that fail to read
            // are skipped. Each frame is read back synchronously with ReadPixels and pushed with a
            // blocking call, so the whole loop runs on the calling thread before the first await.
            for (int i = 0; i < buffer.Count; i++)
            {
                if (!buffer.TryReadFrame(i, source)) continue; BlitCenterCrop(source, stagingTexture);
                RenderTexture.active = stagingTexture; readback.ReadPixels(new Rect(0, 0, size.width, size.height), 0, 0, false); readback.Apply(false);
                dumpEncoder.PushFrameBlocking(readback.GetRawTextureData<byte>());
            }
            // Restores the RenderTexture that was active before the loop and frees the temporary
            // textures.
            RenderTexture.active = previous; source.Release(); UnityEngine.Object.Destroy(source); UnityEngine.Object.Destroy(readback);
            var path = await dumpEncoder.FinishAsync(); dumpEncoder.Dispose(); if (!string.IsNullOrEmpty(path)) lastFilePath.OnNext(path);
        }
        /// <summary>
        /// Scales and offsets the source UVs so the source fills the destination, cropping the
        /// excess evenly from both sides. For example, 1920x1080 (aspect 1.778) into 1080x1080
        /// gives scale.x 0.5625 and offset.x 0.21875, sampling the middle 56.25% of the width.
        /// Equal aspects blit unchanged.
        /// </summary>
        static void BlitCenterCrop(RenderTexture source, RenderTexture destination)
        {
            var sourceAspect = (float)source.width / source.height; var destinationAspect = (float)destination.width / destination.height;
            var scale = Vector2.one; var offset = Vector2.zero;
            if (sourceAspect > destinationAspect) { scale.x = destinationAspect / sourceAspect; offset.x = (1f - scale.x) * 0.5f; }
            else if (sourceAspect < destinationAspect) { scale.y = sourceAspect / destinationAspect; offset.y = (1f - scale.y) * 0.5f; }
            Graphics.Blit(source, destination, scale, offset);
        }
        void EnsureStaging(int width, int height)
        {
            // Consecutive recordings or dumps at the same output size reuse the existing texture.
            if (stagingTexture != null && stagingTexture.width == width && stagingTexture.height == height) return;
            ReleaseStaging();
            stagingTexture = new RenderTexture(width, height, 0, RenderTextureFormat.ARGB32); stagingTexture.Create();
        }
        void ReleaseStaging()
        {
            if (stagingTexture == null) return;
            stagingTexture.Release(); UnityEngine.Object.Destroy(stagingTexture); stagingTexture = null;
        }

        public override void InitCustomUI()
        {
            var root = new VisualElement();
            var liveLabel = new Label("Live Rec (In + Record)");
            liveLabel.style.unityFontStyleAndWeight = FontStyle.Bold; root.Add(liveLabel);
            root.Add(new Label("FPS")); root.Add(ModuleUIHelper.CreateIntField(currentFps, this));
            root.Add(ModuleUIHelper.CreateEnumDropdown(currentResolutionPreset, this));
            root.Add(new Label("Prefix")); root.Add(ModuleUIHelper.CreateStringField(currentFileNamePrefix, this));
            // The label reads encoder each time a value arrives, which is why FinishRecording
            // clears encoder before forcing a notify.
            var elapsed = new Label(); elapsedSeconds.Subscribe(value => elapsed.text = encoder == null ? "Idle" : $"Recording {value:F1}s").AddTo(this); root.Add(elapsed);
            encoderLabel = new Label("Encoder: Idle"); droppedFramesLabel = new Label("Dropped: 0"); root.Add(encoderLabel); root.Add(droppedFramesLabel);
            var dumpLabel = new Label("Buffer Dump (Buffer + Dump)"); dumpLabel.style.unityFontStyleAndWeight = FontStyle.Bold; dumpLabel.style.marginTop = 6; root.Add(dumpLabel);
            root.Add(new Label("Dump does not require the Live Rec In port."));
            // Calls the same DumpBuffer as the Dump trigger port, with the same checks.
            root.Add(ModuleUIHelper.CreateButton("Dump Buffer Now", DumpBuffer));
            root.Add(ModuleUIHelper.CreateButton("Open Recordings", () => OsFileBrowser.RevealFolder(ContentPathManager.recordingsFolder)));
            GeneratedNode.AddContent(root);
        }
        protected override PolymorphicModuleData GetDerivedModuleData(PolymorphicModuleData md)
        {
            // Copies the live settings into the saved data each time it is collected.
            data = (FileRecorderModuleData)md; data.fps = currentFps.Value; data.resolutionPreset = currentResolutionPreset.Value; data.fileNamePrefix = currentFileNamePrefix.Value; return data;
        }
        protected override void OnModuleDestroy()
        {
            // Disposes any live encoder directly without calling FinishAsync, then frees the
            // staging texture and the input ports.
            encoder?.Dispose(); encoder = null; ReleaseStaging(); input.Dispose(); recordGate.Dispose(); dumpSource.Dispose(); dumpTrigger.Dispose();
        }
    }
}
