using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;

namespace Zennorio.Core
{
    /// <summary>
    /// This class implements a virtual storage system inside the heap.
    /// </summary>
    public class MemoryStorage : IPlatformStorage
    {
        private readonly Dictionary<MemoryStoragePath, StorageStream> files;
        private readonly HashSet<MemoryStoragePath> directories;
        private bool isDisposed;
        private readonly object syncLock = new object();

        /// <summary>
        /// Initializes a new instance of the <see cref="MemoryStorage"/> class.
        /// </summary>
        public MemoryStorage()
        {
            this.files = new Dictionary<MemoryStoragePath, StorageStream>();
            this.directories = new HashSet<MemoryStoragePath>();
            var rootDirectory = MemoryStoragePath.CreateRootDirectory();
            this.RootDirectory = rootDirectory;
            this.directories.Add(rootDirectory);
        }

        /// <summary>
        /// Gets or creates the stream.
        /// </summary>
        /// <returns>The or create stream.</returns>
        /// <param name="filePath">File path.</param>
        /// <exception cref="System.ArgumentException">
        /// filePath is null or filePath is a directory path.
        /// </exception>
        /// <exception cref="System.IO.IOException">
        /// filePath points to a non-existent directory or to an already open file.
        /// </exception>
        private StorageStream GetOrCreateStream(MemoryStoragePath filePath)
        {
            if (filePath?.IsDirectory ?? true)
                throw new ArgumentException();
            var parentDirectory = filePath.ParentDirectory;
            // Files directly under the root skip this check, because the root's own parent is null
            // and the root is always in the set.
            if ((parentDirectory.ParentDirectory != null) && !this.directories.Contains(parentDirectory))
                throw new IOException(string.Format("Parent directory not found! ({0})", parentDirectory));
            StorageStream stream;
            // A missing entry is added here, so every caller that reaches this point creates the
            // file if it did not exist yet.
            if (!this.files.TryGetValue(filePath, out stream))
            {
                stream = new StorageStream();
                this.files.Add(filePath, stream);
            }
            // Only one stream per file may be open at a time, whether for reading or for writing.
            if (stream.IsOpen)
                throw new IOException(string.Format("File already open! ({0})", filePath));
            return stream;
        }

        public void Dispose()
        {
            lock (this.syncLock)
            {
                if (!this.isDisposed)
                {
                    foreach (var file in this.files.Values)
                    {
                        // Streams ignore Dispose unless AllowDispose is set, so the flag must be
                        // raised first to really free the buffer.
                        file.AllowDispose = true;
                        file.Dispose();
                    }
                    this.files.Clear();
                    this.directories.Clear();
                    this.isDisposed = true;
                }
            }
        }

        #region IPlatformStorage implementation

        /// <summary>
        /// Gets the root directory.
        /// </summary>
        /// <value>
        /// The root directory.
        /// </value>
        public IStoragePath RootDirectory { get; }

        /// <summary>
        /// Returns true, if a file or (directory) at the given path exists.
        /// </summary>
        /// <param name="path">Path.</param>
        /// <exception cref="System.ArgumentNullException">
        /// path is null.
        /// </exception>
        /// <exception cref="System.ArgumentException">
        /// path is of the incorrect type.
        /// </exception>
        public bool Exists(IStoragePath path)
        {
            if (path == null)
                throw new ArgumentNullException("path");
            var memPath = path as MemoryStoragePath;
            if (memPath == null)
                throw new ArgumentException();
            lock (this.syncLock)
            {
                if (memPath.IsDirectory)
                    return this.directories.Contains(memPath);
                return this.files.ContainsKey(memPath);
            }
        }

        /// <summary>
        /// Gets all entries of the given directory.
        /// </summary>
        /// <returns>The entries.</returns>
        /// <param name="directoryPath">Directory path.</param>
        /// <param name="topDirectoryOnly">Only consider the given directory.</param>
        /// <exception cref="System.ArgumentNullException">
        /// directoryPath is null.
        /// </exception>
        /// <exception cref="System.ArgumentException">
        /// directoryPath is of the incorrect type.
        /// </exception>
        /// <exception cref="System.IO.IOException">
        /// directory not found.
        /// </exception>
        public IStoragePath[] GetEntries(IStoragePath directoryPath, bool topDirectoryOnly)
        {
            if (directoryPath == null)
                throw new ArgumentNullException("directoryPath");
            var memPath = directoryPath as MemoryStoragePath;
            if ((memPath == null) || memPath.IsFile)
                throw new ArgumentException();
            lock (this.syncLock)
            {
                // The lookup relies on MemoryStoragePath equality, so a new path object with the
                // same zip path finds the stored entry.
                if (!this.directories.Contains(directoryPath))
                    throw new IOException(string.Format("Could not find directory! ({0})", memPath));
                // Direct children are entries whose parent equals this directory; entries in the
                // root have the root as their parent.
                if (topDirectoryOnly)
                    return this.files.Keys.Concat(this.directories)
                               .Where(c =>
                               c.ParentDirectory?.Equals(directoryPath) ?? false)
                               .ToArray();
                // Recursive listing: the direct children first, then the contents of every
                // subdirectory, depth first.
                var entries = this.GetEntries(directoryPath, true);
                var subentries = new List<IStoragePath>(entries);
                foreach (var entry in entries.Where(c => c.IsDirectory))
                    subentries.AddRange(this.GetEntries(entry, false));
                return subentries.ToArray();
            }
        }

