// Stand-in for Mechanical3 (outside library, not served): Mechanical3.Core.DisposableObject.
using System;
using System.Threading;

namespace Mechanical3.Core
{
    /// <summary>
    /// Dispose pattern base: <see cref="OnDispose"/> runs once, from <see cref="Dispose"/> or from the finalizer.
    /// </summary>
    public abstract class DisposableObject : IDisposable
    {
        private int disposed;

        ~DisposableObject()
        {
            if (Interlocked.Exchange(ref disposed, 1) == 0)
                OnDispose(false);
        }

        public void Dispose()
        {
            if (Interlocked.Exchange(ref disposed, 1) == 0)
            {
                OnDispose(true);
                GC.SuppressFinalize(this);
            }
        }

        /// <summary>
        /// Releases resources; <paramref name="disposing"/> is false when called from the finalizer.
        /// </summary>
        protected virtual void OnDispose(bool disposing)
        {
        }

        /// <summary>
        /// Throws <see cref="ObjectDisposedException"/> once the object is disposed.
        /// </summary>
        public void ThrowIfDisposed()
        {
            if (Volatile.Read(ref disposed) != 0)
                throw new ObjectDisposedException(GetType().FullName);
        }
    }
}
