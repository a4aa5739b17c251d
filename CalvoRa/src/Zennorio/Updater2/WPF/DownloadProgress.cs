using System;
using System.Globalization;

namespace Zennorio.Updater2.WPF
{
	public struct DownloadProgress
	{
		private static readonly string[] SizeUnits = { "B", "KB", "MB", "GB", "TB" };

		public DownloadProgress(long bytesDownloaded, long totalSize, double downloadSpeed, TimeSpan estimatedTimeRemaining)
		{
			BytesDownloaded = bytesDownloaded;
			TotalSize = totalSize;
			DownloadSpeed = downloadSpeed;
			EstimatedTimeRemaining = estimatedTimeRemaining;
		}

		public long BytesDownloaded { get; }

		/// <summary>
		/// In bytes; -1 if the server did not tell.
		/// </summary>
		public long TotalSize { get; }

		/// <summary>
		/// In bytes per second.
		/// </summary>
		public double DownloadSpeed { get; }

		/// <summary>
		/// <see cref="TimeSpan.Zero"/> if unknown.
		/// </summary>
		public TimeSpan EstimatedTimeRemaining { get; }

		/// <summary>
		/// E.g. 1536 bytes gives "1.5 KB" (1 KB = 1024 bytes).
		/// </summary>
		public static string ToHumanReadableSize(double bytes, CultureInfo culture)
		{
			int unit = 0;
			while (Math.Abs(bytes) >= 1024 && unit < SizeUnits.Length - 1)
			{
				bytes /= 1024;
				unit++;
			}

			return bytes.ToString(unit == 0 ? "0" : "0.0", culture) + " " + SizeUnits[unit];
		}
	}
}
