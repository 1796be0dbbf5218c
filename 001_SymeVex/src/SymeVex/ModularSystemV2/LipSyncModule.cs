/*
 * Wraps a LipSyncAnalyzer as a graph node. The node fingerprints the audio files in a chosen
 * folder and then matches live microphone input against that database, reporting track, position,
 * speed, confidence and profile. SetupEvent builds the analyzer and forwards its reactive state
 * into this module's ReactiveProperties, which drive the output ports, the status text and every
 * UI label. TryLoadModuleData fills the properties from saved data and GetDerivedModuleData copies
 * them back. InitCustomUI builds a compact node panel and CreateControlUI a wider panel over the
 * same shared state.
 */
using System.Collections.Generic;
using System.IO;
using Crosstales.Common.Util;
using Crosstales.FB;
using Cysharp.Threading.Tasks;
using Lasp;
using SymeVex.Audio.LipSync;
using SymeVex.Content;
using SymeVex.UIToolkit;
using UniRx;
using UnityEngine;
using UnityEngine.UIElements;
using Object = UnityEngine.Object;

namespace SymeVex.ModularSystemV2
{
    [NodeCategory("Audio", "LipSync", "LipSync", order: 1)]
    public class LipSyncModule : Module
    {
        /// <summary>
        /// Persisted settings. deviceID, analyzeFolderPath and matchProfileId are copied from the
        /// reactive properties on save, while the control-panel sliders write captureWindow and
        /// matchInterval directly.
        /// </summary>
        [System.Serializable]
        public class LipSyncModuleData : PolymorphicModuleData
        {
            /// <summary>
            /// Empty means no device was saved; SetupEvent forces a device notification only when
            /// this is non-empty.
            /// </summary>
            public string deviceID = "";
            [PackageDependency(PackageDependencyKind.Folder)]
            public string analyzeFolderPath = "";
            /// <summary>
            /// Seconds of input per match attempt. The slider limits it to 2–10, but loaded values
            /// reach the analyzer as stored.
            /// </summary>
            public float captureWindow = 5f;
            /// <summary>
            /// Seconds between match attempts; the slider range is 0.5–5.
            /// </summary>
            public float matchInterval = 2f;
            /// <summary>
            /// Holds a profile ID rather than a file path, so it is kept out of package
            /// dependencies; empty selects the Auto entry.
            /// </summary>
            [NotPackageDependency("LipSync プロファイルの ID で、ファイルは指さない")]
            public string matchProfileId = "";
        }

        /// <summary>
        /// Current typed data. TryLoadModuleData also assigns it to the base moduleData, so both
        /// refer to one object.
        /// </summary>
        [SerializeField] private LipSyncModuleData lipSyncModuleData;

        /// <summary>
        /// Created in SetupEvent and disposed in OnModuleDestroy. It is null before setup, which is
        /// why TryLoadModuleData and the level meter check it.
        /// </summary>
        private LipSyncAnalyzer _analyzer;

        /// <summary>
        /// Selected input device ID; the Options string matches the name of the DeviceOptions
        /// method below.
        /// </summary>
        [Endpoint("device", "Mic", Options = "DeviceOptions")]
        public ReactiveProperty<string> currentDeviceID = new ReactiveProperty<string>("");

        /// <summary>
        /// Folder to analyze, set by the text field or the folder picker and saved on
        /// serialization; unlike its neighbours it carries no Endpoint attribute.
        /// </summary>
        public ReactiveProperty<string> analyzeFolderPath = new ReactiveProperty<string>("");

        /// <summary>
        /// Requested profile, where empty means Auto; a subscription in SetupEvent pushes each
        /// change into the analyzer.
        /// </summary>
        [Endpoint("profile", "Profile", Options = "ProfileOptions")]
        public ReactiveProperty<string> matchProfileId = new ReactiveProperty<string>("");

        /// <summary>
        /// These mirror analyzer state and change only through the forwarding subscriptions in
        /// SetupEvent, so UI code binds to module properties rather than to the analyzer.
        /// </summary>
        public ReactiveProperty<bool> isListening = new ReactiveProperty<bool>(false);
        public ReactiveProperty<bool> isAnalyzing = new ReactiveProperty<bool>(false);
        public ReactiveProperty<bool> isDbLoading = new ReactiveProperty<bool>(false);
        public ReactiveProperty<float> analysisProgress = new ReactiveProperty<float>(0f);
        /// <summary>
        /// Written both by the forward of the analyzer's AnalysisStatus and by the combined status
        /// expression in SetupEvent, so whichever notifies last is shown.
        /// </summary>
        public ReactiveProperty<string> statusText = new ReactiveProperty<string>("Idle");
        public ReactiveProperty<string> matchedTrackPath = new ReactiveProperty<string>("");
        /// <summary>
        /// Position in seconds within the matched track; it feeds both the Pos and the Norm
        /// outputs.
        /// </summary>
        public ReactiveProperty<float> matchedPosition = new ReactiveProperty<float>(0f);
        /// <summary>
        /// Starts at 1 so the Speed output reads normal playback before any match.
        /// </summary>
        public ReactiveProperty<float> matchedSpeed = new ReactiveProperty<float>(1f);
        public ReactiveProperty<float> matchedConfidence = new ReactiveProperty<float>(0f);
        public ReactiveProperty<bool> isMatched = new ReactiveProperty<bool>(false);
        /// <summary>
        /// Profile the analyzer reports for the current match, as distinct from matchProfileId, the
        /// profile requested.
        /// </summary>
        public ReactiveProperty<string> matchedProfileId = new ReactiveProperty<string>("");

