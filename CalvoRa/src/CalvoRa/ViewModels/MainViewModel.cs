/*
 * Main window view model for the app, kept as a single instance. The constructor wipes leftover
 * project and temp folders, creates a blank project, the login and web API objects, and the menu
 * commands, then shows the login view. Every screen change goes through ChangeView, which sets the
 * CurrentView and CurrentViewModel pair the window binds to. Long work (open, save) shows a busy
 * view, runs on a worker thread, and then returns to the screen recorded before the busy view
 * appeared. A static counter shared by all callers makes New and Open ignore clicks while a load
 * is already running.
 */
using Mechanical3.MVVM;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using Mechanical3.Core;
using static Mechanical3.MVVM.PropertyChangedBase;
using Mechanical3.IO.FileSystems;
using System.Threading;
using System.Reflection;
using Mechanical3.Misc;
using CalvoRa.Views;
using System.Threading.Tasks;
using System.IO;
using Zennorio.Utils;
using Zennorio.Translation2;
using CalvoRa.Model.Common.Project;
using CalvoRa.Model.Common.FileFormats;
using MahApps.Metro.Controls;
using System.Runtime;
using CalvoRa.IPC;

namespace CalvoRa.ViewModels
{
    public class MainViewModel : Disposable
    {
        /// <summary>
        /// Set by the constructor and read by TryGetInstance; a second construction throws while it
        /// is set.
        /// </summary>
        private static MainViewModel instance;
        /// <summary>
        /// Holds the property-change callbacks registered in the constructor and InitializeMenu; it
        /// is disposed and nulled in OnDispose.
        /// </summary>
        private PropertyChangedActions propertyChangedActions;

        /// <summary>
        /// Backing field for SettingsFileViewModel; CreateNewProject reads it directly, so it must
        /// be set before the first project is created.
        /// </summary>
        private SettingsFileViewModel settingsVM;

        /// <summary>
        /// Parent of every project extraction folder made by GenerateProjectExtractionDirPath; the
        /// whole folder is deleted at startup.
        /// </summary>
        private readonly string appDataProjectsDirPath;

        private TransitionType viewTransition;
        /// <summary>
        /// Only the setter's inequality check decides whether a change is raised, so assigning the
        /// same view again animates nothing.
        /// </summary>
        private object currentView;
        private object currentViewModel;

        private ProjectViewModel currentProjectVM;

        /// <summary>
        /// The screen to go back to after a busy view. It is null until the first busy view
        /// replaces a real view model, and ReturnFromBusyView falls back to the input view in that
        /// case.
        /// </summary>
        private object vmBeforeBusyView = null;

