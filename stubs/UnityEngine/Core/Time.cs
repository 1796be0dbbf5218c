// Stand-in for the Unity engine (Time): advanced by the player loop from a real clock.
using System;
using System.Diagnostics;

namespace UnityEngine
{
    public static partial class Time
    {
        static readonly Stopwatch s_Clock = Stopwatch.StartNew();
        static double s_LastFrameReal = -1, s_Time, s_UnscaledTime, s_FixedTime, s_FixedUnscaledTime;
        static float s_DeltaTime, s_UnscaledDeltaTime, s_SmoothDeltaTime;
        static int s_FrameCount;
        static bool s_InFixedStep;

        internal static double RealNow => s_Clock.Elapsed.TotalSeconds;

        public static float time => s_InFixedStep ? (float)s_FixedTime : (float)s_Time;
        public static double timeAsDouble => s_InFixedStep ? s_FixedTime : s_Time;
        public static float deltaTime => s_InFixedStep ? fixedDeltaTime : s_DeltaTime;
        public static float unscaledTime => (float)s_UnscaledTime;
        public static double unscaledTimeAsDouble => s_UnscaledTime;
        public static float unscaledDeltaTime => s_UnscaledDeltaTime;
        public static float smoothDeltaTime => s_SmoothDeltaTime;
        public static float realtimeSinceStartup => (float)RealNow;
        public static double realtimeSinceStartupAsDouble => RealNow;
        /// <summary>
        /// This returns the same scaled total that time gives outside fixed steps, and only Reset
        /// brings it back to zero. Unity counts this value from the last scene load.
        /// </summary>
        public static float timeSinceLevelLoad => (float)s_Time;
        public static int frameCount => s_FrameCount;
        public static float fixedTime => (float)s_FixedTime;
        public static double fixedTimeAsDouble => s_FixedTime;
        public static float fixedUnscaledTime => (float)s_FixedUnscaledTime;
        public static bool inFixedTimeStep => s_InFixedStep;
        public static float timeScale { get; set; } = 1f;
        public static float fixedDeltaTime { get; set; } = 0.02f;
        public static float maximumDeltaTime { get; set; } = 1f / 3f;

        internal static void BeginFrame()
        {
            double now = RealNow;
            double real = s_LastFrameReal < 0 ? fixedDeltaTime : now - s_LastFrameReal;
            s_LastFrameReal = now;
            float dt = (float)Math.Min(real, maximumDeltaTime);
            s_UnscaledDeltaTime = dt;
            s_DeltaTime = dt * timeScale;
            s_SmoothDeltaTime = s_FrameCount == 0 ? s_DeltaTime : s_SmoothDeltaTime + (s_DeltaTime - s_SmoothDeltaTime) * 0.2f;
            s_UnscaledTime += dt;
            s_Time += s_DeltaTime;
            s_FrameCount++;
        }

        // Advances fixed time by one step if a step is due; the caller runs that step's FixedUpdate.
        internal static bool NextFixedStep()
        {
            if (fixedDeltaTime <= 0f || s_FixedTime + fixedDeltaTime > s_Time) { s_InFixedStep = false; return false; }
            s_FixedTime += fixedDeltaTime;
            s_FixedUnscaledTime += timeScale > 0f ? fixedDeltaTime / timeScale : fixedDeltaTime;
            s_InFixedStep = true;
            return true;
        }
        internal static void EndFixedSteps()
        {
            s_InFixedStep = false;
            if (s_FixedTime + maximumDeltaTime < s_Time) s_FixedTime = s_Time;
        }

        internal static void Reset()
        {
            s_LastFrameReal = -1;
            s_Time = s_UnscaledTime = s_FixedTime = s_FixedUnscaledTime = 0;
            s_DeltaTime = s_UnscaledDeltaTime = s_SmoothDeltaTime = 0f;
            s_FrameCount = 0;
            s_InFixedStep = false;
            timeScale = 1f;
        }
    }
}
