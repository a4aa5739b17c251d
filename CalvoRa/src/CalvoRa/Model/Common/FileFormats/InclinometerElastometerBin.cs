using Zennorio.Core;
using Mechanical3.Core;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;

namespace CalvoRa.Model.Common.FileFormats
{
	/// <summary>Module class for reading binary files that contains merged inclinometer and elastometer raw data.</summary>
	public static class InclinometerElastometerBin
	{
		/// <summary>Reads the next <see cref="InclinometerElastometerData"/> record</summary>
		/// <param name="stream">An input stream</param>
		/// <param name="data">The structure to read into</param>
		/// <returns><see langword="false"/> if we reached the end of the stream</returns>
		/// <remarks>No buffering or other optimization done.</remarks>
		private static bool TryRead(Stream stream, ref InclinometerElastometerData data)
		{
			// Returns false on end of stream so a partial trailing record is dropped rather than
			// added with stale bytes.
			bool TryReadByte(ref byte field)
			{
				int value = stream.ReadByte();
				if (value == -1)
					return false;
				field = (byte)value;
				return true;
			}

			// Bytes are read in file order into the overlapping byte fields, so the typed fields
			// at the same offsets see them without any copying. Stopping at the first missing byte
			// means a file whose length is not a multiple of 16 loses only its last, incomplete
			// record.
			if (!TryReadByte(ref data.Byte0))
				return false;
			if (!TryReadByte(ref data.Byte1))
				return false;
			if (!TryReadByte(ref data.Byte2))
				return false;
			if (!TryReadByte(ref data.Byte3))
				return false;
			if (!TryReadByte(ref data.Byte4))
				return false;
			if (!TryReadByte(ref data.Byte5))
				return false;
			if (!TryReadByte(ref data.Byte6))
				return false;
			if (!TryReadByte(ref data.Byte7))
				return false;
			if (!TryReadByte(ref data.Byte8))
				return false;
			if (!TryReadByte(ref data.Byte9))
				return false;
			if (!TryReadByte(ref data.Byte10))
				return false;
			if (!TryReadByte(ref data.Byte11))
				return false;
			if (!TryReadByte(ref data.Byte12))
				return false;
			if (!TryReadByte(ref data.Byte13))
				return false;
			if (!TryReadByte(ref data.Byte14))
				return false;
			if (!TryReadByte(ref data.Byte15))
				return false;
			return true;
		}

		/// <summary>Parses the raw data of a file into calibration-independent quantities</summary>
		/// <param name="fileStream">A file stream with the Read OpenAccess</param>
		/// <returns>A list of structs containing the parsed data. Invalid data are an empty array.</returns>
		private static InclinometerElastometerData[] ParseFile(Stream fileStream)
		{
			if (fileStream == null)
				throw new ArgumentNullException(nameof(fileStream));
			if (!fileStream.CanRead)
				throw new ArgumentException("Stream must be readable!");

			List<InclinometerElastometerData> result = new List<InclinometerElastometerData>();
			// The same struct is reused for every record; this is only correct because every byte
			// is overwritten before it is added, and Add stores a copy of the value type.
			InclinometerElastometerData item = default;
			while (TryRead(fileStream, ref item))
				result.Add(item);
			return result.ToArray();
		}

		/// <summary>Formats parsed records as CSV</summary>
		/// <param name="data">The parsed records</param>
		/// <returns>A <see cref="string"/> containing the parsed data. Invalid data are an empty string but headers are present.</returns>
		private static string ToCsvString(InclinometerElastometerData[] data)
		{
			const char SEPARATOR = ';';
			const string NEWLINE = "\r\n";

			StringBuilder result = new StringBuilder();
			result.Append("index" + SEPARATOR + "dolesmero X" + SEPARATOR + "dolesmero Y" + SEPARATOR + "nyulasmero 1" + SEPARATOR + "nyulasmero 2");
			result.Append(NEWLINE);
			int index = -1;
			foreach (InclinometerElastometerData entry in data)
			{
				index++;
				// Skipping invalid records means row count no longer equals record count, so a
				// row's position cannot be mapped back to a timestamp.
				if (!entry.IsValid)
					// Invalid entries would ruin the continuity
					continue;
				// "R" keeps round-trip precision and the invariant culture keeps '.' as the
				// decimal mark, which matters because ';' is the separator.
				result.Append(index.ToString(CultureInfo.InvariantCulture));
				result.Append(SEPARATOR);
				result.Append(entry.InclinometerX.ToString("R", CultureInfo.InvariantCulture));
				result.Append(SEPARATOR);
				result.Append(entry.InclinometerY.ToString("R", CultureInfo.InvariantCulture));
				result.Append(SEPARATOR);
				result.Append(entry.Elastometer1.ToString(CultureInfo.InvariantCulture));
				result.Append(SEPARATOR);
				result.Append(entry.Elastometer2.ToString(CultureInfo.InvariantCulture));
				result.Append(NEWLINE);
			}
			return result.ToString();
		}

