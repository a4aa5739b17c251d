/*
 * Reads a recorder's .pak file through the PakFile API, either to report which sensor kinds it
 * holds or to turn its entries into anemometer readings or GPS coordinates. The two static Detect
 * methods walk the raw entries themselves and skip any entry that carries an error. Each parser
 * subclass of ParserBase supplies only an OnPakFound conversion. The shared ParseDirectory finds
 * the .pak file, removes invalid entries, quantizes the rest, calls OnPakFound and then stores the
 * file's entry statistics. Every scan in the file stops at the first low-voltage status entry.
 * NativeDirectoryPathProvider gives ParseDirectory a real folder path, copying storage contents
 * into a temporary folder when needed and deleting that folder on disposal.
 */
using Zennorio.Core;
using Zennorio.DDAR;
using Zennorio.DDAR.DataTypes;
using Zennorio.DDAR.PakFormat;
using Mechanical3.Core;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace CalvoRa.Model.Common.FileFormats
{
        /// <summary>
        /// Groups the detection helpers and the nested parsers; each parser's static FormatName is
        /// the same string it hands to ParserBase as FileFormatName.
        /// </summary>
        public static class DdarParser
        {
                /// <summary>
                /// Scans the file without stopping at the first match, so each out value ends up as
                /// the kind of the last matching entry before any low-voltage status. For example,
                /// a ClinometerL2 entry followed later by a ClinometerL3 entry yields ClinometerL3.
                /// A value stays null when no matching entry appears.
                /// </summary>
                public static void DetectInclinometer(string pakFilePath, [NullableRef] out ParsedDataKind? inclinometerKind, [NullableRef] out ParsedDataKind? elastometerKind)
                {
                        // Both outs are assigned before the loop because the early return on low
                        // voltage, and a file with no matching entry, must still leave them set.
                        inclinometerKind = null;
                        elastometerKind = null;

                        var pakFile = PakFile.LoadFrom(pakFilePath);

                        // Uses the same GetEntries arguments as DetectAnemometer and
                        // ParserBase.ParseDirectory, so detection and parsing read the entries
                        // with the same timestamp settings.
                        foreach (var entry in pakFile.GetEntries(zeroSecsOutsideRange: true, PakFile.TimestampSource.FileWithFallback))
                        {
                                // Entries whose parse failed are skipped, so ParsedEntry.Value is
                                // read only on entries reporting EntryError.None.
                                if (entry.Error != EntryError.None)
                                        continue;
                                var parsedEntry = entry.ParsedEntry.Value;

                                switch (parsedEntry.Kind)
                                {
                                        case ParsedDataKind.FA4Inclinometer:
                                        case ParsedDataKind.ClinometerLKU:
                                        case ParsedDataKind.ClinometerL2:
                                        case ParsedDataKind.ClinometerL3:
                                                {
                                                        inclinometerKind = parsedEntry.Kind;
                                                        break;
                                                }
                                        case ParsedDataKind.NewceveL1:
                                        case ParsedDataKind.NewceveL2:
                                                {
                                                        elastometerKind = parsedEntry.Kind;
                                                        break;
                                                }
                                        // ClinometerL3Inc counts as an elastometer only when its
                                        // frame's FrameType12bit is 0; any other value leaves both
                                        // outputs unchanged.
                                        case ParsedDataKind.ClinometerL3Inc:
                                                {
                                                        if (parsedEntry.GenericFrame.FrameType12bit == 0)
                                                                elastometerKind = parsedEntry.Kind;
                                                        break;
                                                }
                                        case ParsedDataKind.Status:
                                                {
                                                        // A low-voltage battery status ends the scan, and
                                                        // any kinds already written to the outs are kept.
                                                        if (parsedEntry.BAT.IsLowVoltage)
                                                                return; //end of recording, stop parsing
                                                        break;
                                                }
                                }
                        }
                }


                /// <summary>
                /// Unlike DetectInclinometer, this returns the kind of the first matching entry, so
                /// a file holding both NewceveDS2 and Tx20 entries reports whichever comes first.
                /// It returns null if no match appears before a low-voltage status or before the
                /// entries run out.
                /// </summary>
                public static ParsedDataKind? DetectAnemometer(string pakFilePath)
                {
                        var pakFile = PakFile.LoadFrom(pakFilePath);
                        foreach (var entry in pakFile.GetEntries(zeroSecsOutsideRange: true, PakFile.TimestampSource.FileWithFallback))
                        {
                                if (entry.Error != EntryError.None)
                                        continue;
                                var parsedEntry = entry.ParsedEntry.Value;

                                switch (parsedEntry.Kind)
                                {
                                        case ParsedDataKind.NewceveLCJ:
                                        case ParsedDataKind.NewceveDS2:
                                        case ParsedDataKind.NewceveANTC:
                                        case ParsedDataKind.Tx20:
                                                {
                                                        //we found the relevant data
                                                        return parsedEntry.Kind;
                                                }
                                        case ParsedDataKind.Status:
                                                {
                                                        if (parsedEntry.BAT.IsLowVoltage)
                                                                return null; //end of recording, stop parsing
                                                        break;
                                                }
                                }
                        }
                        // Reached only when the entries ran out without a match or a low-voltage
                        // status.
                        return null;
                }

                /// <summary>
                /// Lets callers read the statistics of the last parsed .pak file without knowing
                /// the parser's generic type argument.
                /// </summary>
                public interface IParserBase
                {
                        PakFile.EntryStats PakEntryStatistics { get; }
                }

                /// <summary>
                /// Shared pipeline for the .pak formats. ParseDirectory locates and cleans the
                /// entries, and the subclass's OnPakFound turns them into T values.
                /// </summary>
                public abstract class ParserBase<T> : MultiFileParserBase<T>, IParserBase
                {
                        /// <summary>
                        /// Receives only entries that have passed RemoveInvalidEntries and
                        /// QuantizeEntries. pakFilePath may point into a temporary copy that is
                        /// deleted as soon as ParseDirectory returns, so it must not be kept for
                        /// later use.
                        /// </summary>
                        protected abstract T[] OnPakFound(IEnumerable<ParsedEntryData> entries, ParsingErrorCollection parsingErrors, string pakFilePath);

                        /// <summary>
                        /// A null, empty or whitespace-only name throws ArgumentException, because
                        /// the name becomes FileFormatName.
                        /// </summary>
                        protected ParserBase(string formatName)
                        {
                                if (string.IsNullOrWhiteSpace(formatName))
                                        throw new ArgumentException();
                                FileFormatName = formatName;
                        }

                        public override string FileFormatName { get; }
                        public override bool FormatUsesLocalTime => false;
                        public override string FileDialogFilter => null;

                        /// <summary>
                        /// Unlike the base method, this overload only accepts directories. No files are supported.
                        /// </summary>
                        public override T[] ParseDirectory(IPlatformStorage storage, IStoragePath directoryPath, TimeSpan utcOffset, out ParsingErrorCollection parsingErrors)
                        {
                                // Both arguments are checked before NativeDirectoryPathProvider is
                                // created, so a null input never produces a temporary folder.
                                if (storage == null)
                                        throw new ArgumentNullException(nameof(storage)).StoreFileLine();
                                if (directoryPath.NullReference())
                                        throw new ArgumentNullException(nameof(directoryPath)).StoreFileLine();

                                // Leaving this using block deletes any temporary copy, which is
                                // why OnPakFound and the statistics read both run inside it while
                                // the file still exists.
                                using (var nativeProvider = new NativeDirectoryPathProvider(storage, directoryPath))
                                {

                                        // Only the top folder is searched, and only one .pak file
                                        // is used. Directory.GetFiles does not guarantee an order,
                                        // so if several .pak files are present, the one parsed is
                                        // simply the first returned.
                                        var pakFilePath = Directory.GetFiles(nativeProvider.NativeDirectoryPath, "*.pak", SearchOption.TopDirectoryOnly).FirstOrDefault();
                                        if (string.IsNullOrEmpty(pakFilePath))
                                        { //no pak file found, shortcut
                                                // On this shortcut parsingErrors is null rather than
                                                // an empty collection, and PakEntryStatistics keeps
                                                // whatever value it held before.
                                                parsingErrors = null;
                                                return new T[0];
                                        }
                                        // The collection is created empty and handed to
                                        // OnPakFound, which may add to it; the same instance is
                                        // returned through the out parameter.
                                        parsingErrors = new ParsingErrorCollection();
                                        var pakFile = Zennorio.DDAR.PakFile.LoadFrom(pakFilePath);
                                        var entries = pakFile.GetEntries(zeroSecsOutsideRange: true, PakFile.TimestampSource.FileWithFallback);
                                        // outliers might be the result of disturbed serial communication,
                                        // which has only angle data but no speed.
                                        var withoutOutliers = PakFile.RemoveInvalidEntries(entries);
                                        var cleanData = PakFile.QuantizeEntries(withoutOutliers);
                                        var pakData = cleanData.Select(e => e.ParsedEntry.Value);

                                        // Subclasses see only parsed payloads, never the raw entry
                                        // wrappers or their error codes.
                                        T[] result = OnPakFound(pakData, parsingErrors, pakFilePath);

                                        // Read after OnPakFound has consumed the entries, and
                                        // replaces the statistics of any earlier call on this
                                        // parser.
                                        this.PakEntryStatistics = pakFile.EntryStatistics;
                                        int dummyCountError = PakEntryStatistics.NumErrors;

                                        return result;
                                }
                        }

                        /// <summary>
                        /// Holds the statistics of the most recent parse that found a .pak file; it
                        /// keeps its default until such a parse happens.
                        /// </summary>
                        public PakFile.EntryStats PakEntryStatistics { get; private set; }
                }


                /// <summary>
                /// Turns NewceveLCJ entries into AnemometerData, with the direction normalized into
                /// the 0–360 range and rounded to whole degrees.
                /// </summary>
                public class LCJ : ParserBase<AnemometerData>
                {
                        public static string FormatName => "LCJ";

                        public LCJ() : base(FormatName)
                        { }

                        protected override AnemometerData[] OnPakFound(IEnumerable<ParsedEntryData> entries, ParsingErrorCollection parsingErrors, string pakFilePath)
                        {
                                var result = new List<AnemometerData>();
                                // Set by a low-voltage status and checked at the top of the next
                                // iteration, so the status entry itself is processed and nothing
                                // after it is.
                                bool isLastSample = false;
                                foreach (var parsedEntry in entries)
                                {
                                        var entry = parsedEntry;
                                        if (isLastSample)
                                                break; //don't actually need any more entries
                                        switch (entry.Kind)
                                        {
                                                case ParsedDataKind.NewceveLCJ:
                                                        // Example: an angle of -45.4 normalizes to 314.6,
                                                        // which rounds to 315 before the cast to ushort. The
                                                        // speed is passed through unchanged in km/h.
                                                        var anemometer = new AnemometerData(entry.Timestamp, (ushort)Math.Round(FA4AnemometerParser.DegreeBetween0And360(entry.LCJ.AngleInDegrees)), entry.LCJ.SpeedInKmh, true);
                                                        result.Add(anemometer);
                                                        break;
                                                case ParsedDataKind.Status:
                                                        if (entry.BAT.IsLowVoltage)
                                                                isLastSample = true;
                                                        break;
                                        }
                                }
                                return result.ToArray();
                        }
                }

                /// <summary>
                /// Collects positions from GPS_POS and NMEA entries found in the .pak file.
                /// </summary>
                public class GPS : ParserBase<GpsCoordinate>
                {
                        public static string FormatName => "DDAR2 GPS";

                        public GPS() : base(FormatName)
                        { }

                        /// <param name="fileName">must not include parent directories.</param>
                        public bool IsCompatibleFileName(string fileName)
                                => string.Equals(Path.GetExtension(fileName), ".pak", StringComparison.OrdinalIgnoreCase);

                        /// <summary>
                        /// Points are returned in entry order and carry no timestamp. GPS_POS
                        /// entries always add a point, while NMEA entries add one only when they
                        /// contain a position.
                        /// </summary>
                        protected override GpsCoordinate[] OnPakFound(IEnumerable<ParsedEntryData> entries, ParsingErrorCollection parsingErrors, string pakFilePath)
                        {
                                var result = new List<GpsCoordinate>();

                                bool hasLowVoltage = false;
                                foreach (var entry in entries)
                                {
                                        if (hasLowVoltage)
                                                break; //don't need more entries

                                        switch (entry.Kind)
                                        {
                                                case ParsedDataKind.GPS_POS:
                                                        result.Add(new GpsCoordinate(entry.GPSPOS.Latitude, entry.GPSPOS.Longitude));
                                                        break;
                                                case ParsedDataKind.NMEA:
                                                        // NMEA entries without a position add nothing, so
                                                        // only entries that report one become points.
                                                        if (!entry.NMEA.HasPosition)
                                                                break;
                                                        result.Add(new GpsCoordinate(entry.NMEA.Latitude, entry.NMEA.Longitude));
                                                        break;
                                                // Same cutoff as the other parsers: entries after a
                                                // low-voltage status are ignored.
                                                case ParsedDataKind.Status:
                                                        if (entry.BAT.IsLowVoltage)
                                                                hasLowVoltage = true;
                                                        break;
                                        }
                                }
                                return result.ToArray();
                        }
                }


                /// <summary>
                /// Reads NewceveDS2 wind entries from the .pak file.
                /// </summary>
                public class DS2 : ParserBase<AnemometerData>
                {
                        public static string FormatName => "DS-2 (.PAK)";

                        public DS2() : base(FormatName)
                        { }


                        /// <summary>
                        /// Uses the same low-voltage cutoff as LCJ. Only NewceveDS2 entries produce
                        /// readings, using WindDirectionInDegrees and WindSpeedInKmh.
                        /// </summary>
                        protected override AnemometerData[] OnPakFound(IEnumerable<ParsedEntryData> entries, ParsingErrorCollection parsingErrors, string pakFilePath)
                        {
                                var result = new List<AnemometerData>();


                                bool hasLowVoltage = false;
                                foreach (var parsedEntry in entries)
                                {
                                        var entry = parsedEntry;
                                        if (hasLowVoltage)
                                                break; //don't need more entries

                                        switch (entry.Kind)
                                        {
                                                case ParsedDataKind.Status:
                                                        if (entry.BAT.IsLowVoltage)
                                                                hasLowVoltage = true;
                                                        break;
                                                case ParsedDataKind.NewceveDS2:
                                                        // The direction is normalized into 0–360 and rounded
                                                        // exactly as in LCJ, so -10.2 becomes 350.
                                                        var anemometer = new AnemometerData(entry.Timestamp, (ushort)Math.Round(FA4AnemometerParser.DegreeBetween0And360(entry.DS2.WindDirectionInDegrees)), entry.DS2.WindSpeedInKmh, true);
                                                        result.Add(anemometer);
                                                        break;
                                        }
                                }

                                return result.ToArray();
                        }
                }


                /// <summary>
                /// Converts NewceveANTC frames, fills in missing directions, and then zeroes sudden
                /// speed spikes in a second pass over the collected readings.
                /// </summary>
                public class ANT : ParserBase<AnemometerData>
                {
                        public static string FormatName => "Nuova Ceva ANTC";

                        public ANT() : base(FormatName)
                        { }


                        protected override AnemometerData[] OnPakFound(IEnumerable<ParsedEntryData> entries, ParsingErrorCollection parsingErrors, string pakFilePath)
                        {
                                var result = new List<AnemometerData>();


                                bool hasLowVoltage = false;
                                // Holds the last frame added, after any direction substitution, so
                                // a run of invalid directions keeps repeating the last valid one.
                                AntcFrame? lastAnemometer = null;
                                foreach (var parsedEntry in entries)
                                {
                                        var entry = parsedEntry;
                                        if (hasLowVoltage)
                                                break; //don't need more entries

                                        switch (entry.Kind)
                                        {
                                                case ParsedDataKind.Status:
                                                        if (entry.BAT.IsLowVoltage)
                                                                hasLowVoltage = true;
                                                        break;
                                                case ParsedDataKind.NewceveANTC:
                                                        // Before any frame has been added, an invalid
                                                        // direction becomes 0, because lastAnemometer is
                                                        // still null.
                                                        var anemometer = entry.ANT;
                                                        //if the anemometer did not produce a valid direction,
                                                        //use the last known direction.
                                                        if (!anemometer.IsValidWindDirection)
                                                        { anemometer = anemometer.WithDirection(lastAnemometer?.WindDirectionInDegrees ?? 0); }

                                                        var windStation = new AnemometerData(entry.Timestamp, (ushort)Math.Round(FA4AnemometerParser.DegreeBetween0And360(anemometer.WindDirectionInDegrees)), anemometer.WindSpeedInKmh, true);
                                                        result.Add(windStation);
                                                        // Stored after substitution, so the next invalid
                                                        // frame inherits the already-filled direction.
                                                        lastAnemometer = anemometer;
                                                        break;
                                        }
                                }

                                //spike filter:
                                // - ANTC can produce a sudden spike from exactly zero to huge values.
                                // - a sample is zeroed if the speed jumps from zero or rises too steeply
                                //   compared to the previous sample.

                                int numAdjacentSpikes = 0;
                                // spikeReset records whether the previous sample was a spike. The
                                // first spike in a run does not increment numAdjacentSpikes, but
                                // each later one does, and zeroing happens only while the count is
                                // below 5. Traced through, spikes one to six of a run see counts
                                // 0, 0, 1, 2, 3, 4 and are zeroed; the seventh sees 5 and keeps
                                // its value.
                                bool spikeReset = false;

                                // Starts at 1 because each sample is compared with the one before
                                // it, so lists with fewer than two samples come back unchanged.
                                // Because result[i] is overwritten in place, a zeroed sample
                                // becomes the zero previous value for the next comparison.
                                for (int i = 1; i < result.Count; i++)
                                {
                                        // Divides by 3.6 to turn km/h into m/s. first holds the
                                        // current sample and second holds the previous one.
                                        double first = result[i].SpeedInKmh / 3.6;
                                        double second = result[i - 1].SpeedInKmh / 3.6;
                                        // A spike is a rise from exactly 0 to above 5 m/s (18
                                        // km/h), or a rise of at least 28 m/s (100.8 km/h). For
                                        // example, 0 then 36 km/h gives 0 and 10 m/s, so the
                                        // second sample is zeroed, while 20 then 40 km/h passes.
                                        // Since each zeroed sample makes the next comparison start
                                        // from 0, steady wind above 18 km/h that follows a zero is
                                        // zeroed for six samples before the seventh is kept.
                                        if ((second == 0 && first > 5) || first - second >= 28)
                                        {
                                                //slope too high. remove value.
                                                if (numAdjacentSpikes < 5)
                                                        result[i] = new AnemometerData(result[i].Timestamp, result[i].DirectionInDegrees, 0, true);

                                                //count consecutive spikes
                                                if (spikeReset)
                                                        numAdjacentSpikes++;
                                                spikeReset = true;
                                        }
                                        else
                                        {
                                                //slope OK. reset consecutive window.
                                                spikeReset = false;
                                                // Any sample that passes ends the run, so a later
                                                // spike starts counting from zero again.
                                                numAdjacentSpikes = 0;
                                        }
                                }

                                return result.ToArray();
                        }
                }


                /// <summary>
                /// Converts Tx20 entries and returns them after
                /// TX20AnemometerParser.GetMedianFilteredList, so the output is that filter's list
                /// rather than the raw readings.
                /// </summary>
                public class TX20_2023 : ParserBase<AnemometerData>
                {
                        public static string FormatName => "TX20_FPAK";

                        public TX20_2023() : base(FormatName)
                        { }


                        protected override AnemometerData[] OnPakFound(IEnumerable<ParsedEntryData> entries, ParsingErrorCollection parsingErrors, string pakFilePath)
                        {
                                var unfiltered = new List<AnemometerData>();


                                bool hasLowVoltage = false;
                                foreach (var parsedEntry in entries)
                                {
                                        var entry = parsedEntry;
                                        if (hasLowVoltage)
                                                break; //don't need more entries

                                        switch (entry.Kind)
                                        {
                                                case ParsedDataKind.Status:
                                                        if (entry.BAT.IsLowVoltage)
                                                                hasLowVoltage = true;
                                                        break;
                                                case ParsedDataKind.Tx20:
                                                        // Uses WindDirectionDeg and WindSpeedKmh, with the
                                                        // same normalizing and rounding as the other
                                                        // anemometer parsers.
                                                        var anemometer = new AnemometerData(entry.Timestamp, (ushort)Math.Round(FA4AnemometerParser.DegreeBetween0And360(entry.TX20.WindDirectionDeg)), entry.TX20.WindSpeedKmh, true);
                                                        unfiltered.Add(anemometer);
                                                        break;
                                        }
                                }

                                // The filter runs only after the whole loop, so it sees exactly
                                // the readings taken before the low-voltage cutoff.
                                return TX20AnemometerParser.GetMedianFilteredList(unfiltered).ToArray();
                        }
                }


                /// <summary>
                /// Exposes a storage folder as a native file-system path. A DotNetStorage folder is
                /// used in place; any other storage is copied into a new temporary folder that
                /// Dispose deletes.
                /// </summary>
                internal class NativeDirectoryPathProvider : IDisposable
                {
                        /// <summary>
                        /// True only when this object created the folder, so Dispose never deletes
                        /// a caller's real folder.
                        /// </summary>
                        private readonly bool isTemporaryDir;

                        internal NativeDirectoryPathProvider(IPlatformStorage storage, IStoragePath directoryPath)
                        {
                                if (storage is DotNetStorage dnStorage)
                                {
                                        this.NativeDirectoryPath = dnStorage.GetNativePath(directoryPath);
                                        this.isTemporaryDir = false;
                                        // An empty native path means directoryPath was not created
                                        // by this DotNetStorage, and that case is rejected.
                                        if (string.IsNullOrEmpty(this.NativeDirectoryPath))
                                                throw new ArgumentException("The specified IStoragePath was not created using the specified IPlatformStorage!");
                                }
                                else
                                {
                                        // Guid format "N" gives 32 hex digits without hyphens, so
                                        // each provider gets its own folder under the system temp
                                        // path.
                                        this.NativeDirectoryPath = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
                                        this.isTemporaryDir = true;

                                        try
                                        {
                                                Directory.CreateDirectory(this.NativeDirectoryPath);
                                                // Although the listing is recursive, files are
                                                // written flat under their entry.Name.
                                                // FileMode.Create overwrites any file already copied
                                                // under the same name.
                                                foreach (var entry in storage.GetEntries(directoryPath, recursive: true))
                                                {
                                                        if (entry.IsFile)
                                                        {
                                                                string dstPath = Path.Combine(this.NativeDirectoryPath, entry.Name);
                                                                using (var dst = new FileStream(dstPath, FileMode.Create, FileAccess.Write, FileShare.Read))
                                                                {
                                                                        using (var src = storage.OpenRead(entry))
                                                                        {
                                                                                src.CopyTo(dst);
                                                                        }
                                                                }
                                                        }
                                                }
                                        }
                                        catch
                                        {
                                                // A failed create or copy deletes the partial
                                                // temporary folder before rethrowing, since the
                                                // caller never gets an object it could dispose.
                                                Dispose();
                                                throw;
                                        }
                                }
                        }

                        /// <summary>
                        /// Set once in the constructor; for a temporary copy it stops existing
                        /// after Dispose.
                        /// </summary>
                        public string NativeDirectoryPath { get; }

                        /// <summary>
                        /// Errors while deleting are swallowed so that Dispose never throws.
                        /// Calling it a second time does nothing, because the folder's existence is
                        /// checked first.
                        /// </summary>
                        public void Dispose()
                        {
                                try
                                {
                                        if (this.isTemporaryDir)
                                        {
                                                if (Directory.Exists(this.NativeDirectoryPath))
                                                { Directory.Delete(this.NativeDirectoryPath, true); }
                                        }
                                }
                                catch { }
                        }
                }
        }
}
