/*
 * Reads tab-separated anemometer logs stored under an .xls name, one record per row after a
 * header. Columns 1 and 2 hold the date and the time, column 3 the speed and column 4 its unit.
 * Times are local and are turned into UTC by subtracting utcOffset. Speeds are stored in km/h, and
 * the direction is set to 0.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using CsvHelper;
using CsvHelper.Configuration;
using Zennorio.Core;
using Mechanical3.Core;

namespace CalvoRa.Model.Common.FileFormats
{
    public class LutronAnemometerParser : IndependentFileParserBase<AnemometerData>
    {
        /// <summary>
        /// Speed values are parsed with Italian number rules, so a comma is the decimal separator:
        /// "2,5" reads as 2.5.
        /// </summary>
        private static readonly CultureInfo ItalianCulture = CultureInfo.GetCultureInfo("it-IT");

        public static string FormatName
        {
            get { return "Lutron AM-4257SD"; }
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
            get { return null; }
        }

        /// <summary>
        /// Only the extension is checked. The content is not looked at here, so any .xls name
        /// counts as compatible.
        /// </summary>
        public override bool IsCompatibleFileName(string fileName)
        {
            if (String.IsNullOrEmpty(fileName))
                return false;

            return String.Equals(Path.GetExtension(fileName), ".xls", StringComparison.OrdinalIgnoreCase);
        }


        public override AnemometerData[] ParseFile(string fileName, Stream fileStream, TimeSpan utcOffset, out ParsingErrorCollection parsingErrors)
        {
            if (String.IsNullOrEmpty(fileName))
                throw NamedArgumentException.Store("fileName", fileName);

            if (fileStream.NullReference())
                throw new ArgumentNullException("fileStream").StoreFileLine();

            List<AnemometerData> windDatas = new List<AnemometerData>();
            // Invariant culture with a tab delimiter controls only how fields are split. Numbers
            // and dates are parsed separately below.
            var csvOptions = new CsvConfiguration(CultureInfo.InvariantCulture);
            csvOptions.Delimiter = "\t";
            parsingErrors = new ParsingErrorCollection();

            using (var csvReader = new CsvParser(new StreamReader(fileStream), csvOptions))
            {
                // The first record is skipped without being checked. For an empty stream this Read
                // returns false and the loop body never runs.
                csvReader.Read(); // skip header

                while (csvReader.Read())
                {
                    try
                    {
                        string[] parts = csvReader.Record;

                        // date
                        var timestamp = DateTime.ParseExact(parts[1], "yyyy/MM/dd", CultureInfo.InvariantCulture, DateTimeStyles.AllowWhiteSpaces | DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal);
                        var time = TimeSpan.ParseExact(parts[2], @"hh\:mm\:ss", CultureInfo.InvariantCulture, TimeSpanStyles.None);
                        // The date and time are read as UTC and then shifted by the offset. For
                        // example, 14:30:00 with an offset of +2 h becomes 12:30:00 UTC.
                        timestamp = timestamp + time - utcOffset;

                        // speed
                        float speed;
                        // "m/S" values are multiplied by 3.6, so 2,5 m/s becomes 9 km/h. An
                        // unknown unit breaks out of the whole loop, keeping only the rows read so
                        // far, whereas a parse error skips just that row.
                        if (String.Equals(parts[4]?.Trim(), "m/S", StringComparison.OrdinalIgnoreCase))
                        {
                            float speedMS = Single.Parse(parts[3], NumberStyles.Float, ItalianCulture);
                            speed = speedMS * 3.6f;
                        }
                        else if (String.Equals(parts[4]?.Trim(), "km/H", StringComparison.OrdinalIgnoreCase))
                        {
                            speed = Single.Parse(parts[3], NumberStyles.Float, ItalianCulture);
                        }
                        else
                            break;


                        windDatas.Add(new AnemometerData(timestamp, 0, speed, true));
                    }
                    catch
                    {
                    }
                }
            }

            return windDatas.ToArray();
        }
    }
}