		/// <summary>Parses the raw data of a file into calibration-independent quantities, then formats it as .csv</summary>
		/// <param name="fileStream">A file stream with read access</param>
		/// <returns>A <see cref="string"/> containing the parsed data in CSV format.</returns>
		/// <remarks>Invalid data are an empty string but headers are present.</remarks>
		public static string ToCsvString(Stream fileStream)
		{
			InclinometerElastometerData[] disregardedData = ParseFile(fileStream);
			return ToCsvString(disregardedData);
		}

		private static bool TryParseFileNameWithoutExtension(string fileNameWithoutExtension, out DateTime dateTime)
		{
			// The file name carries the UTC start time of the first record, for example
			// "2020-05-01 12_30_00". AssumeUniversal with AdjustToUniversal keeps the Kind as Utc
			// instead of converting to local time.
			return DateTime.TryParseExact(fileNameWithoutExtension, @"yyyy-MM-dd HH_mm_ss", CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out dateTime);
		}

		private static IEnumerable<KeyValuePair<DateTime, InclinometerElastometerData>> GenerateTimestamps(string fileName, InclinometerElastometerData[] data)
		{
			// 1,000,000 ticks are 0.1 s, so records are assumed to be 10 Hz. Record 25 of a file
			// named 12_30_00 gets 12:30:02.5.
			TimeSpan intervalBetweenLines = TimeSpan.FromTicks(1000000);
			// The file name is checked before the data, so even an empty file with a bad name
			// throws.
			if (!TryParseFileNameWithoutExtension(Path.GetFileNameWithoutExtension(fileName), out DateTime timestamp))
				throw new FormatException("Could not parse file name! (" + fileName + ")");
			if (data == null)
				yield break;
			for (int i = 0; i < data.Length; i++)
			{
				yield return new KeyValuePair<DateTime, InclinometerElastometerData>(timestamp, data[i]);
				timestamp += intervalBetweenLines;
			}
		}

		/// <summary>Represents the value read from the wire for an inclinometer measurement</summary>
		/// <remarks>Implementation detail: we can't merge numerator and denominator and directly treat it as a fixed-point,
		/// "numerator.denominator", otherwise we'd need lossy division due to the decimal base. This implementation is unusable for decimal
		/// numbers!</remarks>
		[StructLayout(LayoutKind.Explicit, Size = 3, Pack = sizeof(byte))]
		private struct InclinometerFloat
		{
			/// <summary>
			/// Byte 0 is sign and magnitude: the top bit is the sign, the low 7 bits are the
			/// integer part, from 0 to 99.
			/// </summary>
			[FieldOffset(0)]
			private readonly byte Numerator;

			/// <summary>
			/// Denominator overlays the two following bytes as a little-endian ushort holding
			/// thousandths, from 0 to 999. For example bytes 0x85,0x2C,0x01 give -5.300.
			/// </summary>
			[FieldOffset(1)]
			private readonly ushort Denominator;

			[FieldOffset(1)]
			private readonly byte Denominator_L;

			[FieldOffset(2)]
			private readonly byte Denominator_H;

			private bool IsNegative => (Numerator & 0b1000_0000) != 0;

			private byte UnsignedNumerator => IsNegative ? (byte)(Numerator & 0b0111_1111) : Numerator;

			/// <summary>
			/// 0x7F and 0xFF are reserved sentinels for +inf and -inf; they pass IsValid even
			/// though 127 &gt; 99.
			/// </summary>
			private bool IsPositiveInfinity => Numerator == 0b0111_1111;

			private bool IsNegativeInfinity => Numerator == 0b1111_1111;

			/// <summary>
			/// This sums the three raw bytes rather than the decoded value, because the record
			/// checksum is a byte sum.
			/// </summary>
			internal int SumBytes => Numerator + Denominator_L + Denominator_H;

			public bool IsValid
			{
				get
				{
					if (IsPositiveInfinity || IsNegativeInfinity)
						return true;
					if (UnsignedNumerator > 99 || Denominator > 999)
						return false;
					return true;
				}
			}

			public override string ToString()
			{
				if (IsPositiveInfinity)
					return "+inf";
				if (IsNegativeInfinity)
					return "-inf";
				if (UnsignedNumerator > 99 || Denominator > 999)
					return "error";
				return (IsNegative ? "-" : string.Empty) + string.Format(CultureInfo.InvariantCulture, "{0}.{1:D3}", UnsignedNumerator, Denominator);
			}

