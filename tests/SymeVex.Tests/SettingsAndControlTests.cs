using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using SymeVex.Serialize;
using SymeVex.UIToolkit;
using SymeVex.Startup;
using UniRx;
using UnityEngine;
using UnityEngine.UIElements;
using Xunit;
using Object = UnityEngine.Object;

namespace SymeVex.Tests
{
    /// <summary>Each test runs with its own persistent data folder (settings.json, PlayerPrefs, autosaves).</summary>
    public abstract class OwnConfigFolder : IDisposable
    {
        readonly string previous = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
        protected readonly string Folder = Path.Combine(Path.GetTempPath(), "symevex-test-" + Guid.NewGuid().ToString("N"));

        readonly string settings = JsonUtility.ToJson(SystemSettings.Values);
        readonly (StartupMode, string, string) startup = (StartupConfig.Mode, StartupConfig.PinnedPath, StartupConfig.LastOpenedPath);

        /// <summary>Settings and preferences are kept in memory once read: the startup ones are set as a first run
        /// has them, they and the system settings are put back afterwards; no file-dialog answer is left from before.</summary>
        protected OwnConfigFolder()
        {
            // Work a previous test's start left running (a project still loading) ends in its own scene first.
            Harness.Frames(60);
            Directory.CreateDirectory(Folder);
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Folder);
            StartupConfig.Mode = StartupMode.AutosaveLatest;
            StartupConfig.PinnedPath = StartupConfig.LastOpenedPath = "";
            StartupConfig.EndLoadGuard();
            StartupConfig.EndSession();
            Crosstales.FB.FileBrowser.NextAnswers.Clear();
        }

        public void Dispose()
        {
            JsonUtility.FromJsonOverwrite(settings, SystemSettings.Values);
            (StartupConfig.Mode, StartupConfig.PinnedPath, StartupConfig.LastOpenedPath) = startup;
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", previous);
            try { Directory.Delete(Folder, true); } catch (IOException) { }
        }

        protected static VisualElement Root => MainScene.Document.rootVisualElement;

        /// <summary>The start, then "Continue in Demo" if the licence dialog of an online edition opens; unless a
        /// dialog of the start is to be answered, until the first project is loaded and autosave armed.</summary>
        protected static void StartInDemo(bool untilProjectLoaded = true)
        {
            Harness.Start(startup: null, untilStarted: untilProjectLoaded);
        }

        protected static bool Shown(VisualElement element)
        {
            for (var e = element; e != null; e = e.parent)
                if (e.resolvedStyle.display == DisplayStyle.None) return false;
            return element != null;
        }

        /// <summary>The shown button with this text (and class), as a user would find it.</summary>
        protected static Button ButtonNamed(string text, string className = null) =>
            Root.Query<Button>(className: className).ToList().LastOrDefault(b => b.text == text && Shown(b));

        /// <summary>Clicks the element once it is the one under the pointer (a loading screen may cover it first).</summary>
        protected static void Click(VisualElement element)
        {
            Assert.NotNull(element);
            Harness.Until(() =>
            {
                UIElementsRuntime.ValidateLayout();
                for (var e = element.panel.Pick(element.worldBound.center); e != null; e = e.parent)
                    if (e == element) return true;
                return false;
            });
            UIElementsInput.Click(element);
            Harness.Frames(1);
        }

        /// <summary>Clicks the button with this text once a dialog shows it.</summary>
        protected static void Answer(string text)
        {
            Harness.Until(() => ButtonNamed(text) != null);
            Click(ButtonNamed(text));
        }

        /// <summary>Opens a menu of the menu bar and picks one of its items.</summary>
        protected static void ChooseMenu(string menu, string item) => Harness.ChooseMenu(menu, item);

        protected static string DialogText() =>
            Root.Query<Label>(className: "dialog-message").ToList().Where(Shown).Select(l => l.text).LastOrDefault();

