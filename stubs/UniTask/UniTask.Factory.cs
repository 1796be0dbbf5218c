// Stand-in for UniTask (UniTask static factory): completed tasks, frame and time waits on the player loop,
// thread switches and WhenAll/WhenAny.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.StandIn;

namespace Cysharp.Threading.Tasks
{
    /// <summary>
    /// Each Last timing runs in the same stage as its plain one, and both TimeUpdate timings go to
    /// the end-of-frame stage (see PlayerLoopRunner.ToStage), unlike UniTask, which runs a Last
    /// timing after the others of its stage and runs TimeUpdate in Unity's own TimeUpdate phase,
    /// not at the end of the frame.
    /// </summary>
    public enum PlayerLoopTiming
    {
        Initialization = 0, LastInitialization = 1, EarlyUpdate = 2, LastEarlyUpdate = 3, FixedUpdate = 4, LastFixedUpdate = 5,
        PreUpdate = 6, LastPreUpdate = 7, Update = 8, LastUpdate = 9, PreLateUpdate = 10, LastPreLateUpdate = 11,
        PostLateUpdate = 12, LastPostLateUpdate = 13, TimeUpdate = 14, LastTimeUpdate = 15,
    }

    public enum DelayType { DeltaTime, UnscaledDeltaTime, Realtime }

