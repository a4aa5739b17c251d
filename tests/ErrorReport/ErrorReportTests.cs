using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using Xunit;
using Zennorio.Core;
using Zennorio.Core.ErrorReport;
using Zennorio.ErrorReport;

namespace CalvoRa.Tests.ErrorReport
{
	public class ErrorReportTests : IDisposable
	{
		private readonly string dir = Path.Combine(Path.GetTempPath(), "calvora_tests_" + Guid.NewGuid().ToString("N"));
		private string ReportsDir => Path.Combine(dir, "errorReports");

		public ErrorReportTests() => Directory.CreateDirectory(dir);

		public void Dispose()
		{
			ErrorReportDirectory.UploadUrl = null;
			ErrorReportBuilder.InfoBuilder.DemystifyStackTraceCallback = null;
			Directory.Delete(dir, true);
		}

		internal static string ReadZipEntry(string zipPath, string entryPath)
		{
			using (var reader = SharpZipLibFactory.Default.ReadFrom(File.OpenRead(zipPath)))
			{
				while (reader.Read())
					if (reader.Path == entryPath)
						using (var sr = new StreamReader(reader.OpenFile()))
							return sr.ReadToEnd();
			}
			return null;
		}

		private ErrorReportBuilder CreateReport()
		{
			var builder = new ErrorReportBuilder("RalriVio", new Version(1, 2, 3, 4), "Desktop", dir, false);
			try { throw new InvalidOperationException("boom", new IOException("disk full")); }
			catch (Exception e) { builder.Info.Exception = e; }
			builder.Info.Email = "user@example.com";
			builder.Info.AddCustom("Other", "Fatal error", "False");

			File.WriteAllText(Path.Combine(dir, "app.log"), "log text");
			Directory.CreateDirectory(Path.Combine(dir, "project", "sub"));
			File.WriteAllText(Path.Combine(dir, "project", "sub", "data.csv"), "1,2");
			builder.AddFile(Path.Combine(dir, "app.log"), "logs/app.log");
			builder.AddFilesFromDirectory(Path.Combine(dir, "project"), "extracted_files/");
			return builder;
		}

		[Fact]
		public void SavedReportReadsBackWithExceptionInfoAndFiles()
		{
			ErrorReportBuilder.InfoBuilder.DemystifyStackTraceCallback = e => "demystified " + e.GetType().Name;
			var builder = CreateReport();
			builder.Info.SetErrorReportInternalException("LoadLogFiles", new FileNotFoundException("no log"));

			Assert.True(ErrorReportDirectory.TrySave(builder, ReportsDir, out string path, out Exception error), error?.ToString());
			Assert.Equal(new[] { path }, Directory.GetFiles(ReportsDir));
			Assert.EndsWith(".zip", path);

			var tmp = new MemoryStorage();
			using (var project = new ErrorReportProject(SharpZipLibFactory.Default, tmp, tmp.RootDirectory))
			{
				var disk = new DotNetStorage(ReportsDir);
				project.File.Storage = disk;
				project.File.Path = disk.RootDirectory.Combine(Path.GetFileName(path));
				project.File.Load();

				var report = project.Report;
				Assert.Equal("InvalidOperationException: boom", report.Label);
				Assert.Equal(("user@example.com", "RalriVio", "1.2.3.4", false), (report.UserEmail, report.AppName, report.AppVersion, report.IsCrash));
				foreach (var text in new[] { "boom", "demystified InvalidOperationException", "disk full", "demystified IOException", "Fatal error: False", "LoadLogFiles", "no log" })
					Assert.Contains(text, report.Description);
				Assert.Equal(new[] { "extracted_files/sub/data.csv", "logs/app.log", "report_info.json" }, report.GetAttachedFiles(false).Select(p => p.Key).OrderBy(p => p, StringComparer.Ordinal));
			}
			Assert.Equal("log text", ReadZipEntry(path, "errorReport/logs/app.log"));
			Assert.Equal("1,2", ReadZipEntry(path, "errorReport/extracted_files/sub/data.csv"));
			Assert.Contains("\"Fatal error\": \"False\"", ReadZipEntry(path, "errorReport/report_info.json"));
		}

