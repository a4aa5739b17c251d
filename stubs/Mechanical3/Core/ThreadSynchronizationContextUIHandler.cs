// Stand-in for Mechanical3 (outside library, not served): Mechanical3.Core.ThreadSynchronizationContextUIHandler.
using System;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Threading.Tasks;

namespace Mechanical3.Core
{
    /// <summary>
    /// Treats the thread it was created on as the UI thread, and reaches it through that thread's
    /// <see cref="SynchronizationContext"/> (the WPF dispatcher's, in a WPF app).
    /// </summary>
    public sealed class ThreadSynchronizationContextUIHandler : IUIThreadHandler
    {
        private readonly SynchronizationContext context;
        private readonly int threadId;

        private ThreadSynchronizationContextUIHandler(SynchronizationContext context, int threadId)
        {
            this.context = context;
            this.threadId = threadId;
        }

        /// <summary>
        /// A handler for the current thread; it must have a synchronization context.
        /// </summary>
        public static ThreadSynchronizationContextUIHandler FromCurrent()
        {
            var current = SynchronizationContext.Current;
            if (current == null)
                throw new InvalidOperationException("The current thread has no synchronization context!").StoreFileLine();

            return new ThreadSynchronizationContextUIHandler(current, Thread.CurrentThread.ManagedThreadId);
        }

        public bool IsOnUIThread => Thread.CurrentThread.ManagedThreadId == threadId;

        public void Invoke(Action action)
        {
            if (action == null)
                throw new ArgumentNullException(nameof(action)).StoreFileLine();

            if (IsOnUIThread)
            {
                action();
                return;
            }

            ExceptionDispatchInfo error = null;
            context.Send(_ =>
            {
                try { action(); }
                catch (Exception ex) { error = ExceptionDispatchInfo.Capture(ex); }
            }, null);
            error?.Throw();
        }

        public Task InvokeAsync(Action action)
        {
            if (action == null)
                throw new ArgumentNullException(nameof(action)).StoreFileLine();

            var tcs = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            context.Post(_ =>
            {
                try
                {
                    action();
                    tcs.SetResult(true);
                }
                catch (Exception ex)
                {
                    tcs.SetException(ex);
                }
            }, null);
            return tcs.Task;
        }
    }
}
