using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading;
using System.Threading.Tasks;
using Zennorio.Core;
using Zennorio.Utils;

namespace Zennorio.ErrorReport
{
	/// <summary>
	/// The reports folder: every report is one archive (<c>*.zip</c>) in it. A report that could
	/// not be uploaded stays there (unsent); once uploaded, it is moved to the <c>sent</c>
	/// subfolder.
	/// </summary>
	public static class ErrorReportDirectory
	{
		public const string ReportFileExtension = ".zip";
		public const string SentDirectoryName = "sent";

		private static readonly HashSet<string> reportsBeingSent = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

		/// <summary>
		/// Where reports are uploaded (HTTP POST, multipart/form-data, the archive in field
		/// "file"). Set by the app; while it is null, sending fails and reports stay unsent.
		/// </summary>
		public static Uri UploadUrl { get; set; }

		/// <summary>
		/// Saves the report into <paramref name="directoryPath"/> (created if missing); a report
		/// saved before is not saved again, its first file is returned.
		/// Returns false and the exception instead of throwing.
		/// </summary>
		public static bool TrySave(ErrorReportBuilder builder, string directoryPath, out string filePath, out Exception exception)
		{
			filePath = null;
			exception = null;
			string tmpFilePath = null;
			try
			{
				if (builder == null)
					throw new ArgumentNullException(nameof(builder));
				if (builder.SavedFilePath != null)
				{
					filePath = builder.SavedFilePath;
					return true;
				}

				Directory.CreateDirectory(directoryPath);
				var fileName = DateTime.UtcNow.ToString("yyyyMMdd_HHmmss", System.Globalization.CultureInfo.InvariantCulture) + "_" + Guid.NewGuid().ToString("N");
				// Written under another extension first, so a half written report is never sent.
				var storage = new DotNetStorage(directoryPath);
				var tmpPath = storage.RootDirectory.Combine(fileName + ".tmp");
				tmpFilePath = storage.GetNativePath(tmpPath);
				builder.SaveTo(storage, tmpPath);

				var path = Path.Combine(directoryPath, fileName + ReportFileExtension);
				File.Move(tmpFilePath, path);
				filePath = builder.SavedFilePath = path;
				return true;
			}
			catch (Exception e)
			{
				exception = e;
				try
				{
					if (tmpFilePath != null && File.Exists(tmpFilePath))
						File.Delete(tmpFilePath);
				}
				catch { }
				return false;
			}
		}

		/// <summary>
		/// Saves the report, then uploads it and marks it sent. A report that was saved but not
		/// uploaded stays unsent (see <see cref="BeginSendUnsentReports"/>).
		/// </summary>
		public static async Task<(bool success, Exception exception)> TrySaveAndSendAsync(ErrorReportBuilder builder, string directoryPath, CancellationToken cancellationToken, IProgress<UploadProgressInfo> progress = null)
		{
			if (!TrySave(builder, directoryPath, out string filePath, out Exception exception))
				return (false, exception);

			try
			{
				await SendAsync(filePath, cancellationToken, progress).ConfigureAwait(false);
				return (true, null);
			}
			catch (Exception e)
			{
				return (false, e);
			}
		}

		/// <summary>
		/// Uploads the unsent reports of the folder in the background, oldest first. Failures go to
		/// <see cref="ZennorioUtils.SilentErrorLog"/>; those reports stay unsent for the next call.
		/// </summary>
		public static void BeginSendUnsentReports(string directoryPath)
		{
			if (string.IsNullOrEmpty(directoryPath))
				return;

			Task.Run(async () =>
			{
				string[] reports;
				try
				{
					if (!Directory.Exists(directoryPath))
						return;
					reports = Directory.GetFiles(directoryPath, "*" + ReportFileExtension, SearchOption.TopDirectoryOnly)
						.Where(f => string.Equals(Path.GetExtension(f), ReportFileExtension, StringComparison.OrdinalIgnoreCase))
						.OrderBy(f => f, StringComparer.Ordinal).ToArray();
				}
				catch (Exception e)
				{
					ZennorioUtils.RaiseSilentErrorLog("Failed to list unsent error reports!", e);
					return;
				}

				foreach (var report in reports)
				{
					try
					{
						await SendAsync(report, CancellationToken.None, null).ConfigureAwait(false);
					}
					catch (Exception e)
					{
						ZennorioUtils.RaiseSilentErrorLog("Failed to send error report! (" + report + ")", e);
					}
				}
			});
		}

