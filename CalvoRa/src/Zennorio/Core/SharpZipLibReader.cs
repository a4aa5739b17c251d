/*
 * Reads a ZIP archive forward only, one entry at a time. Read advances to the next entry, and Path
 * and OpenFile refer to the entry most recently reached, so Read must return true before either is
 * used. Every member takes the same lock, and a null zipStream marks the reader as disposed.
 */
using ICSharpCode.SharpZipLib.Zip;

using System;
using System.IO;

namespace Zennorio.Core {

    /// <summary>
    /// Thread-safe, implements <see cref="IZipReader"/> interface.
    /// </summary>
    internal class SharpZipLibReader : IZipReader {
        /// <summary>
        /// Null after Dispose; every member checks it and throws ObjectDisposedException.
        /// </summary>
        private ZipInputStream zipStream;
        /// <summary>
        /// Null before the first Read, after Read returns false and after Dispose.
        /// </summary>
        private ZipEntry currentEntry;
        private readonly object syncLock = new object();

        internal SharpZipLibReader(Stream stream) {
            if (stream == null) {
                throw new ArgumentNullException("stream");
            }
            if (!stream.CanRead) {
                throw new ArgumentException("Stream not readable!");
            }

            this.zipStream = new ZipInputStream(stream);
            // Disposing the ZipInputStream therefore also closes the caller's stream.
            this.zipStream.IsStreamOwner = true;
        }
        
        /// <summary>
        /// Calling Dispose more than once is harmless, because the second call finds zipStream
        /// already null.
        /// </summary>
        public void Dispose() {
            lock (this.syncLock) {
                if (this.zipStream != null) {
                    this.zipStream.Dispose();
                    this.zipStream = null;
                }
                this.currentEntry = null;
            }
        }
        
        public bool Read() {
            lock (this.syncLock) {
                if (this.zipStream == null) {
                    throw new ObjectDisposedException(null);
                }
                // Returns false once no entries remain, and Path and OpenFile then throw.
                this.currentEntry = this.zipStream.GetNextEntry();
                return this.currentEntry != null;
            }
        }
        
        public string Path {
            get {
                lock (this.syncLock) {
                    if (this.zipStream == null) {
                        throw new ObjectDisposedException(null);
                    }
                    if (this.currentEntry == null) {
                        throw new InvalidOperationException("Nothing read yet, or archive end already reached!");
                    }
                    return this.currentEntry.Name;
                }
            }
        }
        
        public Stream OpenFile() {
            lock (this.syncLock) {
                if (this.zipStream == null) {
                    throw new ObjectDisposedException(null);
                }
                if (this.currentEntry == null) {
                    throw new InvalidOperationException("Nothing read yet, or archive end already reached!");
                }
                // Directory entries are identified by their names according to ZipPath and have no
                // data to open.
                if (ZipPath.IsDirectoryPath(this.currentEntry.Name)) {
                    throw new InvalidOperationException("The current .ZIP entry is a directory!");
                }
                // The returned stream forwards to the shared ZipInputStream, so it yields the
                // current entry's data only until the next Read. Its reads happen outside the
                // lock. Disposing it detaches the wrapper but leaves the archive open.
                return new SharpZipLibWriter.EchoStream(this.zipStream);
            }
        }
    }
}