        protected static int FreeUdpPort()
        {
            using var probe = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
            return ((IPEndPoint)probe.Client.LocalEndPoint).Port;
        }
    }

    public class SettingsAndControlTests : OwnConfigFolder
    {
        /// <summary>The language chosen in the settings takes effect at the next start: Loc then reads
        /// StreamingAssets/Localization/ja.json, translates what the pack holds and falls back to English for the
        /// rest.</summary>
        [Fact]
        public void LanguageChosenInTheSettingsIsLoadedAtTheNextStart()
        {
            string previous = Localization.Loc.LanguagePreference;
            try
            {
                StartInDemo();
                var language = Root.Query<DropdownField>().ToList().Single(d => d.choices.Contains("日本語"));
                language.index = 2;
                Assert.Equal("ja", Localization.Loc.LanguagePreference);

                RestartLocalization();
                Harness.Start();
                Assert.Equal("ja", Localization.Loc.CurrentLanguage);
                Assert.Equal("はい", Localization.Loc.T("Yes"));
                Assert.Equal("Not in the pack {0}", Localization.Loc.T("Not in the pack {0}"));
                Assert.Equal("ファイルを開けませんでした:\nx.synapse", Localization.Loc.T("Could not open file:\n{0}", "x.synapse"));
                Assert.Contains(Root.Query<DropdownField>().ToList(), d => d.choices.Contains("テンプレート"));
            }
            finally
            {
                Localization.Loc.LanguagePreference = previous;
                RestartLocalization();
            }
        }

        /// <summary>Loc reads its pack once a process, as the player does at its start; this starts it afresh.</summary>
        static void RestartLocalization()
        {
            foreach (var (field, value) in new (string, object)[] { ("_initialized", false), ("_table", null), ("_nodeAliases", null) })
                typeof(Localization.Loc).GetField(field, System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static)
                    .SetValue(null, value);
        }

        [Fact]
        public void TempoAdvancesBeatsAtTheBpmSetInItsWindowAndTapSetsIt()
        {
            StartInDemo();
            var tempo = Object.FindFirstObjectByType<GlobalTempo>();
            var view = Object.FindFirstObjectByType<GlobalTempoViewUIToolkit>();
            Harness.Until(() => view.bpmInputField != null);
            view.CenterWindow();

            view.BpmInputFieldElement.value = 120;
            Harness.Frames(1);
            Assert.Equal(120f, tempo.bpm.Value);
            double beat0 = tempo.BeatPosition, time0 = Time.timeAsDouble;
            Harness.Frames(20);
            Assert.Equal((Time.timeAsDouble - time0) * 2d, tempo.BeatPosition - beat0, 4);

            Click(view.MultiplyButtonElement);
            Assert.Equal(240f, tempo.bpm.Value);
            Click(view.DivideButtonElement);
            Click(view.DivideButtonElement);
            Assert.Equal(60f, tempo.bpm.Value);
            bool resynced = false;
            using (tempo.OnResync.Subscribe(_ => resynced = resynced || tempo.BeatPosition == 0d))
                Click(view.ResetButtonElement);
            Assert.True(resynced);

            // Tap tempo: the mean of the intervals between taps; each tap lands between the times read around it.
            var clock = System.Diagnostics.Stopwatch.StartNew();
            double[] before = new double[4], after = new double[4];
            for (int i = 0; i < 4; i++)
            {
                if (i > 0) Thread.Sleep(400);
                before[i] = clock.Elapsed.TotalSeconds;
                Click(view.TapTempoButtonElement);
                after[i] = clock.Elapsed.TotalSeconds;
            }
            double shortest = (before[3] - after[0]) / 3, longest = (after[3] - before[0]) / 3;
            Assert.InRange(tempo.bpm.Value, 60 / longest - 0.01, 60 / shortest + 0.01);
        }

        /// <summary>Settings changed in the settings view (from the File menu) are stored in settings.json; Apply sets
        /// the master resolution and stores the UI scale, which scales the panel; the frame rate is locked from the
        /// settings at the start.</summary>
        [Fact]
        public void SettingsViewChangesPersistInSettingsJson()
        {
            SystemSettings.Values.maxFrameRate = 50;
            StartInDemo();
            Assert.Equal(50, Application.targetFrameRate);
            ChooseMenu("File", "Settings...");
            Root.Q<IntegerField>("input-port-field").value = 4567;
            Root.Q<DropdownField>("ui-scale-dropdown").index = 3;
            Root.Q<IntegerField>("width-field").value = 1280;
            Root.Q<IntegerField>("height-field").value = 720;
            Click(Root.Q<Button>("apply-button"));

            var saved = JsonUtility.FromJson<SystemSettings.Data>(File.ReadAllText(Path.Combine(Application.persistentDataPath, "settings.json")));
            Assert.Equal(4567, saved.oscInputPort);
            Assert.Equal(3, saved.uiScaleIndex);
            Assert.Equal(1.5f, MainScene.Document.panelSettings.scale);
            var master = Object.FindFirstObjectByType<Layer.MasterOutput>();
            Assert.Equal((1280, 720), (master.MasterResolutionX, master.MasterResolutionY));
        }

        /// <summary>A MIDI device plugged in before the start is opened; its notes and controls reach the input
        /// dispatch on the main thread; a note sent out by name and an LED preset colour reach the output device;
        /// switching the device off in the settings list closes it and is stored in settings.json.</summary>
        [Fact]
        public void MidiDevicesDispatchInputSendOutputAndCanBeSwitchedOff()
        {
            string presetFile = Path.Combine(Application.streamingAssetsPath, "MidiPresets", "test-pad.json");
            Directory.CreateDirectory(Path.GetDirectoryName(presetFile));
            File.WriteAllText(presetFile, "{\"name\":\"Test Pad\",\"colors\":[{\"name\":\"red\",\"rgb\":[1,0,0],\"velocity\":5},{\"name\":\"green\",\"rgb\":[0,1,0],\"velocity\":21}]}");
            RtMidi.MidiIn.Ports.Add("Test Pad");
            RtMidi.MidiOut.Ports.Add("Test Pad");
            var received = new System.Collections.Generic.List<string>();
            Action<string, MidiInputManager.MidiChannel, int, float> onNote = (d, c, n, v) => received.Add($"{d} {c} note {n} {v}");
            Action<string, MidiInputManager.MidiChannel, int, float> onKnob = (d, c, n, v) => received.Add($"{d} {c} cc {n} {v}");
            RtMidiMultiDevice.noteOnDelegate += onNote;
            RtMidiMultiDevice.knobDelegate += onKnob;
            try
            {
                StartInDemo();
                var device = RtMidiMultiDevice.instance;
                Assert.Equal(new[] { "Test Pad" }, device.GetInputDeviceNames());
                RtMidi.MidiIn.Receive("Test Pad", 0x91, 60, 127);
                RtMidi.MidiIn.Receive("Test Pad", 0xB0, 7, 0);
                Harness.Until(() => received.Count == 2);
                Assert.Equal(new[] { "Test Pad Ch2 note 60 1", "Test Pad Ch1 cc 7 0" }, received);

                MidiLedPresetManager.ReloadPresets();
                int velocity = MidiLedPresetManager.GetPreset("Test Pad").FindClosestVelocity(new Color(0.9f, 0.2f, 0.1f));
                device.SendNoteOnByName("Test Pad", 0, 36, velocity);
                Assert.Equal(new byte[] { 0x90, 36, 5 }, RtMidi.MidiOut.Sent.Last(m => m.Port == "Test Pad").Bytes);

                ChooseMenu("File", "Settings...");
                Click(Root.Q("settings-nav").Query<Label>().ToList().Single(l => l.text == "MIDI"));
                Click(Root.Q("midi-device-list").Q<Toggle>());
                Assert.False(device.IsInputDeviceEnabled("Test Pad"));
                var saved = JsonUtility.FromJson<SystemSettings.Data>(File.ReadAllText(Path.Combine(Application.persistentDataPath, "settings.json")));
                Assert.Equal(new[] { "Test Pad" }, saved.disabledMidiInputs);
                RtMidi.MidiIn.Receive("Test Pad", 0x90, 61, 100);
                Harness.Frames(3);
                Assert.Equal(2, received.Count);
            }
            finally
            {
                RtMidiMultiDevice.noteOnDelegate -= onNote;
                RtMidiMultiDevice.knobDelegate -= onKnob;
                RtMidi.MidiIn.Ports.Remove("Test Pad");
                RtMidi.MidiOut.Ports.Remove("Test Pad");
                File.Delete(presetFile);
                MidiLedPresetManager.ReloadPresets();
            }
        }

        /// <summary>The menu bar holds the scene's menus; a window moves by its header and resizes by its grip unless
        /// locked, minimizes to the Window menu and comes back from it, and closes.</summary>
        [Fact]
        public void WindowsMoveResizeLockMinimizeRestoreAndCloseFromTheMenuBar()
        {
            StartInDemo();
            Assert.Equal(new[] { "File", "Layer", "Window", "Apps", "Output", "Template", "Help" },
                Root.Query<Button>(className: "menu-button").ToList().Select(b => b.text));
            var window = Object.FindFirstObjectByType<GlobalTempoViewUIToolkit>().Content.window;
            UIManager.instance.CenterWindow(window);
            Harness.Frames(1);

            Vector2 start = Position(window);
            Drag(window.Q("Header"), new Vector2(100, 50));
            Assert.Equal(start + new Vector2(100, 50), Position(window));
            float width = window.resolvedStyle.width;
            Drag(window.Q(className: "window-resize-handle"), new Vector2(60, 40));
            Assert.Equal(width + 60, window.resolvedStyle.width);
            Click(window.Q("LockButton"));
            Assert.True(window.IsPositionLocked);
            Drag(window.Q("Header"), new Vector2(-80, 0));
            Assert.Equal(start + new Vector2(100, 50), Position(window));
            Click(window.Q("LockButton"));

            Click(window.Q("MinimizeButton"));
            Assert.True(MinimizedWindowManager.Instance.IsMinimized(window.WindowId));
            Assert.False(Shown(window));
            ChooseMenu("Window", "Global Tempo");
            Assert.True(Shown(window));
            Assert.False(MinimizedWindowManager.Instance.IsMinimized(window.WindowId));

            Click(window.Q("CloseButton"));
            Assert.False(Shown(window));
        }

        static Vector2 Position(Window window) => new Vector2(window.parent.resolvedStyle.left, window.parent.resolvedStyle.top);

        static void Drag(VisualElement element, Vector2 by)
        {
            UIElementsRuntime.ValidateLayout();
            var from = element.worldBound.center;
            UIElementsInput.PointerDown(element.panel, from);
            UIElementsInput.PointerMove(element.panel, from + by);
            UIElementsInput.PointerUp(element.panel, from + by);
            Harness.Frames(1);
        }

        /// <summary>The notices of the Help menu end in their offline paths: the update check reports it could not
        /// check, the announcements show none; the terms show their text until accepted.</summary>
        [Fact]
        public void HelpMenuNoticesEndInTheirOfflinePaths()
        {
            StartInDemo();
            ChooseMenu("Help", "Check for Updates");
            Harness.Until(() => DialogText() == Localization.Loc.T("Could not check for updates."), 900);
            Answer(Localization.Loc.T("OK"));

            ChooseMenu("Help", "Notifications");
            Harness.Until(() => ShownText(Localization.Loc.T("No announcements right now.")), 900);
            Answer(Localization.Loc.T("Close"));
            Assert.False(ShownText(Localization.Loc.T("No announcements right now.")));

            ChooseMenu("Help", "Terms of Use");
            Assert.True(ShownText(Resources.Load<TextAsset>("Terms").text));
            Answer("OK");
            Assert.False(ShownText(Resources.Load<TextAsset>("Terms").text));
        }

        /// <summary>Dialogs asked for at once are shown one after the other, each answer going to its own caller.</summary>
        [Fact]
        public void DialogsAskedAtOnceAreShownInTurn()
        {
            StartInDemo();
            var dialogs = DialogManager.Instance;
            var first = dialogs.ShowYesNoAsync("First?", new Vector2(300, 200)).AsTask();
            var second = dialogs.ShowChoicesAsync("Second?", new Vector2(300, 200), "a", "b", "c").AsTask();
            Harness.Frames(2);
            Assert.Equal("First?", DialogText());
            Answer(Localization.Loc.T("No"));
            Harness.Until(() => DialogText() == "Second?");
            Answer("c");
            Harness.Until(() => second.IsCompleted);
            Assert.False(first.Result);
            Assert.Equal(2, second.Result);
            Assert.Null(DialogText());
        }

        static bool ShownText(string text) => Root.Query<Label>().ToList().Any(l => l.text == text && Shown(l));

        [Fact]
        public void OscReachesTheManagerAndItsMonitorAndTheProgramSendsToThisMachine()
        {
            int inPort = FreeUdpPort(), outPort = FreeUdpPort();
            var settings = SystemSettings.Values;
            settings.oscInputEnabled = settings.oscOutputEnabled = true;
            settings.oscInputPort = inPort;
            settings.oscOutputPort = outPort;
            settings.oscOutputAddress = "127.0.0.1";
            Harness.Start();
            var osc = Object.FindFirstObjectByType<OSCManager>();
            string received = null;
            using var subscription = osc.OnDataReceived.Subscribe(m => received = m.address + " " + m.values[0]);

            using (var sender = new UdpClient())
            {
                // "/layer/opacity" ,i 42 as OSC 1.0 puts it on the wire
                var packet = Encoding.ASCII.GetBytes("/layer/opacity\0\0,i\0\0").Concat(new byte[] { 0, 0, 0, 42 }).ToArray();
                sender.Send(packet, packet.Length, new IPEndPoint(IPAddress.Loopback, inPort));
            }
            Harness.Until(() => received != null, 300);
            Assert.Equal("/layer/opacity 42", received);
            var monitor = Object.FindFirstObjectByType<OSCMonitorViewManager>();
            Assert.Equal("/layer/opacity: 42 type:int", monitor.oscText.text);

            using var listener = new UdpClient(new IPEndPoint(IPAddress.Loopback, outPort));
            listener.Client.ReceiveTimeout = 5000;
            osc.SendOSCMessage("/tempo/bpm", 128f);
            var remote = new IPEndPoint(IPAddress.Any, 0);
            var bytes = listener.Receive(ref remote);
            Assert.Equal("/tempo/bpm\0\0,f\0\0", Encoding.ASCII.GetString(bytes, 0, 16));
            Assert.Equal(128f, BitConverter.ToSingle(bytes.Skip(16).Take(4).Reverse().ToArray(), 0));
        }
    }
}
