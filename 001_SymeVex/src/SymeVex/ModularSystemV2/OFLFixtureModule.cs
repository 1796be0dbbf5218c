/*
 * Turns pan, tilt, dimmer, colour, zoom and strobe values into a 512-byte DMX frame laid out by a
 * fixture definition that OFLParser reads from JSON, and mirrors the fixture into a 3D simulator
 * light. Float inputs are clamped to 0..1 in SetupEvent and stored in reactive properties. Each
 * change to one of these properties runs UpdateDMX, which asks GetChannelValue for one byte per
 * channel of the current mode. The fixture JSON comes from saved module data or from a file
 * dialog, and its full text is kept in moduleDataInternal so it can be saved with the node.
 * InitCustomUI builds the node's editor UI and registers the simulator light under the node's
 * guid, and GetDerivedModuleData copies the live values back before a save.
 */
using UnityEngine;
using UnityEngine.UIElements;
using UniRx;
using SymeVex;
using SymeVex.UIToolkit;
using System;
using System.Collections.Generic;
using SymeVex.DMX.OFL;

namespace SymeVex.ModularSystemV2
{
    [NodeCategory("I/O", "OFL Fixture", "OFL Fixture", 0, "ofl_fixture")]
    public class OFLFixtureModule : Module
    {
        /// <summary>
        /// The port accepts any float; SetupEvent clamps it to 0..1 before it reaches pan, and the
        /// same holds for the other float ports.
        /// </summary>
        [InputPort("Pan", "Pan", 0)]
        [FormerPortID("Pan (0-1)")]
        public FloatInput panInput = new FloatInput();

        [InputPort("Tilt", "Tilt", 0)]
        [FormerPortID("Tilt (0-1)")]
        public FloatInput tiltInput = new FloatInput();

        [InputPort("Dimmer", "Dimmer", 0)]
        [FormerPortID("Dimmer (0-1)")]
        public FloatInput dimmerInput = new FloatInput();

        /// <summary>
        /// Colour is not clamped on input, unlike the float ports; each component is clamped only
        /// when FloatToByte turns it into a byte.
        /// </summary>
        [InputPort("Color", "Color", 0)]
        public ColorInput colorInput = new ColorInput();

        [InputPort("Zoom", "Zoom", 0)]
        [FormerPortID("Zoom (0-1)")]
        public FloatInput zoomInput = new FloatInput();

        [InputPort("Strobe", "Strobe", 0)]
        [FormerPortID("Strobe (0-1)")]
        public FloatInput strobeInput = new FloatInput();

        /// <summary>
        /// Each update emits a full 512-byte buffer together with the fixture's zero-based start
        /// offset and its mode's channel count.
        /// </summary>
        [OutputPort("DMX", "DMX Out", 0)]
        public DMXOutput dmxOutput = new DMXOutput();

        private byte[] dmxData = new byte[512];
        /// <summary>
        /// One-based DMX start address; the address field and UpdateDMX both clamp it to 1..512.
        /// </summary>
        private ReactiveProperty<int> startAddress = new ReactiveProperty<int>(1);

        /// <summary>
        /// Options names ModeNames below, which lists the loaded fixture's mode names; the index is
        /// clamped to the mode count wherever a mode is picked from it.
        /// </summary>
        [Endpoint("mode", "Mode", 0, Options = "ModeNames")]
        private ReactiveProperty<int> modeIndex = new ReactiveProperty<int>(0);

        /// <summary>
        /// Defaults put pan and tilt at centre, the dimmer at full and the strobe off; SetupEvent
        /// subscribes UpdateDMX to each of these properties.
        /// </summary>
        private ReactiveProperty<float> pan = new ReactiveProperty<float>(0.5f);
        private ReactiveProperty<float> tilt = new ReactiveProperty<float>(0.5f);
        private ReactiveProperty<float> dimmer = new ReactiveProperty<float>(1.0f);
        private ReactiveProperty<Color> color = new ReactiveProperty<Color>(Color.white);
        private ReactiveProperty<float> zoom = new ReactiveProperty<float>(0.5f);
        private ReactiveProperty<float> strobe = new ReactiveProperty<float>(0f);

        /// <summary>
        /// Serialized state for this node; TryLoadModuleData and OnInitializeDerivedModuleData
        /// replace the instance, so UI callbacks always write to whichever instance is current.
        /// </summary>
        [SerializeField]
        private OFLFixtureModuleData moduleDataInternal;

