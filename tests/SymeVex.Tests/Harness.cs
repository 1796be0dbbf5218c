using System;
using System.IO;
using SymeVex.Content;
using UnityEngine;
using SymeVex.Startup;
using SymeVex.UIToolkit;
using UnityEngine.StandIn;

namespace SymeVex.Tests
{
    /// <summary>Runs the program's start in this process: a fresh player, the main scene, then frames until the
    /// node editor is ready. Every job test begins here.</summary>
    public static class Harness
    {
        /// <summary>The player's persistent data and the media library of this test run, never the user's own
        /// folders; the library is set through the program's own Settings.json (it keeps its first folder for the
        /// whole process).</summary>
        static readonly string ConfigHome = Directory.CreateTempSubdirectory("symevex-tests-").FullName;

        public static void Start()
        {
            if (string.IsNullOrEmpty(Environment.GetEnvironmentVariable("XDG_CONFIG_HOME")))
                Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", ConfigHome);
            string settings = Path.Combine(Application.persistentDataPath, "Settings", "Settings.json");
            if (!File.Exists(settings))
            {
                Directory.CreateDirectory(Path.GetDirectoryName(settings));
                string library = Directory.CreateDirectory(Path.Combine(ConfigHome, "library")).FullName;
                File.WriteAllText(settings, JsonUtility.ToJson(new ContentPathManager.Settings { parentPath = library }));
            }
            Player.Reset();
            Player.Boot();
            MainScene.Build();
            Player.SceneLoaded();
            var ready = EdgeManager.instance.WaitForStartupReady.GetAwaiter();
            if (!Player.RunUntil(() => ready.IsCompleted, 600)) throw new TimeoutException("the node editor did not start");
        }

        /// <summary>Runs frames until the condition holds; fails the test if it never does.</summary>
        public static void Until(Func<bool> condition, int maxFrames = 600)
        {
            if (!Player.RunUntil(condition, maxFrames)) throw new TimeoutException("condition not reached");
        }

        public static void Frames(int count) => Player.Run(count);
    }
}
