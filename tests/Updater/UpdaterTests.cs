using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Xunit;
using Zennorio.Updater2.WPF;
using Zennorio.Utils;

namespace CalvoRa.Tests.Updater
{
	public class UpdaterTests : IDisposable
	{
		/// <summary>
		/// A fresh folder per test instance; Dispose deletes it.
		/// </summary>
		private readonly string tempDir = Path.Combine(Path.GetTempPath(), "updater-tests-" + Guid.NewGuid().ToString("N"));
		private readonly TestServer server = new TestServer();
		private readonly TestApp app = new TestApp();

		// LatestAppInstaller parks a pool thread for its 2 s timeout on every request, and .NET's
		// synchronous HttpWebRequest waits on pool threads too: without spare threads the first
		// requests of a run can miss the 2 s timeout.
		static UpdaterTests() => ThreadPool.SetMinThreads(Math.Max(32, Environment.ProcessorCount), 32);

		public UpdaterTests() => Directory.CreateDirectory(tempDir);

		public void Dispose()
		{
			server.Dispose();
			Directory.Delete(tempDir, true);
		}

		/// <summary>
		/// Lower-case hex; one caller passes it upper-cased and still succeeds, so the digest check
		/// ignores case.
		/// </summary>
		private static string Md5(byte[] bytes) => BitConverter.ToString(MD5.HashData(bytes)).Replace("-", "").ToLowerInvariant();

		private static string Metadata(string version, string extra = "") =>
			"{\"version\":\"" + version + "\",\"releaseDate\":\"2024-05-01T10:00:00Z\",\"md5\":\"0123456789abcdef0123456789abcdef\","
			+ "\"mirrors\":[\"http://127.0.0.1/a/setup.exe\",\"http://127.0.0.1/b/setup.exe\"]" + extra + "}";

		[Fact]
		public void LatestInfoIsReadAndTellsUpdateFromDowngrade()
		{
			server.Serve("/app/update.json", Metadata("1.3.0", ",\"offerDowngradeFor\":[\"1.4.0\"],\"device_specific\":{\"00000000-1111-2222-3333-444444444444\":\"other.json\"}"));
			var clientInfo = LatestAppInstaller.MetadataFileUrl.GetClientInfoDict(new Version(1, 2, 0), tempDir);

			LatestAppInstaller info = LatestAppInstaller.DownloadLatestInfo(server.Url + "app/update.json?version=1.2.0", clientInfo, app, tempDir);

			Assert.Equal(new Version(1, 3, 0), info.Version);
			Assert.Equal(new DateTime(2024, 5, 1, 10, 0, 0, DateTimeKind.Utc), info.ReleaseDate);
			Assert.Equal(2, info.Mirrors.Length);
			Assert.True(info.OfferDowngrade(new Version(1, 4, 0)));
			Assert.False(info.OfferDowngrade(new Version(1, 5, 0)));
			Assert.Equal("1.2.0", clientInfo["version"]);
			// The device-specific key is not this machine's UUID, so only one file is fetched.
			Assert.Equal(new[] { "/app/update.json" }, server.Requests.Select(r => r.AbsolutePath));
		}

		[Fact]
		public void LatestInfoFollowsTheDeviceSpecificFileOfThisMachine()
		{
			string uuid = ZennorioUtils.TryGetSystemUUID(tempDir);
			Assert.Equal(uuid, ZennorioUtils.TryGetSystemUUID(tempDir));
			// The key is written in upper case, so matching it against this machine's UUID ignores
			// case.
			server.Serve("/app/update.json", Metadata("1.3.0", ",\"device_specific\":{\"" + uuid.ToUpperInvariant() + "\":\"beta.json\"}"));
			server.Serve("/app/beta.json", Metadata("2.0.0"));

			LatestAppInstaller info = LatestAppInstaller.DownloadLatestInfo(server.Url + "app/update.json?uid=1", null, app, tempDir);

			Assert.Equal(new Version(2, 0, 0), info.Version);
			// The query of the first URL is carried over to the device-specific file.
			Assert.Equal("/app/beta.json?uid=1", server.Requests.Last().PathAndQuery);
		}

		[Fact]
		public void LatestInfoFailureIsLoggedAndGivesNull()
		{
			// A 404 is logged as one error and gives null instead of throwing.
			Assert.Null(LatestAppInstaller.DownloadLatestInfo(server.Url + "app/missing.json", null, app, tempDir));
			Assert.Single(app.Errors);
		}

		[Fact]
		public void DownloaderSkipsFailingMirrorsAndChecksMd5()
		{
			byte[] setup = Encoding.ASCII.GetBytes(new string('x', 300000));
			server.Serve("/b/setup.exe", "corrupted");
			server.Serve("/c/setup.exe", setup);
			string path = Path.Combine(tempDir, "download", "setup.exe");
			var progress = new SyncProgress();

			// Mirror a answers 404 and b sends wrong content; only c passes the MD5 check.
			bool ok = FileDownloader.Download(new[] { server.Url + "a/setup.exe", server.Url + "b/setup.exe", server.Url + "c/setup.exe" },
				path, CancellationToken.None, Md5(setup).ToUpperInvariant(), progress, 3);

			Assert.True(ok);
			Assert.Equal(setup, File.ReadAllBytes(path));
			// No partial or temporary file is left beside the download.
			Assert.Equal(new[] { "setup.exe" }, Directory.GetFiles(Path.GetDirectoryName(path)).Select(Path.GetFileName));
			Assert.Equal(setup.Length, progress.Reports.Last().BytesDownloaded);
			Assert.Equal(setup.Length, progress.Reports.Last().TotalSize);
		}