        [Serializable]
        public class OFLFixtureModuleData : PolymorphicModuleData
        {
            public int startAddress = 1;
            public int modeIndex = 0;
            public float pan = 0.5f;
            public float tilt = 0.5f;
            public float dimmer = 1.0f;
            public Color color = Color.white;
            public float zoom = 0.5f;
            public float strobe = 0f;
            [SymeVex.Content.PackageDependency(SymeVex.Content.PackageDependencyKind.LocalOnly)]
            public string fixtureJsonPath;
            public string fixtureJson;
            // 3D simulation light settings
            public Vector3 lightPosition = Vector3.zero;
            public Vector3 lightRotation = Vector3.zero;
            public Vector3 lightScale = Vector3.one;
            /// <summary>
            /// Pan and tilt range, offset and invert values go only to the simulator light through
            /// UpdateSimulatorLight; they never change the DMX bytes.
            /// </summary>
            public float panRange = 540f;
            public float tiltRange = 180f;
            public float panOffset = 0f;
            public float tiltOffset = 0f;
            public bool invertPan = false;
            public bool invertTilt = false;
        }

        /// <summary>
        /// Both stay null until a JSON parse succeeds, and UpdateDMX emits an all-zero frame while
        /// either one is null.
        /// </summary>
        private ParsedFixture fixture;
        private ParsedMode currentMode;
        /// <summary>
        /// These UI references stay null until InitCustomUI runs, which is why UpdateUI checks each
        /// one before use.
        /// </summary>
        private Label fixtureNameLabel;
        private Label channelCountLabel;
        private DropdownField modeDropdown;
        private VisualElement mainContainer;

        /// <summary>
        /// A new node gets a fresh data object whose field initializers supply the defaults, plus
        /// the given module id.
        /// </summary>
        protected override PolymorphicModuleData OnInitializeDerivedModuleData(string id)
        {
            moduleDataInternal = new OFLFixtureModuleData();
            moduleDataInternal.moduleType = ModuleType.Normal;
            moduleDataInternal.moduleID = id;
            return moduleDataInternal;
        }

        /// <summary>
        /// Returns false and changes nothing when the data is not an OFLFixtureModuleData;
        /// otherwise copies the saved values into the reactive properties, which notify any
        /// subscribers already attached.
        /// </summary>
        protected override bool TryLoadModuleData(PolymorphicModuleData baseData, string rawJson)
        {
            if (PolymorphicModuleData.TryCast(baseData, rawJson, out OFLFixtureModuleData data))
            {
                moduleDataInternal = data;
                startAddress.Value = moduleDataInternal.startAddress;
                modeIndex.Value = moduleDataInternal.modeIndex;
                pan.Value = moduleDataInternal.pan;
                tilt.Value = moduleDataInternal.tilt;
                dimmer.Value = moduleDataInternal.dimmer;
                color.Value = moduleDataInternal.color;
                zoom.Value = moduleDataInternal.zoom;
                strobe.Value = moduleDataInternal.strobe;

                // modeIndex has already been set above, so LoadFixtureFromJson picks the saved
                // mode; a null or empty string leaves the fixture unloaded.
                if (!string.IsNullOrEmpty(moduleDataInternal.fixtureJson))
                {
                    LoadFixtureFromJson(moduleDataInternal.fixtureJson);
                }
                // Hands the base class the same instance, so later field edits through
                // moduleDataInternal are what gets saved.
                moduleData = moduleDataInternal;
                return true;
            }
            return false;
        }

