/*
 * Decides which sensor contents a recording directory holds and which parser format names should
 * read them, returning a list of ContentInfo entries for inclinometer, elastometer, anemometer and
 * GPS data. Both detectors list the top-level files, drop empty files and .pak files without the
 * expected header, then choose a branch from the extensions left; the anemometer detector first
 * checks for known legacy file names. When a level has no usable data files and exactly one
 * subdirectory (ignoring "System Volume Information"), detection recurses into it. Storage-based
 * overloads resolve a DotNetStorage path to a native directory first, and ContentInfoCollection
 * offers first-match lookups by content type, extension or format name.
 */
using Zennorio.Core;
using Zennorio.DDAR.DataTypes;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Regex = System.Text.RegularExpressions.Regex;

namespace CalvoRa.Model.Common.FileFormats
{
    public static class DirectoryContentDetector
    {
        /// <summary>
        /// Filter applied to every directory listing: missing or zero-length files are dropped, any
        /// other non-.pak file is kept, and a .pak file is kept only if its first four bytes pass
        /// HasPakHeader, so a .pak without that header cannot steer detection into the PAK
        /// branches.
        /// </summary>
        private static bool IsKeptFile(string path)
        {
            if (IsEmptyFile(path))
            {
                return false;
            }
            else
            {
                if (!HasPakExtension(path))
                {
                    return true;
                }
                else
                {
                    return HasPakHeader(path);
                }
            }
        }

        // INCLINOMETER ----------
        
        public static ContentInfoCollection DetectInclinometer(string directoryPath)
        {
            // Unlike DetectAnemometer, this overload does not accept a file path: it requires an
            // existing directory and throws DirectoryNotFoundException otherwise.
            if (string.IsNullOrEmpty(directoryPath))
            {
                throw new ArgumentException("Null or empty path!");
            }
            if (!Directory.Exists(directoryPath))
            {
                throw new DirectoryNotFoundException($"Could not find directory: \"{directoryPath}\"!");
            }

            string[] files = Directory.GetFiles(directoryPath, "*", SearchOption.TopDirectoryOnly)
                .Where(IsKeptFile)
                .ToArray();

            // Extensions are compared case-insensitively, so "DATA.CSV" and "data.csv" both count
            // as CSV; a file with no extension contributes an empty string.
            HashSet<string> extensions = new HashSet<string>(files
                .Select(path => Path.GetExtension(path)), StringComparer.OrdinalIgnoreCase);

            // Where we expect only one content type, but multiple versions:
            bool hasCsvFiles = extensions.Contains(".csv");
            bool hasBinFiles = extensions.Contains(".bin");
            bool hasPakFiles = extensions.Contains(".pak");
            bool hasTxtFiles = extensions.Contains(".txt");

            // With none of the data extensions present, a directory holding a single subdirectory
            // is searched through that subdirectory instead; recursion continues down such
            // single-child chains until a level has data files or not exactly one subdirectory, in
            // which case an empty collection is returned.
            if (!hasCsvFiles && !hasBinFiles && !hasPakFiles)
            {
                if (HasExactlyOneSubDir(directoryPath, out string subDirPath))
                {
                    return DetectInclinometer(subDirPath);
                }
                // No csv, no binary, no pak - empty
                return new ContentInfoCollection();
            }

            // We do have some file, determine type now...

            if (hasCsvFiles && !hasBinFiles && !hasPakFiles)
            {
                // CSV-only directories map to inclinometer CSV plus GPS text, both pointing at the
                // directory rather than a file; the GPS entry is added whether or not .txt files
                // were found.
                return new ContentInfoCollection()
                {
                    new ContentInfo(ContentType.Inclinometer, ".csv", directoryPath, InclinometerCsvParser.FormatName),
                    new ContentInfo(ContentType.GPS, ".txt", directoryPath, GpsTxtParser.FormatName)
                };
            }
            else if (hasBinFiles && !hasPakFiles)
            {
                // Reached whenever .bin files exist without .pak files, even alongside CSV files;
                // both the inclinometer and the elastometer BIN parsers are listed, with a GPS
                // text entry.
                return new ContentInfoCollection()
                {
                    new ContentInfo(ContentType.Inclinometer, ".bin", directoryPath, InclinometerElastometerBin.InclinometerParser.FormatName),
                    new ContentInfo(ContentType.Elastometer, ".bin", directoryPath, InclinometerElastometerBin.ElastometerParser.FormatName),
                    new ContentInfo(ContentType.GPS, ".txt", directoryPath, GpsTxtParser.FormatName),
                };
            }
            else if (hasPakFiles)
            {
                // A .pak file takes priority over every other extension; only the first .pak in
                // listing order is examined, and its entries carry the file path, not the
                // directory.
                var contentList = new ContentInfoCollection();
                string filePath = files
                    .First(path => string.Equals(Path.GetExtension(path), ".pak", StringComparison.OrdinalIgnoreCase));

                // GPS is always added first, so TryGetFileExtension(".pak") on this result returns
                // the GPS entry, not the inclinometer one.
                contentList.Add(new ContentInfo(ContentType.GPS, ".pak",
                    filePath, DdarParser.GPS.FormatName));

                // The two out values report the inclinometer and elastometer entry kinds found in
                // the file; each is stored as PakEntryKind on the matching ContentInfo.
                DdarParser.DetectInclinometer(filePath, out ParsedDataKind? dataKindInc, 
                    out ParsedDataKind? dataKindEla);
                
                if (dataKindInc.HasValue && !dataKindEla.HasValue)
                {
                    contentList.Add(new ContentInfo(ContentType.Inclinometer, ".pak", filePath,
                        InclinometerElastometerPak.InclinometerParser.FormatName, dataKindInc));
                    return contentList;
                }
                else if (dataKindInc.HasValue && dataKindEla.HasValue)
                {
                    contentList.Add(new ContentInfo(ContentType.Inclinometer, ".pak", filePath,
                        InclinometerElastometerPak.InclinometerParser.FormatName, dataKindInc));
                    contentList.Add(new ContentInfo(ContentType.Elastometer, ".pak", filePath,
                        InclinometerElastometerPak.ElastometerParser.FormatName, dataKindEla));
                    return contentList;
                }
                else
                {
                    // This else is also taken when only an elastometer kind is reported, so
                    // elastometer data without an inclinometer kind yields just the GPS entry.
                    return contentList; // Ended with only GPS .pak file
                }
                
            }
            throw new UnknownFileFormatException($"Directory content is ambiguous! " +
                $"({nameof(hasCsvFiles)}: {hasCsvFiles}; {nameof(hasBinFiles)}: {hasBinFiles}; " +
                $"{nameof(hasPakFiles)}: {hasPakFiles})");
        }