        /// <summary>
        /// Output ports receive values only from the reactive-property subscriptions in SetupEvent.
        /// </summary>
        [OutputPort("Track", "Track Path")]
        public StringOutput trackPathOutput = new StringOutput();
        [OutputPort("Pos", "Position")]
        [FormerPortID("Position (sec)")]
        public FloatOutput positionOutput = new FloatOutput();
        /// <summary>
        /// Position divided by the matched track's duration and clamped to 0–1. Nothing is emitted
        /// when no duration is available.
        /// </summary>
        [OutputPort("Norm", "NormalizedPosition")]
        [FormerPortID("Position (0-1)")]
        public FloatOutput normalizedPosOutput = new FloatOutput();
        [OutputPort("Speed", "Playback Speed")]
        public FloatOutput speedOutput = new FloatOutput();
        [OutputPort("Conf", "Confidence")]
        public FloatOutput confidenceOutput = new FloatOutput();
        [OutputPort("Match", "Is Matched")]
        public BoolOutput matchedOutput = new BoolOutput();
        [OutputPort("Prof", "Profile ID")]
        public StringOutput profileOutput = new StringOutput();

        /// <summary>
        /// Parallel lists: index i of _deviceIDs and _deviceNames describes the same input device.
        /// RefreshDeviceList rebuilds both together.
        /// </summary>
        private List<string> _deviceIDs = new List<string>();
        private List<string> _deviceNames = new List<string>();

        /// <summary>
        /// Static parallel lists shared by all instances. Index 0 is the empty Auto ID, followed by
        /// each preset in PresetList order.
        /// </summary>
        private static readonly List<string> _profileIds = new List<string>();
        private static readonly List<string> _profileNames = new List<string>();

        /// <summary>
        /// Runs once for the type before first use, so the profile lists are filled before any
        /// dropdown or ProfileOptions call reads them.
        /// </summary>
        static LipSyncModule()
        {
            _profileIds.Add(""); // Auto
            _profileNames.Add("Auto");
            foreach (var p in FingerprintProfile.PresetList)
            {
                _profileIds.Add(p.Id);
                _profileNames.Add(p.Name);
            }
        }

        /// <summary>
        /// Creates fresh data for a new node, with fields at their declared defaults: a 5 s window,
        /// a 2 s interval and empty IDs.
        /// </summary>
        protected override PolymorphicModuleData OnInitializeDerivedModuleData(string id)
        {
            lipSyncModuleData = new LipSyncModuleData();
            lipSyncModuleData.moduleType = ModuleType.Normal;
            lipSyncModuleData.moduleID = id;
            return lipSyncModuleData;
        }

        /// <summary>
        /// Returns false and leaves state untouched when the JSON does not cast to
        /// LipSyncModuleData; null strings become empty.
        /// </summary>
        protected override bool TryLoadModuleData(PolymorphicModuleData baseData, string rawJson)
        {
            if (PolymorphicModuleData.TryCast(baseData, rawJson, out LipSyncModuleData data))
            {
                lipSyncModuleData = data;
                currentDeviceID.Value = data.deviceID ?? "";
                analyzeFolderPath.Value = data.analyzeFolderPath ?? "";
                matchProfileId.Value = data.matchProfileId ?? "";

                // On the first load the analyzer may not exist yet; SetupEvent then reads these
                // values from lipSyncModuleData instead.
                if (_analyzer != null)
                {
                    _analyzer.CaptureWindowSeconds = data.captureWindow;
                    _analyzer.MatchIntervalSeconds = data.matchInterval;
                }

                // Keeps the base moduleData and this typed field pointing at the same object, so
                // later saves edit what was loaded.
                moduleData = lipSyncModuleData;
                return true;
            }
            return false;
        }