        /// <summary>
        /// Seeds the input ports with the stored values first, so a loaded node's ports show its
        /// saved state before any subscription runs.
        /// </summary>
        protected override void SetupEvent()
        {
            panInput.Value = pan.Value;
            tiltInput.Value = tilt.Value;
            dimmerInput.Value = dimmer.Value;
            colorInput.Value = color.Value;
            zoomInput.Value = zoom.Value;
            strobeInput.Value = strobe.Value;

            // 入力の値をClampチェックして、チェック済みの値を格納
            panInput.OnFloatChanged
                .Subscribe(v => { var cv = Mathf.Clamp01(v); pan.Value = cv; if (!Mathf.Approximately(cv, v)) panInput.Value = cv; }).AddTo(this);

            // As with pan, an out-of-range value such as 1.3 stores 1 and writes 1 back to the
            // port; if that write raises OnFloatChanged again, the value is already in range, so
            // no further write-back happens.
            tiltInput.OnFloatChanged
                .Subscribe(v => { var cv = Mathf.Clamp01(v); tilt.Value = cv; if (!Mathf.Approximately(cv, v)) tiltInput.Value = cv; }).AddTo(this);

            dimmerInput.OnFloatChanged
                .Subscribe(v => { var cv = Mathf.Clamp01(v); dimmer.Value = cv; if (!Mathf.Approximately(cv, v)) dimmerInput.Value = cv; }).AddTo(this);

            // Colours pass through as they are; FloatToByte clamps out-of-range components later,
            // so a red of 1.5 still sends 255.
            colorInput.OnColorChanged
                .Subscribe(v => color.Value = v).AddTo(this);

            zoomInput.OnFloatChanged
                .Subscribe(v => { var cv = Mathf.Clamp01(v); zoom.Value = cv; if (!Mathf.Approximately(cv, v)) zoomInput.Value = cv; }).AddTo(this);

            strobeInput.OnFloatChanged
                .Subscribe(v => { var cv = Mathf.Clamp01(v); strobe.Value = cv; if (!Mathf.Approximately(cv, v)) strobeInput.Value = cv; }).AddTo(this);

            // A UniRx ReactiveProperty pushes its current value on subscribe, so each of these
            // lines also runs its handler once right away and the first frame is sent during
            // setup.
            startAddress.Subscribe(_ => UpdateDMX()).AddTo(this);
            // A mode change goes through OnModeChanged, which picks the new mode before it
            // rebuilds the DMX frame.
            modeIndex.Subscribe(_ => OnModeChanged()).AddTo(this);
            pan.Subscribe(_ => UpdateDMX()).AddTo(this);
            tilt.Subscribe(_ => UpdateDMX()).AddTo(this);
            dimmer.Subscribe(_ => UpdateDMX()).AddTo(this);
            color.Subscribe(_ => UpdateDMX()).AddTo(this);
            zoom.Subscribe(_ => UpdateDMX()).AddTo(this);
            strobe.Subscribe(_ => UpdateDMX()).AddTo(this);
        }

        /// <summary>
        /// Sends only fixture, address, mode, position and rotation; the subscriptions InitCustomUI
        /// makes right after this call push the full settings through UpdateSimulatorLight. Does
        /// nothing when no simulator manager exists.
        /// </summary>
        private void CreateSimulatorLight()
        {
            if (DMX.DMXSimulatorManager.Instance == null) return;
            var data = new DMX.FixtureLightData
            {
                fixtureJson = moduleDataInternal.fixtureJson,
                startAddress = startAddress.Value,
                modeIndex = modeIndex.Value,
                position = moduleDataInternal.lightPosition,
                rotation = moduleDataInternal.lightRotation
            };
            // The light is registered under guidStr, the same key UpdateLight and RemoveLight use.
            DMX.DMXSimulatorManager.Instance.CreateLight(moduleDataInternal.guidStr, data);
        }

        /// <summary>
        /// Sends every simulation setting each time; simulation field edits, address and mode
        /// changes and fixture loads all call it.
        /// </summary>
        private void UpdateSimulatorLight()
        {
            if (DMX.DMXSimulatorManager.Instance == null) return;
            var data = new DMX.FixtureLightData
            {
                fixtureJson = moduleDataInternal.fixtureJson,
                startAddress = startAddress.Value,
                modeIndex = modeIndex.Value,
                position = moduleDataInternal.lightPosition,
                rotation = moduleDataInternal.lightRotation,
                scale = moduleDataInternal.lightScale,
                panRange = moduleDataInternal.panRange,
                tiltRange = moduleDataInternal.tiltRange,
                panOffset = moduleDataInternal.panOffset,
                tiltOffset = moduleDataInternal.tiltOffset,
                invertPan = moduleDataInternal.invertPan,
                invertTilt = moduleDataInternal.invertTilt
            };
            DMX.DMXSimulatorManager.Instance.UpdateLight(moduleDataInternal.guidStr, data);
        }

        /// <summary>
        /// The null-conditional call skips removal when no simulator manager exists, and the base
        /// cleanup still runs.
        /// </summary>
        private void OnDestroy()
        {
            // Removal uses the node's guid that CreateLight registered the light under.
            DMX.DMXSimulatorManager.Instance?.RemoveLight(moduleDataInternal.guidStr);
            base.OnDestroy();
        }

