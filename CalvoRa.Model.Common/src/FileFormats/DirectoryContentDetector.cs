/*
 * Works out which parsers apply to a data directory for inclinometer, elastometer or anemometer
 * content, and returns one ContentInfo per content type found. Both detection paths first keep
 * only usable files, then choose a branch from the set of extensions present. When nothing
 * supported sits at the top level, they step down into a lone subdirectory. For .pak content the
 * first kept .pak file is probed through DdarParser to learn which entry kinds it holds. The
 * storage overloads turn an IStoragePath into a native path and delegate. ContentInfoCollection
 * offers lookups on the results, and ContentInfo.GetStorage turns an entry back into a storage
 * root.
 */
using Zennorio.Core;
using Zennorio.DDAR.DataTypes;
using Mechanical3.Core;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.IO;
using static System.FormattableString;

namespace CalvoRa.Model.Common.FileFormats
{
    public static class DirectoryContentDetector
    {
        /// <summary>
        /// Unanchored and case-insensitive, so "AMC7.xls" matches, and so does any longer name that
        /// contains such a run.
        /// </summary>
        static readonly Regex lutronFileNameRegex = new Regex(@"AMC\d+\.XLS", RegexOptions.Compiled | RegexOptions.IgnoreCase);
        /// <summary>
        /// Matches "wind", an optional "_d", "20" and two digits, then five underscore-separated
        /// two-digit groups, any single character and "csv". The match is unanchored and ignores
        /// case.
        /// </summary>
        internal static readonly Regex legacyMechanialFileNameRegex = new Regex(@"wind(_d)?20\d\d_\d\d_\d\d_\d\d_\d\d_\d\d.csv", RegexOptions.Compiled | RegexOptions.IgnoreCase);

        /// <summary>
        /// Returns false if file is empty or unusable, otherwise returns true.
        /// </summary>
        private static bool IsKeptFile(string path)
        {
            // IsEmptyFile also returns true for files that no longer exist or whose size cannot be
            // read, so those are dropped as well.
            if (IsEmptyFile(path)) {
                return false;
            }
            // The extension check ignores case. HasPakHeader opens the file, and an I/O error
            // there propagates out of the Detect methods.
            if (!HasPakExtension(path)) {
                return true; // Keep any other (non-empty) file extension
            }
            // Keep DDAR files only if the header is good
            return HasPakHeader(path);
        }