        /// <summary>
        /// Wires the data flow from analyzer properties to module properties, then to output ports
        /// and status. It then selects the saved device and starts loading the fingerprint database
        /// in the background.
        /// </summary>
        protected override void SetupEvent()
        {
            // Initial values come from lipSyncModuleData. If a load happens afterwards,
            // TryLoadModuleData pushes window and interval, and the matchProfileId subscription
            // pushes the profile.
            _analyzer = new LipSyncAnalyzer();
            _analyzer.CaptureWindowSeconds = lipSyncModuleData.captureWindow;
            _analyzer.MatchIntervalSeconds = lipSyncModuleData.matchInterval;
            _analyzer.MatchProfileId = lipSyncModuleData.matchProfileId;

            // Bind ReactiveProperties
            matchProfileId.Subscribe(v => _analyzer.MatchProfileId = v).AddTo(this);
            // Each analyzer property is forwarded one-to-one. AddTo(this) ties each subscription
            // to this component's lifetime.
            _analyzer.MatchedTrackPath.Subscribe(v => matchedTrackPath.Value = v).AddTo(this);
            _analyzer.MatchedPosition.Subscribe(v => matchedPosition.Value = v).AddTo(this);
            _analyzer.MatchedSpeed.Subscribe(v => matchedSpeed.Value = v).AddTo(this);
            _analyzer.MatchedConfidence.Subscribe(v => matchedConfidence.Value = v).AddTo(this);
            _analyzer.IsMatched.Subscribe(v => isMatched.Value = v).AddTo(this);
            _analyzer.IsListening.Subscribe(v => isListening.Value = v).AddTo(this);
            _analyzer.IsAnalyzing.Subscribe(v => isAnalyzing.Value = v).AddTo(this);
            _analyzer.AnalysisProgress.Subscribe(v => analysisProgress.Value = v).AddTo(this);
            // The combined status expression further down subscribes later, so during setup its
            // text replaces the one set here.
            _analyzer.AnalysisStatus.Subscribe(v => statusText.Value = v).AddTo(this);
            _analyzer.MatchedProfileId.Subscribe(v => matchedProfileId.Value = v).AddTo(this);
            _analyzer.IsDbLoading.Subscribe(v => isDbLoading.Value = v).AddTo(this);

            // Output port updates via ReactiveProperty subscriptions
            matchedTrackPath.Subscribe(v => trackPathOutput.OnNext(v)).AddTo(this);
            // Emits the raw seconds first, then the normalized value. The track lookup scans every
            // track for a path match on each update; for example, 30 s into a 120 s track gives
            // 0.25, and 130 s clamps to 1.
            matchedPosition.Subscribe(v =>
            {
                positionOutput.OnNext(v);
                // Normalized position
                if (_analyzer?.Database != null && !string.IsNullOrEmpty(matchedTrackPath.Value))
                {
                    var tracks = _analyzer.Database.GetAllTracks();
                    var match = System.Linq.Enumerable.FirstOrDefault(tracks, t => t.FilePath == matchedTrackPath.Value);
                    // Only a positive duration produces a normalized value, which avoids dividing
                    // by zero.
                    if (match.DurationSeconds > 0f)
                    {
                        float norm = Mathf.Clamp01(v / match.DurationSeconds);
                        normalizedPosOutput.OnNext(norm);
                    }
                }
            }).AddTo(this);
            matchedSpeed.Subscribe(v => speedOutput.OnNext(v)).AddTo(this);
            matchedConfidence.Subscribe(v => confidenceOutput.OnNext(v)).AddTo(this);
            isMatched.Subscribe(v => matchedOutput.OnNext(v)).AddTo(this);
            matchedProfileId.Subscribe(v => profileOutput.OnNext(v)).AddTo(this);

            // Status text updates
            isListening.CombineLatest(isMatched, isAnalyzing, matchedProfileId, isDbLoading, (listening, matched, analyzing, profId, dbLoading) =>
            {
                // Priority runs from DB loading, to analysis (showing the analyzer's own text), to
                // idle with the track count, to matched, to listening. For example, a match on
                // /a/song.wav with profile x gives "Matched: song [x]".
                if (dbLoading) return "Loading fingerprint DB...";
                if (analyzing) return _analyzer.AnalysisStatus.Value;
                // Reads Database without a null check, and this runs as soon as the subscription
                // is made, so the analyzer's Database must already exist here.
                if (!listening) return $"Idle ({_analyzer.Database.TrackCount} tracks in DB)";
                if (matched)
                {
                    var profDisp = string.IsNullOrEmpty(profId) ? "" : $" [{profId}]";
                    return $"Matched: {Path.GetFileNameWithoutExtension(matchedTrackPath.Value)}{profDisp}";
                }
                return "Listening...";
            }).Subscribe(s => statusText.Value = s).AddTo(this);

            // Device list
            RefreshDeviceList();
            // SetValueAndForceNotify raises a notification even when TryLoadModuleData already
            // stored the same ID, which a plain assignment would not.
            if (!string.IsNullOrEmpty(lipSyncModuleData.deviceID))
            {
                currentDeviceID.SetValueAndForceNotify(lipSyncModuleData.deviceID);
            }

            // Load DB
            _analyzer.LoadDatabaseAsync().Forget();
        }

        /// <summary>
        /// Rebuilds both device lists from AudioSystem.InputDevices in the same order, keeping them
        /// aligned. It runs before every options query and dropdown refresh, so newly attached
        /// devices appear.
        /// </summary>
        private void RefreshDeviceList()
        {
            _deviceIDs.Clear();
            _deviceNames.Clear();
            foreach (var d in AudioSystem.InputDevices)
            {
                _deviceIDs.Add(d.ID);
                _deviceNames.Add(d.Name);
            }
        }

        /// <summary>
        /// Device endpoint choices as ID/name pairs; each call rescans the devices first.
        /// </summary>
        private List<ControlOption> DeviceOptions()
        {
            RefreshDeviceList();
            var opts = new List<ControlOption>();
            for (int i = 0; i < _deviceIDs.Count; i++)
            {
                opts.Add(new ControlOption(_deviceIDs[i], _deviceNames[i]));
            }
            return opts;
        }

        /// <summary>
        /// Profile endpoint choices with Auto first. It reads the static lists and does not rescan
        /// anything.
        /// </summary>
        private List<ControlOption> ProfileOptions()
        {
            var opts = new List<ControlOption>();
            for (int i = 0; i < _profileIds.Count; i++)
            {
                opts.Add(new ControlOption(_profileIds[i], _profileNames[i]));
            }
            return opts;
        }

        // --- UI Helpers ---

        private void RefreshDeviceDropdown(DropdownField dropdown)
        {
            // With no devices the only choice is "No Device". If the saved ID is missing from the
            // scan, the first choice is shown without changing currentDeviceID.
            RefreshDeviceList();
            dropdown.choices = _deviceNames.Count > 0 ? new List<string>(_deviceNames) : new List<string>{ "No Device" };
            int idx = _deviceIDs.IndexOf(currentDeviceID.Value);
            dropdown.SetValueWithoutNotify(idx >= 0 ? _deviceNames[idx] : dropdown.choices[0]);
        }

