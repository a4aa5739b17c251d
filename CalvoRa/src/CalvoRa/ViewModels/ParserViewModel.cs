/*
 * Drives the selection and loading of raw measurement files for one parser and reports whether the
 * loaded data is usable. The open-dialog command, or a caller directly, passes a path to
 * SimulateOpenDialogSuccess, which calls TryLoadProjectFiles. TryLoadProjectFiles builds a storage
 * root for the folder or file, hands it to the subclass's AddMeasurementFiles, and then calls
 * UpdateIsValidAsync. UpdateIsValidAsync asks the subclass to check the files and sets Status,
 * StatusErrorMessage and IsValid. The private filePathSource decides what SelectedFileOrFolderPath
 * returns, so it is switched to Disk before the path is read for loading and reset by
 * ClearFilePath on failure.
 */
using CalvoRa.Controls;
using CalvoRa.Model.Common;
using Zennorio.Core;
using Zennorio.Translation2;
using Mechanical3.Core;
using Mechanical3.MVVM;
using Mechanical3.Misc;
using System;
using System.Threading.Tasks;
using System.Windows;
using System.ServiceModel.Channels;
using System.IO;
using CalvoRa.Model.Common.FileFormats;
using System.Runtime.ExceptionServices;

namespace CalvoRa.ViewModels
{
    /// <summary>
    /// Language changes arrive through ITranslationChangeHandler once the constructor has called
    /// Translation.Current.Subscribe.
    /// </summary>
    public abstract class ParserViewModel<TParsedData> : Mechanical3.MVVM.PropertyChangedBase,
        ITranslationChangeHandler where TParsedData : struct, ITimestampedData
    {
        private readonly MainViewModel mainVM;
        private readonly ProjectViewModel projVM;
        private readonly Mechanical3.MVVM.PropertyChangedActions propertyActions;

        private MultiFileParserBase<TParsedData> parser;

        private string selectedFileOrFolder;
        private bool isWorking;
        private bool isValid;

        private FilePathSource filePathSource;
        /// <summary>
        /// Result of the last check of the added files; it is set to Unusable whenever the path is
        /// cleared and is replaced by CheckMeasurementFilesAsync in UpdateIsValidAsync.
        /// </summary>
        internal MeasurementDataStatus AddedFilesDataStatus { get; private set; }

        protected abstract bool HasFilesAddedToProject();

        protected abstract void ClearMeasurementFiles();

        /// <summary>
        /// Called by TryLoadProjectFiles with a storage rooted at the chosen folder, or at a file's
        /// parent folder, plus the path of that folder or file inside it; the returned result
        /// steers what TryLoadProjectFiles does next.
        /// </summary>
        protected abstract Task<FileAddResult> AddMeasurementFiles(IPlatformStorage storage, IStoragePath fileOrDirectoryPath);

        internal abstract Task<MeasurementDataStatus> CheckMeasurementFilesAsync();

        /// <summary>
        /// Awaited at the end of every TryLoadProjectFiles call, whether it succeeded or failed,
        /// except when the result is ViewModelDiscarded.
        /// </summary>
        protected abstract Task OnFinishedLoadingFilesAsync();

        public ParserViewModel(MainViewModel main, ProjectViewModel proj, bool projectLoadedFromFile)
        {
            if (main.NullReference())
            {
                throw new ArgumentNullException(nameof(main)).Store();
            }
            if (proj.NullReference())
            {
                throw new ArgumentNullException(nameof(proj)).Store();
            }
            this.mainVM = main;
            this.projVM = proj;
            this.propertyActions = new Mechanical3.MVVM.PropertyChangedActions();

            // A project opened from file starts as ProjectLoaded, so the path box shows translated
            // text rather than a path.
            this.filePathSource = projectLoadedFromFile ? FilePathSource.ProjectLoaded : FilePathSource.NoPath;

            // The getters of IsFolderParser, UsesLocalTime and IsValid read the parser, so these
            // three registrations re-announce them whenever Parser changes.
            this.propertyActions.Register(this, nameof(Parser), () =>
            {
                RaisePropertyChanged(nameof(this.IsFolderParser));
            });
            this.propertyActions.Register(this, nameof(Parser), () =>
            {
                RaisePropertyChanged(nameof(this.UsesLocalTime));
            });
            this.propertyActions.Register(this, nameof(Parser), () =>
            {
                RaisePropertyChanged(nameof(this.IsValid));
            });
            // A new path can change validity, so IsValid is re-announced with it.
            this.propertyActions.Register(this, nameof(this.SelectedFileOrFolderPath), () =>
            {
                RaisePropertyChanged(nameof(this.IsValid));
            });

            this.OpenDialogCommand = new DelegateCommand(
                async () =>
                {
                    Exception osError = null;
                    try
                    {
                        // If the main view model does not grant the loading slot, the command
                        // returns at once; the finally block below still resets IsWorking and
                        // calls EndLoadingProjectOrRawFiles on that path too.
                        bool mainViewIsWorking; MainViewModel.BeginLoadingProjectOrRawFiles(out mainViewIsWorking);
                        if (mainViewIsWorking == false) { return; }

                        this.IsWorking = true;
                        string loadPath;
                        // A parser without a file filter picks a folder, starting in the user's
                        // documents folder; otherwise a file dialog using the parser's filter is
                        // shown.
                        var success =
                            this.IsFolderParser ? WindowsDialog.OpenFolderDialog(
                                Translation.Current.Get("InputView", "OpenFolderDialog_Title", null),
                                null, Environment.GetFolderPath(Environment.SpecialFolder.Personal),
                                out loadPath) :
                            WindowsDialog.OpenFileDialog(
                                Translation.Current.Get("InputView", "OpenFileDialog_Title", null),
                                this.Parser.FileDialogFilter,
                                out loadPath);
                        if (success)
                        {
                            // The path is made absolute before loading, so the File and Directory
                            // checks and the storage root do not depend on the current working
                            // directory.
                            loadPath = Path.GetFullPath(loadPath);
                            await SimulateOpenDialogSuccess(loadPath, false);
                        }
                    }
                    catch (Exception ex) when (OSErrorException.IsIn(ex, out osError))
                    {
                        await MessageBoxFactory.ShowErrorMessageAsync(osError.Message);
                    }
                    catch (Exception ex) when (!OSErrorException.IsIn(ex, out _))
                    {
                        MechanicalApp.EnqueueException(ex);
                    }
                    finally
                    {
                        this.IsWorking = false;
                        MainViewModel.EndLoadingProjectOrRawFiles();
                    }
                }, () => this.Parser.NotNullReference() && this.IsWorking == false);
            this.propertyActions.Register(this, nameof(Parser), () =>
            {
                this.OpenDialogCommand.RaiseCanExecuteChanged();
            });
            this.propertyActions.Register(this, nameof(IsWorking), () =>
            {
                this.OpenDialogCommand.RaiseCanExecuteChanged();
            });

            // Starts in the no-measurements error state until a load and a check succeed.
            this.AddedFilesDataStatus = MeasurementDataStatus.Unusable;
            this.SetStatus(BoxStatus.Error, Translation.Current.Get("InputView", "GroupError_NoMeasurements", null));
            Translation.Current.Subscribe(this);
        }

        public bool IsWorking
        {
            get { return this.isWorking; }
            private set
            {
                if (this.isWorking != value)
                {
                    this.isWorking = value;
                    RaisePropertyChanged(nameof(this.IsWorking));
                }
            }
        }

        public MultiFileParserBase<TParsedData> Parser
        {
            get { return this.parser; }
            set
            {
                if (value.NullReference())
                {
                    throw new ArgumentNullException(nameof(value));
                }
                // Changing parser clears the stored path; setting the same parser again does
                // nothing.
                if (this.parser != value)
                {
                    this.parser = value;
                    this.SelectedFileOrFolderPath = null;
                    RaisePropertyChanged(nameof(this.Parser));
                }
            }
        }
        /// <summary>
        /// A parser whose FileDialogFilter is null or empty is treated as one that reads whole
        /// folders; with no parser set, this is false.
        /// </summary>
        public bool IsFolderParser
        {
            get
            {
                if (this.Parser.NotNullReference() == false)
                {
                    return false;
                }
                return this.Parser.FileDialogFilter.NullOrEmpty();
            }
        }
        /// <summary>
        /// With no parser set, local time is assumed.
        /// </summary>
        public bool UsesLocalTime
        {
            get
            {
                if (this.Parser.NotNullReference() == false)
                {
                    return true;
                } 
                return this.Parser.FormatUsesLocalTime;
            }
        }

        /// <summary>
        /// The returned value depends on filePathSource, not only on the stored field: NoPath gives
        /// an empty string, ProjectLoaded gives a translated message, and only Disk returns the
        /// stored path. The setter only stores and notifies, so callers change filePathSource
        /// separately.
        /// </summary>
        public string SelectedFileOrFolderPath
        {
            get
            {
                switch (this.filePathSource)
                {
                    case FilePathSource.NoPath:
                        return string.Empty;
                    case FilePathSource.ProjectLoaded:
                        return Translation.Current.Get("InputView", "MeasurementsLoadedFromProject", null);
                    case FilePathSource.Disk:
                        return this.selectedFileOrFolder; // does not need translation
                    default:
                        throw new Exception("Invalid file path source!");
                }
            }
            private set
            {
                if (false == string.Equals(this.selectedFileOrFolder, value, StringComparison.Ordinal))
                {
                    this.selectedFileOrFolder = value;
                    RaisePropertyChanged(nameof(this.SelectedFileOrFolderPath));
                }
            }
        }

        /// <summary>
        /// The backing field is written only by UpdateIsValidAsync; overrides can add further
        /// conditions.
        /// </summary>
        public virtual bool IsValid { get { return this.isValid; } }

        public BoxStatus Status { get; private set; }
        public string StatusErrorMessage { get; private set; }

        /// <summary>
        /// Each property is notified only when it actually changes; leaving out the message clears
        /// it, as the OK case does.
        /// </summary>
        private void SetStatus(BoxStatus status, string errorMessage = null)
        {
            if (this.Status != status)
            {
                this.Status = status;
                RaisePropertyChanged(nameof(this.Status));
            }
            if (false == string.Equals(this.StatusErrorMessage, errorMessage, StringComparison.Ordinal))
            {
                this.StatusErrorMessage = errorMessage;
                RaisePropertyChanged(nameof(this.StatusErrorMessage));
            }
        }

        public DelegateCommand OpenDialogCommand { get; private set; }

        /// <summary>
        /// Loads from the given path as if the user had picked it there. With
        /// showLoadedFromProject, a successful load shows the translated project text instead of
        /// the path. On any exception the path is cleared and the exception is rethrown.
        /// </summary>
        public async Task SimulateOpenDialogSuccess(string fileOrFolderPath, bool showLoadedFromProject)
        {
            FileAddResult addResult = FileAddResult.NotFound;
            // The path is stored before loading because TryLoadProjectFiles reads it back through
            // the property.
            this.SelectedFileOrFolderPath = fileOrFolderPath;
            try
            {
                var busyVM = this.mainVM.ShowBusyView(true);
                addResult = await this.TryLoadProjectFiles(busyVM);
                if (addResult == FileAddResult.Success)
                {
                    this.SelectedFileOrFolderPath = fileOrFolderPath;
                    this.filePathSource = showLoadedFromProject ? FilePathSource.ProjectLoaded : FilePathSource.Disk;
                }
            }
            catch
            {
                this.ClearFilePath();
                throw;
            }
            finally
            {
                // A discarded view model gets no further notifications, and the input view is not
                // shown again.
                if (addResult != FileAddResult.ViewModelDiscarded)
                {
                    this.RaisePropertyChanged(nameof(this.IsValid));
                    this.RaisePropertyChanged(nameof(this.SelectedFileOrFolderPath));
                    this.mainVM.ShowInputView(false);
                }
            }
        }
        /// <summary>
        /// Returns the AddMeasurementFiles result. NotFound clears the files and the path and tells
        /// the user. Any exception clears everything, refreshes validity and is rethrown.
        /// </summary>
        public async Task<FileAddResult> TryLoadProjectFiles(BusyViewModel busyVM)
        {
            await Mechanical3.MVVM.UI.ReleaseAsync();
            // Switching to Disk makes the getter return the raw stored path; under ProjectLoaded
            // it would return translated text, which the directory and file checks below could not
            // open.
            this.filePathSource = FilePathSource.Disk;
            this.RaisePropertyChanged(nameof(this.SelectedFileOrFolderPath));

            FileAddResult addResult = FileAddResult.NotFound;
            try
            {
                busyVM.ProgressString = Translation.Current.Get("BusyView", "LoadingFiles", null);
                this.ClearMeasurementFiles();

                IPlatformStorage storage;
                IStoragePath rootOrFilePath;
                // A folder parser always uses the path as the storage root, as does any path that
                // is an existing directory. For a file such as C:\data\log.csv, the storage is
                // rooted at C:\data and the file is addressed as log.csv inside it. A path that is
                // neither a folder nor a file raises an exception.
                if (this.IsFolderParser || Directory.Exists(this.SelectedFileOrFolderPath))
                {
                    storage = new DotNetStorage(this.SelectedFileOrFolderPath);
                    rootOrFilePath = storage.RootDirectory;
                }
                else if (File.Exists(this.SelectedFileOrFolderPath))
                {
                    var folder = Path.GetDirectoryName(this.SelectedFileOrFolderPath);
                    storage = new DotNetStorage(folder);
                    rootOrFilePath = storage.RootDirectory.Combine(Path.GetFileName(this.SelectedFileOrFolderPath), false);
                }
                else
                {
                    throw new Exception("Unable to handle SelectedFileOrFolderPath!");
                }
                try
                {
                    addResult = await this.AddMeasurementFiles(storage, rootOrFilePath);
                }
                catch (Exception ex) when (OSErrorException.IsOSErrorExceptionType(ex))
                {
                    throw new OSErrorException(ex);
                }
                // The view model was discarded during the add, so nothing more is done; the
                // finally block also skips OnFinishedLoadingFilesAsync.
                if (addResult == FileAddResult.ViewModelDiscarded)
                {
                    return addResult;
                }

                // Validity is still recomputed below after this clearing.
                if (addResult == FileAddResult.NotFound)
                {
                    this.ClearMeasurementFiles();
                    this.ClearFilePath();
                    await MessageBoxFactory.ShowNoDataFoundAsync();
                }

                busyVM.ProgressString = Translation.Current.Get("BusyView", "CheckingData", null);
                await this.UpdateIsValidAsync();
            }
            catch (Exception ex)
            {
                // Only non-OS failures are attached to the next error report, tagged by whether
                // this is the inclinometer view model and including the path, which is read before
                // it is cleared.
                if (false == OSErrorException.IsIn(ex, out Exception _osError))
                {
                    RalriVioErrorReport.AddToNextErrorReport(
                        this is InclinometerViewModel ? "raw_inclinometer" : "raw_anemometer", 
                        this.SelectedFileOrFolderPath);
                }
                ex.Store();

                this.ClearMeasurementFiles();
                this.ClearFilePath();
                await this.UpdateIsValidAsync();
                throw;
            }
            finally
            {
                if (addResult != FileAddResult.ViewModelDiscarded)
                {
                    await this.OnFinishedLoadingFilesAsync();
                }
            }
            return addResult;
        }
        /// <summary>
        /// The explicit notification is needed because the setter raises nothing when the stored
        /// field was already null, yet the getter's result still changes with filePathSource.
        /// </summary>
        private void ClearFilePath()
        {
            this.AddedFilesDataStatus = MeasurementDataStatus.Unusable;
            this.filePathSource = FilePathSource.NoPath;
            this.SelectedFileOrFolderPath = null;
            this.RaisePropertyChanged(nameof(this.SelectedFileOrFolderPath));
        }

        /// <summary>
        /// Asks the subclass to check the files only when some were added; an Unusable result is
        /// handled like having no files, which clears both the files and the path.
        /// </summary>
        public async Task UpdateIsValidAsync()
        {
            var hasFiles = this.HasFilesAddedToProject();
            if (hasFiles)
            {
                this.AddedFilesDataStatus = await this.CheckMeasurementFilesAsync();
                if (this.AddedFilesDataStatus == MeasurementDataStatus.Unusable)
                {
                    this.ClearMeasurementFiles();
                    this.ClearFilePath();
                    hasFiles = false;
                }
            }
            else
            {
                // Without files the path is cleared too, so a ProjectLoaded label does not remain.
                this.ClearFilePath();
            }

            if (hasFiles == false)
            {
                this.SetStatus(BoxStatus.Error, Translation.Current.Get("InputView", "GroupError_NoMeasurements", null));
                this.isValid = false;
            }
            else
            {
                // Only OK and NoOverlap can reach this switch, since Unusable was turned into the
                // no-files branch above; any other value throws.
                switch (this.AddedFilesDataStatus)
                {
                    case MeasurementDataStatus.OK:
                        this.SetStatus(BoxStatus.OK); this.isValid = true;
                        break;
                    case MeasurementDataStatus.NoOverlap:
                        this.SetStatus(BoxStatus.Error, Translation.Current.Get("InputView", "GroupError_NoOverlap", null));
                        this.isValid = false;
                        break;
                    case MeasurementDataStatus.Unusable:
                    default:
                        throw new Exception().Store(nameof(this.AddedFilesDataStatus), this.AddedFilesDataStatus);
                }
            }
            this.RaisePropertyChanged(nameof(this.IsValid));
        }

        public virtual void BeforeLanguageChange() { }
        /// <summary>
        /// Reruns the validity check so translated status messages are refreshed in the new
        /// language; the check is skipped once the project is disposed.
        /// </summary>
        public virtual async void AfterLanguageChange()
        {
            if (this.projVM.IsDisposed)
            {
                return;
            }
            await this.UpdateIsValidAsync();
        }

        /// <summary>
        /// ViewModelDiscarded makes both loading methods skip their UI updates and
        /// OnFinishedLoadingFilesAsync.
        /// </summary>
        public enum FileAddResult
        {
            Success = 0,
            NotFound = 1,
            ViewModelDiscarded = 2,
            CorruptMsgPack = 3,
        }

        /// <summary>
        /// Chooses what SelectedFileOrFolderPath returns.
        /// </summary>
        private enum FilePathSource
        {
            NoPath = 0,
            Disk = 1,
            ProjectLoaded = 2,
        }
    }
}
