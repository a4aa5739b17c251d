/*
 * Hosts the main window and drives startup and shutdown. The constructor initializes the app
 * runtime and event queue, routes exceptions, and sets up JSON logging in the persistent app-data
 * file system. It then subscribes to close-request, closing and unhandled-exception events before
 * building the UI. On load it creates the main view model, restores a clamped window rectangle and
 * runs the updater, closing the queue if an installer was started. Close requests save window
 * settings and pending project changes and can veto the close; the closing event then disposes the
 * view model and clears the data context.
 */
using System;
using System.Linq;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using MahApps.Metro.Controls;

using CalvoRa.ViewModels;

using Mechanical3.Core;
using Mechanical3.MVVM;
using Mechanical3.Events;
using Mechanical3.Misc;
using Mechanical3.IO.FileSystems;

using Zennorio.Utils;
using Zennorio.WPF.Utils;
using Zennorio.Updater2.WPF;
using Zennorio.Updater2.WPF.View;
using Zennorio.Translation2;

namespace CalvoRa.Views
{
	/// <summary>
	/// Interaction logic for MainWindow.xaml
	/// </summary>
	public partial class MainWindow : MetroWindow,
		IEventHandler<EventQueueCloseRequestEvent>,
		IEventHandler<EventQueueClosingEvent>,
		IEventHandler<UnhandledExceptionEvent>
	{
		/// <summary>
		/// Assigned in the constructor and read by Window_Loaded, ListLogFilePaths and
		/// GetAppDataDirPath; it stays null if initialization throws before the assignment.
		/// </summary>
		private CommonDesktopFileSystems commonFileSystems;

		public MainWindow()
		{
			// Set only after logging is ready, so the catch block knows whether it can write to
			// the log or must fall back to the console.
			bool success = false;
			try
			{
				MechanicalApp.Initialize(ThreadSynchronizationContextUIHandler.FromCurrent(), new TaskEventQueue(), true, true);
				WpfHelper.LogAppDomainExceptions();
				WpfHelper.EnqueueDispatcherExceptionsFrom(App.Current);
				WpfHelper.BindWindowCloseToEventQueueClose(this, MechanicalApp.EventQueue);
				this.commonFileSystems = new CommonDesktopFileSystems(
					applicationName: "Zennorio CalvoRa",
					standardDataDirPath: null,
					migratableDataDirPath: null,
					roamingDataDirPath: null);
				WpfHelper.CreateAndUseNewJsonLogFile(this.commonFileSystems.PersistentAppData, 10, FilePath.FromDirectoryName("logs"));
				success = true;

				// These subscriptions come after success is set, so a failure here is still
				// reported through the log.
				MechanicalApp.EventQueue.Subscribe<EventQueueCloseRequestEvent>(this);
				MechanicalApp.EventQueue.Subscribe<EventQueueClosingEvent>(this);
				MechanicalApp.EventQueue.Subscribe<UnhandledExceptionEvent>(this);
				InitializeComponent();
			}
			catch (Exception ex)
			{
				if (success) Log.Warn("Failed to initialize and set up logging!", ex);
				else
				{
					Console.WriteLine("Failed to initialize and set up logging!");
					Console.Write(ex.ToString());
				}
				// Any startup failure begins closing the event queue; an error from that is logged
				// when possible and always written to the console.
				try { MechanicalApp.EventQueue.BeginClose(); }
				catch (Exception ex2)
				{
					try { Log.Warn("EventQueue.BeginClose() exception.", ex2); }
					catch { }
					Console.WriteLine("EventQueue.BeginClose() exception.");
					Console.Write(ex2.ToString());
				}
			}
		}

		public MainViewModel VM
		{
			get { return (MainViewModel)this.DataContext; }
		}

		private void Window_Loaded(object sender, RoutedEventArgs e)
		{
			try
			{
				MainViewModel mainVM = new MainViewModel(this, this.commonFileSystems.PersistentAppData);
				UI.Invoke(() =>
				{
					// Uses the saved rectangle, or a first-run default, clamps it to the screen
					// and applies it before the form finishes loading. The clamped value is
					// written back so that the next save keeps it.
					WindowRect win = mainVM.SettingsFileViewModel.MainWindowRect ?? SettingsFileViewModel.GetFirstRunMainWindowRect(this);
					win = win.ClampToScreen();
					win.ApplyToBeforeFormLoad(this);
					mainVM.SettingsFileViewModel.MainWindowRect = win;
					// DataContext is set last, so VM stays null until placement is done; the close
					// handlers treat a null VM as nothing to save or dispose.
					this.DataContext = mainVM;
				});

				string appDataDirPath = this.commonFileSystems.PersistentAppData.ToHostPath();
				bool exit = false;
				try
				{
					// If the updater throws, the error is logged and saved as a silent error
					// report, tagged with the stored login's first item when it can be read.
					// Startup then continues as if no update had run.
					RunUpdater(appDataDirPath, out exit);
				}
				catch (Exception ex)
				{
					Log.Error("Updater failed!", ex);
					string userName = string.Empty;
					try { userName = LoginViewModel.Load(this.commonFileSystems.PersistentAppData).Item1; }
					catch { }
					RalriVioErrorReport report = RalriVioErrorReport.FromException(ex, userName, false);
					report.IsSilentReport = true;
					report.TrySave();
					exit = false;
				}
				// When an installer was started, the queue is closed and the rest of startup,
				// including sending unsent reports, is skipped.
				if (exit == true)
				{
					try { Log.Warn("EventQueue.BeginClose() due to updater!"); MechanicalApp.EventQueue.BeginClose(); }
					catch (Exception ex) { try { Log.Warn("EventQueue.BeginClose() exception.", ex); } catch { } }
					return;
				}
				// Sends silent error tuples from the utility library to the debug log, then begins
				// sending previously unsent error reports.
				ZennorioUtils.SilentErrorLog += (t) => Log.Debug($"[{t.Item1}] {t.Item2}", t.Item3, t.Item4, t.Item5, t.Item6);
				RalriVioErrorReport.BeginSendUnsentReports();
			}
			catch (Exception ex)
			{
				// Any other load failure goes to the app's exception queue instead of escaping the
				// event handler.
				MechanicalApp.EnqueueException(ex);
			}
		}

		public void Handle(EventQueueCloseRequestEvent evnt)
		{
			// Reads VM through UI.Invoke because DataContext belongs to the UI thread.
			MainViewModel mainVM = UI.Invoke(() => this.VM);
			// Try to save window settings... (This must be done synchronously so settings are saved even if users force-quit from updater window...)
			UpdateWindowSettings();

			// Waits synchronously on the save task, so any veto is set on the event before this
			// handler returns.
			if (mainVM.NotNullReference() && mainVM.TrySaveProjectChangesAsync(true).Result == false)
			{
				// Save failed or dialog was aborted: reject quit!
				evnt.CanBeginClose = false;
			}
		}

		public void Handle(EventQueueClosingEvent evnt)
		{
			MainViewModel mainVM = UI.Invoke(() => this.VM);
			// Save is done OnRequestClose(), we should just release the file locks now.
			if (mainVM.NotNullReference())
			{
				// Shows a busy view with a translated logout message while Dispose runs, then
				// clears DataContext on the UI thread so that VM reads null afterwards.
				BusyViewModel busyVM = mainVM.ShowBusyView(true);
				busyVM.ProgressString = Translation.Current.Get("BusyView", "Logout", null);
				mainVM.Dispose();
				UI.Invoke(() =>
				{
					this.DataContext = null;
				});
			}
		}

		public void Handle(UnhandledExceptionEvent evnt)
		{
			try
			{
				Log.Error("Unhandled exception caught!", evnt.Exception);
				// Blocks until the error report dialog completes. If logging or the dialog throws,
				// the new and the original exception are logged together in one
				// AggregateException.
				MessageBoxFactory.ShowErrorReportAsync(evnt.Exception).GetAwaiter().GetResult();
			}
			catch (Exception ex)
			{
				Log.Error("Failed to handle exception!", new AggregateException(ex.StoreFileLine(), evnt.Exception));
			}
		}

		private void UpdateWindowSettings()
		{
			UI.Invoke(() =>
			{
				// Does nothing before the window has loaded or after DataContext has been cleared.
				if (!this.IsLoaded) return;
				MainViewModel vm = this.VM;
				if (vm == null) return;

				// Save window settings...
				try
				{
					WindowRect win = WindowRect.From(this);
					// The rectangle is stored only if its width or its height reaches 200: 150×300
					// is stored, while 150×150 keeps the previous value. Settings are saved even
					// when reading the rectangle failed.
					if (win.Size.Width >= 200.0 || win.Size.Height >= 200.0) vm.SettingsFileViewModel.MainWindowRect = win;
				}
				catch (Exception ex) { Log.Warn("Failed to get main window state!", ex); }
				vm.SettingsFileViewModel.Save();
			});
		}

		private void RunUpdater(string appDataDirPath, out bool exit)
		{
			exit = false;
			// Version.Parse throws if AppVersionNumber is not a valid version, and Window_Loaded
			// handles that as an updater failure.
			Version currentVer = Version.Parse(MainViewModel.AppVersionNumber);
			var unsubstitutedInfo = LatestAppInstaller.MetadataFileUrl.GetClientInfoDict(currentVer, appDataDirPath);
			string url = LatestAppInstaller.MetadataFileUrl.GetRalriVio(unsubstitutedInfo);
			LatestAppInstaller info = LatestAppInstaller.DownloadLatestInfo(url, unsubstitutedInfo, UpdaterIntegration.Default, appDataDirPath: appDataDirPath);
			// When info is null, nothing is offered and exit stays false.
			bool offerDowngrade = info?.OfferDowngrade(currentVer) ?? false;

			if (info != null)
			{
				// A newer online version is always offered; an older one only when OfferDowngrade
				// returns true for the current version.
				if (info.Version == currentVer) Log.Info($"No new update found. (version: {currentVer})");
				else if (info.Version > currentVer || (info.Version < currentVer && offerDowngrade == true))
				{
					Changelog changelog;
					// The return value of TryDownloadFrom is ignored, and the out changelog is
					// passed to the downloader window as it is.
					Changelog.TryDownloadFrom("https://files.example/ralrivio/changelog.csv", UpdaterIntegration.Default, out changelog);
					UpdateResult result = UpdaterWindow.ShowUpdateDownloader(info, Path.Combine(appDataDirPath, "download"), UpdaterIntegration.Default, changelog, currentVer, appDataDirPath, this);
					switch (result)
					{
						case UpdateResult.Error: break;
						case UpdateResult.UserCancelled: Log.Info("The user cancelled the update process."); break;
						// Only SetupDownloadedAndStarted sets exit. Error and UserCancelled let
						// startup continue, and any other result throws into the caller's updater
						// catch.
						case UpdateResult.SetupDownloadedAndStarted: Log.Info("A new installer was downloaded and started. Exiting..."); exit = true; break;
						default: throw new NotImplementedException($"Unknown update result: {result}!");
					}
				}
				else Log.Info($"Update skipped (current version: {currentVer}; online version: {info?.Version}; offer downgrade: {offerDowngrade})");
			}
		}

		public string[] ListLogFilePaths()
		{
			IFileSystem fileSys = this.commonFileSystems.PersistentAppData;
			FilePath logsFolder = FilePath.FromDirectoryName("logs");
			// Returns an empty array when there is no file system, no logs folder or no host-path
			// mapping. Otherwise it returns the host paths of the logs folder's files whose
			// extension is .json, compared case-insensitively.
			if (fileSys == null || !fileSys.Exists(logsFolder) || !fileSys.SupportsToHostPath) return new string[0];
			return fileSys.GetPaths(logsFolder).Where(p => { return p.IsDirectory == false && string.Equals(p.Extension, ".json", StringComparison.OrdinalIgnoreCase); }).Select(p => { return fileSys.ToHostPath(p); }).ToArray();
		}

		public string GetAppDataDirPath()
		{
			IFileSystem fileSys = this.commonFileSystems.PersistentAppData;
			// Returns null instead of throwing when the app-data file system cannot map to a host
			// path.
			if (fileSys == null || !fileSys.SupportsToHostPath) return null;
			return fileSys.ToHostPath();
		}
	}
}
