using System;
using System.Collections.Generic;
using System.IO;
using Xunit;
using Zennorio.Core;
using Zennorio.Core.ErrorReport;

namespace CalvoRa.Tests.ErrorReport
{
	public class ErrorReportProjectTests : IDisposable
	{
		private readonly string dir = Path.Combine(Path.GetTempPath(), "calvora_tests_" + Guid.NewGuid().ToString("N"));
		private readonly DotNetStorage disk;

		public ErrorReportProjectTests()
		{
			Directory.CreateDirectory(dir);
			disk = new DotNetStorage(dir);
		}

		public void Dispose() => Directory.Delete(dir, true);

		private ErrorReportProject Open(string fileName)
		{
			var tmp = new MemoryStorage();
			var project = new ErrorReportProject(SharpZipLibFactory.Default, tmp, tmp.RootDirectory);
			project.File.Storage = disk;
			project.File.Path = disk.RootDirectory.Combine(fileName);
			return project;
		}

		[Fact]
		public void ReportArchiveSavesAndLoadsBack()
		{
			File.WriteAllText(Path.Combine(dir, "log.txt"), "log line");
			using (var project = Open("report.zip"))
			{
				project.Report.SetError(" user@example.com ", "Laptop", "dev1", "Windows 10", "RalriVio", "1.2.3", new DateTime(2024, 1, 2, 3, 4, 5, DateTimeKind.Utc), "Crash", "details", true);
				project.Report.AttachFile(ErrorReportAttachedFileType.Mechanical3JsonLogFile, disk, disk.RootDirectory.Combine("log.txt"), "logs/log.txt");
				project.File.Save();
			}

			using (var project = Open("report.zip"))
			{
				project.File.Load();
				var r = project.Report;
				Assert.Equal(new object[] { "user@example.com", "Laptop", "dev1", "Windows 10", "RalriVio", "1.2.3", new DateTime(2024, 1, 2, 3, 4, 5, DateTimeKind.Utc), "Crash", "details", true },
					new object[] { r.UserEmail, r.Hardware, r.DeviceID, r.OS, r.AppName, r.AppVersion, r.Timestamp, r.Label, r.Description, r.IsCrash });
				Assert.Equal(new[] { new KeyValuePair<string, ErrorReportAttachedFileType>("logs/log.txt", ErrorReportAttachedFileType.Mechanical3JsonLogFile) }, r.GetAttachedFiles(false));
			}
			Assert.Equal("log line", ErrorReportTests.ReadZipEntry(Path.Combine(dir, "report.zip"), "errorReport/logs/log.txt"));
		}

		[Fact]
		public void ReportWithoutErrorIsNotSavedAndUnknownStateVersionIsNotLoaded()
		{
			using (var project = Open("report.zip"))
			{
				Assert.Throws<InvalidOperationException>(() => project.File.Save());
				Assert.False(File.Exists(Path.Combine(dir, "report.zip")));
				project.Report.SetError(null, "Laptop", "dev1", "Windows 10", "RalriVio", "1.2.3", DateTime.UtcNow, "Crash", "details", false);
				project.File.Save();
			}

			// Rewrite the archive with the component state marked as a newer format version.
			var zipPath = Path.Combine(dir, "report.zip");
			var entries = new List<KeyValuePair<string, string>>();
			using (var reader = SharpZipLibFactory.Default.ReadFrom(File.OpenRead(zipPath)))
				while (reader.Read())
					using (var sr = new StreamReader(reader.OpenFile()))
						entries.Add(new KeyValuePair<string, string>(reader.Path, sr.ReadToEnd()));
			using (var writer = SharpZipLibFactory.Default.WriteTo(File.Create(zipPath)))
				foreach (var entry in entries)
				{
					var bytes = System.Text.Encoding.UTF8.GetBytes(entry.Key == "project.json" ? entry.Value.Replace("\"version\": 1", "\"version\": 2") : entry.Value);
					writer.WriteFile(entry.Key, bytes.Length, s => s.Write(bytes, 0, bytes.Length));
				}

			using (var project = Open("report.zip"))
			{
				var e = Assert.Throws<FormatException>(() => project.File.Load());
				Assert.Contains("Unknown format version", e.InnerException.Message);
				Assert.Throws<InvalidOperationException>(() => project.Report.Label);
			}
		}
	}
}