			public float AsSingle
			{
				get
				{
					if (IsPositiveInfinity)
						return float.PositiveInfinity;
					if (IsNegativeInfinity)
						return float.NegativeInfinity;
					if (UnsignedNumerator > 99 || Denominator > 999)
						return float.NaN;
					// Adding in double before the single narrowing avoids float rounding of the
					// thousandths part.
					return (IsNegative ? -1f : 1f) * (float)(UnsignedNumerator + Denominator / 1000d);
				}
			}
		}

		/// <summary>Represents the value read from the wire</summary>
		[StructLayout(LayoutKind.Explicit, Size = 16, Pack = sizeof(byte))]
		private struct InclinometerElastometerData
		{
			// Size in bytes of this small struct
			public const int TotalSizeInBytes = 0x10;

			// Uglier version of the data that directly accesses the bits

			[FieldOffset(0x0)]
			internal byte Byte0;

			[FieldOffset(0x1)]
			internal byte Byte1;

			[FieldOffset(0x2)]
			internal byte Byte2;

			[FieldOffset(0x3)]
			internal byte Byte3;

			[FieldOffset(0x4)]
			internal byte Byte4;

			[FieldOffset(0x5)]
			internal byte Byte5;

			[FieldOffset(0x6)]
			internal byte Byte6;

			[FieldOffset(0x7)]
			internal byte Byte7;

			[FieldOffset(0x8)]
			internal byte Byte8;

			[FieldOffset(0x9)]
			internal byte Byte9;

			[FieldOffset(0xA)]
			internal byte Byte10;

			[FieldOffset(0xB)]
			internal byte Byte11;

			[FieldOffset(0xC)]
			internal byte Byte12;

			[FieldOffset(0xD)]
			internal byte Byte13;

			[FieldOffset(0xE)]
			internal byte Byte14;

			[FieldOffset(0xF)]
			internal byte Byte15;

			// Cleaner version of the data that has fields and complex data types

			[FieldOffset(0x0)]
			private readonly byte Head;

			[FieldOffset(0x1)]
			private readonly byte Size;

			[FieldOffset(0x2)]
			private readonly byte D;

			[FieldOffset(0x3)]
			private readonly InclinometerFloat DX;

			[FieldOffset(0x6)]
			private readonly InclinometerFloat DY;

			[FieldOffset(0x9)]
			private readonly byte N;

			[FieldOffset(0xA)]
			private readonly ushort N1;

			[FieldOffset(0xA)]
			private readonly byte N1_L;

			[FieldOffset(0xB)]
			private readonly byte N1_H;

			[FieldOffset(0xC)]
			private readonly ushort N2;

			[FieldOffset(0xC)]
			private readonly byte N2_L;

			[FieldOffset(0xD)]
			private readonly byte N2_H;

			[FieldOffset(0xE)]
			private readonly ushort Checksum;

			/// <summary>The u-coordinate (01) of the inclinometer measurement in mm/m</summary>
			public float InclinometerX => DX.AsSingle;

			/// <summary>The v-coordinate (10) of the inclinometer measurement in mm/m</summary>
			public float InclinometerY => DY.AsSingle;

			/// <summary>Elastometer 1 measurement</summary>
			public ushort Elastometer1 => N1;

			/// <summary>Elastometer 2 measurement</summary>
			public ushort Elastometer2 => N2;

			/// <summary>Gets whether this entry is valid</summary>
			/// <remarks>Checks the header bytes, the validity of the inclinometer values and a simple byte-sum checksum.</remarks>
			public bool IsValid
			{
				get
				{
					// These are fixed framing bytes: header 250, payload length 12 and type 68. A
					// mismatch means a misaligned or foreign record.
					if (Head != 250 || Size != 12 || D != 68)
						return false;
					if (!DX.IsValid || !DY.IsValid)
						return false;

					// The checksum covers bytes 0 to 13 and is compared modulo 2^16 against the
					// little-endian ushort in bytes 14 and 15. The maximum sum, 14*255 = 3570,
					// never actually wraps.
					int expectedSum = Head + Size + D;
					expectedSum += DX.SumBytes;
					expectedSum += DY.SumBytes;
					expectedSum += N;
					expectedSum += N1_L + N1_H;
					expectedSum += N2_L + N2_H;

					if ((ushort)expectedSum != Checksum)
						return false;

					return true;
				}
			}

			public override string ToString() => string.Format(CultureInfo.InvariantCulture, "X:{0}; Y:{1}; N1: {2}; N2: {3}", DX, DY, N1, N2);
		}

