// Stand-in for UniTask's player-loop runners: per-stage lists of steps run by the engine stand-in's loop
// (UnityEngine.StandIn.Player). Shared by the UniTask, UniRx and DOTween stand-ins; not a plug-in API.
using System;
using System.Collections.Generic;
using UnityEngine.StandIn;

namespace Cysharp.Threading.Tasks
{
    internal static class PlayerLoopRunner
    {
        sealed class Runner
        {
            readonly List<Func<bool>> items = new List<Func<bool>>();
            readonly List<Func<bool>> pending = new List<Func<bool>>();

            public void Add(Func<bool> step) { lock (pending) pending.Add(step); }

            // A step added while the stage runs waits for the next pass; a step returning false is dropped.
            public void Run()
            {
                lock (pending) { items.AddRange(pending); pending.Clear(); }
                int kept = 0;
                for (int i = 0; i < items.Count; i++)
                {
                    var step = items[i];
                    bool keep;
                    try { keep = step(); }
                    catch (Exception e) { LogException(e); keep = false; }
                    if (keep) items[kept++] = step;
                }
                items.RemoveRange(kept, items.Count - kept);
            }
        }

        static readonly Runner[] runners = CreateRunners();

        static Runner[] CreateRunners()
        {
            var stages = (PlayerStage[])Enum.GetValues(typeof(PlayerStage));
            var result = new Runner[stages.Length];
            foreach (var stage in stages)
            {
                var runner = result[(int)stage] = new Runner();
                Player.Hook(stage, runner.Run);
            }
            return result;
        }

        /// <summary>Runs step at every pass of stage, from the next one on, until it returns false. Any thread.</summary>
        public static void Add(PlayerStage stage, Func<bool> step) => runners[(int)stage].Add(step);

        public static PlayerStage ToStage(PlayerLoopTiming timing) => timing switch
        {
            PlayerLoopTiming.Initialization or PlayerLoopTiming.LastInitialization => PlayerStage.Initialization,
            PlayerLoopTiming.EarlyUpdate or PlayerLoopTiming.LastEarlyUpdate => PlayerStage.EarlyUpdate,
            PlayerLoopTiming.FixedUpdate or PlayerLoopTiming.LastFixedUpdate => PlayerStage.FixedUpdate,
            PlayerLoopTiming.PreUpdate or PlayerLoopTiming.LastPreUpdate => PlayerStage.PreUpdate,
            PlayerLoopTiming.Update or PlayerLoopTiming.LastUpdate => PlayerStage.Update,
            PlayerLoopTiming.PreLateUpdate or PlayerLoopTiming.LastPreLateUpdate => PlayerStage.PreLateUpdate,
            PlayerLoopTiming.PostLateUpdate or PlayerLoopTiming.LastPostLateUpdate => PlayerStage.PostLateUpdate,
            _ => PlayerStage.EndOfFrame,
        };

        public static void LogException(Exception e) => UnityEngine.Debug.LogException(e);
    }
}