        /// <summary>
        /// Throws ArgumentException for a null or empty path and DirectoryNotFoundException for a
        /// missing directory. Otherwise it returns a collection that may be empty.
        /// </summary>
        public static ContentInfoCollection DetectInclinometer(string directoryPath)
        {
            if (string.IsNullOrEmpty(directoryPath)) {
                throw new ArgumentException("Null or empty path!");
            }
            if (!Directory.Exists(directoryPath)) {
                throw new DirectoryNotFoundException(Invariant($"Could not find directory: \"{directoryPath}\"!"));
            }

            // Only top-level files are scanned here; deeper content is reached solely through the
            // single-subdirectory recursion below.
            string[] allFilePaths = Directory.GetFiles(directoryPath, "*", SearchOption.TopDirectoryOnly)
                .Where(IsKeptFile).ToArray();

            // Path.GetExtension keeps the leading dot, and the set ignores case, so "X.CSV" and
            // "y.csv" both yield ".csv".
            var extensions = new HashSet<string>(allFilePaths.Select(path => Path.GetExtension(path)), StringComparer.OrdinalIgnoreCase);
            bool hasCsvFiles = extensions.Contains(".csv");
            bool hasBinFiles = extensions.Contains(".bin");
            bool hasPakFiles = extensions.Contains(".pak");

            var returnInfos = new ContentInfoCollection();

            // The recursion repeats at every level as long as each level holds no supported files
            // and exactly one subdirectory. The returned paths then point at that deeper
            // directory.
            if (!hasCsvFiles && !hasBinFiles && !hasPakFiles) {
                if (HasExactlyOneSubDir(directoryPath, out string subDirPath)) {
                    // Let's look one level deeper...
                    return DetectInclinometer(subDirPath);
                }
                return returnInfos; // There are no supported files...
            }
            else if (hasCsvFiles && !hasBinFiles && !hasPakFiles) {
                returnInfos.Add(new ContentInfo(ContentType.Inclinometer, ".csv", directoryPath, InclinometerCsvParser.FormatName));
                returnInfos.Add(new ContentInfo(ContentType.GPS, ".txt", directoryPath, GpsTxtParser.FormatName));
                return returnInfos;
            }
            else if (hasBinFiles && !hasPakFiles) { // We allow mixed formats too: legacy CSV and BIN files
                returnInfos.Add(new ContentInfo(ContentType.Inclinometer, ".bin", directoryPath, InclinometerElastometerBin.InclinometerParser.FormatName));
                returnInfos.Add(new ContentInfo(ContentType.Elastometer, ".bin", directoryPath, InclinometerElastometerBin.ElastometerParser.FormatName));
                returnInfos.Add(new ContentInfo(ContentType.GPS, ".txt", directoryPath, GpsTxtParser.FormatName));
                return returnInfos;
            }
            else if (hasPakFiles) {
                // Only the first .pak file in Directory.GetFiles order is used, and any other .pak
                // files are ignored. Here the entries carry the file path rather than the
                // directory.
                string filePath = allFilePaths.First(path => string.Equals(Path.GetExtension(path), ".pak", StringComparison.OrdinalIgnoreCase));
                returnInfos.Add(new ContentInfo(ContentType.GPS, ".pak", filePath, DdarParser.GPS.FormatName));

                // Example: incKind set and elaKind null gives GPS plus Inclinometer. Both set
                // gives all three entries. incKind null gives only the GPS entry, even when
                // elaKind is set.
                DdarParser.DetectInclinometer(filePath, out ParsedDataKind? incKind, out ParsedDataKind? elaKind);
                if (incKind.HasValue && !elaKind.HasValue) {
                    returnInfos.Add(new ContentInfo(ContentType.Inclinometer, ".pak", filePath, InclinometerElastometerPak.InclinometerParser.FormatName, incKind));
                    return returnInfos;
                }
                else if (incKind.HasValue && elaKind.HasValue) {
                    returnInfos.Add(new ContentInfo(ContentType.Inclinometer, ".pak", filePath, InclinometerElastometerPak.InclinometerParser.FormatName, incKind));
                    returnInfos.Add(new ContentInfo(ContentType.Elastometer, ".pak", filePath, InclinometerElastometerPak.ElastometerParser.FormatName, elaKind));
                    return returnInfos;
                }
                else {
                    return returnInfos;
                }
            }
            else {
                // We have an ambiguous file format combination...
                throw new UnknownFileFormatException(Invariant($"Directory content is ambiguous! ({nameof(hasCsvFiles)}: {hasCsvFiles}; {nameof(hasBinFiles)}: {hasBinFiles}; {nameof(hasPakFiles)}: {hasPakFiles})"));
            }
        }

        /// <summary>
        /// Accepts only DotNetStorage (see InvokeForDirectory) and runs the path-based detection on
        /// its native path.
        /// </summary>
        public static ContentInfoCollection DetectInclinometer(IPlatformStorage storage, IStoragePath directoryPath)
        {
            return InvokeForDirectory(storage, directoryPath, (dirPath) => DetectInclinometer(dirPath));
        }

