/*
 * Reads DDAR .pak recordings and turns their entries into anemometer readings or GPS coordinates,
 * and can probe a .pak file for the sensor kinds it holds. Each concrete parser inherits
 * ParserBase<T>. Its ParseDirectory resolves a real folder through NativeDirectoryPathProvider,
 * loads the first .pak file found there, cleans and quantizes the entries and hands them to the
 * subclass's OnPakFound. Every OnPakFound and both detection methods stop using data once a
 * low-voltage battery entry appears, so only what was recorded before that entry counts. The entry
 * statistics of the last loaded file stay on the parser for callers to read afterwards.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Zennorio.Core;
using Zennorio.DDAR;
using Zennorio.DDAR.DataTypes;
using Zennorio.DDAR.PakFormat;
using Mechanical3.Core;

namespace CalvoRa.Model.Common.FileFormats
{
	public static class DdarParser
	{
		/// <summary>
		/// Scans every entry whose Error is 0 and reports the inclinometer and elastometer kinds it
		/// finds. Each match overwrites the earlier one, so the caller gets the last kind seen in
		/// file order. A generic frame counts as elastometer data only when its 12-bit frame type
		/// is 0. A low-voltage battery entry ends the scan at once and keeps whatever was found
		/// before it. Both outputs stay null when nothing matches.
		/// </summary>
		public static void DetectInclinometer(string pakFilePath, out ParsedDataKind? inclinometerKind, out ParsedDataKind? elastometerKind)
		{
			// Both outputs are assigned first because the low-battery return can leave the method
			// before any match.
			inclinometerKind = null;
			elastometerKind = null;
			PakFile pakFile;
			pakFile = PakFile.LoadFrom(pakFilePath);
			var entries = pakFile.GetEntries(true, PakFile.TimestampSource.NMEA_or_RTCC);
			foreach (var entry in entries) {
				if (entry.Error == 0) {
					ParsedEntryData data = entry.ParsedEntry.Value;
					switch (data.Kind) {
						case ParsedDataKind.INC:
						case ParsedDataKind.FI2:
						case ParsedDataKind.FI3:
						case ParsedDataKind.MI:
							inclinometerKind = data.Kind;
							break;
						case ParsedDataKind.ELA:
						case ParsedDataKind.EL2:
							elastometerKind = data.Kind;
							break;
						case ParsedDataKind.GenericFrame:
							if (data.GenericFrame.FrameType12bit == 0) {
								elastometerKind = data.Kind;
							}
							break;
						case ParsedDataKind.BAT:
							if (data.BAT.IsLowVoltage) {
								return;
							}
							break;
					}
				}
			}
		}

		/// <summary>
		/// Returns the kind of the first error-free LCJ, DS2, ANT or TX20 entry. It returns null
		/// when no such entry exists or when a low-voltage battery entry comes before one.
		/// </summary>
		public static ParsedDataKind? DetectAnemometer(string pakFilePath)
		{
			PakFile pakFile;
			pakFile = PakFile.LoadFrom(pakFilePath);
			var entries = pakFile.GetEntries(true, PakFile.TimestampSource.NMEA_or_RTCC);
			foreach (var entry in entries) {
				if (entry.Error == 0) {
					ParsedEntryData data = entry.ParsedEntry.Value;
					switch (data.Kind) {
						case ParsedDataKind.LCJ:
						case ParsedDataKind.DS2:
						case ParsedDataKind.ANT:
						case ParsedDataKind.TX20:
							return data.Kind;
						case ParsedDataKind.BAT:
							if (data.BAT.IsLowVoltage) {
								return null;
							}
							break;
					}
				}
			}
			return null;
		}

		/// <summary>
		/// Lets callers read the entry statistics of any parser without knowing its element type.
		/// </summary>
		public interface IParserBase
		{
			PakFile.EntryStats PakEntryStatistics { get; }
		}

		/// <summary>
		/// Shared .pak pipeline for the DDAR parsers. ParseDirectory does the file discovery and
		/// entry cleanup, and a subclass only turns the cleaned entries into T values in
		/// OnPakFound.
		/// </summary>
		public abstract class ParserBase<T> : MultiFileParserBase<T>, IParserBase
		{
			/// <summary>
			/// Receives the filtered and quantized entries in pipeline order. The sequence is built
			/// lazily, so it is enumerated inside this call while the native folder from
			/// ParseDirectory is still open. The error collection passed in is the same one
			/// ParseDirectory hands back to its caller.
			/// </summary>
			protected abstract T[] OnPakFound(IEnumerable<ParsedEntryData> entries, ParsingErrorCollection parsingErrors, string pakFilePath);

			/// <summary>
			/// Throws ArgumentException for a null, empty or whitespace-only format name.
			/// </summary>
			protected ParserBase(string formatName)
			{
				if (string.IsNullOrWhiteSpace(formatName)) {
					throw new ArgumentException();
				}
				FileFormatName = formatName;
			}

			public override string FileFormatName { get; }

			public override bool FormatUsesLocalTime
			{
				get { return false; }
			}

			public override string FileDialogFilter
			{
				get { return null; }
			}

			/// <summary>
			/// Only the first *.pak file in the top level of the folder is read, and any others are
			/// ignored. With no pak file the result is an empty array and parsingErrors is null
			/// rather than an empty collection. PakEntryStatistics then keeps its earlier value.
			/// </summary>
			public override T[] ParseDirectory(
				IPlatformStorage storage, IStoragePath directoryPath, TimeSpan utcOffset, out ParsingErrorCollection parsingErrors)
			{
				if (storage == null) {
					throw new ArgumentNullException("storage").StoreFileLine();
				}
				if (directoryPath.NullReference()) {
					throw new ArgumentNullException("directoryPath").StoreFileLine();
				}
				// The provider either maps the storage path to a real folder or copies its files
				// into a temporary one. Disposing it at the end of this block deletes such a copy,
				// so all reading of the pak file must happen inside the block.
				using (NativeDirectoryPathProvider nativeDir = new NativeDirectoryPathProvider(storage, directoryPath)) {
					string pakFilePath = Directory
						.GetFiles(nativeDir.NativeDirectoryPath, "*.pak", SearchOption.TopDirectoryOnly)
						.FirstOrDefault();
					if (string.IsNullOrEmpty(pakFilePath)) {
						parsingErrors = null;
						return new T[0];
					}
					parsingErrors = new ParsingErrorCollection();

					PakFile pakFile;
					pakFile = PakFile.LoadFrom(pakFilePath);
					// Timestamps come from NMEA or RTCC. The entries then go through
					// RemoveInvalidEntries and QuantizeEntries before being unwrapped to their
					// parsed data.
					IEnumerable<PakEntry> entries = pakFile.GetEntries(true, PakFile.TimestampSource.NMEA_or_RTCC);
					IEnumerable<PakEntry> nonErrorous = PakFile.RemoveInvalidEntries(entries);
					IEnumerable<PakEntry> quantized = PakFile.QuantizeEntries(nonErrorous);
					IEnumerable<ParsedEntryData> parsedEntries = quantized.Select(e => e.ParsedEntry.Value);

					T[] retVal = OnPakFound(parsedEntries, parsingErrors, pakFilePath);

					// Statistics are stored after OnPakFound runs, and callers read them through
					// IParserBase.
					PakEntryStatistics = pakFile.EntryStatistics;
					int nErrors = PakEntryStatistics.NumErrors;

					return retVal;
				}
			}

			/// <summary>
			/// Set only when a pak file was parsed; until then it holds the default value.
			/// </summary>
			public PakFile.EntryStats PakEntryStatistics { get; private set; }
		}

		/// <summary>
		/// Turns LCJ entries into anemometer readings. The angle is normalized into 0 to 360
		/// degrees and rounded to whole degrees, and the speed is passed on in km/h unchanged.
		/// </summary>
		public class LCJ : ParserBase<AnemometerData>
		{
			public static string FormatName
			{
				get { return "LCJ"; }
			}

			public LCJ() : base(FormatName)
			{
			}

			protected override AnemometerData[] OnPakFound(IEnumerable<ParsedEntryData> entries, ParsingErrorCollection parsingErrors, string pakFilePath)
			{
				List<AnemometerData> list = new List<AnemometerData>();
				// Once a low-voltage battery entry is seen this flag stays true and every later
				// entry is skipped, while readings before it are kept.
				bool wasLowBatteryVoltageFound = false;
				foreach (ParsedEntryData data in entries) {
					if (!wasLowBatteryVoltageFound) {
						switch (data.Kind) {
							case ParsedDataKind.LCJ:
								// The direction is normalized first and then rounded; for example
								// -10.4 becomes 349.6 and then 350.
								var data2 = new AnemometerData(
									data.Timestamp,
									(ushort) Math.Round(FA4AnemometerParser.DegreeBetween0And360(data.LCJ.AngleInDegrees)),
									data.LCJ.SpeedInKmh,
									true);
								list.Add(data2);
								break;
							case ParsedDataKind.BAT:
								if (data.BAT.IsLowVoltage) {
									wasLowBatteryVoltageFound = true;
								}
								break;
						}
					}
				}
				return list.ToArray();
			}
		}

		/// <summary>
		/// Collects positions from GPSPOS entries and from NMEA entries that carry a position.
		/// Timestamps are not kept, only the order of the coordinates.
		/// </summary>
		public class GPS : ParserBase<GpsCoordinate>
		{
			public static string FormatName
			{
				get { return "DDAR2 GPS"; }
			}

			public GPS() : base(FormatName)
			{
			}

			/// <summary>
			/// Matches the .pak extension without regard to case, so "LOG.PAK" passes and a name
			/// without an extension does not.
			/// </summary>
			public bool IsCompatibleFileName(string fileName)
				=> string.Equals(Path.GetExtension(fileName), ".pak", StringComparison.OrdinalIgnoreCase);

			protected override GpsCoordinate[] OnPakFound(IEnumerable<ParsedEntryData> entries, ParsingErrorCollection parsingErrors, string pakFilePath)
			{
				List<GpsCoordinate> list = new List<GpsCoordinate>();
				bool wasLowBatteryVoltageFound = false;
				foreach (ParsedEntryData data in entries) {
					if (!wasLowBatteryVoltageFound) {
						switch (data.Kind) {
							case ParsedDataKind.GPSPOS:
								var gpsData1 = new GpsCoordinate(data.GPSPOS.Latitude, data.GPSPOS.Longitude);
								list.Add(gpsData1);
								break;
							case ParsedDataKind.NMEA:
								// NMEA entries without a position are skipped.
								if (!data.NMEA.HasPosition) {
									break;
								}
								var gpsData2 = new GpsCoordinate(data.NMEA.Latitude, data.NMEA.Longitude);
								list.Add(gpsData2);
								break;
							case ParsedDataKind.BAT:
								if (data.BAT.IsLowVoltage) {
									wasLowBatteryVoltageFound = true;
								}
								break;
						}
					}
				}
				return list.ToArray();
			}
		}

		/// <summary>
		/// Same flow as LCJ, but reading the DS2 wind direction and speed fields.
		/// </summary>
		public class DS2 : ParserBase<AnemometerData>
		{
			public static string FormatName
			{
				get { return "DS-2 (.PAK)"; }
			}

			public DS2() : base(FormatName)
			{
			}

			protected override AnemometerData[] OnPakFound(IEnumerable<ParsedEntryData> entries, ParsingErrorCollection parsingErrors, string pakFilePath)
			{
				List<AnemometerData> list = new List<AnemometerData>();
				bool wasLowBatteryVoltageFound = false;
				foreach (ParsedEntryData data in entries) {
					if (!wasLowBatteryVoltageFound) {
						switch (data.Kind) {
							case ParsedDataKind.DS2:
								var data2 = new AnemometerData(
									data.Timestamp,
									(ushort) Math.Round(FA4AnemometerParser.DegreeBetween0And360(data.DS2.WindDirectionInDegrees)),
									data.DS2.WindSpeedInKmh,
									true);
								list.Add(data2);
								break;
							case ParsedDataKind.BAT:
								if (data.BAT.IsLowVoltage) {
									wasLowBatteryVoltageFound = true;
								}
								break;
						}
					}
				}
				return list.ToArray();
			}
		}

		/// <summary>
		/// Builds readings from ANT frames, repairing invalid directions as it goes. Once the whole
		/// list is built it zeroes sudden speed jumps.
		/// </summary>
		public class ANT : ParserBase<AnemometerData>
		{
			public static string FormatName
			{
				get { return "Nuova Ceva ANTC"; }
			}

			public ANT() : base(FormatName)
			{
			}

			protected override AnemometerData[] OnPakFound(IEnumerable<ParsedEntryData> entries, ParsingErrorCollection parsingErrors, string pakFilePath)
			{
				List<AnemometerData> list = new List<AnemometerData>();
				bool wasLowBatteryVoltageFound = false;
				// Holds the last frame added, with its direction already repaired, so an invalid
				// direction inherits the most recent one in the list.
				AntcFrame? lastValidAntc = null;
				foreach (ParsedEntryData data in entries) {
					if (!wasLowBatteryVoltageFound) {
						switch (data.Kind) {
							case ParsedDataKind.ANT:
								var frame = data.ANT;
								if (!frame.IsValidWindDirection) {
									// With no earlier frame the direction falls back to 0 degrees.
									frame = frame.WithDirection(lastValidAntc?.WindDirectionInDegrees ?? 0);
								}
								var data2 = new AnemometerData(
									data.Timestamp,
									(ushort) Math.Round(FA4AnemometerParser.DegreeBetween0And360(frame.WindDirectionInDegrees)),
									frame.WindSpeedInKmh,
									true);
								list.Add(data2);
								lastValidAntc = frame;
								break;
							case ParsedDataKind.BAT:
								if (data.BAT.IsLowVoltage) {
									wasLowBatteryVoltageFound = true;
								}
								break;
						}
					}
				}
				// Spike pass: speeds are compared in m/s (km/h divided by 3.6). A sample is a
				// spike when the previous sample is 0 and this one exceeds 5 m/s, or when it rises
				// by at least 28 m/s. The previous sample may already have been zeroed, so a
				// sustained rise from calm keeps counting as spikes. For a run of 0 followed by
				// repeated 36 km/h, the first six samples of the rise become 0 while spikeCount
				// climbs to 5. The seventh is kept, after which no jump is seen and the count
				// resets.
				int spikeCount = 0;
				bool wasPreviousSpike = false;
				// Starts at 1 because each sample is judged against the one before it; the first
				// sample is never altered.
				for (int i = 1; i < list.Count; i++) {
					double speed = list[i].SpeedInKmh / 3.6;
					double prevSpeed = list[i - 1].SpeedInKmh / 3.6;
					if ((prevSpeed == 0 && speed > 5) || (speed - prevSpeed >= 28)) {
						if (spikeCount < 5) {
							list[i] = new AnemometerData(list[i].Timestamp, list[i].DirectionInDegrees, 0, true);
						}
						if (wasPreviousSpike) {
							spikeCount++;
						}
						wasPreviousSpike = true;
					} else {
						wasPreviousSpike = false;
						spikeCount = 0;
					}
				}
				return list.ToArray();
			}
		}
		/// <summary>
		/// Reads TX20 entries the same way as the other anemometer parsers, then returns the list
		/// after TX20AnemometerParser.GetMedianFilteredList.
		/// </summary>
		public class TX20_2023 : ParserBase<AnemometerData>
		{
			public static string FormatName
			{
				get { return "TX20_FPAK"; }
			}

			public TX20_2023() : base(FormatName)
			{
			}

			protected override AnemometerData[] OnPakFound(IEnumerable<ParsedEntryData> entries, ParsingErrorCollection parsingErrors, string pakFilePath)
			{
				List<AnemometerData> list = new List<AnemometerData>();
				bool wasLowBatteryVoltageFound = false;
				foreach (ParsedEntryData data in entries) {
					if (!wasLowBatteryVoltageFound) {
						switch (data.Kind) {
							case ParsedDataKind.TX20:
								var data2 = new AnemometerData(
									data.Timestamp,
									(ushort) Math.Round(FA4AnemometerParser.DegreeBetween0And360(data.TX20.WindDirectionDeg)),
									data.TX20.WindSpeedKmh,
									true);
								list.Add(data2);
								break;
							case ParsedDataKind.BAT:
								if (data.BAT.IsLowVoltage) {
									wasLowBatteryVoltageFound = true;
								}
								break;
						}
					}
				}
				return TX20AnemometerParser.GetMedianFilteredList(list).ToArray();
			}
		}

		/// <summary>
		/// Supplies a real file-system path for a storage directory so the pak library can open
		/// files by name. For DotNetStorage the native path is used directly. For any other
		/// storage, every file entry returned by GetEntries is copied by name into a new temporary
		/// folder, which Dispose deletes.
		/// </summary>
		internal class NativeDirectoryPathProvider : IDisposable
		{
			public string NativeDirectoryPath { get; }
			/// <summary>
			/// True only when the folder was created here, so Dispose never deletes a caller's own
			/// directory.
			/// </summary>
			private readonly bool isTemporaryDir;

			internal NativeDirectoryPathProvider(IPlatformStorage storage, IStoragePath directoryPath)
			{
				DotNetStorage dotNetStorage = storage as DotNetStorage;
				if (dotNetStorage != null) {
					NativeDirectoryPath = dotNetStorage.GetNativePath(directoryPath);
					isTemporaryDir = false;
					// An empty native path is rejected, because the path could not be resolved
					// through this storage.
					if (string.IsNullOrEmpty(NativeDirectoryPath)) {
						throw new ArgumentException("The specified IStoragePath was not created using the specified IPlatformStorage!");
					}
				} else {
					// A GUID name under the temp folder gives each provider its own directory.
					NativeDirectoryPath = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
					isTemporaryDir = true;
					try {
						Directory.CreateDirectory(NativeDirectoryPath);
						foreach (var entry in storage.GetEntries(directoryPath, true)) {
							if (entry.IsFile) {
								// Only entry.Name is used, so two entries with the same name end
								// up in one file, and the later copy replaces the earlier one
								// because FileMode.Create truncates.
								string fileName = Path.Combine(NativeDirectoryPath, entry.Name);
								using (FileStream writeStream = new FileStream(fileName, FileMode.Create, FileAccess.Write, FileShare.Read)) {
									using (Stream readStream = storage.OpenRead(entry)) {
										readStream.CopyTo(writeStream);
									}
								}
							}
						}
					}
					catch {
						// A failed copy removes the partial temporary folder before rethrowing the
						// original exception.
						Dispose();
						throw;
					}
				}
			}

			/// <summary>
			/// Can be called more than once: it deletes only while the temporary folder still
			/// exists. Any deletion error is swallowed, so disposal never throws.
			/// </summary>
			public void Dispose()
			{
				try {
					if (isTemporaryDir && Directory.Exists(NativeDirectoryPath)) {
						Directory.Delete(NativeDirectoryPath, true);
					}
				}
				catch { }
			}
		}
	}
}