        /// <summary>
        /// Builds a device dropdown kept in sync both ways with currentDeviceID, plus a rescan
        /// button. The compact flag selects node styling; otherwise the wide styling is used.
        /// </summary>
        private VisualElement CreateDeviceRow(string label, float labelWidth, bool compact)
        {
            var row = new VisualElement { style = { flexDirection = FlexDirection.Row, alignItems = Align.Center } };
            var dropdown = new DropdownField(label, new List<string> { "No Device" }, 0);
            dropdown.RegisterValueChangedCallback(evt =>
            {
                // Maps the chosen name back to an ID by position. With duplicate device names the
                // first ID wins, and "No Device" matches nothing, so the ID stays unchanged.
                int idx = _deviceNames.IndexOf(evt.newValue);
                if (idx >= 0) currentDeviceID.Value = _deviceIDs[idx];
            });
            // SetValueWithoutNotify stops this update from re-entering the change callback above.
            // An ID not found in the last scan leaves the dropdown as it is.
            currentDeviceID.Subscribe(v =>
            {
                int idx = _deviceIDs.IndexOf(v);
                if (idx >= 0) dropdown.SetValueWithoutNotify(_deviceNames[idx]);
            }).AddTo(this);
            if (compact) StyleDropdownCompact(dropdown, labelWidth); else StyleDropdownWide(dropdown, labelWidth);
            // Fills the real choices now, since the dropdown was created with only the placeholder
            // entry.
            RefreshDeviceDropdown(dropdown);
            row.Add(dropdown);
            var refreshBtn = new Button(() => RefreshDeviceDropdown(dropdown)) { text = "⟳", tooltip = "Rescan input devices" };
            refreshBtn.style.width = compact ? 22 : 26; refreshBtn.style.marginLeft = 2;
            row.Add(refreshBtn);
            return row;
        }

        /// <summary>
        /// True from opening the folder picker until its completion callback runs. It stops
        /// handlers from stacking and lets OnModuleDestroy detach a pending one.
        /// </summary>
        private bool _folderPickerOpen;

        private void BrowseAnalyzeFolder()
        {
            if (_folderPickerOpen) return;
            _folderPickerOpen = true;
            // The handler is attached before the picker opens, so it is in place whenever
            // completion is raised.
            Singleton<FileBrowser>.Instance.OnOpenFoldersComplete += OnAnalyzeFolderPicked;
            Singleton<FileBrowser>.Instance.OpenSingleFolderAsync("Select folder with audio/video files", "");
        }

        /// <summary>
        /// Detaches itself first so each browse gets one callback, then clears the flag. The path
        /// comes from CurrentOpenSingleFolder rather than the singleFolder argument; a cancelled
        /// pick or an empty path leaves analyzeFolderPath unchanged.
        /// </summary>
        private void OnAnalyzeFolderPicked(bool selected, string singleFolder, string[] folders)
        {
            Singleton<FileBrowser>.Instance.OnOpenFoldersComplete -= OnAnalyzeFolderPicked;
            _folderPickerOpen = false;
            var path = Singleton<FileBrowser>.Instance.CurrentOpenSingleFolder;
            if (selected && !string.IsNullOrEmpty(path)) analyzeFolderPath.Value = path;
        }

        /// <summary>
        /// Requires a folder. The analysis runs without being awaited and reports back through
        /// isAnalyzing, analysisProgress and AnalysisStatus.
        /// </summary>
        private void StartAnalysis()
        {
            if (string.IsNullOrEmpty(analyzeFolderPath.Value)) { statusText.Value = "Please select a folder first."; return; }
            _analyzer.AnalyzeFolder(analyzeFolderPath.Value).Forget();
        }

        /// <summary>
        /// Stopping is always allowed. Starting is refused while the DB is loading or holds zero
        /// tracks, with the reason written to statusText, and the device ID is passed as it stands,
        /// even when empty.
        /// </summary>
        private void ToggleListening()
        {
            if (isListening.Value) { _analyzer.StopListening(); return; }
            if (isDbLoading.Value) { statusText.Value = "Fingerprint DB is still loading..."; return; }
            if (_analyzer.Database.TrackCount == 0) { statusText.Value = "No tracks in DB. Analyze files first."; return; }
            _analyzer.StartListening(gameObject, currentDeviceID.Value);
        }

        /// <summary>
        /// The meter polls InputLevel through a delegate over a 0–1 range and reads 0 while no
        /// analyzer exists.
        /// </summary>
        private VisualElement CreateInputLevelMeter()
        {
            var row = new VisualElement { style = { flexDirection = FlexDirection.Row, alignItems = Align.Center, marginTop = 2 } };
            var label = new Label("In") { style = { fontSize = 9, width = 16, color = new Color(0.6f, 0.6f, 0.6f) } };
            row.Add(label);
            var meter = ModuleUIHelper.CreateMiniValueBar(() => _analyzer?.InputLevel ?? 0f, 0, 1);
            meter.style.flexGrow = 1;
            row.Add(meter);
            return row;
        }

        /// <summary>
        /// Narrow styling for the node panel: a fixed label width plus no-wrap ellipsis on the
        /// selected text so long names fit. The class queries return null if the element tree
        /// differs, hence the checks.
        /// </summary>
        private static void StyleDropdownCompact(DropdownField dropdown, float labelWidth = 50f)
        {
            dropdown.style.flexGrow = 1;
            dropdown.style.marginTop = 2;
            dropdown.style.marginBottom = 2;
            var lbl = dropdown.labelElement;
            lbl.style.minWidth = labelWidth;
            lbl.style.maxWidth = labelWidth;
            lbl.style.fontSize = 10;
            lbl.style.overflow = Overflow.Hidden;
            var input = dropdown.Q(null, "unity-popup-field__input");
            if (input != null)
            {
                input.style.flexGrow = 1;
                input.style.minWidth = 0;
                input.style.overflow = Overflow.Hidden;
            }
            var text = dropdown.Q<TextElement>(null, "unity-text-element");
            if (text != null)
            {
                text.style.overflow = Overflow.Hidden;
                text.style.textOverflow = TextOverflow.Ellipsis;
                text.style.whiteSpace = WhiteSpace.NoWrap;
            }
        }

