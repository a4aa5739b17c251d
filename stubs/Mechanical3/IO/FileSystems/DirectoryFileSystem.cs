// Stand-in for Mechanical3 (outside library, not served): a file system backed by a host directory.
using System;
using System.Collections.Generic;
using System.IO;
using Mechanical3.Core;

namespace Mechanical3.IO.FileSystems
{
    /// <summary>
    /// An <see cref="IFileSystem"/> on a directory of the host (created if missing).
    /// </summary>
    internal class DirectoryFileSystem : IFileSystem
    {
        private readonly string rootPath;

        public DirectoryFileSystem(string rootDirectoryPath)
        {
            if (string.IsNullOrEmpty(rootDirectoryPath))
                throw new ArgumentNullException(nameof(rootDirectoryPath)).StoreFileLine();

            rootPath = Path.GetFullPath(rootDirectoryPath);
            Directory.CreateDirectory(rootPath);
        }

        public FilePath[] GetPaths(FilePath directory = null)
        {
            if (directory != null && !directory.IsDirectory)
                throw new ArgumentException("Directory path expected!").Store(nameof(directory), directory);

            string hostDir = ToHostPath(directory);
            var result = new List<FilePath>();
            foreach (var dir in Directory.GetDirectories(hostDir))
                result.Add(FilePath.FromDirectoryName(Path.GetFileName(dir)).In(directory));
            foreach (var file in Directory.GetFiles(hostDir))
                result.Add(FilePath.FromFileName(Path.GetFileName(file)).In(directory));
            return result.ToArray();
        }

        public Stream ReadFile(FilePath filePath)
        {
            ThrowIfNotFile(filePath);
            return new FileStream(ToHostPath(filePath), FileMode.Open, FileAccess.Read, FileShare.Read);
        }

        public bool Exists(FilePath path)
        {
            if (path == null)
                return Directory.Exists(rootPath);

            string hostPath = ToHostPath(path);
            return path.IsDirectory ? Directory.Exists(hostPath) : File.Exists(hostPath);
        }

        public Stream CreateFile(FilePath filePath, bool overwrite)
        {
            ThrowIfNotFile(filePath);

            string hostPath = ToHostPath(filePath);
            Directory.CreateDirectory(Path.GetDirectoryName(hostPath));
            return new FileStream(hostPath, overwrite ? FileMode.Create : FileMode.CreateNew, FileAccess.ReadWrite, FileShare.Read);
        }

        public void Delete(FilePath path)
        {
            if (path == null)
                throw new ArgumentNullException(nameof(path)).StoreFileLine();

            string hostPath = ToHostPath(path);
            if (path.IsDirectory)
            {
                if (Directory.Exists(hostPath))
                    Directory.Delete(hostPath, recursive: true);
            }
            else if (File.Exists(hostPath))
            {
                File.Delete(hostPath);
            }
        }

        public long GetFileSize(FilePath filePath)
        {
            ThrowIfNotFile(filePath);
            return new FileInfo(ToHostPath(filePath)).Length;
        }

        public bool SupportsToHostPath => true;

        public string ToHostPath(FilePath path = null)
        {
            if (path == null)
                return rootPath;

            return Path.Combine(rootPath, Path.Combine(path.Segments));
        }

        private static void ThrowIfNotFile(FilePath filePath)
        {
            if (filePath == null)
                throw new ArgumentNullException(nameof(filePath)).StoreFileLine();
            if (filePath.IsDirectory)
                throw new ArgumentException("File path expected!").Store(nameof(filePath), filePath);
        }
    }
}