        public MainViewModel(MetroWindow mainWindow, IFileSystem appDataFS)
        {
            // The singleton check runs before the argument checks, so instance is already set when
            // a null argument throws.
            if (instance != null) throw new InvalidOperationException("Only one MainViewModel instance allowed!");
            instance = this;

            if (mainWindow.NullReference()) throw new ArgumentNullException(nameof(mainWindow));
            if (appDataFS.NullReference()) throw new ArgumentNullException(nameof(appDataFS));

            // Apply TLS fix for Win7 (must be done at the very beginning, before any HTTP is made)
            if (!ZennorioUtils.TryApplyWin7TlsFix(out var ex))
            {
                Log.Warn("Failed to apply Win7 TLS fix.", ex);
            }

            // Must exist before InitializeMenu, which registers its CanExecute refresh callbacks
            // here.
            propertyChangedActions = new PropertyChangedActions();

            //
            // Settings
            //

            this.MainWindow = mainWindow;
            // Set before SettingsFileViewModel is built, because the settings and options code
            // reach the file system through this object.
            this.AppDataFileSystem = appDataFS;

            // Created before the first project, because CreateNewProject reads
            // settingsVM.IsRalriVio.
            this.settingsVM = new SettingsFileViewModel(this);


            //
            // tmp directory paths
            //

            string appDataDirPath = this.AppDataFileSystem.ToHostPath(null);

            // Both folders hold only per-session data, so they are deleted at startup.
            // TryDeleteDir swallows failures, for example a file still locked by another process.
            this.appDataProjectsDirPath = Path.Combine(appDataDirPath, "project");
            this.AppTmpDirPath = Path.Combine(appDataDirPath, "tmp");

            TryDeleteDir(this.appDataProjectsDirPath);
            TryDeleteDir(this.AppTmpDirPath);

            //
            // Current project
            //

            this.CurrentProjectViewModel = new ProjectViewModel(this, this.CreateNewProject(), null);

            //
            // Login view model
            //

            this.LoginViewModel = new LoginViewModel(this, appDataDirPath);

            //
            // Web api
            //
            WebApi = new ZennorioWebApi(LoginViewModel, _baseUrl: SettingsFileViewModel.HostUrlOverride);

            //
            // Views
            //

            this.InitializeMenu();
            // The login view is the first screen. NewCommand, OpenCommand, Save and SaveAs all
            // report CanExecute false while it is shown.
            this.ShowLoginView(true);

            // WindowTitle depends on CurrentView and on the current project's DisplayName, so both
            // changes re-raise it.
            propertyChangedActions.Register(this, nameof(CurrentView), () => RaisePropertyChanged(nameof(WindowTitle)));
            propertyChangedActions.Register(this, new string[]
            {
                nameof(CurrentProjectViewModel),
                "DisplayName"
            }, () => RaisePropertyChanged(nameof(WindowTitle)));

            // Raised again now that the callbacks above exist, so listeners registered after the
            // first assignment also see the initial project.
            this.RaisePropertyChanged(nameof(CurrentProjectViewModel));

            // Delay the start of IPC Queue
            Task.Run(() =>
            {
                // Run on a worker task so starting the IPC host does not hold up the constructor;
                // the Try call reports failure through its own result, which is not read here.
                IpcServiceHost.TryStart();
            });
        }

        /// <summary>
        /// Best-effort delete: a missing folder is skipped, and any exception (access denied, file
        /// in use) is swallowed, so startup never fails here.
        /// </summary>
        private static void TryDeleteDir(string dirPath)
        {
            try
            {
                if (Directory.Exists(dirPath)) Directory.Delete(dirPath, recursive: true);
            }
            catch
            {
                // ignored...
            }
        }

        /// <summary>
        /// Teardown order: the project view model is disposed and the property cleared, then the
        /// change callbacks are removed, then the web API queue begins shutting down, and the
        /// settings view model is disposed last.
        /// </summary>
        protected override void OnDispose(bool disposing)
        {
            if (disposing)
            {
                if (this.CurrentProjectViewModel.NotNullReference())
                {
                    // The using disposes the old project view model after the property has been
                    // set to null, so listeners never see a disposed project as current.
                    using (this.CurrentProjectViewModel)
                    {
                        this.CurrentProjectViewModel = null;
                    }
                }

                if (propertyChangedActions.NotNullReference())
                {
                    propertyChangedActions.Dispose();
                    propertyChangedActions = null;
                }

                //
                // Web api
                //

                this.WebApi.Queue.BeginShutdown();

                if (this.settingsVM.NotNullReference())
                {
                    this.settingsVM.Dispose();
                    this.settingsVM = null;
                }
            }

            base.OnDispose(disposing);
        }

        //
        // CurrentView property
        //

        public TransitionType ViewTransition
        {
            get
            {
                return this.viewTransition;
            }
            set
            {
                // Rejects values outside the TransitionType enum, such as an integer cast to the
                // enum type, before any change is raised.
                if (!Enum.IsDefined(typeof(TransitionType), value)) throw new ArgumentException("Unknown transition!").Store(nameof(value), value);
                if (this.viewTransition != value)
                {
                    this.viewTransition = value;
                    this.RaisePropertyChanged(nameof(ViewTransition));
                }
            }
        }

        public object CurrentView
        {
            get
            {
                return this.currentView;
            }
            set
            {
                if (this.currentView != value)
                {
                    this.currentView = value;
                    this.RaisePropertyChanged(nameof(CurrentView));
                }
            }
        }

        public object CurrentViewModel
        {
            get
            {
                return this.currentViewModel;
            }
            set
            {
                if (this.currentViewModel != value)
                {
                    this.currentViewModel = value;
                    this.RaisePropertyChanged(nameof(CurrentViewModel));
                }
            }
        }

