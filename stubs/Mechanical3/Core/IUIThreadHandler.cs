// Stand-in for Mechanical3 (outside library, not served): Mechanical3.Core.IUIThreadHandler.
using System;
using System.Threading.Tasks;

namespace Mechanical3.Core
{
    /// <summary>
    /// Runs code on the UI thread.
    /// </summary>
    public interface IUIThreadHandler
    {
        bool IsOnUIThread { get; }

        /// <summary>
        /// Runs <paramref name="action"/> on the UI thread and waits for it (exceptions are rethrown).
        /// </summary>
        void Invoke(Action action);

        /// <summary>
        /// Queues <paramref name="action"/> on the UI thread; the task ends when it has run.
        /// </summary>
        Task InvokeAsync(Action action);
    }
}
