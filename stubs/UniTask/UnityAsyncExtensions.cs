// Stand-in for UniTask's Unity integration (UnityAsyncExtensions, AsyncDestroyTrigger): awaiting an AsyncOperation,
// and a CancellationToken cancelled when a GameObject is destroyed.
using System;
using System.Threading;
using System.Threading.Tasks;
using Cysharp.Threading.Tasks.Triggers;
using UnityEngine;

namespace Cysharp.Threading.Tasks
{
    public static class UnityAsyncExtensions
    {
        public static UniTask ToUniTask(this AsyncOperation asyncOperation)
        {
            if (asyncOperation.isDone) return UniTask.CompletedTask;
            var source = new TaskCompletionSource<bool>();
            asyncOperation.completed += _ => source.TrySetResult(true);
            return new UniTask(source.Task);
        }

        public static UniTask.Awaiter GetAwaiter(this AsyncOperation asyncOperation) => asyncOperation.ToUniTask().GetAwaiter();

        public static CancellationToken GetCancellationTokenOnDestroy(this GameObject gameObject)
        {
            if (gameObject == null) return new CancellationToken(true);
            var trigger = gameObject.GetComponent<AsyncDestroyTrigger>() ?? gameObject.AddComponent<AsyncDestroyTrigger>();
            return trigger.CancellationToken;
        }

        public static CancellationToken GetCancellationTokenOnDestroy(this Component component) =>
            component == null ? new CancellationToken(true) : component.gameObject.GetCancellationTokenOnDestroy();
    }
}

namespace Cysharp.Threading.Tasks.Triggers
{
    [DisallowMultipleComponent]
    public sealed class AsyncDestroyTrigger : MonoBehaviour
    {
        [NonSerialized] CancellationTokenSource cancellation;
        [NonSerialized] bool awakeCalled;

        public CancellationToken CancellationToken
        {
            get
            {
                if (cancellation == null)
                {
                    cancellation = new CancellationTokenSource();
                    // An object that never becomes active gets no OnDestroy message: watch it until it wakes or is destroyed.
                    if (!awakeCalled)
                    {
                        var go = gameObject;
                        PlayerLoopRunner.Add(UnityEngine.StandIn.PlayerStage.Update, () =>
                        {
                            if (awakeCalled) return false;
                            if (go != null) return true;
                            OnDestroy();
                            return false;
                        });
                    }
                }
                return cancellation.Token;
            }
        }

        void Awake() => awakeCalled = true;

        void OnDestroy()
        {
            if (!(cancellation ??= new CancellationTokenSource()).IsCancellationRequested) cancellation.Cancel();
        }
    }
}
