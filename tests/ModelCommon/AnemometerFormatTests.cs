using System;
using System.IO;
using System.Linq;
using CalvoRa.Model.Common;
using CalvoRa.Model.Common.FileFormats;
using Xunit;

namespace CalvoRa.Tests.ModelCommon
{
	public class AnemometerFormatTests : ModelTestFolder
	{
		/// <summary>Two Valtevex log files, 10 s apart with 10 lines each (1 s per line); line(i) gives line i.</summary>
		private string WriteValtevexLogs(string folder, Func<int, string> line)
		{
			WriteLines(folder + "/20240501100000.csv", Enumerable.Range(0, 10).Select(line).ToArray());
			return WriteLines(folder + "/20240501100010.csv", Enumerable.Range(10, 10).Select(line).ToArray());
		}

		private static string DetectedFormat(string dir)
			=> DirectoryContentDetector.DetectAnemometer(dir, null).Get(DirectoryContentDetector.ContentType.Anemometer).FileFormatName;

		[Fact]
		public void Fa4LogsAreDetectedAndGiveSpeedAndDirectionPerLine()
		{
			// M3 and S2 are signed wind components in 0.1 m/s.
			string dir = WriteValtevexLogs("fa4", i => i % 2 == 0 ? "M 001 0090 0030 S 0000 0040" : "M 001 0090 -030 S 0000 -040");

			Assert.Equal(new[] { "Anemometer:FA4 Ultrasonic Anemometer", "GPS:Zennorio Inclinometer GPS" },
				Describe(DirectoryContentDetector.DetectAnemometer(dir, null)));
			var data = ParseAnemometer(FA4AnemometerParser.FormatName, dir);

			Assert.Equal(20, data.Length);
			Assert.Equal((Utc(10, 0, 0), (ushort)323, 18f), (data[0].Timestamp, data[0].DirectionInDegrees, data[0].SpeedInKmh));
			Assert.Equal((Utc(10, 0, 1), (ushort)143), (data[1].Timestamp, data[1].DirectionInDegrees));
			Assert.Equal(Utc(10, 0, 10), data[10].Timestamp);
		}

		[Fact]
		public void Ds2LogsGiveTwoCalibratedReadingsPerLineAveragedPerSecond()
		{
			// (M2 direction, M3 speed in 0.1 m/s) and (S1, S2) half a line apart.
			string dir = WriteValtevexLogs("ds2", i => "M 001 0090 0100 S 0100 0100");

			Assert.Equal(DS2AnemometerParser.FormatName, DetectedFormat(dir));
			var data = ParseAnemometer(DS2AnemometerParser.FormatName, dir);

			Assert.Equal(Utc(10, 0, 1), data[1].Timestamp);
			Assert.Equal(95, data[1].DirectionInDegrees);
			Assert.Equal(36 * 0.964454, data[1].SpeedInKmh, 3);
		}

		[Fact]
		public void Tx20LogsRepairDirectionsAndDropSpeedSpikes()
		{
			// Line 3 has a direction off the compass points, line 5 a single speed spike.
			string dir = WriteValtevexLogs("tx20", i => i == 3 ? "M 001 0100 0010 S 0090 0010"
				: i == 5 ? "M 001 0090 0100 S 0090 0010" : "M 001 0090 0010 S 0090 0010");

			Assert.Equal(TX20AnemometerParser.FormatName, DetectedFormat(dir));
			var data = ParseAnemometer(TX20AnemometerParser.FormatName, dir);

			// One average per second; the last half-second reading forms its own.
			Assert.Equal(21, data.Length);
			Assert.All(data, d => Assert.Equal(90, d.DirectionInDegrees));
			Assert.All(data, d => Assert.Equal(10.61816, d.SpeedInKmh, 3));
			Assert.Equal(Utc(10, 0, 20), data.Last().Timestamp);

			// 22.5 degrees rounds to the compass point 23, a valid reading like 90.
			string nne = WriteValtevexLogs("tx20nne", i => i < 10 ? "M 001 0090 0010 S 0090 0010" : "M 001 0023 0010 S 0023 0010");
			Assert.Equal(23, ParseAnemometer(TX20AnemometerParser.FormatName, nne).Last().DirectionInDegrees);
		}