		public class InclinometerParser : LegacyInlicnoElastoDirParserBase<InclinometerData>
		{
			/// <summary>Gets the format name for this parser</summary>
			public static string FormatName => "Zennorio Inclino-Elastometer / Inclinometer";

			/// <summary>Gets the pretty name of the file format used in this instance.</summary>
			public override string FileFormatName => FormatName;

			/// <summary>
			/// The file-name timestamps are UTC, so callers must pass a zero offset.
			/// </summary>
			public override bool FormatUsesLocalTime => false;

			/// <summary>Gets the filter string that is used to build an open-/savefiledialog from it</summary>
			public override string FileDialogFilter => null;

			/// <summary>Gets whether this file name is formatted as it is expected by this parser for this format.</summary>
			/// <param name="fileName">The path to a file.</param>
			public override bool IsCompatibleFileName(string fileName)
			{
				if (string.IsNullOrEmpty(fileName))
					return false;
				return string.Equals(Path.GetExtension(fileName), ".bin", StringComparison.OrdinalIgnoreCase)
					&& TryParseFileNameWithoutExtension(Path.GetFileNameWithoutExtension(fileName), out _);
			}

			public override InclinometerData[] ParseFile(string fileName, Stream fileStream, TimeSpan utcOffset, out DateTime fileTimestamp, out ParsingErrorCollection parsingErrors)
			{
				if (string.IsNullOrEmpty(fileName))
					throw NamedArgumentException.Store(nameof(fileName), fileName);
				if (fileStream.NullReference())
					throw new ArgumentNullException(nameof(fileStream)).StoreFileLine();
				if (utcOffset != TimeSpan.Zero)
					throw new ArgumentException("Invalid UTC offset: timestamps are already in UTC, offset must be zero!");

				// Read input file
				InclinometerElastometerData[] disregardedData = InclinometerElastometerBin.ParseFile(fileStream);

				List<InclinometerData> resultList = new List<InclinometerData>(disregardedData.Length);
				int globalIndex = 0;
				parsingErrors = new ParsingErrorCollection();

				// Post-process
				foreach (KeyValuePair<DateTime, InclinometerElastometerData> pair in GenerateTimestamps(fileName, disregardedData))
				{
					// Get data
					InclinometerElastometerData currentData = pair.Value;

					// Infinity sentinels pass IsValid, so they are filtered out here to keep only
					// finite tilt values.
					if (currentData.IsValid && !float.IsInfinity(currentData.InclinometerX) && !float.IsInfinity(currentData.InclinometerY) && !float.IsNaN(currentData.InclinometerX) && !float.IsNaN(currentData.InclinometerY))
					{
						resultList.Add(new InclinometerData(pair.Key, currentData.InclinometerX, currentData.InclinometerY));
					}
					globalIndex++;
				}

				// Set timestamp properly
				if (resultList.Any())
					fileTimestamp = resultList[0].Timestamp;
				else
				{
					// When no record is valid, the file-name time stands in for the first record's
					// time.
					if (TryParseFileNameWithoutExtension(Path.GetFileNameWithoutExtension(fileName), out var timestamp))
						fileTimestamp = timestamp;
					else
						throw new FormatException("There is no valid data in file \"" + fileName + "\n, and the timestamp of the file name can not be parsed either!");
				}

				// Return lists
				return resultList.ToArray();
			}
		}

		public class ElastometerParser : LegacyInlicnoElastoDirParserBase<ElastometerData>
		{
			/// <summary>Gets the format name for this parser</summary>
			public static string FormatName => "Zennorio Inclino-Elastometer / Elastometer";

			/// <summary>Gets whether a double value represents a valid calibration coefficent</summary>
			/// <param name="value">The value to check</param>
			public static bool IsValidCalibrationCoefficient(double value) => !double.IsNaN(value) && !double.IsInfinity(value) && value >= 0 && value <= 2;

			/// <summary>Gets or sets the C1 calibration coefficient</summary>
			public double C1
			{
				// CompareExchange with NaN as comparand never replaces the value, because NaN !=
				// NaN, so this is an atomic read of the double.
				get => Interlocked.CompareExchange(ref this.c1, double.NaN, double.NaN);
				set
				{
					if (!IsValidCalibrationCoefficient(value))
						throw new ArgumentException("Invalid value: " + value.ToString("R", CultureInfo.InvariantCulture));
					Interlocked.Exchange(ref this.c1, value);
				}
			}

