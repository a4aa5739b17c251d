// Stand-in for Mechanical3 (outside library, not served): Mechanical3.Core.FileLocker.
using System;
using System.IO;

namespace Mechanical3.Core
{
    /// <summary>
    /// Holds a file open (and so locked against other writers) until disposed.
    /// </summary>
    public sealed class FileLocker : IDisposable
    {
        /// <summary>
        /// The file could not be opened for a reason the user can act on (e.g. it is open in another
        /// program); <see cref="OsErrorMessage"/> is the operating system's message.
        /// </summary>
        public class UserFacingIOException : IOException
        {
            public UserFacingIOException(string osErrorMessage, Exception innerException)
                : base(osErrorMessage, innerException)
            {
                OsErrorMessage = osErrorMessage;
            }

            public string OsErrorMessage { get; }
        }

        private FileStream stream;

        private FileLocker(FileStream stream)
        {
            this.stream = stream;
        }

        /// <summary>
        /// Opens <paramref name="filePath"/> with <paramref name="mode"/>, asking for read and/or write
        /// access, and sharing it with others as <paramref name="share"/> says. With
        /// <paramref name="deleteOnDispose"/> the file is deleted when the lock is released; with
        /// <paramref name="writeThrough"/> writes skip the system cache. Failures to open the file
        /// (in use, access denied, missing folder) throw <see cref="UserFacingIOException"/>.
        /// </summary>
        public static FileLocker Lock(string filePath, FileMode mode, bool read, bool deleteOnDispose, bool write, bool writeThrough, FileShare share)
        {
            if (string.IsNullOrEmpty(filePath))
                throw new ArgumentNullException(nameof(filePath)).StoreFileLine();
            if (!read && !write)
                throw new ArgumentException("Read or write access required!").StoreFileLine();

            FileAccess access = read && write ? FileAccess.ReadWrite : (write ? FileAccess.Write : FileAccess.Read);
            FileOptions options = FileOptions.None;
            if (deleteOnDispose)
                options |= FileOptions.DeleteOnClose;
            if (writeThrough)
                options |= FileOptions.WriteThrough;

            try
            {
                return new FileLocker(new FileStream(filePath, mode, access, share, 4096, options));
            }
            catch (IOException ex)
            {
                throw new UserFacingIOException(ex.Message, ex).Store(nameof(filePath), filePath);
            }
            catch (UnauthorizedAccessException ex)
            {
                throw new UserFacingIOException(ex.Message, ex).Store(nameof(filePath), filePath);
            }
        }

        /// <summary>
        /// The locked file emptied, as if it had just been created. The returned stream may be
        /// disposed; the file stays locked until this locker is disposed.
        /// </summary>
        public Stream SimulateCreate()
        {
            if (stream == null)
                throw new ObjectDisposedException(nameof(FileLocker));
            if (!stream.CanWrite)
                throw new InvalidOperationException("The file was not locked for writing!").StoreFileLine();

            stream.SetLength(0);
            stream.Position = 0;
            return new NonClosingStream(stream);
        }

        public void Dispose()
        {
            stream?.Dispose();
            stream = null;
        }

        /// <summary>
        /// Passes everything to the locked stream, except that disposing only flushes.
        /// </summary>
        private sealed class NonClosingStream : Stream
        {
            private readonly Stream inner;
            private bool closed;

            internal NonClosingStream(Stream inner)
            {
                this.inner = inner;
            }

            public override bool CanRead => !closed && inner.CanRead;
            public override bool CanSeek => !closed && inner.CanSeek;
            public override bool CanWrite => !closed && inner.CanWrite;
            public override long Length => Inner.Length;
            public override long Position { get => Inner.Position; set => Inner.Position = value; }
            public override void Flush() => Inner.Flush();
            public override int Read(byte[] buffer, int offset, int count) => Inner.Read(buffer, offset, count);
            public override long Seek(long offset, SeekOrigin origin) => Inner.Seek(offset, origin);
            public override void SetLength(long value) => Inner.SetLength(value);
            public override void Write(byte[] buffer, int offset, int count) => Inner.Write(buffer, offset, count);

            private Stream Inner
            {
                get
                {
                    if (closed)
                        throw new ObjectDisposedException(nameof(NonClosingStream));
                    return inner;
                }
            }

            protected override void Dispose(bool disposing)
            {
                if (disposing && !closed)
                {
                    inner.Flush();
                    closed = true;
                }
                base.Dispose(disposing);
            }
        }
    }
}
