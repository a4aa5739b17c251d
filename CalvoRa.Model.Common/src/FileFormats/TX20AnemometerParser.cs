using Zennorio.Core;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using static Mechanical3.Core.CoreExtensions;

namespace CalvoRa.Model.Common.FileFormats
{
	/// <summary>
	/// Parses a directory of master/slave log files into one averaged reading per second, going
	/// through direction repair, a three-point median filter and a one-second moving average, in
	/// that order.
	/// </summary>
	public class TX20AnemometerParser : MultiFileParserBase<AnemometerData>
	{
		// ReSharper disable once StaticMemberInGenericType
		public static string FormatName => "High-speed TX20";

		public override string FileFormatName => FormatName;

		public override bool FormatUsesLocalTime => false;

		private static float Calibrate(float speed) =>
			1.061816f * speed;

		public override string FileDialogFilter => null; // null means any file

#pragma warning disable CS8625

        public override AnemometerData[] ParseDirectory(IPlatformStorage storage, IStoragePath directoryPath, TimeSpan utcOffset, out ParsingErrorCollection parsingErrors)
        {
            // Each log line yields two readings half a line interval apart, one from M2/M3 and one
            // from S1/S2; a reading whose direction cannot be mapped to 0..359 is dropped.
            var doubledResults = ParseDirectory_2MeasurementsPerLine(storage, directoryPath, FileFormatName, out parsingErrors,
                (data, timestamp) => ToUInt16(data.M2) is { } dir ? new AnemometerData?(new AnemometerData(timestamp, dir, Calibrate(data.M3), false)) : null,
                (data, timestamp) => ToUInt16(data.S1) is { } dir ? new AnemometerData?(new AnemometerData(timestamp, dir, Calibrate(data.S2), false)) : null,
                out var firstTimestamp, out var lastTimestamp);

            // The median filter and the moving average both rely on at least one reading, so an
            // empty input stops here.
            if (doubledResults is null || doubledResults.Count == 0)
                return new AnemometerData[0];

            // The anemometer streams wind direction in the range of 0..359, but it's unable to stream some of the directions.
            // We can try to filter this error out by fixing the anomaly by repeating the last valid direction value.
            FixWindDirectionErrors(doubledResults);

            // Remove single-item outliers by looking for anomalies from a median instead of the average.
            var singleMeasurements = GetMedianFilteredList(doubledResults);

            // Finally, calculate a moving average with one value per second.

            return ConvertToMovingAverages(singleMeasurements, firstTimestamp, lastTimestamp);
        }
#pragma warning restore CS8625

        internal static List<AnemometerData>? ParseDirectory_2MeasurementsPerLine(
			IPlatformStorage storage, 
			IStoragePath directoryPath, 
			string fileFormatName,
			out ParsingErrorCollection parsingErrors,
			Func<ValtevexMasterSlaveData, DateTime, AnemometerData?> getFirstMeasurement,
			Func<ValtevexMasterSlaveData, DateTime, AnemometerData?> getSecondMeasurement,
			out DateTime firstTimestamp, out DateTime lastTimestamp)
		{
			// The callbacks are invoked once per valid line, so null is rejected before any file
			// is read.
			if (getFirstMeasurement.NullReference())
				throw new ArgumentNullException(nameof(getFirstMeasurement)).StoreFileLine();

			if (getSecondMeasurement.NullReference())
				throw new ArgumentNullException(nameof(getSecondMeasurement)).StoreFileLine();

			var doubledResults = new List<AnemometerData>();
			var parsedFiles = ValtevexMasterSlaveData.ParseDirectory(storage, directoryPath, fileFormatName, out parsingErrors);

			if (parsedFiles is null || parsedFiles.Length == 0)
			{
				firstTimestamp = lastTimestamp = DateTime.MinValue;
				return doubledResults;
			}

			firstTimestamp = parsedFiles[0].FirstTimestamp;
			// Each file overwrites this value, so it ends up as the timestamp of the last reading
			// of the last file.
			lastTimestamp = DateTime.MinValue;

			foreach (var file in parsedFiles)
			{
				var timestamp = file.FirstTimestamp;
				// Half the line interval: two readings share one line. For example, a 1 s line
				// interval gives readings at +0 s and +0.5 s.
				var timestampDelta = TimeSpan.FromTicks(file.TimestampDelta.Ticks / 2);

				for (var i = 0; i < file.Lines.Length; i++)
				{
					var line = file.Lines[i];

					if (line.IsInvalid)
					{
						// Invalid lines still advance the clock by a full line interval, so later
						// readings keep their correct timestamps.
						timestamp += timestampDelta;
						timestamp += timestampDelta;
						continue;
					}

					var val0 = getFirstMeasurement.Invoke(line, timestamp);

					if (val0 != null)
						doubledResults.Add(val0.Value);

					// The second measurement of a line is half a line interval later

					timestamp += timestampDelta;

					val0 = getSecondMeasurement.Invoke(line, timestamp);

					if (val0 != null)
						doubledResults.Add(val0.Value);

					timestamp += timestampDelta;
				}

				// Reliability of order assumes doubledTimestamps are ordered (From first source to last).
				lastTimestamp = timestamp - timestampDelta;
			}

			return doubledResults;
		}

