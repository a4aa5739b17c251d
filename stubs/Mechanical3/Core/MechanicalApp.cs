// Stand-in for Mechanical3 (outside library, not served): Mechanical3.Core.MechanicalApp.
using System;
using System.Threading.Tasks;
using Mechanical3.Events;

namespace Mechanical3.Core
{
    /// <summary>
    /// The application-wide UI thread handler and event queue.
    /// </summary>
    public static class MechanicalApp
    {
        private static readonly object SyncLock = new object();
        private static IUIThreadHandler uiThreadHandler;
        private static IEventQueue eventQueue;

        /// <summary>
        /// Sets the UI thread handler and the event queue (once). With
        /// <paramref name="enqueueUnobservedTaskExceptions"/>, exceptions of tasks nobody awaited are
        /// passed to <see cref="EnqueueException"/>; with <paramref name="enqueueEventHandlerExceptions"/>,
        /// so are exceptions thrown by event handlers (otherwise they are only logged).
        /// </summary>
        public static void Initialize(IUIThreadHandler uiThreadHandler, IEventQueue eventQueue, bool enqueueUnobservedTaskExceptions, bool enqueueEventHandlerExceptions)
        {
            if (uiThreadHandler == null)
                throw new ArgumentNullException(nameof(uiThreadHandler)).StoreFileLine();
            if (eventQueue == null)
                throw new ArgumentNullException(nameof(eventQueue)).StoreFileLine();

            lock (SyncLock)
            {
                if (MechanicalApp.eventQueue != null)
                    throw new InvalidOperationException("Already initialized!").StoreFileLine();

                MechanicalApp.uiThreadHandler = uiThreadHandler;
                MechanicalApp.eventQueue = eventQueue;
                EnqueueEventHandlerExceptions = enqueueEventHandlerExceptions;
            }

            if (enqueueUnobservedTaskExceptions)
            {
                TaskScheduler.UnobservedTaskException += (sender, e) =>
                {
                    e.SetObserved();
                    EnqueueException(e.Exception);
                };
            }
        }

        internal static bool IsInitialized
        {
            get { lock (SyncLock) return eventQueue != null; }
        }

        internal static IUIThreadHandler UIThreadHandlerOrNull
        {
            get { lock (SyncLock) return uiThreadHandler; }
        }

        public static IEventQueue EventQueue
        {
            get
            {
                lock (SyncLock)
                {
                    if (eventQueue == null)
                        throw new InvalidOperationException("Not initialized!").StoreFileLine();
                    return eventQueue;
                }
            }
        }

        internal static bool EnqueueEventHandlerExceptions { get; private set; }

        /// <summary>
        /// Sends <paramref name="exception"/> to the subscribers of <see cref="UnhandledExceptionEvent"/>;
        /// if there is no open event queue, it is logged instead.
        /// </summary>
        public static void EnqueueException(Exception exception)
        {
            if (exception == null)
                return;

            IEventQueue queue;
            lock (SyncLock)
                queue = eventQueue;

            if (queue == null || !queue.Enqueue(new UnhandledExceptionEvent(exception)))
                Log.Error("Unhandled exception (no event queue to report it to)!", exception);
        }
    }
}
