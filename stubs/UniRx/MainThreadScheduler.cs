// Stand-in for UniRx (Scheduler.MainThread): the default scheduler of time-based operators in Unity. Work runs on
// the main thread in the Update stage of the engine stand-in's loop, timed by Time.time (scaled game time).
using System;
using System.Reactive.Concurrency;
using System.Reactive.Disposables;
using Cysharp.Threading.Tasks;
using UnityEngine;
using UnityEngine.StandIn;

namespace UniRx
{
    internal sealed class MainThreadScheduler : LocalScheduler, ISchedulerPeriodic
    {
        public static readonly MainThreadScheduler Instance = new MainThreadScheduler();

        /// <summary>
        /// Now counts scaled game time (Time.time) from the Unix epoch here, unlike UniRx, whose
        /// main-thread scheduler reports the current UTC wall clock.
        /// </summary>
        public override DateTimeOffset Now => DateTimeOffset.UnixEpoch + TimeSpan.FromSeconds(Time.time);

        public override IDisposable Schedule<TState>(TState state, TimeSpan dueTime, Func<IScheduler, TState, IDisposable> action)
        {
            var cancel = new BooleanDisposable();
            var work = new SingleAssignmentDisposable();
            double due = Time.time + dueTime.TotalSeconds;
            PlayerLoopRunner.Add(PlayerStage.Update, () =>
            {
                if (cancel.IsDisposed) return false;
                if (Time.time < due) return true;
                work.Disposable = action(this, state);
                return false;
            });
            return StableCompositeDisposable.Create(cancel, work);
        }

        public IDisposable SchedulePeriodic<TState>(TState state, TimeSpan period, Func<TState, TState> action)
        {
            var cancel = new BooleanDisposable();
            double next = Time.time + period.TotalSeconds;
            PlayerLoopRunner.Add(PlayerStage.Update, () =>
            {
                if (cancel.IsDisposed) return false;
                if (Time.time < next) return true;
                state = action(state);
                next += period.TotalSeconds;
                if (next <= Time.time) next = Time.time + period.TotalSeconds;
                return true;
            });
            return cancel;
        }

        public override IStopwatch StartStopwatch() => new GameTimeStopwatch();

        sealed class GameTimeStopwatch : IStopwatch
        {
            readonly float start = Time.time;
            public TimeSpan Elapsed => TimeSpan.FromSeconds(Time.time - start);
        }
    }
}