        /// <summary>
        /// Works only for DotNetStorage: detection runs on the native directory that the storage
        /// path maps to.
        /// </summary>
        public static ContentInfoCollection DetectInclinometer(IPlatformStorage storage,
            IStoragePath directoryPath)
        {
            return InvokeForDirectory(storage, directoryPath, dirPath => DetectInclinometer(dirPath));
        }

        // ANEMOMETER ----------

        private static readonly Regex lutronFileNameRegex =
            new Regex(@"AMC\d+\.XLS", System.Text.RegularExpressions.RegexOptions.IgnoreCase |
                System.Text.RegularExpressions.RegexOptions.Compiled);
        /// <summary>
        /// Internal, so other types in this assembly can match the same names; accepts "wind" or
        /// "wind_d" followed by "20", two digits, five underscore-separated digit pairs and "csv",
        /// ignoring case and anywhere in the name since the pattern is not anchored.
        /// </summary>
        internal static readonly Regex legacyMechanialFileNameRegex =
            new Regex(@"wind(_d)?20\d\d_\d\d_\d\d_\d\d_\d\d_\d\d.csv", System.Text.RegularExpressions.RegexOptions.IgnoreCase |
                System.Text.RegularExpressions.RegexOptions.Compiled);

        /// <summary>
        /// Shared zero-length result for GetPakMetaFilePaths, so the same array instance is
        /// returned for every rejected path.
        /// </summary>
        private static readonly string[] EmptyArray = new string[0];

