/*
 * Shows an available update with its changelog, lets the user confirm, downloads the installer on
 * a background task, then starts it and closes with an UpdateResult. ShowUpdateDownloader checks
 * its arguments, fills the fields and shows the window modally. Window_Loaded positions the window
 * and builds the yes/no prompt. Yes swaps in a DownloadUpdateView, creates cts, starts the
 * progress timer and launches the download task. The task records the outcome in state and closes
 * through it. A non-null cts is the shared marker that a download has begun, and Window_Closing
 * depends on it.
 */
using Zennorio.Updater2;
using Zennorio.Utils;
using Zennorio.WPF.Utils;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Threading;

namespace Zennorio.Updater2.WPF.View
{
    public partial class UpdaterWindow : Window
    {
        /// <summary>
        /// Used throughout for logging, for translation lookups and as the culture for the prompt's
        /// message formatting.
        /// </summary>
        private IUpdaterIntegration app;
        private Changelog changelog;
        private Version currentAppVersion;
        private LatestAppInstaller latestInstaller;
        private string downloadDirectoryPath;
        private Window clampToScreenOf;
        private string appDataDirPath;
        /// <summary>
        /// Holds the dialog result and closes the window; the download task also calls it from its
        /// worker thread, not only the UI thread.
        /// </summary>
        private UpdaterWindowState state;
        private ProgressTimer progressTimer;
        /// <summary>
        /// Stays null until the user clicks Yes, so Window_Closing can tell whether a download has
        /// started.
        /// </summary>
        private CancellationTokenSource cts;
        private DownloadUpdateView downloadControl;
        /// <summary>
        /// Started together with the download; OnUpdateProgress hides the remaining-time text
        /// during the first 5 seconds it measures.
        /// </summary>
        private Stopwatch downloadStopwatch;

        /// <summary>
        /// Used by GetProcessWindows, with GetWindowThreadProcessId, to walk top-level windows and
        /// match them to the installer's process.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("user32")]
        private static extern IntPtr FindWindowEx(IntPtr hwndParent, IntPtr hwndChildAfter, string lpszClass, string lpszWindow);

        [System.Runtime.InteropServices.DllImport("user32")]
        private static extern uint GetWindowThreadProcessId(IntPtr hWnd, out int lpdwProcessId);

        /// <param name="_app">A correctly implemented UpdaterApp.</param>
        /// <exception cref="ArgumentNullException"/>
        public static UpdateResult ShowUpdateDownloader(LatestAppInstaller latestInstaller, string downloadDirectoryPath, IUpdaterIntegration _app, 
            Changelog changelog, Version currentAppVersion, string appDataDirPath, Window clampToScreenOf)
        {
            // Only these three are checked up front; changelog and clampToScreenOf may be null,
            // and an empty download path fails later in the property setter.
            if (latestInstaller == null)
                throw new ArgumentNullException(nameof(latestInstaller));

            if (_app == null)
                throw new ArgumentNullException(nameof(_app));

            if (currentAppVersion == null)
                throw new ArgumentNullException(nameof(currentAppVersion));

            // Exceptions raised while building or running the dialog are logged as warnings and
            // reported as Error. For example, an empty downloadDirectoryPath makes the setter
            // throw ArgumentException, which the general catch turns into Error.
            try
            {
                UpdaterWindow wnd = new UpdaterWindow(appDataDirPath);
                wnd.app = _app;
				wnd.changelog = changelog;
				wnd.currentAppVersion = currentAppVersion;
				wnd.latestInstaller = latestInstaller;
                wnd.DownloadDirectoryPath = downloadDirectoryPath;
                wnd.clampToScreenOf = clampToScreenOf;
                // ShowDialog blocks until the window closes; its nullable bool is mapped back to
                // an UpdateResult.
                return UpdaterWindowState.Convert(wnd.ShowDialog());
            }
            catch (WebException ex)
            {
                // offline probably
                _app.LogWarning("Search for updates failed! (network issue)", ex);
                return UpdateResult.Error;
            }
            catch (Exception ex)
            {
                _app.LogWarning("Search for updates failed!", ex);
                return UpdateResult.Error;
            }
        }