        /// <summary>
        /// Calls the hiding hook on the old view model, then the showing hook on the new one,
        /// before either is swapped in. It then sets the DataContext on the UI thread and picks the
        /// slide direction. CurrentView is assigned last, so the view appears with its data and
        /// transition already in place.
        /// </summary>
        public void ChangeView(FrameworkElement newView, object newViewModel, bool transitionForwards)
        {
            if (this.CurrentViewModel is IViewTransitionHandler currentViewHandler) currentViewHandler.BeforeViewHidden();
            if (newViewModel is IViewTransitionHandler newViewHandler) newViewHandler.BeforeViewShown();

            UI.Invoke(() => newView.DataContext = newViewModel);

            // Forward navigation uses LeftReplace and backward uses RightReplace, so a forward
            // move followed by ReturnFromBusyView(false) slides back the opposite way.
            this.ViewTransition = transitionForwards ? TransitionType.LeftReplace : TransitionType.RightReplace;

            this.CurrentViewModel = newViewModel;
            this.CurrentView = newView;
        }

        public void ShowInputView(bool transitionForwards)
        {
            // A new InputView control is built on the UI thread each time, but it is bound to the
            // project's existing InputViewModel, so input state survives view switches.
            this.ChangeView(UI.Invoke(() => new InputView()), this.CurrentProjectViewModel.InputViewModel, transitionForwards);
        }

        public void ShowTimeRangeSelectorView(bool transitionForwards)
        {
            this.ChangeView(UI.Invoke(() => new TimeRangeSelectorView()), this.CurrentProjectViewModel.TimeRangeSelectorVM, transitionForwards);
        }

        public void ShowResultsView(DateTime startTimeStamp, Model.Common.ModelResult result, bool transitionForwards)
        {
            if (result.NullReference()) throw new ArgumentNullException(nameof(result));

            // Each call builds a new ResultsViewModel from the given result and timestamp. This
            // lets ReturnFromBusyView rebuild the results screen from the saved view model's data.
            ChangeView(UI.Invoke(() => new ResultsView()), new ResultsViewModel(this, this.CurrentProjectViewModel)
            {
                ModelResult = result,
                StartTimestamp = startTimeStamp
            }, transitionForwards);
        }

        /// <summary>
        /// Returns the new BusyViewModel so the caller can set ProgressString while its work runs.
        /// </summary>
        public BusyViewModel ShowBusyView(bool transitionForwards)
        {
            object currentVM = CurrentViewModel;
            // A busy view shown on top of another busy view keeps the earlier saved screen.
            // Example: input view, busy A, busy B still leaves InputViewModel in vmBeforeBusyView.
            if (currentVM != null && !(currentVM is BusyViewModel))
            {
                vmBeforeBusyView = currentVM;
            }

            var viewModel = new BusyViewModel();
            ChangeView(UI.Invoke(() => new BusyView()), viewModel, transitionForwards);

            return viewModel;
        }

        /// <summary>
        /// Rebuilds the saved screen by its view model type. Any other type, or null, shows the
        /// input view.
        /// </summary>
        public void ReturnFromBusyView(bool transitionForwards)
        {
            if (vmBeforeBusyView is InputViewModel)
            {
                ShowInputView(transitionForwards);
            }
            else if (vmBeforeBusyView is TimeRangeSelectorViewModel)
            {
                ShowTimeRangeSelectorView(transitionForwards);
            }
            else if (vmBeforeBusyView is ResultsViewModel resultsViewModel)
            {
                ShowResultsView(resultsViewModel.StartTimestamp, resultsViewModel.ModelResult, transitionForwards);
            }
            else if (vmBeforeBusyView is LoginViewModel)
            {
                ShowLoginView(transitionForwards);
            }
            else
            {
                ShowInputView(transitionForwards);
            }
        }

        public void ShowLoginView(bool transitionForwards)
        {
            // The LoginViewModel instance is reused, so login state stays between visits.
            this.ChangeView(UI.Invoke(() => new LoginView()), this.LoginViewModel, transitionForwards);
        }

        //
        // login view
        //

        public LoginViewModel LoginViewModel { get; private set; }

        //
        // project view
        //

