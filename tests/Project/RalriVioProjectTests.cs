using System;
using System.IO;
using System.Linq;
using System.Text;
using CalvoRa.Model.Common;
using CalvoRa.Model.Common.FileFormats;
using CalvoRa.Model.Common.Project;
using CalvoRa.Tests.ModelCommon;
using ICSharpCode.SharpZipLib.Zip;
using Newtonsoft.Json.Linq;
using Xunit;

namespace CalvoRa.Tests.Project
{
	/// <summary>
	/// xUnit runs test classes of one collection one after another, never in parallel.
	/// </summary>
	[Collection(ModelTestFolder.SharedElastometerParsers)]
	public class RalriVioProjectTests : ModelTestFolder
	{
		private static readonly string MechanicalFormat = MechanicalAnemometerParser.FormatName;
		private static readonly string InclinometerFormat = InclinometerCsvParser.FormatName;

		// Mechanical anemometer log in local time (UTC+2): 10 lines, 1 s apart.
		private string WriteAnemometerDir()
			=> WriteLines("wind/wind2024_05_01_12_00_00.csv", Enumerable.Range(0, 10).Select(i => $"2024-05-01 12:00:{i:00};{10 + i};{(i == 3 ? -90 : 45)}").ToArray());

		// Zennorio Inclinometer folder: two files, 100 ms per line, UTC.
		private string WriteInclinometerDir()
		{
			// 20 lines at 100 ms span 2 s, so the second file's time, 10:00:02, follows straight
			// on from this one.
			WriteLines("incl/2024-05-01 10_00_00.csv", Enumerable.Range(0, 20).Select(i => $"X={i * 0.01:0.00} Y=-0.5").ToArray());
			return WriteLines("incl/2024-05-01 10_00_02.csv", Enumerable.Range(0, 20).Select(i => $"X=0.3 Y={i * 0.02:0.00}").ToArray());
		}

		// Inclino-elastometer BIN folder: 16-byte records at 10 Hz (tilt = sign/integer byte + thousandths).
		private string WriteInclinoElastometerBinDir()
		{
			string dir = null;
			// File times step by 2 s: 20 records at 10 Hz fill 10:00:00 to 10:00:01.9, so the
			// second file starts at 10:00:02. Both files land in the same folder, so the last
			// returned path serves for both.
			for (int file = 0; file < 2; file++)
				dir = WriteBytes($"bin/2024-05-01 10_00_0{2 * file}.bin", Enumerable.Range(0, 20).SelectMany(i =>
				{
					var b = new byte[16] { 0xFA, 0x0C, 0x44, (byte)(0x80 | file), (byte)(10 * i), 0, 0, 0xF4, 0x01, 1, (byte)i, 1, 0, 2, 0, 0 };
					// The last two bytes hold the sum of the first 14, low byte first; at most 14
					// × 255 = 3570, so it always fits in 16 bits.
					int sum = b.Take(14).Sum(x => x);
					b[14] = (byte)sum;
					b[15] = (byte)(sum >> 8);
					return b;
				}).ToArray());
			return dir;
		}

		private static string[] EntryNames(string zipPath)
		{
			// ToArray runs inside the using block; a lazy sequence would be read after the archive
			// is closed.
			using (var zip = new ZipFile(zipPath))
				return zip.Cast<ZipEntry>().Select(e => e.Name).ToArray();
		}

