/*
 * Validates and splits '/'-separated ZIP entry paths, where a trailing '/' marks a directory. Each
 * segment must be a non-blank name without listed control or reserved characters and must not be
 * "." or "..". Combining joins strings only after both parts are validated.
 */
using System;
using System.Collections.Generic;

namespace Zennorio.Core
{
    public static class ZipPath
    {
        public const char PathSeparator = '/';

        private static readonly char[] PathSeparatorArray = { PathSeparator };

        /// <summary>
        /// String comparer to be used for .ZIP paths (entries)
        /// </summary>
        public static readonly IComparer<string> Comparer = StringComparer.Ordinal;

        // Not all of these... just something reasonable
        private static readonly char[] InvalidCharacters = {
            PathSeparator, '\\', '"', ':', '*', '?', '~',
            '<', '>', '|', '\0', '\u0007', '\u0008',
            '\u0009', '\n', '\u000B', '\u000C', '\r'
        };

        /// <summary>
        /// Whitespace-only names fail the first check.
        /// </summary>
        private static bool IsValidName(string fileOrDirectoryName)
        {
            if (string.IsNullOrWhiteSpace(fileOrDirectoryName))
            {
                return false;
            }
            else if (fileOrDirectoryName.IndexOf(PathSeparator) != -1)
            {
                return false;
            }
            else if (fileOrDirectoryName.IndexOfAny(InvalidCharacters) != -1)
            {
                return false;
            }
            else if (string.Equals(fileOrDirectoryName, ".", StringComparison.Ordinal) || string.Equals(fileOrDirectoryName, "..", StringComparison.Ordinal))
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// One trailing '/' is dropped before each segment is checked. For example, "Dir/Sub/" is
        /// checked as "Dir" and "Sub", while "a//b", "/a" and "/" each produce an empty segment and
        /// fail.
        /// </summary>
        public static bool IsValidPath(string zipPath)
        {
            if (string.IsNullOrEmpty(zipPath))
            {
                return false;
            }

            char lastChar = zipPath[zipPath.Length - 1];
            if (lastChar == PathSeparator)
            {
                zipPath = zipPath.Substring(0, zipPath.Length - 1);
            }

            var split = zipPath.Split(PathSeparatorArray, StringSplitOptions.None);

            for (int i = 0; i < split.Length; ++i)
            {
                if (!IsValidName(split[i]))
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Valid, and ending in '/'.
        /// </summary>
        public static bool IsDirectoryPath(string zipDirectoryPath)
        {
            if (!IsValidPath(zipDirectoryPath))
            {
                return false;
            }

            char lastChar = zipDirectoryPath[zipDirectoryPath.Length - 1];
            if (lastChar != PathSeparator)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Valid, and not ending in '/'.
        /// </summary>
        public static bool IsFilePath(string zipFilePath)
        {
            if (!IsValidPath(zipFilePath))
            {
                return false;
            }

            char lastChar = zipFilePath[zipFilePath.Length - 1];
            if (lastChar == PathSeparator)
            {
                return false;
            }

            return true;
        }

        public static string Combine(string path1, string path2)
        {
            if (!IsDirectoryPath(path1))
            {
                throw new ArgumentException("path1 is not a valid directory path! (" + path1 + ")");
            }
            else if (!IsValidPath(path2))
            {
                throw new ArgumentException("path2 is not a valid path! (" + path2 + ")");
            }

            // Plain concatenation works because path1 already ends in '/': "tex/" and "a.png" give
            // "tex/a.png".
            return path1 + path2;
        }

        /// <summary>
        /// Gets the root (top-most) directory of the given path.
        /// For example, for "Dir1/Subdir/File.txt", the path "Dir1/" is returned. However, for "File.txt" (no directory), null is returned.
        /// </summary>
        public static string GetRootDirectoryPath(string zipPath)
        {
            if (!IsValidPath(zipPath))
            {
                throw new ArgumentException("zipPath is not a valid path! (" + zipPath + ")");
            }

            // The first separator ends the root segment, so "Dir1/" returns itself.
            int index = zipPath.IndexOf(PathSeparator);

            if (index == -1)
            {
                return null;
            }
            else
            {
                return zipPath.Substring(0, index + 1);
            }
        }

        /// <summary>
        /// Gets the name of the last entry (file or directory).
        /// If the value of zipPath is a directory path, then the name of the directory is retured.
        /// If zipPath references a file inside the root directory, the file name is returned.
        /// </summary>
        public static string GetFileOrDirectoryName(string zipPath)
        {
            if (!IsValidPath(zipPath))
            {
                throw new ArgumentException("zipPath is not a valid path! (" + zipPath + ")");
            }

            // A trailing '/' is skipped so that the directory's own name is returned. For
            // "Dir1/Sub/", lastIndex becomes 7, the previous '/' is at 4, and the
            // five-character-offset substring of length 3 is "Sub".
            int lastIndex = zipPath.Length - 1;
            if (zipPath[lastIndex] == PathSeparator)
            {
                lastIndex -= 1;
            }

            int startIndex = zipPath.LastIndexOf(PathSeparator, lastIndex);
            if (startIndex == -1)
            {
                startIndex = 0;
            }
            else
            {
                startIndex += 1;
            }

            return zipPath.Substring(startIndex, lastIndex - startIndex + 1);
        }

        /// <summary>
        /// Returns everything up to and including the last separator before the final segment. For
        /// example, "Dir1/Sub/File.txt" gives "Dir1/Sub/", while "File.txt" and "Dir1/" both give
        /// null.
        /// </summary>
        public static string GetParentDirectoryPath(string zipPath)
        {
            if (!IsValidPath(zipPath))
            {
                throw new ArgumentException("zipPath is not a valid path! (" + zipPath + ")");
            }

            int lastIndex = zipPath.Length - 1;
            if (zipPath[lastIndex] == PathSeparator)
            {
                lastIndex -= 1;
            }

            lastIndex = zipPath.LastIndexOf(PathSeparator, lastIndex);
            if (lastIndex == -1)
            {
                return null;
            }
            else
            {
                return zipPath.Substring(0, lastIndex + 1);
            }
        }
    }
}
