// Stand-in for UniTask (UniTaskCompletionSource, UniTaskScheduler, UniTaskExtensions): completion sources over
// TaskCompletionSource, the report of unobserved exceptions, Forget and SuppressCancellationThrow.
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Cysharp.Threading.Tasks
{
    public class UniTaskCompletionSource
    {
        readonly TaskCompletionSource<bool> source = new TaskCompletionSource<bool>();
        public UniTask Task => new UniTask(source.Task);
        public bool TrySetResult() => source.TrySetResult(true);
        public bool TrySetException(Exception exception) => source.TrySetException(exception);
        public bool TrySetCanceled(CancellationToken cancellationToken = default) => source.TrySetCanceled(cancellationToken);
    }

    public class UniTaskCompletionSource<T>
    {
        readonly TaskCompletionSource<T> source = new TaskCompletionSource<T>();
        public UniTask<T> Task => new UniTask<T>(source.Task);
        public bool TrySetResult(T result) => source.TrySetResult(result);
        public bool TrySetException(Exception exception) => source.TrySetException(exception);
        public bool TrySetCanceled(CancellationToken cancellationToken = default) => source.TrySetCanceled(cancellationToken);
    }

    public static class UniTaskScheduler
    {
        public static event Action<Exception> UnobservedTaskException;

        // As UniTask does by default, a cancellation is not reported; other exceptions go to the handlers, else to the log.
        internal static void PublishUnobservedTaskException(Exception ex)
        {
            if (ex is OperationCanceledException) return;
            if (UnobservedTaskException != null) UnobservedTaskException(ex);
            else PlayerLoopRunner.LogException(ex);
        }
    }

    public static class UniTaskExtensions
    {
        public static void Forget(this UniTask task)
        {
            var awaiter = task.GetAwaiter();
            if (awaiter.IsCompleted) Observe(task.AsTask());
            else awaiter.UnsafeOnCompleted(() => Observe(task.AsTask()));
        }

        public static void Forget<T>(this UniTask<T> task) => Forget(task.AsUniTask());

        static void Observe(Task task)
        {
            if (task.IsFaulted) UniTaskScheduler.PublishUnobservedTaskException(task.Exception.InnerException);
        }

        /// <summary>Returns true instead of throwing when the task is canceled.</summary>
        public static async UniTask<bool> SuppressCancellationThrow(this UniTask task)
        {
            try { await task; return false; }
            catch (OperationCanceledException) { return true; }
        }

        public static UniTask AsUniTask(this Task task) => new UniTask(task);
        public static UniTask<T> AsUniTask<T>(this Task<T> task) => new UniTask<T>(task);
    }
}