		/// <summary>
		/// Uploads one saved report, then moves it to the sent folder. A report that is already
		/// being uploaded (or no longer there) is skipped.
		/// </summary>
		private static async Task SendAsync(string filePath, CancellationToken cancellationToken, IProgress<UploadProgressInfo> progress)
		{
			var uploadUrl = UploadUrl ?? throw new InvalidOperationException("No error report upload address set!");
			var fullPath = Path.GetFullPath(filePath);

			lock (reportsBeingSent)
			{
				if (!reportsBeingSent.Add(fullPath))
					throw new InvalidOperationException("The error report is already being sent! (" + fullPath + ")");
			}
			try
			{
				if (!File.Exists(fullPath))
					throw new FileNotFoundException("Error report not found!", fullPath);

				using (var fileStream = new FileStream(fullPath, FileMode.Open, FileAccess.Read, FileShare.Read))
				using (var content = new MultipartFormDataContent())
				using (var client = new HttpClient())
				{
					var fileContent = new ProgressStreamContent(fileStream, progress);
					fileContent.Headers.ContentType = new MediaTypeHeaderValue("application/zip");
					content.Add(fileContent, "file", Path.GetFileName(fullPath));

					using (var response = await client.PostAsync(uploadUrl, content, cancellationToken).ConfigureAwait(false))
						response.EnsureSuccessStatusCode();
				}

				var sentDirectoryPath = Path.Combine(Path.GetDirectoryName(fullPath), SentDirectoryName);
				Directory.CreateDirectory(sentDirectoryPath);
				File.Move(fullPath, Path.Combine(sentDirectoryPath, Path.GetFileName(fullPath)));
			}
			finally
			{
				lock (reportsBeingSent)
					reportsBeingSent.Remove(fullPath);
			}
		}

		/// <summary>
		/// Sends a stream in blocks, reporting the bytes sent after each one.
		/// </summary>
		private class ProgressStreamContent : HttpContent
		{
			private const int BlockSize = 64 * 1024;
			private readonly Stream stream;
			private readonly IProgress<UploadProgressInfo> progress;

			internal ProgressStreamContent(Stream stream, IProgress<UploadProgressInfo> progress)
			{
				this.stream = stream;
				this.progress = progress;
			}

			protected override async Task SerializeToStreamAsync(Stream target, System.Net.TransportContext context)
			{
				var total = stream.Length;
				var buffer = new byte[BlockSize];
				long sent = 0;
				stream.Position = 0;
				progress?.Report(new UploadProgressInfo(0, total));

				int read;
				while ((read = await stream.ReadAsync(buffer, 0, buffer.Length).ConfigureAwait(false)) > 0)
				{
					await target.WriteAsync(buffer, 0, read).ConfigureAwait(false);
					sent += read;
					progress?.Report(new UploadProgressInfo(sent, total));
				}
			}

			protected override bool TryComputeLength(out long length)
			{
				length = stream.Length;
				return true;
			}
		}
	}

	/// <summary>
	/// Progress of an error report upload.
	/// </summary>
	public readonly struct UploadProgressInfo
	{
		public UploadProgressInfo(long bytesSent, long totalBytes)
		{
			BytesSent = bytesSent;
			TotalBytes = totalBytes;
		}

		public long BytesSent { get; }
		public long TotalBytes { get; }
	}
}
