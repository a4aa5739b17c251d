/*
 * Implements platform storage over System.IO. Paths are private DotNetPath objects holding a
 * native path string, a file-or-directory flag and their parent. They come from RootDirectory,
 * Combine or GetEntries; every operation casts the IStoragePath back to DotNetPath and throws
 * ArgumentException for any other implementation. Whether a path is a file or a directory is fixed
 * by the flag given when it was created, not read from disk, and each operation checks that flag
 * before choosing a File or Directory call.
 */
using System;
using System.IO;
using System.Linq;


namespace Zennorio.Core
{
    /// <summary>
    /// .NET-based implementation of an IPlatformStorage. Use it only with an underlying application folder or
    /// any other folder that is not related to SD-card. Otherwise, there may be unexpected case-sensitivity issues.
    /// </summary>
    public class DotNetStorage : IPlatformStorage
    {
        /// <summary>
        /// Immutable path value whose file-or-directory flag is decided by whoever creates it.
        /// </summary>
        private class DotNetPath : IStoragePath, IEquatable<IStoragePath>
        {
            internal DotNetPath(DotNetPath parent, string nativePath, bool isDirectory)
            {
                // A file can never be a parent; a null parent is allowed and marks the root.
                if (parent?.IsFile == true)
                {
                    throw new ArgumentException();
                }

                ParentDirectory = parent;
                NativePath = nativePath;
                IsDirectory = isDirectory;
            }

            /// <summary>
            /// Computed lazily; CompareExchange keeps the first stored value so concurrent readers
            /// all see one string. Example: "/data/logs" gives "logs".
            /// </summary>
            public string Name { get { if (name == null) { var val = Path.GetFileName(NativePath); System.Threading.Interlocked.CompareExchange(ref name, val, null); } return name; } }
            public bool IsDirectory { get; }
            public bool IsFile => !IsDirectory;
            public IStoragePath ParentDirectory { get; }

            /// <summary>
            /// Appends name to this directory's native path: "/data" with "a.txt" gives
            /// "/data/a.txt". The flag is taken from the caller, not from disk.
            /// </summary>
            public IStoragePath Combine(string name, bool isDirectory)
            {
                if (IsFile)
                {
                    throw new InvalidOperationException();
                }

                if (string.IsNullOrEmpty(name))
                {
                    throw new ArgumentException();
                }

                return new DotNetPath(this, Path.Combine(NativePath, name), isDirectory);
            }

            /// <summary>
            /// Ordinal comparison is case-sensitive, so "/Data" and "/data" are different paths
            /// even on a case-insensitive file system; the parent is not compared.
            /// </summary>
            public bool Equals(IStoragePath other)
            {
                var native = other as DotNetPath;
                return native != null &&
                       string.Equals(NativePath, native.NativePath, StringComparison.Ordinal) &&
                       IsDirectory == native.IsDirectory;
            }

            internal string NativePath { get; }

            /// <summary>
            /// Uses the same two fields as Equals, so equal paths hash equally.
            /// </summary>
            public override int GetHashCode() => NativePath.GetHashCode() ^ IsDirectory.GetHashCode();
            public override string ToString() => NativePath;

            private string name;
        }


        public DotNetStorage(string rootDirectoryPath)
        {
            if (string.IsNullOrEmpty(rootDirectoryPath))
            {
                throw new ArgumentException();
            }

            // The root is always a directory with no parent.
            RootDirectory = new DotNetPath(null, rootDirectoryPath, true);
        }

        public IStoragePath RootDirectory { get; }

        /// <summary>
        /// A directory sitting at a file-flagged path, or the reverse, reports false.
        /// </summary>
        public bool Exists(IStoragePath path)
        {
            if (path == null)
            {
                throw new ArgumentNullException(nameof(path));
            }

            var dotNetPath = path as DotNetPath;
            if (dotNetPath == null)
            {
                throw new ArgumentException();
            }

            if (dotNetPath.IsFile)
            {
                return File.Exists(dotNetPath.NativePath);
            }
            else
            {
                return Directory.Exists(dotNetPath.NativePath);
            }
        }