        /// <summary>
        /// Unlike DetectInclinometer, the directory is not checked for existence, so a missing
        /// directory surfaces as the exception Directory.GetFiles throws.
        /// </summary>
        public static ContentInfoCollection DetectAnemometer(string directoryPath, string expectedCsvFormatName)
        {
            if (string.IsNullOrEmpty(directoryPath)) {
                throw new ArgumentException("Null or empty path!");
            }
            if (File.Exists(directoryPath)) {
                // The user may specify a file path under a directory...
                directoryPath = Path.GetDirectoryName(directoryPath);
            }

            string[] allFilePaths = Directory.GetFiles(directoryPath, "*", SearchOption.TopDirectoryOnly)
                .Where(IsKeptFile).ToArray();

            var extensions = new HashSet<string>(allFilePaths.Select(path => Path.GetExtension(path)), StringComparer.OrdinalIgnoreCase);
            bool hasCsvFiles = extensions.Contains(".csv");
            bool hasPakFiles = extensions.Contains(".pak");
            // Compared with ParserFactory's format-name comparer, the same one
            // ContentInfoCollection.TryGetFileFormat uses.
            bool expectsMechanicalCsv = ParserFactory.FileFormatNameComparer.Equals(expectedCsvFormatName, MechanicalAnemometerParser.FormatName);

            var returnInfos = new ContentInfoCollection();

            // This filename check runs before every extension branch, so a single legacy-named
            // file wins even when .pak files are present.
            if (allFilePaths.Any(path => legacyMechanialFileNameRegex.IsMatch(Path.GetFileName(path)))) {
                returnInfos.Add(new ContentInfo(ContentType.Anemometer, ".csv", directoryPath, MechanicalAnemometerParser.FormatName));
                return returnInfos;
            }

            // Checked second, so the legacy CSV naming takes precedence over it. Files with .xls
            // extensions play no part in the branches below.
            if (allFilePaths.Any(path => lutronFileNameRegex.IsMatch(Path.GetFileName(path)))) {
                returnInfos.Add(new ContentInfo(ContentType.Anemometer, ".xls", directoryPath, LutronAnemometerParser.FormatName));
                return returnInfos;
            }

            // The recursion passes expectedCsvFormatName unchanged to the subdirectory.
            if (!hasCsvFiles && !hasPakFiles) {
                if (HasExactlyOneSubDir(directoryPath, out string subDirPath)) {
                    // Let's look one level deeper...
                    return DetectAnemometer(subDirPath, expectedCsvFormatName);
                }
                return returnInfos; // There are no supported files...
            }
            else if (hasCsvFiles && !hasPakFiles && !expectsMechanicalCsv) {
                // With no expected name, the format is sniffed from the directory. A null detector
                // or an unknown result yields an empty collection rather than an exception.
                if (string.IsNullOrEmpty(expectedCsvFormatName)) {
                    ValtevexFormatDetector valtevexFormatDetector = ValtevexFormatDetector.From(directoryPath);
                    if (valtevexFormatDetector?.IsUnknown ?? true) {
                        // This is not even a Valtevex file contents...
                        return returnInfos;
                    }
                    expectedCsvFormatName = valtevexFormatDetector.FormatName;
                }
                // Like the inclinometer CSV case, a GPS ".txt" entry is added whether or not .txt
                // files exist.
                returnInfos.Add(new ContentInfo(ContentType.Anemometer, ".csv", directoryPath, expectedCsvFormatName));
                returnInfos.Add(new ContentInfo(ContentType.GPS, ".txt", directoryPath, GpsTxtParser.FormatName));
                return returnInfos;
            }
            else if (hasPakFiles) {
                string filePath = allFilePaths.First(path => string.Equals(Path.GetExtension(path), ".pak", StringComparison.OrdinalIgnoreCase));
                // A null result means the file has no anemometer data, and only then does the
                // method return with no entries.
                ParsedDataKind? dataKind = DdarParser.DetectAnemometer(filePath);
                if (!dataKind.HasValue) {
                    return returnInfos; // File exists but doesn't contain anemometer data
                }
                string format;
                // TX20 maps to the TX20_2023 parser. Any kind not listed throws
                // NotImplementedException instead of returning.
                switch (dataKind.Value) {
                    case ParsedDataKind.LCJ:  format = DdarParser.LCJ.FormatName;  break;
                    case ParsedDataKind.DS2:  format = DdarParser.DS2.FormatName;  break;
                    case ParsedDataKind.ANT:  format = DdarParser.ANT.FormatName;  break;
                    case ParsedDataKind.TX20: format = DdarParser.TX20_2023.FormatName; break;
                    default: throw new NotImplementedException($"Unknown anemometer kind: {dataKind}!");
                }
                // Both entries point at the same .pak file, with the anemometer entry added before
                // the GPS entry.
                returnInfos.Add(new ContentInfo(ContentType.Anemometer, ".pak", filePath, format));
                returnInfos.Add(new ContentInfo(ContentType.GPS, ".pak", filePath, DdarParser.GPS.FormatName));
                return returnInfos;
            }
            else if (allFilePaths.Length == 1 && hasCsvFiles && expectsMechanicalCsv) {
                returnInfos.Add(new ContentInfo(ContentType.Anemometer, ".csv", directoryPath, MechanicalAnemometerParser.FormatName));
                return returnInfos;
            }
            else {
                // We have an ambiguous file format combination...
                throw new UnknownFileFormatException(Invariant($"Directory content is ambiguous! ({nameof(hasCsvFiles)}: {hasCsvFiles}; {nameof(hasPakFiles)}: {hasPakFiles})"));
            }
        }

