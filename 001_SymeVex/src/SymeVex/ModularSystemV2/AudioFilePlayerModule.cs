/*
 * Loads an audio file from disk, plays it through a child AudioSource, and turns its FFT spectrum
 * into smoothed level, bass, mid and treble values plus onset triggers on every frame. A path can
 * come from saved data, the path text field, drag-and-drop or the file picker. It goes through
 * SetFilePath and StartLoad into the LoadAudio coroutine, which swaps in the decoded clip and
 * starts waveform rendering. Path, play and loop state live in reactive properties that the UI and
 * playback subscribe to, and GetDerivedModuleData copies them back into the serialized data.
 * LoadAudio and Update both rely on the AudioSource that SetupEvent creates.
 */
using System;
using System.Collections;
using System.IO;
using Crosstales.FB;
using SymeVex.Content;
using SymeVex.Content.FFmpeg;
using SymeVex.UIToolkit;
using UniRx;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.UIElements;

namespace SymeVex.ModularSystemV2
{
    [NodeCategory("Audio", "Audio File Player", "Plays an audio file and outputs FFT bands and onsets", 4, "AudioFilePlayer", false)]
    public class AudioFilePlayerModule : Module
    {
        /// <summary>
        /// Unity's GetSpectrumData needs a power-of-two buffer length between 64 and 8192.
        /// </summary>
        private const int SpectrumSize = 512;
        /// <summary>
        /// Minimum number of seconds between two onset triggers, so one transient spread over
        /// several frames fires once.
        /// </summary>
        private const float OnsetRefractory = 0.1f;

        [InputPort("Play", "Play", 0)] public BoolInput playInput = new BoolInput(true);
        [InputPort("Gain", "Gain", 1)] public FloatInput gainInput = new FloatInput(true);
        [InputPort("Smooth", "Smoothing", 2)] public FloatInput smoothingInput = new FloatInput(true);
        [InputPort("Sens", "OnsetSensitivity", 3)] public FloatInput sensitivityInput = new FloatInput(true);
        [OutputPort("Level", "Level", 0)] public FloatOutput levelOutput = new FloatOutput();
        [OutputPort("Bass", "Bass", 1)] public FloatOutput bassOutput = new FloatOutput();
        [OutputPort("Mid", "Mid", 2)] public FloatOutput midOutput = new FloatOutput();
        [OutputPort("Treble", "Treble", 3)] public FloatOutput trebleOutput = new FloatOutput();
        [OutputPort("Onset", "Onset", 4)] public TriggerOutput onsetOutput = new TriggerOutput();

        [Serializable]
        public class AudioFilePlayerModuleData : PolymorphicModuleData
        {
            /// <summary>
            /// Holds the settings written out with the graph; Apply reads them in and
            /// GetDerivedModuleData refreshes them before saving.
            /// </summary>
            [PackageDependency(PackageDependencyKind.File)] public string filePath = "";
            public bool playing = true;
            public bool loop = true;
            public float gain = 1f;
            public float smoothing = 0.25f;
            public float sensitivity = 1f;
        }

        [SerializeField] private AudioFilePlayerModuleData data;
        /// <summary>
        /// Live state used by the UI and playback; the data fields are only synced from these when
        /// module data is requested.
        /// </summary>
        public readonly UniRx.ReactiveProperty<string> currentFilePath = new UniRx.ReactiveProperty<string>("");
        public readonly UniRx.ReactiveProperty<bool> currentPlaying = new UniRx.ReactiveProperty<bool>(true);
        public readonly UniRx.ReactiveProperty<bool> currentLoop = new UniRx.ReactiveProperty<bool>(true);

        private readonly float[] spectrum = new float[SpectrumSize];
        private readonly float[] previousSpectrum = new float[SpectrumSize];
        /// <summary>
        /// Ring buffer of recent per-frame spectral flux, written at fluxIndex and averaged to form
        /// the adaptive onset threshold.
        /// </summary>
        private readonly float[] fluxHistory = new float[43];
        private int fluxIndex;
        private float lastOnsetTime;
        private float level, bass, mid, treble;
        /// <summary>
        /// Lets Update send zeros once when playback stops instead of on every idle frame.
        /// </summary>
        private bool wasOutputting;

