// Stand-in for Mechanical3 (outside library, not served): the events of Mechanical3.Events that CalvoRa handles.
using System;

namespace Mechanical3.Events
{
    /// <summary>
    /// Sent by <see cref="IEventQueue.RequestClose"/>; a subscriber vetoes the close by setting
    /// <see cref="CanBeginClose"/> to false.
    /// </summary>
    public class EventQueueCloseRequestEvent
    {
        public bool CanBeginClose { get; set; } = true;
    }

    /// <summary>
    /// The last event of a queue: it is closing and delivers nothing after this.
    /// </summary>
    public class EventQueueClosingEvent
    {
    }

    /// <summary>
    /// An exception nothing else handled (see <c>MechanicalApp.EnqueueException</c>).
    /// </summary>
    public class UnhandledExceptionEvent
    {
        public UnhandledExceptionEvent(Exception exception)
        {
            Exception = exception ?? throw new ArgumentNullException(nameof(exception));
        }

        public Exception Exception { get; }
    }
}