		[Fact]
		public void NewProjectWithRawDataSurvivesSaveAndOpen()
		{
			var project = RalriVioProject.CreateNew(true, Path.Combine(Root, "x1"));
			// Local 12:00:00 with a 2 h offset becomes 10:00:00 UTC, as asserted below.
			project.Anemometer.AddRawData(WriteAnemometerDir(), MechanicalFormat, TimeSpan.FromHours(2));
			project.Inclinometer.AddRawData(WriteInclinoElastometerBinDir(), InclinometerElastometerBin.InclinometerParser.FormatName, TimeSpan.Zero);
			project.GPS.SetFileFormat(GpsTxtParser.FormatName);
			project.Elastometer.SetFileFormat(0.5, 1.5, InclinometerElastometerBin.ElastometerParser.FormatName);
			var r = project.RalriVio;
			// The surrounding spaces are gone after reopening; the loaded project holds "Park 7".
			r.TreeLocation = "  Park 7 ";
			r.TreeSpeciesId = 1;
			r.ReferenceWindSpeedInKmh = 100;
			r.StatisticalWindowLength = TimeSpan.FromMinutes(10);
			r.MaxMergeError = TimeSpan.FromMilliseconds(500);
			// Under one millisecond is saved as zero, which no project could load again.
			Assert.Throws<ArgumentOutOfRangeException>(() => r.MaxMergeError = TimeSpan.FromTicks(5000));
			// 5000 ticks are 0.5 ms; the window length has the same one-millisecond floor.
			Assert.Throws<ArgumentOutOfRangeException>(() => r.StatisticalWindowLength = TimeSpan.FromTicks(5000));
			r.SelectedTimeRangeMin = Utc(10, 0, 1);
			r.SelectedTimeRangeMax = Utc(10, 0, 8);
			r.IsOutOfLeaf = true;
			Assert.True(project.HasChanged);

			var wind = project.Anemometer.ReParseRawData(out _, out _, out _);
			Assert.Equal(10, wind.Length);
			Assert.Equal(Utc(10, 0, 0), wind[0].Timestamp);
			Assert.Equal(270, wind[3].DirectionInDegrees);
			var (incl, strain, _) = project.Inclinometer.ReParseRawData(out _, out _, out _, out string inclFormat, out _);
			Assert.Equal(InclinometerElastometerBin.InclinometerParser.FormatName, inclFormat);
			// Two files of 20 records each.
			Assert.Equal(40, incl.Length);
			Assert.Equal((-1.05f, 0.5f), (incl[25].X, incl[25].Y));
			Assert.Equal(0.5 * 257 / 244000, strain[1].Strain1, 6);

			string fdr = Path.Combine(Root, "tree.fdr");
			project.SaveTo(fdr, null, null);
			var names = EntryNames(fdr);
			Assert.Contains("project.json", names);
			Assert.Contains("ralriVio/ralriVio.json", names);
			Assert.Contains("anemometer/raw_data/wind2024_05_01_12_00_00.csv", names);
			Assert.Contains("inclinometer/raw_data/2024-05-01 10_00_02.bin", names);

			var opened = RalriVioProject.LoadFrom(fdr, Path.Combine(Root, "x2"));
			var o = opened.RalriVio;
			// The creation date is kept to whole seconds: 12:00:00.734 comes back as 12:00:00.
			Assert.Equal(project.CreationDate.AddTicks(-(project.CreationDate.Ticks % TimeSpan.TicksPerSecond)), opened.CreationDate);
			Assert.True(o.IsRalriVio);
			Assert.Equal("Park 7", o.TreeLocation);
			Assert.Equal(1, o.TreeSpeciesId);
			Assert.Equal(100f, o.ReferenceWindSpeedInKmh);
			Assert.Equal(TimeSpan.FromMinutes(10), o.StatisticalWindowLength);
			Assert.Equal(TimeSpan.FromMilliseconds(500), o.MaxMergeError);
			Assert.Equal(r.SelectedTimeRangeMin, o.SelectedTimeRangeMin);
			Assert.Equal(r.SelectedTimeRangeMax, o.SelectedTimeRangeMax);
			Assert.True(o.IsOutOfLeaf);
			Assert.Equal(MechanicalFormat, opened.Anemometer.RawFileFormat);
			Assert.Equal(TimeSpan.FromHours(2), opened.Anemometer.UtcOffset);
			Assert.Equal(GpsTxtParser.FormatName, opened.GPS.RawFileFormat);
			Assert.Equal((0.5, 1.5), (opened.Elastometer.C1, opened.Elastometer.C2));
			// Right after loading, wind data is parsed from the raw files, not taken from a cache.
			Assert.Equal(wind, opened.Anemometer.ReParseRawData(out _, out _, out bool cached));
			Assert.False(cached);
			var reopened = opened.Inclinometer.ReParseRawData(out _, out _, out _, out _, out _);
			Assert.Equal(incl, reopened.Item1);
			Assert.Equal(strain, reopened.Item2);
			// ralriVio.json stores the species' Latin name next to its id; id 1 is Quercus robur
			// in the taxonomy table.
			Assert.Equal("Quercus robur", (string)opened.Files.ReadJsonFrom("ralriVio/ralriVio.json")["treeSpecies"]["latin"]);

			opened.Files.CleanExtractionDir(throwIfContentIsFile: true);
			Assert.Empty(Directory.GetFileSystemEntries(opened.Files.ExtractedFilesDir));
		}