        public UpdaterWindow(string appDirPath)
        {
            InitializeComponent();
            appDataDirPath = appDirPath;
            // Created before anything can close the window, because every later path sets the
            // result and closes through this object.
            this.state = new UpdaterWindowState(this);

            // OnUpdateProgress is the timer's callback at Background priority, every 500 ms, so
            // the view is not redrawn on every reported chunk.
            progressTimer = new ProgressTimer(this, OnUpdateProgress, DispatcherPriority.Background);
            progressTimer.Interval = TimeSpan.FromMilliseconds(500);
        }

        public string DownloadDirectoryPath
        {
            // Throws if read before ShowUpdateDownloader has assigned it.
            get { return this.downloadDirectoryPath ?? throw new InvalidOperationException(); }
            private set
            {
                if (string.IsNullOrEmpty(value))
                    throw new ArgumentException();

                this.downloadDirectoryPath = value;
            }
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // NOTE: We'll move the window onto screen first because most of the time
            // the whole operation will finish immediately (download will not take long) and can
            // show visible window movement otherwise.
            WindowRect rect = WindowRect.From(this);
            if (clampToScreenOf != null)
                rect = rect.ClampToScreenOf(clampToScreenOf);
            else
                rect = rect.ClampToScreen();

            // Applied before the content is built, so a quickly finished update never shows the
            // window jumping.
            rect.ApplyToBeforeFormLoad(this);

            this.Title = Translations.GetTranslation(app, "Updater", "Title");

            BringToFront(this);
            this.Focus();
            Exception tlsException;
            // The out exception is not inspected; the window continues either way.
            ZennorioUtils.TryApplyWin7TlsFix(out tlsException);
            // The installer and changelog were passed in by ShowUpdateDownloader, so the prompt is
            // built right away.
            OnUpdateJsonDownloaded();
        }

        /// <summary>
        /// Clearing and then setting Topmost forces the window above others even when it is already
        /// shown; it stays topmost afterwards.
        /// </summary>
        internal static void BringToFront(Window wnd)
        {
            // NOTE: WindowState=Normal does nothing if window is already visible.
            wnd.Topmost = false;
            wnd.Topmost = true;
        }

        /// <summary>
        /// Marshals to the UI thread at Background priority. A null installer means the lookup
        /// failed: the text goes into a CheckingUpdatesView only if one is present. Otherwise the
        /// data is stored and the prompt is built. Any exception is logged, shown in a message box
        /// and ends with Close.
        /// </summary>
        private void OnUpdateJsonDownloaded(LatestAppInstaller latestInstaller, Changelog changelog)
        {
            WpfUtils.TryBeginInvokeIfRequired(new Action(() =>
            {
                try
                {
                    if (latestInstaller == null)
                    {
                        CheckingUpdatesView checkingUpdatesView = FindCurrentFormContent<CheckingUpdatesView>();
                        if (checkingUpdatesView != null)
                            checkingUpdatesView.Text = "Connection failure.";

                        BringToFront(this);
                        this.Focus();
                        return;
                    }
                    
                    // With no known current version, the installer's own version is used, so the
                    // prompt takes the "installing" wording.
                    if (currentAppVersion == null)
                        currentAppVersion = latestInstaller.Version;

                    app.LogWarning($"Succesful download of update.json file. Current version: {currentAppVersion}. Installing: {latestInstaller.Version}.", null);

                    this.changelog = changelog;
                    this.latestInstaller = latestInstaller;
                    this.OnUpdateJsonDownloaded();
                }
                catch (Exception ex)
                {
                    app.LogError("OnUpdateJsonDownloaded failed!", ex);
                    ShowOnlineInstallerFailedMessage(ex);
                    this.Close();
                }
            }), DispatcherPriority.Background);
        }

