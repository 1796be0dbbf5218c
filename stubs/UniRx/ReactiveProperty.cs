// Stand-in for UniRx (ReactiveProperty<T>): a value that notifies its current value on subscribe and then each change.
using System;
using System.Collections.Generic;

namespace UniRx
{
    public interface IReadOnlyReactiveProperty<T> : IObservable<T>
    {
        T Value { get; }
        bool HasValue { get; }
    }

    [Serializable]
    public class ReactiveProperty<T> : IReadOnlyReactiveProperty<T>, IDisposable
    {
        T value;
        [NonSerialized] System.Reactive.Subjects.Subject<T> subject;
        [NonSerialized] bool isDisposed;

        public ReactiveProperty() { }
        public ReactiveProperty(T initialValue) { value = initialValue; }

        protected virtual IEqualityComparer<T> EqualityComparer => EqualityComparer<T>.Default;

        public T Value
        {
            get => value;
            set { if (!EqualityComparer.Equals(this.value, value)) SetValueAndForceNotify(value); }
        }

        public bool HasValue => true;

        public void SetValueAndForceNotify(T value)
        {
            this.value = value;
            if (!isDisposed) subject?.OnNext(value);
        }

        public IDisposable Subscribe(IObserver<T> observer)
        {
            if (isDisposed) { observer.OnCompleted(); return System.Reactive.Disposables.Disposable.Empty; }
            observer.OnNext(value);
            return (subject ??= new System.Reactive.Subjects.Subject<T>()).Subscribe(observer);
        }

        public void Dispose()
        {
            if (isDisposed) return;
            isDisposed = true;
            subject?.OnCompleted();
            subject?.Dispose();
        }

        public override string ToString() => value == null ? "(null)" : value.ToString();
    }

    public static class ReactivePropertyExtensions
    {
        public static IObservable<T> SkipLatestValueOnSubscribe<T>(this IReadOnlyReactiveProperty<T> source) =>
            source.HasValue ? source.Skip(1) : source;
    }
}
