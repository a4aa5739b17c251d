/*
 * Keeps a measurement project as files inside an IFileSystem: a project.json settings document,
 * raw measurement directories, and pre-parsed msgpack files for anemometer, inclinometer and GPS
 * data. From wraps a file system and loads project.json if it exists, or writes a fresh one from
 * the defaults; LoadFrom first unpacks a zip stream into an in-memory file system and then goes
 * through From. Setting setters validate and normalize their values and raise one shared change
 * flag, while parsed data is read lazily and cached in fields swapped with Interlocked. SaveTo
 * rewrites project.json from the current settings and then zips the whole file system; disposing
 * releases the file system.
 */
using Zennorio.Core;

using System;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Threading;

using CalvoRa.Model.Common.FileFormats;

using Mechanical3.Core;
using Mechanical3.DataStores;
using Mechanical3.IO.FileSystems;

using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace CalvoRa.Model.Common.Project
{
    /// <summary>
    /// The project owns the file system handed to From: disposing the project casts it to
    /// IDisposable and disposes it.
    /// </summary>
    public class LegacyCalvoRaProject : DisposableObject
    {
        #region State

        #region Common state

        /// <summary>
        /// Sits at the root of the file system; whether it exists decides between loading and
        /// creating in From.
        /// </summary>
        private static readonly FilePath ProjectFilePath = FilePath.FromFileName("project.json");

        /// <summary>
        /// Stored as an int rather than a bool so that Interlocked.Exchange can write it; 1 means
        /// changed and 0 unchanged.
        /// </summary>
        private const int StatusUnchanged = 0;
        private const int StatusChanged = 1;

        private int hasChanged;

        /// <summary>
        /// Starts as an empty collection, and its private setter rejects null.
        /// </summary>
        private ParsingErrorCollection parsingErrors = new ParsingErrorCollection();

        /// <summary>
        /// Assigned once by InitializeFiles and set back to null by ReleaseFiles.
        /// </summary>
        private IFileSystem fileSystem;

        #endregion
        
        #region Measurement file related data

        #region Format version 1

        /// <summary>
        /// These are the exact JSON property names that LoadProjectFile looks up and
        /// OverwriteProjectFile writes, so renaming one stops existing project files from reading
        /// that value.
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

        /// <summary>
        /// OverwriteProjectFile always writes this number, and LoadProjectFile rejects any other
        /// value with a FormatException before reading further.
        /// </summary>
        private const int FormatVersion = 1;

        #endregion

        /// <summary>
        /// ExtractRawMeasurementFiles copies the files in this directory out to platform storage.
        /// </summary>
        private static readonly FilePath RawAnemometerDirectory = FilePath.FromDirectoryName("raw_anemometer");
        private static readonly FilePath ParsedAnemometerFileName = FilePath.FromFileName("parsed_anemometer.msgpack");
        /// <summary>
        /// The parsers are static, so all instances share them.
        /// </summary>
        private static readonly MsgPackAnemometerParser ParsedAnemometerFileParser = new MsgPackAnemometerParser();

        private static readonly FilePath RawInclinometerDirectory = FilePath.FromDirectoryName("raw_inclinometer");
        private static readonly FilePath ParsedInclinometerFileName = FilePath.FromFileName("parsed_inclinometer.msgpack");
        private static readonly FilePath ParsedGpsFileName = FilePath.FromFileName("parsed_gps.msgpack");
        private static readonly MsgPackInclinometerParser ParsedInclinometerFileParser = new MsgPackInclinometerParser();
        private static readonly MsgPackGpsParser ParsedGpsFileParser = new MsgPackGpsParser();

        /// <summary>
        /// Null means not loaded yet. GetAnemometerData fills it, and OnAnemometerDataChanged
        /// clears it together with the parsed file.
        /// </summary>
        private AnemometerData[] cachedAnemometerData;
        private string anemometerFileFormat;
        private TimeSpan anemometerUtcOffset = TimeSpan.Zero;

        /// <summary>
        /// Item1 holds the inclinometer samples and Item2 the GPS coordinates; both are loaded and
        /// invalidated together.
        /// </summary>
        private Tuple<InclinometerData[], GpsCoordinate[]> cachedInclinometerAndGpsData;
        private string inclinometerFileFormat;
        private string gpsFileFormat;
        private TimeSpan inclinometerUtcOffset = TimeSpan.Zero;
        
        #endregion
        
        #region Setting data

        /// <summary>
        /// These defaults are what a new project writes into project.json.
        /// </summary>
        public const float DefaultReferenceWindSpeedInKmh = 120f;
        public static readonly TimeSpan DefaultMaxMergeError = TimeSpan.FromSeconds(1);
        public static readonly TimeSpan DefaultStatisticalWindowLength = TimeSpan.FromMinutes(5);

        /// <summary>
        /// The initial value keeps sub-second ticks, because only the CreationDate setter truncates
        /// to whole seconds.
        /// </summary>
        private DateTime creationDate = DateTime.UtcNow;
        private string treeLocation;

        private float referenceWindSpeedInKmh = DefaultReferenceWindSpeedInKmh;
        private TimeSpan maxMergeError = DefaultMaxMergeError;
        private TimeSpan windowLength = DefaultStatisticalWindowLength;

        #endregion

        #endregion // state

        #region Init.

        /// <summary>
        /// Private, so instances come only from From, CreateNewInMemory or LoadFrom.
        /// </summary>
        private LegacyCalvoRaProject() { }

        /// <summary>
        /// A new MemoryFileSystem has no project.json, so From writes one filled with the default
        /// settings.
        /// </summary>
        public static LegacyCalvoRaProject CreateNewInMemory()
        {
            return From(new MemoryFileSystem());
        }
        
        /// <summary>
        /// InitializeFiles must run first, because it assigns the fileSystem field that the Exists
        /// check reads. The load path ends with HasChanged cleared, and a new project never sets
        /// it, so either way the returned project starts unchanged.
        /// </summary>
        public static LegacyCalvoRaProject From(IFileSystem threadSafeFileSystem)
        {
            var instance = new LegacyCalvoRaProject();
            instance.InitializeFiles(threadSafeFileSystem);

            if (instance.fileSystem.Exists(ProjectFilePath)) {
                instance.LoadProjectFile();
            } else {
                // The defaults are already in the fields rather than set through setters, so
                // writing them here leaves HasChanged false.
                instance.OverwriteProjectFile();
            }

            return instance;
        }

        #endregion

        #region Serialization

        /// <summary>
        /// Each zip entry is copied into a fresh MemoryFileSystem, directories as directories and
        /// the rest as files. If unzipping or From throws, for example on a wrong project version,
        /// the memory file system is disposed and the exception rethrown; on success the returned
        /// project owns it.
        /// </summary>
        public static LegacyCalvoRaProject LoadFrom([SuppressMessage("Microsoft.Reliability", "CA2000:Dispose objects before losing scope", Justification = "The fileSystem needs to be retained as a private variable.")] Stream zipStream)
        {
            var fs = new MemoryFileSystem();
            try {
                using (var unzipper = new SharpZipFileReader(zipStream)) {
                    while (unzipper.Read()) {
                        var currFilePath = unzipper.EntryPath;
                        if (currFilePath.IsDirectory) {
                            fs.CreateDirectory(currFilePath);
                        } else {
                            fs.CreateFile(currFilePath, true, unzipper.EntryStream);
                        }
                    } // while
                }

                return From(fs);
            } catch {
                fs?.Dispose();
                throw;
            }
        }

        /// <summary>
        /// Data availability is checked before anything is written, so on failure neither
        /// project.json nor the output stream is touched. HasChanged is not cleared here;
        /// MarkAsUnchanged does that.
        /// </summary>
        public void SaveTo(Stream fileStream)
        {
            ThrowIfDisposed();

            if (fileSystem.NullReference()) {
                throw new ArgumentNullException(nameof(fileStream)).StoreFileLine();
            }

            try {
                // Each getter returns null when its file format is unset, and throws when the
                // format is set but the parsed file is missing. NullOrEmpty catches the null and
                // empty cases, and the catch wraps any of these failures into one
                // InvalidOperationException.
                var anemoData = GetAnemometerData();
                var incloData = GetInclinometerAndGpsData();
                // The GPS array (Item2) is not part of this check, so only anemometer and
                // inclinometer data are required.
                if (anemoData.NullOrEmpty() ||
                    incloData.Item1.NullOrEmpty()) {
                    throw new Exception("Anemometer or inclinometer data not found!").StoreFileLine();
                }
            } catch(Exception x) {
                throw new InvalidOperationException("The project can not be saved, unless it has both anemometer and inclinometer data available!", x).StoreFileLine();
            }

            // Rewriting project.json just before zipping makes the archive carry the current
            // settings; the second argument passed to the zip builder is 6.
            OverwriteProjectFile();

            using (var filezip = new SharpZipFileBuilder(fileStream, 6)) {
                filezip.AddFilesFrom(fileSystem);
            }
        }

        /// <summary>
        /// Only non-directory paths returned for archiveDirPath are copied. Each one is written
        /// under its bare Name directly inside extractionDirPath, so its directory part inside the
        /// archive is not kept.
        /// </summary>
        private void ExtractRawMeasurementFiles(FilePath archiveDirPath, IPlatformStorage extractionStorage, IStoragePath extractionDirPath)
        {
            if (extractionStorage == null) {
                throw new ArgumentNullException(nameof(extractionStorage));
            }
            if (extractionDirPath == null) {
                throw new ArgumentNullException(nameof(extractionDirPath));
            }
            // A file path is rejected because the method writes files into a directory.
            if (extractionDirPath.IsFile) {
                throw new ArgumentException("Directory path expected!");
            }

            var anemoFilePaths = fileSystem.GetPaths(archiveDirPath);
            foreach (var currFilePath in anemoFilePaths) {
                if (!currFilePath.IsDirectory) {
                    using (var destStream = extractionStorage.OpenWrite(extractionDirPath.Combine(currFilePath.Name, false))) {
                        using (var srcStream = fileSystem.ReadFile(currFilePath)) {
                            srcStream.CopyTo(destStream);
                        }
                    }
                }
            }
        }

        #endregion

        #region Common

        private void InitializeFiles(IFileSystem fs)
        {
            if (fs.NullReference()) {
                throw new ArgumentNullException(nameof(fs)).StoreFileLine();
            }

            fileSystem = fs;
        }

        /// <summary>
        /// Nulling the field after disposal makes a second call do nothing.
        /// </summary>
        private void ReleaseFiles()
        {
            if (fileSystem.NotNullReference()) {
                ((IDisposable)fileSystem).Dispose();
                fileSystem = null;
            }
        }

        /// <summary>
        /// Every setting setter raises this flag only when the stored value actually changes, and
        /// so does SetFileFormat. MarkAsUnchanged clears it, and LoadProjectFile clears it at its
        /// end.
        /// </summary>
        public bool HasChanged
        {
            get { ThrowIfDisposed(); return hasChanged == StatusChanged; }
            private set { Interlocked.Exchange(ref hasChanged, value ? StatusChanged : StatusUnchanged); }
        }
        public void MarkAsUnchanged() { HasChanged = false; }

        public CalvoRa.Model.Common.FileFormats.ParsingErrorCollection ParsingErrors
        {
            get { ThrowIfDisposed(); return parsingErrors; }
            private set {
                if (value.NullReference()) {
                    throw new ArgumentNullException(nameof(value)).StoreFileLine();
                }
                Interlocked.Exchange(ref parsingErrors, value);
            }
        }

        /// <summary>
        /// DateParseHandling.None keeps date-like values as raw strings, so the string casts below
        /// hand the exact text to DataStore.Parse with the given precision. Values go through the
        /// public and private setters, so they face the same validation as user input; for example,
        /// a stored ReferenceWindSpeedInKmh of 0 throws. The UTC offsets are assigned straight to
        /// their fields because they have no setters.
        /// </summary>
        private void LoadProjectFile()
        {
            using (var jsonReader = new JsonTextReader(new StreamReader(fileSystem.ReadFile(ProjectFilePath)))) {
                jsonReader.DateParseHandling = DateParseHandling.None;
                var rootObj = JToken.ReadFrom(jsonReader, new JsonLoadSettings {
                    LineInfoHandling = LineInfoHandling.Load
                });

                // Check version (MANDATORY)
                var projVersion = (int)rootObj[SerializationKeys.ProjectVersion];
                // The version is checked before any other key, so a foreign format fails before
                // any setter runs.
                if (projVersion != FormatVersion) {
                    throw new FormatException("Unexpected project format version!").StoreFileLine();
                }

                // CreationDate (OPTIONAL)
                CreationDate = DataStore.Parse<DateTime>((string)rootObj[SerializationKeys.CreationDate], ISO8601Converter.SecondsPrecision);

                // AnemometerFileFormat (OPTIONAL)
                AnemometerFileFormat = (string)rootObj[SerializationKeys.AnemometerFileFormat];

                // AnemometerUtcOffset (OPTIONAL)
                anemometerUtcOffset = DataStore.Parse<TimeSpan>((string)rootObj[SerializationKeys.AnemometerUtcOffset], ISO8601Converter.MinutesPrecision);

                // InclinometerFileFormat (OPTIONAL)
                InclinometerFileFormat = (string)rootObj[SerializationKeys.InclinometerFileFormat];

                // InclinometerUtcOffset (OPTIONAL)
                inclinometerUtcOffset = DataStore.Parse<TimeSpan>((string)rootObj[SerializationKeys.InclinometerUtcOffset], ISO8601Converter.MinutesPrecision);

                // GpsFileFormat (OPTIONAL)
                GpsFileFormat = (string)rootObj[SerializationKeys.GpsFileFormat];

                // TreeLocation (OPTIONAL)
                TreeLocation = (string)rootObj[SerializationKeys.TreeLocation];

                // ReferenceWindSpeedInKmh (OPTIONAL)
                ReferenceWindSpeedInKmh = (float)rootObj[SerializationKeys.ReferenceWindSpeedInKmh];

                // StatisticalWindowLength (OPTIONAL)
                StatisticalWindowLength = DataStore.Parse<TimeSpan>((string)rootObj[SerializationKeys.StatisticalWindowLength], ISO8601Converter.MillisecondsPrecision);
                MaxMergeError = DataStore.Parse<TimeSpan>((string)rootObj[SerializationKeys.MaxMergeError], ISO8601Converter.MillisecondsPrecision);

                // The setters above set HasChanged whenever a loaded value differs from a default,
                // so the flag is cleared to mark the loaded state as unchanged.
                MarkAsUnchanged();
            }
        }

        /// <summary>
        /// Writes indented JSON as UTF-8 with CRLF line endings and replaces any existing
        /// project.json. Disposing the JsonTextWriter also closes the StreamWriter and the
        /// underlying file stream, which Json.NET does by default. HasChanged is not touched.
        /// </summary>
        private void OverwriteProjectFile()
        {
            var sw = new StreamWriter(fileSystem.CreateFile(ProjectFilePath, overwriteIfExists: true), System.Text.Encoding.UTF8) {
                NewLine = "\r\n"
            };
            using (var jw = new JsonTextWriter(sw)) {
                jw.Formatting = Formatting.Indented;
                var projObj = new JObject(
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
                    new JProperty(SerializationKeys.MaxMergeError, ISO8601Converter.MillisecondsPrecision.ToString(MaxMergeError))
                    );

                projObj.WriteTo(jw);
            }
        }

        #endregion
        
        #region Anemometer

        /// <summary>
        /// The private setter is used only while loading, and it delegates to SetFileFormat, which
        /// enforces one format per data source.
        /// </summary>
        public string AnemometerFileFormat
        {
            get { ThrowIfDisposed(); return anemometerFileFormat; }
            private set {
                ThrowIfDisposed();
                SetFileFormat(ref anemometerFileFormat, value);
            }
        }

        public TimeSpan AnemometerUtcOffset
        {
            get { ThrowIfDisposed(); return anemometerUtcOffset; }
        }

        /// <param name="extractionDirPath">Directory path into which the anemometer files will be stored.</param>
        public void GetRawAnemometerFiles(IPlatformStorage extractionStorage, IStoragePath extractionDirPath)
        {
            ExtractRawMeasurementFiles(RawAnemometerDirectory, extractionStorage, extractionDirPath);
        }

        /// <summary>
        /// Clears the cache and deletes the parsed file, so the next GetAnemometerData throws until
        /// a new parsed file exists.
        /// </summary>
        private void OnAnemometerDataChanged()
        {
            Interlocked.Exchange(ref cachedAnemometerData, null);
            fileSystem.Delete(ParsedAnemometerFileName);
        }

        /// <summary>
        /// Samples are shifted by the anemometer UTC offset read from project.json. Any parsing
        /// error fails the whole load rather than returning partial data.
        /// </summary>
        private AnemometerData[] LoadAnemometerData()
        {
            var anemoData = ParsedAnemometerFileParser.ParseFile(ParsedAnemometerFileName.Name,
                                                                        fileSystem.ReadFile(ParsedAnemometerFileName),
                                                                        AnemometerUtcOffset,
                                                                      out ParsingErrorCollection parsingErrs);
            if (parsingErrs?.HasErrors == true) { throw new FormatException("Parsing errors occurred!").StoreFileLine(); }

            return anemoData;
        }

        /// <summary>
        /// Returns null, not an empty array, while no anemometer format is set. Two threads can
        /// both find the cache empty and each load the file; the later Exchange wins.
        /// </summary>
        public AnemometerData[] GetAnemometerData()
        {
            ThrowIfDisposed();

            if (AnemometerFileFormat.IsInvalidFileFormat()) {
                return null;
            }

            if (cachedAnemometerData.NullReference()) {
                AnemometerData[] anemoData;
                if (fileSystem.Exists(ParsedAnemometerFileName)) {
                    anemoData = LoadAnemometerData();
                } else {
                    throw new FormatException("Parsed anemometer data missing!").StoreFileLine();
                }

                Interlocked.Exchange(ref cachedAnemometerData, anemoData);
            }
            return cachedAnemometerData;
        }

        #endregion Anemometer

        #region Inclinometer and Gps

        public string InclinometerFileFormat
        {
            get { ThrowIfDisposed(); return inclinometerFileFormat; }
            private set {
                ThrowIfDisposed();
                SetFileFormat(ref inclinometerFileFormat, value);
            }
        }
        public string GpsFileFormat
        {
            get { ThrowIfDisposed(); return gpsFileFormat; }
            private set {
                ThrowIfDisposed();
                SetFileFormat(ref gpsFileFormat, value);
            }
        }

        public TimeSpan InclinometerUtcOffset
        {
            get { ThrowIfDisposed(); return inclinometerUtcOffset; }
        }

        /// <param name="extractionDirPath">Directory path into which the inclinometer files will be stored.</param>
        public void GetRawInclinometerOrGpsFiles(IPlatformStorage extractionStorage, IStoragePath extractionDirPath)
        {
            ExtractRawMeasurementFiles(RawInclinometerDirectory, extractionStorage, extractionDirPath);
        }

        /// <summary>
        /// Deletes both parsed files at once, so the inclinometer and GPS data never get out of
        /// step.
        /// </summary>
        private void OnInclinometerOrGpsDataChanged()
        {
            Interlocked.Exchange(ref cachedInclinometerAndGpsData, null);
            fileSystem.Delete(ParsedInclinometerFileName);
            fileSystem.Delete(ParsedGpsFileName);
        }

        /// <summary>
        /// Both files are parsed before their errors are checked, and errors in either file fail
        /// the whole pair.
        /// </summary>
        private Tuple<InclinometerData[], GpsCoordinate[]> LoadInclinometerAndGpsData()
        {
            var incloData = ParsedInclinometerFileParser.ParseFile(ParsedInclinometerFileName.Name,
                                                                          fileSystem.ReadFile(ParsedInclinometerFileName),
                                                                          InclinometerUtcOffset,
                                                                        out ParsingErrorCollection parsingErrs);
            var gpsData = ParsedGpsFileParser.ParseFile(ParsedGpsFileName.Name,
                                                               fileSystem.ReadFile(ParsedGpsFileName),
                                                               TimeSpan.Zero, // GPS datasets doesn't include UTC offset info delivered by the inclionometer
                                                             out ParsingErrorCollection gpsParsingErrs);

            if (parsingErrs?.HasErrors == true ||
                gpsParsingErrs?.HasErrors == true) { throw new FormatException("Parsing errors occurred!").StoreFileLine(); }

            return Tuple.Create(incloData, gpsData);
        }

        /// <summary>
        /// When a format is unset, the result is a tuple holding two nulls rather than a null
        /// tuple, so callers such as SaveTo can read Item1 directly.
        /// </summary>
        public Tuple<InclinometerData[], GpsCoordinate[]> GetInclinometerAndGpsData()
        {
            ThrowIfDisposed();

            if (InclinometerFileFormat.IsInvalidFileFormat() || GpsFileFormat.IsInvalidFileFormat()) {
                return Tuple.Create<InclinometerData[], GpsCoordinate[]>(null, null);
            }

            if (cachedInclinometerAndGpsData.NullReference()) {
                Tuple<InclinometerData[], GpsCoordinate[]> incloAndGpsData;
                // Both parsed files must exist; if only one does, the method throws instead of
                // loading half the data.
                if (fileSystem.Exists(ParsedInclinometerFileName) && fileSystem.Exists(ParsedGpsFileName)) {
                    incloAndGpsData = LoadInclinometerAndGpsData();
                } else {
                    throw new FormatException("Parsed inclinometer or gps data missing!").StoreFileLine();
                }

                Interlocked.Exchange(ref cachedInclinometerAndGpsData, incloAndGpsData);
            }
            return cachedInclinometerAndGpsData;
        }

        #endregion Inclinometer + Gps

        /// <summary>
        /// Writes through ref straight into the field that was passed. Going from unset to set or
        /// from set to unset stores the new value and raises HasChanged. If both are unset, nothing
        /// happens. If both are set, values that FileFormatNameComparer calls equal leave the field
        /// and HasChanged untouched, and different values throw. For example, null then "A" stores
        /// "A", while "A" then "B" throws.
        /// </summary>
        private void SetFileFormat(ref string currentFileFormat, string newFileFormat)
        {
            bool currFileFormatIsNotSet = currentFileFormat.IsInvalidFileFormat();
            bool newFileFormatIsNotSet = newFileFormat.IsInvalidFileFormat();

            if ((currFileFormatIsNotSet && !newFileFormatIsNotSet) ||
                (!currFileFormatIsNotSet && newFileFormatIsNotSet)) {
                currentFileFormat = newFileFormat;
                HasChanged = true;
            } else if (!ParserFactory.FileFormatNameComparer.Equals(currentFileFormat, newFileFormat)) {
                throw new ArgumentException("All data files (from the same data source) need to have the same file format!")
                                            .Store(nameof(currentFileFormat), currentFileFormat)
                                            .Store(nameof(newFileFormat), newFileFormat);
            }
        }

        #region Misc. settings

        /// <summary>
        /// An Unspecified kind is rejected because it cannot be converted to UTC reliably. The
        /// value is converted to UTC and truncated to seconds before the comparison, so 12:00:05.9
        /// UTC stored over 12:00:05 UTC counts as no change.
        /// </summary>
        public DateTime CreationDate
        {
            get { ThrowIfDisposed(); return creationDate; }
            private set {
                ThrowIfDisposed();
                if (value.Kind == DateTimeKind.Unspecified) {
                    throw new ArgumentException("Unspecified DateTime is not supported!").StoreFileLine();
                }
                value = ISO8601Converter.SecondsPrecision.Truncate(value.ToUniversalTime());
                if (creationDate != value) {
                    creationDate = value;
                    HasChanged = true;
                }
            }
        }

        /// <summary>
        /// The value is trimmed before the comparison, so "  oak " is stored as "oak", and setting
        /// "oak" again does not mark a change. Null stays null, and the ordinal comparison means a
        /// change of case counts as a change.
        /// </summary>
        public string TreeLocation
        {
            get { ThrowIfDisposed(); return treeLocation; }
            set {
                ThrowIfDisposed();
                value = value?.Trim();
                if (!string.Equals(treeLocation, value, StringComparison.Ordinal)) {
                    treeLocation = value;
                    HasChanged = true;
                }
            }
        }

        /// <summary>
        /// Only finite values above zero are accepted; NaN, both infinities, zero and negatives
        /// throw. Equality is exact float comparison.
        /// </summary>
        public float ReferenceWindSpeedInKmh
        {
            get { ThrowIfDisposed(); return referenceWindSpeedInKmh; }
            set {
                ThrowIfDisposed();
                if (float.IsNaN(value) || float.IsInfinity(value) || value <= 0) {
                    throw new ArgumentOutOfRangeException().Store(nameof(value), value);
                }
                if (referenceWindSpeedInKmh != value) {
                    referenceWindSpeedInKmh = value;
                    HasChanged = true;
                }
            }
        }

#pragma warning disable CS0618 // Type or member is obsolete
        /// <summary>
        /// Stored at millisecond precision, so setting 1.5 ms stores 1 ms, and setting that same 1
        /// ms again does not raise HasChanged.
        /// </summary>
        public TimeSpan StatisticalWindowLength
        {
            get { ThrowIfDisposed(); return windowLength; }
            set {
                ThrowIfDisposed();
                // Zero and negative windows are rejected after truncation, so a positive value below
                // one millisecond, which truncates to zero, is rejected too.
                if (ISO8601Converter.MillisecondsPrecision.Truncate(value) <= TimeSpan.Zero) {
                    throw new ArgumentOutOfRangeException().Store(nameof(value), value);
                }
                value = ISO8601Converter.MillisecondsPrecision.Truncate(value);
                if (windowLength != value) {
                    windowLength = value;
                    HasChanged = true;
                }
            }
        }
#pragma warning restore CS0618 // Type or member is obsolete

        /// <summary>
        /// As with the window length, 2.0004 s is stored as 2.000 s, and a value that truncates to
        /// the current one leaves HasChanged unchanged.
        /// </summary>
        public TimeSpan MaxMergeError
        {
            get { ThrowIfDisposed(); return maxMergeError; }
            set {
                ThrowIfDisposed();
                if (ISO8601Converter.MillisecondsPrecision.Truncate(value) <= TimeSpan.Zero) {
                    throw new ArgumentOutOfRangeException().Store(nameof(value), value);
                }
                // Same rule as the window length. A positive value under 1 ms truncates to zero
                // and is rejected by the check.
                value = ISO8601Converter.MillisecondsPrecision.Truncate(value);
                if (maxMergeError != value) {
                    maxMergeError = value;
                    HasChanged = true;
                }
            }
        }

        #endregion

        #region DisposableObject

        /// <summary>
        /// The file system is released only on explicit disposal, not on finalization, and the base
        /// call comes last.
        /// </summary>
        protected override void OnDispose(bool disposing)
        {
            if (disposing) {
                ReleaseFiles();
            }

            base.OnDispose(disposing);
        }

        #endregion
    }
}