        /// <summary>
        /// Returns before touching the UI, DMX or simulator when the parser yields null. Otherwise
        /// it clamps the mode index without changing modeIndex: a saved index of 5 with 3 modes
        /// selects mode 2.
        /// </summary>
        private void LoadFixtureFromJson(string json)
        {
            fixture = OFLParser.Parse(json);
            if (fixture == null) return;

            if (fixture.modes.Count > 0)
            {
                var idx = Mathf.Clamp(modeIndex.Value, 0, fixture.modes.Count - 1);
                currentMode = fixture.modes[idx];
            }

            UpdateUI();
            UpdateDMX();
            UpdateSimulatorLight();
        }

        /// <summary>
        /// Returns an empty list while no fixture is loaded, so the mode options are empty.
        /// </summary>
        private List<string> ModeNames()
        {
            if (fixture == null) return new List<string>();
            return fixture.modes.ConvertAll(m => m.name);
        }

        /// <summary>
        /// Clamps the index the same way LoadFixtureFromJson does and writes the clamped index into
        /// the saved data, while modeIndex keeps the value it was given.
        /// </summary>
        private void OnModeChanged()
        {
            if (fixture == null || fixture.modes.Count == 0) return;
            var idx = Mathf.Clamp(modeIndex.Value, 0, fixture.modes.Count - 1);
            currentMode = fixture.modes[idx];
            moduleDataInternal.modeIndex = idx;
            UpdateUI();
            UpdateDMX();
        }

        /// <summary>
        /// Uses SetValueWithoutNotify so refreshing the dropdown does not fire its change callback
        /// and set modeIndex again.
        /// </summary>
        private void UpdateUI()
        {
            if (fixtureNameLabel != null)
            {
                fixtureNameLabel.text = fixture?.name ?? "No Fixture";
            }

            if (channelCountLabel != null)
            {
                channelCountLabel.text = $"Channels: {currentMode?.channelCount ?? 0}";
            }

            if (modeDropdown != null && fixture != null)
            {
                modeDropdown.choices = fixture.modes.ConvertAll(m => m.name);
                modeDropdown.SetValueWithoutNotify(currentMode?.name ?? "");
            }
        }

        /// <summary>
        /// Starts from a new zeroed buffer on each call, so any address the current mode does not
        /// use is sent as 0. With start address 10, channel index 3 lands in buffer[12]; an address
        /// of 600 is clamped to 512, which is index 511, and channels that would pass index 511 are
        /// skipped.
        /// </summary>
        private void UpdateDMX()
        {
            var buffer = new byte[512];

            if (fixture == null || currentMode == null)
            {
                // With no fixture or mode, an all-zero frame with zero offset and length is still
                // emitted.
                dmxOutput.OnNext(buffer, 0, 0);
                return;
            }

            int baseAddr = Mathf.Clamp(startAddress.Value, 1, 512) - 1;
            int chCount = currentMode.channelCount;

            foreach (var ch in currentMode.channels)
            {
                int addr = baseAddr + ch.index;
                if (addr >= 512) continue;

                buffer[addr] = GetChannelValue(ch);
            }

            dmxOutput.OnNext(buffer, baseAddr, chCount);
        }

        /// <summary>
        /// Each channel function maps to one byte; fine pan and tilt, amber, UV and any function
        /// not listed send 0.
        /// </summary>
        private byte GetChannelValue(ParsedChannel ch)
        {
            switch (ch.function)
            {
                case ChannelFunction.Pan:
                    return FloatToByte(pan.Value);
                case ChannelFunction.PanFine:
                    return 0;
                case ChannelFunction.Tilt:
                    return FloatToByte(tilt.Value);
                case ChannelFunction.TiltFine:
                    return 0;
                case ChannelFunction.Dimmer:
                    return FloatToByte(dimmer.Value);
                case ChannelFunction.Red:
                    return FloatToByte(color.Value.r);
                case ChannelFunction.Green:
                    return FloatToByte(color.Value.g);
                case ChannelFunction.Blue:
                    return FloatToByte(color.Value.b);
                case ChannelFunction.White:
                    // White is the smallest of the three components: (1, 0.8, 0.5) gives 0.5,
                    // which FloatToByte turns into 127.
                    var white = Mathf.Min(color.Value.r, Mathf.Min(color.Value.g, color.Value.b));
                    return FloatToByte(white);
                case ChannelFunction.Amber:
                    return 0;
                case ChannelFunction.UV:
                    return 0;
                case ChannelFunction.Cyan:
                    // Cyan, magenta and yellow are the inverse of red, green and blue, so pure
                    // white sends 0 on all three and black sends 255.
                    return FloatToByte(1f - color.Value.r);
                case ChannelFunction.Magenta:
                    return FloatToByte(1f - color.Value.g);
                case ChannelFunction.Yellow:
                    return FloatToByte(1f - color.Value.b);
                case ChannelFunction.Zoom:
                    return FloatToByte(zoom.Value);
                case ChannelFunction.Strobe:
                    return GetStrobeValue(ch);
                case ChannelFunction.ColorWheel:
                    // Picks the wheel slot whose colour is nearest the current colour, as measured
                    // by FindClosestColor.
                    return FindClosestColor(color.Value, ch.colorWheel);
                default:
                    return 0;
            }
        }

