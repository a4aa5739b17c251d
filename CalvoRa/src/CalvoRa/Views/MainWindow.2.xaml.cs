/*
 * Starts and shuts down the application around the main window. The constructor initializes
 * MechanicalApp with the current UI synchronization context and a task event queue, hooks
 * exception handling and window closing into that queue, opens a JSON log file under persistent
 * app data and subscribes the window to close-request, closing and unhandled-exception events.
 * Window_Loaded builds the main view model, runs the updater and, unless an installer was started,
 * applies the saved window state and sets the view model as DataContext. The close-request handler
 * saves window settings and may veto closing, and the closing handler disposes the view model.
 */
using System;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using CalvoRa.Tracing;
using CalvoRa.ViewModels;
using Zennorio.Updater2;
using Zennorio.Updater2.Gui;
using Zennorio.Utils;
using MahApps.Metro.Controls;
using Mechanical3.Core;
using Mechanical3.Events;
using Mechanical3.IO.FileSystems;
using Mechanical3.MVVM;
using Mechanical3.Misc;
using MessageBox = System.Windows.MessageBox;
using Microsoft.Win32.SafeHandles;

namespace CalvoRa.Views
{
	public partial class MainWindow : MetroWindow,
		IEventHandler<EventQueueCloseRequestEvent>, IEventHandler<EventQueueClosingEvent>,
		IEventHandler<UnhandledExceptionEvent>
	{
		/// <summary>
		/// Assigned in the constructor; its PersistentAppData holds logs, settings, the saved login
		/// and updater downloads. It stays null if the constructor fails before this assignment.
		/// </summary>
		private readonly CommonDesktopFileSystems commonFileSystems;

		public MainWindow()
		{
			// Tells the catch block whether Log is usable yet; before the log file exists,
			// failures go to the console instead.
			bool loggingInitialized = false;
			try
			{
				// Must run first, because every later step uses MechanicalApp.EventQueue.
				MechanicalApp.Initialize(ThreadSynchronizationContextUIHandler.FromCurrent(), new TaskEventQueue(null), true, true);
				
				WpfHelper.LogAppDomainExceptions();
				WpfHelper.EnqueueDispatcherExceptionsFrom(Application.Current);
				WpfHelper.BindWindowCloseToEventQueueClose(this, MechanicalApp.EventQueue);

				commonFileSystems = new CommonDesktopFileSystems("Zennorio CalvoRa", null, null, null);

				// Writes into the "logs" directory of persistent app data, the same directory
				// ListLogFilePaths reads.
				WpfHelper.CreateAndUseNewJsonLogFile(commonFileSystems.PersistentAppData, 10, FilePath.FromDirectoryName("logs"));
				loggingInitialized = true;

				MechanicalApp.EventQueue.Subscribe<EventQueueCloseRequestEvent>(this);
				MechanicalApp.EventQueue.Subscribe<EventQueueClosingEvent>(this);
				MechanicalApp.EventQueue.Subscribe<UnhandledExceptionEvent>(this);
				
				// Runs after the subscriptions, so the window's XAML-wired events such as
				// Window_Loaded can rely on them.
				InitializeComponent();
			}
			catch (Exception e)
			{
				if (loggingInitialized)
				{
					Log.Warn("Failed to initialize and set up logging!", e);
				}
				else
				{
					Console.WriteLine("Failed to initialize and set up logging!");
					Console.Write(e.ToString());
				}
				
				// Close the application.
				try 
				{
					MechanicalApp.EventQueue.BeginClose(false);
				}
				catch (Exception e2)
				{
					// Log may itself be broken here, so its failure is ignored and the console
					// output below still runs.
					try
					{
						Log.Warn("EventQueue.BeginClose() exception.", e2);
					}
					catch { }

					Console.WriteLine("EventQueue.BeginClose() exception.");
					Console.Write(e2.ToString());
				}
			}
		}

		/// <summary>
		/// Returns null while DataContext is null, that is before loading finishes and after the
		/// closing handler clears it.
		/// </summary>
		public MainViewModel VM => (MainViewModel)DataContext;

		private void Window_Loaded(object sender, RoutedEventArgs e)
		{
			try
			{
				// Built before the updater runs, but it only becomes the DataContext if the app is
				// not exiting for an update.
				MainViewModel mainVM = new MainViewModel(this, commonFileSystems.PersistentAppData);


				string appDataDirPath = commonFileSystems.PersistentAppData.ToHostPath();
				bool exit = false;
				try
				{
					RunUpdater(appDataDirPath, out exit);
				}
				catch (Exception updaterException)
				{
					Log.Error("Updater failed!", updaterException);

					// Falls back to an empty login when the saved login cannot be loaded, so the
					// error report can still be built.
					string login = string.Empty;
					try
					{
						login = LoginViewModel.Load(commonFileSystems.PersistentAppData).Item1;
					}
					catch { }

					RalriVioErrorReport report = RalriVioErrorReport.FromException(updaterException, login, false);
					report.IsSilentReport = true;
					report.TrySave();
					// An updater failure is only reported silently; startup always continues.
					exit = false;
				}

				if (exit)
				{
					// Shut down the application
					try
					{
						Log.Warn("EventQueue.BeginClose() due to updater!");
						MechanicalApp.EventQueue.BeginClose(false);
					}
					catch (Exception exc)
					{
						try
						{
							Log.Warn("EventQueue.BeginClose() exception.", exc);
						}
						catch { }
					}
					return;
				}

				// Runs on the UI thread; the first-run window state is set before the saved state
				// from settings is applied over it.
				UI.Invoke(() =>
				{
					// Set the window state
					SettingsFileViewModel.SetFirstRunMainWindowState(this);
					mainVM.SettingsFileViewModel.MainWindowState.ApplyTo(this);
					DataContext = mainVM;
				});

				// Forwards silent errors from ZennorioUtils to the debug log, using the first
				// tuple item as a bracketed prefix.
				ZennorioUtils.SilentErrorLog += t=>
				{
					Log.Debug($"[{t.Item1}] {t.Item2}", t.Item3, t.Item4, t.Item5, t.Item6);
				};

				RalriVioErrorReport.BeginSendUnsentReports();
			}
			catch (Exception ex)
			{
				// Handing the exception to the queue lets it reach the UnhandledExceptionEvent
				// handler below.
				MechanicalApp.EnqueueException(ex);
			}
		}

		#region IEventHandler implementations

		/// <summary>
		/// Saves window settings, then blocks until the view model tries to save project changes; a
		/// false result vetoes closing by clearing CanBeginClose.
		/// </summary>
		public void Handle(EventQueueCloseRequestEvent evnt)
		{
			MainViewModel mainViewModel = UI.Invoke(() => VM);

			UpdateWindowSettings();
			if (mainViewModel != null && !mainViewModel.TrySaveProjectChangesAsync(true).Result)
				evnt.CanBeginClose = false;
		}

		public void Handle(EventQueueClosingEvent evnt)
		{
			// The view model is null if loading never finished; otherwise a busy view with the
			// translated logout text is shown while it is disposed and DataContext is cleared on
			// the UI thread.
			MainViewModel vm = UI.Invoke(() => VM);
			if (vm.NotNullReference())
			{
				BusyViewModel busyVM = vm.ShowBusyView(false);
				busyVM.ProgressString = Zennorio.Translation2.Translation.Current.Get("BusyView", "Logout");

				vm.Dispose();
				UI.Invoke(() => DataContext = null);
			}
		}

		public void Handle(UnhandledExceptionEvent evnt)
		{
			try
			{
				Log.Error("Unhandled exception caught!", evnt.Exception);
				// Blocks until the error-report message box task completes.
				MessageBoxFactory.ShowErrorReportAsync(evnt.Exception).GetAwaiter().GetResult();
			}
			catch (Exception exc)
			{
				// If showing the report fails, both exceptions are logged together.
				Log.Error("Failed to handle exception!", new AggregateException(exc.StoreFileLine(), evnt.Exception));
			}
		}

		#endregion

		/// <summary>
		/// Runs on the UI thread and does nothing before the window is loaded or without a view
		/// model. A captured size under 200 in either dimension is dropped, e.g. 150x800 keeps the
		/// previously stored state, but the settings file is saved either way.
		/// </summary>
		private void UpdateWindowSettings()
		{
			UI.Invoke(() =>
			{
				// Update MainWindowState
				if (!IsLoaded) return;

				MainViewModel vm = VM;
				if (vm == null) return;

				SettingsFileViewModel.MainWindowInfo? mainWindowState = null;
				try
				{
					mainWindowState = SettingsFileViewModel.MainWindowInfo.From(this, vm.SettingsFileViewModel.MainWindowState);
					if (mainWindowState.Value.Width < 200 || mainWindowState.Value.Height < 200)
					{
						mainWindowState = null;
					}
				}
				catch (Exception e)
				{
					Log.Warn("Failed to get main window state!", e);
					mainWindowState = null;
				}

				if (mainWindowState.HasValue)
				{
					vm.SettingsFileViewModel.MainWindowState = mainWindowState.Value;
				}

				vm.SettingsFileViewModel.Save();
			});
		}

		/// <summary>
		/// Compares the installed version with the downloaded latest info: equal logs only; newer,
		/// or older with a downgrade offered, shows the downloader; otherwise the skip is logged.
		/// Example: installed 2.1.0, online 2.0.5 and no downgrade offered means skipped. Null
		/// latest info does nothing, and exit becomes true only for SetupDownloadedAndStarted.
		/// </summary>
		private static void RunUpdater(string appDataDirPath, out bool exit)
		{
			exit = false;
			// Parse throws on a malformed version string, and Window_Loaded treats that as an
			// updater failure.
			System.Version installedVersion = System.Version.Parse(MainViewModel.AppVersionNumber);
			var headers = LatestAppInstaller.MetadataFileUrl.GetClientInfoDict(installedVersion, appDataDirPath);
			LatestAppInstaller? latestAppInfo = LatestAppInstaller.DownloadLatestInfo(LatestAppInstaller.MetadataFileUrl.GetRalriVio(headers), headers, UpdaterIntegration.Default, appDataDirPath);

			bool offerDowngrade = latestAppInfo?.OfferDowngrade(installedVersion) ?? false;

			if (latestAppInfo != null)
			{
				if (latestAppInfo.Version == installedVersion)
				{
					Log.Info($"No new update found. (version: {installedVersion})");
				}
				else if (latestAppInfo.Version > installedVersion ||
					latestAppInfo.Version < installedVersion && offerDowngrade)
				{
					// Prepares WinForms rendering and DPI awareness before the WinForms updater
					// dialog is shown.
					System.Windows.Forms.Application.EnableVisualStyles();
					System.Windows.Forms.Application.SetCompatibleTextRenderingDefault(false);
					SetProcessDpiAwareness();

					Changelog.TryDownloadFrom("https://updates.example/ralrivio/changelog.csv", UpdaterIntegration.Default, out Changelog changelog);
					UpdateResult result = UpdaterForm.ShowUpdateDownloader(latestAppInfo, System.IO.Path.Combine(appDataDirPath, "download"), UpdaterIntegration.Default, changelog, installedVersion, appDataDirPath);
					switch (result)
					{
						case UpdateResult.Error:
							// Simply continue
							break;

						case UpdateResult.UserCancelled:
							Log.Info("The user cancelled the update process.");
							break;

						case UpdateResult.SetupDownloadedAndStarted:
							Log.Info("A new installer was downloaded and started. Exiting...");
							exit = true;
							break;

						default:
							// Caught by Window_Loaded's updater handler, which reports it silently
							// and lets startup continue.
							throw new NotImplementedException($"Unknown update result: {result}!");
					}
				}
				else
				{
					Log.Info($"Update skipped (current version: {installedVersion}; online version: {latestAppInfo?.Version}; offer downgrade: {offerDowngrade})");
				}
			}
		}

		/// <summary>
		/// Best effort: any failure while setting per-monitor DPI awareness is ignored.
		/// </summary>
		private static void SetProcessDpiAwareness()
		{
			try
			{
				// Load facade dll to avoid EntryPointNotFoundException if SetProcessDpiAwarenessPInvoke has not been loaded yet
				Marshal.PrelinkAll(typeof(SetProcessDpiAwarenessPInvoke));
				SetProcessDpiAwarenessPInvoke.SetProcessDpiAwareness(Native.PROCESS_DPI_AWARENESS.PROCESS_PER_MONITOR_DPI_AWARE);
			}
			catch { }
		}

		/// <summary>
		/// Returns host paths of the .json files (extension compared case-insensitively) in the
		/// logs directory, or an empty array when the file system is missing, has no logs directory
		/// or cannot map to host paths.
		/// </summary>
		public string[] ListLogFilePaths()
		{
			IFileSystem fileSys = commonFileSystems.PersistentAppData;
			FilePath logs = FilePath.FromDirectoryName("logs");

			if (fileSys == null || !fileSys.Exists(logs) || !fileSys.SupportsToHostPath)
			{
				return new string[0];
			}

			return fileSys.GetPaths(logs).Where(p => !p.IsDirectory &&
				string.Equals(p.Extension, ".json", StringComparison.OrdinalIgnoreCase)).Select(p => fileSys.ToHostPath(p)).ToArray();
		}

		/// <summary>
		/// Returns null when the app data file system cannot map to a host path.
		/// </summary>
		public string GetAppDataDirPath()
		{
			IFileSystem fileSys = commonFileSystems.PersistentAppData;
			if (fileSys == null || !fileSys.SupportsToHostPath)
			{
				return null;
			}

			return fileSys.ToHostPath();
		}

		private partial class SetProcessDpiAwarenessPInvoke
		{
		}
	}
}
