/*
 * Manages the project's optional inclinometer data and, when parsing, the GPS and elastometer data
 * detected in the same extracted folder. AddRawData validates and imports files as the anemometer
 * component does, then truncates the offset to whole minutes. ReParseRawData detects content and
 * parses inclinometer data with the stored format and offset. It adds GPS through
 * GpsComponent.ParseData and elastometer data through ElastometerComponent when present, merges
 * all parse errors into one collection, and caches everything as one atomically swapped tuple.
 * ClearCachedRawData runs on load and import so later parses see the new settings.
 */
using System;
using System.Globalization;
using System.IO;
using Zennorio.Core;
using Zennorio.DDAR.DataTypes;
using static Zennorio.DDAR.PakFile;
using Newtonsoft.Json.Linq;
using CalvoRa.Model.Common.FileFormats;
using System.Threading;
using static CalvoRa.Model.Common.FileFormats.DdarParser;

namespace CalvoRa.Model.Common.Project
{
    public class InclinometerComponent : ProjectComponentBase
    {
        internal InclinometerComponent(RalriVioProject project) : base(project, "inclinometer")
        {
        }

        public override bool CanSave => HasRawData;

        protected internal override bool IsRequiredComponent => false;

        protected internal override void OnNew()
        {
            rawFileFormat = null;
            utcOffset = TimeSpan.Zero;
            Interlocked.Exchange(ref cachedData, null);
        }

        protected internal override JObject OnSave(out int formatVersion)
        {
            formatVersion = FormatVersion;
            // Keys and pattern come from shared constants, so OnSave and OnLoad cannot drift
            // apart.
            var json = new JObject(
                new JProperty(RawFileFormatKey, rawFileFormat),
                new JProperty(UtcOffsetKey, utcOffset.ToString(UtcOffsetFormat, CultureInfo.InvariantCulture))
            );
            return json;
        }

        protected internal override void OnLoad(JObject json, int versionFound)
        {
            if (versionFound != FormatVersion)
                throw new FormatException(string.Format("Unexpected format! (expected: {0}; found: {1})",
                    FormatVersion, versionFound));
            rawFileFormat = (string)json[RawFileFormatKey];
            utcOffset = TimeSpan.ParseExact((string)json[UtcOffsetKey], UtcOffsetFormat, CultureInfo.InvariantCulture);
            // Dropping the cache makes the next ReParseRawData use the loaded format and offset.
            ClearCachedRawData();
        }

        internal const string RawFileFormatKey = @"rawFileFormat";
        internal const string UtcOffsetKey = @"utcOffset";
        internal const string UtcOffsetFormat = @"hh\:mm";
        private const int FormatVersion = 1;

        private string rawFileFormat;

        /// <summary>
        /// Items in order: inclinometer data, elastometer data (null when not parsed), GPS data,
        /// merged errors, pak entry statistics, and the detected inclinometer format name and pak
        /// entry kind.
        /// </summary>
        private Tuple<InclinometerData[], ElastometerData[], GpsCoordinate[], ParsingErrorCollection, EntryStats, string, ParsedDataKind?> cachedData;

        /// <summary>
        /// Truncates to a multiple of ticks, e.g. 90m30s with TicksPerMinute gives 90m. Negative
        /// values throw, and a ticks of zero makes the modulo throw DivideByZeroException.
        /// </summary>
        internal static TimeSpan DiscardPrecision(TimeSpan value, long ticks)
        {
            if (value < TimeSpan.Zero) throw new ArgumentOutOfRangeException();
            return TimeSpan.FromTicks(value.Ticks - (value.Ticks % ticks));
        }

        private TimeSpan utcOffset = TimeSpan.Zero;

        public string RawFileFormat => rawFileFormat;

        public TimeSpan UtcOffset => utcOffset;

        public void AddRawData(string fileOrDirectoryPath, string rawFileFormat, TimeSpan utcOffset)
        {
            if (ParserFactory.IsInvalidFileFormat(rawFileFormat))
                throw new ArgumentException("Invalid raw file format name! (" + rawFileFormat + ")");

            if (utcOffset.Ticks % TimeSpan.TicksPerMinute != 0)
                throw new ArgumentException("The UTC offset may not have sub-minute precision!");
            if (utcOffset < TimeSpan.Zero || utcOffset > TimeSpan.FromDays(1))
                throw new ArgumentException("The UTC offset may not be negative or larger than a day!");
            if (HasRawData)
                throw new InvalidOperationException("You must clear previous data first!");

            AddRawData(fileOrDirectoryPath);

            foreach (var metaPath in DirectoryContentDetector.GetPakMetaFilePaths(fileOrDirectoryPath))
                AddRawData(metaPath);

            if (HasRawData)
            {
                this.rawFileFormat = rawFileFormat;
                // The sub-minute check above already guarantees whole minutes, so the truncation
                // returns the value unchanged here.
                this.utcOffset = DiscardPrecision(utcOffset, TimeSpan.TicksPerMinute);
                ClearCachedRawData();
                MarkAsChanged();
            }
        }

