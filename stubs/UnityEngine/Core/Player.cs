// Stand-in for the Unity player (the engine's own start and frame loop). Not a Unity API: this is the stand-in's
// own driver, called by the program's start (Main) and by the tests.
using System;

namespace UnityEngine.StandIn
{
    /// <summary>Stages of one frame, in the order the loop runs them. Other stand-ins (UniTask, UniRx, DOTween)
    /// hook their per-frame work here.</summary>
    public enum PlayerStage { Initialization, EarlyUpdate, FixedUpdate, PreUpdate, Update, PreLateUpdate, PostLateUpdate, EndOfFrame }

    public static partial class Player
    {
        // Implemented in PlayerLoop.cs (engine core).
        // Boot(): runs the [RuntimeInitializeOnLoadMethod] phases SubsystemRegistration, AfterAssembliesLoaded,
        //         BeforeSplashScreen, BeforeSceneLoad of every loaded assembly.
        // SceneLoaded(): runs the AfterSceneLoad phase (the default phase too), after the scene's Awake/OnEnable.
        // Frame(): one frame (Time advanced; Start, Update, coroutines, posted main-thread work, LateUpdate,
        //          end of frame, deferred Destroy; the hooks of each stage).
        // Run(maxFrames): frames until Application.Quit (returns its exit code) or maxFrames (-1: no limit; the
        //         player's own run, whose window SIGINT and SIGTERM close, see RequestClose).
        // RunUntil(cond, maxFrames): frames until cond() is true; returns cond().
        // Hook(stage, action): action runs at that stage of every frame; dispose the result to remove it (hooks
        //         outlive Reset: they belong to the stand-ins).
        // Post(action): runs on the main thread at the next frame; MainThread: true on the loop's thread (the thread
        //         that last called Boot/Frame, which also gets the SynchronizationContext that runs `await`
        //         continuations there).
        // ExitCode: the code given to Application.Quit once the quit has run (OnApplicationQuit, quitting, every
        //         object destroyed); null while the player runs.
        // Reset(): destroys every object and clears the loop's state (between test classes).
    }
}
