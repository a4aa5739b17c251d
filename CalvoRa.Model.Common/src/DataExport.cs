using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using CsvHelper;

namespace CalvoRa.Model.Common
{
    /// <summary>
    /// Writes the measurement series shown in the time range selector to a CSV file.
    /// </summary>
    public static class DataExport
    {
        /// <summary>
        /// Writes one row per timestamp inside [<paramref name="minTimestamp"/>, <paramref name="maxTimestamp"/>]
        /// with a column for each chosen series (empty where a series has no sample at that time).
        /// Times are written in UTC, values with 7 significant digits (the data are floats), strains in ‰
        /// (relative strain × 1000). Null arrays count as empty.
        /// </summary>
        public static void ExportTo(string filePath, DateTime minTimestamp, DateTime maxTimestamp,
            AnemometerData[] anemometerData, InclinometerData[] inclinometerData, ElastometerData[] elastometerData,
            bool anemometer, bool inclinometerX, bool inclinometerY, bool inclinometerTotal,
            bool strain1, bool strain2, bool strainTotal)
        {
            if (string.IsNullOrEmpty(filePath))
                throw new ArgumentException("Invalid file path!");

            DateTime min = ToUtc(minTimestamp);
            DateTime max = ToUtc(maxTimestamp);

            var headers = new List<string>();
            var columns = new List<KeyValuePair<DateTime, double>[]>();

            void AddColumn<T>(bool selected, string header, T[] data, Func<T, DateTime> getTimestamp, Func<T, double> getValue)
            {
                if (!selected)
                    return;

                headers.Add(header);
                columns.Add((data ?? new T[0])
                    .Select(item => new KeyValuePair<DateTime, double>(ToUtc(getTimestamp(item)), getValue(item)))
                    .Where(pair => min <= pair.Key && pair.Key <= max)
                    .ToArray());
            }

            AddColumn(anemometer, "Wind direction (°)", anemometerData, d => d.Timestamp, d => d.DirectionInDegrees);
            AddColumn(anemometer, "Wind speed (km/h)", anemometerData, d => d.Timestamp, d => d.SpeedInKmh);
            AddColumn(inclinometerX, "Inclination X (°)", inclinometerData, d => d.Timestamp, d => d.X);
            AddColumn(inclinometerY, "Inclination Y (°)", inclinometerData, d => d.Timestamp, d => d.Y);
            AddColumn(inclinometerTotal, "Inclination total (°)", inclinometerData, d => d.Timestamp, d => InclinometerData.GetTotal(d.X, d.Y));
            AddColumn(strain1, "Strain 1 (‰)", elastometerData, d => d.Timestamp, d => d.Strain1 * 1000.0);
            AddColumn(strain2, "Strain 2 (‰)", elastometerData, d => d.Timestamp, d => d.Strain2 * 1000.0);
            AddColumn(strainTotal, "Strain total (‰)", elastometerData, d => d.Timestamp, d => ElastometerData.GetTotal(d.Strain1, d.Strain2) * 1000.0);

            // Rows are the sorted union of the timestamps; a series with several samples at one time
            // keeps the last.
            var rows = new SortedDictionary<DateTime, double?[]>();
            for (int column = 0; column < columns.Count; column++)
            {
                foreach (var pair in columns[column])
                {
                    if (!rows.TryGetValue(pair.Key, out double?[] row))
                    {
                        row = new double?[columns.Count];
                        rows.Add(pair.Key, row);
                    }
                    row[column] = pair.Value;
                }
            }

            using (var writer = new StreamWriter(filePath, false, new UTF8Encoding(true)))
            using (var csv = new CsvWriter(writer, CultureInfo.InvariantCulture))
            {
                csv.WriteField("Timestamp (UTC)");
                foreach (string header in headers)
                    csv.WriteField(header);
                csv.NextRecord();

                foreach (var row in rows)
                {
                    csv.WriteField(row.Key.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture));
                    foreach (double? value in row.Value)
                        csv.WriteField(value.HasValue ? value.Value.ToString("G7", CultureInfo.InvariantCulture) : string.Empty);
                    csv.NextRecord();
                }
            }
        }

        private static DateTime ToUtc(DateTime timestamp)
        {
            return timestamp.Kind == DateTimeKind.Local ? timestamp.ToUniversalTime() : timestamp;
        }
    }
}
