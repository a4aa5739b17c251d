using System;
using System.Linq;
using CalvoRa.Model.Common;
using CalvoRa.Model.Common.FileFormats;
using Xunit;
using static CalvoRa.Model.Common.FileFormats.DirectoryContentDetector;

namespace CalvoRa.Tests.ModelCommon
{
	[Collection(ModelTestFolder.SharedElastometerParsers)]
	public class InclinometerFormatTests : ModelTestFolder
	{
		[Fact]
		public void InclinometerCsvFolderKeepsTheLongestRunOfFiles()
		{
			// Lines are 100 ms apart, blank and junk lines keep their slot; the 12:00 file is cut off by the gap.
			foreach (string name in new[] { "10_00_00", "10_00_01", "10_00_02", "12_00_00" })
				WriteLines($"incl/2024-05-01 {name}.csv", "X=0.1234 Y=-0.0567", "", "junk", "X=1 Y=2");
			string dir = System.IO.Path.Combine(Root, "incl");

			Assert.Equal(new[] { "Inclinometer:Zennorio Inclinometer", "GPS:Zennorio Inclinometer GPS" }, Describe(DetectInclinometer(dir)));
			var data = ParseInclinometer(InclinometerCsvParser.FormatName, dir);

			Assert.Equal(6, data.Length);
			Assert.Equal((Utc(10, 0, 0), 0.1234f, -0.0567f), (data[0].Timestamp, data[0].X, data[0].Y));
			Assert.Equal((Utc(10, 0, 0, 300), 1f, 2f), (data[1].Timestamp, data[1].X, data[1].Y));
			Assert.Equal(Utc(10, 0, 2, 300), data.Last().Timestamp);
		}

		/// <summary>One 16-byte BIN record: FA 0C 44 | X(3) | Y(3) | N | N1 | N2 | byte sum of 0..13 (u16 LE).</summary>
		private static byte[] BinRecord(byte[] x, byte[] y, ushort n1, ushort n2, int checksumError = 0)
		{
			var r = new byte[] { 0xFA, 0x0C, 0x44, x[0], x[1], x[2], y[0], y[1], y[2], 0, (byte)n1, (byte)(n1 >> 8), (byte)n2, (byte)(n2 >> 8), 0, 0 };
			int sum = r.Take(14).Sum(b => b) + checksumError;
			r[14] = (byte)sum;
			r[15] = (byte)(sum >> 8);
			return r;
		}

		[Fact]
		public void InclinoElastometerBinAppliesCalibrationAndSkipsBadRecords()
		{
			byte[] minus1250 = { 0x81, 0xFA, 0x00 }, plus2500 = { 0x02, 0xF4, 0x01 }, plusInfinity = { 0x7F, 0, 0 };
			string dir = WriteBytes("bin/2024-05-01 10_00_00.bin", BinRecord(minus1250, plus2500, 24400, 48800)
				.Concat(BinRecord(minus1250, plus2500, 24400, 48800, checksumError: 1))
				.Concat(BinRecord(plusInfinity, plus2500, 12200, 0)).ToArray());

			Assert.Equal(new[] { "Inclinometer:" + InclinometerElastometerBin.InclinometerParser.FormatName,
				"Elastometer:" + InclinometerElastometerBin.ElastometerParser.FormatName, "GPS:Zennorio Inclinometer GPS" },
				Describe(DetectInclinometer(dir)));
			var tilt = ParseInclinometer(InclinometerElastometerBin.InclinometerParser.FormatName, dir);
			Assert.Throws<ArgumentException>(() => Parse(new InclinometerElastometerBin.ElastometerParser(), dir));
			var parser = (InclinometerElastometerBin.ElastometerParser)ParserFactory.GetElastometerParser(InclinometerElastometerBin.ElastometerParser.FormatName);
			parser.C1 = 1.5;
			parser.C2 = 0.5;
			var strain = Parse(parser, dir);

			Assert.Equal(new[] { (Utc(10, 0, 0), -1.25f, 2.5f) }, tilt.Select(d => (d.Timestamp, d.X, d.Y)));
			Assert.Equal(new[] { Utc(10, 0, 0), Utc(10, 0, 0, 200) }, strain.Select(d => d.Timestamp));
			Assert.Equal((0.15f, 0.1f), (strain[0].Strain1, strain[0].Strain2));
			Assert.Equal(0.075f, strain[1].Strain1);
			Assert.False(InclinometerElastometerBin.ElastometerParser.IsValidCalibrationCoefficient(2.01));
		}

		[Fact]
		public void NmeaTextGivesRmcPositionsAndSkipsBadLines()
		{
			string dir = WriteLines("gps/GPS.txt",
				"$GPGGA,123519,4807.038,N,01131.000,E,1,08,0.9,545.4,M,46.9,M,,*47",
				"$GPRMC,123519,A,4807.038,N,01131.000,E,022.4,084.4,230394,003.1,W*6A",
				"$GPRMC,123519,A,4807.038,N,01131.000,E,022.4,084.4,230394,003.1,W*00",
				"$GNRMC,123520,A,3000.000,S,01200.000,W,022.4,084.4,230394,003.1,W*FF");

			var gps = ParseGps(GpsTxtParser.FormatName, dir);

			Assert.Equal(2, gps.Length);
			Assert.Equal(48.1173, gps[0].Latitude, 6);
			Assert.Equal(11.516667, gps[0].Longitude, 6);
			Assert.Equal(new GpsCoordinate(-30, -12), GpsTxtParser.GetPosition(gps));
		}

		[Fact]
		public void DetectionFollowsTheFolderContent()
		{
			// An empty folder gives nothing; a chain of single subfolders is followed.
			Assert.Empty(DetectInclinometer(WriteLines("empty/readme.txt", "")));
			WriteLines("nested/a/b/2024-05-01 10_00_00.csv", "X=1 Y=2");
			Assert.Equal("Zennorio Inclinometer", DetectInclinometer(System.IO.Path.Combine(Root, "nested")).Get(ContentType.Inclinometer).FileFormatName);

			// A CSV folder that is no Valtevex log gives no anemometer content.
			Assert.Empty(DetectAnemometer(WriteLines("plain/data.csv", "a;b;c"), null));

			// Several CSV files while the mechanical anemometer format is expected are ambiguous.
			WriteLines("mixed/a.csv", "2024-05-01 12:00:00;18;90");
			string mixed = WriteLines("mixed/b.csv", "2024-05-01 12:00:01;18;90");
			Assert.Throws<UnknownFileFormatException>(() => DetectAnemometer(mixed, MechanicalAnemometerParser.FormatName));
		}
	}
}
