/*
 * Converts two-axis ultrasonic anemometer logs into wind readings. ParseDirectory gets parsed
 * files from ValtevexMasterSlaveData and gives each line a timestamp equal to the file's first
 * timestamp plus one delta per line. Valid lines go through ToAnemometerData, which combines the
 * two axis components into a speed in km/h and a direction in degrees.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Zennorio.Core;

namespace CalvoRa.Model.Common.FileFormats
{
	public class FA4AnemometerParser : MultiFileParserBase<AnemometerData>
	{
		private const double S = 0.04; //Delihúzott gitártekercsek alapján kiszámolhatott köz-tengelytávolság 4 cm

		private const double CalibCoeff = 1.18;

		public static string FormatName
		{
			get { return "FA4 Ultrasonic Anemometer"; }
		}
		public override string FileFormatName
		{
			get { return FormatName; }
		}
		public override bool FormatUsesLocalTime
		{
			get { return false; }
		}
		public override string FileDialogFilter
		{
			get { return null; }
		}

		public override AnemometerData[] ParseDirectory(IPlatformStorage storage, IStoragePath directoryPath, TimeSpan utcOffset, out ParsingErrorCollection parsingErrors)
		{
			var files = ValtevexMasterSlaveData.ParseDirectory(storage, directoryPath, FileFormatName, out parsingErrors);
			var results = new List<AnemometerData>();
			foreach (var file in files) {
				DateTime timestamp = file.FirstTimestamp;
				for (int lineIndex = 0; lineIndex < file.Lines.Length; lineIndex++) {
					ValtevexMasterSlaveData line = file.Lines[lineIndex];
					if (!line.IsInvalid) {
						AnemometerData? lineData = ToAnemometerData(timestamp, line);
						if (lineData != null) {
							results.Add(lineData.Value);
						}
					}
					// The timestamp advances for invalid and dropped lines too, so later lines
					// keep their place in time.
					timestamp += file.TimestampDelta;
				}
			}
			return results.ToArray();
		}

		/// <summary>
		/// Returns null when either value cannot be converted, and the caller then skips the line.
		/// Example: M3 = 30 and S2 = 40 give 3 and 4 m/s, a resultant of 5 m/s and a speed of 18
		/// km/h.
		/// </summary>
		private static AnemometerData? ToAnemometerData(DateTime lineTimestamp, ValtevexMasterSlaveData valtevex)
		{
			double oneDimSpeed1 = (valtevex.M3 / 10d); //1. tengelyen mért longitudinális szélsebesség, m/sec
			double oneDimSpeed2 = (valtevex.S2 / 10d); //2. tengelyen mért longitudinális szélsebesség, m/sec
			double resultantWindSpeed = Math.Sqrt(oneDimSpeed1 * oneDimSpeed1 + oneDimSpeed2 * oneDimSpeed2);
			double rf = DegreeBetween0And360(RadianToDegree(ToAngle(oneDimSpeed1, oneDimSpeed2)));
			ushort wd;
			float ws;
			if (CheckedHelper.TryConvert(Math.Round(rf), out wd) && CheckedHelper.TryConvert(MpsToKph(resultantWindSpeed), out ws)) {
				return new AnemometerData(lineTimestamp, wd, ws, true);
			}
			else {
				return null;
			}
		}

		/// <summary>
		/// Subtracting a quarter turn makes a pure second-axis component point to 0. For example,
		/// vx = 0 and vy = 1 give 0, while vx = 1 and vy = 0 give -pi/2, which becomes 270 degrees
		/// after normalization.
		/// </summary>
		private static double ToAngle(double vx, double vy)
		{
			const double PiTimesHalf = Math.PI * 0.5;
			return Math.Atan2(vy, vx) - PiTimesHalf;
		}

		private static double MpsToKph(double metersPerSecond)
		{
			return metersPerSecond * 3.6;
		}

		internal static double RadianToDegree(double value)
		{
			return value * (180 / Math.PI);
		}

		internal static double DegreeToRadian(double value)
		{
			return value * (Math.PI / 180); //1°=(pi/180) radián
		}

		/// <summary>
		/// Shifts the angle by whole turns into the range [0, 360); for example -90 becomes 270 and
		/// 725 becomes 5.
		/// </summary>
		internal static double DegreeBetween0And360(double degrees)
		{
			while (degrees < 0) {
				degrees += 360;
			}
			while (degrees >= 360) {
				degrees -= 360;
			}
			return degrees;
		}
	}
}