        /// <summary>
        /// A strobe value below 0.01 counts as off and returns the minimum of the first range whose
        /// effect is "Open", or 0 if there is none. Otherwise the value is scaled into the first
        /// "Strobe" range: min 64, max 95 and strobe 0.5 give 64 + (int)15.5 = 79. Without ranges,
        /// the plain 0..255 scale is used.
        /// </summary>
        private byte GetStrobeValue(ParsedChannel ch)
        {
            if (strobe.Value < 0.01f)
            {
                if (ch.strobeRanges != null)
                {
                    foreach (var range in ch.strobeRanges)
                    {
                        if (range.effect == "Open") return (byte)range.min;
                    }
                }
                return 0;
            }

            if (ch.strobeRanges != null)
            {
                foreach (var range in ch.strobeRanges)
                {
                    if (range.effect == "Strobe")
                    {
                        return (byte)(range.min + (int)((range.max - range.min) * strobe.Value));
                    }
                }
            }

            return FloatToByte(strobe.Value);
        }

        /// <summary>
        /// Returns 0 for a null or empty wheel. The strict less-than keeps the earliest entry when
        /// two entries are equally close.
        /// </summary>
        private byte FindClosestColor(Color target, List<ColorWheelEntry> wheel)
        {
            if (wheel == null || wheel.Count == 0) return 0;

            float minDist = float.MaxValue;
            byte closest = 0;

            foreach (var entry in wheel)
            {
                float dist = ColorDistance(target, entry.color);
                if (dist < minDist)
                {
                    minDist = dist;
                    closest = (byte)entry.dmxValue;
                }
            }

            return closest;
        }

        /// <summary>
        /// Plain Euclidean distance over red, green and blue; alpha is ignored.
        /// </summary>
        private float ColorDistance(Color a, Color b)
        {
            return Mathf.Sqrt(Mathf.Pow(a.r - b.r, 2) + Mathf.Pow(a.g - b.g, 2) + Mathf.Pow(a.b - b.b, 2));
        }

        /// <summary>
        /// Scales, clamps and truncates: 0.5 gives 127.5, which becomes 127; 1.2 gives 255 and -0.1
        /// gives 0.
        /// </summary>
        private byte FloatToByte(float value)
        {
            return (byte)Mathf.Clamp(value * 255f, 0, 255);
        }

        /// <summary>
        /// Attaches the handler before starting the asynchronous dialog; the handler removes itself
        /// when it runs, so repeated opens do not stack handlers.
        /// </summary>
        private void OpenFileDialog()
        {
            Crosstales.FB.FileBrowser.Instance.OnOpenFilesComplete += OnOpenFilesComplete;
            Crosstales.FB.FileBrowser.Instance.OpenSingleFileAsync("Open OFL Fixture JSON", "", "", "json");
        }

        private void OnOpenFilesComplete(bool selected, string singleFile, string[] files)
        {
            Crosstales.FB.FileBrowser.Instance.OnOpenFilesComplete -= OnOpenFilesComplete;

            // A cancelled dialog or an empty path leaves the current fixture unchanged.
            if (!selected || string.IsNullOrEmpty(singleFile)) return;

            try
            {
                // If reading the file throws, the saved path and JSON below are never assigned, so
                // the previous fixture stays in place.
                string content = System.IO.File.ReadAllText(singleFile);
                moduleDataInternal.fixtureJsonPath = singleFile;
                moduleDataInternal.fixtureJson = content;
                LoadFixtureFromJson(content);
                Debug.Log($"[OFL] Loaded: {singleFile}");
            }
            catch (Exception e)
            {
                Debug.LogError($"[OFL] Failed to load file: {e.Message}");
            }
        }

