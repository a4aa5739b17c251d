/*
 * Keeps a measurement project as a set of files inside an IFileSystem: a project.json of settings,
 * raw measurement directories and MessagePack files of parsed anemometer, inclinometer and GPS
 * data. A project is built through From, which adopts the file system and then either reads
 * project.json or writes a default one, while LoadFrom first unpacks a zip stream into memory and
 * SaveTo packs the file system back into a zip. Parsed data is read lazily and cached in fields
 * swapped with Interlocked. Setters of persisted settings normalise their input and raise the
 * HasChanged flag only when the stored value actually differs, and loading clears that flag again.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading;
using CalvoRa.Model.Common.FileFormats;
using Zennorio.Core;
using Zennorio.DDAR;
using Mechanical3.Core;
using Mechanical3.DataStores;
using Mechanical3.IO.FileSystems;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace CalvoRa.Model.Common.Project
{
    public class LegacyCalvoRaProject : DisposableObject
    {
        /// <summary>
        /// The flag is an int rather than a bool because Interlocked.Exchange has no bool overload;
        /// these two values stand for false and true.
        /// </summary>
        private const int StatusUnchanged = 0;
        private const int StatusChanged = 1;

        private int hasChanged = StatusUnchanged;
        public bool HasChanged
        {
            get
            {
                ThrowIfDisposed();
                return hasChanged == StatusChanged;
            }
            private set { Interlocked.Exchange(ref hasChanged, (value) ? StatusChanged : StatusUnchanged); }
        }

        public void MarkAsUnchanged() => HasChanged = false;


        /// <summary>
        /// Owned by the project once adopted in InitializeFiles: ReleaseFiles disposes it when it
        /// implements IDisposable, and every file read, write and delete goes through it.
        /// </summary>
        private IFileSystem fileSystem;



        public const float DefaultReferenceWindSpeedInKmh = 120;
        public static readonly TimeSpan DefaultMaxMergeError = TimeSpan.FromSeconds(1);
        public static readonly TimeSpan DefaultStatisticalWindowLength = TimeSpan.FromMinutes(5);

        /// <summary>
        /// LoadProjectFile throws a FormatException for a project.json whose ProjectVersion differs
        /// from this value, and OverwriteProjectFile always writes this value.
        /// </summary>
        private const int FormatVersion = 1;

        private static readonly FilePath ProjectFilePath = FilePath.FromFileName("project.json");

        #region Meas Data Dir

        private static readonly FilePath RawAnemometerDirectory = FilePath.FromDirectoryName("raw_anemometer");
        private static readonly FilePath ParsedAnemometerFileName = FilePath.FromFileName("parsed_anemometer.msgpack");
        private AnemometerData[] cachedAnemometerData;

        private static readonly MsgPackAnemometerParser ParsedAnemometerFileParser = new MsgPackAnemometerParser();



        private static readonly FilePath RawInclinometerDirectory = FilePath.FromDirectoryName("raw_inclinometer");
        private static readonly FilePath ParsedInclinometerFileName = FilePath.FromFileName("parsed_inclinometer.msgpack");
        private static readonly FilePath ParsedGpsFileName = FilePath.FromFileName("parsed_gps.msgpack");
        /// <summary>
        /// Inclinometer and GPS data are cached and invalidated together, so a null field means
        /// both must be reloaded from their parsed files.
        /// </summary>
        private Tuple<InclinometerData[], GpsCoordinate[]> cachedInclinometerAndGpsData;

        private static readonly MsgPackInclinometerParser ParsedInclinometerFileParser = new MsgPackInclinometerParser();
        private static readonly MsgPackGpsParser ParsedGpsFileParser = new MsgPackGpsParser();

        /// <summary>
        /// JSON property names shared by LoadProjectFile and OverwriteProjectFile; renaming one
        /// makes existing project.json files unreadable for that setting.
        /// </summary>
        private static class SerializationKeys
        {
            internal const string ProjectVersion = "ProjectVersion";

            internal const string CreationDate = "CreationDate";

            internal const string AnemometerFileFormat = "AnemometerFileFormat";
            internal const string InclinometerFileFormat = "InclinometerFileFormat";
            internal const string GpsFileFormat = "GpsFileFormat";

            internal const string AnemometerUtcOffset = "AnemometerUtcOffset";
            internal const string InclinometerUtcOffset = "InclinometerUtcOffset";

            internal const string TreeLocation = "TreeLocation";
            internal const string ReferenceWindSpeedInKmh = "ReferenceWindSpeedInKmh";
            internal const string StatisticalWindowLength = "StatisticalWindowLength";
            internal const string MaxMergeError = "MaxMergeError";
        }

        #endregion Measurement File Paths & Variables

        private LegacyCalvoRaProject() { }

        public static LegacyCalvoRaProject CreateNewInMemory() => From(new MemoryFileSystem());

        /// <summary>
        /// The file system is expected to be thread safe. An existing project.json wins over the
        /// defaults; otherwise one is written at once from the field initialisers, so the file
        /// system always holds a project file after this returns.
        /// </summary>
        public static LegacyCalvoRaProject From(IFileSystem threadSafeFileSystem)
        {
            var project = new LegacyCalvoRaProject();

            project.InitializeFiles(threadSafeFileSystem);

            if (project.fileSystem.Exists(ProjectFilePath))
                project.LoadProjectFile();
            else
                project.OverwriteProjectFile();


            return project;
        }

        /// <summary>
        /// Each zip entry is recreated in a fresh MemoryFileSystem, directories as directories and
        /// files by copying the entry stream, and the result goes through From. If reading or
        /// loading throws, the in-memory file system is disposed before the exception is rethrown.
        /// </summary>
        public static LegacyCalvoRaProject LoadFrom(Stream zipStream)
        {
            var inMemoryFs = new MemoryFileSystem();

            try
            {
                using (var entryReader = new SharpZipFileReader(zipStream))
                    while (entryReader.Read())
                    {
                        var path = entryReader.EntryPath;

                        if (path.IsDirectory)
                            inMemoryFs.CreateDirectory(path);
                        else
                            inMemoryFs.CreateFile(path, true, entryReader.EntryStream);
                    }

                return From(inMemoryFs);
            }
            catch
            {
                inMemoryFs?.Dispose();
                throw;
            }
        }

        /// <summary>
        /// Files are released only on explicit disposal, not from a finalizer.
        /// </summary>
        protected override void OnDispose(bool disposing)
        {
            if (disposing)
                ReleaseFiles();

            base.OnDispose(disposing);
        }

        private void InitializeFiles(IFileSystem fs)
        {
            if (fs.NullReference())
                throw new ArgumentNullException(nameof(fs)).StoreFileLine();

            fileSystem = fs;
        }

        /// <summary>
        /// Clearing the field makes a second call do nothing.
        /// </summary>
        private void ReleaseFiles()
        {
            if (fileSystem.NotNullReference())
            {
                var disposableFs = fileSystem as IDisposable;
                disposableFs?.Dispose();
                fileSystem = null;
            }
        }

        /// <summary>
        /// Both anemometer and inclinometer data must be readable and non-empty; any failure on the
        /// way, such as a missing parsed file or a parsing error, is wrapped in an
        /// InvalidOperationException. GPS data is loaded but not checked for content. The settings
        /// are written to project.json before zipping so the archive carries current values.
        /// </summary>
        public void SaveTo(Stream fileStream)
        {
            ThrowIfDisposed();

            if (fileSystem.NullReference())
                throw new ArgumentNullException(nameof(fileStream)).StoreFileLine();

            try
            {
                var anemometerData = GetAnemometerData();
                var (inclinometerData, gpsData) = GetInclinometerAndGpsData();

                if (anemometerData.NullOrEmpty() || inclinometerData.NullOrEmpty())
                    throw new Exception("Anemometer or inclinometer data not found!").StoreFileLine();
            }
            catch (Exception ex)
            {
                throw new InvalidOperationException("The project can not be saved, unless it has both anemometer and inclinometer data available!", ex).StoreFileLine();
            }


            OverwriteProjectFile();

            using (var zipFileBuilder = new SharpZipFileBuilder(fileStream))
                zipFileBuilder.AddFilesFrom(fileSystem);
        }

        /// <summary>
        /// Copies each non-directory entry that GetPaths returns for the archive directory into the
        /// target storage directory, keeping only the entry name, so subdirectories are skipped.
        /// </summary>
        private void ExtractRawMeasurementFiles(FilePath archiveDirPath, IPlatformStorage extractionStorage, IStoragePath extractionDirPath)
        {
            if (extractionStorage == null)
                throw new ArgumentNullException(nameof(extractionStorage));

            if (extractionDirPath == null)
                throw new ArgumentNullException(nameof(extractionDirPath));

            if (extractionDirPath.IsFile)
                throw new ArgumentException("Directory path expected!");

            foreach (var entryPath in fileSystem.GetPaths(archiveDirPath))
                if (!entryPath.IsDirectory)
                    using (var dstStream = extractionStorage.OpenWrite(extractionDirPath.Combine(entryPath.Name)))
                    using (var srcStream = fileSystem.ReadFile(entryPath))
                        srcStream.CopyTo(dstStream);
        }

        /// <summary>
        /// Both formats are first tested with IsInvalidFileFormat. When exactly one of the two is
        /// reported invalid, the new value replaces the current one and the project is marked
        /// changed. Otherwise the two must match under FileFormatNameComparer or an
        /// ArgumentException carrying both names is thrown; a match leaves the field and the change
        /// flag untouched.
        /// </summary>
        private void SetFileFormat(ref string currentFileFormat, string newFileFormat)
        {
            var isCurrentValid = ParserFactory.IsInvalidFileFormat(currentFileFormat);
            var isNewValid = ParserFactory.IsInvalidFileFormat(newFileFormat);

            if (isCurrentValid && !isNewValid || !isCurrentValid && isNewValid)
            {
                currentFileFormat = newFileFormat;
                HasChanged = true;
            }
            else if (!ParserFactory.FileFormatNameComparer.Equals(currentFileFormat, newFileFormat))
                throw new ArgumentException($"All data files (from the same data source) need to have the same file format!")
                    .Store("currentFileFormat", currentFileFormat)
                    .Store("newFileFormat", newFileFormat);
        }

        private ParsingErrorCollection parsingErrors = new ParsingErrorCollection();
        /// <summary>
        /// The getter throws after disposal; the setter rejects null and swaps the collection
        /// atomically.
        /// </summary>
        public ParsingErrorCollection ParsingErrors
        {
            get
            {
                ThrowIfDisposed();
                return parsingErrors;
            }
            private set
            {
                if (value.NullReference())
                    throw new ArgumentNullException(nameof(value)).StoreFileLine();

                Interlocked.Exchange(ref parsingErrors, value);
            }
        }

        /// <summary>
        /// Each assignment goes through its property setter, so values get the same validation and
        /// truncation as user input, and a bad value aborts the load with that setter's exception.
        /// The anemometer and inclinometer UTC offsets are written straight to their fields because
        /// they have no setters.
        /// </summary>
        private void LoadProjectFile()
        {
            using (var reader = new JsonTextReader(new StreamReader(fileSystem.ReadFile(ProjectFilePath))))
            {
                // Keeps CreationDate a raw string so DataStore.Parse sees the exact text instead
                // of a DateTime that Json.NET converted itself.
                reader.DateParseHandling = DateParseHandling.None; // we do manual parsing

                var token = JToken.ReadFrom(reader, new JsonLoadSettings { LineInfoHandling = LineInfoHandling.Load });

                var projectVersion = (int)token[SerializationKeys.ProjectVersion];

                if (projectVersion != FormatVersion)
                    throw new FormatException("Unexpected project format version!").StoreFileLine();

                CreationDate = DataStore.Parse<DateTime>((string)token[SerializationKeys.CreationDate], ISO8601Converter.SecondsPrecision);
                AnemometerFileFormat = (string)token[SerializationKeys.AnemometerFileFormat];
                anemometerUtcOffset = DataStore.Parse<TimeSpan>((string)token[SerializationKeys.AnemometerUtcOffset], ISO8601Converter.MinutesPrecision);
                InclinometerFileFormat = (string)token[SerializationKeys.InclinometerFileFormat];
                inclinometerUtcOffset = DataStore.Parse<TimeSpan>((string)token[SerializationKeys.InclinometerUtcOffset], ISO8601Converter.MinutesPrecision);
                GpsFileFormat = (string)token[SerializationKeys.GpsFileFormat];
                TreeLocation = (string)token[SerializationKeys.TreeLocation];
                ReferenceWindSpeedInKmh = (float)token[SerializationKeys.ReferenceWindSpeedInKmh];
                StatisticalWindowLength = DataStore.Parse<TimeSpan>((string)token[SerializationKeys.StatisticalWindowLength], ISO8601Converter.MillisecondsPrecision);
                MaxMergeError = DataStore.Parse<TimeSpan>((string)token[SerializationKeys.MaxMergeError], ISO8601Converter.MillisecondsPrecision);
                // The setters above raise HasChanged, so it is cleared to report the freshly
                // loaded project as unmodified.
                MarkAsUnchanged();
            }
        }

        /// <summary>
        /// Writes indented UTF-8 JSON with CRLF line endings, replacing any existing project.json.
        /// Disposing the JsonTextWriter also closes the StreamWriter and the file stream under it,
        /// using Json.NET's default CloseOutput behaviour.
        /// </summary>
        private void OverwriteProjectFile()
        {
            var writer = new StreamWriter(fileSystem.CreateFile(ProjectFilePath, true), Encoding.UTF8);
            writer.NewLine = "\r\n";

            using (var jsonWriter = new JsonTextWriter(writer))
            {
                jsonWriter.Formatting = Formatting.Indented;

                // TimeSpan and DateTime values are written at the same precisions LoadProjectFile
                // parses them with, so a save and reload keeps them equal.
                var jobj = new JObject(
                    new JProperty(SerializationKeys.ProjectVersion, FormatVersion),
                    new JProperty(SerializationKeys.CreationDate, ISO8601Converter.SecondsPrecision.ToString(CreationDate)),
                    new JProperty(SerializationKeys.AnemometerFileFormat, AnemometerFileFormat),
                    new JProperty(SerializationKeys.AnemometerUtcOffset, ISO8601Converter.MinutesPrecision.ToString(AnemometerUtcOffset)),
                    new JProperty(SerializationKeys.InclinometerFileFormat, InclinometerFileFormat),
                    new JProperty(SerializationKeys.InclinometerUtcOffset, ISO8601Converter.MinutesPrecision.ToString(InclinometerUtcOffset)),
                    new JProperty(SerializationKeys.GpsFileFormat, GpsFileFormat),
                    new JProperty(SerializationKeys.TreeLocation, TreeLocation),
                    new JProperty(SerializationKeys.ReferenceWindSpeedInKmh, ReferenceWindSpeedInKmh),
                    new JProperty(SerializationKeys.StatisticalWindowLength, ISO8601Converter.MillisecondsPrecision.ToString(StatisticalWindowLength)),
                    new JProperty(SerializationKeys.MaxMergeError, ISO8601Converter.MillisecondsPrecision.ToString(MaxMergeError)));

                jobj.WriteTo(jsonWriter);
            }
        }


        private string anemometerFileFormat;
        public string AnemometerFileFormat
        {
            get { ThrowIfDisposed(); return anemometerFileFormat; }
            private set { ThrowIfDisposed(); SetFileFormat(ref anemometerFileFormat, value); }
        }

        private TimeSpan anemometerUtcOffset = TimeSpan.Zero;
        /// <summary>
        /// Only LoadProjectFile sets the backing field; the value is handed to the parser when
        /// parsed anemometer data is read.
        /// </summary>
        public TimeSpan AnemometerUtcOffset
        {
            get { ThrowIfDisposed(); return anemometerUtcOffset; }
        }

        public void GetRawAnemometerFiles(IPlatformStorage extractionStorage, IStoragePath extractionDirPath) =>
            ExtractRawMeasurementFiles(RawAnemometerDirectory, extractionStorage, extractionDirPath);

        /// <summary>
        /// Drops the cache and deletes the parsed file, so GetAnemometerData throws until a new
        /// parsed file is written.
        /// </summary>
        private void OnAnemometerDataChanged()
        {
            Interlocked.Exchange(ref cachedAnemometerData, null);
            fileSystem.Delete(ParsedAnemometerFileName);
        }

        /// <summary>
        /// Any error the parser reports makes the whole load fail with a FormatException rather
        /// than returning partial data.
        /// </summary>
        private AnemometerData[] LoadAnemometerData()
        {
            var data = ParsedAnemometerFileParser.ParseFile(ParsedAnemometerFileName.Name, fileSystem.ReadFile(ParsedAnemometerFileName), AnemometerUtcOffset, out var errors);

            if (errors?.HasErrors == true)
                throw new FormatException("Parsing errors occurred!").StoreFileLine();

            return data;
        }

        /// <summary>
        /// Returns null while no valid anemometer format is set. Otherwise the first call parses
        /// the MessagePack file and caches it. Two callers racing here may both parse; the later
        /// exchange wins and each returns whatever the field holds afterwards.
        /// </summary>
        public AnemometerData[] GetAnemometerData()
        {
            ThrowIfDisposed();

            if (ParserFactory.IsInvalidFileFormat(AnemometerFileFormat))
                return null;

            if (cachedAnemometerData.NullReference())
            {
                AnemometerData[] data;

                if (fileSystem.Exists(ParsedAnemometerFileName))
                    data = LoadAnemometerData();
                else
                    throw new FormatException("Parsed anemometer data missing!").StoreFileLine();

                Interlocked.Exchange(ref cachedAnemometerData, data);
            }

            return cachedAnemometerData;
        }

        private string inclinometerFileFormat;
        public string InclinometerFileFormat
        {
            get { ThrowIfDisposed(); return inclinometerFileFormat; }
            private set { ThrowIfDisposed(); SetFileFormat(ref inclinometerFileFormat, value); }
        }

        private string gpsFileFormat;
        public string GpsFileFormat
        {
            get { ThrowIfDisposed(); return gpsFileFormat; }
            private set { ThrowIfDisposed(); SetFileFormat(ref gpsFileFormat, value); }
        }

        private TimeSpan inclinometerUtcOffset = TimeSpan.Zero;
        /// <summary>
        /// Only LoadProjectFile sets the backing field; GPS data is parsed with a zero offset
        /// instead.
        /// </summary>
        public TimeSpan InclinometerUtcOffset
        {
            get { ThrowIfDisposed(); return inclinometerUtcOffset; }
        }

        public void GetRawInclinometerOrGpsFiles(IPlatformStorage extractionStorage, IStoragePath extractionDirPath) =>
            ExtractRawMeasurementFiles(RawInclinometerDirectory, extractionStorage, extractionDirPath);

        /// <summary>
        /// Deletes both parsed files together so the inclinometer and GPS data can never get out of
        /// step with each other.
        /// </summary>
        private void OnInclinometerOrGpsDataChanged()
        {
            Interlocked.Exchange(ref cachedInclinometerAndGpsData, null);
            fileSystem.Delete(ParsedInclinometerFileName);
            fileSystem.Delete(ParsedGpsFileName);
        }

        private Tuple<InclinometerData[], GpsCoordinate[]> LoadInclinometerAndGpsData()
        {
            var inclinometerData = ParsedInclinometerFileParser.ParseFile(ParsedInclinometerFileName.Name, fileSystem.ReadFile(ParsedInclinometerFileName), InclinometerUtcOffset, out var inclinometerErrors);
            var coordinateData = ParsedGpsFileParser.ParseFile(ParsedGpsFileName.Name, fileSystem.ReadFile(ParsedGpsFileName), TimeSpan.Zero, out var gpsErrors);

            if (inclinometerErrors?.HasErrors == true || gpsErrors?.HasErrors == true)
                throw new FormatException("Parsing errors occurred!").StoreFileLine();

            return Tuple.Create(inclinometerData, coordinateData);
        }

        /// <summary>
        /// When either format is invalid this returns a tuple of two nulls, not null itself, so
        /// callers can still deconstruct it. Both parsed files must exist or a FormatException is
        /// thrown, and caching works as in GetAnemometerData.
        /// </summary>
        public Tuple<InclinometerData[], GpsCoordinate[]> GetInclinometerAndGpsData()
        {
            ThrowIfDisposed();

            if (ParserFactory.IsInvalidFileFormat(InclinometerFileFormat) || ParserFactory.IsInvalidFileFormat(GpsFileFormat))
                return new Tuple<InclinometerData[], GpsCoordinate[]>(null, null);

            if (cachedInclinometerAndGpsData.NullReference())
            {
                Tuple<InclinometerData[], GpsCoordinate[]> data;

                if (fileSystem.Exists(ParsedInclinometerFileName) && fileSystem.Exists(ParsedGpsFileName))
                    data = LoadInclinometerAndGpsData();
                else
                    throw new FormatException("Parsed inclinometer or gps data missing!").StoreFileLine();

                Interlocked.Exchange(ref cachedInclinometerAndGpsData, data);
            }

            return cachedInclinometerAndGpsData;
        }


        /// <summary>
        /// Starts at full tick precision; only values assigned through the setter are truncated to
        /// whole seconds.
        /// </summary>
        private DateTime creationDate = DateTime.UtcNow;
        public DateTime CreationDate
        {
            get { ThrowIfDisposed(); return creationDate; }
            private set
            {
                ThrowIfDisposed();

                // Local and UTC values are accepted and converted to UTC, so equal instants
                // compare equal. Truncating to seconds matches what project.json stores:
                // 12:00:05.7 becomes 12:00:05.
                if (value.Kind == DateTimeKind.Unspecified)
                    throw new ArgumentException("Unspecified DateTime is not supported!").StoreFileLine();

                value = ISO8601Converter.SecondsPrecision.Truncate(value.ToUniversalTime());

                if (creationDate != value)
                {
                    creationDate = value;
                    HasChanged = true;
                }
            }
        }

        private string treeLocation;
        public string TreeLocation
        {
            get { ThrowIfDisposed(); return treeLocation; }
            set
            {
                ThrowIfDisposed();

                // Surrounding whitespace is dropped and null stays null, so setting " Oak " after
                // "Oak" compares equal ordinally and does not mark the project changed.
                value = value?.Trim();

                if (!String.Equals(treeLocation, value, StringComparison.Ordinal))
                {
                    treeLocation = value;
                    HasChanged = true;
                }
            }
        }

        private float referenceWindSpeedInKmh = DefaultReferenceWindSpeedInKmh;
        public float ReferenceWindSpeedInKmh
        {
            get { ThrowIfDisposed(); return referenceWindSpeedInKmh; }
            set
            {
                ThrowIfDisposed();

                // Only finite positive speeds pass; zero, negatives, NaN and both infinities are
                // rejected.
                if (Single.IsNaN(value) || Single.IsInfinity(value) || value <= 0)
                    throw new ArgumentOutOfRangeException().Store(nameof(value), value).StoreFileLine();

                if (referenceWindSpeedInKmh != value)
                {
                    referenceWindSpeedInKmh = value;
                    HasChanged = true;
                }
            }
        }

        private TimeSpan windowLength = DefaultStatisticalWindowLength;
        public TimeSpan StatisticalWindowLength
        {
            get { ThrowIfDisposed(); return windowLength; }
            set
            {
                ThrowIfDisposed();

                // The check runs on the truncated value, so anything under 1 ms is rejected even
                // though it is positive. A value of 1.9 ms is accepted and stored as 1 ms,
                // matching the millisecond precision of project.json.
                if (ISO8601Converter.MillisecondsPrecision.Truncate(value) <= TimeSpan.Zero)
                    throw new ArgumentOutOfRangeException().Store(nameof(value), value).StoreFileLine();

                value = ISO8601Converter.MillisecondsPrecision.Truncate(value);

                if (windowLength != value)
                {
                    windowLength = value;
                    HasChanged = true;
                }
            }
        }

        /// <summary>
        /// Initialised to one second and stored only at millisecond precision, like
        /// StatisticalWindowLength.
        /// </summary>
        private TimeSpan maxMergeError = DefaultMaxMergeError;
        public TimeSpan MaxMergeError
        {
            get { ThrowIfDisposed(); return maxMergeError; }
            set
            {
                ThrowIfDisposed();

                if (ISO8601Converter.MillisecondsPrecision.Truncate(value) <= TimeSpan.Zero)
                    throw new ArgumentOutOfRangeException().Store(nameof(value), value).StoreFileLine();

                // The same millisecond truncation applies here. A positive value under 1 ms
                // truncates to zero and is rejected by the check above.
                value = ISO8601Converter.MillisecondsPrecision.Truncate(value);

                // Comparing after truncation means that 1000.4 ms, assigned while the value is
                // already 1 s, changes nothing and sets no flag.
                if (maxMergeError != value)
                {
                    maxMergeError = value;
                    HasChanged = true;
                }
            }
        }
    }
}