        public ProjectViewModel CurrentProjectViewModel
        {
            get
            {
                return this.currentProjectVM;
            }
            private set
            {
                // Reference comparison: only a different instance raises the change, and through
                // that the WindowTitle and Save and SaveAs refresh callbacks.
                if (this.currentProjectVM != value)
                {
                    this.currentProjectVM = value;
                    this.RaisePropertyChanged(nameof(CurrentProjectViewModel));
                }
            }
        }

        //
        // menu
        //

        public DelegateCommand ToggleMenuCommand { get; private set; }

        public DelegateCommand NewCommand { get; private set; }

        public DelegateCommand OpenCommand { get; private set; }

        public DelegateCommand ExitAppCommand { get; private set; }

        public DelegateCommand ShowOptionsCommand { get; private set; }
        public OptionsViewModel OptionsViewModel { get; private set; }

        public DelegateCommand ShowAboutCommand { get; private set; }

        /// <summary>
        /// Example: with IsRalriVio false and a translation of "New", the text is "New CalvoRa...".
        /// It is raised again after options change and after a new project is created.
        /// </summary>
        public string NewMenuItemText
        {
            get
            {
                string typeStr = this.SettingsFileViewModel.IsRalriVio ? "RalriVio" : "CalvoRa";
                string newStr = Translation.Current.Get("Common", "New");

                return newStr + " " + typeStr + "...";
            }
        }

        /// <summary>
        /// Assumes the window's first flyout item is the side menu; any other item type makes the
        /// cast throw.
        /// </summary>
        private Flyout Flyout => (Flyout)this.MainWindow.Flyouts.Items[0];

        private void CloseFlyout()
        {
            UI.Invoke(() => Flyout.IsOpen = false);
        }

