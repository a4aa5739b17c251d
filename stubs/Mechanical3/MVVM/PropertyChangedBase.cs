// Stand-in for Mechanical3 (outside library, not served): Mechanical3.MVVM.PropertyChangedBase (and its nested Disposable).
using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Threading;

namespace Mechanical3.MVVM
{
    /// <summary>
    /// Base of view models: raises <see cref="PropertyChanged"/>.
    /// </summary>
    public class PropertyChangedBase : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Raises <see cref="PropertyChanged"/> for <paramref name="propertyName"/> (by default the calling property).
        /// </summary>
        protected void RaisePropertyChanged([CallerMemberName] string propertyName = null)
        {
            RaisePropertyChanged(new PropertyChangedEventArgs(propertyName));
        }

        protected void RaisePropertyChanged(PropertyChangedEventArgs e)
        {
            if (e == null)
                throw new ArgumentNullException(nameof(e));

            PropertyChanged?.Invoke(this, e);
        }

        /// <summary>
        /// A <see cref="PropertyChangedBase"/> with the dispose pattern: <see cref="OnDispose"/> runs once (and may still use the object).
        /// </summary>
        public abstract class Disposable : PropertyChangedBase, IDisposable
        {
            private int state; // 0: alive, 1: disposing, 2: disposed

            /// <summary>
            /// True once <see cref="OnDispose"/> has finished.
            /// </summary>
            public bool IsDisposed => Volatile.Read(ref state) == 2;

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

            public void ThrowIfDisposed()
            {
                if (IsDisposed)
                    throw new ObjectDisposedException(GetType().FullName);
            }
        }
    }
}