		[Fact]
		public void LegacyVersion1ArchiveImportsSettingsAndRawData()
		{
			var expectedWind = new[] { new AnemometerData(Utc(11, 0, 0), 45, 10, true) };
			string fdr = Path.Combine(Root, "old.fdr");
			using (var zip = new ZipOutputStream(File.Create(fdr)))
			{
				void Add(string name, Action<Stream> write)
				{
					zip.PutNextEntry(new ZipEntry(name));
					var buffer = new MemoryStream();
					write(buffer);
					buffer.WriteTo(zip);
				}
				void AddText(string name, string text) => Add(name, s => s.Write(Encoding.UTF8.GetBytes(text)));

				// The v1 layout: flat setting keys in project.json, raw folders named raw_<sensor>
				// and parsed MessagePack files at the root, instead of one folder per sensor.
				AddText("project.json", new JObject
				{
					["ProjectVersion"] = 1, ["CreationDate"] = "2020-01-02T03:04:05Z",
					["AnemometerFileFormat"] = MechanicalFormat, ["AnemometerUtcOffset"] = "01:00",
					["InclinometerFileFormat"] = InclinometerFormat, ["InclinometerUtcOffset"] = "00:00",
					["GpsFileFormat"] = GpsTxtParser.FormatName, ["TreeLocation"] = "Old oak",
					["ReferenceWindSpeedInKmh"] = 110.5, ["StatisticalWindowLength"] = "00:07:00.000", ["MaxMergeError"] = "00:00:02.000",
				}.ToString());
				// 12:00:00 local with the 01:00 offset is 11:00:00 UTC, matching the cached data
				// in parsed_anemometer.msgpack.
				AddText("raw_anemometer/wind2024_05_01_12_00_00.csv", "2024-05-01 12:00:00;10;45\n");
				AddText("raw_inclinometer/2024-05-01 11_00_00.csv", "X=0.1 Y=0.2\nX=0.3 Y=0.4\n");
				Add("parsed_anemometer.msgpack", s => new MsgPackAnemometerParser().WriteTo(s, new ArraySegment<AnemometerData>(expectedWind), false));
				Add("parsed_inclinometer.msgpack", s => new MsgPackInclinometerParser().WriteTo(s, new ArraySegment<InclinometerData>(new InclinometerData[0]), false));
				Add("parsed_gps.msgpack", s => new MsgPackGpsParser().WriteTo(s, new ArraySegment<GpsCoordinate>(new GpsCoordinate[0]), false));
			}

			// The cached MessagePack data of the v1 archive reads back through LegacyCalvoRaProject.
			using (var stream = File.OpenRead(fdr))
			using (var legacy = LegacyCalvoRaProject.LoadFrom(stream))
				Assert.Equal(expectedWind, legacy.GetAnemometerData());

			var project = RalriVioProject.LoadFrom(fdr, Path.Combine(Root, "x"));
			Assert.Equal(new DateTime(2020, 1, 2, 3, 4, 5, DateTimeKind.Utc), project.CreationDate);
			Assert.Equal("Old oak", project.RalriVio.TreeLocation);
			Assert.Equal(110.5f, project.RalriVio.ReferenceWindSpeedInKmh);
			Assert.Equal(TimeSpan.FromMinutes(7), project.RalriVio.StatisticalWindowLength);
			Assert.Equal(TimeSpan.FromSeconds(2), project.RalriVio.MaxMergeError);
			Assert.Equal(TimeSpan.FromHours(1), project.Anemometer.UtcOffset);
			Assert.Equal(GpsTxtParser.FormatName, project.GPS.RawFileFormat);
			Assert.Equal(expectedWind, project.Anemometer.ReParseRawData(out _, out _, out _));
			var incl = project.Inclinometer.ReParseRawData(out _, out _, out _, out _, out _).Item1;
			Assert.Equal(new[] { 0.1f, 0.3f }, incl.Select(d => d.X));
			// The temporary folder used while importing v1 raw data is removed once the import is
			// done.
			Assert.False(Directory.Exists(Path.Combine(project.Files.ExtractedFilesDir, "tmp_legacy_raw_data")));
		}

		[Fact]
		public void OpeningAFileThatIsNoProjectArchiveFails()
		{
			string notZip = Path.Combine(Root, "text.fdr");
			File.WriteAllText(notZip, "this is not a zip archive");
			// Not an I/O error: MainViewModel.OpenProjectAsync shows those as a plain message box,
			// every other failure goes to the error report.
			Assert.Throws<ZipException>(() => RalriVioProject.LoadFrom(notZip, Path.Combine(Root, "x1")));

			string noProjectJson = Path.Combine(Root, "empty.fdr");
			using (var zip = new ZipOutputStream(File.Create(noProjectJson)))
				zip.PutNextEntry(new ZipEntry("readme.txt"));
			// A valid archive without project.json is a format error, not a zip error.
			Assert.Throws<FormatException>(() => RalriVioProject.LoadFrom(noProjectJson, Path.Combine(Root, "x2")));
		}