        /// <summary>
        /// Returns files first, then directories. With a recursive search, entries from nested
        /// folders still get the searched directory as ParentDirectory rather than their actual
        /// folder.
        /// </summary>
        public IStoragePath[] GetEntries(IStoragePath directoryPath, bool topDirectoryOnly)
        {
            if (directoryPath == null)
            {
                throw new ArgumentNullException(nameof(directoryPath));
            }

            var dotNetDirectory = directoryPath as DotNetPath;
            if (dotNetDirectory == null || directoryPath.IsFile)
            {
                throw new ArgumentException();
            }

            var searchOption = topDirectoryOnly ? SearchOption.TopDirectoryOnly : SearchOption.AllDirectories;
            var files = Directory.GetFiles(dotNetDirectory.NativePath, "*", searchOption);
            var directories = Directory.GetDirectories(dotNetDirectory.NativePath, "*", searchOption);
            var entries = files.Select(nativePath => new DotNetPath(dotNetDirectory, nativePath, false))
                               .Concat(directories.Select(nativePath => new DotNetPath(dotNetDirectory, nativePath, true)))
                               .ToArray();
            return entries;
        }

        public Stream OpenRead(IStoragePath filePath)
        {
            if (filePath == null)
            {
                throw new ArgumentNullException(nameof(filePath));
            }

            var dotNetFile = filePath as DotNetPath;
            if (!(filePath is DotNetPath) || filePath.IsDirectory)
            {
                throw new ArgumentException();
            }

            // FileMode.Open throws if the file is missing; FileShare.Read lets others read but not
            // write while the stream is open.
            return new FileStream(dotNetFile.NativePath, FileMode.Open, FileAccess.Read, FileShare.Read);
        }

        public Stream OpenWrite(IStoragePath filePath)
        {
            if (filePath == null)
            {
                throw new ArgumentNullException(nameof(filePath));
            }

            var dotNetFile = filePath as DotNetPath;
            if (!(filePath is DotNetPath) || filePath.IsDirectory)
            {
                throw new ArgumentException();
            }

            // FileMode.Create truncates an existing file or creates a new one; the containing
            // directory must already exist.
            return new FileStream(dotNetFile.NativePath, FileMode.Create, FileAccess.Write, FileShare.Read);
        }

        public void CopyFile(IStoragePath sourceFilePath, IStoragePath destinationFilePath, bool overwrite)
        {
            if (sourceFilePath == null)
            {
                throw new ArgumentNullException(nameof(sourceFilePath));
            }

            if (destinationFilePath == null)
            {
                throw new ArgumentNullException(nameof(destinationFilePath));
            }

            var sourceFile = sourceFilePath as DotNetPath;
            if (!(sourceFilePath is DotNetPath) || sourceFilePath.IsDirectory)
            {
                throw new ArgumentException();
            }

            var destinationFile = destinationFilePath as DotNetPath;
            if (destinationFile == null || destinationFilePath.IsDirectory)
            {
                throw new ArgumentException();
            }

            // Throws if the destination exists and overwrite is false.
            File.Copy(sourceFile.NativePath, destinationFile.NativePath, overwrite);
        }

        public void Delete(IStoragePath path, bool recursive = false)
        {
            if (path == null)
            {
                throw new ArgumentNullException(nameof(path));
            }

            var dotNetPath = path as DotNetPath;
            if (dotNetPath == null)
            {
                throw new ArgumentException();
            }

            // File.Delete does nothing for a missing file, so the existence check turns that case
            // into an explicit FileNotFoundException.
            if (path.IsFile)
            {
                if (File.Exists(dotNetPath.NativePath))
                {
                    File.Delete(dotNetPath.NativePath);
                }
                else
                {
                    throw new FileNotFoundException(
                        "Could not delete missing file: " + dotNetPath.NativePath + "!",
                        dotNetPath.NativePath
                    );
                }
            }
            else
            {
                // Without recursive, a non-empty directory makes this throw.
                Directory.Delete(dotNetPath.NativePath, recursive);
            }
        }

        public void CreateDirectory(IStoragePath directoryPath)
        {
            if (directoryPath == null)
            {
                throw new ArgumentNullException(nameof(directoryPath));
            }

            var dotNetPath = directoryPath as DotNetPath;
            if (!(directoryPath is DotNetPath) || directoryPath.IsFile)
            {
                throw new ArgumentException();
            }

            // Creates any missing intermediate directories and does nothing if the directory
            // already exists.
            Directory.CreateDirectory(dotNetPath.NativePath);
        }

        /// <summary>
        /// Unlike the other members, returns null for a null or foreign path instead of throwing.
        /// </summary>
        public string GetNativePath(IStoragePath storagePath) => (storagePath as DotNetPath)?.NativePath;
    }
}
