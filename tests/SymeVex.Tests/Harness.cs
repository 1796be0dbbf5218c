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
        public static void Start()
        {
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