        public static ContentInfoCollection DetectAnemometer(IPlatformStorage storage, IStoragePath directoryPath, string expectedCsvFormatName)
        {
            return InvokeForDirectory(storage, directoryPath, (dirPath) => DetectAnemometer(dirPath, expectedCsvFormatName));
        }

        /// <summary>
        /// Argument checks come first. Only DotNetStorage can be mapped to a native path, and any
        /// other storage type throws ArgumentException.
        /// </summary>
        private static TResult InvokeForDirectory<TResult>(IPlatformStorage storage, IStoragePath directoryPath, Func<string, TResult> onDirectory)
        {
            if (storage is null) {
                throw new ArgumentNullException(nameof(storage));
            }
            if (directoryPath is null) {
                throw new ArgumentNullException(nameof(directoryPath));
            }
            if (onDirectory is null) {
                throw new ArgumentNullException(nameof(onDirectory));
            }
            DotNetStorage storageDotNet = storage as DotNetStorage;
            if (storageDotNet is null) {
                throw new ArgumentException("Storage type not supported: " + storage.GetType().Name);
            }
            string localPath = storageDotNet.GetNativePath(directoryPath);
            return onDirectory(localPath);
        }


        /// <summary>
        /// Returns false when the directory does not exist. "System Volume Information" folders are
        /// ignored, so a drive root holding that folder and one data folder counts as one
        /// subdirectory.
        /// </summary>
        private static bool HasExactlyOneSubDir(string directoryPath, out string subDirPath)
        {
            if (Directory.Exists(directoryPath)) {
                string[] subDirPaths = Directory.GetDirectories(directoryPath);
                subDirPaths = RemoveSystemVolumeInformation(subDirPaths);
                if (subDirPaths?.Length == 1) {
                    subDirPath = subDirPaths[0];
                    return true;
                }
            }
            subDirPath = null;
            return false;
        }
        /// <summary>
        /// Windows sometimes adds "System Volume Information" folder in case files are copied to the mass storage
        /// while connected to the Windows Control Panel.
        /// </summary>
        public static bool IsSystemVolumeInformationDirName(string directoryName)
        {
            return string.Equals("System Volume Information", directoryName, StringComparison.OrdinalIgnoreCase);
        }
        /// <summary>
        /// Null and empty arrays are returned as given. The comparison uses only the last path
        /// segment.
        /// </summary>
        static string[] RemoveSystemVolumeInformation(string[] array)
        {
            if (array is null || array.Length == 0) {
                return array;
            }
            return array.Where(dirPath => !IsSystemVolumeInformationDirName(Path.GetFileName(dirPath))).ToArray();
        }        
        /// <summary>
        /// Any exception is logged and treated as "empty", so IsKeptFile drops files whose size
        /// cannot be determined.
        /// </summary>
        internal static bool IsEmptyFile(string filePath)
        {
            try {
                if (!File.Exists(filePath)) {
                    return true; // A non-existent file is considered to be empty 
                }
                var finfo = new FileInfo(filePath);
                bool isEmpty = finfo.Length == 0;
                return isEmpty;
            }
            catch (Exception ex) {
                Log.Warn("Failed to determine file size!", ex);
                return true;
            }
        }
        private static bool HasPakExtension(string filePath)
        {
            return string.Equals(".pak", Path.GetExtension(filePath), StringComparison.OrdinalIgnoreCase);
        }
        /// <summary>
        /// Reads up to four bytes and compares them with the ASCII letters F, P, A, K. ReadByte
        /// returns -1 at end of stream, so files shorter than four bytes fail, and evaluation stops
        /// at the first mismatch.
        /// </summary>
        private static bool HasPakHeader(string filePath)
        {
            using (var fstream = File.OpenRead(filePath)) {
                bool isGoodPakHeader = fstream.ReadByte() == 'F'
                    && fstream.ReadByte() == 'P'
                    && fstream.ReadByte() == 'A'
                    && fstream.ReadByte() == 'K';
                return isGoodPakHeader;
            }
        }


