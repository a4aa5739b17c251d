/*
 * Base for project components. Each owns a folder named after the component under the project's
 * extracted-files directory, with raw files in raw_data and parsed_data.msgpack beside it.
 * Subclasses supply reset and JSON persistence through OnNew, OnLoad and OnSave. The base copies
 * raw files in, reports whether any exist, clears them, and computes a directory hash kept in an
 * atomically accessed cache. Adding or clearing raw files resets that hash and sets
 * Project.HasChanged.
 */
using System;
using System.IO;
using System.Threading;
using Zennorio.Core;
using ICSharpCode.SharpZipLib.Zip;
using ICSharpCode.SharpZipLib.Zip.Compression;
using Newtonsoft.Json.Linq;

namespace CalvoRa.Model.Common.Project
{
    public abstract class ProjectComponentBase
    {
        private const string ParsedDataFileName = "parsed_data.msgpack";

        public abstract bool CanSave { get; }

        protected internal abstract void OnNew();

        protected internal abstract void OnLoad(JObject json, int versionFound);

        protected internal abstract JObject OnSave(out int formatVersion);

        protected ProjectComponentBase(RalriVioProject project, string componentName)
        {
            // Name must be non-blank because it becomes a folder and file name in every derived
            // path.
            if (string.IsNullOrWhiteSpace(componentName)) throw new ArgumentException("Invalid component name!");
            Project = project ?? throw new ArgumentNullException(nameof(project));
            Name = componentName;
        }

        internal string Name { get; }

        protected RalriVioProject Project { get; }

        /// <summary>
        /// Relative path, e.g. name "gps" gives gps/gps.json with the platform's separator.
        /// </summary>
        protected internal string RelativeComponentJsonPath =>
            Path.Combine(Name, Name + ".json");

        /// <summary>
        /// E.g. &lt;ExtractedFilesDir&gt;/anemometer/raw_data.
        /// </summary>
        protected internal string ExtractedRawFilesDirPath =>
            Path.Combine(Project.Files.ExtractedFilesDir, Name, @"raw_data");

        /// <summary>
        /// Defaults to true; the anemometer, GPS and inclinometer components override it to false.
        /// </summary>
        protected internal virtual bool IsRequiredComponent => true;

        private void DeleteRawDataFilesOnly()
        {
            if (!Directory.Exists(ExtractedRawFilesDirPath)) return;

            Directory.Delete(ExtractedRawFilesDirPath, true);
        }

        private void DeleteMessagePackFileOnly()
        {
            // The parsed-data file sits beside the raw directory, in <name>/parsed_data.msgpack.
            string messagePackPath = Path.Combine(Project.Files.ExtractedFilesDir, Name, ParsedDataFileName);
            if (File.Exists(messagePackPath))
                File.Delete(messagePackPath);
        }

        protected void MarkAsChanged()
        {
            Project.HasChanged = true;
        }

        protected void AddRawData(string fileOrDirectoryPath)
        {
            // A single file is copied in by file name, overwriting any same-named file; a
            // directory's contents are merged in.
            if (File.Exists(fileOrDirectoryPath))
            {
                string newTargetPath = Path.Combine(ExtractedRawFilesDirPath, Path.GetFileName(fileOrDirectoryPath));
                Directory.CreateDirectory(ExtractedRawFilesDirPath);
                File.Copy(fileOrDirectoryPath, newTargetPath, true);
            }
            else if (Directory.Exists(fileOrDirectoryPath))
                DirCopy(fileOrDirectoryPath, ExtractedRawFilesDirPath);
            else
                throw new ArgumentException("Invalid path!");

            // An import that brought in only empty folders leaves no files, so the folder is
            // removed and nothing else changes.
            if (!HasRawData)
            {
                DeleteRawDataFilesOnly();
                return;
            }

            // Contents changed, so any cached hash is stale.
            DirHash = null;
            MarkAsChanged();
        }

        public bool HasRawData
        {
            get
            {
                string dir = ExtractedRawFilesDirPath;
                if (!Directory.Exists(dir))
                    return false;

                // Counted recursively; empty subfolders alone do not count as data.
                string[] files = Directory.GetFiles(dir, "*", SearchOption.AllDirectories);
                return files.Length != 0;
            }
        }

        public void Clear()
        {
            DeleteRawDataFilesOnly();
            DeleteMessagePackFileOnly();
            DirHash = null;

            // Subclass state is reset only after its files are gone.
            OnNew();
            MarkAsChanged();
        }

        private string dirHash;

        private string DirHash
        {
            // Atomic read: the exchange writes null only over null.
            get => Interlocked.CompareExchange(ref dirHash, null, null);
            set => Interlocked.Exchange(ref dirHash, value);
        }

        /// <summary>
        /// cachedHash is true only when a stored hash was reused. It is false when there is no raw
        /// data or the hash had to be computed now.
        /// </summary>
        public string GetDirectoryHash(out bool cachedHash)
        {
            if (!HasRawData)
            {
                cachedHash = false;
                return null;
            }

            string cacheValue = DirHash;
            cachedHash = true;
            // An empty string counts as no cached value.
            if (string.IsNullOrEmpty(cacheValue))
            {
                cacheValue = DirectoryHash.From(ExtractedRawFilesDirPath);
                DirHash = cacheValue;
                cachedHash = false;
            }

            return cacheValue;
        }

        /// <summary>
        /// Zips the raw folder into the temp directory under a name from its hash, computing and
        /// caching the hash if needed; returns null without raw data. Any existing zip of that name
        /// is deleted first, and the new file is left in place for the caller.
        /// </summary>
        public string SaveDirHashZip()
        {
            if (!HasRawData) return null;

            string hash = DirHash;
            if (string.IsNullOrEmpty(hash))
            {
                hash = DirectoryHash.From(ExtractedRawFilesDirPath);
                DirHash = hash;
            }

            string tempDir = Path.GetTempPath();
            string dirHashZipPath = Path.Combine(tempDir, hash + ".zip");

            if (File.Exists(dirHashZipPath))
                File.Delete(dirHashZipPath);

            var fastZip = new FastZip();
            fastZip.CompressionLevel = Deflater.CompressionLevel.DEFAULT_COMPRESSION;
            fastZip.CreateEmptyDirectories = false;
            // Recursive, with null file and directory filters, so every file is included and empty
            // folders are skipped.
            fastZip.CreateZip(dirHashZipPath, ExtractedRawFilesDirPath, true, (string)null, (string)null);

            return dirHashZipPath;
        }

        /// <summary>
        /// Recursively merges source into target, overwriting same-named files; a missing source is
        /// a silent no-op.
        /// </summary>
        public static void DirCopy(string sourceDirPath, string targetDirPath)
        {
            if (!Directory.Exists(sourceDirPath))
                return;

            // Subfolders are copied first, and the CreateDirectory in each recursive call also
            // creates the parent target path.
            foreach (string dirPath in Directory.GetDirectories(sourceDirPath,
                "*", SearchOption.TopDirectoryOnly))
                DirCopy(dirPath, Path.Combine(targetDirPath, Path.GetFileName(dirPath)));

            Directory.CreateDirectory(targetDirPath);

            foreach (string filePath in Directory.GetFiles(sourceDirPath, "*", SearchOption.TopDirectoryOnly))
                File.Copy(filePath, Path.Combine(targetDirPath, Path.GetFileName(filePath)), true);
        }
    }
}
