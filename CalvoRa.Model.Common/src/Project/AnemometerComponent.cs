/*
 * Manages a project's optional anemometer data. AddRawData validates a format name and UTC offset,
 * then copies the given file or directory, plus any pak meta files, into the component's extracted
 * raw-data folder. It records the format and offset only if files actually landed there.
 * ReParseRawData later detects the anemometer content in that folder and parses it with the stored
 * offset. It caches the data array, errors and entry statistics as one tuple swapped atomically.
 * OnSave and OnLoad round-trip format and offset as JSON version 1, and OnNew, OnLoad and
 * AddRawData drop the cache so an older parse is not returned.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using Zennorio.Core;
using static Zennorio.DDAR.PakFile;
using Newtonsoft.Json.Linq;
using CalvoRa.Model.Common.FileFormats;
using System.Threading;

namespace CalvoRa.Model.Common.Project
{
    public class AnemometerComponent : ProjectComponentBase
    {
        internal AnemometerComponent(RalriVioProject project) : base(project, "anemometer")
        {
        }

        /// <summary>
        /// Saving is possible only once files exist under the raw-data folder, which HasRawData
        /// checks recursively.
        /// </summary>
        public override bool CanSave => HasRawData;

        protected internal override bool IsRequiredComponent => false;

        protected internal override void OnNew()
        {
            rawFileFormat = null;
            utcOffset = TimeSpan.Zero;
            // Atomic swap, matching the lock-free read in ReParseRawData.
            Interlocked.Exchange(ref cachedData, null);
        }

        protected internal override JObject OnSave(out int formatVersion)
        {
            formatVersion = FormatVersion;
            // The offset is stored as hours and minutes only, e.g. 5h30m becomes "05:30".
            // AddRawData already rejects sub-minute values, so nothing finer is lost.
            var json = new JObject(
                new JProperty("rawFileFormat", rawFileFormat),
                new JProperty("utcOffset", utcOffset.ToString(@"hh\:mm", CultureInfo.InvariantCulture))
            );
            return json;
        }

        protected internal override void OnLoad(JObject json, int versionFound)
        {
            // Any other version is rejected rather than migrated.
            if (versionFound != FormatVersion)
                throw new FormatException(string.Format("Unexpected format! (expected: {0}; found: {1})",
                    FormatVersion, versionFound));
            rawFileFormat = (string)json["rawFileFormat"];
            // Uses the same invariant hh:mm pattern OnSave writes, so a saved "05:30" reads back
            // as 5h30m.
            utcOffset = TimeSpan.ParseExact((string)json["utcOffset"], @"hh\:mm", CultureInfo.InvariantCulture);
            cachedData = null;
        }

        private const int FormatVersion = 1;

        private string rawFileFormat;

        /// <summary>
        /// Parse result, errors and pak entry statistics are kept together so one atomic swap
        /// replaces them as a unit; null means nothing is cached.
        /// </summary>
        private Tuple<AnemometerData[], ParsingErrorCollection, EntryStats> cachedData;

        private TimeSpan utcOffset = TimeSpan.Zero;

        /// <summary>
        /// Re-exposes the base class's protected internal path publicly under the same name.
        /// </summary>
        public new string ExtractedRawFilesDirPath => base.ExtractedRawFilesDirPath;

        public string RawFileFormat => rawFileFormat;

        public TimeSpan UtcOffset => utcOffset;

        public void AddRawData(string fileOrDirectoryPath, string rawFileFormat, TimeSpan utcOffset)
        {
            // All checks run before any file is copied, so a rejected call leaves the folder as it
            // was.
            if (ParserFactory.IsInvalidFileFormat(rawFileFormat))
                throw new ArgumentException("Invalid raw file format name! (" + rawFileFormat + ")");

            // Example: 2h15m30s leaves 30 seconds of ticks after the modulo by TicksPerMinute and
            // is rejected; 2h15m passes.
            if (utcOffset.Ticks % TimeSpan.TicksPerMinute != 0)
                throw new ArgumentException("The UTC offset may not have sub-minute precision!");
            // The allowed range is 0 to 1 day inclusive.
            if (utcOffset < TimeSpan.Zero || utcOffset > TimeSpan.FromDays(1))
                throw new ArgumentException("The UTC offset may not be negative or larger than a day!");
            // A new import is never merged with an earlier one; Clear must run first.
            if (HasRawData)
                throw new InvalidOperationException("You must clear previous data first!");

            // The base AddRawData copies a file or merges a directory into the raw-data folder,
            // and throws for a path that is neither.
            AddRawData(fileOrDirectoryPath);

            foreach (var metaPath in DirectoryContentDetector.GetPakMetaFilePaths(fileOrDirectoryPath))
                AddRawData(metaPath);

            // An import that copied no files leaves the format, offset and cache untouched.
            if (HasRawData)
            {
                this.rawFileFormat = rawFileFormat;
                this.utcOffset = utcOffset;
                this.cachedData = null;
                MarkAsChanged();
            }
        }

        public AnemometerData[] ReParseRawData(out ParsingErrorCollection parsingErrors, out EntryStats entryStats, out bool isCached)
        {
            // CompareExchange with null as both value and comparand is an atomic read. It writes
            // null only over null, so it just returns the current tuple.
            var cached = Interlocked.CompareExchange(ref cachedData, null, null);
            // Only a non-empty data array counts as a hit; a cached null or empty result is parsed
            // again on every call.
            if (cached?.Item1?.Length > 0)
            {
                parsingErrors = cached.Item2;
                entryStats = cached.Item3;
                isCached = true;
                return cached.Item1;
            }

            isCached = false;
            // Detection gets a CSV format name only for the mechanical format; any other selection
            // passes null.
            string csvFormatName = GetExpectedCsvFormatName(RawFileFormat);
            DirectoryContentDetector.ContentInfoCollection contentInfo =
                DirectoryContentDetector.DetectAnemometer(ExtractedRawFilesDirPath, csvFormatName);
            DirectoryContentDetector.ContentInfo info =
                contentInfo.Get(DirectoryContentDetector.ContentType.Anemometer);
            info.GetStorage(out var storage, out var path);
            // Parsing uses the format name found by detection, not RawFileFormat, together with
            // the stored UtcOffset.
            var data = ParseData(storage, path, info.FileFormatName, UtcOffset, out var parsingErrors2,
                out entryStats);
            // Written after parsing, so two callers that both miss the cache each parse, and the
            // last write wins.
            Interlocked.Exchange(ref cachedData, Tuple.Create(data, parsingErrors2, entryStats));
            parsingErrors = parsingErrors2;
            return data;
        }

        private static AnemometerData[] ParseData(IPlatformStorage storage, IStoragePath directoryPath,
            string rawFileFormat, TimeSpan utcOffset, out ParsingErrorCollection parsingErrors, out EntryStats entryStats)
        {
            // Bad paths throw, while an unusable format name returns null for data, errors and
            // stats.
            if (directoryPath is null) throw new ArgumentNullException(nameof(directoryPath));
            if (!directoryPath.IsDirectory)
                throw new ArgumentException("Invalid path!");

            if (ParserFactory.IsInvalidFileFormat(rawFileFormat))
            {
                parsingErrors = null;
                entryStats = null;
                return null;
            }

            var parser = ParserFactory.GetAnemometerParser(rawFileFormat);
            var output = parser.ParseDirectory(storage, directoryPath, utcOffset, out parsingErrors);
            // make sure mechanical anemometer data are in the correct time order
            if (ParserFactory.FileFormatNameComparer.Equals(rawFileFormat, MechanicalAnemometerParser.FormatName))
            {
                // OrderBy is a stable sort, so entries with equal timestamps keep the parser's
                // order.
                output = output.OrderBy(d => d.Timestamp).ToArray();
            }
            // Statistics come only from parsers implementing IParserBase; for any other parser
            // entryStats is null.
            entryStats = (parser as Common.FileFormats.DdarParser.IParserBase)?.PakEntryStatistics;
            return output;
        }

        public static string GetExpectedCsvFormatName(string selectedFileFormat)
        {
            // Matching uses the factory's file-format comparer rather than plain ordinal equality.
            bool parseMechanical =
                ParserFactory.FileFormatNameComparer.Equals(selectedFileFormat, MechanicalAnemometerParser.FormatName);
            string csvFormatName = parseMechanical ? selectedFileFormat : null;
            return csvFormatName;
        }
    }
}