        /// <summary>
        /// Some platforms may put the sister files with a .pak file.
        /// Let's detect if such potential sister files are present (e.g.: \zennorio_i2\231101-00\deviceio_2023-10-31.txt).
        /// </summary>
        public static string[] GetPakMetaFilePaths(string pakFilePath)
        {
            // Returns the shared empty array for a null or empty path, a non-.pak extension or a
            // missing file.
            if (string.IsNullOrEmpty(pakFilePath)
                    || !string.Equals(".pak", Path.GetExtension(pakFilePath), StringComparison.OrdinalIgnoreCase)
                    || !File.Exists(pakFilePath)) {
                return EmptyArray;
            }

            // Sister files share the .pak file's base name (ignoring case) and have any other
            // extension. Example: for "A.pak", "a.txt" and "A.log" are returned, but "A.pak.txt"
            // is not, because its base name is "A.pak".
            string dirPath = Path.GetDirectoryName(pakFilePath);
            string[] allFilePaths = Directory.GetFiles(dirPath, "*", SearchOption.TopDirectoryOnly);
            string pakFileName = Path.GetFileNameWithoutExtension(pakFilePath);
            string[] metaFilePaths = allFilePaths
                .Where(p => string.Equals(pakFileName, Path.GetFileNameWithoutExtension(p), StringComparison.OrdinalIgnoreCase)
                            && !string.Equals(".pak", Path.GetExtension(p), StringComparison.OrdinalIgnoreCase))
                .ToArray();

            return metaFilePaths;
        }
        /// <summary>
        /// Zero-length result shared by every early exit of GetPakMetaFilePaths.
        /// </summary>
        private static readonly string[] EmptyArray = new string[0];



        /// <summary>
        /// Immutable result of one detection. FileOrDirPath is the directory for CSV, BIN, TXT and
        /// XLS entries, and the .pak file path for .pak entries. PakEntryKind is set only for .pak
        /// inclinometer and elastometer entries.
        /// </summary>
        public readonly struct ContentInfo
        {
            internal ContentInfo(ContentType type, string @extension, string path, string fileFormat, ParsedDataKind? pakEntryKind = null)
            {
                ContentType = type;
                FileExtension = @extension;
                FileOrDirPath = path;
                FileFormatName = fileFormat;
                PakEntryKind = pakEntryKind;
            }

            public ContentType ContentType { get; }
            public string FileExtension { get; }
            public string FileOrDirPath { get; }
            public string FileFormatName { get; }
            public ParsedDataKind? PakEntryKind { get; }


            /// <summary>
            /// An existing directory becomes the storage root. A non-mechanical file path, such as
            /// a .pak file, is rooted at its parent directory. A mechanical-format file path is
            /// rooted at its parent, with the returned path pointing at the file.
            /// </summary>
            public void GetStorage(out IPlatformStorage storage, out IStoragePath path)
            {
                if (Directory.Exists(FileOrDirPath)) {
                    storage = new DotNetStorage(FileOrDirPath);
                    path = storage.RootDirectory;
                    return;
                }

                if (!ParserFactory.FileFormatNameComparer.Equals(FileFormatName, MechanicalAnemometerParser.FormatName)) {
                    string dirPath = Path.GetDirectoryName(FileOrDirPath);
                    storage = new DotNetStorage(dirPath);
                    path = storage.RootDirectory;
                    return;
                }

                string parentDirPath = Path.GetDirectoryName(FileOrDirPath);
                storage = new DotNetStorage(parentDirPath);
                path = storage.RootDirectory.Combine(Path.GetFileName(FileOrDirPath), false);
                return;
            }
        }


