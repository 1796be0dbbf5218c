/*
 * Turns live input from a Lasp audio device into graph outputs: an overall level, bass, mid and
 * treble levels, and Onset and Hit triggers. SetupEvent subscribes the input ports and the device
 * id, replays the saved values through the ports, then picks a device. Picking a device makes
 * SetupAudioDevice build a child object holding four level trackers and one spectrum analyzer.
 * Fifteen frames later, StartAudioOutput starts a per-frame loop. Each frame it copies the tuning
 * values into the trackers, publishes each continuous value only when it changes, and runs hit and
 * spectral-flux onset detection. Saved state lives in AudioReactiveModuleData: it is copied into
 * the reactive properties on create or load and copied back out in GetDerivedModuleData.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UIElements;
using UniRx;
using SymeVex.UIToolkit;
using Cysharp.Threading.Tasks;
using Lasp;

namespace SymeVex.ModularSystemV2
{
    /// <summary>
    /// リアルタイムな音声解析を行うモジュール
    /// Lasp パッケージを使用して音声レベルを解析し、オーディオ信号を視覚的なパラメータに変換
    /// </summary>
    [NodeCategory("Audio", "AudioReactive", "Level + FFT bands + onset", 0, "AudioReactive", false, null)]
    public class AudioReactiveModule : Module
    {
        // スペクトラム解像度（ビン数）
        private const int SpectrumResolution = 512;

        // オンセットの再発火までの最短間隔（秒）
        private const float OnsetRefractory = 0.1f;

        /// <summary>
        /// Receives the main tracker's normalizedLevel from the per-frame loop, only when it
        /// differs from the last published value by more than Mathf.Approximately.
        /// </summary>
        [OutputPort("Out", "Audio Level", 0)]
        public FloatOutput audioLevelOutput = new FloatOutput();

        /// <summary>
        /// Window width in dB handed to all four level trackers every frame by SyncTrackerKnobs;
        /// the spectrum analyzer keeps its own fixed 40.
        /// </summary>
        public ReactiveProperty<float> dynamicRange = new ReactiveProperty<float>(20);

        /// <summary>
        /// Values arriving on this port are clamped to 0..40 before they reach dynamicRange, so 55
        /// becomes 40.
        /// </summary>
        [InputPort("DynRange", "Dynamic Range", 0)]
        public FloatInput dynamicRangeInput = new FloatInput(true);

        /// <summary>
        /// Copied to every tracker each frame; values from the port are clamped to 0..1 first.
        /// </summary>
        public ReactiveProperty<float> fallSpeed = new ReactiveProperty<float>(0.5f);

        [InputPort("FallSpeed", "Fall Speed", 1)]
        public FloatInput fallSpeedInput = new FloatInput(true);

        /// <summary>
        /// トラッカー用の自動ゲイン（既定で ON）
        /// </summary>
        public ReactiveProperty<bool> autoGain = new ReactiveProperty<bool>(true);

        /// <summary>
        /// Forwarded unchanged to autoGain, which reaches the four trackers through
        /// SyncTrackerKnobs and the spectrum analyzer through UpdateOnset.
        /// </summary>
        [InputPort("AutoGain", "Auto Gain", 2)]
        public BoolInput autoGainInput = new BoolInput(true);

        /// <summary>
        /// autoGain OFF 時の手動ゲイン（0〜2、1 が中立。Module 側で dB 変換）
        /// </summary>
        public ReactiveProperty<float> gain = new ReactiveProperty<float>(0.5f);

        /// <summary>
        /// Forwarded to gain without clamping; ManualGainDb floors the value at 0.01 before taking
        /// the logarithm.
        /// </summary>
        [InputPort("Gain", "Gain", 3)]
        public FloatInput gainInput = new FloatInput(true);

        /// <summary>
        /// Normalized level of the LowPass tracker, published only on change.
        /// </summary>
        [OutputPort("Bass", "Bass", 1)]
        public FloatOutput bassOutput = new FloatOutput();

        /// <summary>
        /// Normalized level of the BandPass tracker, published only on change.
        /// </summary>
        [OutputPort("Mid", "Mid", 2)]
        public FloatOutput midOutput = new FloatOutput();

        /// <summary>
        /// Normalized level of the HighPass tracker, published only on change.
        /// </summary>
        [OutputPort("Treble", "Treble", 3)]
        public FloatOutput trebleOutput = new FloatOutput();

        /// <summary>
        /// Fired by DetectOnset when spectral flux beats its moving-average threshold, at most once
        /// per OnsetRefractory seconds.
        /// </summary>
        [OutputPort("Onset", "Onset", 4)]
        public TriggerOutput onsetOutput = new TriggerOutput();

        /// <summary>
        /// Fired when hitDetector reports a hit for the overall level against hitThresholdValue;
        /// each firing also bumps hitCount.
        /// </summary>
        [OutputPort("Hit", "Hit", 5)]
        public TriggerOutput hitOutput = new TriggerOutput();

        /// <summary>
        /// Read directly every frame in DetectOnset; a negative value is treated as 0, and larger
        /// values raise the onset threshold.
        /// </summary>
        [InputPort("Sens", "Onset Sensitivity", 4)]
        public FloatInput sensitivityInput = new FloatInput(true);

        /// <summary>
        /// Persisted record; it is replaced by OnInitializeDerivedModuleData, TryLoadModuleData and
        /// GetDerivedModuleData, and SetupEvent replays its values into the ports.
        /// </summary>
        [SerializeField]
        private AudioReactiveModuleData audioReactiveModuleData;

        /// <summary>
        /// filterType is stored as an int and cast to Lasp.FilterType on the way in and out; the
        /// defaults here match the ones OnInitializeDerivedModuleData writes.
        /// </summary>
        [Serializable]
        public class AudioReactiveModuleData : PolymorphicModuleData
        {
            /// <summary>
            /// Null or empty makes InitializeAudio fall back to the first input device;
            /// TryLoadModuleData turns null into "".
            /// </summary>
            public string deviceID;
            public int filterType;
            public float dynamicRange = 20;
            public float fallSpeed = 0.5f;
            public bool autoGain = true;
            public float gain = 0.5f;
            /// <summary>
            /// Restored into sensitivityInput in SetupEvent, not in TryLoadModuleData.
            /// </summary>
            public float onsetSensitivity = 1f;
            /// <summary>
            /// Copied into hitThresholdValue on create and on load.
            /// </summary>
            public float hitThreshold = 0.6f;
        }

        /// <summary>
        /// Gain window scope (view only). The needle = raw input dB;
        /// the translucent window = [windowTop - dynamicRange, windowTop] dB.
        /// </summary>
        class GainWindowScope : VisualElement
        {
            /// <summary>
            /// Left edge of the scope; 0 dB is the right edge, and InverseLerp clamps anything
            /// outside -60..0 to the nearest edge.
            /// </summary>
            private const float DbFloor = -60f; // display span
            /// <summary>
            /// Supplied by InitCustomUI as the main tracker's input level, or -60 while no tracker
            /// exists.
            /// </summary>
            private readonly Func<float> getInputDb;
            private readonly Func<float> getWindowTopDb;  // = -currentGain dB
            private readonly Func<float> getWindowWidthDb; // = dynamicRange dB
            private readonly Label zeroLabel;   // at the window bottom
            private readonly Label oneLabel;    // at the window top
            private static readonly Color NeedleColor = new Color(0.55f, 0.55f, 0.5f, 0.8f);
            private static readonly Color WindowFillColor = new Color(0.94f, 0.62f, 0.15f, 0.15f);
            private static readonly Color WindowEdgeColor = new Color(0.94f, 0.62f, 0.15f, 1f);

            /// <summary>
            /// Only stores the three value providers; every value is pulled again on each tick and
            /// repaint, so the scope follows live changes without being rebuilt.
            /// </summary>
            public GainWindowScope(Func<float> getInputDb, Func<float> getWindowTopDb, Func<float> getWindowWidthDb)
            {
                this.getInputDb = getInputDb;
                this.getWindowTopDb = getWindowTopDb;
                this.getWindowWidthDb = getWindowWidthDb;

                style.height = 26;
                style.marginTop = 2;
                style.backgroundColor = new Color(0.08f, 0.08f, 0.11f);
                style.borderTopLeftRadius = style.borderTopRightRadius = 3;
                style.borderBottomLeftRadius = style.borderBottomRightRadius = 3;

                // Numeric overlay on the two window edges
                zeroLabel = MakeEdgeLabel("0.0");
                oneLabel = MakeEdgeLabel("1.0");
                Add(zeroLabel);
                Add(oneLabel);

                // OnGenerate draws the shapes whenever the element is repainted; Tick requests
                // that repaint.
                generateVisualContent += OnGenerate;
                // Roughly 30 updates per second move the edge labels and request a repaint.
                schedule.Execute(Tick).Every(33);
            }

            private static Label MakeEdgeLabel(string text)
            {
                return new Label(text)
                {
                    style =
                    {
                        position = Position.Absolute,
                        top = 0,
                        fontSize = 9,
                        color = new Color(0.73f, 0.46f, 0.09f)
                    },
                    pickingMode = PickingMode.Ignore
                };
            }

            /// <summary>
            /// Maps dB linearly onto the border-box width: with a width of 200, -30 dB gives t =
            /// 0.5 and x = 100.
            /// </summary>
            private float DbToX(float db)
            {
                float t = Mathf.InverseLerp(DbFloor, 0f, db);
                return layout.width * t;
            }

            /// <summary>
            /// Skips all work while the node is hidden, so a collapsed Tune foldout costs nothing.
            /// </summary>
            private void Tick()
            {
                if (!NodeBehaviour.IsElementShown(this)) return;
                // Numbers sit on the two window lines
                float top = getWindowTopDb.Invoke();
                // The window's low edge sits dynamicRange dB below its top.
                float bottom = top - getWindowWidthDb.Invoke();
                // The 0.0 label sits 2 px right of the low edge and is kept at least 40 px from
                // the right. Example: top -10 dB and width 20 gives bottom -30 dB; at width 200
                // that is x = 100, so the label goes at 102.
                zeroLabel.style.left = Mathf.Clamp(DbToX(bottom) + 2, 0f, Mathf.Max(0f, layout.width - 40));
                // The 1.0 label sits 20 px left of the top edge. In the same example, -10 dB maps
                // to about 166.7, so the label goes at about 146.7, within the 0..180 clamp.
                oneLabel.style.left = Mathf.Clamp(DbToX(top) - 20, 0f, Mathf.Max(0f, layout.width - 20));
                MarkDirtyRepaint();
            }

            /// <summary>
            /// Draws, in order, the filled window, a 2 px top edge, a 1 px bottom edge and the
            /// input needle bar, all in content-box coordinates.
            /// </summary>
            private void OnGenerate(MeshGenerationContext ctx)
            {
                var rect = contentRect; // Painter2D works in content-box coordinates; layout.* is border-box
                // Below 24 px of width the drawing is skipped entirely.
                if (rect.width < 24f) return;
                var p = ctx.painter2D;

                // Coordinates are linear on dB.
                // Window edges: Top = -gain dB, Bottom = Top - dynamicRange.
                float topX = rect.x + rect.width * Mathf.InverseLerp(DbFloor, 0f, getWindowTopDb.Invoke());
                // The bottom edge uses the same subtraction as Tick, so labels and lines agree.
                float bottomX = rect.x + rect.width * Mathf.InverseLerp(DbFloor, 0f, getWindowTopDb.Invoke() - getWindowWidthDb.Invoke());
                float needleX = rect.x + rect.width * Mathf.InverseLerp(DbFloor, 0f, getInputDb.Invoke());

                // Window: faint fill + edge lines
                p.fillColor = WindowFillColor;
                p.BeginPath();
                p.MoveTo(new Vector2(bottomX, rect.y));
                p.LineTo(new Vector2(topX, rect.y));
                p.LineTo(new Vector2(topX, rect.yMax));
                p.LineTo(new Vector2(bottomX, rect.yMax));
                p.ClosePath();
                p.Fill();
                p.strokeColor = WindowEdgeColor;
                p.lineWidth = 2f;
                p.BeginPath();
                p.MoveTo(new Vector2(topX, rect.y));
                p.LineTo(new Vector2(topX, rect.yMax));
                p.Stroke();
                p.lineWidth = 1f;
                p.BeginPath();
                p.MoveTo(new Vector2(bottomX, rect.y));
                p.LineTo(new Vector2(bottomX, rect.yMax));
                p.Stroke();
                // Input needle — middle band, slim
                p.fillColor = NeedleColor;
                p.BeginPath();
                // The needle is a bar from the left edge to needleX, filling the middle 30% of the
                // height (0.35 to 0.65).
                p.MoveTo(new Vector2(rect.x, rect.y + rect.height * 0.35f));
                p.LineTo(new Vector2(needleX, rect.y + rect.height * 0.35f));
                p.LineTo(new Vector2(needleX, rect.y + rect.height * 0.65f));
                p.LineTo(new Vector2(rect.x, rect.y + rect.height * 0.65f));
                p.ClosePath();
                p.Fill();
            }
        }

        // Audio Reactive固有のパラメータ
        [Endpoint("filter", "Filter", 0)]
        public ReactiveProperty<Lasp.FilterType> filterType = new ReactiveProperty<Lasp.FilterType>(Lasp.FilterType.Bypass);
        /// <summary>
        /// Every non-empty value assigned here rebuilds the Lasp components through the
        /// subscription in SetupEvent; DeviceOptions supplies the id/name pairs.
        /// </summary>
        [Endpoint("device", "Device", 0, Options = "DeviceOptions")]
        public ReactiveProperty<string> currentDeviceID = new ReactiveProperty<string>("");
        /// <summary>
        /// Written every frame from the main tracker and read by the threshold meter and the level
        /// meter.
        /// </summary>
        public ReactiveProperty<float> currentAudioLevel = new ReactiveProperty<float>(0f);
        /// <summary>
        /// Only rises in the per-frame loop; ResetPeak is the only way back to 0.
        /// </summary>
        public ReactiveProperty<float> peakLevel = new ReactiveProperty<float>(0f);

        // Laspコンポーネント
        private Lasp.AudioLevelTracker audioLevelTracker;
        // 帯域比較専用のトラッカー（低域・中域・高域）
        private Lasp.AudioLevelTracker bassTracker, midTracker, trebleTracker;
        // 正規化スペクトラムの値読み取り専用（UI バー描画はしない）
        private Lasp.SpectrumAnalyzer spectrumAnalyzer;
        /// <summary>
        /// Parallel to deviceNames: the same index refers to the same device, and both are rebuilt
        /// together by RefreshDeviceList.
        /// </summary>
        private List<string> deviceIDs = new List<string>();
        private List<string> deviceNames = new List<string>();
        /// <summary>
        /// Child object that owns every Lasp component for the current device; destroying it
        /// removes all of them at once.
        /// </summary>
        private GameObject laspGameObject;
        // 帯域正規化値（0..1、Update で取得）
        private float bass, mid, treble;

        // Last published values: continuous outputs push on change only.
        private float publishedLevel = -1f, publishedBass = -1f, publishedMid = -1f, publishedTreble = -1f;

        // オンセット検出用（直前フレームのスペクトラムとフラックス履歴）
        private readonly float[] prevSpectrum = new float[SpectrumResolution];
        /// <summary>
        /// Ring buffer of recent flux values whose mean forms the onset threshold; it starts at
        /// zeros, so early thresholds are low.
        /// </summary>
        private readonly float[] fluxHistory = new float[43];
        /// <summary>
        /// Next slot to overwrite in fluxHistory; it wraps to 0 after the last slot.
        /// </summary>
        private int fluxIndex;
        /// <summary>
        /// Time.time of the last onset; starting at 0, it blocks onsets during the first
        /// OnsetRefractory seconds of play time.
        /// </summary>
        private float lastOnsetTime;

        // 帯域メーターの塗りつぶし要素（B / M / T）
        private readonly VisualElement[] bandMeterFills = new VisualElement[3];

        // Hit 検出
        private readonly ThresholdMeterUI.Detector hitDetector = new ThresholdMeterUI.Detector(0.05f);
        /// <summary>
        /// Set from the threshold meter (clamped to 0..1), from saved data, and written back by
        /// GetDerivedModuleData.
        /// </summary>
        private float hitThresholdValue = 0.6f;
        /// <summary>
        /// Only incremented in this file; both counters are displayed by the threshold meter.
        /// </summary>
        private int hitCount;
        private int onsetCount;

        // 手動ゲイン（倍率）を dB に変換
        private float ManualGainDb
        {
            // 20·log10 of the linear gain: 0.5 gives about -6.02 dB, 1 gives 0 dB, 2 gives about
            // +6.02 dB; the 0.01 floor limits the result to -40 dB.
            get { return 20f * Mathf.Log10(Mathf.Max(gain.Value, 0.01f)); }
        }

        /// <summary>
        /// Builds defaults for a newly created module and mirrors them straight into the reactive
        /// properties, the sensitivity port and hitThresholdValue.
        /// </summary>
        protected override PolymorphicModuleData OnInitializeDerivedModuleData(string id)
        {
            audioReactiveModuleData = new AudioReactiveModuleData();

            // プラグイン初期化
            audioReactiveModuleData.moduleType = ModuleType.Normal;
            audioReactiveModuleData.moduleID = id;
            
            // Audio Reactive固有の初期化
            audioReactiveModuleData.dynamicRange = 20;
            audioReactiveModuleData.fallSpeed = 0.5f;
            audioReactiveModuleData.autoGain = true;
            audioReactiveModuleData.gain = 0.5f;
            audioReactiveModuleData.filterType = 0;
            audioReactiveModuleData.onsetSensitivity = 1f;
            sensitivityInput.Value = audioReactiveModuleData.onsetSensitivity;
            audioReactiveModuleData.hitThreshold = 0.6f;
            hitThresholdValue = audioReactiveModuleData.hitThreshold;

            // プロパティから初期値を設定
            dynamicRange.Value = audioReactiveModuleData.dynamicRange;
            fallSpeed.Value = audioReactiveModuleData.fallSpeed;
            autoGain.Value = audioReactiveModuleData.autoGain;
            gain.Value = audioReactiveModuleData.gain;
            filterType.Value = (Lasp.FilterType)audioReactiveModuleData.filterType;
            
            return audioReactiveModuleData;
        }

        /// <summary>
        /// Returns false when the stored record is not an AudioReactiveModuleData, leaving the
        /// current state untouched; otherwise it adopts the record and syncs the properties.
        /// </summary>
        protected override bool TryLoadModuleData(PolymorphicModuleData baseData, string rawJson)
        {
            if (!PolymorphicModuleData.TryCast(baseData, rawJson, out AudioReactiveModuleData data))
            {
                return false;
            }

            audioReactiveModuleData = data;
            hitThresholdValue = audioReactiveModuleData.hitThreshold;

            // 読み込んだ値をプロパティへ明示同期する
            currentDeviceID.Value = audioReactiveModuleData.deviceID ?? "";
            filterType.Value = (Lasp.FilterType)audioReactiveModuleData.filterType;
            dynamicRange.Value = audioReactiveModuleData.dynamicRange;
            fallSpeed.Value = audioReactiveModuleData.fallSpeed;
            autoGain.Value = audioReactiveModuleData.autoGain;
            gain.Value = audioReactiveModuleData.gain;
            // Also stores the record in the base class's moduleData.
            moduleData = audioReactiveModuleData;
            return true;
        }

        /// <summary>
        /// Order matters: subscriptions come first, so the forced replays that follow pass the
        /// saved values through the same clamping. Device selection then has a listener to build
        /// trackers, and the per-frame loop starts last.
        /// </summary>
        protected override void SetupEvent()
        {
            // プロパティの変更を監視
            dynamicRangeInput.OnFloatChanged.Subscribe(value =>
            {
                // Clamped to the same 0..40 range as the DynRange slider.
                dynamicRange.Value = Mathf.Clamp(value, 0, 40);
            }).AddTo(this);

            fallSpeedInput.OnFloatChanged.Subscribe(value =>
            {
                fallSpeed.Value = Mathf.Clamp01(value);
            }).AddTo(this);

            autoGainInput.OnBoolChanged.Subscribe(value =>
            {
                autoGain.Value = value;
            }).AddTo(this);

            gainInput.OnFloatChanged.Subscribe(value =>
            {
                gain.Value = value;
            }).AddTo(this);

            // A UniRx ReactiveProperty delivers its current value on subscribe, so a device id
            // restored by TryLoadModuleData builds trackers right here; empty ids are ignored.
            currentDeviceID.Subscribe(deviceID =>
            {
                if (!string.IsNullOrEmpty(deviceID))
                {
                    SetupAudioDevice(deviceID);
                }
            }).AddTo(this);

            // 初期値を設定
            dynamicRangeInput.Port.Value.SetValueAndForceNotify(audioReactiveModuleData.dynamicRange);
            // SetValueAndForceNotify fires even when the value is unchanged, so every subscription
            // above runs at least once with the saved value.
            fallSpeedInput.Port.Value.SetValueAndForceNotify(audioReactiveModuleData.fallSpeed);
            autoGainInput.Port.Value.SetValueAndForceNotify(audioReactiveModuleData.autoGain);
            gainInput.Port.Value.SetValueAndForceNotify(audioReactiveModuleData.gain);
            // Onset sensitivity has no property of its own; the port value itself is read by
            // DetectOnset.
            sensitivityInput.Port.Value.SetValueAndForceNotify(audioReactiveModuleData.onsetSensitivity);
            filterType.SetValueAndForceNotify((Lasp.FilterType)audioReactiveModuleData.filterType);

            // Runs after the currentDeviceID subscription exists, so the chosen device actually
            // reaches SetupAudioDevice.
            InitializeAudio();

            // 音声解析の開始を数フレーム遅延
            StartAudioOutput();
        }

        /// <summary>
        /// With no saved id, it takes the first listed device; with a saved id, it force-notifies
        /// so the device is built even if the value did not change. With no devices and no id
        /// nothing is built, and the per-frame loop stays idle behind its null check.
        /// </summary>
        private void InitializeAudio()
        {
            // 利用可能なデバイスリストを更新
            RefreshDeviceList();
            
            // deviceIDが空なら、最初のデバイスで初期化
            if (string.IsNullOrEmpty(currentDeviceID.Value) && deviceIDs.Count > 0)
            {
                currentDeviceID.Value = deviceIDs[0]; // 最初のデバイスを設定
                Debug.Log($"デフォルトオーディオデバイス選択: {deviceNames[0]}");
            }
            else if (!string.IsNullOrEmpty(audioReactiveModuleData.deviceID))
            {
                // 保存されたデバイスがあれば設定
                currentDeviceID.SetValueAndForceNotify(audioReactiveModuleData.deviceID);
            }
        }

        /// <summary>
        /// Clears and refills both lists from Lasp.AudioSystem.InputDevices, keeping their indices
        /// aligned.
        /// </summary>
        private void RefreshDeviceList()
        {
            deviceIDs.Clear();
            deviceNames.Clear();

            var devices = Lasp.AudioSystem.InputDevices;
            foreach (var device in devices)
            {
                deviceIDs.Add(device.ID);
                deviceNames.Add(device.Name);
            }
        }

        /// <summary>
        /// Refreshes on every call, so the options reflect the devices connected now; each option
        /// pairs the ID as value with the Name as label.
        /// </summary>
        private List<ControlOption> DeviceOptions()
        {
            RefreshDeviceList();
            var options = new List<ControlOption>(deviceIDs.Count);
            for (int i = 0; i < deviceIDs.Count; i++)
            {
                options.Add(new ControlOption(deviceIDs[i], deviceNames[i]));
            }
            return options;
        }

        /// <summary>
        /// Tears down any previous set of components and builds a fresh one for deviceID. The main
        /// tracker uses the selected filter, the three band trackers use fixed LowPass, BandPass
        /// and HighPass filters, and the spectrum analyzer feeds onset detection.
        /// </summary>
        private void SetupAudioDevice(string deviceID)
        {
            // 既存のコンポーネントを削除
            if (laspGameObject != null)
            {
                // Unity destroys the object at the end of the frame, so the references are cleared
                // at once and replaced below.
                UnityEngine.Object.Destroy(laspGameObject);
                audioLevelTracker = null; bassTracker = null; midTracker = null; trebleTracker = null;
                spectrumAnalyzer = null;
            }

            // Laspトラッカー用のオブジェクトを作成（本モジュールの子）
            laspGameObject = new GameObject("AudioLevelTracker");
            // Parenting under the module keeps the Lasp object inside the module's hierarchy.
            laspGameObject.transform.SetParent(transform);
            
            // AudioLevelTrackerコンポーネントを追加
            audioLevelTracker = CreateTracker(deviceID, filterType.Value);
            // 帯域比較用の 3 本に同じデバイスを渡す
            bassTracker = CreateTracker(deviceID, Lasp.FilterType.LowPass);
            midTracker = CreateTracker(deviceID, Lasp.FilterType.BandPass);
            trebleTracker = CreateTracker(deviceID, Lasp.FilterType.HighPass);
            // オンセット検出用のスペクトラム analyzer を作る
            spectrumAnalyzer = laspGameObject.AddComponent<Lasp.SpectrumAnalyzer>();
            spectrumAnalyzer.deviceID = deviceID;
            // Resolution matches prevSpectrum's length, so the flux loop compares every bin.
            spectrumAnalyzer.resolution = SpectrumResolution;
            spectrumAnalyzer.autoGain = autoGain.Value;
            spectrumAnalyzer.dynamicRange = 40f;
            // 直前フレームのスペクトラムをクリア
            Array.Clear(prevSpectrum, 0, prevSpectrum.Length);

            Debug.Log($"[AudioReactive] デバイス設定: {deviceID}");
        }

        /// <summary>
        /// 同じデバイスを指す新規 tracker を作る
        /// </summary>
        private Lasp.AudioLevelTracker CreateTracker(string deviceID, Lasp.FilterType filter)
        {
            var t = laspGameObject.AddComponent<Lasp.AudioLevelTracker>();
            t.deviceID = deviceID;
            t.filterType = filter;
            // Initial knob values are applied at creation; the per-frame loop keeps refreshing
            // them afterwards.
            SyncTrackerKnobs(t);
            return t;
        }

        /// <summary>Tune ノブの値を tracker に伝える</summary>
        private void SyncTrackerKnobs(Lasp.AudioLevelTracker tracker)
        {
            tracker.dynamicRange = dynamicRange.Value;
            tracker.fallSpeed = fallSpeed.Value;
            tracker.autoGain = autoGain.Value;
            // Passed in dB; according to the gain field's summary it only matters when autoGain is
            // off.
            tracker.gain = ManualGainDb;
        }

        /// <summary>
        /// オーディオ出力/処理を開始（15フレーム後に実行）
        /// </summary>
        private async void StartAudioOutput()
        {

            // 15フレーム待つ
            await UniTask.DelayFrame(15);

            // 毎フレーム処理を実行
            Observable.EveryUpdate()
                .Where(_ => audioLevelTracker != null)
                .Subscribe(_ =>
                {
                    // Tune ノブの値を tracker へ反映
                    audioLevelTracker.filterType = filterType.Value;
                    // Only the main tracker follows filterType each frame, so a Filter change
                    // applies without rebuilding; the band trackers keep their fixed filters.
                    SyncTrackerKnobs(audioLevelTracker);
                    SyncTrackerKnobs(bassTracker);
                    SyncTrackerKnobs(midTracker);
                    SyncTrackerKnobs(trebleTracker);
                    
                    // 現在のオーディオレベルを更新
                    float level = audioLevelTracker.normalizedLevel;
                    // Feeds the meters before the change check, so the UI sees every frame's
                    // value.
                    currentAudioLevel.Value = level;

                    // 出力値は連続値なので変化時のみ発火
                    if (!Mathf.Approximately(level, publishedLevel))
                    {
                        // publishedLevel starts at -1, so the first real level always differs and
                        // is published.
                        publishedLevel = level;
                        audioLevelOutput.OnNext(level);
                    }

                    // ピークレベルを更新
                    if (level > peakLevel.Value)
                    {
                        // peakLevel only ratchets upward here.
                        peakLevel.Value = level;
                    }

                    // Hit 検出（しきい値越え）
                    if (hitDetector.Update(level, hitThresholdValue))
                    {
                        // Counted so the threshold meter can show how many hits occurred.
                        hitCount++;
                        hitOutput.OnNext();
                    }

                    // ---- 帯域正規化値（トラッカー正規化を直接使用） ----
                    bass = bassTracker.normalizedLevel;
                    mid = midTracker.normalizedLevel;
                    treble = trebleTracker.normalizedLevel;

                    // Each band follows the same change-only publishing as the overall level.
                    if (!Mathf.Approximately(bass, publishedBass))
                    {
                        publishedBass = bass; bassOutput.OnNext(bass);
                    }
                    if (!Mathf.Approximately(mid, publishedMid))
                    {
                        publishedMid = mid; midOutput.OnNext(mid);
                    }
                    if (!Mathf.Approximately(treble, publishedTreble))
                    {
                        publishedTreble = treble; trebleOutput.OnNext(treble);
                    }

                    // Runs after the band fields are updated, so UpdateBandMeters draws this
                    // frame's values.
                    UpdateOnset();
                    UpdateBandMeters();
                }).AddTo(this);
        }

        /// <summary>
        /// 現在のスペクトラム値から ONSET を検出する（フル解像度 analyzer の値を直接使用）。
        /// - spectrumSpan は analyzer 内バッファへの参照（毎フレーム採取）
        /// - prevSpectrum は直前フレームの値（1 フレーム差分のフラックス）
        /// - 閾値はフラックス履歴の移動平均
        /// </summary>
        private void UpdateOnset()
        {
            // Does nothing until SetupAudioDevice has created an analyzer.
            if (spectrumAnalyzer == null) return;
            // Keeps the analyzer's automatic gain in step with the Auto Gain setting each frame.
            spectrumAnalyzer.autoGain = autoGain.Value;
            ReadOnlySpan<float> span;
            try
            {
                // Any exception from the span read is logged and this frame's onset check is
                // skipped.
                span = spectrumAnalyzer.spectrumSpan;
            }
            catch (Exception e)
            {
                Debug.LogError($"[AudioReactive] spectrumSpan 取得失敗: {e}");
                return;
            }
            // A zero-length span means the analyzer has produced no data yet.
            if (span.Length == 0) return; // 初期化前
            DetectOnset(span);
        }

        /// <summary>
        /// Spectral flux is the sum of per-bin increases only. With a previous spectrum of [0.2,
        /// 0.5] and a current one of [0.4, 0.3], flux is 0.2. The previous spectrum is updated in
        /// the same pass.
        /// </summary>
        private void DetectOnset(ReadOnlySpan<float> span)
        {
            // --- スペクトラムフラックス（直前フレームからの増分の総和）---
            float flux = 0f;
            // Bounds the loop by both lengths, so a span shorter or longer than SpectrumResolution
            // cannot overrun either array.
            int len = Mathf.Min(span.Length, prevSpectrum.Length);
            for (int i = 0; i < len; i++)
            {
                float d = span[i] - prevSpectrum[i];
                if (d > 0f) flux += d;
                prevSpectrum[i] = span[i];
            }

            // --- 移動平均を更新して閾値を作る ---
            fluxHistory[fluxIndex] = flux;
            fluxIndex = (fluxIndex + 1) % fluxHistory.Length;

            float avgFlux = 0f;
            foreach (float f in fluxHistory) avgFlux += f;
            avgFlux /= fluxHistory.Length;

            // Example: average flux 0.1 and sensitivity 1 give 0.1·2 + 0.01 = 0.21. The 0.01 keeps
            // a silent, all-zero history from firing on tiny noise.
            float threshold = avgFlux * (1f + Mathf.Max(0f, sensitivityInput.Value)) + 0.01f;

            // --- ゲートして Onset を発火（リフラクトリ経過後のみ再発火可） ---
            if (flux > threshold && Time.time - lastOnsetTime > OnsetRefractory)
            {
                // Example: flux 0.3 against a threshold of 0.21 fires only if more than 0.1 s have
                // passed since the last onset.
                lastOnsetTime = Time.time;
                onsetCount++;
                onsetOutput.OnNext();
            }
        }

        // 帯域メーターの幅を 3 フレームに 1 回更新
        private void UpdateBandMeters()
        {
            // Does nothing until InitCustomUI has created the meters, then updates only on frames
            // whose number is divisible by 3.
            if (bandMeterFills[0] == null || Time.frameCount % 3 != 0) return;
            bandMeterFills[0].style.width = Length.Percent(Mathf.Clamp01(bass) * 100f);
            bandMeterFills[1].style.width = Length.Percent(Mathf.Clamp01(mid) * 100f);
            bandMeterFills[2].style.width = Length.Percent(Mathf.Clamp01(treble) * 100f);
        }

        /// <summary>
        /// Resets the peak so the level meter's marker can track a new maximum.
        /// </summary>
        public void ResetPeak()
        {
            peakLevel.Value = 0f;
        }

        /// <summary>
        /// Builds the node body: device and filter dropdowns, the level/Hit threshold meter, B/M/T
        /// band meters and the Tune gain-window scope.
        /// </summary>
        public override void InitCustomUI()
        {
            var container = new VisualElement();
            container.style.flexDirection = FlexDirection.Column;
            container.AddToClassList("non-draggable-node-ui");

            // Device
            if (deviceNames.Count == 0) RefreshDeviceList();
            // Shows a "No Device" placeholder when no input exists; otherwise the first name is
            // preselected.
            var deviceDropdown = new DropdownField("Device", deviceNames.Count > 0 ? deviceNames : new List<string> { "No Device" }, 0);
            if (!string.IsNullOrEmpty(currentDeviceID.Value) && deviceIDs.Count > 0)
            {
                // Selects the saved device's name when its id is still present.
                int idx = deviceIDs.IndexOf(currentDeviceID.Value);
                if (idx >= 0) deviceDropdown.SetValueWithoutNotify(deviceNames[idx]);
            }
            deviceDropdown.RegisterValueChangedCallback(evt =>
            {
                // Maps the chosen name back to an id by index; if two devices share a name, the
                // first one's id is used.
                int idx = deviceNames.IndexOf(evt.newValue);
                if (idx >= 0) currentDeviceID.Value = deviceIDs[idx];
            });
            // Keeps the dropdown in step when the id changes elsewhere, such as through the device
            // endpoint; ids no longer listed leave it unchanged.
            currentDeviceID.Subscribe(id =>
            {
                int idx = deviceIDs.IndexOf(id);
                if (idx >= 0) deviceDropdown.SetValueWithoutNotify(deviceNames[idx]);
            }).AddTo(this);
            container.Add(deviceDropdown);
            SymeVex.UIToolkit.ControlEndpointAnchors.Register(this, "device", deviceDropdown);

            // Filter
            var filterOptions = Enum.GetNames(typeof(Lasp.FilterType)).ToList();
            // The initial index is the enum's integer value.
            var filterDropdown = new DropdownField("Filter", filterOptions, (int)filterType.Value);
            filterDropdown.RegisterValueChangedCallback(evt =>
            {
                // Names that fail to parse are ignored.
                if (Enum.TryParse(evt.newValue, out Lasp.FilterType t))
                    filterType.Value = t;
            });
            // Keeps the dropdown in step when the filter changes elsewhere.
            filterType.Subscribe(ft => filterDropdown.SetValueWithoutNotify(ft.ToString())).AddTo(this);
            container.Add(filterDropdown);
            SymeVex.UIToolkit.ControlEndpointAnchors.Register(this, "filter", filterDropdown);

            // Level メーター + Hit しきい値
            container.Add(new SymeVex.UIToolkit.ThresholdMeterUI(
                () => currentAudioLevel.Value, () => hitThresholdValue,
                v => hitThresholdValue = Mathf.Clamp01(v), () => hitCount, () => onsetCount));

            // Creating the band meters fills bandMeterFills, which switches UpdateBandMeters on.
            container.Add(CreateBandMeters());

            // Gain window scope — view only, in a foldout closed by default
            var tuneFold = new Foldout { text = "Tune", value = false };
            // The Tune foldout starts closed, so the scope's Tick skips its work until it is
            // opened.
            tuneFold.style.fontSize = 10;
            tuneFold.AddToClassList("non-draggable-node-ui");
            // The window top is the negated tracker gain; without a tracker the scope shows a -60
            // dB needle and a window topped at 0 dB.
            tuneFold.Add(new GainWindowScope(
                () => audioLevelTracker != null ? audioLevelTracker.inputLevel : -60f,
                () => audioLevelTracker != null ? -audioLevelTracker.currentGain : 0f,
                () => dynamicRange.Value));
            container.Add(tuneFold);
            GeneratedNode.AddContent(container);
        }

        /// <summary>
        /// 帯域正規化値（Bass/Mid/Treble）のレベルメーター 3 段
        /// </summary>
        private VisualElement CreateBandMeters()
        {
            // Builds three rows in B, M, T order, matching the indices UpdateBandMeters writes.
            var col = new VisualElement();
            col.style.marginTop = 4;
            var labels = new[] { "B", "M", "T" };
            // 帯メーターの色（赤 / 緑 / 青）
            var fillColors = new Color[] { new Color(0.9f, 0.4f, 0.3f), new Color(0.4f, 0.9f, 0.4f), new Color(0.4f, 0.6f, 1f) };
            for (int i = 0; i < 3; i++)
            {
                var row = new VisualElement();
                row.style.flexDirection = FlexDirection.Row;
                row.style.alignItems = Align.Center;
                row.style.marginTop = 2;

                var label = new Label(labels[i]);
                label.style.width = 14;
                label.style.fontSize = 9;
                row.Add(label);

                var track = new VisualElement();
                track.style.flexGrow = 1;
                track.style.height = 6;
                track.style.backgroundColor = new Color(0.12f, 0.12f, 0.15f);
                // Hidden overflow clips the fill to the rounded track.
                track.style.overflow = Overflow.Hidden;
                track.style.borderTopLeftRadius = track.style.borderTopRightRadius = 2;
                track.style.borderBottomLeftRadius = track.style.borderBottomRightRadius = 2;

                var fill = new VisualElement();
                fill.style.height = Length.Percent(100);
                // Starts empty until the first update of UpdateBandMeters.
                fill.style.width = Length.Percent(0);
                fill.style.backgroundColor = fillColors[i];
                track.Add(fill);
                // Stored by index so the per-frame loop can resize the fill without searching the
                // tree.
                bandMeterFills[i] = fill;

                row.Add(track);
                col.Add(row);
            }
            return col;
        }

        /// <summary>
        /// レベルメーター（値をMeter風表示）と、その下に数値[0..1] の表示を返す
        /// </summary>
        private VisualElement CreateLevelMeter()
        {
            // Builds a meter with green, yellow and red zones at 70/20/10 percent, a fill clipped
            // to the current level, a white peak marker and a numeric label.
            var meterContainer = new VisualElement();
            meterContainer.style.marginTop = 8;
            meterContainer.style.marginBottom = 4;

            // メーターの背景バー
            var meterBackground = new VisualElement();
            meterBackground.style.flexDirection = FlexDirection.Row;
            meterBackground.style.height = 16;
            meterBackground.style.borderTopLeftRadius = meterBackground.style.borderTopRightRadius = 3;
            meterBackground.style.borderBottomLeftRadius = meterBackground.style.borderBottomRightRadius = 3;
            meterBackground.style.overflow = Overflow.Hidden;

            // 通常エリア
            var errorArea = new VisualElement();
            // The three background zones add up to 100% of the bar.
            errorArea.style.width = Length.Percent(70);
            errorArea.style.height = Length.Percent(100);
            errorArea.style.backgroundColor = new Color(0.15f, 0.3f, 0.15f);
            meterBackground.Add(errorArea);

            // 高レベルエリア
            var highArea = new VisualElement();
            highArea.style.width = Length.Percent(20);
            highArea.style.height = Length.Percent(100);
            highArea.style.backgroundColor = new Color(0.35f, 0.35f, 0.1f);
            meterBackground.Add(highArea);

            // クリッピングエリア
            var clipArea = new VisualElement();
            clipArea.style.width = Length.Percent(10);
            clipArea.style.height = Length.Percent(100);
            clipArea.style.backgroundColor = new Color(0.35f, 0.1f, 0.1f);
            meterBackground.Add(clipArea);

            meterContainer.Add(meterBackground);

            // 塗りつぶしを背景の上に重ねる枠
            var meterFrame = new VisualElement();
            // Absolute positioning lays the fill frame over the zone background.
            meterFrame.style.position = Position.Absolute;
            meterFrame.style.left = 0;
            meterFrame.style.top = 0;
            meterFrame.style.width = Length.Percent(100);
            meterFrame.style.height = 16;
            meterFrame.style.overflow = Overflow.Hidden;
            meterFrame.style.borderTopLeftRadius = meterFrame.style.borderTopRightRadius = 3;
            meterFrame.style.borderBottomLeftRadius = meterFrame.style.borderBottomRightRadius = 3;

            // メーターの塗りつぶし部分
            var meterFill = new VisualElement();
            meterFill.style.position = Position.Absolute;
            meterFill.style.left = 0;
            meterFill.style.top = 0;
            meterFill.style.height = Length.Percent(100);
            // Starts at zero width; the currentAudioLevel subscription resizes it.
            meterFill.style.width = Length.Percent(0);
            meterFill.style.overflow = Overflow.Hidden;

            // 通常時の色（緑）
            var normalBar = new VisualElement();
            normalBar.style.position = Position.Absolute;
            normalBar.style.left = 0;
            normalBar.style.top = 0;
            normalBar.style.width = Length.Percent(70);
            normalBar.style.height = Length.Percent(100);
            normalBar.style.backgroundColor = new Color(0.3f, 0.8f, 0.3f);
            meterFill.Add(normalBar);

            // 警告時の色（黄）
            var warningBar = new VisualElement();
            warningBar.style.position = Position.Absolute;
            warningBar.style.left = Length.Percent(70);
            warningBar.style.top = 0;
            warningBar.style.width = Length.Percent(20);
            warningBar.style.height = Length.Percent(100);
            warningBar.style.backgroundColor = new Color(0.9f, 0.8f, 0.2f);
            meterFill.Add(warningBar);

            // 危険時の色（赤）
            var dangerBar = new VisualElement();
            dangerBar.style.position = Position.Absolute;
            dangerBar.style.left = Length.Percent(90);
            dangerBar.style.top = 0;
            dangerBar.style.width = Length.Percent(10);
            dangerBar.style.height = Length.Percent(100);
            dangerBar.style.backgroundColor = new Color(0.9f, 0.2f, 0.2f);
            meterFill.Add(dangerBar);

            meterFrame.Add(meterFill);
            meterContainer.Add(meterFrame);

            // ピークレベルインジケーター
            var peakIndicator = new VisualElement();
            peakIndicator.style.position = Position.Absolute;
            peakIndicator.style.top = 0;
            peakIndicator.style.width = 2;
            peakIndicator.style.height = 16;
            peakIndicator.style.backgroundColor = Color.white;
            meterContainer.Add(peakIndicator);

            // レベルバーの更新
            currentAudioLevel.Subscribe(level =>
            {
                float normalizedLevel = Mathf.Clamp01(level);
                meterFill.style.width = Length.Percent(normalizedLevel * 100);
                // Bar sizes are relative to the fill, so they are scaled to stay aligned with the zones.
                float scale = normalizedLevel > 0f ? 1f / normalizedLevel : 0f;
                // The bars are sized relative to the fill, so they are scaled by 1/level to stay
                // on their zones. Example: at level 0.5 the fill is 50% wide, scale is 2, and the
                // green bar becomes 140% of the fill (70% of the meter); the other bars start past
                // the fill edge and are clipped. At level 0, scale is 0 and all bars collapse.
                normalBar.style.width = Length.Percent(70 * scale);
                warningBar.style.left = Length.Percent(70 * scale);
                warningBar.style.width = Length.Percent(20 * scale);
                dangerBar.style.left = Length.Percent(90 * scale);
                dangerBar.style.width = Length.Percent(10 * scale);
            }).AddTo(this);

            // ピークレベルの更新
            peakLevel.Subscribe(peak =>
            {
                float normalizedPeak = Mathf.Clamp01(peak);
                // Places the peak marker at the clamped peak value as a percentage of the meter
                // width.
                peakIndicator.style.left = Length.Percent(normalizedPeak * 100);
            }).AddTo(this);

            // レベルの数値表示
            var levelLabel = new Label();
            levelLabel.style.marginTop = 2;
            levelLabel.style.fontSize = 10;
            currentAudioLevel.Subscribe(level =>
            {
                // Updated only when the level changes, so the peak figure shown may lag until the
                // next level change.
                levelLabel.text = $"Level: {level:F3}  Peak: {peakLevel.Value:F3}";
            }).AddTo(this);
            meterContainer.Add(levelLabel);

            return meterContainer;
        }

        /// <summary>
        /// Copies live values into the record passed in; that record must be an
        /// AudioReactiveModuleData, or the cast throws InvalidCastException.
        /// </summary>
        protected override PolymorphicModuleData GetDerivedModuleData(PolymorphicModuleData md)
        {
            audioReactiveModuleData = (AudioReactiveModuleData)md;
            
            // Audio Reactive固有のデータを設定
            audioReactiveModuleData.deviceID = currentDeviceID.Value;
            // Stored as an int to match the serialized field.
            audioReactiveModuleData.filterType = (int)filterType.Value;
            audioReactiveModuleData.dynamicRange = dynamicRange.Value;
            audioReactiveModuleData.fallSpeed = fallSpeed.Value;
            audioReactiveModuleData.autoGain = autoGain.Value;
            audioReactiveModuleData.gain = gain.Value;
            // Saved from the port value, since sensitivity has no separate property.
            audioReactiveModuleData.onsetSensitivity = sensitivityInput.Value;
            audioReactiveModuleData.hitThreshold = hitThresholdValue;
            
            md = audioReactiveModuleData;

            return md;
        }

        /// <summary>
        /// Builds sliders bound both ways to their properties, plus the level meter and a peak
        /// reset button. Slider edits write the properties directly, bypassing the clamps on the
        /// input ports.
        /// </summary>
        public override VisualElement CreateControlUI()
        {
            var controlContainer = new VisualElement();

            // ダイナミックレンジ
            var dynamicRangeSlider = new Slider("DynRange", 0, 40);
            dynamicRangeSlider.value = dynamicRange.Value;
            dynamicRangeSlider.RegisterValueChangedCallback(evt =>
            {
                dynamicRange.Value = evt.newValue;
            });

            // SetValueWithoutNotify stops the slider from writing the value back and looping.
            dynamicRange.Subscribe(value =>
            {
                dynamicRangeSlider.SetValueWithoutNotify(value);
            }).AddTo(this);

            controlContainer.Add(dynamicRangeSlider);

            // フォールスピード
            var fallSpeedSlider = new Slider("Fall", 0, 1);
            fallSpeedSlider.value = fallSpeed.Value;
            fallSpeedSlider.RegisterValueChangedCallback(evt =>
            {
                fallSpeed.Value = evt.newValue;
            });

            fallSpeed.Subscribe(value =>
            {
                fallSpeedSlider.SetValueWithoutNotify(value);
            }).AddTo(this);

            controlContainer.Add(fallSpeedSlider);

            // ゲイン
            var gainSlider = new Slider("Gain", 0, 2);
            gainSlider.value = gain.Value;
            gainSlider.RegisterValueChangedCallback(evt =>
            {
                gain.Value = evt.newValue;
            });

            gain.Subscribe(value =>
            {
                gainSlider.SetValueWithoutNotify(value);
            }).AddTo(this);

            controlContainer.Add(gainSlider);

            // オーディオレベルメーター（下に数値）
            var levelMeter = CreateLevelMeter();
            // The level meter is driven by subscriptions on currentAudioLevel and peakLevel made
            // inside CreateLevelMeter.
            controlContainer.Add(levelMeter);

            // Peakリセットボタン
            var resetButton = new Button(() => { ResetPeak(); })
            {
                text = "Reset Peak"
            };
            // Only resets peakLevel; the level itself keeps updating.
            controlContainer.Add(resetButton);

            return controlContainer;
        }

        /// <summary>
        /// Removes the Lasp child object; the UniRx subscriptions are tied to this component with
        /// AddTo.
        /// </summary>
        protected override void OnModuleDestroy()
        {
            if (laspGameObject != null)
            {
                UnityEngine.Object.Destroy(laspGameObject);
            }
        }
    }
}
