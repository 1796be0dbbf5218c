// Stand-in for UniRx (frame operators and AddTo): streams counted in frames of the engine stand-in's loop, and
// disposables tied to a collection or to a GameObject's destruction.
using System;
using System.Collections.Generic;
using System.Reactive.Disposables;
using Cysharp.Threading.Tasks;
using UniRx.Triggers;
using UnityEngine;
using UnityEngine.StandIn;
using Rx = System.Reactive.Linq.Observable;

namespace UniRx
{
    public enum FrameCountType { Update, FixedUpdate, EndOfFrame }

    public static partial class Observable
    {
        static PlayerStage Stage(FrameCountType type) =>
            type == FrameCountType.FixedUpdate ? PlayerStage.FixedUpdate : type == FrameCountType.EndOfFrame ? PlayerStage.EndOfFrame : PlayerStage.Update;

        /// <summary>The frame count since subscription (0, 1, ...) at each Update from the next one on.</summary>
        public static IObservable<long> EveryUpdate() => Rx.Create<long>(observer =>
        {
            long count = 0;
            var cancel = new BooleanDisposable();
            PlayerLoopRunner.Add(PlayerStage.Update, () =>
            {
                if (cancel.IsDisposed) return false;
                observer.OnNext(count++);
                return true;
            });
            return cancel;
        });

        /// <summary>0 once dueTimeFrameCount frames after subscription, then completion.</summary>
        public static IObservable<long> TimerFrame(int dueTimeFrameCount, FrameCountType frameCountType = FrameCountType.Update) => Rx.Create<long>(observer =>
        {
            int target = Time.frameCount + dueTimeFrameCount;
            var cancel = new BooleanDisposable();
            PlayerLoopRunner.Add(Stage(frameCountType), () =>
            {
                if (cancel.IsDisposed) return false;
                if (Time.frameCount < target) return true;
                observer.OnNext(0L);
                observer.OnCompleted();
                return false;
            });
            return cancel;
        });

        /// <summary>The latest value once frameCount frames have passed without a newer one.</summary>
        public static IObservable<T> ThrottleFrame<T>(this IObservable<T> source, int frameCount, FrameCountType frameCountType = FrameCountType.Update) =>
            Rx.Create<T>(observer =>
            {
                var timer = new SerialDisposable();
                T latest = default;
                bool hasValue = false;
                long id = 0;
                var subscription = source.Subscribe(x =>
                {
                    latest = x;
                    hasValue = true;
                    long current = ++id;
                    timer.Disposable = TimerFrame(frameCount, frameCountType).Subscribe(_ =>
                    {
                        if (id != current || !hasValue) return;
                        hasValue = false;
                        observer.OnNext(latest);
                    });
                }, ex => { timer.Dispose(); observer.OnError(ex); }, () =>
                {
                    timer.Dispose();
                    if (hasValue) observer.OnNext(latest);
                    observer.OnCompleted();
                });
                return StableCompositeDisposable.Create(subscription, timer);
            });
    }

    public static class DisposableExtensions
    {
        public static T AddTo<T>(this T disposable, ICollection<IDisposable> container) where T : IDisposable
        {
            // A null container here fails with a NullReferenceException from Add, and a null
            // disposable reaches the container unchecked, while UniRx throws ArgumentNullException
            // for either.
            container.Add(disposable);
            return disposable;
        }

        /// <summary>Disposes when the GameObject is destroyed (at once if it already is).</summary>
        public static T AddTo<T>(this T disposable, GameObject gameObject) where T : IDisposable
        {
            if (gameObject == null) { disposable.Dispose(); return disposable; }
            var trigger = gameObject.GetComponent<ObservableDestroyTrigger>() ?? gameObject.AddComponent<ObservableDestroyTrigger>();
            trigger.AddDisposableOnDestroy(disposable);
            return disposable;
        }

        public static T AddTo<T>(this T disposable, Component gameObjectComponent) where T : IDisposable
        {
            if (gameObjectComponent == null) { disposable.Dispose(); return disposable; }
            return AddTo(disposable, gameObjectComponent.gameObject);
        }
    }
}
