/*
 * Dialog that shows an error report built from an exception and lets the user copy it or send it.
 * ShowDialogAsync builds the report and opens the window modally on the UI thread. The send button
 * sets reportSent and closes the window once sending succeeds. When the window closes without a
 * successful send, the Closed handler records that the user did not send and saves the report
 * locally instead.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Zennorio.Translation2;
using Mechanical3.Core;
using Mechanical3.MVVM;
using MahApps.Metro.Controls;

namespace CalvoRa.Views
{
	public partial class ErrorReportWindow : MetroWindow
	{
		private readonly RalriVioErrorReport errorReport;
		private bool reportSent;

		#region Constructors
		public ErrorReportWindow(RalriVioErrorReport report)
		{
			InitializeComponent();
			Title = "RalriVio " + Translation.Current.Get(nameof(ErrorReportWindow), "ErrorReport") + "...";
			errorReport = report ?? throw new ArgumentNullException(nameof(report));
		}
		#endregion Constructors

		#region Properties
		public string ErrorText
		{
			get => textBox.Text;
			set => textBox.Text = value;
		}
		public string LoginEmailAddress { get; set; }
		#endregion Properties

		#region Methods
		public static Task ShowDialogAsync(Exception exception, string loginEmail)
		{
			// The whole body runs through UI.InvokeAsync, so the window is created on the UI
			// thread. A null exception completes the task without showing anything.
			return UI.InvokeAsync(() =>
			{
				if (exception == null)
					return;

				var report = RalriVioErrorReport.FromException(exception, loginEmail, false);

				var window = new ErrorReportWindow(report)
				{
					ErrorText = report.ToString(),
					LoginEmailAddress = loginEmail,
					Owner = Application.Current.MainWindow,
				};
				window.ShowDialog();
			});
		}
		#endregion Methods

		#region Event handlers
		private void CopyToClipboardButton_Click(object sender, RoutedEventArgs e)
		{
			try
			{
				// Clipboard access can throw if another process holds it, so any failure is
				// ignored here.
				Clipboard.SetDataObject(ErrorText);
			}
			catch { }
		}

		private async void SendErrorReportButton_Click(object sender, RoutedEventArgs e)
		{
			try
			{
				// Disables the clicked button so that a second click cannot start a second send
				// while the first is pending.
				if (sender is Button b)
					b.IsEnabled = false;

				errorReport.TrySetUserClickedSend(true);
				if (!await errorReport.TrySaveAndSendAsync(CancellationToken.None))
					throw new InvalidOperationException("The error report could not be sent!");
				// Setting DialogResult closes the modal window, so reportSent must be set first.
				// The Closed handler then sees it and skips the local save.
				reportSent = true;
				DialogResult = true;
			}
			catch (Exception ex)
			{
				Log.Error("Failed to send error report!", ex);
				await MessageBoxFactory.ShowErrorReportSendFailureAsync();
			}
		}

		private void MetroWindow_Closed(object sender, EventArgs e)
		{
			try
			{
				// A report that was already sent is not saved again.
				if (reportSent)
					return;

				errorReport.TrySetUserClickedSend(false);
				errorReport.TrySave();
			}
			catch (Exception ex)
			{
				Log.Error("Failed to save error report.", ex);
			}
		}
		#endregion Event handlers
	}
}