        private GameObject audioObject;
        private AudioSource audioSource;
        private AudioClip ownedClip;
        private Coroutine loadCoroutine;
        private Label statusLabel;
        private VisualElement dropTarget;
        private ExternalDragDropHandler dropHandler;
        private Slider seekSlider;
        private Label timeLabel;
        private Image waveformImage;
        private Texture2D waveformTexture;
        private bool filePickerSubscribed;
        private float nextDropHandlerSearch;

        protected override PolymorphicModuleData OnInitializeDerivedModuleData(string id)
        {
            data = new AudioFilePlayerModuleData { moduleType = ModuleType.Normal, moduleID = id };
            Apply(data);
            return data;
        }

        /// <summary>
        /// Restores saved settings and, if a path was stored, starts loading that file right away.
        /// </summary>
        protected override bool TryLoadModuleData(PolymorphicModuleData baseData, string rawJson)
        {
            if (!PolymorphicModuleData.TryCast(baseData, rawJson, out AudioFilePlayerModuleData loaded)) return false;
            data = loaded;
            Apply(data);
            moduleData = data;
            if (!string.IsNullOrEmpty(currentFilePath.Value))
                StartLoad(currentFilePath.Value);
            return true;
        }

        /// <summary>
        /// Clamps gain and sensitivity to zero or more and smoothing to at least 0.001, so the
        /// release time constant in Update never divides by zero.
        /// </summary>
        private void Apply(AudioFilePlayerModuleData value)
        {
            currentFilePath.Value = value.filePath ?? "";
            currentPlaying.Value = value.playing;
            currentLoop.Value = value.loop;
            playInput.Value = currentPlaying.Value;
            gainInput.Value = Mathf.Max(0f, value.gain);
            smoothingInput.Value = Mathf.Max(0.001f, value.smoothing);
            sensitivityInput.Value = Mathf.Max(0f, value.sensitivity);
        }

        protected override void SetupEvent()
        {
            audioObject = new GameObject("Audio File Player Source");
            audioObject.transform.SetParent(transform);
            audioSource = audioObject.AddComponent<AudioSource>();
            audioSource.playOnAwake = false;

            // The two subscriptions feed each other; the inequality check on playInput stops an
            // endless ping-pong. ReactiveProperty also pushes its current value on Subscribe, so
            // the stored play and loop states take effect at once.
            playInput.OnBoolChanged.Subscribe(v => currentPlaying.Value = v).AddTo(this);
            currentPlaying.Subscribe(v =>
            {
                if (playInput.Value != v) playInput.Value = v;
                if (audioSource == null || audioSource.clip == null) return;
                // Pause rather than Stop, so resuming continues from the same position.
                if (v && !audioSource.isPlaying) audioSource.Play();
                else if (!v && audioSource.isPlaying) audioSource.Pause();
            }).AddTo(this);
            currentLoop.Subscribe(v => { if (audioSource != null) audioSource.loop = v; }).AddTo(this);

            levelOutput.OnNext(0f);
            bassOutput.OnNext(0f);
            midOutput.OnNext(0f);
            trebleOutput.OnNext(0f);
        }

        public void SetFilePath(string path)
        {
            if (string.IsNullOrWhiteSpace(path)) return;
            // Normalises relative paths so the stored path and the file URI built in LoadAudio
            // refer to the same absolute file.
            path = Path.GetFullPath(path);
            currentFilePath.Value = path;
            StartLoad(path);
        }

        private void StartLoad(string path)
        {
            // Cancels any load still in flight, so a slower earlier request cannot replace the
            // clip of a newer file.
            if (loadCoroutine != null) StopCoroutine(loadCoroutine);
            loadCoroutine = StartCoroutine(LoadAudio(path));
        }

