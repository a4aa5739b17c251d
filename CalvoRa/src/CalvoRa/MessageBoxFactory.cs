/*
 * Shows the application's localized message boxes and its error-report dialog, each returned as a
 * Task so callers can await it. Plain notices go through ShowMessageBoxAsync, which runs the box
 * via UI.InvokeAsync. The save-changes question is also run through UI.InvokeAsync but returns the
 * user's answer. Algorithm errors are searched through inner and aggregated exceptions for a
 * LowWindPressureException, which gets its own notice, while any other error opens
 * ErrorReportWindow with the logged-in user's email. ShowCorruptDataWarning_IfNecessaryAsync
 * decides from a pak entry's statistics whether its data counts as damaged, and can show a summary
 * of the gaps.
 */
using Zennorio.DDAR;
using Zennorio.DDAR.PakFormat;
using Zennorio.Translation2;
using Mechanical3.Core;
using Mechanical3.MVVM;
using static CalvoRa.Model.Server.Algorithm;
using CalvoRa.ViewModels;
using CalvoRa.Views;
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;

namespace CalvoRa
{
	public static class MessageBoxFactory
	{
		/// <summary>
		/// Passed as the only format argument of the send-failure text.
		/// </summary>
		private const string ContactEmail = "office@support.example";

		/// <summary>
		/// Shows the box with the main window as owner. If that call throws for any reason, the
		/// catch shows the same box again without an owner, so the message still appears.
		/// </summary>
		private static Task ShowMessageBoxAsync(MessageBoxImage image, string title, string text)
		{
			return UI.InvokeAsync(() =>
			{
				try
				{
					MessageBox.Show(Application.Current.MainWindow, text, title, MessageBoxButton.OK, image);
				}
				catch
				{
					MessageBox.Show(text, title, MessageBoxButton.OK, image);
				}
			});
		}

		public static async Task ShowAlgorithmCalculateFromErrorAsync(Exception exception)
		{
			// Rejects a missing exception before the search below.
			if (exception.NullReference())
			{
				throw new ArgumentNullException(nameof(exception)).StoreFileLine();
			}

			// The whole exception tree is searched, so a low-wind-pressure failure wrapped in an
			// AggregateException or an inner exception still gets its own notice.
			LowWindPressureException? lowWindPressureEx = FindFirstExceptionOfType<LowWindPressureException>(exception);
			if (lowWindPressureEx is not null)
			{
				// Allows one optional decimal in the translation's number culture, so 12.34
				// becomes "12.3 km/h" and 12 becomes "12 km/h". The result fills placeholder {0}
				// of the translated text.
				string maxWindSpeedText = string.Format(Translation.Current.NumberCulture, "{0:0.#} km/h", lowWindPressureEx.MaxWindSpeedInKmh);
				await ShowMessageBoxAsync(
					MessageBoxImage.Exclamation,
					Translation.Current.Get("BusyView", "LowWindPressureMessageBox_Title", null, true),
					string.Format(Translation.Current.Get("BusyView", "LowWindPressureMessageBox_Text", null, true), maxWindSpeedText));
				// Returning here keeps the generic error report from also opening.
				return;
			}

			// default message box for unexpected errors
			await ShowErrorReportAsync(exception);
		}

		public static Task ShowErrorReportSendFailureAsync()
		{
			return ShowMessageBoxAsync(
				MessageBoxImage.Hand,
				Translation.Current.Get("ErrorReportWindow", "SendFailureMessageBox_Title", null, true),
				SafeString.InvariantFormat(
					Translation.Current.Get(
						"ErrorReportWindow", "SendFailureMessageBox_Text", null, true),
						 new object[] { ContactEmail }));
		}

		public static async Task ShowErrorReportAsync(Exception exception)
		{
			// TryGetInstance can give null. The null-conditional chain then yields a null email,
			// just as it does when no login view model exists.
			var mainVM = MainViewModel.TryGetInstance();

			// if not logged in then no email is passed to the error window
			string? currentUserEmail = mainVM?.LoginViewModel?.Email;

			await ErrorReportWindow.ShowDialogAsync(exception, currentUserEmail);
		}

		public static Task ShowInvalidEmailOrPasswordAsync(string exceptionMessage)
		{
			string text = Translation.Current.Get("MainWindow", "LoginFailedMessageBox_Text", null, true);
			if (!string.IsNullOrEmpty(exceptionMessage))
			{
				// A non-empty message is appended after a blank line. A null or empty message
				// leaves only the translated text.
				text += Environment.NewLine + Environment.NewLine + exceptionMessage;
			}

			return ShowMessageBoxAsync(
				MessageBoxImage.Exclamation,
				Translation.Current.Get("MainWindow", "LoginFailedMessageBox_Title", null, true),
				text);
		}

		public static Task ShowNoDataFoundAsync()
		{
			return ShowMessageBoxAsync(
				MessageBoxImage.Exclamation,
				Translation.Current.Get("MainWindow", "NoDataFoundMessageBox_Title", null, true),
				Translation.Current.Get("MainWindow", "NoDataFoundMessageBox_Text", null, true));
		}

		public static Task ShowErrorMessageAsync(string errorMessage)
		{
			return ShowMessageBoxAsync(
				MessageBoxImage.Hand,
				Translation.Current.Get("Common", "Error", null, true),
				errorMessage);
		}

