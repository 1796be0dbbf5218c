// Stand-in for UniRx (Observable): the stream operators the program calls, handed on to System.Reactive.
// Time-based operators run on the main thread by default, as UniRx does in Unity (MainThreadScheduler.cs).
using System;
using System.Collections.Generic;
using Rx = System.Reactive.Linq.Observable;

namespace UniRx
{
    public static partial class Observable
    {
        public static IDisposable Subscribe<T>(this IObservable<T> source, Action<T> onNext) =>
            System.ObservableExtensions.Subscribe(source, onNext);

        // Factories
        public static IObservable<T> Empty<T>() => Rx.Empty<T>();
        public static IObservable<T> Defer<T>(Func<IObservable<T>> observableFactory) => Rx.Defer(observableFactory);
        public static IObservable<long> Interval(TimeSpan period) => Rx.Interval(period, MainThreadScheduler.Instance);

        // Filtering and projection
        public static IObservable<T> Where<T>(this IObservable<T> source, Func<T, bool> predicate) => Rx.Where(source, predicate);
        public static IObservable<TR> Select<T, TR>(this IObservable<T> source, Func<T, TR> selector) => Rx.Select(source, selector);
        public static IObservable<T> Skip<T>(this IObservable<T> source, int count) => Rx.Skip(source, count);
        public static IObservable<T> Take<T>(this IObservable<T> source, int count) => Rx.Take(source, count);
        public static IObservable<T> Take<T>(this IObservable<T> source, TimeSpan duration) => Rx.Take(source, duration, MainThreadScheduler.Instance);
        public static IObservable<T> DistinctUntilChanged<T>(this IObservable<T> source) => Rx.DistinctUntilChanged(source);
        public static IObservable<T> StartWith<T>(this IObservable<T> source, T value) => Rx.StartWith(source, value);
        public static IObservable<TAcc> Scan<T, TAcc>(this IObservable<T> source, TAcc seed, Func<TAcc, T, TAcc> accumulator) => Rx.Scan(source, seed, accumulator);
        public static IObservable<T> AsObservable<T>(this IObservable<T> source) => Rx.AsObservable(source);
        public static IObservable<Unit> AsUnitObservable<T>(this IObservable<T> source) => Rx.Select(source, _ => Unit.Default);

        public static IObservable<Pair<T>> Pairwise<T>(this IObservable<T> source) =>
            Rx.Select(Rx.Where(Rx.Buffer(source, 2, 1), b => b.Count == 2), b => new Pair<T>(b[0], b[1]));

        // Combining
        public static IObservable<T> Merge<T>(this IObservable<T> first, params IObservable<T>[] seconds) => Rx.Merge(Prepend(first, seconds));
        public static IObservable<T> Merge<T>(this IEnumerable<IObservable<T>> sources) => Rx.Merge(sources);
        public static IObservable<T> Concat<T>(this IObservable<T> first, params IObservable<T>[] seconds) => Rx.Concat(Prepend(first, seconds));
        public static IObservable<TR> CombineLatest<T1, T2, TR>(this IObservable<T1> s1, IObservable<T2> s2, Func<T1, T2, TR> selector) =>
            Rx.CombineLatest(s1, s2, selector);
        public static IObservable<TR> CombineLatest<T1, T2, T3, TR>(this IObservable<T1> s1, IObservable<T2> s2, IObservable<T3> s3,
            Func<T1, T2, T3, TR> selector) => Rx.CombineLatest(s1, s2, s3, selector);
        public static IObservable<TR> CombineLatest<T1, T2, T3, T4, TR>(this IObservable<T1> s1, IObservable<T2> s2, IObservable<T3> s3,
            IObservable<T4> s4, Func<T1, T2, T3, T4, TR> selector) => Rx.CombineLatest(s1, s2, s3, s4, selector);
        public static IObservable<TR> CombineLatest<T1, T2, T3, T4, T5, TR>(this IObservable<T1> s1, IObservable<T2> s2, IObservable<T3> s3,
            IObservable<T4> s4, IObservable<T5> s5, Func<T1, T2, T3, T4, T5, TR> selector) => Rx.CombineLatest(s1, s2, s3, s4, s5, selector);

        // Repeats the source while each round yields at least one value; an empty round ends the repetition.
        public static IObservable<T> RepeatSafe<T>(this IObservable<T> source) => Rx.Create<T>(observer =>
        {
            var serial = new System.Reactive.Disposables.SerialDisposable();
            var stopped = false;
            void Round()
            {
                var gotValue = false;
                serial.Disposable = source.Subscribe(v => { gotValue = true; observer.OnNext(v); }, observer.OnError, () =>
                {
                    if (gotValue && !stopped) Round(); else observer.OnCompleted();
                });
            }
            Round();
            return System.Reactive.Disposables.Disposable.Create(() => { stopped = true; serial.Dispose(); });
        });

        // Time (on the main thread)
        public static IObservable<T> Delay<T>(this IObservable<T> source, TimeSpan dueTime) => Rx.Delay(source, dueTime, MainThreadScheduler.Instance);
        public static IObservable<T> Throttle<T>(this IObservable<T> source, TimeSpan dueTime) => Rx.Throttle(source, dueTime, MainThreadScheduler.Instance);

        static IEnumerable<IObservable<T>> Prepend<T>(IObservable<T> first, IObservable<T>[] rest)
        {
            yield return first;
            foreach (var s in rest) yield return s;
        }
    }
}