        private void InitializeMenu()
        {
            // Initial options view model with no owner window. ShowOptionsCommand replaces it with
            // the one from a confirmed dialog.
            OptionsViewModel = new OptionsViewModel(null, SettingsFileViewModel, AppDataFileSystem.ToHostPath(FilePath.FromDirectoryName("logs")));

            //
            // general
            //

            ToggleMenuCommand = new DelegateCommand(() =>
            {
                try
                {
                    // Toggles the side menu. Exceptions go to the app's exception queue instead of
                    // escaping the command.
                    Flyout.IsOpen = !Flyout.IsOpen;
                }
                catch (Exception ex)
                {
                    MechanicalApp.EnqueueException(ex);
                }
            });

            //
            // new
            //

            NewCommand = new DelegateCommand(async () =>
            {
                try
                {
                    // Only the caller that took the counter from 0 to 1 goes on. The finally block
                    // decrements in every case, including this early return, so the counter
                    // balances.
                    BeginLoadingProjectOrRawFiles(out var previouslyIdle);
                    if (!previouslyIdle) return;

                    this.CloseFlyout();

                    // A cancelled or failed save prompt stops here, leaving the current project
                    // untouched.
                    if (!await this.TrySaveProjectChangesAsync(closing: false)) return;
                    await CreateAndShowNewProject();

                    // Compact large object heap when a new project is created
                    GCSettings.LargeObjectHeapCompactionMode = GCLargeObjectHeapCompactionMode.CompactOnce;
                    // The next full collection also compacts the large object heap, freeing memory
                    // held by the replaced project's large buffers.
                    GC.Collect();
                }
                catch (Exception ex)
                {
                    MechanicalApp.EnqueueException(ex);
                }
                finally
                {
                    EndLoadingProjectOrRawFiles();
                }
            }, () => !(this.CurrentView is LoginView));

            //
            // open
            //

            this.propertyChangedActions.Register(this, nameof(CurrentView), () => this.NewCommand.RaiseCanExecuteChanged());

            // The parameter is an optional project path, for example from a recent-files entry.
            // Without one, a save prompt and then a file dialog are shown.
            OpenCommand = new DelegateCommand(async obj =>
            {
                try
                {
                    BeginLoadingProjectOrRawFiles(out var previouslyIdle);
                    if (!previouslyIdle) return;

                    this.CloseFlyout();


                    string filePath;
                    bool fileChoosen;

                    if (obj is string filePathString && !string.IsNullOrEmpty(filePathString))
                    {
                        // Compared case-insensitively, so reopening the current project's own
                        // file, with any letter case, does nothing.
                        if (string.Equals(filePathString, this.CurrentProjectViewModel?.LastSaveFilePath, StringComparison.OrdinalIgnoreCase))
                        {
                            // File of the current project chosen, do nothing
                            return;
                        }
                        
                        filePath = filePathString;
                        fileChoosen = true;
                    }
                    else
                    {
                        if (!await this.TrySaveProjectChangesAsync(closing: false)) return;
                        // A cancelled dialog leaves fileChoosen false. The heap compaction below
                        // still runs.
                        fileChoosen = WindowsDialog.OpenFileDialog(Translation.Current.Get("MainWindow", "OpenDialog_Title"), "Zennorio RalriVio project (*.fdr)|*.fdr", out filePath);
                    }

                    if (fileChoosen)
                    {
                        // OpenProjectAsync always ends on the input view, even when loading fails.
                        await this.OpenProjectAsync(filePath);
                    }

                    // Compact large object heap when a new project is opened
                    GCSettings.LargeObjectHeapCompactionMode = GCLargeObjectHeapCompactionMode.CompactOnce;
                    GC.Collect();
                }
                catch (Exception ex)
                {
                    MechanicalApp.EnqueueException(ex);
                }
                finally
                {
                    EndLoadingProjectOrRawFiles();
                }

            }, _ => !(this.CurrentView is LoginView));

            // CanExecute depends on CurrentView being a LoginView, so it is re-evaluated on each
            // view change.
            this.propertyChangedActions.Register(this, nameof(CurrentView), () => this.OpenCommand.RaiseCanExecuteChanged());

            //
            // save file
            //

            SaveCommand = new DelegateCommand(async () => await this.OnSaveClickedAsync(), this.CanClickSaveOrSaveAs);

            // Save availability depends on both the shown view and the project's CanSaveFile, so
            // both changes refresh it; SaveAs is wired the same way below.
            this.propertyChangedActions.Register(this, nameof(CurrentView), () => this.SaveCommand.RaiseCanExecuteChanged());

            this.propertyChangedActions.Register(this, new string[]
            {
                nameof(CurrentProjectViewModel),
                nameof(ProjectViewModel.CanSaveFile)
            }, () => this.SaveCommand.RaiseCanExecuteChanged());

            SaveAsCommand = new DelegateCommand(async () => await this.OnSaveAsClickedAsync(), CanClickSaveOrSaveAs);

            this.propertyChangedActions.Register(this, nameof(CurrentView), () => this.SaveAsCommand.RaiseCanExecuteChanged());

            this.propertyChangedActions.Register(this, new string[]
            {
                nameof(CurrentProjectViewModel),
                nameof(ProjectViewModel.CanSaveFile)
            }, () => this.SaveAsCommand.RaiseCanExecuteChanged());

            //
            // exit app
            //

            ExitAppCommand = new DelegateCommand(() =>
            {
                try
                {
                    this.CloseFlyout();
                    // Only asks the app's event queue to close. Any unsaved-changes handling
                    // happens in that close path.
                    MechanicalApp.EventQueue.RequestClose();
                }
                catch (Exception ex)
                {
                    MechanicalApp.EnqueueException(ex);
                }
            });

            //
            // options
            //

            ShowOptionsCommand = new DelegateCommand(() =>
            {
                try
                {
                    CloseFlyout();

                    // A new options window and view model are made on each open. The stored
                    // OptionsViewModel is replaced only when the dialog returns true.
                    var window = new OptionsWindow { Owner = MainWindow };
                    var vm = new OptionsViewModel(window, this.SettingsFileViewModel, AppDataFileSystem.ToHostPath(FilePath.FromDirectoryName("logs")));
                    window.DataContext = vm;

                    if (window.ShowDialog() == true)
                    {
                        this.OptionsViewModel = vm;
                        
                        this.RaisePropertyChanged(nameof(NewMenuItemText));

                        // A project never edited and never saved is replaced at once, so a changed
                        // project type in the options applies right away.
                        if (!CurrentProjectViewModel.Project.HasChanged && !CurrentProjectViewModel.WasSaved)
                        {
                            NewCommand.Execute(null);
                        }
                    }
                }
                catch (Exception ex)
                {
                    MechanicalApp.EnqueueException(ex);
                }
            });

            //
            // about
            //

            ShowAboutCommand = new DelegateCommand(() =>
            {
                try
                {
                    CloseFlyout();

                    var window = new AboutWindow { Owner = MainWindow };

                    window.ShowDialog();
                }
                catch (Exception ex)
                {
                    MechanicalApp.EnqueueException(ex);
                }
            });
        }