		public static Task<bool?> ShowSaveChangedProjectQuestionAsync()
		{
			return UI.InvokeAsync(() =>
			{
				// Unlike ShowMessageBoxAsync, this box is shown without an owner window.
				var result = MessageBox.Show(
					Translation.Current.Get("MainWindow", "SaveChangesMessageBox_Text", null, true),
					Translation.Current.Get("MainWindow", "SaveChangesMessageBox_Title", null, true),
					MessageBoxButton.YesNoCancel,
					MessageBoxImage.Question);

				if (result == MessageBoxResult.Yes)
				{
					return (bool?)true;
				}

				if (result == MessageBoxResult.No)
				{
					return false;
				}

				// Cancel, or closing the box in any other way, maps to null, so callers can tell
				// "abort" apart from "don't save".
				return null;
			});
		}

		private static Task ShowCorruptDataWarningAsync(string pakFileName, Zennorio.DDAR.PakFile.EntryStats entryStats)
		{
			string ToReadableDuration(TimeSpan ts)
			{
				// Hours are counted on their own so that durations past a day stay in hours. For
				// 26 h 5 min 3 s, remSecs is 5 min 3 s and Hours is 26, giving "26h 5m 3s".
				TimeSpan remSecs = new TimeSpan(ts.Ticks % TimeSpan.TicksPerHour);
				int Hours = (int)((ts.Ticks - remSecs.Ticks) / TimeSpan.TicksPerHour);
				return $"{Hours}h {remSecs:%m}m {remSecs:%s}s";
			}

			int lossPercent;
			// A zero or negative measurement duration would make the ratio below divide by zero or
			// flip its sign, so the loss is reported as 0%.
			if (entryStats.TotalMeasurementDuration <= TimeSpan.Zero)
			{
				lossPercent = 0;
			}
			else
			{
				// For example, 1.5 h of gaps in 6 h of measurement gives 25. The result is rounded
				// and clamped to 0..100.
				lossPercent = Math.Min(100, Math.Max(0, (int)Math.Round(100.0 * entryStats.TotalGapDuration.TotalHours / entryStats.TotalMeasurementDuration.TotalHours)));
			}

			string title = Translation.Current.Get("InputView", "FileCorrupt_DamagedFile", null, true);
			string durationTitle = Translation.Current.Get("ResultsView", "CombinedDataMeasurementDurationLabel", null, true);
			string duration = ToReadableDuration(entryStats.TotalMeasurementDuration);
			string ngapsTitle = Translation.Current.Get("InputView", "FileCorrupt_NumGaps", null, true);
			string totalGapsTitle = Translation.Current.Get("InputView", "FileCorrupt_TotalLoss", null, true);
			string totalGaps = ToReadableDuration(entryStats.TotalGapDuration);

			string text = $"{title}: \"{pakFileName}\"\n\n{durationTitle}: {duration}\n{ngapsTitle}: {entryStats.NumGaps}\n{totalGapsTitle}: {totalGaps} ({lossPercent}%)";

			return ShowMessageBoxAsync(
				MessageBoxImage.Exclamation,
				Translation.Current.Get("Common", "Warning", null, true),
				text
			);
		}

		public static async Task<bool> ShowCorruptDataWarning_IfNecessaryAsync(string pakFileName, Zennorio.DDAR.PakFile.EntryStats entryStats, bool showMsgBox)
		{
			if (entryStats is null)
			{
				return false;
			}

			// True when at least one gap was counted. Chunk errors are checked separately below.
			bool hasChunksWithErrorsOrGaps = entryStats.NumGaps > 0;
			bool hasCorruptDataChunks = entryStats.ErrorNumbers[EntryError.ChunkCorrupt] > 0;
			// Sums every error count except None and ChunkCorrupt, so any other recorded error
			// kind counts as a warning.
			bool hasOtherWarnings = entryStats.ErrorNumbers
				.Where(pair => pair.Key != EntryError.None && pair.Key != EntryError.ChunkCorrupt)
				.Sum(pair => pair.Value) > 0;

			// Both a gap and some error are required, so gaps alone or errors alone return false.
			// The result is true even when showMsgBox is false, letting callers test for damage
			// without showing anything.
			if (hasChunksWithErrorsOrGaps && (hasCorruptDataChunks || hasOtherWarnings))
			{
				if (showMsgBox)
				{
					await ShowCorruptDataWarningAsync(pakFileName, entryStats);
				}

				return true;
			}

			return false;
		}

		/// <summary>
		/// Searches depth-first: the exception itself, then each AggregateException child in order,
		/// then InnerException. Returns null for null input or when nothing matches.
		/// </summary>
		internal static TException? FindFirstExceptionOfType<TException>(Exception? exception)
			where TException : Exception
		{
			if (exception == null)
			{
				return null;
			}

			if (exception is TException tEx)
			{
				return tEx;
			}

			if (exception is AggregateException aggEx && aggEx.InnerException != null)
			{
				for (int i = 0; i < aggEx.InnerExceptions.Count; ++i)
				{
					var result = FindFirstExceptionOfType<TException>(aggEx.InnerExceptions[i]);
					if (result != null)
					{
						return result;
					}
				}
			}

			return FindFirstExceptionOfType<TException>(exception.InnerException);
		}
	}
}