			/// <summary>Gets or sets the C2 calibration coefficient</summary>
			public double C2
			{
				get => Interlocked.CompareExchange(ref this.c2, double.NaN, double.NaN);
				set
				{
					if (!IsValidCalibrationCoefficient(value))
						throw new ArgumentException("Invalid value: " + value.ToString("R", CultureInfo.InvariantCulture));
					Interlocked.Exchange(ref this.c2, value);
				}
			}

			/// <summary>Gets the pretty name of the file format used in this instance.</summary>
			public override string FileFormatName => FormatName;

			public override bool FormatUsesLocalTime => false;

			/// <summary>Gets the filter string that is used to build an open-/savefiledialog from it</summary>
			public override string FileDialogFilter => null;

			/// <summary>Gets whether this file name is formatted as it is expected by this parser for this format.</summary>
			/// <param name="fileName">The path to a file.</param>
			public override bool IsCompatibleFileName(string fileName)
			{
				if (string.IsNullOrEmpty(fileName))
					return false;
				return string.Equals(Path.GetExtension(fileName), ".bin", StringComparison.OrdinalIgnoreCase)
					&& TryParseFileNameWithoutExtension(Path.GetFileNameWithoutExtension(fileName), out _);
			}

			/// <summary>Parses the file and converts the elastometer readings into strain using the <see cref="C1"/> and <see cref="C2"/> calibration coefficients.</summary>
			/// <param name="fileName">Filename. If wrong filename, exception</param>
			/// <param name="fileStream">File contents</param>
			/// <param name="utcOffset">UTC offset of the data; must be zero.</param>
			/// <param name="fileTimestamp">Timestamp of the first valid entry, or the one in the file name.</param>
			/// <param name="parsingErrors">Additional error information.</param>
			/// <returns>Parsed data</returns>
			public override ElastometerData[] ParseFile(string fileName, Stream fileStream, TimeSpan utcOffset, out DateTime fileTimestamp, out ParsingErrorCollection parsingErrors)
			{
				if (string.IsNullOrEmpty(fileName))
					throw NamedArgumentException.Store(nameof(fileName), fileName);
				if (fileStream.NullReference())
					throw new ArgumentNullException(nameof(fileStream)).StoreFileLine();
				if (utcOffset != TimeSpan.Zero)
					throw new ArgumentException("Invalid UTC offset: timestamps are already in UTC, offset must be zero!");
				// Each coefficient is read once so that a concurrent setter cannot mix
				// coefficients within one file. NaN is the initial value and means not yet set.
				double c1 = C1;
				double c2 = C2;
				if (double.IsNaN(c1) || double.IsNaN(c2))
					throw new ArgumentException("Calibration coefficients not specified!");

				// Read input file
				InclinometerElastometerData[] disregardedData = InclinometerElastometerBin.ParseFile(fileStream);

				List<ElastometerData> resultList = new List<ElastometerData>(disregardedData.Length);
				int globalIndex = 0;
				parsingErrors = new ParsingErrorCollection();

				// Post-process
				foreach (KeyValuePair<DateTime, InclinometerElastometerData> pair in GenerateTimestamps(fileName, disregardedData))
				{
					// Get data
					InclinometerElastometerData currentData = pair.Value;

					// Strain does not depend on the inclinometer, but the whole record must still
					// pass the checksum.
					if (currentData.IsValid)
						resultList.Add(ElastometerData.FromRelativeStrain(pair.Key, ToStrain(c1, currentData.Elastometer1), ToStrain(c2, currentData.Elastometer2)));
					globalIndex++;
				}

				// Set timestamp properly
				if (resultList.Any())
					fileTimestamp = resultList[0].Timestamp;
				else
				{
					if (TryParseFileNameWithoutExtension(Path.GetFileNameWithoutExtension(fileName), out var timestamp))
						fileTimestamp = timestamp;
					else
						throw new FormatException("There is no valid data in file \"" + fileName + "\n, and the timestamp of the file name can not be parsed either!");
				}

				// Return lists
				return resultList.ToArray();
			}

			/// <summary>Converts the ushort read from the binary file (with calibration coefficient) into strain</summary>
			internal static float ToStrain(double calibrationCoefficient, ushort rawStrain) => (float)(calibrationCoefficient * rawStrain / L);

			/// <summary>Converts an already calibrated reading into strain</summary>
			internal static float ToStrain(ushort calibratedStrain) => (float)(calibratedStrain / L);

			/// <summary>Converts a micrometer reading into strain</summary>
			internal static float ToStrain(double micrometers) => (float)(micrometers / L);

			/// <summary>Divisor between the readings and strain</summary>
			private const double L = 244000.0;

			private double c1 = double.NaN;
			private double c2 = double.NaN;
		}
	}
}
