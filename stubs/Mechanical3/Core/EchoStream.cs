// Stand-in for Mechanical3 (outside library, not served): Mechanical3.Core.EchoStream.
using System;
using System.IO;

namespace Mechanical3.Core
{
    /// <summary>
    /// A forward-only, read-only view of a stream: what is read from the inner stream is also written
    /// to the echo stream (if any). Disposing it leaves both streams open.
    /// </summary>
    public class EchoStream : Stream
    {
        private Stream inner;
        private Stream echo;

        public EchoStream(Stream inner, Stream echo)
        {
            if (inner == null)
                throw new ArgumentNullException(nameof(inner)).StoreFileLine();
            if (!inner.CanRead)
                throw new ArgumentException("Readable stream expected!").StoreFileLine();
            if (echo != null && !echo.CanWrite)
                throw new ArgumentException("Writable echo stream expected!").StoreFileLine();

            this.inner = inner;
            this.echo = echo;
        }

        public override bool CanRead => inner != null;
        public override bool CanSeek => false;
        public override bool CanWrite => false;
        public override long Length => throw new NotSupportedException();
        public override long Position
        {
            get => throw new NotSupportedException();
            set => throw new NotSupportedException();
        }

        public override int Read(byte[] buffer, int offset, int count)
        {
            if (inner == null)
                throw new ObjectDisposedException(nameof(EchoStream));

            int read = inner.Read(buffer, offset, count);
            if (read > 0)
                echo?.Write(buffer, offset, read);
            return read;
        }

        public override void Flush()
        {
            echo?.Flush();
        }

        public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
        public override void SetLength(long value) => throw new NotSupportedException();
        public override void Write(byte[] buffer, int offset, int count) => throw new NotSupportedException();

        protected override void Dispose(bool disposing)
        {
            inner = null;
            echo = null;
            base.Dispose(disposing);
        }
    }
}