		[Fact]
		public void LeanCopyLeavesOutRawDataAndHoldsDirectoryHashes()
		{
			var project = RalriVioProject.CreateNew(false, Path.Combine(Root, "x"));
			project.Anemometer.AddRawData(WriteAnemometerDir(), MechanicalFormat, TimeSpan.Zero);
			project.Inclinometer.AddRawData(WriteInclinometerDir(), InclinometerFormat, TimeSpan.Zero);
			string anemometerHash = DirectoryHash.From(project.Anemometer.ExtractedRawFilesDirPath);
			// A fake parse cache: it must stay out of the lean copy and be deleted by Clear.
			string parsedCache = Path.Combine(project.Files.ExtractedFilesDir, "anemometer", "parsed_data.msgpack");
			File.WriteAllText(parsedCache, "cache");

			string lean = project.SaveLeanProjectCopy();
			try
			{
				var names = EntryNames(lean);
				// The lean copy carries no raw or parsed data; dirhashes.json records the hash of
				// each raw folder instead, keyed by its archive path with a trailing slash.
				Assert.DoesNotContain(names, n => n.Contains("raw_data") || n.Contains("parsed_data"));
				Assert.Contains("anemometer/anemometer.json", names);
				using (var zip = new ZipFile(lean))
				using (var reader = new StreamReader(zip.GetInputStream(zip.GetEntry("dirhashes.json"))))
				{
					var hashes = JObject.Parse(reader.ReadToEnd());
					Assert.Equal(anemometerHash, (string)hashes["anemometer/raw_data/"]);
					Assert.Equal(project.Inclinometer.GetDirectoryHash(out _), (string)hashes["inclinometer/raw_data/"]);
				}
				// dirhashes.json is written only into the archive, not left in the extraction
				// folder.
				Assert.False(File.Exists(Path.Combine(project.Files.ExtractedFilesDir, "dirhashes.json")));
			}
			finally
			{
				File.Delete(lean);
			}

			string hashZip = project.Anemometer.SaveDirHashZip();
			try
			{
				// The zip is named after the folder hash and holds the raw files at its root,
				// without the anemometer/raw_data/ prefix.
				Assert.Equal(anemometerHash + ".zip", Path.GetFileName(hashZip));
				Assert.Equal(new[] { "wind2024_05_01_12_00_00.csv" }, EntryNames(hashZip));
			}
			finally
			{
				File.Delete(hashZip);
			}

			project.Anemometer.Clear();
			Assert.False(File.Exists(parsedCache));
			// With no raw data left there is nothing to pack, so the result is null.
			Assert.Null(project.Anemometer.SaveDirHashZip());
		}

		[Fact]
		public void DirectoryHashFollowsContentOnly()
		{
			string a = WriteLines("a/1.csv", "x"), b = WriteLines("b/1.csv", "x");
			WriteLines("a/sub/2.csv", "y");
			WriteLines("b/sub/2.csv", "y");
			string hash = DirectoryHash.From(a);
			// Same files under the same relative paths give the same hash; the folder's own path
			// does not count.
			Assert.Equal(hash, DirectoryHash.From(b));
			// The hash is used as a file name, so it must hold no characters invalid in file
			// names.
			Assert.Equal(-1, hash.IndexOfAny(Path.GetInvalidFileNameChars()));

			WriteLines("b/sub/2.csv", "z");
			Assert.NotEqual(hash, DirectoryHash.From(b));
			// Content is restored first so that only the move differs: relative paths are part of
			// the hash.
			WriteLines("b/sub/2.csv", "y");
			File.Move(Path.Combine(b, "sub", "2.csv"), Path.Combine(b, "2.csv"));
			Assert.NotEqual(hash, DirectoryHash.From(b));
		}

		[Fact]
		public void ExportWritesTheChosenColumnsInsideTheRange()
		{
			DateTime t0 = Utc(10, 0, 0);
			var wind = Enumerable.Range(0, 5).Select(i => new AnemometerData(t0.AddSeconds(i), (ushort)(90 + i), 10 + i, true)).ToArray();
			var incl = Enumerable.Range(0, 5).Select(i => new InclinometerData(t0.AddSeconds(i), 0.5f + i, 9)).ToArray();
			var strain = new[] { ElastometerData.FromRelativeStrain(t0.AddSeconds(2), 0.002f, 0.001f) };
			string csv = Path.Combine(Root, "export.csv");

			// Both range ends are inclusive: the rows at 1 s and 3 s are written.
			DataExport.ExportTo(csv, t0.AddSeconds(1), t0.AddSeconds(3), wind, incl, strain,
				true, true, false, false, true, false, false);

			// Strain 0.002 is written as 2 ‰; timestamps with no strain sample get an empty cell.
			Assert.Equal(new[]
			{
				"Timestamp (UTC),Wind direction (°),Wind speed (km/h),Inclination X (°),Strain 1 (‰)",
				"2024-05-01 10:00:01.000,91,11,1.5,",
				"2024-05-01 10:00:02.000,92,12,2.5,2",
				"2024-05-01 10:00:03.000,93,13,3.5,",
			}, File.ReadAllLines(csv));
		}
	}
}