    public readonly partial struct UniTask
    {
        public static readonly UniTask CompletedTask = default;

        public static UniTask<T> FromResult<T>(T value) => new UniTask<T>(value);

        // Completes at a pass of the timing's stage: the first pass for which done() is true; checked again every pass.
        static UniTask OnLoop(PlayerLoopTiming timing, CancellationToken token, Func<bool> done)
        {
            if (token.IsCancellationRequested) return new UniTask(Task.FromCanceled(token));
            var source = new TaskCompletionSource<bool>();
            PlayerLoopRunner.Add(PlayerLoopRunner.ToStage(timing), () =>
            {
                if (token.IsCancellationRequested) { source.TrySetCanceled(token); return false; }
                bool finished;
                try { finished = done(); }
                catch (Exception e) { source.TrySetException(e); return false; }
                if (finished) source.TrySetResult(true);
                return !finished;
            });
            return new UniTask(source.Task);
        }

        public static UniTask Yield(PlayerLoopTiming timing = PlayerLoopTiming.Update, CancellationToken cancellationToken = default) =>
            OnLoop(timing, cancellationToken, () => true);
        public static UniTask Yield(CancellationToken cancellationToken) => Yield(PlayerLoopTiming.Update, cancellationToken);

        public static UniTask NextFrame(PlayerLoopTiming timing = PlayerLoopTiming.Update, CancellationToken cancellationToken = default)
        {
            int frame = Time.frameCount;
            return OnLoop(timing, cancellationToken, () => Time.frameCount != frame);
        }

        /// <summary>Completes in the timing's stage of the frame delayFrameCount frames after the current one.</summary>
        public static UniTask DelayFrame(int delayFrameCount, PlayerLoopTiming delayTiming = PlayerLoopTiming.Update, CancellationToken cancellationToken = default)
        {
            if (delayFrameCount < 0) throw new ArgumentOutOfRangeException(nameof(delayFrameCount));
            int target = Time.frameCount + delayFrameCount;
            return OnLoop(delayTiming, cancellationToken, () => Time.frameCount >= target);
        }

        public static UniTask Delay(int millisecondsDelay, bool ignoreTimeScale = false, PlayerLoopTiming delayTiming = PlayerLoopTiming.Update,
            CancellationToken cancellationToken = default) =>
            Delay(TimeSpan.FromMilliseconds(millisecondsDelay), ignoreTimeScale ? DelayType.UnscaledDeltaTime : DelayType.DeltaTime, delayTiming, cancellationToken);
        public static UniTask Delay(TimeSpan delayTimeSpan, bool ignoreTimeScale = false, PlayerLoopTiming delayTiming = PlayerLoopTiming.Update,
            CancellationToken cancellationToken = default) =>
            Delay(delayTimeSpan, ignoreTimeScale ? DelayType.UnscaledDeltaTime : DelayType.DeltaTime, delayTiming, cancellationToken);
        public static UniTask Delay(int millisecondsDelay, DelayType delayType, PlayerLoopTiming delayTiming = PlayerLoopTiming.Update,
            CancellationToken cancellationToken = default) =>
            Delay(TimeSpan.FromMilliseconds(millisecondsDelay), delayType, delayTiming, cancellationToken);

        public static UniTask Delay(TimeSpan delayTimeSpan, DelayType delayType, PlayerLoopTiming delayTiming = PlayerLoopTiming.Update,
            CancellationToken cancellationToken = default)
        {
            if (delayTimeSpan < TimeSpan.Zero) throw new ArgumentOutOfRangeException(nameof(delayTimeSpan));
            double seconds = delayTimeSpan.TotalSeconds;
            switch (delayType)
            {
                case DelayType.Realtime:
                    var watch = Stopwatch.StartNew();
                    return OnLoop(delayTiming, cancellationToken, () => watch.Elapsed.TotalSeconds >= seconds);
                case DelayType.UnscaledDeltaTime:
                    double unscaledEnd = Time.unscaledTime + seconds;
                    return OnLoop(delayTiming, cancellationToken, () => Time.unscaledTime >= unscaledEnd);
                default:
                    double end = Time.time + seconds;
                    return OnLoop(delayTiming, cancellationToken, () => Time.time >= end);
            }
        }

        public static UniTask WaitUntil(Func<bool> predicate, PlayerLoopTiming timing = PlayerLoopTiming.Update, CancellationToken cancellationToken = default) =>
            OnLoop(timing, cancellationToken, predicate);

        // Threads
        public static SwitchToMainThreadAwaitable SwitchToMainThread(CancellationToken cancellationToken = default) => default;
        public static SwitchToThreadPoolAwaitable SwitchToThreadPool() => default;

        public static async UniTask RunOnThreadPool(Action action, bool configureAwait = true, CancellationToken cancellationToken = default)
        {
            cancellationToken.ThrowIfCancellationRequested();
            await SwitchToThreadPool();
            try { action(); }
            finally { if (configureAwait) await Yield(); }
        }

        public static async UniTask RunOnThreadPool(Func<UniTask> action, bool configureAwait = true, CancellationToken cancellationToken = default)
        {
            cancellationToken.ThrowIfCancellationRequested();
            await SwitchToThreadPool();
            try { await action(); }
            finally { if (configureAwait) await Yield(); }
        }

        public static async UniTask<T> RunOnThreadPool<T>(Func<T> func, bool configureAwait = true, CancellationToken cancellationToken = default)
        {
            cancellationToken.ThrowIfCancellationRequested();
            await SwitchToThreadPool();
            try { return func(); }
            finally { if (configureAwait) await Yield(); }
        }

        // WhenAll / WhenAny
        public static UniTask WhenAll(IEnumerable<UniTask> tasks) => new UniTask(Task.WhenAll(tasks.Select(t => t.AsTask())));
        public static UniTask WhenAll(IEnumerable<Task> tasks) => new UniTask(Task.WhenAll(tasks));

        /// <summary>Completes with the index of the first task that completes.</summary>
        public static async UniTask<int> WhenAny(params UniTask[] tasks)
        {
            var all = tasks.Select(t => t.AsTask()).ToArray();
            var first = await new UniTask<Task>(Task.WhenAny(all));
            await new UniTask(first);
            return Array.IndexOf(all, first);
        }
    }

    public readonly struct SwitchToMainThreadAwaitable
    {
        public Awaiter GetAwaiter() => default;

        public readonly struct Awaiter : ICriticalNotifyCompletion
        {
            public bool IsCompleted => Player.MainThread;
            /// <summary>
            /// SwitchToMainThread does not pass its cancellationToken on, so this never throws,
            /// unlike UniTask, whose awaiter throws OperationCanceledException here when that token
            /// has been cancelled.
            /// </summary>
            public void GetResult() { }
            public void OnCompleted(Action continuation) => Player.Post(continuation);
            public void UnsafeOnCompleted(Action continuation) => Player.Post(continuation);
        }
    }

    public readonly struct SwitchToThreadPoolAwaitable
    {
        public Awaiter GetAwaiter() => default;

        public readonly struct Awaiter : ICriticalNotifyCompletion
        {
            public bool IsCompleted => false;
            public void GetResult() { }
            public void OnCompleted(Action continuation) => ThreadPool.QueueUserWorkItem(_ => continuation());
            public void UnsafeOnCompleted(Action continuation) => ThreadPool.UnsafeQueueUserWorkItem(_ => continuation(), null);
        }
    }
}
