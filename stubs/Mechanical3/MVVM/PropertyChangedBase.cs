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
        /// A <see cref="PropertyChangedBase"/> with the dispose pattern: <see cref="OnDispose"/> runs once.
        /// </summary>
        public abstract class Disposable : PropertyChangedBase, IDisposable
        {
            private int disposed;

            ~Disposable()
            {
                if (Interlocked.Exchange(ref disposed, 1) == 0)
                    OnDispose(false);
            }

            public bool IsDisposed => Volatile.Read(ref disposed) != 0;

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

            public void ThrowIfDisposed()
            {
                if (IsDisposed)
                    throw new ObjectDisposedException(GetType().FullName);
            }
        }
    }
}
