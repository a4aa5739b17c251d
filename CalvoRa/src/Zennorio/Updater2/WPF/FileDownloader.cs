using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Threading;
using Zennorio.Utils;

namespace Zennorio.Updater2.WPF
{
	public static class FileDownloader
	{
		private static readonly TimeSpan RequestTimeout = TimeSpan.FromSeconds(30);
		private static readonly TimeSpan RetryDelay = TimeSpan.FromSeconds(1);
		private static readonly TimeSpan ProgressInterval = TimeSpan.FromMilliseconds(100);
		private const int BufferSize = 81920;
		private const string PartialFileExtension = ".part";

		/// <summary>
		/// Downloads the file from the first mirror that delivers it with the expected MD5 (hex, any
		/// case), trying the mirrors in order, in up to <paramref name="retries"/> rounds. The file is
		/// written next to <paramref name="filePath"/> and moved there only once its hash matches.
		/// </summary>
		/// <returns>true when downloaded; false when cancelled.</returns>
		/// <exception cref="AggregateException">All attempts failed (one inner exception each).</exception>
		public static bool Download(string[] mirrors, string filePath, CancellationToken token, string md5,
			IProgress<DownloadProgress> progress, int retries)
		{
			if (mirrors == null || mirrors.Length == 0)
			{
				throw new ArgumentException("Must have at least one mirror to download from!");
			}

			if (string.IsNullOrEmpty(filePath))
			{
				throw new ArgumentException("Invalid file path!");
			}

			if (string.IsNullOrEmpty(md5))
			{
				throw new ArgumentException("Invalid MD5 hash!");
			}

			// The partial file sits next to the target, so the final File.Move stays on the same
			// volume.
			string partialPath = filePath + PartialFileExtension;
			// GetFullPath makes a bare file name still yield a directory to create.
			Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(filePath)));

			List<Exception> errors = new List<Exception>();
			// With retries of 0 or less, one round is still made.
			for (int round = 0; round < Math.Max(1, retries); round++)
			{
				// The delay between rounds doubles as a cancellation check. WaitOne returns true
				// when the token was cancelled.
				if (round > 0 && token.WaitHandle.WaitOne(RetryDelay))
				{
					return false;
				}

				foreach (string mirror in mirrors)
				{
					try
					{
						token.ThrowIfCancellationRequested();
						DownloadFrom(mirror, partialPath, token, progress);

						string actualMD5 = LatestAppInstaller.CalculateMD5(partialPath);
						// CalculateMD5 returns lowercase hex. The expected hash is trimmed and
						// compared ignoring case.
						if (!string.Equals(actualMD5, md5.Trim(), StringComparison.OrdinalIgnoreCase))
						{
							throw new InvalidDataException($"MD5 mismatch! (expected: {md5}; downloaded: {actualMD5})");
						}

						// File.Move does not overwrite, so an older file at the target is removed
						// first.
						if (File.Exists(filePath))
						{
							File.Delete(filePath);
						}

						File.Move(partialPath, filePath);
						return true;
					}
					catch (Exception) when (token.IsCancellationRequested)
					{
						TryDelete(partialPath);
						return false;
					}
					catch (Exception ex)
					{
						ex.Data.SafeAdd("mirror", mirror);
						ex.Data.SafeAdd("round", round + 1);
						errors.Add(ex);
						// No partial file is left behind after a failed attempt.
						TryDelete(partialPath);
					}
				}
			}

			// Reached only when every mirror failed in every round. There is one error per
			// attempt, tagged with its mirror and round.
			throw new AggregateException("Failed to download the file from any mirror!", errors);
		}

		private static void DownloadFrom(string url, string path, CancellationToken token, IProgress<DownloadProgress> progress)
		{
			HttpWebRequest request = (HttpWebRequest) WebRequest.Create(url);
			request.AllowAutoRedirect = true;
			request.Timeout = (int) RequestTimeout.TotalMilliseconds;
			// The same 30 seconds applies to each read, not to the whole download.
			request.ReadWriteTimeout = request.Timeout;

			// Aborting the request unblocks a pending GetResponse or Read when the token is
			// cancelled.
			using (token.Register(() => request.Abort()))
			using (HttpWebResponse response = (HttpWebResponse) request.GetResponse())
			using (Stream source = response.GetResponseStream())
			using (FileStream target = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.None))
			{
				// This is -1 when the server sends no Content-Length.
				long totalSize = response.ContentLength;
				long downloaded = 0;
				byte[] buffer = new byte[BufferSize];
				Stopwatch elapsed = Stopwatch.StartNew();
				TimeSpan lastReport = TimeSpan.Zero;

				progress?.Report(new DownloadProgress(0, totalSize, 0, TimeSpan.Zero));
				int read;
				while ((read = source.Read(buffer, 0, buffer.Length)) > 0)
				{
					token.ThrowIfCancellationRequested();
					target.Write(buffer, 0, read);
					downloaded += read;

					// Progress is reported at most every 100 ms. Reports at the start and end
					// always go out.
					if (progress != null && elapsed.Elapsed - lastReport >= ProgressInterval)
					{
						lastReport = elapsed.Elapsed;
						progress.Report(GetProgress(downloaded, totalSize, elapsed.Elapsed));
					}
				}

				// A length check is only possible when the size is known.
				if (totalSize >= 0 && downloaded != totalSize)
				{
					throw new EndOfStreamException($"Download incomplete! ({downloaded} of {totalSize} bytes)");
				}

				progress?.Report(GetProgress(downloaded, totalSize, elapsed.Elapsed));
			}
		}

		private static DownloadProgress GetProgress(long downloaded, long totalSize, TimeSpan elapsed)
		{
			double speed = elapsed.TotalSeconds > 0 ? downloaded / elapsed.TotalSeconds : 0;
			// No estimate is given while the size is unknown or nothing has arrived yet.
			TimeSpan remaining = totalSize > 0 && speed > 0
				? TimeSpan.FromSeconds(Math.Max(0, totalSize - downloaded) / speed)
				: TimeSpan.Zero;
			return new DownloadProgress(downloaded, totalSize, speed, remaining);
		}

		private static void TryDelete(string path)
		{
			try
			{
				File.Delete(path);
			}
			catch (Exception ex)
			{
				ZennorioUtils.RaiseSilentErrorLog("Failed to delete a partial download!", ex);
			}
		}
	}
}