		private sealed class Recorder : IProgress<UploadProgressInfo>
		{
			public readonly List<UploadProgressInfo> Items = new List<UploadProgressInfo>();
			public void Report(UploadProgressInfo value) { lock (Items) Items.Add(value); }
		}

		/// <summary>Answers every request with the next status code (the last one repeats) and keeps the bodies.</summary>
		private sealed class UploadServer : IDisposable
		{
			private readonly HttpListener listener = new HttpListener();
			private readonly Queue<int> statusCodes;
			public readonly List<byte[]> Bodies = new List<byte[]>();
			public Uri Url { get; }

			public UploadServer(params int[] statusCodes)
			{
				this.statusCodes = new Queue<int>(statusCodes);
				var tcp = new TcpListener(IPAddress.Loopback, 0);
				tcp.Start();
				var port = ((IPEndPoint)tcp.LocalEndpoint).Port;
				tcp.Stop();
				Url = new Uri($"http://127.0.0.1:{port}/upload/");
				listener.Prefixes.Add(Url.ToString());
				listener.Start();
				Task.Run(Serve);
			}

			private async Task Serve()
			{
				while (listener.IsListening)
				{
					HttpListenerContext context;
					try { context = await listener.GetContextAsync(); }
					catch { return; }
					var body = new MemoryStream();
					context.Request.InputStream.CopyTo(body);
					lock (Bodies)
					{
						Bodies.Add(body.ToArray());
						context.Response.StatusCode = statusCodes.Count > 1 ? statusCodes.Dequeue() : statusCodes.Peek();
					}
					context.Response.Close();
				}
			}

			public void Dispose() => listener.Close();
		}

		private static bool Contains(byte[] haystack, byte[] needle)
		{
			for (int i = 0; i + needle.Length <= haystack.Length; i++)
				if (haystack.AsSpan(i, needle.Length).SequenceEqual(needle))
					return true;
			return false;
		}

		[Fact]
		public async Task SentReportIsUploadedAndMarkedSent()
		{
			using (var server = new UploadServer(200))
			{
				ErrorReportDirectory.UploadUrl = server.Url;
				var progress = new Recorder();

				var (success, error) = await ErrorReportDirectory.TrySaveAndSendAsync(CreateReport(), ReportsDir, CancellationToken.None, progress);

				Assert.True(success, error?.ToString());
				Assert.Empty(Directory.GetFiles(ReportsDir));
				var sent = Directory.GetFiles(Path.Combine(ReportsDir, ErrorReportDirectory.SentDirectoryName)).Single();
				var bytes = File.ReadAllBytes(sent);
				Assert.True(Contains(server.Bodies.Single(), bytes));
				var last = progress.Items.Last();
				Assert.Equal((bytes.Length, bytes.Length), (last.BytesSent, last.TotalBytes));
			}
		}

		[Fact]
		public async Task FailedSendStaysUnsentAndIsSentLater()
		{
			using (var server = new UploadServer(500, 200))
			{
				ErrorReportDirectory.UploadUrl = server.Url;

				var report = CreateReport();
				var (success, error) = await ErrorReportDirectory.TrySaveAndSendAsync(report, ReportsDir, CancellationToken.None);

				Assert.False(success);
				Assert.NotNull(error);
				// Closing the window saves the report again: it stays one file.
				Assert.True(ErrorReportDirectory.TrySave(report, ReportsDir, out string again, out _));
				var unsent = Directory.GetFiles(ReportsDir).Single();
				Assert.Equal(unsent, again);

				ErrorReportDirectory.BeginSendUnsentReports(ReportsDir);
				var sentPath = Path.Combine(ReportsDir, ErrorReportDirectory.SentDirectoryName, Path.GetFileName(unsent));
				for (int i = 0; i < 200 && !File.Exists(sentPath); i++)
					await Task.Delay(50);

				Assert.True(File.Exists(sentPath));
				Assert.False(File.Exists(unsent));
				Assert.Equal(2, server.Bodies.Count);
			}
		}
	}
}