        public override void InitCustomUI()
        {
            // 3D Simulation: the light is keyed by the node's guid, which Module.Init sets or loads
            // only after SetupEvent, so it is made here.
            CreateSimulatorLight();
            // Both properties emit on subscribe, so the full settings reach the new light at once;
            // later address or mode edits update it again.
            startAddress.Subscribe(_ => UpdateSimulatorLight()).AddTo(this);
            modeIndex.Subscribe(_ => UpdateSimulatorLight()).AddTo(this);

            mainContainer = new VisualElement();

            // The label shows the fixture's name if TryLoadModuleData already loaded one; later
            // loads update it through UpdateUI.
            fixtureNameLabel = new Label(fixture?.name ?? "No Fixture");
            fixtureNameLabel.style.fontSize = 12;
            fixtureNameLabel.style.unityFontStyleAndWeight = FontStyle.Bold;
            fixtureNameLabel.style.marginBottom = 5;
            mainContainer.Add(fixtureNameLabel);

            var openButton = new Button(OpenFileDialog);
            openButton.text = "Load Fixture JSON...";
            openButton.style.marginBottom = 10;
            mainContainer.Add(openButton);

            var addrRow = new VisualElement();
            addrRow.style.flexDirection = FlexDirection.Row;
            var addrLabel = new Label("Address:");
            addrLabel.style.width = 60;
            var addrField = new IntegerField();
            addrField.value = startAddress.Value;
            addrField.style.flexGrow = 1;
            addrField.RegisterValueChangedCallback(evt =>
            {
                // Entered values are clamped to 1..512 and then saved; for example 0 becomes 1,
                // and the field is set to 1 without notification so this callback does not run
                // again.
                var v = Mathf.Clamp(evt.newValue, 1, 512);
                startAddress.Value = v;
                moduleDataInternal.startAddress = v;
                if (evt.newValue != v) addrField.SetValueWithoutNotify(v);
            });
            addrRow.Add(addrLabel);
            addrRow.Add(addrField);
            mainContainer.Add(addrRow);

            var modeRow = new VisualElement();
            modeRow.style.flexDirection = FlexDirection.Row;
            modeRow.style.marginTop = 5;
            var modeLabel = new Label("Mode:");
            modeLabel.style.width = 60;
            modeDropdown = new DropdownField();
            modeDropdown.style.flexGrow = 1;
            // Choices are filled here only when a fixture with modes is already loaded; a fixture
            // loaded later fills them through UpdateUI.
            if (fixture != null && fixture.modes.Count > 0)
            {
                modeDropdown.choices = fixture.modes.ConvertAll(m => m.name);
                modeDropdown.index = modeIndex.Value;
            }
            modeDropdown.RegisterValueChangedCallback(evt =>
            {
                if (fixture == null) return;
                // Matches the chosen name to the first mode with that name, so duplicate names
                // resolve to the earlier mode; a name with no match is ignored.
                var idx = fixture.modes.FindIndex(m => m.name == evt.newValue);
                if (idx >= 0) modeIndex.Value = idx;
            });
            modeRow.Add(modeLabel);
            modeRow.Add(modeDropdown);
            // Uses the key "mode", the same key as the Endpoint attribute on modeIndex.
            ControlEndpointAnchors.Register(this, "mode", modeDropdown);
            mainContainer.Add(modeRow);

            channelCountLabel = new Label($"Channels: {currentMode?.channelCount ?? 0}");
            channelCountLabel.style.marginTop = 5;
            channelCountLabel.style.fontSize = 10;
            channelCountLabel.style.color = new Color(0.6f, 0.6f, 0.6f);
            mainContainer.Add(channelCountLabel);

            // Starts collapsed. Each control inside writes straight to moduleDataInternal and then
            // pushes the full settings to the simulator light.
            var simFoldout = new Foldout();
            simFoldout.text = "3D Simulation";
            simFoldout.value = false;
            simFoldout.style.marginTop = 10;

            var posLabel = new Label("Position");
            posLabel.style.fontSize = 10;
            posLabel.style.color = new Color(0.6f, 0.6f, 0.6f);
            simFoldout.Add(posLabel);

            var posRow = new VisualElement();
            posRow.style.flexDirection = FlexDirection.Row;

            posRow.Add(ModuleUIHelper.CreateVector3Field("X", moduleDataInternal.lightPosition.x, v =>
            {
                // lightPosition is a Vector3 field of a class instance, so assigning its x
                // component changes the stored value in place.
                moduleDataInternal.lightPosition.x = v;
                UpdateSimulatorLight();
            }));
            posRow.Add(ModuleUIHelper.CreateVector3Field("Y", moduleDataInternal.lightPosition.y, v =>
            {
                moduleDataInternal.lightPosition.y = v;
                UpdateSimulatorLight();
            }));
            posRow.Add(ModuleUIHelper.CreateVector3Field("Z", moduleDataInternal.lightPosition.z, v =>
            {
                moduleDataInternal.lightPosition.z = v;
                UpdateSimulatorLight();
            }));

            simFoldout.Add(posRow);

            var rotLabel = new Label("Rotation");
            rotLabel.style.fontSize = 10;
            rotLabel.style.color = new Color(0.6f, 0.6f, 0.6f);
            rotLabel.style.marginTop = 5;
            simFoldout.Add(rotLabel);

            var rotRow = new VisualElement();
            rotRow.style.flexDirection = FlexDirection.Row;

            rotRow.Add(ModuleUIHelper.CreateVector3Field("X", moduleDataInternal.lightRotation.x, v =>
            {
                moduleDataInternal.lightRotation.x = v;
                UpdateSimulatorLight();
            }));
            rotRow.Add(ModuleUIHelper.CreateVector3Field("Y", moduleDataInternal.lightRotation.y, v =>
            {
                moduleDataInternal.lightRotation.y = v;
                UpdateSimulatorLight();
            }));
            rotRow.Add(ModuleUIHelper.CreateVector3Field("Z", moduleDataInternal.lightRotation.z, v =>
            {
                moduleDataInternal.lightRotation.z = v;
                UpdateSimulatorLight();
            }));

            simFoldout.Add(rotRow);

            var scaleLabel = new Label("Scale");
            scaleLabel.style.fontSize = 10;
            scaleLabel.style.color = new Color(0.6f, 0.6f, 0.6f);
            scaleLabel.style.marginTop = 5;
            simFoldout.Add(scaleLabel);

            var scaleRow = new VisualElement();
            scaleRow.style.flexDirection = FlexDirection.Row;

            // Scale is sent only through UpdateSimulatorLight; CreateSimulatorLight does not
            // include it.
            scaleRow.Add(ModuleUIHelper.CreateVector3Field("X", moduleDataInternal.lightScale.x, v =>
            {
                moduleDataInternal.lightScale.x = v;
                UpdateSimulatorLight();
            }));
            scaleRow.Add(ModuleUIHelper.CreateVector3Field("Y", moduleDataInternal.lightScale.y, v =>
            {
                moduleDataInternal.lightScale.y = v;
                UpdateSimulatorLight();
            }));
            scaleRow.Add(ModuleUIHelper.CreateVector3Field("Z", moduleDataInternal.lightScale.z, v =>
            {
                moduleDataInternal.lightScale.z = v;
                UpdateSimulatorLight();
            }));

            simFoldout.Add(scaleRow);

            var panTiltLabel = new Label("Pan/Tilt Settings");
            panTiltLabel.style.fontSize = 10;
            panTiltLabel.style.color = new Color(0.6f, 0.6f, 0.6f);
            panTiltLabel.style.marginTop = 10;
            simFoldout.Add(panTiltLabel);

            var panTiltRow = new VisualElement();
            panTiltRow.style.flexDirection = FlexDirection.Row;

            var panRangeLabel = new Label("Pan Range:");
            panRangeLabel.style.width = 70;
            var panRangeField = new FloatField();
            panRangeField.value = moduleDataInternal.panRange;
            panRangeField.style.flexGrow = 1;
            panRangeField.RegisterValueChangedCallback(evt =>
            {
                // Any float is accepted here, with no clamping, and the same goes for the tilt
                // range and both offsets below.
                moduleDataInternal.panRange = evt.newValue;
                UpdateSimulatorLight();
            });
            panTiltRow.Add(panRangeLabel);
            panTiltRow.Add(panRangeField);

            simFoldout.Add(panTiltRow);

            var tiltRangeRow = new VisualElement();
            tiltRangeRow.style.flexDirection = FlexDirection.Row;

            var tiltRangeLabel = new Label("Tilt Range:");
            tiltRangeLabel.style.width = 70;
            var tiltRangeField = new FloatField();
            tiltRangeField.value = moduleDataInternal.tiltRange;
            tiltRangeField.style.flexGrow = 1;
            tiltRangeField.RegisterValueChangedCallback(evt =>
            {
                moduleDataInternal.tiltRange = evt.newValue;
                UpdateSimulatorLight();
            });
            tiltRangeRow.Add(tiltRangeLabel);
            tiltRangeRow.Add(tiltRangeField);

            simFoldout.Add(tiltRangeRow);

            var panOffsetRow = new VisualElement();
            panOffsetRow.style.flexDirection = FlexDirection.Row;

            var panOffsetLabel = new Label("Pan Offset:");
            panOffsetLabel.style.width = 70;
            var panOffsetField = new FloatField();
            panOffsetField.value = moduleDataInternal.panOffset;
            panOffsetField.style.flexGrow = 1;
            panOffsetField.RegisterValueChangedCallback(evt =>
            {
                moduleDataInternal.panOffset = evt.newValue;
                UpdateSimulatorLight();
            });
            panOffsetRow.Add(panOffsetLabel);
            panOffsetRow.Add(panOffsetField);

            simFoldout.Add(panOffsetRow);

            var tiltOffsetRow = new VisualElement();
            tiltOffsetRow.style.flexDirection = FlexDirection.Row;

            var tiltOffsetLabel = new Label("Tilt Offset:");
            tiltOffsetLabel.style.width = 70;
            var tiltOffsetField = new FloatField();
            tiltOffsetField.value = moduleDataInternal.tiltOffset;
            tiltOffsetField.style.flexGrow = 1;
            tiltOffsetField.RegisterValueChangedCallback(evt =>
            {
                moduleDataInternal.tiltOffset = evt.newValue;
                UpdateSimulatorLight();
            });
            tiltOffsetRow.Add(tiltOffsetLabel);
            tiltOffsetRow.Add(tiltOffsetField);

            simFoldout.Add(tiltOffsetRow);

            var invertPanToggle = new Toggle("Invert Pan");
            invertPanToggle.value = moduleDataInternal.invertPan;
            // The invert flags go only to the simulator light and do not change the pan or tilt
            // bytes in the DMX frame.
            invertPanToggle.RegisterValueChangedCallback(evt =>
            {
                moduleDataInternal.invertPan = evt.newValue;
                UpdateSimulatorLight();
            });            simFoldout.Add(invertPanToggle);

            var invertTiltToggle = new Toggle("Invert Tilt");
            invertTiltToggle.value = moduleDataInternal.invertTilt;
            invertTiltToggle.RegisterValueChangedCallback(evt =>
            {
                moduleDataInternal.invertTilt = evt.newValue;
                UpdateSimulatorLight();
            });
            simFoldout.Add(invertTiltToggle);

            mainContainer.Add(simFoldout);

            // The finished container is attached to the node's content only after every control
            // has been added.
            GeneratedNode.AddContent(mainContainer);
        }