        private void ShowOnlineInstallerFailedMessage(Exception ex)
        {
            MessageBox.Show(this, "Installer download failed!" + Environment.NewLine + Environment.NewLine + ex.GetType().Name + ": " + ex.Message, Title, MessageBoxButton.OK, MessageBoxImage.Hand);
        }

        /// <summary>
        /// Replaces the window content with the yes/no prompt and wires its buttons; Yes starts the
        /// whole download-and-install sequence.
        /// </summary>
        private void OnUpdateJsonDownloaded()
        {
            string message;
            // Version's == compares values: 2.1.0 against 2.1.0 selects the installing message,
            // and any difference selects the new-version message. Note that 2.1 and 2.1.0 differ,
            // because an unset build component is -1.
            if (currentAppVersion == latestInstaller.Version)
                message = Translations.GetTranslation(app, "Updater", "InstallingVersion_Message");
            else
                message = Translations.GetTranslation(app, "Updater", "NewVersionDetected_Message");

            UpdateFoundMessageView updateFoundMessageView = this.ChangeFormContentTo<UpdateFoundMessageView>();
            // The message is formatted with the app's language, with {0} as the version and {1} as
            // the release date; ToShortDateString, however, uses the thread's current culture.
            updateFoundMessageView.Message = string.Format(app.CurrentLanguage, message, latestInstaller.Version, latestInstaller.ReleaseDate.ToLocalTime().ToShortDateString());
            if (changelog == null)
                updateFoundMessageView.SetNoChangelog();
            else
                updateFoundMessageView.SetChangelog(changelog.GetEntriesAfter(currentAppVersion, latestInstaller.Version), app.CurrentLanguage);

            updateFoundMessageView.SetButtonTexts(Translations.GetTranslation(app, "Common", "Yes"), Translations.GetTranslation(app, "Common", "No"));
            updateFoundMessageView.NoClick += new RoutedEventHandler(delegate(object s, RoutedEventArgs ee)
            {
                // The window closes only if no result was recorded earlier.
                if (state.TrySetDialogResult(UpdaterWindowState.Convert(UpdateResult.UserCancelled)))
                    state.CloseWindow();
            });
            updateFoundMessageView.YesClick += new RoutedEventHandler(delegate(object s, RoutedEventArgs ee)
            {
                // A fresh token source also marks the download as started for Window_Closing.
                cts = new CancellationTokenSource();

                downloadControl = this.ChangeFormContentTo<DownloadUpdateView>();
                downloadControl.Bytes = string.Empty;
                downloadControl.Speed = string.Empty;
                downloadControl.CancelText = Translations.GetTranslation(app, "Common", "Cancel");
                downloadControl.CancelClick += new RoutedEventHandler(delegate(object ss, RoutedEventArgs eee)
                {
                    CancelDownloadInProgress();
                });

                // The file name comes from the path part of the first mirror's URL: a mirror whose
                // path ends in /files/Setup.exe, with a query string, yields Setup.exe.
                string downloadPath = Path.Combine(DownloadDirectoryPath, GetFileNameFromUrl(latestInstaller.Mirrors[0]));

                downloadControl.Title = Path.GetFileName(downloadPath);
                downloadControl.Message = Translations.GetTranslation(app, "Updater", "DownloadingLabel");
                downloadControl.Time = string.Empty;
                downloadControl.ProgressValue = 0;
                // Stays indeterminate until a progress report carries a known total size.
                downloadControl.IsProgressBarIndeterminate = true;

                progressTimer.Start();
                this.downloadStopwatch = Stopwatch.StartNew();

                // Progress<T> captures the current synchronization context, here the UI thread,
                // and posts reports to it. Values are only handed to the timer, which does the
                // actual redraw.
                Progress<DownloadProgress> progress = new Progress<DownloadProgress>(new Action<DownloadProgress>(delegate(DownloadProgress value)
                {
                    progressTimer.SetLastProgress(value);
                }));
                // The blocking download, the install start and the wait for the installer's window
                // all run off the UI thread.
                Task.Factory.StartNew(delegate()
                {
                    bool downloaded;
                    Exception downloadFailedException = null;
                    try
                    {
                        downloaded = FileDownloader.Download(latestInstaller.Mirrors, downloadPath, cts.Token, 
                            latestInstaller.MD5,
                            progress, 3);
                    }
                    catch (Exception ex)
                    {
                        downloadFailedException = ex;
                        app.LogError("Failed to download installer!", ex);
                        downloaded = false;
                    }

                    // Stopped on every outcome, before the result is decided, so no late progress
                    // overwrites the installing text.
                    progressTimer.Stop();
                    if (downloaded)
                    {
                        string error;
                        // Control updates must be posted to the UI thread because this code runs
                        // on the task.
                        WpfUtils.TryBeginInvokeIfRequired(new Action(delegate()
                        {
                            downloadControl.Message = Translations.GetTranslation(app, "Updater", "InstallingLabel");
                            downloadControl.Time = string.Empty;
                            downloadControl.Bytes = string.Empty;
                            downloadControl.Speed = string.Empty;
                        }), DispatcherPriority.Background);

                        ProcessStartInfo startInfo = new ProcessStartInfo();
                        startInfo.FileName = downloadPath;
                        startInfo.UseShellExecute = true;

                        // If Vista or higher, ask for elevation. XP or lower don't support that.
                        if (Environment.OSVersion.Version.Major >= 6)
                            startInfo.Verb = "runas";

                        // Blocks this task until the installer shows a window or exits; a null
                        // process means it could not be started.
                        Process startedProcess = StartProcessAndWaitForMainWindow(startInfo, app, out error);
                        if (startedProcess == null)
                        {
                            WpfUtils.TryBeginInvokeIfRequired(new Action(delegate()
                            {
                                string title = Translations.GetTranslation(app, "Common", "Error");
                                string text = Translations.GetTranslation(app, "Updater", "InstallerStartError");
                                MessageBox.Show(this, text + ": " + error, title, MessageBoxButton.OK, MessageBoxImage.Hand);

                                // A failed start is reported to the caller as a cancellation.
                                state.DialogResult = UpdaterWindowState.Convert(UpdateResult.UserCancelled);
                                state.CloseWindow();
                            }), DispatcherPriority.Background);
                        }
                        else
                        {
                            // Set directly rather than through TrySetDialogResult, so success
                            // overrides any earlier result.
                            state.DialogResult = UpdaterWindowState.Convert(UpdateResult.SetupDownloadedAndStarted);
                            state.CloseWindow();
                        }
                        // Skips the failure and cancel handling below.
                        return;
                    }
                    // Failure and user cancel both end as UserCancelled; only a real failure shows
                    // the message, with the exception chain appended when one was caught.
                    if (!cts.IsCancellationRequested)
                    {
                        state.TrySetDialogResult(UpdaterWindowState.Convert(UpdateResult.UserCancelled));
                        string message = Translations.GetTranslation(app, "Updater", "DownloadFailed_Message");
                        if (downloadFailedException != null)
                            message += Environment.NewLine + Environment.NewLine + GetShortExceptionDescription(downloadFailedException);

                        WpfUtils.TryBeginInvokeIfRequired(new Action(delegate()
                        {
                            MessageBox.Show(this, message, Translations.GetTranslation(app, "Updater", "DownloadFailed_Title"), MessageBoxButton.OK, MessageBoxImage.Exclamation);
                        }), DispatcherPriority.Background);
                    }
                    else
                    {
                        state.TrySetDialogResult(UpdaterWindowState.Convert(UpdateResult.UserCancelled));
                    }
                    // Reached by both the failure path and the cancel path.
                    state.CloseWindow();
                });
            });
        }