        private IEnumerator LoadAudio(string path)
        {
            if (!File.Exists(path))
            {
                SetStatus("Missing: " + Path.GetFileName(path));
                StopPlaybackAfterFailedLoad();
                yield break;
            }

            AudioType type = GetAudioType(path);
            if (type == AudioType.UNKNOWN)
            {
                SetStatus("Unsupported audio format");
                StopPlaybackAfterFailedLoad();
                yield break;
            }

            SetStatus("Loading...");
            using UnityWebRequest request = UnityWebRequestMultimedia.GetAudioClip(new Uri(path).AbsoluteUri, type);
            yield return request.SendWebRequest();

            if (request.result != UnityWebRequest.Result.Success)
            {
                Debug.LogError("[AudioFilePlayer] Failed to load '" + path + "': " + request.error);
                SetStatus("Load failed");
                StopPlaybackAfterFailedLoad();
                yield break;
            }

            // The old clip is destroyed only after the new one decoded successfully; failed loads
            // clear it through StopPlaybackAfterFailedLoad instead.
            if (ownedClip != null) Destroy(ownedClip);
            ownedClip = DownloadHandlerAudioClip.GetContent(request);
            ownedClip.name = Path.GetFileName(path);
            audioSource.clip = ownedClip;
            audioSource.loop = currentLoop.Value;
            if (currentPlaying.Value) audioSource.Play();
            // Resets the flux baseline so the first frame of the new file is not compared against
            // the previous file's spectrum.
            Array.Clear(previousSpectrum, 0, previousSpectrum.Length);
            SetStatus(Path.GetFileName(path));
            UpdateWaveform(path);
            loadCoroutine = null;
        }

        private void StopPlaybackAfterFailedLoad()
        {
            if (audioSource != null)
            {
                audioSource.Stop();
                audioSource.clip = null;
            }
            if (ownedClip != null)
            {
                Destroy(ownedClip);
                ownedClip = null;
            }
        }

        private static AudioType GetAudioType(string path)
        {
            // Only the extension picks the decoder, compared case-insensitively, so "Song.MP3"
            // maps to MPEG. Content is not inspected.
            return Path.GetExtension(path).ToLowerInvariant() switch
            {
                ".wav" => AudioType.WAV,
                ".ogg" => AudioType.OGGVORBIS,
                ".mp3" => AudioType.MPEG,
                ".aif" or ".aiff" => AudioType.AIFF,
                _ => AudioType.UNKNOWN
            };
        }

        private void Update()
        {
            // Runs even while idle, because the drop handler may appear in the scene after this
            // module's UI is built.
            TryAttachDropHandler();

            if (audioSource == null || audioSource.clip == null || !audioSource.isPlaying)
            {
                if (wasOutputting)
                {
                    wasOutputting = false;
                    level = bass = mid = treble = 0f;
                    levelOutput.OnNext(0f);
                    bassOutput.OnNext(0f);
                    midOutput.OnNext(0f);
                    trebleOutput.OnNext(0f);
                }
                return;
            }

            wasOutputting = true;
            // Fills 512 magnitude bins spread linearly from 0 Hz to the Nyquist frequency.
            audioSource.GetSpectrumData(spectrum, 0, FFTWindow.BlackmanHarris);
            int sampleRate = AudioSettings.outputSampleRate;
            float nyquist = sampleRate * 0.5f;
            // Maps a frequency to a bin index. At a 48000 Hz output rate, Nyquist is 24000, so 200
            // Hz gives 200/24000*512 ≈ 4.27 → bin 4, 2000 Hz → 43 and 8000 Hz → 171.
            int Bin(float hz) => Mathf.Clamp(Mathf.RoundToInt(hz / nyquist * spectrum.Length), 0, spectrum.Length - 1);

            float peak = 0f;
            for (int i = 0; i < spectrum.Length; i++) peak = Mathf.Max(peak, spectrum[i]);
            float gain = Mathf.Max(0f, gainInput.Value);
            // Level follows the single loudest bin rather than the average, so a narrow loud tone
            // still registers fully.
            float rawLevel = peak * gain;
            float rawBass = Average(Bin(20f), Bin(200f)) * gain;
            float rawMid = Average(Bin(200f), Bin(2000f)) * gain;
            float rawTreble = Average(Bin(2000f), Bin(8000f)) * gain;
            // Per-frame decay factor for a peak-hold envelope. With smoothing 0.25 and a 1/60 s
            // frame it is exp(-0.0667) ≈ 0.935, so a value falls to about 37% after 0.25 s unless
            // a new peak raises it.
            float release = Mathf.Exp(-Time.deltaTime / Mathf.Max(0.001f, smoothingInput.Value));
            level = Mathf.Max(rawLevel, level * release);
            bass = Mathf.Max(rawBass, bass * release);
            mid = Mathf.Max(rawMid, mid * release);
            treble = Mathf.Max(rawTreble, treble * release);

            levelOutput.OnNext(level);
            bassOutput.OnNext(bass);
            midOutput.OnNext(mid);
            trebleOutput.OnNext(treble);
            DetectOnset();

            // SetValueWithoutNotify keeps this position update from firing the slider callback,
            // which would seek the audio on every frame.
            if (seekSlider != null && audioSource.clip.length > 0f)
                seekSlider.SetValueWithoutNotify(audioSource.time / audioSource.clip.length);
            if (timeLabel != null)
                timeLabel.text = FormatTime(audioSource.time) + " / " + FormatTime(audioSource.clip.length);
        }

