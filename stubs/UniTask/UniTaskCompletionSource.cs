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
    }

    public class UniTaskCompletionSource<T>
    {
        readonly TaskCompletionSource<T> source = new TaskCompletionSource<T>();
        public UniTask<T> Task => new UniTask<T>(source.Task);
        public bool TrySetResult(T result) => source.TrySetResult(result);
    }

    internal static class UniTaskScheduler
    {
        // As UniTask does by default, a cancellation is not reported; other exceptions go to the log.
        internal static void PublishUnobservedTaskException(Exception ex)
        {
            if (!(ex is OperationCanceledException)) PlayerLoopRunner.LogException(ex);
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
    }
}