        /// <param name="directoryPath">Path to the directory (or to a file inside it).</param>
        /// <param name="expectedCsvFormatName">Optional! If null then CSV actual content is
        /// determined by the HEAD/Title/Column names. If not null, then <paramref name="expectedCsvFormatName"/>
        /// determines the CSV content type, without the extra scan of the first 60 chars of the CSV file.</param>
        public static ContentInfoCollection DetectAnemometer(string directoryPath,
            string expectedCsvFormatName)
        {
            // The File.Exists check lets callers pass a file and switches to its parent directory;
            // a path that is neither file nor directory is left as is, and Directory.GetFiles then
            // throws DirectoryNotFoundException.
            if (string.IsNullOrEmpty(directoryPath))
            {
                throw new ArgumentException("Null or empty path!");
            }
            if (File.Exists(directoryPath))
            {
                directoryPath = Path.GetDirectoryName(directoryPath);
            }

            string[] files = Directory.GetFiles(directoryPath, "*", SearchOption.TopDirectoryOnly)
                .Where(IsKeptFile)
                .ToArray();

            var extensions = new HashSet<string>(files
                .Select(path => Path.GetExtension(path)), StringComparer.OrdinalIgnoreCase);

            // Where we expect only one content type, but multiple versions:
            bool hasCsvFiles = extensions.Contains(".csv");
            bool hasPakFiles = extensions.Contains(".pak");
            bool hasTxtFiles = extensions.Contains(".txt");
            // Compared with ParserFactory's format-name comparer rather than plain string
            // equality; when true, the auto-detecting CSV branch below is skipped.
            bool explicitMechanical = ParserFactory.FileFormatNameComparer
                .Equals(expectedCsvFormatName, MechanicalAnemometerParser.FormatName);

            var contentList = new ContentInfoCollection();

            // CSV from original Mechanical-3 file name
            if (files.Any(path => legacyMechanialFileNameRegex.IsMatch(Path.GetFileName(path))))
            {
                // File-name matches win over every extension rule: one legacy mechanical name
                // among the kept files yields a single mechanical anemometer entry for the
                // directory, with no GPS entry, and the LUTRON check runs only if this one finds
                // nothing.
                contentList.Add(new ContentInfo(ContentType.Anemometer, ".csv", directoryPath,
                    MechanicalAnemometerParser.FormatName));
                return contentList;
            }
            // XLS from original LUTRON file name
            if (files.Any(path => lutronFileNameRegex.IsMatch(Path.GetFileName(path))))
            {
                // Same short-circuit for a LUTRON "AMC<digits>.XLS" name; without such a name an
                // .xls file only counts toward files.Length in the mechanical check below.
                contentList.Add(new ContentInfo(ContentType.Anemometer, ".xls", directoryPath,
                    LutronAnemometerParser.FormatName));
                return contentList;
            }

            // As in DetectInclinometer, a level without .csv or .pak files descends into a lone
            // subdirectory, passing the expected format name along unchanged.
            if (!hasCsvFiles && !hasPakFiles)
            {
                if (HasExactlyOneSubDir(directoryPath, out string subDirPath))
                {
                    return DetectAnemometer(subDirPath, expectedCsvFormatName);
                }
                // No csv, no .pak - empty
                return contentList;
            }

            // We do have some file, determine type now...

            // New csv style Anemometer content
            if (hasCsvFiles && !hasPakFiles && !explicitMechanical)
            {
                // With no expected format name, the CSV content is identified by
                // ValtevexFormatDetector on the directory; a null detector or one reporting
                // IsUnknown makes the method return an empty collection rather than throw.
                if (string.IsNullOrEmpty(expectedCsvFormatName))
                {
                    var anemDetector = ValtevexFormatDetector.From(directoryPath);

                    bool isInvalidAnemometer = anemDetector?.IsUnknown != false;
                    if (isInvalidAnemometer)
                    {
                        return contentList;
                    }
                    // The detected name overwrites the parameter, so the entry below carries the
                    // detected format just as if the caller had supplied it.
                    expectedCsvFormatName = anemDetector.FormatName;
                }

                // Whatever the CSV format, a GPS text entry is paired with the anemometer entry,
                // both pointing at the directory.
                contentList.Add(new ContentInfo(ContentType.Anemometer, ".csv", directoryPath,
                    expectedCsvFormatName));
                contentList.Add(new ContentInfo(ContentType.GPS, ".txt", directoryPath,
                    GpsTxtParser.FormatName));
                return contentList;
            }
            else if (hasPakFiles)
            {
                string filePath = files
                    .First(path => string.Equals(Path.GetExtension(path), ".pak", StringComparison.OrdinalIgnoreCase));

                ParsedDataKind? dataKind = DdarParser.DetectAnemometer(filePath);

                // A null kind means no anemometer data was recognised; the result stays empty,
                // without the GPS entry that the inclinometer path always adds.
                if (!dataKind.HasValue)
                {
                    return contentList;
                }

                string formatName;
                // Maps the detected entry kind to its parser's format name; TX20 maps to the
                // TX20_2023 parser, and any other kind throws NotImplementedException instead of
                // returning empty.
                switch (dataKind.Value)
                {
                    case ParsedDataKind.LCJ:
                        formatName = DdarParser.LCJ.FormatName;
                        break;
                    case ParsedDataKind.DS2:
                        formatName = DdarParser.DS2.FormatName;
                        break;
                    case ParsedDataKind.ANT:
                        formatName = DdarParser.ANT.FormatName;
                        break;
                    case ParsedDataKind.TX20:
                        formatName = DdarParser.TX20_2023.FormatName;
                        break;
                    default:
                        throw new NotImplementedException($"Unknown anemometer kind: {dataKind}!");
                }

                // Anemometer comes before GPS here, so a ".pak" extension lookup returns the
                // anemometer entry, the reverse of the inclinometer detector's order.
                contentList.Add(new ContentInfo(ContentType.Anemometer, ".pak", filePath, formatName));
                contentList.Add(new ContentInfo(ContentType.GPS, ".pak", filePath, DdarParser.GPS.FormatName));

                return contentList;

            }

            // CSV, but ended in our custom (legacy) Mechanical-3 model detection
            if ((files?.Length ?? 0) == 1 && hasCsvFiles && explicitMechanical)
            {
                // Reached only with CSV files, no .pak files and the mechanical format requested;
                // it succeeds only when exactly one file survived filtering, so one CSV alongside
                // any other kept file, such as a .txt, falls through to the exception.
                contentList.Add(new ContentInfo(ContentType.Anemometer, ".csv", directoryPath,
                    MechanicalAnemometerParser.FormatName));
                return contentList;
            }
            
            // Thrown in one case: CSV present, no .pak, mechanical format requested, and a kept
            // file count other than one.
            throw new UnknownFileFormatException($"Directory content is ambiguous! " +
                $"({nameof(hasCsvFiles)}: {hasCsvFiles}; {nameof(hasPakFiles)}: {hasPakFiles})");
        }

