using Zennorio.Core;
using Mechanical3.Core;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using static Mechanical3.Core.CoreExtensions;

namespace CalvoRa.Model.Common.FileFormats
{
	/// <summary>
	/// One log line: master values M1..M3 and slave values S1..S2. A line is marked invalid by
	/// setting M1 to short.MinValue.
	/// </summary>
	public struct ValtevexMasterSlaveData
	{
		public readonly short M1;
		public readonly short M2;
		public readonly short M3;
		public readonly short S1;
		public readonly short S2;

		public ValtevexMasterSlaveData(short m1, short m2, short m3, short s1, short s2)
		{
			M1 = m1;
			M2 = m2;
			M3 = m3;
			S1 = s1;
			S2 = s2;
		}
		 
		/// <summary>
		/// A line is invalid when it could not be parsed
		/// </summary>
		public bool IsInvalid => M1 == short.MinValue;

		public override string ToString()
		{
			if (IsInvalid) return "INVALID";

			return $"M {M1:000} {M2:0000} {M3:0000} S {S1:0000} {S2:0000}";
		}

		private static bool TryParse(string str, out short value) =>
			short.TryParse(str, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out value);

		/// <summary>Parses a logline</summary>
		public static ValtevexMasterSlaveData ParseLine(string line)
		{
			// A null separator with RemoveEmptyEntries splits on any run of whitespace. Fields 0
			// and 4 are skipped; an optional eighth field is allowed.
			var entries = line?.Trim()?.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);

			if ((entries?.Length == 7 || entries?.Length == 8) &&
				TryParse(entries[1], out var m1) &&
                TryParse(entries[2], out var m2) &&
                TryParse(entries[3], out var m3) &&
                TryParse(entries[5], out var s1) &&
                TryParse(entries[6], out var s2))
                return new ValtevexMasterSlaveData(m1, m2, m3, s1, s2);

            // Unparsable lines are kept as InvalidLine rather than dropped, so each line still
            // takes up one time slot.
            return InvalidLine;
        }

        public static readonly ValtevexMasterSlaveData InvalidLine = new ValtevexMasterSlaveData(short.MinValue, short.MinValue, short.MinValue, short.MinValue, short.MinValue);

        /// <summary>
        /// One parsed log file of the anemometer.
        /// </summary>
        public struct ParsedFile
		{
			/// <summary>
			/// This matches the file name as written in the directory listing
			/// </summary>
			public string FileName { get; }

			public ValtevexMasterSlaveData[] Lines { get; }

			/// <summary>
			/// This corresponds with the FileName Timestamp (given in UTC)
			/// </summary>
			public DateTime FirstTimestamp { get; }

			/// <summary>
			/// The time between two consecutive lines
			/// </summary>
			public TimeSpan TimestampDelta { get; }

			internal ParsedFile(ValtevexMasterSlaveData[] lines, DateTime firstTimestamp, TimeSpan timestampDelta, string fileName)
			{
				// An empty file would give a zero line count, and the interval divides by that
				// line count.
				if (lines.NullOrEmpty())
					throw NamedArgumentException.From(nameof(lines), null).StoreFileLine();
				if (firstTimestamp.Kind == DateTimeKind.Unspecified)
					throw new ArgumentException("Invalid DateTimeKind!").Store(nameof(firstTimestamp), firstTimestamp);
				if (timestampDelta <= TimeSpan.Zero)
					throw new ArgumentOutOfRangeException(nameof(timestampDelta)).StoreFileLine();

				FileName = fileName;
				Lines = lines;
				// The Kind check above guarantees ToUniversalTime converts from a known zone.
				FirstTimestamp = firstTimestamp.ToUniversalTime();
				TimestampDelta = timestampDelta;
			}
		}