		internal static AnemometerData[] ConvertToMovingAverages(List<AnemometerData> unpackedResults, DateTime firstTimestamp, DateTime lastTimestamp)
		{
			Debug.Assert(unpackedResults is { });

			// The whole-second rounding and the comparisons below only make sense if both bounds
			// share a known kind.
			if (firstTimestamp.Kind == DateTimeKind.Unspecified 
				|| lastTimestamp.Kind == DateTimeKind.Unspecified 
				|| firstTimestamp.Kind != lastTimestamp.Kind)
				throw new ArgumentException().StoreFileLine();

			Func<long, long> extractWholeSeconds = ticks =>
				(ticks / 10_000_000) * 10_000_000;

			firstTimestamp = new DateTime(extractWholeSeconds(firstTimestamp.Ticks), firstTimestamp.Kind);
			// The end is rounded up by one second so the last partial second still gets an output.
			// For example, 12:00:07.6 becomes 12:00:08.
			lastTimestamp = new DateTime(extractWholeSeconds(lastTimestamp.Ticks) + 10_000_000, lastTimestamp.Kind);

			var oneReadingRadius = TimeSpan.FromSeconds(.5); // ±

			var outputFrequency = TimeSpan.FromSeconds(1);

			var results = new List<AnemometerData>();
			var consideredReadings = new List<AnemometerData>();

			var idx = 0;

			// Both loops assume the input is ordered by timestamp; idx only moves forward.
			for (var now = firstTimestamp; now <= lastTimestamp; now += outputFrequency)
			{
				var thisGapStart = now - oneReadingRadius; // - ticks
                var thisGapStop = now + oneReadingRadius;  // + ticks

				// Purge readings that won't inlcude this timestamp.
				for (var i = 0; i < consideredReadings.Count;)
				{
					// The window is half-open, (now - 0.5 s, now + 0.5 s), so a reading exactly on
					// the border belongs only to the later second.
					if (consideredReadings[i].Timestamp <= thisGapStart)
						consideredReadings.RemoveAt(i);
					else
						i++;
				}

				// Add readings that will include this timestamp and move the 'idx' pointer forward (items will never be needed again)
				for (; idx < unpackedResults.Count; ++idx)
				{
					var reading = unpackedResults[idx];

					if (reading.Timestamp >= thisGapStop)
						break;

					consideredReadings.Add(reading);
				}

				// Seconds with no readings produce no output, so the result can have gaps.
				if (consideredReadings.Count == 0)
					continue; // We have some errors in reading the readings

				var directionX = 0.0;
				var directionY = 0.0;
				var totalSpeed = 0.0;

				foreach (var reading in consideredReadings)
				{
					var radians = reading.DirectionInDegrees * Math.PI / 180;
					directionX += Math.Cos(radians);
					directionY += Math.Sin(radians);
					totalSpeed += reading.SpeedInKmh;
				}

				// Directions are averaged as vectors so that readings around north don't average to south
				var totalDirection = Math.Atan2(directionY, directionX) * 180 / Math.PI;
				if (totalDirection < 0)
					totalDirection += 360;
				totalSpeed /= consideredReadings.Count;

				// Rounding can yield 360 (for example 359.6), and the modulo folds that back to 0.
				results.Add(new AnemometerData(now, (ushort)(Math.Round(totalDirection) % 360), (float)totalSpeed, true));
			}

			return results.ToArray();
		}

