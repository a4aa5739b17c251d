/*
 * Reads semicolon-separated lines of the form "yyyy-MM-dd HH:mm:ss;speed;direction", stored in
 * local time, into wind samples with UTC timestamps. ParseDirectory picks one file from a
 * directory, by a name pattern or as the only .csv file, opens it and hands the stream to
 * ParseFile. Malformed lines are skipped without entries in parsingErrors.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Zennorio.Core;
using Mechanical3.Core;

namespace CalvoRa.Model.Common.FileFormats
{
    public class MechanicalAnemometerParser : IndependentFileParserBase<AnemometerData>
    {
        private static readonly char[] CsvSeparator = { ';' };


        public static string FormatName
        {
            get { return "Mechanical Anemometer"; }
        }

        public override string FileFormatName
        {
            get { return FormatName; }
        }


        public override bool FormatUsesLocalTime
        {
            get { return true; }
        }

        public override string FileDialogFilter
        {
            get { return "CSV files (*.csv)|*.csv"; }
        }

        /// <summary>
        /// Every name is accepted; there is no extension or pattern check here.
        /// </summary>
        public override bool IsCompatibleFileName(string fileName)
        {
            return true;
        }


        public override AnemometerData[] ParseFile(string fileName, Stream fileStream, TimeSpan utcOffset, out ParsingErrorCollection parsingErrors)
        {
            if (String.IsNullOrEmpty(fileName))
                throw NamedArgumentException.Store("fileName", fileName);

            if (fileStream.NullReference())
                throw new ArgumentNullException("fileStream").StoreFileLine();

            List<AnemometerData> windDatas = new List<AnemometerData>();

            int lineNumber = 1;
            string dataLine = null;

            parsingErrors = new ParsingErrorCollection();

            using (StreamReader sr = new StreamReader(fileStream))
            {
                while (true)
                {
                    dataLine = sr.ReadLine();
                    lineNumber++;

                    try
                    {
                        if (dataLine.NullReference())
                            break;

                        if (dataLine.NullOrWhiteSpace())
                            continue;

                        // legacy format
                        string[] parts = dataLine.Split(CsvSeparator, StringSplitOptions.None);

                        // Only lines with exactly three fields are parsed. Other lines are
                        // ignored, and a three-field header fails parsing and is caught.
                        if (parts.Length == 3)
                        {
                            DateTime timestamp = DateTime.ParseExact(parts[0], "yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal);
                            // The clock value is first read unchanged as UTC, then the offset is
                            // subtracted. With +1 h, 10:00:00 becomes 09:00:00.
                            timestamp -= utcOffset; // stored as local time

                            // NumberStyles.None allows plain digits only, without sign or spaces.
                            // The speed is stored as read, with no unit conversion.
                            ushort storedSpeed = ushort.Parse(parts[1], NumberStyles.None, CultureInfo.InvariantCulture);

                            short storedDirection = short.Parse(parts[2], NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture);

                            // Negative directions are shifted by one turn, so -90 becomes 270.
                            // Anything still out of range fails the conversion below, and the line
                            // is skipped.
                            if (storedDirection < 0)
                                storedDirection += 360;

                            ushort direction;
                            if (!CheckedHelper.TryConvert(storedDirection, out direction))
                                continue;

                            windDatas.Add(new AnemometerData(timestamp, direction, storedSpeed, true));
                        }
                    }
                    catch
                    {
                    }
                }
            }

            return windDatas.ToArray();
        }


        public sealed override AnemometerData[] ParseDirectory(IPlatformStorage storage, IStoragePath directoryPath, TimeSpan utcOffset, out ParsingErrorCollection parsingErrors)
        {
            if (storage.NullReference())
                throw new ArgumentNullException("storage").StoreFileLine();
            if (directoryPath.NullReference())
                throw new ArgumentNullException("directoryPath").StoreFileLine();

            // A path that is already a file is opened as is. For a directory, the first file whose
            // name matches the detector's pattern is chosen. Failing that, a directory holding
            // exactly one file with a .csv extension uses that file. If neither applies, the
            // directory path itself is passed on unchanged.
            if (directoryPath.IsDirectory)
            {
                // list of all files (not directories) in the folder
                var allFiles = storage.GetEntries(directoryPath, true).Where(p => !p.IsDirectory).ToArray();

                // guess which file to parse
                var guessedPath = allFiles.FirstOrDefault(p => DirectoryContentDetector.legacyMechanialFileNameRegex.IsMatch(p.Name));
                if (guessedPath.NullReference())
                {
                    if (allFiles?.Length == 1 && String.Equals(".csv", Path.GetExtension(allFiles[0].Name), StringComparison.OrdinalIgnoreCase))
                    {
                        guessedPath = allFiles[0];
                    }
                }
                if (!guessedPath.NullReference())
                    directoryPath = guessedPath;
            }

            // The offset is cleared only for formats reporting UTC times. This format reports
            // local time, so the caller's offset is passed on.
            if (!FormatUsesLocalTime)
                utcOffset = TimeSpan.Zero;

            using (var stream = storage.OpenRead(directoryPath))
                return ParseFile(directoryPath.Name, stream, utcOffset, out parsingErrors);
        }
    }
}