        public static ContentInfoCollection DetectAnemometer(IPlatformStorage storage,
            IStoragePath directoryPath, string expectedCsvFormatName)
        {
            return InvokeForDirectory(storage, directoryPath,
                dirPath => DetectAnemometer(dirPath, expectedCsvFormatName));
        }

        /// <summary>
        /// Shared by both storage overloads: arguments are checked for null first, then any storage
        /// other than DotNetStorage raises ArgumentException, and the path is converted with
        /// GetNativePath before the detector delegate runs on that local string.
        /// </summary>
        private static TResult InvokeForDirectory<TResult>(IPlatformStorage storage,
            IStoragePath directoryPath, Func<string, TResult> onDirectory)
        {
            if (storage == null)
            {
                throw new ArgumentNullException(nameof(storage));
            }
            if (directoryPath == null)
            {
                throw new ArgumentNullException(nameof(directoryPath));
            }
            if (onDirectory == null)
            {
                throw new ArgumentNullException(nameof(onDirectory));
            }

            // Only file system storages are supported: the detection works on a local
            // directory, using its native path.

            if (!(storage is DotNetStorage dotNetStorage))
            {
                throw new ArgumentException($"Storage type not supported: {storage.GetType().Name}");
            }

            string localDirPath = dotNetStorage.GetNativePath(directoryPath);
            return onDirectory.Invoke(localDirPath);
        }

        /// <summary>
        /// Example: a root holding "System Volume Information" and "Run" counts as having exactly
        /// one subdirectory, "Run"; with two data subdirectories or none, or when the directory
        /// does not exist, subDirPath is null and the result is false.
        /// </summary>
        private static bool HasExactlyOneSubDir(string directoryPath, out string subDirPath)
        {
            if (Directory.Exists(directoryPath))
            {
                var subDirs = Directory.GetDirectories(directoryPath);
                subDirs = RemoveSystemVolumeInformation(subDirs);
                if (subDirs?.Length == 1)
                {
                    subDirPath = subDirs[0];
                    return true;
                }
            }
            subDirPath = null;
            return false;
        }

