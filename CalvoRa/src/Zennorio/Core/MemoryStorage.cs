/*
 * A MemoryStream whose readable, writable, open and may-dispose states are int flags, each read
 * and written atomically through Interlocked. Dispose releases the underlying buffer only while
 * AllowDispose is true; otherwise the stream stays usable and is only marked as no longer open.
 */
using System;
using System.IO;
using System.Threading;

namespace Zennorio.Core
{
    public partial class MemoryStorage : IPlatformStorage, IDisposable
    {
        private partial class StorageStream : MemoryStream
        {
            internal StorageStream() : base() { }

            /// <summary>
            /// Comparing with 0 and swapping in 0 leaves the field unchanged, so this is an atomic
            /// read; any nonzero value counts as true.
            /// </summary>
            private static bool GetValue(ref int field)
            {
                return Interlocked.CompareExchange(ref field, 0, 0) != 0;
            }

            public static void SetValue(ref int field, bool newValue)
            {
                _ = Interlocked.Exchange(ref field, (newValue ? 1 : 0));
            }

            internal bool AllowDispose
            {
                get => GetValue(ref canDispose);
                set => SetValue(ref canDispose, value);
            }

            /// <summary>
            /// IsOpen is cleared even when disposal is refused, so a refused Dispose still marks
            /// the stream closed.
            /// </summary>
            protected override void Dispose(bool disposing)
            {
                if (AllowDispose)
                {
                    base.Dispose(disposing);
                }
                IsOpen = false;
            }

            public override bool CanRead => GetValue(ref canRead);
            public override bool CanWrite => GetValue(ref canWrite);

            internal void SetCanRead(bool value)
            {
                SetValue(ref canRead, value);
            }

            internal void SetCanWrite(bool value)
            {
                SetValue(ref canWrite, value);
            }

            internal bool IsOpen
            {
                get => GetValue(ref isOpen);
                set => SetValue(ref isOpen, value);
            }
        }
    }
}
