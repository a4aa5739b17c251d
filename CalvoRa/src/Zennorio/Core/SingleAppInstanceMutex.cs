using System;
using System.Diagnostics;
using System.Linq;
using System.Threading;

namespace Zennorio.Core
{
    /// <summary>
    /// Helps to ensure that only one instance of the application is running at a time.
    /// </summary>
    public class SingleAppInstanceMutex : IDisposable
    {
        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="id">A GUID prefixed by either "Global\" or "Local\". Use "Local\" for user session level.</param>
        public SingleAppInstanceMutex(string id)
        {
            if (string.IsNullOrEmpty(id))
            {
                throw new ArgumentException("Invalid id!");
            }

            // The mutex is created without being owned, so ownership depends only on the
            // zero-timeout wait that follows.
            mutex = new Mutex(false, id);
            // A zero timeout returns at once; true means this process owns the mutex and no other
            // copy holds it. An abandoned mutex raises AbandonedMutexException here.
            try
            {
                noOtherInstanceDetected = mutex.WaitOne(TimeSpan.Zero, true);
            }
            catch (AbandonedMutexException)
            {
                // The wait still grants ownership of an abandoned mutex.
                noOtherInstanceDetected = true;
            }
        }

        /// <summary>
        /// IDisposable impl.
        /// </summary>
        public void Dispose()
        {
            // Exchange makes Dispose run only once even if called twice or from two threads.
            var m = Interlocked.Exchange(ref mutex, null);
            if (m != null)
            {
                // Only the owner may release; calling ReleaseMutex without owning it throws.
                if (noOtherInstanceDetected)
                {
                    m.ReleaseMutex();
                }

                m.Dispose();
            }
        }

        /// <summary>
        /// Gets a value that indicates whether another instance of this app using the same mutex id is running.
        /// </summary>
        public bool IsOtherInstanceRunning
        {
            get
            {
                ThrowIfDisposed();

                return !noOtherInstanceDetected;
            }
        }

        /// <summary>
        /// Gets the other (or first) instance of this application that was started.
        /// </summary>
        public Process GetOtherProcess()
        {
            ThrowIfDisposed();

            if (noOtherInstanceDetected)
            {
                return null;
            }
            else
            {
                // The other copy is matched by process name only, so any process with the same
                // name counts, and null is returned if it already exited.
                var currentProcess = Process.GetCurrentProcess();
                var otherProcess = Process
                    .GetProcessesByName(currentProcess.ProcessName)
                    .Where(p => p.Id != currentProcess.Id)
                    .FirstOrDefault()
                    ;
                return otherProcess;
            }
        }

        private readonly bool noOtherInstanceDetected;
        private Mutex mutex;

        private void ThrowIfDisposed()
        {
            // A null mutex field marks the object as disposed; CompareExchange with null and null
            // is just an atomic read.
            if (Interlocked.CompareExchange(ref mutex, null, null) == null)
            {
                throw new ObjectDisposedException(null);
            }
        }
    }
}
