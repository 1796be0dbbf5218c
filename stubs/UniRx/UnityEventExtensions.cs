// Stand-in for UniRx (UnityEventExtensions): a UnityEvent's invocations as a stream.
using System;
using UnityEngine.Events;
using Rx = System.Reactive.Linq.Observable;

namespace UniRx
{
    public static class UnityEventExtensions
    {
        public static IObservable<Unit> AsObservable(this UnityEvent unityEvent) => Rx.Create<Unit>(observer =>
        {
            UnityAction handler = () => observer.OnNext(Unit.Default);
            unityEvent.AddListener(handler);
            return Disposable.Create(() => unityEvent.RemoveListener(handler));
        });

        public static IObservable<T> AsObservable<T>(this UnityEvent<T> unityEvent) => Rx.Create<T>(observer =>
        {
            UnityAction<T> handler = observer.OnNext;
            unityEvent.AddListener(handler);
            return Disposable.Create(() => unityEvent.RemoveListener(handler));
        });
    }
}