        /// <summary>
        /// Averages the half-open bin range [from, to). It returns 0 when the range is empty, which
        /// happens if two band edges round to the same bin.
        /// </summary>
        private float Average(int from, int to)
        {
            if (to <= from) return 0f;
            float sum = 0f;
            for (int i = from; i < to; i++) sum += spectrum[i];
            return sum / (to - from);
        }

        /// <summary>
        /// Spectral flux sums only increases in magnitude since the last frame, so sounds fading
        /// out do not count as onsets. The same loop also stores this frame as the next baseline.
        /// </summary>
        private void DetectOnset()
        {
            float flux = 0f;
            for (int i = 0; i < spectrum.Length; i++)
            {
                flux += Mathf.Max(0f, spectrum[i] - previousSpectrum[i]);
                previousSpectrum[i] = spectrum[i];
            }
            fluxHistory[fluxIndex] = flux;
            fluxIndex = (fluxIndex + 1) % fluxHistory.Length;

            float average = 0f;
            foreach (float value in fluxHistory) average += value;
            average /= fluxHistory.Length;
            // The threshold scales the running flux average by 1 + sensitivity and adds a small
            // floor, so silence with near-zero flux cannot trigger. For example, average 0.2 with
            // sensitivity 1 gives 0.2*2 + 0.01 = 0.41.
            float threshold = average * (1f + Mathf.Max(0f, sensitivityInput.Value)) + 0.01f;
            if (flux > threshold && Time.time - lastOnsetTime > OnsetRefractory)
            {
                lastOnsetTime = Time.time;
                onsetOutput.OnNext();
            }
        }

        public override void InitCustomUI()
        {
            var root = new VisualElement();
            root.AddToClassList("non-draggable-node-ui");
            dropTarget = new Label("Drop WAV / MP3 / OGG / AIFF here");
            dropTarget.AddToClassList("file-drop-target");
            dropTarget.style.paddingTop = 8f;
            dropTarget.style.paddingBottom = 8f;
            root.Add(dropTarget);

            statusLabel = new Label(string.IsNullOrEmpty(currentFilePath.Value) ? "No file" : Path.GetFileName(currentFilePath.Value));
            root.Add(statusLabel);
            root.Add(ModuleUIHelper.CreateButton("Choose Audio File", OpenFilePicker));
            root.Add(ModuleUIHelper.CreateToggle(currentLoop, this, "Loop"));
            waveformImage = new Image();
            waveformImage.style.height = 48f;
            waveformImage.scaleMode = ScaleMode.StretchToFill;
            root.Add(waveformImage);
            seekSlider = new Slider(0f, 1f);
            // A user-driven slider value in 0..1 is scaled by the clip length to seek. For
            // example, 0.5 on a 180 s clip jumps to 90 s.
            seekSlider.RegisterValueChangedCallback(evt =>
            {
                if (audioSource?.clip != null) audioSource.time = evt.newValue * audioSource.clip.length;
            });
            root.Add(seekSlider);
            timeLabel = new Label("00:00 / 00:00");
            root.Add(timeLabel);
            TextField pathField = ModuleUIHelper.CreateStringField(currentFilePath, this);
            // The path is applied only when the field loses focus, so a partly typed path never
            // starts a load.
            pathField.RegisterCallback<FocusOutEvent>(_ =>
            {
                if (!string.IsNullOrWhiteSpace(pathField.value)) SetFilePath(pathField.value);
            });
            root.Add(pathField);

            GeneratedNode.AddContent(root);
            // Tries immediately so a handler already present is hooked without waiting for Update.
            TryAttachDropHandler();
        }

        private void TryAttachDropHandler()
        {
            if (dropHandler != null || dropTarget == null) return;
            // Throttles the scene-wide search to once per second until a handler is found; after
            // that, the non-null dropHandler check stops further searches and duplicate
            // subscriptions.
            if (Time.time < nextDropHandlerSearch) return;
            nextDropHandlerSearch = Time.time + 1f;
            dropHandler = UnityEngine.Object.FindAnyObjectByType<ExternalDragDropHandler>();
            if (dropHandler != null)
                dropHandler.OnFilesDropped += OnFilesDropped;
        }