        public (InclinometerData[], ElastometerData[], GpsCoordinate[]) ReParseRawData(
            out ParsingErrorCollection parsingErrors, out EntryStats entryStats, out bool isCached,
            out string inclinometerParserFormat, out ParsedDataKind? inclinometerPakEntryKind)
        {
            var cached = Interlocked.CompareExchange(ref cachedData, null, null);
            // Only a non-empty inclinometer array is a hit; the GPS and elastometer items are
            // returned as cached, even when null.
            if (cached?.Item1?.Length > 0)
            {
                parsingErrors = cached.Item4;
                entryStats = cached.Item5;
                isCached = true;
                inclinometerParserFormat = cached.Item6;
                inclinometerPakEntryKind = cached.Item7;
                return (cached.Item1, cached.Item2, cached.Item3);
            }

            isCached = false;
            var dirContents =
                DirectoryContentDetector.DetectInclinometer(ExtractedRawFilesDirPath);
            DirectoryContentDetector.ContentInfo info =
                dirContents.Get(DirectoryContentDetector.ContentType.Inclinometer);
            // The detected format and kind are reported and cached, although the parse below uses
            // the stored RawFileFormat.
            inclinometerParserFormat = info.FileFormatName;
            inclinometerPakEntryKind = info.PakEntryKind;
            info.GetStorage(out var storage, out var path);

            var data = ParseData(storage, path, RawFileFormat, UtcOffset,
                out var inclinoParsingErrors, out entryStats);

            GpsCoordinate[] gpsData = null;
            ParsingErrorCollection gpsParsingErrors = null;
            // GPS is optional: without detected GPS content, gpsData and its errors stay null.
            if (dirContents.TryGet(DirectoryContentDetector.ContentType.GPS, out info))
            {
                info.GetStorage(out storage, out path);
                gpsData = GpsComponent.ParseData(storage, path, info.FileFormatName, out gpsParsingErrors);
            }

            // A fresh collection is built on each parse, and later cached hits return this same
            // instance.
            var mergedErrors = new ParsingErrorCollection();
            parsingErrors = mergedErrors;
            // Inclinometer errors are always added; GPS errors only when GPS was parsed.
            mergedErrors.Add(inclinoParsingErrors);
            if (gpsParsingErrors != null) mergedErrors.Add(gpsParsingErrors);

            var elastoComp = Project.Elastometer;
            // Elastometer data is parsed only if that component can save and detection found
            // elastometer content. Otherwise the result is cached with null elastometer data.
            if (!elastoComp.CanSave || !dirContents.TryGet(DirectoryContentDetector.ContentType.Elastometer, out info))
            {
                Interlocked.Exchange(ref cachedData, Tuple.Create(data, (ElastometerData[])null, gpsData, mergedErrors, entryStats, inclinometerParserFormat, inclinometerPakEntryKind));
                return (data, null, gpsData);
            }

            info.GetStorage(out storage, out path);
            // C1, C2 and the format are read from the elastometer component at parse time. A
            // cached result is not refreshed when they change there until ClearCachedRawData runs.
            var elastoData =
                ElastometerComponent.ParseCombinedInclinometerElastometerData(storage, path, out var elastoParsingErrors,
                    elastoComp.C1, elastoComp.C2, elastoComp.RawFileFormat);

            mergedErrors.Add(elastoParsingErrors);

            Interlocked.Exchange(ref cachedData, Tuple.Create(data, elastoData, gpsData, mergedErrors, entryStats, inclinometerParserFormat, inclinometerPakEntryKind));
            return (data, elastoData, gpsData);
        }

        /// <summary>
        /// Public so other code can force a re-parse; OnLoad and AddRawData also call it.
        /// </summary>
        public void ClearCachedRawData()
        {
            Interlocked.Exchange(ref cachedData, null);
        }

        private static InclinometerData[] ParseData(IPlatformStorage storage, IStoragePath directoryPath,
            string rawFileFormat, TimeSpan utcOffset, out ParsingErrorCollection parsingErrors, out EntryStats entryStats)
        {
            if (directoryPath == null || !directoryPath.IsDirectory)
                throw new ArgumentException("Invalid directory!");

            // An unusable format name yields null data, errors and stats.
            if (ParserFactory.IsInvalidFileFormat(rawFileFormat))
            {
                parsingErrors = null;
                entryStats = null;
                return null;
            }

            var parser = ParserFactory.GetInclinometerParser(rawFileFormat);
            var output = parser.ParseDirectory(storage, directoryPath, utcOffset, out parsingErrors);
            // Statistics come only from parsers implementing IParserBase; for any other parser
            // entryStats is null.
            entryStats = (parser as IParserBase)?.PakEntryStatistics;

            return output;
        }
    }
}