        /// <summary>
        /// Compares a bare name, not a path, so callers pass Path.GetFileName of a directory path;
        /// only letter case is ignored.
        /// </summary>
        public static bool IsSystemVolumeInformationDirName(string directoryName)
        {
            return string.Equals("System Volume Information", directoryName, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Null and empty arrays are returned as given; otherwise a new array is built, keeping the
        /// original order.
        /// </summary>
        private static string[] RemoveSystemVolumeInformation(string[] array)
        {
            if (array == null || array.Length == 0)
            {
                return array;
            }
            string[] filtered = array.Where(dirPath => !IsSystemVolumeInformationDirName(Path.GetFileName(dirPath)))
                .ToArray();
            return filtered;
        }

        /// <summary>
        /// Treats a missing file as empty, so a file deleted between listing and filtering is
        /// dropped; any exception while checking is logged as a warning and also reported as empty,
        /// so such a file is excluded instead of aborting detection.
        /// </summary>
        internal static bool IsEmptyFile(string filePath)
        {
            try
            {
                if (!File.Exists(filePath))
                {
                    return true;
                }
                var fileInfo = new FileInfo(filePath);
                bool isEmptyFile = fileInfo.Length == 0;
                return isEmptyFile;
            }
            catch (Exception err)
            {
                Mechanical3.Core.Log.Warn($"Failed to determine file size!", err);
                return true;
            }
        }

        private static bool HasPakExtension(string filePath)
        {
            return string.Equals(".pak", Path.GetExtension(filePath), StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Reads up to four bytes and compares each, in order, to the char constants f, p, a and k,
        /// stopping at the first mismatch; ReadByte returns -1 at end of stream, so a file shorter
        /// than four bytes fails. Exceptions from opening the file are not caught here and reach
        /// the detector.
        /// </summary>
        private static bool HasPakHeader(string filePath)
        {
            using (FileStream s = File.OpenRead(filePath))
            {
                const char p = 'P', f = 'F', a = 'A', k = 'K';
                bool validHeader = s.ReadByte() == f && s.ReadByte() == p && s.ReadByte() == a && s.ReadByte() == k;
                return validHeader;
            }
        }

        /// <summary>
        /// Example: for "run7.pak" in a folder that also holds "RUN7.json", "run7.txt" and
        /// "run8.json", the result is the first two paths in listing order; the .pak itself and
        /// other base names are excluded.
        /// </summary>
        public static string[] GetPakMetaFilePaths(string pakFilePath)
        {
            // A null or empty path, a non-.pak extension or a missing file all yield the shared
            // empty array instead of an exception.
            if (string.IsNullOrEmpty(pakFilePath) || !string.Equals(".pak", Path.GetExtension(pakFilePath),
                StringComparison.OrdinalIgnoreCase) || !File.Exists(pakFilePath))
            {
                return EmptyArray;
            }
            string[] files = Directory.GetFiles(Path.GetDirectoryName(pakFilePath), "*",
                SearchOption.TopDirectoryOnly);
            string pakFileName = Path.GetFileNameWithoutExtension(pakFilePath);
            
            string[] result = files.Where(p => string.Equals(pakFileName, Path.GetFileNameWithoutExtension(p),
                StringComparison.OrdinalIgnoreCase) && !string.Equals(".pak", Path.GetExtension(p), StringComparison.OrdinalIgnoreCase))
                .ToArray();
            return result;
        }

        // ===== INNER ===== ===== ===== ===== ===== ===== ===== ===== ===== =====

        public readonly struct ContentInfo
        {
            /// <summary>
            /// Internal constructor, so only code in this assembly creates entries; PakEntryKind
            /// defaults to null for non-PAK sources.
            /// </summary>
            internal ContentInfo(ContentType type, string extension, string path,
                string fileFormat, ParsedDataKind? pakEntryKind = null)
            {
                ContentType = type;
                FileExtension = extension;
                FileOrDirPath = path;
                FileFormatName = fileFormat;
                PakEntryKind = pakEntryKind;
            }

            /// <summary>
            /// Type of the content
            /// </summary>
            public ContentType ContentType { get; }
            /// <summary>
            /// Typically starts with a '.'.
            /// </summary>
            public string FileExtension { get; }
            /// <summary>
            /// Path to directory or file. If it is a file then a <see cref="FileFormats.ParserFactory.FileFormatNameComparer"/>
            /// comparer equals to <see cref="FileFormats.MechanicalAnemometerParser.FormatName"/>; otherwise it
            /// is a directory.
            /// </summary>
            public string FileOrDirPath { get; }
            /// <summary>
            /// A constant from the file format parser classes (E.g. <see cref="FileFormats.MechanicalAnemometerParser.FormatName"/>.
            /// </summary>
            public string FileFormatName { get; }
            /// <summary>
            /// Optional! Parameterized hint for parsing the .PAK file content.
            /// </summary>
            public ParsedDataKind? PakEntryKind { get; }

            /// <summary>
            /// Builds a DotNetStorage for the entry: an existing directory becomes the storage root
            /// and the path; otherwise the parent directory is the root, and the path is that root
            /// except for the mechanical format, where it is the file name combined onto the root.
            /// </summary>
            public void GetStorage(out IPlatformStorage storage, out IStoragePath path)
            {
                // If file or dir, but directory the same
                if (Directory.Exists(FileOrDirPath))
                {
                    // Checked first, so entries built from a directory path never reach the file
                    // branches below, whatever their format.
                    storage = new DotNetStorage(FileOrDirPath);
                    path = storage.RootDirectory;
                    return;
                }

                // Not dir, but file

                // Directory
                string localDirPath;

                // Non-mechanical file entries, such as a .pak file, get a storage rooted at the
                // file's folder with the path at that root, not at the file.
                if (!ParserFactory.FileFormatNameComparer.Equals(FileFormatName, MechanicalAnemometerParser.FormatName))
                {
                    localDirPath = Path.GetDirectoryName(FileOrDirPath);
                    storage = new DotNetStorage(localDirPath);
                    path = storage.RootDirectory;
                }
                else
                {
                    localDirPath = Path.GetDirectoryName(FileOrDirPath);
                    storage = new DotNetStorage(localDirPath);
                    path = storage.RootDirectory.Combine(Path.GetFileName(FileOrDirPath), false);
                }
            }
        }

        /// <summary>
        /// Lookups scan in insertion order and return the first match, so the order in which the
        /// detectors add entries decides which one a type, extension or format query yields. The
        /// Try methods return default(ContentInfo) on a miss, and the Get methods throw
        /// KeyNotFoundException.
        /// </summary>
        public class ContentInfoCollection : List<ContentInfo>
        {
            public bool Contains(ContentType type)
            {
                return TryGet(type, out _);
            }
            public bool TryGet(ContentType type, out ContentInfo info)
            {
                foreach (ContentInfo content in this)
                {
                    if (content.ContentType == type)
                    {
                        info = content;
                        return true;
                    }
                }
                info = default;
                return false;
            }
            public ContentInfo Get(ContentType type)
            {
                if (TryGet(type, out ContentInfo info))
                {
                    return info;
                }
                throw new KeyNotFoundException($"The specified content could not be found: {type}!");
            }

            public bool ContainsFileExtension(string fileExtension)
            {
                return TryGetFileExtension(fileExtension, out _);
            }
            /// <summary>
            /// The extension match ignores case, so ".PAK" finds entries stored as ".pak".
            /// </summary>
            public bool TryGetFileExtension(string fileExtension, out ContentInfo info)
            {
                foreach (ContentInfo content in this)
                {
                    if (string.Equals(content.FileExtension, fileExtension, StringComparison.OrdinalIgnoreCase))
                    {
                        info = content;
                        return true;
                    }
                }
                info = default;
                return false;
            }
            public ContentInfo GetFileExtension(string fileExtension)
            {
                if (TryGetFileExtension(fileExtension, out ContentInfo info))
                {
                    return info;
                }
                throw new KeyNotFoundException($"The specified content could not be found: {fileExtension}!");
            }

            public bool ContainsFileFormat(string fileFormat)
            {
                return TryGetFileFormat(fileFormat, out _);
            }
            /// <summary>
            /// Uses ParserFactory's format-name comparer, the same one the anemometer detector uses
            /// for its mechanical check.
            /// </summary>
            public bool TryGetFileFormat(string fileFormat, out ContentInfo info)
            {
                foreach (ContentInfo content in this)
                {
                    if (ParserFactory.FileFormatNameComparer.Equals(content.FileFormatName, fileFormat))
                    {
                        info = content;
                        return true;
                    }
                }
                info = default;
                return false;
            }
            public ContentInfo GetFileFormat(string fileFormat)
            {
                if (TryGetFileFormat(fileFormat, out ContentInfo info))
                {
                    return info;
                }
                throw new KeyNotFoundException($"The specified content could not be found: {fileFormat}!");
            }
        }

        /// <summary>
        /// Derives from FormatException, so callers catching FormatException also catch
        /// ambiguous-content failures.
        /// </summary>
        public class UnknownFileFormatException : FormatException
        {
            public UnknownFileFormatException(string message) : base(message)
            {
            }
        }

        public enum ContentType
        {
            Inclinometer, Elastometer, Anemometer, GPS
        }
    }
}
