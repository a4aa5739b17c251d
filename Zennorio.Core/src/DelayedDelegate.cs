using System;
using System.Threading;

namespace Zennorio.Core
{
    /// <summary>
    /// This class allows for triggering a delegate after
    /// an optional delay.
    /// </summary>
    public class DelayedDelegate : IDisposable
    {
        /// <summary>
        /// The callback to call when triggering.
        /// </summary>
        private readonly Action action;

        /// <summary>
        /// Is this instance disposed?
        /// </summary>
        private bool isDisposed;

        /// <summary>
        /// A cancelation token/delay/trigger for the action.
        /// </summary>
        private CancellationTokenSource cts;

        /// <summary>
        /// Initializes a new instance of the
        /// <see cref="DelayedDelegate"/> class.
        /// </summary>
        /// <param name="callback">
        /// The callback to invoke.
        /// </param>
        /// <exception cref="System.ArgumentNullException">
        /// callback is null.
        /// </exception>
        public DelayedDelegate(Action callback)
        {
            this.action = callback ?? throw new ArgumentNullException("callback");
            this.CreateNewCTS();
        }

        /// <summary>
        /// Releases the CTS.
        /// </summary>
        private void ReleaseCTS()
        {
            if (this.cts != null)
            {
                this.cts.Dispose();
                this.cts = null;
            }
        }

        /// <summary>
        /// Creates a new CTS instance using the current parameters.
        /// </summary>
        private void CreateNewCTS()
        {
            this.cts = new CancellationTokenSource();
            // The callback is tied to cancellation, so CancelAfter acts as the delay timer and
            // cancelling the token is what fires the action.
            this.cts.Token.Register(this.InvokeCallback, false);
        }

        /// <summary>
        /// Invokes the callback method.
        /// </summary>
        private void InvokeCallback()
        {
            // The action itself serves as the lock object; it is never null because the
            // constructor rejects null.
            lock (this.action)
            {
                if (this.isDisposed)
                    return;
                // The CTS is released before the action runs, so a later InvokeAfter builds a
                // fresh one and the action can be scheduled again.
                this.ReleaseCTS();
            }
            // The action runs outside the lock, so it may call InvokeAfter or Cancel on this
            // instance without deadlocking.
            this.action();
        }

        /// <summary>
        /// Releases all resources.
        /// </summary>
        public void Dispose()
        {
            lock (this.action)
            {
                this.isDisposed = true;
                this.ReleaseCTS();
            }
        }

        /// <summary>
        /// Invokes the delegate after the specified delay.
        /// </summary>
        /// <param name="delay">
        /// The delay.
        /// </param>
        /// <exception cref="System.ObjectDisposedException">
        /// This instance of the delegate has been disposed.
        /// </exception>
        /// <exception cref="System.ArgumentOutOfRangeException">
        /// delay is negative.
        /// </exception>
        public void InvokeAfter(TimeSpan delay)
        {
            if (delay < TimeSpan.Zero)
                throw new ArgumentOutOfRangeException("delay");
            lock (this.action)
            {
                if (this.isDisposed)
                    throw new ObjectDisposedException(null);
                if (this.cts == null)
                    this.CreateNewCTS();
                // Calling this again before the delay ends reschedules the pending trigger on the
                // same CTS instead of queuing a second one.
                this.cts.CancelAfter(delay);
            }
        }

        /// <summary>
        /// Cancels any pending callback.
        /// </summary>
        /// <exception cref="System.ObjectDisposedException">
        /// This instance of the delegate has been disposed.
        /// </exception>
        public void Cancel()
        {
            lock (this.action)
            {
                if (this.isDisposed)
                    throw new ObjectDisposedException(null);
                // Disposing the CTS drops the registration, so the pending trigger never fires;
                // the next InvokeAfter creates a new one.
                this.ReleaseCTS();
            }
        }
    }
}