        /// <summary>
        /// Creates a stream to read from the file at the specified path.
        /// </summary>
        /// <returns>The read.</returns>
        /// <param name="filePath">File path.</param>
        /// <exception cref="System.ArgumentNullException">
        /// filePath is null.
        /// </exception>
        /// <exception cref="System.ArgumentException">
        /// filePath is of incorrect type.
        /// </exception>
        /// <exception cref="System.IO.FileNotFoundException">
        /// File not found.
        /// </exception>
        /// <exception cref="System.IO.IOException">
        /// Parent directory not found.
        /// </exception>
        /// <exception cref="System.IO.IOException">
        /// File already opened.
        /// </exception>
        public Stream OpenRead(IStoragePath filePath)
        {
            if (filePath == null)
                throw new ArgumentNullException("filePath");
            var memPath = filePath as MemoryStoragePath;
            if ((memPath == null) || memPath.IsDirectory)
                throw new ArgumentException();
            lock (this.syncLock)
            {
                // The existence check comes first, because GetOrCreateStream would otherwise
                // create an empty file just to read it.
                if (!this.Exists(filePath))
                    throw new FileNotFoundException(string.Format("File not found! ({0})", filePath));
                var stream = this.GetOrCreateStream(memPath);
                stream.SetCanRead(true);
                stream.SetCanWrite(false);
                stream.IsOpen = true;
                // A reused stream may still sit at the end from an earlier write, so reading
                // starts again at zero.
                stream.Position = 0L;
                return stream;
            }
        }

        /// <summary>
        /// Creates a stream to write to to the specified file.
        /// If the file does not exist, it is created.
        /// Existing files are overwritten.
        /// Once the stream is disposed writing is disabled.
        /// </summary>
        /// <returns>The write.</returns>
        /// <param name="filePath">File path.</param>
        /// <exception cref="System.ArgumentNullException">
        /// filePath is null.
        /// </exception>
        /// <exception cref="System.ArgumentException">
        /// filePath is of incorrect type.
        /// </exception>
        /// <exception cref="System.IO.IOException">
        /// Parent directory not found.
        /// </exception>
        /// <exception cref="System.IO.IOException">
        /// File already opened.
        /// </exception>
        public Stream OpenWrite(IStoragePath filePath)
        {
            if (filePath == null)
                throw new ArgumentNullException("filePath");
            var memPath = filePath as MemoryStoragePath;
            if ((memPath == null) || memPath.IsDirectory)
                throw new ArgumentException();
            lock (this.syncLock)
            {
                var stream = this.GetOrCreateStream(memPath);
                stream.SetCanRead(false);
                stream.SetCanWrite(true);
                stream.IsOpen = true;
                // Cutting the length to zero means an existing file is overwritten, not appended
                // to.
                stream.SetLength(0L);
                return stream;
            }
        }

