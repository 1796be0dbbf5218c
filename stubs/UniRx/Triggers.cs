// Stand-in for UniRx (UniRx.Triggers): components that turn a GameObject's messages (OnDestroy, Update) into streams.
using System;
using UnityEngine;
using UnityEngine.StandIn;
using Cysharp.Threading.Tasks;
using Rx = System.Reactive.Linq.Observable;

namespace UniRx.Triggers
{
    [DisallowMultipleComponent]
    public class ObservableDestroyTrigger : MonoBehaviour
    {
        [NonSerialized] bool awakeCalled, calledDestroy, monitoring;
        [NonSerialized] Subject<Unit> onDestroy;
        [NonSerialized] CompositeDisposable disposablesOnDestroy;

        void Awake() => awakeCalled = true;

        void OnDestroy() => ForceRaiseOnDestroy();

        void ForceRaiseOnDestroy()
        {
            if (calledDestroy) return;
            calledDestroy = true;
            disposablesOnDestroy?.Dispose();
            onDestroy?.OnNext(Unit.Default);
            onDestroy?.OnCompleted();
        }

        public IObservable<Unit> OnDestroyAsObservable()
        {
            if (this == null || calledDestroy) return Rx.Return(Unit.Default);
            return onDestroy ??= new Subject<Unit>();
        }

        public void AddDisposableOnDestroy(IDisposable disposable)
        {
            if (calledDestroy) { disposable.Dispose(); return; }
            (disposablesOnDestroy ??= new CompositeDisposable()).Add(disposable);
            // An object that never becomes active gets no OnDestroy message: watch it until it wakes or is destroyed.
            if (!awakeCalled && !monitoring)
            {
                monitoring = true;
                var go = gameObject;
                PlayerLoopRunner.Add(PlayerStage.EndOfFrame, () =>
                {
                    if (awakeCalled || calledDestroy) return false;
                    if (go != null) return true;
                    ForceRaiseOnDestroy();
                    return false;
                });
            }
        }
    }

    [DisallowMultipleComponent]
    public class ObservableUpdateTrigger : MonoBehaviour
    {
        [NonSerialized] Subject<Unit> update;

        void Update() => update?.OnNext(Unit.Default);

        void OnDestroy() => update?.OnCompleted();

        public IObservable<Unit> UpdateAsObservable() => update ??= new Subject<Unit>();
    }

    public static class ObservableTriggerExtensions
    {
        public static IObservable<Unit> OnDestroyAsObservable(this GameObject gameObject)
        {
            if (gameObject == null) return Rx.Return(Unit.Default);
            return GetOrAdd<ObservableDestroyTrigger>(gameObject).OnDestroyAsObservable();
        }

        public static IObservable<Unit> OnDestroyAsObservable(this Component component)
        {
            if (component == null || component.gameObject == null) return Rx.Return(Unit.Default);
            return component.gameObject.OnDestroyAsObservable();
        }

        public static IObservable<Unit> UpdateAsObservable(this Component component)
        {
            if (component == null || component.gameObject == null) return Observable.Empty<Unit>();
            return GetOrAdd<ObservableUpdateTrigger>(component.gameObject).UpdateAsObservable();
        }

        static T GetOrAdd<T>(GameObject gameObject) where T : Component =>
            gameObject.GetComponent<T>() ?? gameObject.AddComponent<T>();
    }
}
