using System;
using System.Globalization;

namespace Zennorio.Updater2.WPF
{
	/// <summary>
	/// What the updater needs from the host app: its log and its UI language.
	/// </summary>
	public interface IUpdaterIntegration
	{
		void LogWarning(string message, Exception exception);

		void LogError(string message, Exception exception);

		CultureInfo CurrentLanguage { get; }
	}

	public enum UpdateResult
	{
		Error,
		UserCancelled,
		SetupDownloadedAndStarted
	}
}