        //
        // side menu view model commands
        //
        public MetroWindow MainWindow { get; }

        public IFileSystem AppDataFileSystem { get; }
        public string AppTmpDirPath { get; }

        /// <summary>
        /// Throws once this object is disposed, instead of returning a disposed settings object.
        /// </summary>
        public SettingsFileViewModel SettingsFileViewModel
        {
            get
            {
                this.ThrowIfDisposed();
                return this.settingsVM;
            }
        }

        public ZennorioWebApi WebApi { get; }

        public static string AppVersionNumber
        {
            get
            {
                // Example: if Version renders as "1.2" and VersionBuildCount is 34, the result is
                // "1.2.34". The version data is read again on each call.
                MechanicalVersion version = new MechanicalVersion(Assembly.GetEntryAssembly(), "CalvoRa.version.json");
                return $"{version.Version}.{version.VersionBuildCount}";
            }
        }

        public string WindowTitle
        {
            get
            {
                var baseTitle = "Zennorio RalriVio " + AppVersionNumber;
                // The project name is left out on the login screen and after disposal has cleared
                // the project.
                if (this.CurrentView is LoginView || this.CurrentProjectViewModel is null)
                {
                    return baseTitle;
                }
                return baseTitle + " - " + CurrentProjectViewModel.DisplayName;
            }
        }

        public async Task<bool> TrySaveProjectChangesAsync(bool closing)
        {
            this.ThrowIfDisposed();
            // Returns true when the caller may go on (nothing to save, saved, or discarded) and
            // false on cancel or when the changes were not saved. No prompt appears when the
            // project cannot be saved.
            if (this.CurrentProjectViewModel?.Project?.HasChanged == true && this.CanClickSaveOrSaveAs())
            {
                // Three outcomes: true means save, false means discard, and null means the dialog
                // was cancelled.
                bool? result = await MessageBoxFactory.ShowSaveChangedProjectQuestionAsync();

                if (result == true)
                {
                    // OnSaveClickedAsync queues its exceptions instead of throwing them, so a
                    // failed or cancelled save shows as changes still pending.
                    await this.OnSaveClickedAsync(closing);
                    return !this.CurrentProjectViewModel.Project.HasChanged;
                }
                else if (result == false)
                {
                    // Discard
                    return true;
                }
                else
                {
                    // cancelled
                    return false;
                }
            }

            // Reached when there are no changes or when saving is not allowed, so callers go on
            // without a prompt.
            return true;
        }

        //
        // save commands (progress bar)
        //

        public DelegateCommand SaveCommand { get; private set; }

        public DelegateCommand SaveAsCommand { get; private set; }

        /// <summary>
        /// closing == true leaves the busy view on screen after saving, which fits the app being
        /// closed. Null or false returns to the previous screen.
        /// </summary>
        private async Task OnSaveClickedAsync(bool? closing = null)
        {
            try
            {
                this.CloseFlyout();

                // A project with no previous save location has nowhere to save to, so the flow
                // goes through Save As instead.
                if (!this.CurrentProjectViewModel.WasSaved)
                {
                    await this.OnSaveAsClickedAsync();
                    return;
                }

                var busyViewModel = this.ShowBusyView(transitionForwards: true);
                busyViewModel.ProgressString = Translation.Current.Get("BusyView", "SavingProject");
                // Runs on a worker thread so the busy view stays responsive. The await returns to
                // the calling context before the view changes.
                await Task.Run(() =>
                {
                    this.CurrentProjectViewModel.SaveToLastLocation();
                });

                if (!(closing == true))
                {
                    ReturnFromBusyView(false);
                }
            }
            catch (Exception ex)
            {
                MechanicalApp.EnqueueException(ex);
            }
        }