		/// <summary>Converts a signed direction like -300 or 356 into a uint16</summary>
		/// <param name="degrees">-359..-1 or 0..359</param>
		private static ushort? ToUInt16(short degrees) =>
			degrees < 0 ? (CheckedHelper.TryConvert(degrees + 360, out ushort u16) ? u16 : (ushort?)null) : (ushort)degrees;

		/// <summary>Fixes a specific error in the wind direction logging of these anemometers</summary>
		private static AnemometerData FixWindDirectionErrors(in AnemometerData prev, in AnemometerData curr) =>
			validDirections.Contains(curr.DirectionInDegrees) ? curr : new AnemometerData(curr.Timestamp, prev.DirectionInDegrees, prev.SpeedInKmh, true);

		/// <summary>
		/// Only the 16 compass points are valid. i * 22.5 is rounded away from even here, which
		/// gives 0, 23, 45, 68, 90, and so on.
		/// </summary>
		private static readonly HashSet<ushort> validDirections = new HashSet<ushort>(Enumerable.Range(0, 16).Select(i => (ushort)Math.Round(i * 22.5, MidpointRounding.AwayFromZero)));

		/// <summary>Fix invalid wind direction readings by repeating the last valid value (instead of an invalid)</summary>
		private static void FixWindDirectionErrors(List<AnemometerData> list)
		{
			// Starts at 1 because the first reading has no predecessor. It uses the already
			// repaired previous item, so a run of invalid directions all take the last valid one;
			// an invalid first reading is kept as is.
			for (var i = 1; i < list.Count; i++)
				list[i] = FixWindDirectionErrors(list[i - 1], list[i]);
		}

		internal static List<AnemometerData> GetMedianFilteredList(List<AnemometerData> list)
		{
			// With fewer than three readings there is no neighbour on both sides, so the list is
			// copied unchanged.
			if (list.Count < 3)
				return new List<AnemometerData>(list);

			var results = new List<AnemometerData>(list.Count);
			// Placeholder for the first reading, filled in once results[1] exists.
			results.Add(default);

			for (var i = 1; i < list.Count - 1; i++)
				results.Add(GetMedianItem(list, i));

			// The two end readings have only one neighbour each, so they take the filtered value
			// of their neighbour but keep their own timestamps.
			results[0] = new AnemometerData(list[0].Timestamp, results[1].DirectionInDegrees, results[1].SpeedInKmh, true);
			results.Add(new AnemometerData(list[list.Count - 1].Timestamp, results[results.Count - 1].DirectionInDegrees, results[results.Count - 1].SpeedInKmh, true));

			return results;
		}

		/// <summary>
		/// Gets the most similar value of three candidates; where the one with least similarity is ignored
		/// </summary>
		private static AnemometerData GetMedianItem(List<AnemometerData> list, int idx)
		{
			var finalTimestamp = list[idx].Timestamp;
			var final = SelectMedian(list[idx - 1], list[idx], list[idx + 1]);

			return new AnemometerData(finalTimestamp, final.DirectionInDegrees, final.SpeedInKmh, false);
		}

		/// <summary>
		/// The choice uses speed only; the selected reading's direction comes along with it.
		/// </summary>
		internal static AnemometerData SelectMedian(in AnemometerData a, in AnemometerData b, in AnemometerData c)
		{
			var aS = a.SpeedInKmh;
			var bS = b.SpeedInKmh;
			var cS = c.SpeedInKmh;

			// The reading whose speed lies between the other two is the median

			if ((aS <= bS && bS <= cS) || (aS >= bS && bS >= cS)) // 'b' in the middle
				return b;

			if ((bS <= aS && aS <= cS) || (bS >= aS && aS >= cS)) // 'a' in the middle
				return a;

			if ((aS <= cS && cS <= bS) || (aS >= cS && cS >= bS)) // 'c' in the middle
				return c;

			// Only reached when a speed is NaN.
			return b;
		}
	}
}