        /// <summary>
        /// Every lookup is a linear scan in insertion order, and the first match wins when several
        /// entries share a content type, extension or format.
        /// </summary>
        public class ContentInfoCollection : List<ContentInfo>
        {
            public bool Contains(ContentType type)
            {
                return TryGet(type, out _);
            }

            /// <summary>
            /// On a miss, info is the default struct, with null strings and no PakEntryKind.
            /// </summary>
            public bool TryGet(ContentType type, out ContentInfo info)
            {
                foreach (var item in this) {
                    if (item.ContentType == type) {
                        info = item;
                        return true;
                    }
                }
                info = default;
                return false;
            }

            public ContentInfo Get(ContentType type)
            {
                if (TryGet(type, out ContentInfo info)) {
                    return info;
                }
                throw new KeyNotFoundException(Invariant($"The specified content could not be found: {type}!"));
            }

            public bool ContainsFileExtension(string fileExtension)
            {
                return TryGetFileExtension(fileExtension, out _);
            }

            /// <summary>
            /// The extension must include the leading dot, as stored by the detectors (".pak", not
            /// "pak"), and the comparison ignores case.
            /// </summary>
            public bool TryGetFileExtension(string fileExtension, out ContentInfo info)
            {
                foreach (var item in this) {
                    if (string.Equals(item.FileExtension, fileExtension, StringComparison.OrdinalIgnoreCase)) {
                        info = item;
                        return true;
                    }
                }
                info = default;
                return false;
            }

            public ContentInfo GetFileExtension(string fileExtension)
            {
                if (TryGetFileExtension(fileExtension, out ContentInfo info)) {
                    return info;
                }
                throw new KeyNotFoundException("The specified content could not be found: " + fileExtension + "!");
            }

            public bool ContainsFileFormat(string fileFormat)
            {
                return TryGetFileFormat(fileFormat, out _);
            }

            /// <summary>
            /// Uses the same format-name comparer as DetectAnemometer, so names match exactly as
            /// the detectors compare them.
            /// </summary>
            public bool TryGetFileFormat(string fileFormat, out ContentInfo info)
            {
                foreach (var item in this) {
                    if (ParserFactory.FileFormatNameComparer.Equals(item.FileFormatName, fileFormat)) {
                        info = item;
                        return true;
                    }
                }
                info = default;
                return false;
            }

            public ContentInfo GetFileFormat(string fileFormat)
            {
                if (TryGetFileFormat(fileFormat, out ContentInfo info)) {
                    return info;
                }
                throw new KeyNotFoundException("The specified content could not be found: " + fileFormat + "!");
            }
        }


        public enum ContentType
        {
            Inclinometer,
            Elastometer,
            Anemometer,
            GPS,
        }

        /// <summary>
        /// Derives from FormatException, so callers catching FormatException also catch the
        /// ambiguity errors thrown by the detectors.
        /// </summary>
        public class UnknownFileFormatException : FormatException
        {
            public UnknownFileFormatException(string message)
                : base(message)
            { }
        }
    }
}
