// Stand-in for UniTask's Unity integration (UnityAsyncExtensions, UnityWebRequestException, AsyncDestroyTrigger):
// awaiting an AsyncOperation, a web request or a button click; a CancellationToken cancelled when a GameObject is destroyed.
using System;
using System.Threading;
using System.Threading.Tasks;
using Cysharp.Threading.Tasks.Triggers;
using UnityEngine;
using UnityEngine.Networking;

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

        /// <summary>Awaiting a request gives the request; a connection, protocol or data error throws UnityWebRequestException.</summary>
        public static UniTask<UnityWebRequest>.Awaiter GetAwaiter(this UnityWebRequestAsyncOperation asyncOperation) =>
            AwaitRequest(asyncOperation).GetAwaiter();

        static async UniTask<UnityWebRequest> AwaitRequest(UnityWebRequestAsyncOperation asyncOperation)
        {
            await asyncOperation.ToUniTask();
            var request = asyncOperation.webRequest;
            if (request.result == UnityWebRequest.Result.ConnectionError || request.result == UnityWebRequest.Result.ProtocolError
                || request.result == UnityWebRequest.Result.DataProcessingError)
                throw new UnityWebRequestException(request);
            return request;
        }

        /// <summary>Completes at the button's next click.</summary>
        public static UniTask OnClickAsync(this UnityEngine.UI.Button button)
        {
            var source = new TaskCompletionSource<bool>();
            UnityEngine.Events.UnityAction handler = null;
            handler = () => { button.onClick.RemoveListener(handler); source.TrySetResult(true); };
            button.onClick.AddListener(handler);
            return new UniTask(source.Task);
        }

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

namespace Cysharp.Threading.Tasks
{
    public class UnityWebRequestException : Exception
    {
        /// <summary>
        /// This stub keeps only the message; UniTask's exception also exposes the request, its
        /// error, response text and response code as properties.
        /// </summary>
        public UnityWebRequestException(UnityWebRequest unityWebRequest)
            : base(unityWebRequest.error + (unityWebRequest.downloadHandler?.text is string text && text.Length > 0 ? Environment.NewLine + text : ""))
        {
        }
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
