// Stand-in for UniTask (UniTask, UniTask<T>, UniTaskVoid and their async method builders): awaitable structs over
// System.Threading.Tasks.Task. As in UniTask, awaiting one does not capture a SynchronizationContext: the
// continuation runs synchronously where the task completes (frame waits complete on the main thread, in the loop).
using System;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;

namespace Cysharp.Threading.Tasks
{
    [AsyncMethodBuilder(typeof(CompilerServices.AsyncUniTaskMethodBuilder))]
    public readonly partial struct UniTask
    {
        readonly Task task; // null: completed successfully

        public UniTask(Task task) { this.task = task; }

        /// <summary>
        /// Every UniTask here can be awaited any number of times, unlike UniTask, which does not
        /// allow a second await of a task not made with Preserve.
        /// </summary>
        public Awaiter GetAwaiter() => new Awaiter(task);
        public Task AsTask() => task ?? Task.CompletedTask;
        /// <summary>Awaitable more than once (a Task-backed UniTask already is).</summary>
        public UniTask Preserve() => this;

        public readonly struct Awaiter : ICriticalNotifyCompletion
        {
            readonly Task task;
            public Awaiter(Task task) { this.task = task; }
            public bool IsCompleted => task == null || task.IsCompleted;
            public void GetResult() { if (task != null) task.GetAwaiter().GetResult(); }
            public void OnCompleted(Action continuation) => ContinueInline(task, continuation);
            public void UnsafeOnCompleted(Action continuation) => ContinueInline(task, continuation);
        }

        // Not the Task awaiter: that one queues to the thread pool when the completing thread has a SynchronizationContext.
        internal static void ContinueInline(Task task, Action continuation) =>
            task.ContinueWith((_, state) => ((Action)state)(), continuation, CancellationToken.None,
                TaskContinuationOptions.ExecuteSynchronously, TaskScheduler.Default);
    }

    [AsyncMethodBuilder(typeof(CompilerServices.AsyncUniTaskMethodBuilder<>))]
    public readonly struct UniTask<T>
    {
        readonly Task<T> task; // null: completed with result
        readonly T result;

        public UniTask(T result) { this.result = result; task = null; }
        public UniTask(Task<T> task) { this.task = task; result = default; }

        public Awaiter GetAwaiter() => new Awaiter(this);
        public Task<T> AsTask() => task ?? Task.FromResult(result);
        public UniTask AsUniTask() => new UniTask(task);

        public readonly struct Awaiter : ICriticalNotifyCompletion
        {
            readonly UniTask<T> self;
            public Awaiter(UniTask<T> self) { this.self = self; }
            public bool IsCompleted => self.task == null || self.task.IsCompleted;
            public T GetResult() => self.task == null ? self.result : self.task.GetAwaiter().GetResult();
            public void OnCompleted(Action continuation) => UniTask.ContinueInline(self.task, continuation);
            public void UnsafeOnCompleted(Action continuation) => UniTask.ContinueInline(self.task, continuation);
        }
    }

    /// <summary>Fire-and-forget async method result: an exception is reported, not thrown to a caller.</summary>
    [AsyncMethodBuilder(typeof(CompilerServices.AsyncUniTaskVoidMethodBuilder))]
    public readonly struct UniTaskVoid
    {
        public void Forget() { }
    }
}

namespace Cysharp.Threading.Tasks.CompilerServices
{
    public struct AsyncUniTaskMethodBuilder
    {
        AsyncTaskMethodBuilder inner;

        public static AsyncUniTaskMethodBuilder Create() => new AsyncUniTaskMethodBuilder { inner = AsyncTaskMethodBuilder.Create() };
        public UniTask Task => new UniTask(inner.Task);
        public void Start<TStateMachine>(ref TStateMachine stateMachine) where TStateMachine : IAsyncStateMachine => inner.Start(ref stateMachine);
        public void SetStateMachine(IAsyncStateMachine stateMachine) => inner.SetStateMachine(stateMachine);
        public void SetResult() => inner.SetResult();
        public void SetException(Exception exception) => inner.SetException(exception);
        public void AwaitOnCompleted<TAwaiter, TStateMachine>(ref TAwaiter awaiter, ref TStateMachine stateMachine)
            where TAwaiter : INotifyCompletion where TStateMachine : IAsyncStateMachine => inner.AwaitOnCompleted(ref awaiter, ref stateMachine);
        public void AwaitUnsafeOnCompleted<TAwaiter, TStateMachine>(ref TAwaiter awaiter, ref TStateMachine stateMachine)
            where TAwaiter : ICriticalNotifyCompletion where TStateMachine : IAsyncStateMachine => inner.AwaitUnsafeOnCompleted(ref awaiter, ref stateMachine);
    }

    public struct AsyncUniTaskMethodBuilder<T>
    {
        AsyncTaskMethodBuilder<T> inner;

        public static AsyncUniTaskMethodBuilder<T> Create() => new AsyncUniTaskMethodBuilder<T> { inner = AsyncTaskMethodBuilder<T>.Create() };
        public UniTask<T> Task => new UniTask<T>(inner.Task);
        public void Start<TStateMachine>(ref TStateMachine stateMachine) where TStateMachine : IAsyncStateMachine => inner.Start(ref stateMachine);
        public void SetStateMachine(IAsyncStateMachine stateMachine) => inner.SetStateMachine(stateMachine);
        public void SetResult(T result) => inner.SetResult(result);
        public void SetException(Exception exception) => inner.SetException(exception);
        public void AwaitOnCompleted<TAwaiter, TStateMachine>(ref TAwaiter awaiter, ref TStateMachine stateMachine)
            where TAwaiter : INotifyCompletion where TStateMachine : IAsyncStateMachine => inner.AwaitOnCompleted(ref awaiter, ref stateMachine);
        public void AwaitUnsafeOnCompleted<TAwaiter, TStateMachine>(ref TAwaiter awaiter, ref TStateMachine stateMachine)
            where TAwaiter : ICriticalNotifyCompletion where TStateMachine : IAsyncStateMachine => inner.AwaitUnsafeOnCompleted(ref awaiter, ref stateMachine);
    }

    public struct AsyncUniTaskVoidMethodBuilder
    {
        AsyncTaskMethodBuilder inner;

        public static AsyncUniTaskVoidMethodBuilder Create() => new AsyncUniTaskVoidMethodBuilder { inner = AsyncTaskMethodBuilder.Create() };
        public UniTaskVoid Task => default;
        public void Start<TStateMachine>(ref TStateMachine stateMachine) where TStateMachine : IAsyncStateMachine => inner.Start(ref stateMachine);
        public void SetStateMachine(IAsyncStateMachine stateMachine) => inner.SetStateMachine(stateMachine);
        public void SetResult() { }
        public void SetException(Exception exception) => UniTaskScheduler.PublishUnobservedTaskException(exception);
        public void AwaitOnCompleted<TAwaiter, TStateMachine>(ref TAwaiter awaiter, ref TStateMachine stateMachine)
            where TAwaiter : INotifyCompletion where TStateMachine : IAsyncStateMachine => inner.AwaitOnCompleted(ref awaiter, ref stateMachine);
        public void AwaitUnsafeOnCompleted<TAwaiter, TStateMachine>(ref TAwaiter awaiter, ref TStateMachine stateMachine)
            where TAwaiter : ICriticalNotifyCompletion where TStateMachine : IAsyncStateMachine => inner.AwaitUnsafeOnCompleted(ref awaiter, ref stateMachine);
    }
}