        /// <summary>
        /// Wider variant for the control panel, with a fixed label width and a stretching input but
        /// no font or truncation changes.
        /// </summary>
        private static void StyleDropdownWide(DropdownField dropdown, float labelWidth = 110f)
        {
            dropdown.style.flexGrow = 1;
            dropdown.style.marginTop = 4;
            dropdown.style.marginBottom = 4;
            var lbl = dropdown.labelElement;
            lbl.style.minWidth = labelWidth;
            lbl.style.maxWidth = labelWidth;
            var input = dropdown.Q(null, "unity-popup-field__input");
            if (input != null)
            {
                input.style.flexGrow = 1;
                input.style.minWidth = 0;
            }
        }

        /// <summary>
        /// Dropdown over the static profile lists, bound both ways to matchProfileId. Choosing Auto
        /// stores the empty ID.
        /// </summary>
        private DropdownField CreateProfileDropdown(string label)
        {
            var dropdown = new DropdownField(label, new List<string>(_profileNames), 0);
            int idx = _profileIds.IndexOf(matchProfileId.Value);
            if (idx >= 0) dropdown.SetValueWithoutNotify(_profileNames[idx]);
            dropdown.RegisterValueChangedCallback(evt =>
            {
                int i = _profileNames.IndexOf(evt.newValue);
                if (i >= 0) matchProfileId.Value = _profileIds[i];
            });
            matchProfileId.Subscribe(v =>
            {
                int i = _profileIds.IndexOf(v);
                if (i >= 0) dropdown.SetValueWithoutNotify(_profileNames[i]);
            }).AddTo(this);
            return dropdown;
        }

        /// <summary>
        /// An empty ID shows "--", and an ID that FingerprintProfile.Get does not resolve is shown
        /// as the raw ID.
        /// </summary>
        private static string GetProfileDisplayName(string profileId)
        {
            if (string.IsNullOrEmpty(profileId)) return "--";
            var p = FingerprintProfile.Get(profileId);
            return p != null ? p.Name : profileId;
        }

        // --- NodeUI ---

