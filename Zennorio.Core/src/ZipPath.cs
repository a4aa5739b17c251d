using System;
using System.Collections.Generic;

namespace Zennorio.Core
{
    /// <summary>
    /// Utility class for dealing with paths to entities in a (virtual) ZIP file.
    /// For ZIP files, "/" is the standard directory separator character.
    /// These paths can still be opened as regular file paths on all relevant platforms.
    /// </summary>
    public static class ZipPath
    {
        /// <summary>
        /// Default StringComparer used for ZIP directory paths
        /// </summary>
        public static readonly StringComparer Comparer = StringComparer.Ordinal;

        /// <summary>
        /// Directory separator char for ZIP files
        /// </summary>
        public const char PathSeparator = '/';

        private static readonly char[] PathSeparatorArray = new char[] { PathSeparator };

        // Description for restricted characters in filenames:
        // http://msdn.microsoft.com/en-us/library/aa365247.aspx
        // Does not define normal rules for '/', '.' and '..'
        private static readonly char[] InvalidCharacters = new char[]
        {
            '/', '\\', '"', ':', '*', '?', '~', '<', '>', '|',
            '\0', '\x0007', '\x0008', // NUL, Bell, Backspace
            '\t', '\n', '\x000B', '\x000C', '\r' // Horizontal tab, Line feed, Vertical tab, Form feed, Carriage return
        };

        /// <summary>
        /// Weather or not a string forms a valid file- or directory-name in a ZIP path
        /// </summary>
        private static bool IsValidName(string fileOrDirectoryName)
        {
            // Whitespace-only names are rejected, so "a/ /b.txt" is not a valid path.
            if (string.IsNullOrWhiteSpace(fileOrDirectoryName))
                return false;

            if (fileOrDirectoryName.IndexOf('/') != -1)
                return false;

            if (fileOrDirectoryName.IndexOfAny(InvalidCharacters) != -1)
                return false;

            // Relative segments are rejected, so every name refers to an actual entry and a path
            // cannot climb above its start.
            if (fileOrDirectoryName.Equals(".", StringComparison.Ordinal) || fileOrDirectoryName.Equals("..", StringComparison.Ordinal))
                return false;

            return true;
        }

        /// <summary>
        /// Weather or not a string forms a valid ZIP path.
        /// This may either be a valid directory path (ends in '/') or a valid file path (doesn't end in '/').
        /// </summary>
        public static bool IsValidPath(string zipPath)
        {
            // This check also keeps the last-character index below from running on an empty
            // string.
            if (string.IsNullOrEmpty(zipPath))
                return false;

            // Only one trailing '/' is removed. A leading or doubled '/' leaves an empty name,
            // which fails below, so "/a", "a//", "a//b" and "/" alone are all invalid.
            if (zipPath[zipPath.Length - 1] == '/')
                zipPath = zipPath.Substring(0, zipPath.Length - 1); // use paths ending in '/' the same as the ones without

            string[] fileOrDirectoryNames = zipPath.Split(PathSeparatorArray, StringSplitOptions.None);

            foreach (string fileOrDirectoryName in fileOrDirectoryNames)
            {
                if (!IsValidName(fileOrDirectoryName))
                    return false;
            }

            return true;
        }

        /// <summary>
        /// Weather or not a string is a string forms a valid ZIP directory path.
        /// This may either indicate a directory in the root of the ZIP file,
        /// or a subdirectory, which can be recognized for the trailing path separator.
        /// 
        /// Valid ZIP paths must not end in '/' unless they refer to a directory.
        /// </summary>
        public static bool IsDirectoryPath(string zipDirectoryPath)
        {
            if (!IsValidPath(zipDirectoryPath))
                return false;

            if (zipDirectoryPath[zipDirectoryPath.Length - 1] != '/')
                return false;

            return true;
        }

