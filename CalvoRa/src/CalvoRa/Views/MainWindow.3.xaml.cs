/*
 * Builds the application's main window and drives its lifetime through the MechanicalApp event
 * queue. The constructor sets up that queue, logging and exception routing, then runs the updater
 * before any XAML is loaded. Window_Loaded later creates the main view model and applies the saved
 * window state. Close requests ask the view model to save changes and can veto closing, the
 * closing event disposes the view model, and unhandled exceptions are logged and shown in an error
 * dialog. The persistent app-data file system created at startup is shared by logging, the view
 * model, the updater's download folder and the log-listing helpers.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Windows;
using Mechanical3.Abstractions;
using Mechanical3.Events;
using Mechanical3.IO.FileSystems;
using Mechanical3.Misc;
using Mechanical3.MVVM;
using Mechanical3.Core;
using Mechanical3.MVVM.Commands;
using Zennorio.Updater2;
using Zennorio.Updater2.Gui;
using MahApps.Metro.Controls;
using System.IO;
using Zennorio.Translation2;

namespace CalvoRa.Views
{
    /// <summary>
    /// A fő ablak
    /// Ezen a viewn keresztül valósul meg a projekt összes logikája.
    /// </summary>
    public partial class MainWindow : MetroWindow, 
        IEventHandler<EventQueueCloseRequestEvent>, 
        IEventHandler<EventQueueClosingEvent>, 
        IEventHandler<UnhandledExceptionEvent>
    {

        private const bool searchForUpdates = true;

        /// <summary>
        /// Assigned once in the constructor; Window_Loaded, ListLogFilePaths and GetAppDataDirPath
        /// all read its persistent app-data file system.
        /// </summary>
        private readonly CommonDesktopFileSystems commonFileSystems;

        /// <summary>
        /// A fő ablak indítója
        /// </summary>
        public MainWindow()
        {
            // Every setup failure, including the deliberate one after the updater, lands in the
            // catch below, which skips InitializeComponent and starts closing the event queue.
            try
            {
                // Must run first: every later step here uses MechanicalApp.EventQueue.
                MechanicalApp.Initialize(
                    ThreadSynchronizationContextUIHandler.FromCurrent(),
                    new TaskEventQueue(), 
                    true, true);

                WpfHelper.LogAppDomainExceptions();
                WpfHelper.EnqueueDispatcherExceptionsFrom(Application.Current);
                // From here on, closing the window goes through the event queue, so the Handle
                // methods below decide whether and how it closes.
                WpfHelper.BindWindowCloseToEventQueueClose(this, MechanicalApp.EventQueue);

                // Logger setup

                this.commonFileSystems = new CommonDesktopFileSystems(
                    "Contoso CalvoRa", null, null, null);

                // Writes JSON logs into a "logs" directory under persistent app data;
                // ListLogFilePaths reads the same directory back.
                WpfHelper.CreateAndUseNewJsonLogFile(
                    this.commonFileSystems.PersistentAppData,
                    10,
                    FilePath.FromDirectoryName("logs"));

                // These subscriptions route close requests, closing and queued exceptions to the
                // three Handle overloads of this window.
                MechanicalApp.EventQueue.Subscribe<EventQueueCloseRequestEvent>(this);
                MechanicalApp.EventQueue.Subscribe<EventQueueClosingEvent>(this);
                MechanicalApp.EventQueue.Subscribe<UnhandledExceptionEvent>(this);

                // Update

                string appDataDirPath = this.commonFileSystems.PersistentAppData.ToHostPath(null);

                // Runs synchronously before InitializeComponent, so any update dialog appears
                // before the main window has content.
                RunUpdater(appDataDirPath, out bool exit);

                // Throwing is how a started installer ends startup: the catch then begins closing
                // the queue instead of building the window.
                if (exit)
                    throw new Exception("This exception forces the app to exit during startup...");
 
                InitializeComponent();
            }
            catch (Exception ex)
            {
                if (Debugger.IsAttached)
                    Debugger.Break();

                System.Console.WriteLine("Failed to initialize and set up logging!");
                System.Console.Write(ex.ToString());

                // The queue may itself be unusable if initialization failed early, so errors from
                // BeginClose are swallowed.
                try
                {
                    MechanicalApp.EventQueue.BeginClose(false);
                }
                catch { /* ignore */ }
            }
        }

        /// <summary>
        /// A window fő VM-je
        /// </summary>
        public ViewModels.MainViewModel VM => (ViewModels.MainViewModel)DataContext;

        /// <summary>
        /// Runs after the window is loaded; the view model is created here and then attached on the
        /// UI thread.
        /// </summary>
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            ViewModels.MainViewModel mainVM;

            try
            {
                mainVM = new ViewModels.MainViewModel(this, this.commonFileSystems.PersistentAppData);

                UI.Invoke(() =>
                {
                    // First-run defaults are set before the saved state is applied, so a stored
                    // state overrides them.
                    ViewModels.SettingsFileViewModel.SetFirstRunMainWindowState(this);
                    mainVM.SettingsFileViewModel.MainWindowState.ApplyTo(this);

                    // Set last, after the window state is applied, so the VM property only becomes
                    // non-null once setup is done.
                    DataContext = mainVM;
                });

                // Any failure in this block is passed to MechanicalApp.EnqueueException rather
                // than thrown out of the event handler.
                RalriVioErrorReport.BeginSendUnsentReports();
            }
            catch (Exception ex)
            {
                MechanicalApp.EnqueueException(ex);
            }
        }

        #region commands

        #region window events

        /// <summary>
        /// Event Handler for <see cref="EventQueueCloseRequestEvent"/>.
        /// </summary>
        public void Handle(EventQueueCloseRequestEvent evnt)
        {
            // DataContext is read through UI.Invoke because it belongs to the window's UI thread;
            // it is null if Window_Loaded never finished.
            var vm = UI.Invoke(() => VM);

            UpdateWindowSettings();

            // Blocks on the save prompt; a false result sets CanBeginClose to false and keeps the
            // app open. Window settings are saved before this either way.
            if (vm.NotNullReference() && !vm.TrySaveProjectChangesAsync(enableCancel: true).Result)
                evnt.CanBeginClose = false;
        }

        /// <summary>
        /// Event Handler for <see cref="EventQueueClosingEvent"/>.
        /// </summary>
        public void Handle(EventQueueClosingEvent evnt)
        {
            var vm = UI.Invoke(() => VM);
            if (vm.NotNullReference())
            {
                DisposableObject vmToDispose = vm;

                // The busy view with the logout text is shown before disposal so the user sees
                // progress while the view model shuts down.
                ViewModels.BusyViewModel busyVM = vm.ShowBusyView();
                busyVM.ProgressString = Translation.Current.Get("BusyView", "Logout");

                vmToDispose.Dispose();
                // Clears DataContext on the UI thread after disposal; the lambda returns null only
                // because this Invoke overload needs a result.
                UI.Invoke<object>(() =>
                {
                    object rv = null;

                    this.DataContext = null;

                    return rv;
                });
            }
        }

        private void UpdateWindowSettings()
        {
            UI.Invoke(() =>
            {
                // Skips saving when the window never loaded or has no view model yet.
                if (!IsLoaded) return;

                var mainVM = VM;
                if (mainVM is null) return;

                ViewModels.SettingsFileViewModel.MainWindowInfo? state;

                try
                {
                    state = ViewModels.SettingsFileViewModel.MainWindowInfo.From(
                        this,
                        mainVM.SettingsFileViewModel.MainWindowState);

                    // A captured size under 200 in either dimension is discarded; for example a
                    // 150 by 600 window keeps the previously stored state, though the settings
                    // file is still saved below.
                    if (state.Value.Width < 200 || state.Value.Height < 200)
                        state = null;
                }
                catch (Exception ex)
                {
                    Log.Warn("Failed to get main window state!", ex);
                    state = null;
                }

                if (state.HasValue)
                    mainVM.SettingsFileViewModel.MainWindowState = state.Value;

                mainVM.SettingsFileViewModel.Save();
            });
        }

        #endregion

        #region process events

        /// <summary>
        /// Event Handler for <see cref="UnhandledExceptionEvent"/> events
        /// </summary>
        public void Handle(UnhandledExceptionEvent evnt)
        {
            try
            {
                if (Debugger.IsAttached)
                {
                    var r = ErrorReport.Print(evnt.Exception);
                    r.NotNullReference();

                    Debugger.Break();
                }

                Log.Error("Unhandled exception caught!", evnt.Exception);
                // Blocks until the error report dialog completes, so this handler does not return
                // while it is open.
                MessageBoxFactory.ShowErrorReportAsync(evnt.Exception).GetAwaiter().GetResult();
            }
            catch (Exception ex)
            {
                // If reporting fails, both the handling error and the original exception are
                // logged together.
                Log.Error(
                    "Failed to handle exception!", 
                    new AggregateException(ex.StoreFileLine(), evnt.Exception));
            }
        }

        #endregion

        #region update

        private static void RunUpdater(string appDataDirPath, out bool exit)
        {
            exit = false;

            // AppVersionNumber must parse as a Version, otherwise Version.Parse throws into the
            // constructor's catch.
            var currVer = Version.Parse(ViewModels.MainViewModel.AppVersionNumber);

            var app = LatestAppInstaller.DownloadLatestInfo(
                LatestAppInstaller.MetadataFileUrl.GetRalriVio(currVer),
                UpdaterIntegration.Default);

            // No metadata means no update step; startup continues.
            if (app is null)
                return;

            // Only exact equality skips the downloader; any other published version is offered.
            if (app.Version == currVer)
            {
                Log.Info("No new update found.");
                return;
            }

            System.Windows.Forms.Application.EnableVisualStyles();
            System.Windows.Forms.Application.SetCompatibleTextRenderingDefault(true);

            // Downloads go into a "download" subfolder of the app-data directory passed in by the
            // constructor.
            UpdateResult result = UpdaterForm.ShowUpdateDownloader(
                app,
                Path.Combine(appDataDirPath, "download"),
                UpdaterIntegration.Default);

            switch (result)
            {
                case UpdateResult.Success:
                    break;

                case UpdateResult.Cancelled:
                    Log.Info("The user cancelled the update process.");
                    return;

                // Only this result sets exit, which makes the constructor abort startup.
                case UpdateResult.OpenedSetup:
                    Log.Info("A new installer was downloaded and started. Exiting...");
                    exit = true;
                    return;

                // Unknown results throw, which the constructor treats like any other startup
                // failure.
                default:
                    throw new NotImplementedException(
                        $"Unknown update result: {result}!");
            }
        }

        #endregion

        #region debug

        /// <summary>
        /// A logfájlok listázása (LogUploader) miatt.<para/>
        /// <see href="http://www.thumbtack.com/engineering/reducing-client-side-complexity-of-error-logging/">LINK</see>
        /// </summary>
        public string[] ListLogFilePaths()
        {
            var fileSys = this.commonFileSystems.PersistentAppData;
            var logsDir = FilePath.FromDirectoryName("logs");

            // Returns an empty array, not null, when there is no file system, no logs directory,
            // or no way to map to host paths.
            if (fileSys is null || !fileSys.Exists(logsDir) || !fileSys.SupportsToHostPath)
                return new string[0];

            // Keeps only files whose extension is .json in any letter case, for example app.JSON,
            // converted to host paths.
            return fileSys.GetPaths(logsDir)
                .Where(p => !p.IsDirectory)
                .Where(p => string.Equals(p.Extension, ".json", StringComparison.OrdinalIgnoreCase)) 
                .Select(p => fileSys.ToHostPath(p)) 
                .ToArray();
        }

        /// <summary>
        /// AppDataDir elérési út, lekérdezése (LogUploader) miatt.<para/>
        /// <see href="http://www.thumbtack.com/engineering/reducing-client-side-complexity-of-error-logging/">LINK</see>
        /// </summary>
        public string GetAppDataDirPath()
        {
            var fileSys = this.commonFileSystems.PersistentAppData;

            // Unlike ListLogFilePaths, this signals an unusable file system with null.
            if (fileSys is null || !fileSys.SupportsToHostPath)
                return null;

            return fileSys.ToHostPath(null);
        }
        #endregion

        #endregion
    }
}