        /// <summary>
        /// Copies the file from one location to another.
        /// If overwrite is false, an existing file at the destination
        /// will cause an exception.
        /// </summary>
        /// <param name="sourceFilePath">Source file path.</param>
        /// <param name="destinationFilePath">Destination file path.</param>
        /// <param name="overwrite">If set to <c>true</c> overwrite.</param>
        /// <exception cref="System.ArgumentNullException">
        /// sourceFilePath is null or
        /// destinationFilePath is null.
        /// </exception>
        /// <exception cref="System.ArgumentException">
        /// sourceFilePath is of incorrect type or
        /// destinationFilePath is of incorrect type.
        /// </exception>
        /// <exception cref="System.IO.IOException">
        /// Source file could not be opened for reading or
        /// destination file could not be opened for writing.
        /// </exception>
        /// <exception cref="System.IO.IOException">
        /// Overwrite has been disabled and destination
        /// file already exists.
        /// </exception>
        public void CopyFile(IStoragePath sourceFilePath, IStoragePath destinationFilePath, bool overwrite)
        {
            if (sourceFilePath == null)
                throw new ArgumentNullException("sourceFilePath");
            if (destinationFilePath == null)
                throw new ArgumentNullException("destinationFilePath");
            var sfp = sourceFilePath as MemoryStoragePath;
            if ((sfp == null) || sfp.IsDirectory)
                throw new ArgumentException();
            var dfp = destinationFilePath as MemoryStoragePath;
            if ((dfp == null) || dfp.IsDirectory)
                throw new ArgumentException();
            lock (this.syncLock)
            {
                if (this.Exists(dfp) && !overwrite)
                    throw new IOException(string.Format("Overwrite disabled on existing file! ({0})", dfp));
                // Both streams are disposed at the end, which only closes them; AllowDispose stays
                // false, so the stored content remains.
                using (var inputStream = this.OpenRead(sfp))
                using (var outputStream = this.OpenWrite(dfp))
                    inputStream.CopyTo(outputStream);
            }
        }

        /// <summary>
        /// Deletes the file or directory.
        /// Non-empty directories can only be deleted recursively.
        /// </summary>
        /// <param name="path">Path.</param>
        /// <param name="recursive">Delete recursively?</param>
        /// <exception cref="System.ArgumentNullException">
        /// path is null.
        /// </exception>
        /// <exception cref="System.ArgumentException">
        /// path is of invalid type.
        /// </exception>
        /// <exception cref="System.IO.IOException">
        /// Could not delete file.
        /// </exception>
        /// <exception cref="System.IO.IOException">
        /// Directory not empty.
        /// </exception>
        /// <exception cref="System.IO.IOException">
        /// Could not remove directory.
        /// </exception>
        /// <exception cref="System.IO.IOException">
        /// File already opened.
        /// </exception>
        public void Delete(IStoragePath path, bool recursive = false)
        {
            if (path == null)
                throw new ArgumentNullException("path");
            var memPath = path as MemoryStoragePath;
            if (memPath == null)
                throw new ArgumentException();
            lock (this.syncLock)
            {
                if (memPath.IsFile)
                {
                    StorageStream file;
                    if (this.files.TryGetValue(memPath, out file))
                    {
                        if (file.IsOpen)
                            throw new IOException(string.Format("Can not delete opened file! ({0})", memPath));
                        file.AllowDispose = true;
                        file.Dispose();
                        this.files.Remove(memPath);
                    }
                    else
                    {
                        throw new FileNotFoundException(string.Format("Could not find file! ({0})", memPath));
                    }
                }
                else
                {
                    // This lookup throws an IOException if the directory does not exist.
                    var entries = this.GetEntries(path, true);
                    if (!recursive)
                    {
                        if ((entries.Length != 0))
                            throw new IOException(string.Format("Directory not empty! ({0})", memPath));
                    }
                    else
                    {
                        // Children are removed before the directory itself; a file that is still
                        // open stops the deletion partway through.
                        foreach (var entry in entries)
                            this.Delete(entry, true);
                    }
                    // The root can be removed too; afterwards, files directly under the root can
                    // still be created because that check is skipped for them.
                    if (!this.directories.Remove(memPath))
                        throw new IOException(string.Format("Could not find directory! ({0})", memPath));
                }
            }
        }

        /// <summary>
        /// Creates a directory at the specified location.
        /// </summary>
        /// <param name="directoryPath">Directory path.</param>
        /// <exception cref="System.ArgumentNullException">
        /// directoryPath is null.
        /// </exception>
        public void CreateDirectory(IStoragePath directoryPath)
        {
            if (directoryPath == null)
                throw new ArgumentNullException("directoryPath");
            var memPath = directoryPath as MemoryStoragePath;
            if ((memPath == null) || memPath.IsFile)
                throw new ArgumentException();
            lock (this.syncLock)
            {
                // Walks upward, adding each missing ancestor, and stops at the first directory
                // already present; the root is always present, so the loop ends there.
                while (this.directories.Add(memPath))
                    memPath = (MemoryStoragePath)memPath.ParentDirectory;
            }
        }

        #endregion

        /// <summary>
        /// A path in the memory store: the root is a flag with no zip path, and every other path
        /// holds its full zip path from the root plus a link to its parent.
        /// </summary>
        private class MemoryStoragePath : IStoragePath
        {
            private MemoryStoragePath(bool isRootDirectory)
            {
                this.IsRootDirectory = isRootDirectory;
                this.IsDirectory = true;
                this.ZipPath = null;
                this.ParentDirectory = null;
            }

