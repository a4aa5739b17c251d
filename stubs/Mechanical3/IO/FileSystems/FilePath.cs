// Stand-in for Mechanical3 (outside library, not served): Mechanical3.IO.FileSystems.FilePath.
using System;
using Mechanical3.Core;

namespace Mechanical3.IO.FileSystems
{
    /// <summary>
    /// A relative path of a file or directory inside a file system, written like a zip entry name:
    /// segments separated by '/', and a trailing '/' for directories ("logs/", "logs/a.json").
    /// The root itself is represented by a null <see cref="FilePath"/>.
    /// </summary>
    public sealed class FilePath : IEquatable<FilePath>
    {
        private readonly string path; // without the trailing '/'

        private FilePath(string path, bool isDirectory)
        {
            this.path = path;
            IsDirectory = isDirectory;
        }

        /// <summary>
        /// Parses a zip entry style name; '\' is accepted as a separator too.
        /// </summary>
        public static FilePath From(string zipEntryName)
        {
            if (zipEntryName == null)
                throw new ArgumentNullException(nameof(zipEntryName)).StoreFileLine();

            string normalized = zipEntryName.Replace('\\', '/');
            bool isDirectory = normalized.EndsWith("/", StringComparison.Ordinal);
            if (isDirectory)
                normalized = normalized.Substring(0, normalized.Length - 1);

            foreach (var segment in normalized.Split('/'))
                ValidateName(segment, zipEntryName);

            return new FilePath(normalized, isDirectory);
        }

        /// <summary>
        /// A file directly under the root.
        /// </summary>
        public static FilePath FromFileName(string fileName)
        {
            if (fileName == null)
                throw new ArgumentNullException(nameof(fileName)).StoreFileLine();

            ValidateName(fileName, fileName);
            return new FilePath(fileName, isDirectory: false);
        }

        /// <summary>
        /// A directory directly under the root.
        /// </summary>
        public static FilePath FromDirectoryName(string directoryName)
        {
            if (directoryName == null)
                throw new ArgumentNullException(nameof(directoryName)).StoreFileLine();

            ValidateName(directoryName, directoryName);
            return new FilePath(directoryName, isDirectory: true);
        }

        public bool IsDirectory { get; }

        /// <summary>
        /// The last segment, without a trailing '/'.
        /// </summary>
        public string Name
        {
            get
            {
                int index = path.LastIndexOf('/');
                return index < 0 ? path : path.Substring(index + 1);
            }
        }

        /// <summary>
        /// The extension of <see cref="Name"/> with its dot (".json"), or an empty string.
        /// </summary>
        public string Extension
        {
            get
            {
                string name = Name;
                int index = name.LastIndexOf('.');
                return index < 0 ? string.Empty : name.Substring(index);
            }
        }

        /// <summary>
        /// The directory holding this path, or null for entries directly under the root.
        /// </summary>
        internal FilePath Parent
        {
            get
            {
                int index = path.LastIndexOf('/');
                return index < 0 ? null : new FilePath(path.Substring(0, index), isDirectory: true);
            }
        }

        internal string[] Segments => path.Split('/');

        /// <summary>
        /// This path (taken as relative) inside <paramref name="directory"/> (null: the root).
        /// </summary>
        internal FilePath In(FilePath directory)
        {
            if (directory == null)
                return this;
            if (!directory.IsDirectory)
                throw new ArgumentException("Directory path expected!").Store(nameof(directory), directory);

            return new FilePath(directory.path + "/" + path, IsDirectory);
        }

        /// <summary>
        /// The zip entry style name.
        /// </summary>
        public override string ToString()
        {
            return IsDirectory ? path + "/" : path;
        }

        public bool Equals(FilePath other)
        {
            return other != null
                && IsDirectory == other.IsDirectory
                && string.Equals(path, other.path, StringComparison.Ordinal);
        }

        public override bool Equals(object obj) => Equals(obj as FilePath);

        public override int GetHashCode() => StringComparer.Ordinal.GetHashCode(path) ^ (IsDirectory ? 1 : 0);

        private static void ValidateName(string name, string fullPath)
        {
            if (name.Length == 0 || name == "." || name == "..")
                throw new ArgumentException("Invalid file or directory name!").Store("path", fullPath);

            foreach (char c in name)
            {
                if (c < 32 || c == '/' || c == '\\' || c == ':' || c == '*' || c == '?' || c == '"' || c == '<' || c == '>' || c == '|')
                    throw new ArgumentException("Invalid character in file or directory name!").Store("path", fullPath);
            }
        }
    }
}
