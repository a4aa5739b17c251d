// Stand-in for Mechanical3 (outside library, not served): Mechanical3.Events.IEventQueue and IEventHandler<T>.
using System;

namespace Mechanical3.Events
{
    /// <summary>
    /// Handles events of type <typeparamref name="T"/> (and of types derived from it).
    /// </summary>
    public interface IEventHandler<in T>
    {
        void Handle(T evnt);
    }

    /// <summary>
    /// Delivers events to their subscribers, one event at a time, in the order they were enqueued.
    /// </summary>
    public interface IEventQueue
    {
        /// <summary>
        /// Adds <paramref name="handler"/> for events of type <typeparamref name="T"/>.
        /// </summary>
        void Subscribe<T>(IEventHandler<T> handler);

        /// <summary>
        /// Queues <paramref name="evnt"/> for delivery. Returns false if the queue is closing or closed.
        /// </summary>
        bool Enqueue(object evnt);

        /// <summary>
        /// Asks to close: subscribers get an <see cref="EventQueueCloseRequestEvent"/>, and the queue
        /// begins closing unless one of them cleared <see cref="EventQueueCloseRequestEvent.CanBeginClose"/>.
        /// </summary>
        void RequestClose();

        /// <summary>
        /// Closes without asking: subscribers get an <see cref="EventQueueClosingEvent"/>, then no
        /// more events are delivered and <see cref="Closed"/> is raised.
        /// </summary>
        void BeginClose();

        bool IsClosed { get; }

        /// <summary>
        /// Raised once, after the last event (the <see cref="EventQueueClosingEvent"/>) was handled.
        /// </summary>
        event EventHandler Closed;
    }
}