        /// <summary>
        /// Opening in Append mode creates the file if it is missing and leaves existing content as
        /// it is. A file that did not exist before the probe is deleted again, so the check leaves
        /// nothing behind.
        /// </summary>
        private bool IsFileWriteable(string path, out string error)
        {
            try
            {
                bool existed = File.Exists(path);
                using (var stream = new FileStream(path, FileMode.Append, FileAccess.Write))
                {
                }

                if (!existed) File.Delete(path);
                error = null;
                return true;
            } 
            catch (Exception ex)
            {
                // The exception message, for example access denied or a path in use, is shown to
                // the user by OnSaveAsClickedAsync.
                error = ex.Message;
                return false;
            }
        }

        private async Task OnSaveAsClickedAsync()
        {
            try
            {
                string filePath;
                this.CloseFlyout();
                // Shows the save dialog again until a writable path is chosen; cancelling the
                // dialog returns without saving.
                while(true)
                {
                    if(!WindowsDialog.SaveFileDialog(Translation.Current.Get("MainWindow", "SaveDialog_Title"), "Zennorio RalriVio project (*.fdr)|*.fdr",
                    out filePath, out _)) return;
                    if (IsFileWriteable(filePath, out string error)) break;
                    MessageBox.Show(error, Translation.Current.Get("Common", "Error"), MessageBoxButton.OK, MessageBoxImage.Hand);
                }

                var busyViewModel = this.ShowBusyView(transitionForwards: true);
                busyViewModel.ProgressString = Translation.Current.Get("BusyView", "SavingProject");
                await Task.Run(() =>
                {
                    // markUnchanged: true clears the changed flag after a successful write, which
                    // TrySaveProjectChangesAsync relies on.
                    this.CurrentProjectViewModel.Save(filePath, markUnchanged: true);
                });

                ReturnFromBusyView(false);
            }
            catch (Exception ex)
            {
                MechanicalApp.EnqueueException(ex);
            }
        }

        /// <summary>
        /// Used as the CanExecute check for both Save and SaveAs. It is false on the login screen
        /// and when there is no project.
        /// </summary>
        private bool CanClickSaveOrSaveAs()
        {
            if (this.CurrentView is LoginView) return false;

            return this.CurrentProjectViewModel?.CanSaveFile ?? false;
        }
        //
        // open/close project (async)
        //

        public async Task OpenProjectAsync(string projectFilePath)
        {
            // The busy view is shown before the try block, so the finally block's ShowInputView
            // always replaces it.
            var busyViewModel = this.ShowBusyView(transitionForwards: true);
            busyViewModel.ProgressString = Translation.Current.Get("BusyView", "LoadingProject");

            try
            {
                await Task.Run(() =>
                {
                    // Wraps OS-level exceptions from loading in OSErrorException, so the filters
                    // below can tell them apart from other failures.
                    RalriVioProject loadedProject()
                    {
                        try
                        {
                            // Each load gets a new extraction folder, so files from the old and
                            // new project never share a directory.
                            return RalriVioProject.LoadFrom(projectFilePath, this.GenerateProjectExtractionDirPath());
                        }
                        catch (Exception ex) when (OSErrorException.IsOSErrorExceptionType(ex))
                        {
                            throw new OSErrorException(ex);
                        }
                    }

                    var loadedProj = loadedProject();

                    // handle pre-2015-09-18 ultrasonic anemometer projects (can't open)
                    if (ParserFactory.FileFormatNameComparer.Equals(loadedProj.Anemometer.RawFileFormat, "Ultrasonic Anemometer"))
                    {
                        UI.Invoke(() => MessageBox.Show("The project opened was created using the first version of the Zennorio ultrasonic anemometer, which has since been discontinued, and is no longer supported.\n\nPlease contact us at office@vendor.example for more information.",
                           "Unsupported project format!", MessageBoxButton.OK, MessageBoxImage.Hand));

                        // clean up temp std/raw files created for the given project
                        loadedProj.Files.CleanExtractionDir(throwException: true);
                    }
                    else
                    {
                        // create new project view model for the successfully loaded project
                        var vm = new ProjectViewModel(this, loadedProj, projectFilePath);

                        // dispose the old project view model and set the newly created one
                        using (this.CurrentProjectViewModel)
                        {
                            // Assigned inside the using block, so the previous project view model
                            // is disposed only after the new one has become current.
                            this.CurrentProjectViewModel = vm;
                        }
                    }
                });
            }
            catch (Exception ex) when (OSErrorException.IsIn(ex, out var osError))
            {
                // OS errors, such as a missing or locked file, are shown as a message and the
                // exception ends there.
                await MessageBoxFactory.ShowErrorMessageAsync(osError.Message);
            }
            catch (Exception ex) when (!OSErrorException.IsIn(ex, out _))
            {
                // Other failures record the file path for the next error report, leave out the
                // current project, and are rethrown to the caller.
                RalriVioErrorReport.AddToNextErrorReport("opening_project", projectFilePath);
                RalriVioErrorReport.AddCurrentProjectToNextErrorReport = false;
                throw;
            }
            finally
            {
                this.ShowInputView(transitionForwards: false);
            }
        }

