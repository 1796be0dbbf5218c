using System;
using SymeVex.Startup;
using SymeVex.UIToolkit;
using UnityEngine.StandIn;

namespace SymeVex.Tests
{
    /// <summary>Runs the program's start in this process: a fresh player, the main scene, then frames until the
    /// node editor is ready. Every job test begins here.</summary>
    public static class Harness
    {
        /// <summary>The player's persistent data of this test run: never the user's own folder.</summary>
        static readonly string ConfigHome = System.IO.Directory.CreateTempSubdirectory("symevex-tests-").FullName;

        public static void Start()
        {
            if (string.IsNullOrEmpty(Environment.GetEnvironmentVariable("XDG_CONFIG_HOME")))
                Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", ConfigHome);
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
