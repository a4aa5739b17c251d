// Stand-in for Mechanical3 (outside library, not served): Mechanical3.Core.DisposableObject.
using System;
using System.Threading;

namespace Mechanical3.Core
{
    /// <summary>
    /// Dispose pattern base: <see cref="OnDispose"/> runs once, from <see cref="Dispose"/> (and may still use the object).
    /// </summary>
    public abstract class DisposableObject : IDisposable
    {
        private int state; // 0: alive, 1: disposing, 2: disposed

        public void Dispose()
        {
            if (Interlocked.CompareExchange(ref state, 1, 0) == 0)
            {
                try
                {
                    OnDispose(true);
                }
                finally
                {
                    Volatile.Write(ref state, 2);
                }
            }
        }

        /// <summary>
        /// Releases resources; <paramref name="disposing"/> is true (there is no finalizer).
        /// </summary>
        protected virtual void OnDispose(bool disposing)
        {
        }

        /// <summary>
        /// Throws <see cref="ObjectDisposedException"/> once <see cref="OnDispose"/> has finished.
        /// </summary>
        public void ThrowIfDisposed()
        {
            if (Volatile.Read(ref state) == 2)
                throw new ObjectDisposedException(GetType().FullName);
        }
    }
}