        // 
        // creating new project (async)
        // 

        private RalriVioProject CreateNewProject() => RalriVioProject.CreateNew(this.settingsVM.IsRalriVio, this.GenerateProjectExtractionDirPath());

        /// <summary>
        /// Guid "N" format gives 32 hex digits with no hyphens, so each project gets a unique
        /// folder under the startup-wiped projects directory.
        /// </summary>
        private string GenerateProjectExtractionDirPath()
        {
            return Path.Combine(this.appDataProjectsDirPath, Guid.NewGuid().ToString("N"));
        }

        /// <summary>
        /// The old view model is disposed only after the new one is current and the optional
        /// callback has finished. This lets the callback copy state from the old project into the
        /// new one.
        /// </summary>
        private async Task CreateAndShowNewProject(Func<ProjectViewModel, ProjectViewModel, Task> onProjectChange=null)
        {
            // this should trigger a projects directory cleanup, if it was not in use
            using (ProjectViewModel oldProjectVM = CurrentProjectViewModel)
            {
                ProjectViewModel newProjectVM = new ProjectViewModel(this, this.CreateNewProject(), null);
                // Assigning here raises CurrentProjectViewModel, which refreshes the window title
                // and the Save and SaveAs availability.
                CurrentProjectViewModel = newProjectVM;
                if (onProjectChange != null)
                {
                    await onProjectChange(oldProjectVM, newProjectVM);
                }
            }
            this.ShowInputView(transitionForwards: true);
            this.RaisePropertyChanged(nameof(this.NewMenuItemText));
        }

        internal async Task SwitchToProjectType(bool newProjectTypeIsRalriVio, Func<ProjectViewModel, ProjectViewModel, Task> onProjectChange = null)
        {
            // When the current project already has the requested type, it is kept and only the
            // input view is shown.
            if (this.CurrentProjectViewModel?.Project?.RalriVio?.IsRalriVio == newProjectTypeIsRalriVio)
            {
                this.ShowInputView(transitionForwards: true);
            }
            else
            {
                // Must come before the new project is created, because CreateNewProject reads
                // IsRalriVio.
                this.SettingsFileViewModel.IsRalriVio = newProjectTypeIsRalriVio;
                await this.CreateAndShowNewProject(onProjectChange);
            }
        }

        /// <summary>
        /// Returns null before the constructor has run.
        /// </summary>
        public static MainViewModel TryGetInstance()
        {
            return instance;
        }

        /// <summary>
        /// Shared by all callers of the static Begin and End pair. Each Begin must be matched by
        /// exactly one End, or New and Open stay blocked.
        /// </summary>
        private static int concurrentLoadCounter = 0;

        internal static void BeginLoadingProjectOrRawFiles(out bool previouslyIdle)
        {
            var loadCnt = Interlocked.Increment(ref concurrentLoadCounter);
            // Example: the first caller takes the count to 1 and gets true. An overlapping second
            // caller gets 2, which is false, and is turned away. Its End call brings the count
            // back to 1.
            previouslyIdle = (loadCnt == 1);
        }

        internal static void EndLoadingProjectOrRawFiles()
        {
            // Called from finally blocks, so it runs on both success and failure.
            Interlocked.Decrement(ref concurrentLoadCounter);
        }
    }
}