		private static bool TryParseFileName(string fileNameWithoutExtension, out DateTime dt)
		{
			if (string.IsNullOrWhiteSpace(fileNameWithoutExtension))
			{
				dt = default;
				return false;
			}

			// All non-digits are removed, so separators and prefixes in the name do not matter,
			// but any extra digit breaks the 14-digit pattern.
			var fn = new StringBuilder(fileNameWithoutExtension.Trim());

			for (var i = 0; i < fn.Length;)
			{
				if (char.IsDigit(fn[i])) ++i;
				else fn.Remove(i, 1);
			}

			// Only the digits of the file name are used, example expected date: '20201021131850' 
			return DateTime.TryParseExact(fn.ToString(), "yyyyMMddHHmmss", CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out dt);
		}

		/// <summary>Sorts the entries by name and keeps only the csv files with a valid timestamp in their name</summary>
		/// <returns>false if fewer than two files remain</returns>
		private static bool CheckFileReadingOrder(List<IStoragePath> entries)
		{
			if (entries.NullReference())
				throw new ArgumentNullException(nameof(entries));

			// Sorting by name also sorts by time, provided the timestamps in the names have the
			// same length and format.
			entries.Sort((x, y) => string.Compare(x.ToString(), y.ToString(), StringComparison.OrdinalIgnoreCase));

			for (var i = 0; i < entries.Count;)
			{
				if (entries[i].IsDirectory || !string.Equals(Path.GetExtension(entries[i].Name), ".csv", StringComparison.OrdinalIgnoreCase)
					|| !TryParseFileName(Path.GetFileNameWithoutExtension(entries[i].Name), out var dt)
					|| dt.Year == 2000)
					entries.RemoveAt(i);
				else
					++i;
			}

			if (entries.Count < 2)
				return false;

			return true;
		}

		private static void ParseFile(string fileName, Stream fileStream, string fileFormatName, ParsingErrorCollection parsingErrors, List<ValtevexMasterSlaveData> results, out DateTime fileStartTime)
		{
			if (fileName.NullOrEmpty())
				throw new ArgumentNullException(nameof(fileName)).StoreFileLine();

			if (fileStream.NullReference())
				throw new ArgumentNullException(nameof(fileStream)).StoreFileLine();

			if (parsingErrors.NullReference())
				throw new ArgumentNullException(nameof(parsingErrors)).StoreFileLine();

			if (results.NullReference())
				throw new ArgumentNullException(nameof(results)).StoreFileLine();

			if (!TryParseFileName(Path.GetFileNameWithoutExtension(fileName), out fileStartTime))
				throw new FormatException().StoreFileLine();

			// Disposing the reader also closes the stream that was passed in.
			using var reader = new StreamReader(fileStream);

			while (true)
			{
				var line = reader.ReadLine();

				if (line.NullReference())
				{
					// End of file
					return;
				}

				// Blank lines are skipped without taking a time slot.
				if (line.NullOrWhiteSpace())
					continue;

				var parsed = ParseLine(line);
				results.Add(parsed);
			}
		}

		/// <summary>
		/// Returns the median of the given intervals
		/// </summary>
		private static TimeSpan GetMedian(TimeSpan[] deltas)
		{
			// Sorted on a copy because deltas stays in file order for the partition pass.
			var copy = (TimeSpan[])deltas.Clone();
			Array.Sort(copy);

			var middle = copy.Length / 2;

			// Even
			if (copy.Length % 2 == 0)
				return new TimeSpan((copy[middle - 1].Ticks + copy[middle].Ticks) / 2);

			// Odd
			return copy[middle];
		}

		/// <summary>
		/// Returns the partition that covers the most files
		/// </summary>
		/// <returns>start index, length</returns>
		private static (int start, int length) GetLongestPartition(List<int> partitionIndices)
		{
			var length = 0;
			var index = -1;

			// partitionIndices holds the boundary starts plus the end count. For example, [0, 3,
			// 10] gives the partition (3, 7).
			for (var i = 0; i < partitionIndices.Count - 1; ++i)
			{
				var nextIndex = i + 1;

				if (partitionIndices[nextIndex] - partitionIndices[i] > length)
				{
					index = partitionIndices[i];
					length = partitionIndices[nextIndex] - partitionIndices[i];
				}
			}

			return (index, length);
		}

