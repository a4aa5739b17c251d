// Stand-in for Mechanical3 (outside library, not served): Mechanical3.IO.FileSystems.MemoryFileSystem.
using System;
using System.Collections.Generic;
using System.IO;
using Mechanical3.Core;

namespace Mechanical3.IO.FileSystems
{
    /// <summary>
    /// A thread-safe <see cref="IFileSystem"/> held in memory. A file written through
    /// <see cref="CreateFile(FilePath, bool)"/> gets its content when its stream is flushed or disposed.
    /// </summary>
    public class MemoryFileSystem : IFileSystem, IDisposable
    {
        private readonly object syncLock = new object();
        private Dictionary<FilePath, byte[]> files = new Dictionary<FilePath, byte[]>();
        private HashSet<FilePath> directories = new HashSet<FilePath>();

        public FilePath[] GetPaths(FilePath directory = null)
        {
            if (directory != null && !directory.IsDirectory)
                throw new ArgumentException("Directory path expected!").Store(nameof(directory), directory);

            lock (syncLock)
            {
                ThrowIfDisposed();
                if (directory != null && !directories.Contains(directory))
                    throw new DirectoryNotFoundException("Directory not found!").Store(nameof(directory), directory);

                var result = new List<FilePath>();
                foreach (var dir in directories)
                {
                    if (Equals(dir.Parent, directory))
                        result.Add(dir);
                }
                foreach (var file in files.Keys)
                {
                    if (Equals(file.Parent, directory))
                        result.Add(file);
                }
                return result.ToArray();
            }
        }

        public Stream ReadFile(FilePath filePath)
        {
            ThrowIfNotFile(filePath);
            lock (syncLock)
            {
                ThrowIfDisposed();
                if (!files.TryGetValue(filePath, out var content))
                    throw new FileNotFoundException("File not found!").Store(nameof(filePath), filePath);

                return new MemoryStream(content, writable: false);
            }
        }

        public bool Exists(FilePath path)
        {
            if (path == null)
                return true;

            lock (syncLock)
            {
                ThrowIfDisposed();
                return path.IsDirectory ? directories.Contains(path) : files.ContainsKey(path);
            }
        }

        /// <summary>
        /// Creates a directory and its parents; nothing happens if it exists.
        /// </summary>
        public void CreateDirectory(FilePath directoryPath)
        {
            if (directoryPath == null)
                throw new ArgumentNullException(nameof(directoryPath)).StoreFileLine();
            if (!directoryPath.IsDirectory)
                throw new ArgumentException("Directory path expected!").Store(nameof(directoryPath), directoryPath);

            lock (syncLock)
            {
                ThrowIfDisposed();
                AddDirectoriesLocked(directoryPath);
            }
        }

        public Stream CreateFile(FilePath filePath, bool overwrite)
        {
            ThrowIfNotFile(filePath);
            lock (syncLock)
            {
                PrepareFileLocked(filePath, overwrite);
                files[filePath] = new byte[0];
            }
            return new FileWriteStream(this, filePath);
        }

        /// <summary>
        /// Creates a file with the rest of <paramref name="source"/> as its content.
        /// </summary>
        public void CreateFile(FilePath filePath, bool overwrite, Stream source)
        {
            ThrowIfNotFile(filePath);
            if (source == null)
                throw new ArgumentNullException(nameof(source)).StoreFileLine();

            byte[] content;
            using (var buffer = new MemoryStream())
            {
                source.CopyTo(buffer);
                content = buffer.ToArray();
            }

            lock (syncLock)
            {
                PrepareFileLocked(filePath, overwrite);
                files[filePath] = content;
            }
        }

        public void Delete(FilePath path)
        {
            if (path == null)
                throw new ArgumentNullException(nameof(path)).StoreFileLine();

            lock (syncLock)
            {
                ThrowIfDisposed();
                if (!path.IsDirectory)
                {
                    files.Remove(path);
                    return;
                }

                if (!directories.Remove(path))
                    return;

                string prefix = path.ToString();
                directories.RemoveWhere(d => d.ToString().StartsWith(prefix, StringComparison.Ordinal));
                var removedFiles = new List<FilePath>();
                foreach (var file in files.Keys)
                {
                    if (file.ToString().StartsWith(prefix, StringComparison.Ordinal))
                        removedFiles.Add(file);
                }
                foreach (var file in removedFiles)
                    files.Remove(file);
            }
        }

        public long GetFileSize(FilePath filePath)
        {
            ThrowIfNotFile(filePath);
            lock (syncLock)
            {
                ThrowIfDisposed();
                if (!files.TryGetValue(filePath, out var content))
                    throw new FileNotFoundException("File not found!").Store(nameof(filePath), filePath);

                return content.LongLength;
            }
        }

        public bool SupportsToHostPath => false;

        public string ToHostPath(FilePath path = null)
        {
            throw new NotSupportedException("A memory file system has no host paths!").StoreFileLine();
        }

        public void Dispose()
        {
            lock (syncLock)
            {
                files = null;
                directories = null;
            }
        }

        private void PrepareFileLocked(FilePath filePath, bool overwrite)
        {
            ThrowIfDisposed();
            if (directories.Contains(FilePath.From(filePath.ToString() + "/")))
                throw new IOException("A directory of the same name exists!").Store(nameof(filePath), filePath);
            if (!overwrite && files.ContainsKey(filePath))
                throw new IOException("The file already exists!").Store(nameof(filePath), filePath);

            AddDirectoriesLocked(filePath.Parent);
        }

        private void AddDirectoriesLocked(FilePath directory)
        {
            while (directory != null && directories.Add(directory))
                directory = directory.Parent;
        }

        private void ThrowIfDisposed()
        {
            if (files == null)
                throw new ObjectDisposedException(nameof(MemoryFileSystem));
        }

        private static void ThrowIfNotFile(FilePath filePath)
        {
            if (filePath == null)
                throw new ArgumentNullException(nameof(filePath)).StoreFileLine();
            if (filePath.IsDirectory)
                throw new ArgumentException("File path expected!").Store(nameof(filePath), filePath);
        }

        private void Commit(FilePath filePath, byte[] content)
        {
            lock (syncLock)
            {
                ThrowIfDisposed();
                files[filePath] = content;
            }
        }

        /// <summary>
        /// Writes to a buffer that becomes the file's content on flush and dispose.
        /// </summary>
        private sealed class FileWriteStream : MemoryStream
        {
            private readonly MemoryFileSystem owner;
            private readonly FilePath filePath;
            private bool committed;

            internal FileWriteStream(MemoryFileSystem owner, FilePath filePath)
            {
                this.owner = owner;
                this.filePath = filePath;
            }

            public override void Flush()
            {
                base.Flush();
                owner.Commit(filePath, ToArray());
            }

            protected override void Dispose(bool disposing)
            {
                if (disposing && !committed)
                {
                    committed = true;
                    owner.Commit(filePath, ToArray());
                }
                base.Dispose(disposing);
            }
        }
    }
}
