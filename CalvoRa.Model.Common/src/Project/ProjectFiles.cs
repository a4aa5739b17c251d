using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Zennorio.Core;
using Mechanical3.Core;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace CalvoRa.Model.Common.Project
{
    /// <summary>
    /// The extracted content of a project archive: a working directory whose files are zipped into
    /// the project file on save. Relative paths use '/' (or the platform separator).
    /// </summary>
    public class ProjectFiles
    {
        public ProjectFiles(string extractionDirPath, bool createMissingDirectories)
        {
            if (string.IsNullOrWhiteSpace(extractionDirPath))
                throw new ArgumentException("Null or empty path!");

            this.ExtractedFilesDir = Path.GetFullPath(extractionDirPath);

            if (createMissingDirectories)
                Directory.CreateDirectory(this.ExtractedFilesDir);
            else if (!Directory.Exists(this.ExtractedFilesDir))
                throw new DirectoryNotFoundException("Could not find directory: \"" + this.ExtractedFilesDir + "\"!");
        }

        public string ExtractedFilesDir { get; }

        /// <summary>
        /// Deletes everything inside the extraction directory, and with <paramref name="alsoDelete"/>
        /// the directory itself. Failures are logged, unless <paramref name="throwException"/> is set.
        /// If the path names a file instead of a directory, nothing is deleted; with
        /// <paramref name="throwIfContentIsFile"/> (or <paramref name="throwException"/>) that throws.
        /// </summary>
        public void CleanExtractionDir(bool alsoDelete = false, bool throwException = false, bool throwIfContentIsFile = false)
        {
            string dir = this.ExtractedFilesDir;
            if (File.Exists(dir))
            {
                if (throwIfContentIsFile || throwException)
                    throw new IOException("The extraction directory is a file: \"" + dir + "\"!");
                return;
            }
            if (!Directory.Exists(dir))
                return;

            try
            {
                foreach (string subDirPath in Directory.GetDirectories(dir))
                    Directory.Delete(subDirPath, recursive: true);
                foreach (string filePath in Directory.GetFiles(dir))
                    File.Delete(filePath);
                if (alsoDelete)
                    Directory.Delete(dir, recursive: true);
            }
            catch (Exception ex) when (!throwException)
            {
                Log.Warn("Failed to clean the extraction directory!", ex);
            }
        }

        /// <summary>
        /// Extracts every entry of the archive into the extraction directory, overwriting files of
        /// the same name.
        /// </summary>
        public void ExtractFrom(string zipFilePath)
        {
            if (string.IsNullOrEmpty(zipFilePath))
                throw new ArgumentException("Invalid file path!");

            string rootPath = GetRootPath();
            using (var zipReader = SharpZipLibFactory.Default.ReadFrom(File.OpenRead(zipFilePath)))
            {
                while (zipReader.Read())
                {
                    string entryPath = zipReader.Path;
                    string targetPath = Path.GetFullPath(Path.Combine(rootPath, entryPath.Replace('/', Path.DirectorySeparatorChar)));
                    // Entries like "../x" would land outside of the extraction directory.
                    if (!targetPath.StartsWith(rootPath, StringComparison.Ordinal))
                        throw new FormatException("Invalid archive entry: \"" + entryPath + "\"!");

                    if (ZipPath.IsDirectoryPath(entryPath))
                    {
                        Directory.CreateDirectory(targetPath);
                        continue;
                    }

                    Directory.CreateDirectory(Path.GetDirectoryName(targetPath));
                    using (var source = zipReader.OpenFile())
                    using (var target = File.Create(targetPath))
                        source.CopyTo(target);
                }
            }
        }

        /// <summary>
        /// Returns null if the file does not exist. Dates stay strings.
        /// </summary>
        public JObject ReadJsonFrom(string relativePath)
        {
            string filePath = GetFullPath(relativePath);
            if (!File.Exists(filePath))
                return null;

            using (var reader = new JsonTextReader(new StreamReader(filePath, Encoding.UTF8)) { DateParseHandling = DateParseHandling.None })
                return JObject.Load(reader);
        }

        public void WriteJsonTo(string relativePath, JObject json)
        {
            if (json == null)
                throw new ArgumentNullException(nameof(json));

            string filePath = GetFullPath(relativePath);
            Directory.CreateDirectory(Path.GetDirectoryName(filePath));
            File.WriteAllText(filePath, json.ToString(Formatting.Indented), new UTF8Encoding(false));
        }

        /// <summary>
        /// Zips the extraction directory into <paramref name="zipFilePath"/>. Entries matching the
        /// blacklist are left out; with a whitelist, only matching entries are kept. An item ending
        /// in '/' matches a directory and everything below it, other items match one file.
        /// </summary>
        public void SaveTo(string zipFilePath, string[] blacklist, string[] whitelist)
        {
            if (string.IsNullOrEmpty(zipFilePath))
                throw new ArgumentException("Invalid file path!");

            string rootPath = GetRootPath();
            var entries = Directory.GetFiles(rootPath, "*", SearchOption.AllDirectories)
                .Select(path => new { Path = path, EntryPath = path.Substring(rootPath.Length).Replace(Path.DirectorySeparatorChar, '/') })
                .Where(file => !Matches(file.EntryPath, blacklist) && (whitelist == null || Matches(file.EntryPath, whitelist)))
                .OrderBy(file => file.EntryPath, ZipPath.Comparer)
                .ToArray();

            // The archive is written next to its target first, so a failed save keeps the old file.
            string tempFilePath = zipFilePath + ".tmp";
            try
            {
                using (var zipWriter = SharpZipLibFactory.Default.WriteTo(File.Create(tempFilePath)))
                {
                    foreach (var entry in entries)
                    {
                        zipWriter.WriteFile(entry.EntryPath, new FileInfo(entry.Path).Length, stream =>
                        {
                            using (var source = File.OpenRead(entry.Path))
                                source.CopyTo(stream);
                        });
                    }
                }

                if (File.Exists(zipFilePath))
                    File.Delete(zipFilePath);
                File.Move(tempFilePath, zipFilePath);
            }
            finally
            {
                if (File.Exists(tempFilePath))
                    File.Delete(tempFilePath);
            }
        }

        private static bool Matches(string entryPath, IEnumerable<string> patterns)
        {
            if (patterns == null)
                return false;

            foreach (string pattern in patterns)
            {
                if (string.IsNullOrEmpty(pattern))
                    continue;

                string normalized = pattern.Replace('\\', '/');
                if (normalized.EndsWith("/", StringComparison.Ordinal)
                    ? entryPath.StartsWith(normalized, StringComparison.Ordinal)
                    : ZipPath.Comparer.Equals(entryPath, normalized))
                    return true;
            }
            return false;
        }

        private string GetRootPath()
        {
            return this.ExtractedFilesDir.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
        }

        private string GetFullPath(string relativePath)
        {
            if (string.IsNullOrEmpty(relativePath))
                throw new ArgumentException("Null or empty path!");

            return Path.Combine(this.ExtractedFilesDir, relativePath.Replace('/', Path.DirectorySeparatorChar).Replace('\\', Path.DirectorySeparatorChar));
        }
    }
}