		[Fact]
		public void MechanicalCsvIsShiftedByTheUtcOffset()
		{
			string dir = WriteLines("mech/wind2024_05_01_12_00_00.csv",
				"2024-05-01 12:00:00;18;-90", "2024-05-01 12:00:01;20;45", "garbage", "2024-05-01 12:00:02;1.5;45");

			Assert.Equal(MechanicalAnemometerParser.FormatName, DetectedFormat(dir));
			var data = ParseAnemometer(MechanicalAnemometerParser.FormatName, dir, TimeSpan.FromHours(2));

			Assert.Equal(2, data.Length);
			Assert.Equal((Utc(10, 0, 0), (ushort)270, 18f), (data[0].Timestamp, data[0].DirectionInDegrees, data[0].SpeedInKmh));
			Assert.Equal(DateTimeKind.Utc, data[0].Timestamp.Kind);
		}

		[Fact]
		public void LutronXlsTextConvertsUnitsAndStopsAtAnUnknownUnit()
		{
			string dir = WriteLines("lutron/AMC001.XLS", "Place\tDate\tTime\tValue\tUnit",
				"1\t2024/05/01\t12:00:00\t5,5\tm/S", "2\t2024/05/01\t12:00:01\t20,0\tkm/H",
				"3\t2024/05/01\t12:00:02\t1,0\tft/min", "4\t2024/05/01\t12:00:03\t9,0\tkm/H");

			Assert.Equal(LutronAnemometerParser.FormatName, DetectedFormat(dir));
			var data = ParseAnemometer(LutronAnemometerParser.FormatName, dir, TimeSpan.FromHours(1));

			Assert.Equal(new[] { Utc(11, 0, 0), Utc(11, 0, 1) }, data.Select(d => d.Timestamp));
			Assert.Equal(new[] { 19.8f, 20f }, data.Select(d => (float)Math.Round(d.SpeedInKmh, 3)));
			Assert.All(data, d => Assert.Equal(0, d.DirectionInDegrees));
		}

		[Fact]
		public void MessagePackFilesReadBackWhatTheParsersWrite()
		{
			AnemometerData[] wind = { new AnemometerData(Utc(10, 0, 0, 250), 359, 12.5f, true), new AnemometerData(Utc(10, 0, 1), 0, 0f, true) };
			InclinometerData[] tilt = { new InclinometerData(Utc(10, 0, 0, 100), 0.25f, -1.5f) };
			ElastometerData[] strain = { ElastometerData.FromRelativeStrain(Utc(10, 0, 0), 0.001f, 0.002f) };
			GpsCoordinate[] gps = { new GpsCoordinate(47.5, 19.05) };

			T[] RoundTrip<T>(MultiFileParserBase<T> parser, T[] data)
			{
				string dir = Path.Combine(Root, parser.FileFormatName.Replace(' ', '_').Replace('(', '_').Replace(')', '_'));
				Directory.CreateDirectory(dir);
				using (var stream = File.Create(Path.Combine(dir, "parsed_data.msgpack")))
					((MsgPackParsedFormatBase<T>)parser).WriteTo(stream, new ArraySegment<T>(data));
				return Parse(parser, dir);
			}

			Assert.Equal(wind, RoundTrip(ParserFactory.GetAnemometerParser(MsgPackAnemometerParser.FormatName), wind));
			Assert.Equal(tilt, RoundTrip(ParserFactory.GetInclinometerParser(MsgPackInclinometerParser.FormatName), tilt));
			Assert.Equal(strain, RoundTrip(ParserFactory.GetElastometerParser(MsgPackElastometerParser.FormatName), strain));
			Assert.Equal(gps, RoundTrip(ParserFactory.GetGpsParser(MsgPackGpsParser.FormatName), gps));
		}
	}
}
