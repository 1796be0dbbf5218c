using System;
using System.IO;
using System.Linq;
using SymeVex.Content;
using SymeVex.Serialize;
using SymeVex.Startup;
using SymeVex.UIToolkit;
using UnityEngine;
using UnityEngine.StandIn;
using UnityEngine.UIElements;

namespace SymeVex.Tests
{
    /// <summary>Runs the program's start in this process: a fresh player, the main scene, then frames until the
    /// node editor is ready and the start's own sequence is through. Every job test begins here.</summary>
    public static class Harness
    {
        /// <summary>The player's persistent data and the media library of this test run, never the user's own
        /// folders; the library is set through the program's own Settings.json (it keeps its first folder for the
        /// whole process).</summary>
        static readonly string ConfigHome = Directory.CreateTempSubdirectory("symevex-tests-").FullName;

        /// <summary>The start as a user without a licence goes through it: "Continue in Demo" in the licence
        /// dialog the online edition opens (unless <paramref name="continueInDemo"/> is false), the startup mode
        /// chosen in the settings (Empty: a blank project; null: as the test set it), the previous run ended; then
        /// frames until the start's sequence is through, unless <paramref name="untilStarted"/> is false (a dialog of
        /// the start waits for the test's answer).</summary>
        public static void Start(bool continueInDemo = true, StartupMode? startup = StartupMode.Empty, bool untilStarted = true)
        {
            UseTestLibrary();
            if (startup != null)
            {
                StartupConfig.Mode = startup.Value;
                StartupConfig.EndLoadGuard();
                StartupConfig.EndSession();
            }
            // Work the previous run left going (frame waits of its async chains) ends in its own scene first: a test
            // process runs many starts, a user's machine one.
            for (int i = 0; i < 30 && UnityEngine.Object.FindFirstObjectByType<EdgeManager>() != null; i++) Player.Frame();
            Player.Reset();
            Player.Boot();
            MainScene.Build();
            Player.SceneLoaded();
            var ready = EdgeManager.instance.WaitForStartupReady.GetAwaiter();
            if (!Player.RunUntil(() => ready.IsCompleted, 600)) throw new TimeoutException("the node editor did not start");
            if (!continueInDemo) return;
            string demo = Localization.Loc.T("Continue in Demo");
            Until(() => Button(demo) != null);
            Click(Button(demo));
            if (untilStarted) Until(() => AutoSaveManager.Armed && !Shown(MainScene.Document.rootVisualElement.Q("LoadingOverlay")));
        }

        /// <summary>Set when the test assembly loads, before any test reads a setting: a test that runs first
        /// must not read or write the user's own settings or library either.</summary>
        [System.Runtime.CompilerServices.ModuleInitializer]
        internal static void UseTestFolders()
        {
            if (string.IsNullOrEmpty(Environment.GetEnvironmentVariable("XDG_CONFIG_HOME")))
                Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", ConfigHome);
            UseTestLibrary();
        }

        /// <summary>The test library in the settings of the current config folder (a test may have its own).</summary>
        static void UseTestLibrary()
        {
            string settings = Path.Combine(Application.persistentDataPath, "Settings", "Settings.json");
            if (File.Exists(settings)) return;
            Directory.CreateDirectory(Path.GetDirectoryName(settings));
            string library = Directory.CreateDirectory(Path.Combine(ConfigHome, "library")).FullName;
            File.WriteAllText(settings, JsonUtility.ToJson(new ContentPathManager.Settings { parentPath = library }));
        }

        /// <summary>Runs frames until the condition holds; fails the test if it never does.</summary>
        public static void Until(Func<bool> condition, int maxFrames = 600)
        {
            if (!Player.RunUntil(condition, maxFrames)) throw new TimeoutException("condition not reached");
        }

        public static void Frames(int count) => Player.Run(count);

        /// <summary>Opens a menu of the menu bar and picks one of its items.</summary>
        public static void ChooseMenu(string menu, string item)
        {
            Click(Button(menu, "menu-button"));
            Click(Button(item, "menu-item"));
        }

        static Button Button(string text, string className = null) =>
            MainScene.Document.rootVisualElement.Query<Button>(className: className).ToList().LastOrDefault(b => b.text == text && Shown(b));

        static bool Shown(VisualElement element)
        {
            for (var e = element; e != null; e = e.parent)
                if (e.resolvedStyle.display == DisplayStyle.None) return false;
            return element != null;
        }

        /// <summary>Clicks the element once it is the one under the pointer (a loading screen may cover it first).</summary>
        static void Click(VisualElement element)
        {
            Until(() =>
            {
                UIElementsRuntime.ValidateLayout();
                for (var e = element.panel.Pick(element.worldBound.center); e != null; e = e.parent)
                    if (e == element) return true;
                return false;
            });
            UIElementsInput.Click(element);
            Frames(1);
        }
    }
}