        /// <summary>
        /// Copies the live reactive values into the shared data instance before a save and returns
        /// that instance, whatever md was passed in.
        /// </summary>
        protected override PolymorphicModuleData GetDerivedModuleData(PolymorphicModuleData md)
        {
            moduleDataInternal.startAddress = startAddress.Value;
            moduleDataInternal.modeIndex = modeIndex.Value;
            moduleDataInternal.pan = pan.Value;
            moduleDataInternal.tilt = tilt.Value;
            moduleDataInternal.dimmer = dimmer.Value;
            moduleDataInternal.color = color.Value;
            moduleDataInternal.zoom = zoom.Value;
            moduleDataInternal.strobe = strobe.Value;
            md = moduleDataInternal;
            return md;
        }

        /// <summary>
        /// The control panel offers only a title and a colour picker. The picker sets color
        /// directly, which rebuilds the DMX frame through the subscription made in SetupEvent, but
        /// it does not update colorInput.
        /// </summary>
        public override VisualElement CreateControlUI()
        {
            var container = new VisualElement();

            var title = new Label(fixture?.name ?? "OFL Fixture");
            container.Add(title);

            var colorPicker = new SynapseColorPicker();
            colorPicker.Value = color.Value;
            colorPicker.OnColorChanged.Subscribe(c => color.Value = c);
            container.Add(colorPicker);

            return container;
        }
    }
}