        /// <summary>
        /// Builds a multi-line summary of an exception tree, one line per exception, each nesting
        /// level indented four spaces more. A WebException gets its Status in parentheses, as in
        /// "WebException(Timeout): The operation has timed out". AggregateException children are
        /// used when present, otherwise the single InnerException.
        /// </summary>
        private static string GetShortExceptionDescription(Exception ex, string indentation = "")
        {
            if (ex == null)
                return null;

            Exception[] innerExceptions = Array.Empty<Exception>();
            AggregateException aggrEx = ex as AggregateException;
            if (aggrEx != null && aggrEx.InnerExceptions.Count > 0)
                innerExceptions = aggrEx.InnerExceptions.ToArray();
            else if (ex.InnerException != null)
                innerExceptions = new Exception[] { ex.InnerException };

            string webExceptionDesc = string.Empty;
            WebException webex = ex as WebException;
            if (webex != null)
                webExceptionDesc = string.Format("({0})", webex.Status);
            string shortDescription = indentation + ex.GetType().Name + webExceptionDesc + ": " + ex.Message;

            if (innerExceptions.Length == 0)
                return shortDescription;

            // Children with the same text, ignoring case, are merged. Ordering groups by their
            // lowest index keeps the order of first appearance, so two identical IOException
            // children print once.
            string[] innerDescriptions = innerExceptions.Select((ie, idx) => new Tuple<int, string>(idx, GetShortExceptionDescription(ie, indentation + "    ")))
                .GroupBy(t => t.Item2, StringComparer.OrdinalIgnoreCase).OrderBy(group => group.Min(t => t.Item1))
                .Select(group => group.Key).ToArray();

            return shortDescription + Environment.NewLine + string.Join(Environment.NewLine, innerDescriptions);
        }