        private void OnFilesDropped(VisualElement target, string[] paths)
        {
            // The handler is shared across the scene, so drops aimed at other elements are
            // ignored. Only the first of several dropped files is used.
            if (target != dropTarget || paths == null || paths.Length == 0) return;
            SetFilePath(paths[0]);
        }

        private void SetStatus(string value)
        {
            if (statusLabel != null) statusLabel.text = value;
        }

        private void OpenFilePicker()
        {
            // The flag keeps the completion callback from being added twice while a dialog is
            // already open.
            if (FileBrowser.Instance == null || filePickerSubscribed) return;
            FileBrowser.Instance.OnOpenFilesComplete += OnFilePickerComplete;
            filePickerSubscribed = true;
            FileBrowser.Instance.OpenSingleFileAsync("Choose audio file", "", "", "wav", "mp3", "ogg", "aif", "aiff");
        }

        private void OnFilePickerComplete(bool selected, string singleFile, string[] files)
        {
            if (FileBrowser.Instance == null) return;
            // Unsubscribes on every completion, so the next button press can subscribe again.
            FileBrowser.Instance.OnOpenFilesComplete -= OnFilePickerComplete;
            filePickerSubscribed = false;
            string path = singleFile;
            if (!string.IsNullOrWhiteSpace(path)) SetFilePath(path);
        }

        /// <summary>
        /// Async void runs in the background of the caller. After the await, the module may be gone
        /// or a different file may be loaded, so the result is discarded in either case.
        /// </summary>
        private async void UpdateWaveform(string path)
        {
            Texture2D generated;
            try { generated = await FFmpegHelper.GenerateWaveformTexture(path, 256, 48, null, null, default, 30); }
            catch (Exception ex)
            {
                Debug.LogWarning("[AudioFilePlayer] Waveform generation failed: " + ex.Message);
                return;
            }
            // Unity's overloaded equality reports a destroyed component as null; the fresh texture
            // is destroyed so it is not left orphaned.
            if (this == null)
            {
                if (generated != null) Destroy(generated);
                return;
            }
            if (path != currentFilePath.Value)
            {
                if (generated != null) Destroy(generated);
                return;
            }
            // Frees the previous waveform before replacing it, since this module owns the
            // generated textures.
            if (waveformTexture != null) Destroy(waveformTexture);
            waveformTexture = generated;
            if (waveformImage != null) waveformImage.image = waveformTexture;
        }

        private static string FormatTime(float seconds)
        {
            // Negative times clamp to zero. For example, 125.7 s floors to 125 and prints "02:05";
            // minutes above 99 simply print more digits.
            int total = Mathf.Max(0, Mathf.FloorToInt(seconds));
            return string.Format("{0:00}:{1:00}", total / 60, total % 60);
        }

        protected override PolymorphicModuleData GetDerivedModuleData(PolymorphicModuleData md)
        {
            // Copies the live reactive and port values into the data object that is returned, so
            // the saved state matches what the user last set.
            data = (AudioFilePlayerModuleData)md;
            data.filePath = currentFilePath.Value;
            data.playing = currentPlaying.Value;
            data.loop = currentLoop.Value;
            data.gain = gainInput.Value;
            data.smoothing = smoothingInput.Value;
            data.sensitivity = sensitivityInput.Value;
            return data;
        }

        protected override void OnModuleDestroy()
        {
            // Detaches from scene-wide objects that outlive this module, then frees the clip, the
            // texture and the child audio object it created.
            if (dropHandler != null) dropHandler.OnFilesDropped -= OnFilesDropped;
            if (filePickerSubscribed && FileBrowser.Instance != null)
                FileBrowser.Instance.OnOpenFilesComplete -= OnFilePickerComplete;
            if (loadCoroutine != null) StopCoroutine(loadCoroutine);
            if (ownedClip != null) Destroy(ownedClip);
            if (waveformTexture != null) Destroy(waveformTexture);
            if (audioObject != null) Destroy(audioObject);
            playInput.Dispose();
            gainInput.Dispose();
            smoothingInput.Dispose();
            sensitivityInput.Dispose();
        }
    }
}
