// Stand-in for Mechanical3 (outside library, not served): Mechanical3.Events.TaskEventQueue.
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Mechanical3.Core;

namespace Mechanical3.Events
{
    /// <summary>
    /// An event queue that delivers its events on thread pool tasks, one at a time.
    /// </summary>
    public class TaskEventQueue : IEventQueue
    {
        private enum State { Open, Closing, Closed }

        private readonly object syncLock = new object();
        private readonly Queue<object> events = new Queue<object>();
        private readonly List<Subscription> subscriptions = new List<Subscription>();
        private State state = State.Open;
        private bool isRunning;

        public event EventHandler Closed;

        public bool IsClosed
        {
            get { lock (syncLock) return state == State.Closed; }
        }

        public void Subscribe<T>(IEventHandler<T> handler)
        {
            if (handler == null)
                throw new ArgumentNullException(nameof(handler)).StoreFileLine();

            lock (syncLock)
            {
                subscriptions.Add(new Subscription(typeof(T), handler, evnt => handler.Handle((T)evnt)));
            }
        }

        public bool Enqueue(object evnt)
        {
            if (evnt == null)
                throw new ArgumentNullException(nameof(evnt)).StoreFileLine();

            lock (syncLock)
            {
                if (state != State.Open)
                    return false;

                AddLocked(evnt);
                return true;
            }
        }

        public void RequestClose()
        {
            Enqueue(new CloseRequest());
        }

        public void BeginClose()
        {
            lock (syncLock)
            {
                if (state != State.Open)
                    return;

                // Events queued so far are still delivered, before the closing event.
                state = State.Closing;
                AddLocked(new EventQueueClosingEvent());
            }
        }

        private void AddLocked(object evnt)
        {
            events.Enqueue(evnt);
            if (!isRunning)
            {
                isRunning = true;
                Task.Run(ProcessEvents);
            }
        }

        private void ProcessEvents()
        {
            while (true)
            {
                object evnt;
                lock (syncLock)
                {
                    if (events.Count == 0)
                    {
                        isRunning = false;
                        return;
                    }
                    evnt = events.Dequeue();
                }

                if (evnt is CloseRequest)
                {
                    var request = new EventQueueCloseRequestEvent();
                    Deliver(request);
                    if (request.CanBeginClose)
                        BeginClose();
                    continue;
                }

                Deliver(evnt);

                if (evnt is EventQueueClosingEvent)
                {
                    lock (syncLock)
                    {
                        state = State.Closed;
                        events.Clear();
                        isRunning = false;
                    }
                    try
                    {
                        Closed?.Invoke(this, EventArgs.Empty);
                    }
                    catch (Exception ex)
                    {
                        Log.Error("Exception in the Closed handler of the event queue!", ex);
                    }
                    return;
                }
            }
        }

        private void Deliver(object evnt)
        {
            Subscription[] current;
            lock (syncLock)
                current = subscriptions.ToArray();

            foreach (var subscription in current)
            {
                if (!subscription.EventType.IsInstanceOfType(evnt))
                    continue;

                try
                {
                    subscription.Handle(evnt);
                }
                catch (Exception ex)
                {
                    // An exception of an exception handler is only logged, so that it can not loop.
                    if (!(evnt is UnhandledExceptionEvent) && MechanicalApp.EnqueueEventHandlerExceptions)
                        MechanicalApp.EnqueueException(ex);
                    else
                        Log.Error("Unhandled exception in event handler!", ex);
                }
            }
        }

        private sealed class CloseRequest
        {
        }

        private sealed class Subscription
        {
            internal Subscription(Type eventType, object handler, Action<object> handle)
            {
                EventType = eventType;
                Handler = handler;
                Handle = handle;
            }

            internal Type EventType { get; }
            internal object Handler { get; }
            internal Action<object> Handle { get; }
        }
    }
}