        /// <summary>
        /// Before a download starts, closing is always allowed and UserCancelled is recorded if
        /// nothing else was. Afterwards, the download is cancelled and state decides whether the
        /// window may close yet.
        /// </summary>
        private void Window_Closing(object sender, CancelEventArgs e)
        {
            if (cts == null)
            {
                state.TrySetDialogResult(UpdaterWindowState.Convert(UpdateResult.UserCancelled));
                e.Cancel = false;
                return;
            }

            CancelDownloadInProgress();
            e.Cancel = !state.AllowWindowClose;
        }

        /// <summary>
        /// Runs from the Cancel button and again from Window_Closing, so it can be called more than
        /// once.
        /// </summary>
        private void CancelDownloadInProgress()
        {
            cts?.Cancel();
            progressTimer?.Stop();
        }

        private void OnUpdateProgress(DownloadProgress progress)
        {
            // Reports may still arrive while the window is not loaded; they are then ignored.
            bool notInBrowser = !this.IsLoaded;
            if (notInBrowser)
            {
                return;
            }

            if (progress.TotalSize > 0)
            {
                downloadControl.IsProgressBarIndeterminate = false;
                // The percentage is clamped to 0–100: 512 KB of 2048 KB gives 25, and
                // over-reported bytes stop at 100.
                downloadControl.ProgressValue = Math.Max(0, Math.Min(100, (int)Math.Round(progress.BytesDownloaded * 100.0 / progress.TotalSize)));
                downloadControl.Bytes = DownloadProgress.ToHumanReadableSize(progress.BytesDownloaded, CultureInfo.CurrentCulture) + " / " + DownloadProgress.ToHumanReadableSize(progress.TotalSize, CultureInfo.CurrentCulture);
                // A NaN, infinite or non-positive speed blanks the speed text rather than showing
                // a meaningless rate.
                if (double.IsNaN(progress.DownloadSpeed) || double.IsInfinity(progress.DownloadSpeed) || progress.DownloadSpeed <= 0)
                    downloadControl.Speed = string.Empty;
                else
                    downloadControl.Speed = DownloadProgress.ToHumanReadableSize(progress.DownloadSpeed, CultureInfo.CurrentCulture) + "/sec";
                // Estimates from the first 5 seconds are hidden.
                if (progress.EstimatedTimeRemaining <= TimeSpan.Zero || downloadStopwatch.Elapsed <= TimeSpan.FromSeconds(5))
                {
                    downloadControl.Time = string.Empty;
                }
                else
                {
                    // Adding one second compensates for the truncating Minutes and Seconds
                    // components: 42.3 s remaining becomes 43.3 s and shows 0 minutes 43 seconds.
                    TimeSpan remaining = progress.EstimatedTimeRemaining + TimeSpan.FromSeconds(1);

                    // From an hour up, the hours-and-minutes template is used: 1 h 30 min 20 s
                    // shows 1 and 30.
                    if (remaining.TotalMinutes >= 60)
                        downloadControl.Time = string.Format(CultureInfo.CurrentCulture, Translations.GetTranslation(app, "Updater", "TimeRemaining_HourMinute"), (int)remaining.Hours, (int)remaining.Minutes);
                    else
                        downloadControl.Time = string.Format(CultureInfo.CurrentCulture, Translations.GetTranslation(app, "Updater", "TimeRemaining_MinuteSecond"), (int)remaining.Minutes, (int)remaining.Seconds);
                }
            }
            else
            {
                downloadControl.IsProgressBarIndeterminate = true;
                downloadControl.Time = string.Empty;
                downloadControl.Bytes = string.Empty;
                downloadControl.Speed = string.Empty;
            }
        }