		[Fact]
		public void DownloaderRejectsWrongMd5OnEveryMirrorAndStopsWhenCancelled()
		{
			server.Serve("/b/setup.exe", "corrupted");
			string path = Path.Combine(tempDir, "setup.exe");
			string[] mirrors = { server.Url + "b/setup.exe" };

			var ex = Assert.Throws<AggregateException>(() => FileDownloader.Download(mirrors, path, CancellationToken.None, Md5(new byte[] { 1 }), null, 2));

			// Two failures from the single mirror, each an InvalidDataException.
			Assert.Equal(2, ex.InnerExceptions.Count);
			Assert.All(ex.InnerExceptions, e => Assert.IsType<InvalidDataException>(e));
			// A failed download leaves no file, partial or not.
			Assert.Empty(Directory.GetFiles(tempDir, "setup.exe*"));
			// An already-cancelled token gives false instead of an exception.
			Assert.False(FileDownloader.Download(mirrors, path, new CancellationToken(true), Md5(new byte[] { 1 }), null, 2));
		}

		[Fact]
		public void ChangelogPicksEntriesBetweenVersionsInTheUserLanguage()
		{
			// Rows are not in version order, "1.3" has two parts, 1.2.0 has no date and the 1.3
			// text is a quoted cell with a line break.
			server.Serve("/changelog.csv", "Version,Date,en-US,de-DE\n"
				+ "1.1.0,2024-01-10,Fixed import,Import behoben\n"
				+ "1.3,2024-05-01,\"New plots\nFaster\",\n"
				+ "1.2.0,,Better login,Besseres Login\n"
				+ "1.4.0,2024-09-01,Next,Nächste\n");

			Assert.True(Changelog.TryDownloadFrom(server.Url + "changelog.csv", app, out Changelog changelog));

			// Entries after 1.1.0 up to 1.3.0; 1.1.0 itself and 1.4.0 are left out.
			Changelog.Entry[] entries = changelog.GetEntriesAfter(new Version(1, 1, 0), new Version(1, 3, 0));
			Assert.Equal(new[] { "1.3 (2024-05-01)", "1.2.0" }, entries.Select(e => e.HeaderText));
			// de-AT has no column of its own; the de-DE text is used.
			Assert.Equal("Besseres Login", entries[1].GetChangelogText(new CultureInfo("de-AT")));
			// The empty German cell falls back to English.
			Assert.Equal("New plots\nFaster", entries[0].GetChangelogText(new CultureInfo("de-DE")));
			Assert.Equal("Better login", entries[1].GetChangelogText(new CultureInfo("fr-FR")));
			// A start later than the end gives no entries.
			Assert.Empty(changelog.GetEntriesAfter(new Version(1, 4, 0), new Version(1, 3, 0)));

			Assert.False(Changelog.TryDownloadFrom(server.Url + "nothing.csv", app, out changelog));
			Assert.Null(changelog);
			// A missing changelog is logged as a warning, not an error.
			Assert.Single(app.Warnings);
		}

		private class TestApp : IUpdaterIntegration
		{
			public List<Exception> Warnings { get; } = new List<Exception>();
			public List<Exception> Errors { get; } = new List<Exception>();
			public void LogWarning(string message, Exception exception) => Warnings.Add(exception);
			public void LogError(string message, Exception exception) => Errors.Add(exception);
			public CultureInfo CurrentLanguage => CultureInfo.InvariantCulture;
		}

		private class SyncProgress : IProgress<DownloadProgress>
		{
			public List<DownloadProgress> Reports { get; } = new List<DownloadProgress>();
			public void Report(DownloadProgress value) => Reports.Add(value);
		}

		/// <summary>
		/// Serves fixed responses on 127.0.0.1; other paths get 404. Records every request.
		/// </summary>
		private sealed class TestServer : IDisposable
		{
			private readonly HttpListener listener = new HttpListener();
			private readonly ConcurrentDictionary<string, byte[]> files = new ConcurrentDictionary<string, byte[]>();
			private readonly ConcurrentQueue<Uri> requests = new ConcurrentQueue<Uri>();

			public TestServer()
			{
				// Port 0 lets the OS pick a free port; the probe is stopped so HttpListener can
				// take it.
				var probe = new TcpListener(IPAddress.Loopback, 0);
				probe.Start();
				int port = ((IPEndPoint)probe.LocalEndpoint).Port;
				probe.Stop();
				Url = $"http://127.0.0.1:{port}/";
				listener.Prefixes.Add(Url);
				listener.Start();
				Task.Run(Loop);
			}

			public string Url { get; }

			public Uri[] Requests => requests.ToArray();

			public void Serve(string path, string content) => Serve(path, Encoding.UTF8.GetBytes(content));

			public void Serve(string path, byte[] content) => files[path] = content;

			private async Task Loop()
			{
				while (listener.IsListening)
				{
					HttpListenerContext ctx;
					// Dispose closes the listener, which makes this call throw and ends the loop.
					try { ctx = await listener.GetContextAsync(); }
					catch (Exception) { return; }
					// Recorded before the lookup, so requests that end in 404 are counted too.
					requests.Enqueue(ctx.Request.Url);
					// Lookup uses AbsolutePath, so a query such as "?uid=1" does not change which
					// file is served.
					if (files.TryGetValue(ctx.Request.Url.AbsolutePath, out byte[] body))
					{
						ctx.Response.ContentLength64 = body.Length;
						ctx.Response.OutputStream.Write(body, 0, body.Length);
					}
					else
						ctx.Response.StatusCode = 404;
					ctx.Response.Close();
				}
			}

			public void Dispose() => listener.Close();
		}
	}
}