        public override void InitCustomUI()
        {
            // Builds the compact in-node panel at 280 px wide. Its controls bind to the same
            // reactive properties as the control panel, so both views stay in step.
            var root = new VisualElement();
            root.style.flexDirection = FlexDirection.Column;
            root.style.width = 280;
            root.AddToClassList("non-draggable-node-ui");

            var deviceRow = CreateDeviceRow("Mic", 36f, true);
            root.Add(deviceRow);
            // Registers the row as the visual anchor of the "device" endpoint declared on
            // currentDeviceID.
            ControlEndpointAnchors.Register(this, "device", deviceRow);

            // Profile dropdown
            var profileDropdown = CreateProfileDropdown("Profile");
            StyleDropdownCompact(profileDropdown, 50f);
            root.Add(profileDropdown);
            ControlEndpointAnchors.Register(this, "profile", profileDropdown);

            // Analyze folder
            var folderRow = new VisualElement { style = { flexDirection = FlexDirection.Row, alignItems = Align.Center, marginTop = 4 } };
            var folderLabel = new Label("Folder");
            folderLabel.style.width = 36; folderLabel.style.fontSize = 10;
            folderRow.Add(folderLabel);
            var folderField = new TextField();
            folderField.style.flexGrow = 1; folderField.style.marginLeft = 4;
            // Typed edits write the path directly. Picker results arrive through the subscription
            // below without re-triggering this callback.
            folderField.value = analyzeFolderPath.Value;
            folderField.RegisterValueChangedCallback(evt => analyzeFolderPath.Value = evt.newValue);
            analyzeFolderPath.Subscribe(v => folderField.SetValueWithoutNotify(v)).AddTo(this);
            folderRow.Add(folderField);
            var browseFolderBtn = new Button(BrowseAnalyzeFolder) { text = "…", tooltip = "Browse for folder" };
            browseFolderBtn.style.width = 24; browseFolderBtn.style.marginLeft = 2;
            folderRow.Add(browseFolderBtn);
            root.Add(folderRow);

            // Analyze button + progress
            var analyzeRow = new VisualElement { style = { flexDirection = FlexDirection.Row, alignItems = Align.Center, marginTop = 4 } };
            var analyzeButton = new Button(StartAnalysis) { text = "Analyze" };
            analyzeButton.style.width = 70; analyzeButton.style.height = 22;
            // Analyze stays disabled while an analysis runs, so a second one cannot be started
            // from this button.
            isAnalyzing.Subscribe(v => analyzeButton.SetEnabled(!v)).AddTo(this);
            analyzeRow.Add(analyzeButton);

            var progressOuter = new VisualElement();
            progressOuter.style.flexGrow = 1; progressOuter.style.height = 16; progressOuter.style.marginLeft = 4;
            progressOuter.style.backgroundColor = new Color(0.15f, 0.15f, 0.15f);
            progressOuter.style.borderTopLeftRadius = 3; progressOuter.style.borderTopRightRadius = 3;
            progressOuter.style.borderBottomLeftRadius = 3; progressOuter.style.borderBottomRightRadius = 3;
            progressOuter.style.overflow = Overflow.Hidden;
            var progressFill = new VisualElement();
            progressFill.style.height = Length.Percent(100);
            progressFill.style.width = Length.Percent(0);
            progressFill.style.backgroundColor = new Color(0.3f, 0.7f, 1f);
            progressOuter.Add(progressFill);
            // Progress is expected in 0–1; for example, 0.42 sets the fill to 42%.
            analysisProgress.Subscribe(p => progressFill.style.width = Length.Percent(p * 100)).AddTo(this);
            analyzeRow.Add(progressOuter);
            root.Add(analyzeRow);

            // Listen button
            var listenButton = new Button(ToggleListening);
            listenButton.style.marginTop = 4; listenButton.style.height = 28;
            // A local function so the initial state and later updates share one styling path.
            void UpdateListenButton(bool listening)
            {
                if (listening) { listenButton.text = "■ Stop Listening"; listenButton.style.backgroundColor = new Color(0.8f, 0.2f, 0.2f, 0.8f); listenButton.style.color = Color.white; }
                else { listenButton.text = "● Start Listening"; listenButton.style.backgroundColor = new Color(0.2f, 0.6f, 0.2f, 0.8f); listenButton.style.color = Color.white; }
            }
            UpdateListenButton(false);
            isListening.Subscribe(listening => UpdateListenButton(listening)).AddTo(this);
            root.Add(listenButton);

            // Input level meter
            root.Add(CreateInputLevelMeter());

            // Status row
            var statusRow = new VisualElement { style = { flexDirection = FlexDirection.Row, marginTop = 4 } };
            var statusDot = new VisualElement();
            statusDot.style.width = 8; statusDot.style.height = 8;
            statusDot.style.borderTopLeftRadius = statusDot.style.borderTopRightRadius =
            statusDot.style.borderBottomLeftRadius = statusDot.style.borderBottomRightRadius = 4;
            statusDot.style.marginTop = 3; statusDot.style.marginRight = 4; statusDot.style.flexShrink = 0;
            // Dot colour priority: blue while loading or analyzing, green when matched, amber when
            // only listening, translucent grey when idle.
            isDbLoading.CombineLatest(isAnalyzing, isListening, isMatched, (dbLoading, analyzing, listening, matched) =>
                dbLoading || analyzing ? new Color(0.3f, 0.7f, 1f)
                : matched ? new Color(0.2f, 0.9f, 0.3f)
                : listening ? new Color(1f, 0.8f, 0.2f) : new Color(0.5f, 0.5f, 0.5f, 0.5f)
            ).Subscribe(c => statusDot.style.backgroundColor = c).AddTo(this);
            statusRow.Add(statusDot);

            var statusLabel = new Label();
            statusLabel.style.fontSize = 10; statusLabel.style.whiteSpace = WhiteSpace.Normal; statusLabel.style.flexGrow = 1;
            statusText.Subscribe(s => statusLabel.text = s).AddTo(this);
            statusRow.Add(statusLabel);
            root.Add(statusRow);

            // Match info
            var matchInfoContainer = new VisualElement();
            matchInfoContainer.style.marginTop = 4; matchInfoContainer.style.paddingTop = 4;
            matchInfoContainer.style.borderTopWidth = 1; matchInfoContainer.style.borderTopColor = new Color(0.3f, 0.3f, 0.3f);

            var matchInfoLabel = new Label();
            matchInfoLabel.style.fontSize = 10;
            matchInfoLabel.style.whiteSpace = WhiteSpace.Normal;
            // Empty when not matched. For example, pos 75.3, speed 1.02 and conf 0.87 give "Pos:
            // 1:15.3  Spd: 1.02x  Conf: 87%", with the percent format following the current
            // culture.
            isMatched.CombineLatest(matchedPosition, matchedSpeed, matchedConfidence, matchedProfileId, (matched, pos, speed, conf, profId) =>
            {
                if (!matched) return "";
                int m = (int)(pos / 60f);
                float s = pos % 60f;
                var profDisp = string.IsNullOrEmpty(profId) ? "" : $" [{GetProfileDisplayName(profId)}]";
                return $"Pos: {m}:{s:00.0}  Spd: {speed:F2}x  Conf: {conf:P0}{profDisp}";
            }).Subscribe(s => matchInfoLabel.text = s).AddTo(this);
            matchInfoContainer.Add(matchInfoLabel);

            // DB info
            var dbInfoLabel = new Label();
            dbInfoLabel.style.fontSize = 9;
            dbInfoLabel.style.color = new Color(0.5f, 0.5f, 0.5f);
            dbInfoLabel.text = $"DB: {_analyzer?.Database.TrackCount ?? 0} tracks";
            // Shows the fuller summary once neither analysis nor DB loading is running. Because
            // ReactiveProperty emits on subscribe, this also fires at once when already idle.
            isAnalyzing.CombineLatest(isDbLoading, (analyzing, loading) => analyzing || loading)
                .Where(busy => !busy)
                .Subscribe(_ =>
                {
                    if (_analyzer?.Database == null) return;
                    dbInfoLabel.text = $"DB: {_analyzer.Database.TrackCount} tracks, {_analyzer.Database.ProfileCount} prof, {_analyzer.Database.TotalHashes} hashes";
                }).AddTo(this);
            matchInfoContainer.Add(dbInfoLabel);
            root.Add(matchInfoContainer);

            GeneratedNode.AddContent(root);
        }

