// Stand-in for Mechanical3 (outside library, not served): Mechanical3.MVVM.UI, on the WPF dispatcher.
using System;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using Mechanical3.Core;

namespace Mechanical3.MVVM
{
    /// <summary>
    /// Runs code on the UI thread: the dispatcher of the WPF application, or else the UI thread
    /// handler given to <see cref="MechanicalApp"/>; with neither, code runs where it is called.
    /// </summary>
    public static class UI
    {
        public static void Invoke(Action action)
        {
            if (action == null)
                throw new ArgumentNullException(nameof(action)).StoreFileLine();

            var dispatcher = GetDispatcher();
            if (dispatcher != null)
            {
                if (dispatcher.CheckAccess())
                    action();
                else
                    dispatcher.Invoke(action);
                return;
            }

            var handler = MechanicalApp.UIThreadHandlerOrNull;
            if (handler != null)
                handler.Invoke(action);
            else
                action();
        }

        public static T Invoke<T>(Func<T> func)
        {
            if (func == null)
                throw new ArgumentNullException(nameof(func)).StoreFileLine();

            T result = default(T);
            Invoke(() => { result = func(); });
            return result;
        }

        /// <summary>
        /// Queues <paramref name="action"/> on the UI thread (even when called there); the task ends when it has run.
        /// </summary>
        public static Task InvokeAsync(Action action)
        {
            if (action == null)
                throw new ArgumentNullException(nameof(action)).StoreFileLine();

            var dispatcher = GetDispatcher();
            if (dispatcher != null)
                return dispatcher.InvokeAsync(action).Task;

            var handler = MechanicalApp.UIThreadHandlerOrNull;
            if (handler != null)
                return handler.InvokeAsync(action);

            return Task.Run(action);
        }

        public static Task<T> InvokeAsync<T>(Func<T> func)
        {
            if (func == null)
                throw new ArgumentNullException(nameof(func)).StoreFileLine();

            var dispatcher = GetDispatcher();
            if (dispatcher != null)
                return dispatcher.InvokeAsync(func).Task;

            T result = default(T);
            return InvokeAsync(() => { result = func(); }).ContinueWith(t =>
            {
                t.GetAwaiter().GetResult();
                return result;
            }, CancellationToken.None, TaskContinuationOptions.ExecuteSynchronously, TaskScheduler.Default);
        }

        /// <summary>
        /// Awaited on the UI thread, continues on a thread pool thread, so the UI thread is free to
        /// update the screen; awaited elsewhere, it continues at once.
        /// </summary>
        public static ReleaseAwaitable ReleaseAsync()
        {
            return new ReleaseAwaitable();
        }

        internal static bool IsOnUIThread
        {
            get
            {
                var dispatcher = GetDispatcher();
                if (dispatcher != null)
                    return dispatcher.CheckAccess();

                var handler = MechanicalApp.UIThreadHandlerOrNull;
                return handler != null && handler.IsOnUIThread;
            }
        }

        private static Dispatcher GetDispatcher()
        {
            var dispatcher = Application.Current?.Dispatcher;
            if (dispatcher == null || dispatcher.HasShutdownStarted)
                return null;
            return dispatcher;
        }

        /// <summary>
        /// The awaitable of <see cref="ReleaseAsync"/>.
        /// </summary>
        public struct ReleaseAwaitable
        {
            public Awaiter GetAwaiter() => new Awaiter();

            public struct Awaiter : ICriticalNotifyCompletion
            {
                public bool IsCompleted => !UI.IsOnUIThread;

                public void GetResult()
                {
                }

                public void OnCompleted(Action continuation)
                {
                    ThreadPool.QueueUserWorkItem(_ => continuation());
                }

                public void UnsafeOnCompleted(Action continuation)
                {
                    ThreadPool.UnsafeQueueUserWorkItem(_ => continuation(), null);
                }
            }
        }
    }
}
