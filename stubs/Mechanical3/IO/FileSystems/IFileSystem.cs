// Stand-in for Mechanical3 (outside library, not served): Mechanical3.IO.FileSystems.IFileSystemReader and IFileSystem.
using System.IO;

namespace Mechanical3.IO.FileSystems
{
    /// <summary>
    /// Read access to a tree of files and directories. A null <see cref="FilePath"/> stands for the root.
    /// </summary>
    public interface IFileSystemReader
    {
        /// <summary>
        /// The files and directories directly in <paramref name="directory"/> (null: the root).
        /// </summary>
        FilePath[] GetPaths(FilePath directory = null);

        /// <summary>
        /// Opens an existing file for reading.
        /// </summary>
        Stream ReadFile(FilePath filePath);
    }

    /// <summary>
    /// Read and write access to a tree of files and directories.
    /// </summary>
    public interface IFileSystem : IFileSystemReader
    {
        /// <summary>
        /// Whether the file or directory exists.
        /// </summary>
        bool Exists(FilePath path);

        /// <summary>
        /// Creates a file (and its directories) and opens it for writing. An existing file is emptied
        /// if <paramref name="overwrite"/> is true, otherwise an <see cref="IOException"/> is thrown.
        /// </summary>
        Stream CreateFile(FilePath filePath, bool overwrite);

        /// <summary>
        /// Deletes a file, or a directory with its content. Nothing happens if it does not exist.
        /// </summary>
        void Delete(FilePath path);

        /// <summary>
        /// The size of the file in bytes.
        /// </summary>
        long GetFileSize(FilePath filePath);

        /// <summary>
        /// Whether <see cref="ToHostPath"/> is available.
        /// </summary>
        bool SupportsToHostPath { get; }

        /// <summary>
        /// The full path of <paramref name="path"/> on the host (null: the root directory).
        /// </summary>
        string ToHostPath(FilePath path = null);
    }
}
