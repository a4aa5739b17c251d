/*
 * Writes a ZIP archive one file entry at a time to a stream it takes ownership of. WriteFile adds
 * an entry, lets the caller's callback fill it through a wrapper stream, and then closes the
 * entry, all under one lock. Calls from different threads are therefore handled one after another,
 * and a null zipStream marks the writer as disposed.
 */
using ICSharpCode.SharpZipLib.Zip;

using System;
using System.IO;

namespace Zennorio.Core {

    /// <summary>
    /// Thread-safe, implements <see cref="IZipWriter"/> interface.
    /// </summary>
    internal class SharpZipLibWriter : IZipWriter {
        /// <summary>
        /// Null after Dispose; WriteFile then throws ObjectDisposedException.
        /// </summary>
        private ZipOutputStream zipStream;
        private readonly object syncLock = new object();

        internal SharpZipLibWriter(Stream stream) {
            if (stream == null) {
                throw new ArgumentNullException("stream");
            }
            if (!stream.CanWrite) {
                throw new ArgumentException("Stream not writable!");
            }

            this.zipStream = new ZipOutputStream(stream);
            // Disposing the ZipOutputStream also closes the caller's stream.
            this.zipStream.IsStreamOwner = true;
            // Compression level on SharpZipLib's scale of 0 (store) to 9 (best).
            this.zipStream.SetLevel(6);
        }
        
        public void Dispose() {
            lock (syncLock) {
                if (this.zipStream != null) {
                    this.zipStream.Dispose();
                    this.zipStream = null;
                }
            }
        }

        /// <summary>
        /// Arguments are checked before the lock is taken. The lock is then held while the callback
        /// runs, so a slow callback blocks every other WriteFile call and Dispose. The steps run in
        /// a fixed order: PutNextEntry, then the callback, then CloseEntry.
        /// </summary>
        public void WriteFile(string zipFilePath, long fileSize, Action<Stream> writer) {
            if (!ZipPath.IsFilePath(zipFilePath)) {
                throw new ArgumentException("Not a valid zip directory path: \"" + zipFilePath + "\"!");
            }
            if (fileSize < 0) {
                throw new ArgumentOutOfRangeException("fileSize");
            }
            if (writer == null) {
                throw new ArgumentNullException("writer");
            }

            lock (this.syncLock) {
                if (this.zipStream == null) {
                    throw new ObjectDisposedException(null);
                }

                var entry = new ZipEntry(zipFilePath);
                // Entries are stamped with the current UTC time, not with a time from the source
                // file.
                entry.DateTime = DateTime.UtcNow;
                // The declared size goes into the entry before any data is written, so fileSize
                // must be known in advance.
                entry.Size = fileSize;
                this.zipStream.PutNextEntry(entry);

                // The callback gets a wrapper rather than zipStream itself, so disposing it inside
                // the callback does not close the archive. Once the using block ends, a reference
                // kept by the callback throws ObjectDisposedException.
                using (var echoStream = new EchoStream(this.zipStream)) {
                    writer(echoStream);
                }
                
                this.zipStream.CloseEntry();
            }
        }
        
        /// <summary>
        /// Forwards every Stream member to the wrapped stream. Disposing it only drops the
        /// reference and never disposes the wrapped stream. SharpZipLibReader also uses it to hand
        /// out entry data.
        /// </summary>
        internal class EchoStream : Stream {
            private Stream wrappedStream;

            internal EchoStream(Stream stream) {
                this.wrappedStream = stream;
            }

            /// <summary>
            /// The wrapped stream is left open; only this wrapper becomes unusable.
            /// </summary>
            protected override void Dispose(bool disposing) {
                this.wrappedStream = null;
                base.Dispose(disposing);
            }

            /// <summary>
            /// Every forwarding member goes through this getter, so any use after Dispose throws
            /// ObjectDisposedException.
            /// </summary>
            internal Stream BaseStream {
                get {
                    if (this.wrappedStream == null) {
                        throw new ObjectDisposedException(null);
                    }
                    return this.wrappedStream;
                }
            }
            public override bool CanRead => this.BaseStream.CanRead;
            public override bool CanSeek => this.BaseStream.CanSeek;
            public override bool CanWrite => this.BaseStream.CanWrite;
            public override long Length => this.BaseStream.Length;
            /// <summary>
            /// Position, Seek and SetLength work only as far as the wrapped ZIP stream supports
            /// them, as reported by CanSeek.
            /// </summary>
            public override long Position { get => this.BaseStream.Position; set => this.BaseStream.Position = value; }
            public override void Flush() => this.BaseStream.Flush();
            public override int Read(byte[] buffer, int offset, int count) => this.BaseStream.Read(buffer, offset, count);
            public override long Seek(long offset, SeekOrigin origin) => this.BaseStream.Seek(offset, origin);
            public override void SetLength(long value) => this.BaseStream.SetLength(value);
            public override void Write(byte[] buffer, int offset, int count) => this.BaseStream.Write(buffer, offset, count);
        }
    }
}