        private TControl FindCurrentFormContent<TControl>() where TControl : FrameworkElement, new()
        {
            // Returns null when no child of that type is in the grid.
            return grid.Children.OfType<TControl>().FirstOrDefault();
        }

        /// <summary>
        /// Removes every current view, with their handlers, before adding a new instance, so the
        /// grid holds one view at a time.
        /// </summary>
        private TControl ChangeFormContentTo<TControl>() where TControl : FrameworkElement, new()
        {
            grid.Children.Clear();
            TControl control = new TControl();
            grid.Children.Add(control);
            return control;
        }

        private static string GetFileNameFromUrl(string url)
        {
            // LocalPath is the URL's path without its query string.
            Uri uri = new Uri(url);
            string path = uri.LocalPath;
            return Path.GetFileName(path);
        }

        /// <summary>
        /// Returns null only when Process.Start throws Win32Exception, which includes the user
        /// declining the elevation prompt; errorMessage then carries the text. Otherwise it polls
        /// once per second until the process owns a top-level window or has exited.
        /// </summary>
        private static Process StartProcessAndWaitForMainWindow(ProcessStartInfo startInfo, IUpdaterIntegration app, out string errorMessage)
        {
            errorMessage = null;
            Process startedProcess;
            try
            {
                startedProcess = Process.Start(startInfo);
            }
            catch (Win32Exception ex)
            {
                app.LogError("Failed to start installer process!", ex);
                errorMessage = ex.Message;
                return null;
            }

            while (true)
            {
                List<IntPtr> windowHandles = GetProcessWindows(startedProcess);
                if (windowHandles != null && windowHandles.Count > 0)
                    break;

                if (startedProcess.HasExited)
                    break;

                Thread.Sleep(1000);
            }
            return startedProcess;
        }

        /// <summary>
        /// Walks all top-level windows by passing each found handle back to FindWindowEx as the
        /// starting point, and collects those whose owning process ID matches. The walk ends when
        /// FindWindowEx returns zero.
        /// </summary>
        private static List<IntPtr> GetProcessWindows(Process process)
        {
            List<IntPtr> list = new List<IntPtr>();
            IntPtr hWnd = IntPtr.Zero;
            do
            {
                hWnd = FindWindowEx(IntPtr.Zero, hWnd, null, null);
                int processId;
                GetWindowThreadProcessId(hWnd, out processId);
                if (processId == process.Id)
                    list.Add(hWnd);
            } while (hWnd != IntPtr.Zero);

            return list;
        }

        internal static bool IsInDesigner
        {
            // Always false here.
            get { return false; }
        }

        /// <summary>
        /// Reads system-default or otherwise supported.
        /// </summary>
        public static System.Globalization.CultureInfo GetDefaultLanguage()
        {
            // Delegates the choice entirely to the translations table.
            return Translations.AllTranslations.GetDefaultLanguageForCurrentSystem();
        }

    }
}