        /// <summary>
        /// Builds and returns the wider control panel, which adds the capture and interval sliders
        /// and an analyzed-track list. Each call adds new subscriptions tied to this component's
        /// lifetime.
        /// </summary>
        public override UnityEngine.UIElements.VisualElement CreateControlUI()
        {
            var root = new VisualElement();
            root.style.flexDirection = FlexDirection.Column;
            root.style.minWidth = 380;

            // Device selection (wide)
            root.Add(CreateDeviceRow("Microphone", 100, false));

            // Match Profile dropdown (wide)
            var profileDropdown = CreateProfileDropdown("Match Profile");
            StyleDropdownWide(profileDropdown, 100f);
            root.Add(profileDropdown);

            // Analyze folder selection
            var folderRow = new VisualElement();
            folderRow.style.flexDirection = FlexDirection.Row;
            folderRow.style.alignItems = Align.Center;
            folderRow.style.marginTop = 4;
            folderRow.style.marginBottom = 4;
            var folderField = new TextField("Analyze Folder");
            folderField.style.flexGrow = 1;
            folderField.value = analyzeFolderPath.Value;
            folderField.RegisterValueChangedCallback(evt => analyzeFolderPath.Value = evt.newValue);
            analyzeFolderPath.Subscribe(v => folderField.SetValueWithoutNotify(v)).AddTo(this);
            folderField.labelElement.style.minWidth = 100;
            folderField.labelElement.style.maxWidth = 100;
            // Stretches the inner text input so the field fills the row next to Browse.
            var folderInput = folderField.Q(null, "unity-base-text-field__input");
            if (folderInput != null)
                folderInput.style.flexGrow = 1;
            folderRow.Add(folderField);
            var browseFolderBtn = new Button(BrowseAnalyzeFolder) { text = "Browse..." };
            browseFolderBtn.style.marginLeft = 4;
            folderRow.Add(browseFolderBtn);
            root.Add(folderRow);

            // Capture Window
            var captureSlider = new Slider("Capture (s)", 2, 10);
            // Slider edits write both the saved data and the live analyzer. They bypass
            // GetDerivedModuleData and take effect at once.
            captureSlider.value = lipSyncModuleData.captureWindow;
            captureSlider.showInputField = true;
            captureSlider.labelElement.style.minWidth = 100;
            captureSlider.labelElement.style.maxWidth = 100;
            captureSlider.RegisterValueChangedCallback(evt =>
            {
                lipSyncModuleData.captureWindow = evt.newValue;
                _analyzer.CaptureWindowSeconds = evt.newValue;
            });
            root.Add(captureSlider);

            // Match Interval
            var intervalSlider = new Slider("Interval (s)", 0.5f, 5);
            // Same dual write as the capture slider, over 0.5–5 s.
            intervalSlider.value = lipSyncModuleData.matchInterval;
            intervalSlider.showInputField = true;
            intervalSlider.labelElement.style.minWidth = 100;
            intervalSlider.labelElement.style.maxWidth = 100;
            intervalSlider.RegisterValueChangedCallback(evt =>
            {
                lipSyncModuleData.matchInterval = evt.newValue;
                _analyzer.MatchIntervalSeconds = evt.newValue;
            });
            root.Add(intervalSlider);

            // Buttons
            var buttonRow = new VisualElement();
            buttonRow.style.flexDirection = FlexDirection.Row;
            buttonRow.style.marginTop = 8;

            var analyzeBtn = new Button(StartAnalysis) { text = "Analyze Folder" };
            analyzeBtn.style.flexGrow = 1;
            analyzeBtn.style.height = 30;
            isAnalyzing.Subscribe(v => analyzeBtn.SetEnabled(!v)).AddTo(this);
            buttonRow.Add(analyzeBtn);

            // Uses shorter labels than the node panel's listen button with the same colours; the
            // text colour is not set here.
            var listenBtn = new Button(ToggleListening);
            listenBtn.style.flexGrow = 1;
            listenBtn.style.height = 30;
            listenBtn.style.marginLeft = 4;
            isListening.Subscribe(v =>
            {
                if (v) { listenBtn.text = "■ Stop"; listenBtn.style.backgroundColor = new Color(0.8f, 0.2f, 0.2f, 0.8f); }
                else { listenBtn.text = "● Listen"; listenBtn.style.backgroundColor = new Color(0.2f, 0.6f, 0.2f, 0.8f); }
            }).AddTo(this);
            buttonRow.Add(listenBtn);

            root.Add(buttonRow);

            // Input level meter
            root.Add(CreateInputLevelMeter());

            // Progress
            var progressOuter = new VisualElement();
            progressOuter.style.height = 20;
            progressOuter.style.marginTop = 8;
            progressOuter.style.backgroundColor = new Color(0.15f, 0.15f, 0.15f);
            progressOuter.style.borderTopLeftRadius = 4;
            progressOuter.style.borderTopRightRadius = 4;
            progressOuter.style.borderBottomLeftRadius = 4;
            progressOuter.style.borderBottomRightRadius = 4;
            progressOuter.style.overflow = Overflow.Hidden;

            var progressFill = new VisualElement();
            progressFill.style.height = Length.Percent(100);
            progressFill.style.width = Length.Percent(0);
            progressFill.style.backgroundColor = new Color(0.3f, 0.7f, 1f);
            progressOuter.Add(progressFill);

            // Absolutely positioned over the whole bar so statusText appears on top of the fill.
            var progressLabel = new Label();
            progressLabel.style.position = Position.Absolute;
            progressLabel.style.left = 0;
            progressLabel.style.top = 0;
            progressLabel.style.width = Length.Percent(100);
            progressLabel.style.height = Length.Percent(100);
            progressLabel.style.unityTextAlign = TextAnchor.MiddleCenter;
            progressLabel.style.fontSize = 11;
            progressOuter.Add(progressLabel);

            analysisProgress.Subscribe(p => progressFill.style.width = Length.Percent(p * 100)).AddTo(this);
            statusText.Subscribe(s => progressLabel.text = s).AddTo(this);

            root.Add(progressOuter);

            // Match status
            var matchStatusContainer = new VisualElement();
            matchStatusContainer.style.marginTop = 12;
            matchStatusContainer.style.paddingTop = 8;
            matchStatusContainer.style.paddingBottom = 8;
            matchStatusContainer.style.paddingLeft = 8;
            matchStatusContainer.style.paddingRight = 8;
            matchStatusContainer.style.backgroundColor = new Color(0.12f, 0.12f, 0.12f);
            matchStatusContainer.style.borderTopLeftRadius = 4;
            matchStatusContainer.style.borderTopRightRadius = 4;
            matchStatusContainer.style.borderBottomLeftRadius = 4;
            matchStatusContainer.style.borderBottomRightRadius = 4;

            var matchTitle = new Label("Match Result");
            matchTitle.style.fontSize = 12;
            matchTitle.style.unityFontStyleAndWeight = UnityEngine.FontStyle.Bold;
            matchTitle.style.marginBottom = 4;
            matchStatusContainer.Add(matchTitle);

            var trackLabel = new Label("Track: --");
            trackLabel.style.fontSize = 11;
            matchedTrackPath.Subscribe(v => trackLabel.text = string.IsNullOrEmpty(v) ? "Track: --" : "Track: " + Path.GetFileNameWithoutExtension(v)).AddTo(this);
            matchStatusContainer.Add(trackLabel);

            var posLabel = new Label("Position: --");
            posLabel.style.fontSize = 11;
            // Same minutes:seconds split as the node panel; for example, 125.0 shows "2:05.0".
            matchedPosition.Subscribe(v =>
            {
                int m = (int)(v / 60f);
                float s = v % 60f;
                posLabel.text = $"Position: {m}:{s:00.0}";
            }).AddTo(this);
            matchStatusContainer.Add(posLabel);

            var speedLabel = new Label("Speed: --");
            speedLabel.style.fontSize = 11;
            matchedSpeed.Subscribe(v => speedLabel.text = $"Speed: {v:F3}x").AddTo(this);
            matchStatusContainer.Add(speedLabel);

            var confLabel = new Label("Confidence: --");
            confLabel.style.fontSize = 11;
            matchedConfidence.Subscribe(v => confLabel.text = $"Confidence: {v:P0}").AddTo(this);
            matchStatusContainer.Add(confLabel);

            var profileLabel = new Label("Profile: --");
            profileLabel.style.fontSize = 11;
            matchedProfileId.Subscribe(v => profileLabel.text = "Profile: " + GetProfileDisplayName(v)).AddTo(this);
            matchStatusContainer.Add(profileLabel);

            var statusIndicator = new VisualElement();
            statusIndicator.style.height = 4;
            statusIndicator.style.marginTop = 6;
            statusIndicator.style.borderTopLeftRadius = 2;
            statusIndicator.style.borderTopRightRadius = 2;
            statusIndicator.style.borderBottomLeftRadius = 2;
            statusIndicator.style.borderBottomRightRadius = 2;
            // Green strip while matched, faint grey otherwise.
            isMatched.Subscribe(v => statusIndicator.style.backgroundColor = v ? new Color(0.2f, 0.9f, 0.3f) : new Color(0.5f, 0.5f, 0.5f, 0.3f)).AddTo(this);
            matchStatusContainer.Add(statusIndicator);

            root.Add(matchStatusContainer);

            // Track list
            var trackListTitle = new Label("Analyzed Tracks");
            trackListTitle.style.fontSize = 12;
            trackListTitle.style.unityFontStyleAndWeight = FontStyle.Bold;
            trackListTitle.style.marginTop = 12;
            root.Add(trackListTitle);

            var trackListContainer = new ScrollView();
            trackListContainer.style.maxHeight = 150;
            // Rebuilds the list from the database, one line per track with its duration in whole
            // seconds; the list stays empty when there is no database.
            void RefreshTrackList()
            {
                trackListContainer.Clear();
                if (_analyzer?.Database == null) return;
                var tracks = _analyzer.Database.GetAllTracks();
                foreach (var t in tracks)
                {
                    var lbl = new Label($"• {t.FileName} ({t.DurationSeconds:F0}s)");
                    lbl.style.fontSize = 10;
                    lbl.style.color = new Color(0.7f, 0.7f, 0.7f);
                    trackListContainer.Add(lbl);
                }
            }
            RefreshTrackList();
            // Refreshes whenever analysis or DB loading finishes. Each subscription also fires at
            // once if that flag is already false.
            isAnalyzing.Where(v => !v).Subscribe(_ => RefreshTrackList()).AddTo(this);
            isDbLoading.Where(v => !v).Subscribe(_ => RefreshTrackList()).AddTo(this);
            root.Add(trackListContainer);

            return root;
        }

        // --- Serialization ---

        protected override PolymorphicModuleData GetDerivedModuleData(PolymorphicModuleData md)
        {
            // Copies the live reactive values into the data just before serialization.
            // captureWindow and matchInterval are already current because the sliders write them
            // directly, and the cast expects md to be this module's data type.
            lipSyncModuleData = (LipSyncModuleData)md;
            lipSyncModuleData.deviceID = currentDeviceID.Value;
            lipSyncModuleData.analyzeFolderPath = analyzeFolderPath.Value;
            lipSyncModuleData.matchProfileId = matchProfileId.Value;
            return md;
        }

        protected override void OnModuleDestroy()
        {
            // Detaches the picker handler only while a pick is pending; otherwise
            // OnAnalyzeFolderPicked has already removed it.
            if (_folderPickerOpen && Singleton<FileBrowser>.Instance != null)
            {
                Singleton<FileBrowser>.Instance.OnOpenFoldersComplete -= OnAnalyzeFolderPicked;
            }
            // Disposes the analyzer created in SetupEvent; the null-conditional covers the case
            // where setup never ran.
            _analyzer?.Dispose();
        }
    }
}