        /// <summary>
        /// Weather or not a string is a string forms a valid ZIP file path.
        /// This may either indicate a file in the root of the ZIP file,
        /// or a file in a subdirectory, which can be recognized for the lack of a trailing path separator.
        /// 
        /// Valid ZIP paths must not end in '/' unless they refer to a directory.
        /// </summary>
        public static bool IsFilePath(string zipFilePath)
        {
            if (!IsValidPath(zipFilePath))
                return false;

            if (zipFilePath[zipFilePath.Length - 1] == '/')
                return false;

            return true;
        }

        /// <summary>
        /// Combines paths of the form[d]/file.ext with subdirectories /sub1/file.txt.
        /// Destination directory should contain the trailing '/', but file path must not end in '/'. Null
        /// or empty strings are not permitted.
        /// </summary>
        public static string Combine(string path1, string path2)
        {
            if (!IsDirectoryPath(path1))
                throw new ArgumentException("path1 is not a valid directory path! (" + path1 + ")");

            if (!IsValidPath(path2))
                throw new ArgumentException("path2 is not a valid path! (" + path2 + ")");

            // Plain concatenation: "Samples/Name/" plus "Sub/a.txt" gives
            // "Samples/Name/Sub/a.txt". If path2 ends in '/', the result is a directory path.
            return path1 + path2;
        }

        /// <summary>
        /// Returns the subdirectory part of the path, e.g. "sub-one/" from "sub-one/file.txt".
        /// Will return null for files on the root, e.g. "file.txt".
        /// The input path needs to be a valid path, as determined by
        /// ZipPath.IsValidPath()
        /// </summary>
        public static string GetRootDirectoryPath(string zipPath)
        {
            if (!IsValidPath(zipPath))
                throw new ArgumentException("zipPath is not a valid path! (" + zipPath + ")");

            // Takes the first segment with its separator. For example, "a/b/c.txt" gives "a/", and
            // a directory path "a/" returns itself.
            int index = zipPath.IndexOf('/');

            if (index == -1)
                return null;

            return zipPath.Substring(0, index + 1);
        }

        /// <summary>
        /// Returns the file or directory name part of the zipPath,
        /// without any parent directories or trailing separator (e.g. "sub-one/file.txt" -> "file.txt").
        /// The input path needs to be a valid path, as determined by
        /// ZipPath.IsValidPath()
        /// </summary>
        public static string GetFileOrDirectoryName(string zipPath)
        {
            if (!IsValidPath(zipPath))
                throw new ArgumentException("zipPath is not a valid path! (" + zipPath + ")");

            // For paths that go down a sub-directory, cut off the beginning
            int isFilePath = zipPath.Length - 1;
            // Skips one trailing '/', so "sub-one/dir/" yields "dir": the last index used is 10,
            // the previous '/' sits at 7, and 3 characters are taken from index 8.
            if (zipPath[isFilePath] == '/')
                isFilePath--;

            int firstChar = zipPath.LastIndexOf('/', isFilePath);
            if (firstChar == -1)
                firstChar = 0;
            else
                firstChar++;

            return zipPath.Substring(firstChar, isFilePath - firstChar + 1);
        }

        /// <summary>
        /// Returns the path of a directory above the current one.
        /// E.g. given a/b/c returns a/b/.
        /// Returns null if the path does not specify any parent directories.
        /// </summary>
        /// <returns>The parent directory path, or null if there is none</returns>
        public static string GetParentDirectoryPath(string zipPath)
        {
            if (!IsValidPath(zipPath))
                throw new ArgumentException("zipPath is not a valid path! (" + zipPath + ")");

            // Seek backwards through the string for the first directory separator character.
            // If found return the prefix path.

            int isFilePath = zipPath.Length - 1;
            if (zipPath[isFilePath] == '/')
                isFilePath--;

            // "a/b/c" and "a/b/c/" both give "a/b/"; "a" and "a/" both give null.
            int secondSlash = zipPath.LastIndexOf('/', isFilePath);

            if (secondSlash == -1)
                return null;

            return zipPath.Substring(0, secondSlash + 1);
        }
    }
}