            internal static MemoryStoragePath CreateRootDirectory()
            {
                return new MemoryStoragePath(true);
            }

            internal MemoryStoragePath(MemoryStoragePath parent, string zipPath)
                : this(false)
            {
                if (parent == null)
                    throw new ArgumentNullException("parent");
                if (!Zennorio.Core.ZipPath.IsValidPath(zipPath))
                    throw new ArgumentException();
                this.ParentDirectory = parent;
                this.ZipPath = zipPath;
                this.Name = Zennorio.Core.ZipPath.GetFileOrDirectoryName(zipPath);
                this.IsDirectory = Zennorio.Core.ZipPath.IsDirectoryPath(zipPath);
            }

            internal bool IsRootDirectory { get; }
            internal string ZipPath { get; }

            public string Name { get; }
            public bool IsDirectory { get; }

            public bool IsFile
            {
                get
                {
                    return !this.IsDirectory;
                }
            }

            public IStoragePath ParentDirectory { get; }

            public IStoragePath Combine(string name, bool isDirectory)
            {
                // Only single names are accepted, so a slash inside the name is rejected; a
                // directory gets a trailing "/".
                if (!Zennorio.Core.ZipPath.IsValidPath(name) || (name.IndexOf('/') != -1))
                    throw new ArgumentException();
                if (this.IsFile)
                    throw new InvalidOperationException();
                var zipPath = name;
                if (isDirectory)
                    zipPath += "/";
                // Children of the root keep just their own name, for example "a/"; deeper paths
                // join the parent path, for example "a/" plus "b" gives the full path.
                if (this.IsRootDirectory)
                    return new MemoryStoragePath(this, zipPath);
                return new MemoryStoragePath(this, Zennorio.Core.ZipPath.Combine(this.ZipPath, zipPath));
            }

            public bool Equals(IStoragePath other)
            {
                MemoryStoragePath memPath = other as MemoryStoragePath;
                // Equality uses only the root flag and the zip path, not the parent link, so
                // separately built paths with the same text compare equal.
                return (memPath != null) &&
                       this.IsRootDirectory == memPath.IsRootDirectory &&
                       Zennorio.Core.ZipPath.Comparer.Equals(this.ZipPath, memPath.ZipPath);
            }

            public override bool Equals(object obj)
            {
                return this.Equals(obj as IStoragePath);
            }

            public override int GetHashCode()
            {
                // The hash uses the same comparer as Equals, so paths that compare equal land in
                // the same dictionary and set buckets.
                return
                this.IsRootDirectory.GetHashCode() ^
                (this.ZipPath == null ? 0 : Zennorio.Core.ZipPath.Comparer.GetHashCode(this.ZipPath));
            }

            public override string ToString()
            {
                if (this.IsRootDirectory)
                    return '/'.ToString();
                return this.ZipPath;
            }
        }

        /// <summary>
        /// A MemoryStream whose buffer survives Dispose unless AllowDispose is set, so one stored
        /// file can be opened and closed many times.
        /// </summary>
        private class StorageStream : MemoryStream
        {
            private const int True = 1;
            private const int False = 0;
            private int canDispose;
            private int canRead;
            private int canWrite;
            private int isOpen;

            internal StorageStream()
            {
            }

            private static bool GetValue(ref int field)
            {
                // Comparing against False and swapping in the same value changes nothing, so this
                // is just an atomic read of the field.
                return Interlocked.CompareExchange(ref field, False, False) != False;
            }

            public static void SetValue(ref int field, bool newValue)
            {
                Interlocked.Exchange(ref field, newValue ? True : False);
            }

            internal bool AllowDispose
            {
                get
                {
                    return GetValue(ref this.canDispose);
                }
                set
                {
                    SetValue(ref this.canDispose, value);
                }
            }

            protected override void Dispose(bool disposing)
            {
                if (this.AllowDispose)
                    base.Dispose(disposing);
                // Dispose always marks the stream closed, even when the buffer is kept, so the
                // file can be opened again.
                this.IsOpen = false;
            }

            public override bool CanRead
            {
                get
                {
                    return GetValue(ref this.canRead);
                }
            }

            public override bool CanWrite
            {
                get
                {
                    return GetValue(ref this.canWrite);
                }
            }

            internal void SetCanRead(bool value)
            {
                SetValue(ref this.canRead, value);
            }

            internal void SetCanWrite(bool value)
            {
                SetValue(ref this.canWrite, value);
            }

            internal bool IsOpen
            {
                get
                {
                    return GetValue(ref this.isOpen);
                }
                set
                {
                    SetValue(ref this.isOpen, value);
                }
            }
        }
    }
}
