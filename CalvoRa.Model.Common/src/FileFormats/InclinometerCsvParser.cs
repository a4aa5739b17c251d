/*
 * Reads inclinometer CSV files whose name holds the start time, for example "2016-03-22
 * 12_43_43.csv", and turns each line into an X/Y sample. TryParseFileName serves both
 * IsCompatibleFileName and ParseFile, so a name that passes the compatibility check also yields
 * the first timestamp. ParseFile then reads line by line, uses GetNumberLength to cut out the text
 * after the first two '=' signs, and gives each line read the next slot 100 ms after the previous
 * one.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using Zennorio.Core;
using Mechanical3.Core;

namespace CalvoRa.Model.Common.FileFormats
{
    public class InclinometerCsvParser : LegacyInlicnoElastoDirParserBase<InclinometerData>
    {
        /// <summary>
        /// The lines carry no time of their own, so sample times come only from the start time plus
        /// this fixed step per line read.
        /// </summary>
        private static readonly TimeSpan MeasurementInterval = TimeSpan.FromMilliseconds(100);


        public static string FormatName
        {
            get { return "Zennorio Inclinometer"; }
        }

        public override string FileFormatName
        {
            get { return FormatName; }
        }

        /// <summary>
        /// The file-name time is read as UTC, so the utcOffset argument of ParseFile is never
        /// applied.
        /// </summary>
        public override bool FormatUsesLocalTime
        {
            get { return false; }
        }

        public override string FileDialogFilter
        {
            get { return null; }
        }

        public override bool IsCompatibleFileName(string fileName)
        {
            DateTime dt;
            return TryParseFileName(fileName, out dt);
        }


        public override InclinometerData[] ParseFile(string fileName, Stream fileStream, TimeSpan utcOffset, out DateTime fileTimestamp, out ParsingErrorCollection parsingErrors)
        {
            if (String.IsNullOrEmpty(fileName))
                throw NamedArgumentException.Store("fileName", fileName);

            if (fileStream.NullReference())
                throw new ArgumentNullException("fileStream").StoreFileLine();

            parsingErrors = new ParsingErrorCollection();

            // The file name is checked only after the stream arguments, so a badly named file
            // raises FormatException rather than returning an empty array.
            using (StreamReader sr = new StreamReader(fileStream))
            {
                DateTime dt;
                if (!TryParseFileName(fileName, out dt))
                    throw new FormatException().StoreFileLine();

                fileTimestamp = dt;

                int lineNumber = 1;
                string dataLine = null;
                DateTime timestamp = dt;
                var inclinometerDatas = new List<InclinometerData>();

                while (true)
                {
                    dataLine = sr.ReadLine();
                    lineNumber++;

                    // The finally block advances the timestamp for every line read, including
                    // blank lines and lines that fail to parse, so gaps keep their place in time.
                    // For example, "X=1.5 Y=-0.2", an empty line, then "X=2 Y=3" gives samples at
                    // start and start+200 ms.
                    try
                    {
                        if (dataLine.NullReference())
                            break;

                        if (dataLine.NullOrWhiteSpace())
                            continue;

                        // first number in the line
                        int firstEq = dataLine.IndexOf('=');

                        // Lines without '=' produce nothing. A line with one '=' but no second
                        // also produces nothing, yet still uses up its 100 ms slot.
                        if (firstEq != -1)
                        {
                            firstEq++;
                            int firstLength = GetNumberLength(dataLine, firstEq);
                            // Only a sign and a decimal point are allowed, with invariant culture,
                            // so "1,5" or "1e3" throws. The catch below drops such a line without
                            // adding an entry to parsingErrors.
                            float inclinometerX = Single.Parse(dataLine.Substring(firstEq, firstLength), NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture);

                            // second number in the line
                            int secondEq = dataLine.IndexOf('=', firstEq + firstLength);

                            if (secondEq != -1)
                            {
                                secondEq++;
                                int secondLength = GetNumberLength(dataLine, secondEq);
                                float inclinometerY = Single.Parse(dataLine.Substring(secondEq, secondLength), NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture);
                                inclinometerDatas.Add(new InclinometerData(timestamp, inclinometerX, inclinometerY));
                            }
                        }
                    }
                    catch
                    {
                    }
                    finally
                    {
                        timestamp += MeasurementInterval;
                    }
                }

                return inclinometerDatas.ToArray();
            }
        }


        /// <summary>
        /// Checks if a file name is compatible with this parser.
        /// </summary>
        /// <param name="fileName">The name without path.</param>
        /// <param name="dt">The datetime if parse is successfull, undefined otherwise.</param>
        /// <returns>True if parsing was successful.</returns>
        private static bool TryParseFileName(string fileName, out DateTime dt)
        {
            // The extension is compared case-insensitively, so ".CSV" also qualifies.
            if (fileName.NullOrEmpty() || !String.Equals(Path.GetExtension(fileName), ".csv", StringComparison.OrdinalIgnoreCase))
            {
                dt = default(DateTime);
                return false;
            }

            // example: 2016-03-22 12_43_43.csv
            return DateTime.TryParseExact(Path.GetFileNameWithoutExtension(fileName).Trim(), "yyyy-MM-dd HH_mm_ss", CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out dt);
        }


        /// <summary>
        /// Gets the length of the numeric string starting at the specified index.
        /// </summary>
        /// <param name="line">The line.</param>
        /// <param name="numberStartIndex">Start index of the number.</param>
        /// <returns>The length of the numeric string.</returns>
        private static int GetNumberLength(string line, int numberStartIndex)
        {
            // The count runs until the first whitespace or the end of the line. For "X=" at the
            // end of a line it returns 0, and the empty substring then fails to parse.
            int i = numberStartIndex;

            for (; i < line.Length; i++)
            {
                if (Char.IsWhiteSpace(line[i]))
                    break;
            }

            return i - numberStartIndex;
        }
    }
}