		/// <summary>Parses the log files of a directory</summary>
		/// <param name="storage">The storage</param>
		/// <param name="directoryPath">The path of the dir within that storage</param>
		/// <param name="fileFormatName">The name of the file format</param>
		public static ParsedFile[] ParseDirectory(IPlatformStorage storage, IStoragePath directoryPath, string fileFormatName, out ParsingErrorCollection parsingErrors)
		{
			if (storage.NullReference())
				throw new ArgumentNullException(nameof(storage)).StoreFileLine();

			if (directoryPath.NullReference())
				throw new ArgumentNullException(nameof(directoryPath)).StoreFileLine();

			if (string.IsNullOrWhiteSpace(fileFormatName))
				throw new ArgumentException($"Invalid file format name! ({fileFormatName})");


			var entries = storage.GetEntries(directoryPath, true).ToList();

			if (!CheckFileReadingOrder(entries))
			{
				// There are no files or not enough files (less than 2)
				parsingErrors = null;
				return new ParsedFile[0];
			}

			var rawFiles = new List<(string name, DateTime start, ValtevexMasterSlaveData[] lines)>();
			var currentLines = new List<ValtevexMasterSlaveData>();
			parsingErrors = new ParsingErrorCollection();

			foreach (var entry in entries)
			{
				if (MultiFileParserBase<object>.IsEmptyFile(storage, entry))
					continue;

				// Files that throw a FormatException here are not caught and abort the whole
				// directory.
				ParseFile(entry.Name, storage.OpenRead(entry), fileFormatName,  parsingErrors, currentLines, out var timestamp);

				// Files with no non-blank lines are skipped, so they never cause a division by
				// zero below.
				if (currentLines.Count > 0)
					rawFiles.Add((entry.Name, timestamp, currentLines.ToArray()));
				currentLines.Clear();
			}

			if (rawFiles.Count < 2)
				return new ParsedFile[0];

			var deltas = new TimeSpan[rawFiles.Count - 1];

			for (var i = 0; i < rawFiles.Count - 1; ++i)
				deltas[i] = new TimeSpan((rawFiles[i + 1].start - rawFiles[i].start).Ticks / rawFiles[i].lines.Length);

			var median = GetMedian(deltas);

			var output = new ParsedFile[rawFiles.Count];

			var partitionIndices = new List<int>();
			partitionIndices.Add(0);

            for (var i = 0; i < output.Length - 1; ++i)
			{
				var delta = deltas[i];

				// Is there a discontinuation after this file? Above 3x the median line interval a new partition starts
				if (delta.TotalMilliseconds / median.TotalMilliseconds > 3)
				{
					partitionIndices.Add(i + 1);
				}

				if (delta.TotalMilliseconds / median.TotalMilliseconds > 1.2 || delta.TotalMilliseconds / median.TotalMilliseconds < .8)
					// Accommodate late or early postings: use the median interval instead
					delta = median;

				// The per-file delta keeps the measured value only within ±20% of the median.
				output[i] = new ParsedFile(rawFiles[i].lines, rawFiles[i].start, delta, rawFiles[i].name);
			}

			partitionIndices.Add(rawFiles.Count);

			var (validIndex, validCount) = GetLongestPartition(partitionIndices);

			// The last file has no successor to measure against, so it always gets the median
			// interval.
			output[output.Length - 1] = new ParsedFile(rawFiles[output.Length - 1].lines, rawFiles[output.Length - 1].start, median, rawFiles[output.Length - 1].name);

			// Only the longest run of files without gaps of more than 3× the median is returned;
			// the other runs are discarded.
			return output.Skip(validIndex).Take(validCount).ToArray();
		}
	}
}
