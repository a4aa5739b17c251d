/*
 * Gathers four input sub-view-models into one validity flag and drives the step from data input to
 * the time range selector. The constructor builds each child and re-raises this class's IsValid
 * whenever a child's IsValid changes. SelectRangeCommand checks validity, shows the busy view, and
 * rebuilds the plots only when there is no selector yet or either sensor directory is reported
 * missing. The new selector replaces the project's old one before the selector view is shown, and
 * any failure returns to the input view.
 */
using CalvoRa.Model;
using CalvoRa.Model.Common.FileFormats;
using Zennorio.Translation2;
using Mechanical3.Core;
using Mechanical3.MVVM;
using static CalvoRa.RollingMedian;
using System;
using System.Diagnostics.CodeAnalysis;
using System.Threading.Tasks;
using System.Windows;

namespace CalvoRa.ViewModels
{
    /// <summary>
    /// Owns its child view-models for its own lifetime and keeps the evaluation status text and its
    /// visibility flag in sync.
    /// </summary>
    public class InputViewModel : PropertyChangedBase
    {
        public string HeaderText
        {
            get
            {
                // The header follows the project type, so it changes when the project switches
                // between RalriVio and CalvoRa.
                if (!projectVM.Project.RalriVio.IsRalriVio)
                {
                    return "CalvoRa";
                }

                return "RalriVio";
            }
        }

        public TreeInputViewModel TreeInputViewModel { get; }

        public InclinometerViewModel InclinometerViewModel { get; }

        public AnemometerViewModel AnemometerViewModel { get; }

        public ProjectParamsViewModel ProjectParamsViewModel { get; }

        /// <summary>
        /// Evaluation is allowed only when all four children are valid; the registrations in the
        /// constructor keep bindings on this value current.
        /// </summary>
        public bool IsValid => TreeInputViewModel.IsValid &&
            InclinometerViewModel.IsValid &&
            AnemometerViewModel.IsValid &&
            ProjectParamsViewModel.IsValid;

        /// <summary>
        /// Gets a command which prepares the plots and shows the time range selector.
        /// </summary>
        public DelegateCommand SelectRangeCommand { get; private set; }

        /// <summary>
        /// Initializes a new instance of the <see cref="InputViewModel"/> class.
        /// </summary>
        public InputViewModel(MainViewModel main, ProjectViewModel proj, bool projectLoadedFromFile)
        {
            // Both references are used immediately by every child constructor, so they are checked
            // first.
            if(main.NullReference()) throw new ArgumentNullException(nameof(main)).StoreFileLine();
            if(proj.NullReference()) throw new ArgumentNullException(nameof(proj)).StoreFileLine();
            
            // Must exist before the Register calls below.
            propertyChangedActions = new PropertyChangedActions();
            mainVM = main;
            projectVM = proj;
            
            TreeInputViewModel = new TreeInputViewModel(mainVM, projectVM);
            propertyChangedActions.Register(TreeInputViewModel, nameof(TreeInputViewModel.IsValid), () => RaisePropertyChanged(nameof(IsValid)));

            InclinometerViewModel = new InclinometerViewModel(mainVM, projectVM, projectLoadedFromFile);
            propertyChangedActions.Register(InclinometerViewModel, nameof(InclinometerViewModel.IsValid), () => RaisePropertyChanged(nameof(IsValid)));

            AnemometerViewModel = new AnemometerViewModel(mainVM, projectVM, projectLoadedFromFile);
            propertyChangedActions.Register(AnemometerViewModel, nameof(AnemometerViewModel.IsValid), () => RaisePropertyChanged(nameof(IsValid)));

            // The cross-links can only be set once both objects exist, so each child must not need
            // the other during its own construction.
            InclinometerViewModel.AnemometerViewModel = AnemometerViewModel;
            AnemometerViewModel.InclinometerViewModel = InclinometerViewModel;

            // Receives the negated flag, so it gets true for a new project and false for one
            // loaded from a file.
            ProjectParamsViewModel = new ProjectParamsViewModel(mainVM, projectVM, !projectLoadedFromFile);
            propertyChangedActions.Register(ProjectParamsViewModel, nameof(ProjectParamsViewModel.IsValid), () => RaisePropertyChanged(nameof(IsValid)));

            // Runs last, because the command body reads IsValid, which depends on all four
            // children.
            InitializeEvaluation();
        }

        /// <summary>
        /// Initializes the evaluation commands (<see cref="SelectRangeCommand"/>).
        /// </summary>
        private void InitializeEvaluation()
        {
            SelectRangeCommand = new DelegateCommand(
                async () => 
                {
                    try
                    {
                        // On invalid input the message goes to the status text and the busy view
                        // is never shown.
                        if(!CanEvaluate(out string msg))
                        {
                            EvaluationButtonStatusText = msg;
                            return;
                        }
                        // Clearing the text also hides the status through the setter.
                        EvaluationButtonStatusText = string.Empty;
                        BusyViewModel busyVM = mainVM.ShowBusyView(true);
                        busyVM.ProgressString = Translation.Current.Get("BusyView", "ProcessingData", null, true);

                        // An existing selector is reused unless one of the checks below forces a
                        // rebuild.
                        bool needsRecalculation = projectVM.TimeRangeSelectorVM == null;
                        projectVM.Project.Anemometer.GetDirectoryHash(out var aneDirExists);
                        // A false out flag from either sensor forces recalculation even when a
                        // selector already exists.
                        if(!aneDirExists) needsRecalculation = true;
                        projectVM.Project.Inclinometer.GetDirectoryHash(out var incDirExists);
                        if(!incDirExists) needsRecalculation = true;
                        if(needsRecalculation)
                        {
                            var viewModel = await CreateNewPlotsAsync();
                            // Null means loading failed and the user was already notified inside
                            // CreateNewPlotsAsync, so only the view is switched back.
                            if(viewModel is null)
                            {
                                mainVM.ShowInputView(false);
                                return;
                            }

                            // Search + Replace ViewModel
                            var remove = projectVM.TimeRangeSelectorVM;
                            // The new selector is assigned before the old one is cleaned up, so
                            // the project does not point at a cleaned-up instance.
                            projectVM.TimeRangeSelectorVM = viewModel;
                            remove?.CleanUp();

                            // Queued only after a rebuild, not when an existing selector is
                            // reused.
                            mainVM.WebApi.Queue.EnqueueDirHashUpload(projectVM.Project);
                        }
                        mainVM.ShowTimeRangeSelectorView(true);
                    }
                    catch(Exception ex)
                    {
                        // Any exception, including one from CreateNewPlotsAsync, is reported and
                        // the user is sent back to the input view.
                        MechanicalApp.EnqueueException(ex);
                        mainVM.ShowInputView(false);
                    }
                });
        }

        /// <summary>
        /// Creates all plots and their view models (<see cref="PlotDataSources"/> and <see cref="TimeRangeSelectorViewModel"/>).
        /// </summary>
        private async Task<TimeRangeSelectorViewModel> CreateNewPlotsAsync()
        {
            PlotDataSources dataSources = null;
            // The load runs on a thread-pool task to keep the UI responsive, and the result is
            // passed out through the captured dataSources variable.
            bool loaded = await Task.Run(async () =>
            {
                try
                {
                    // Calculate all necessary results (might be time-consuming)
                    dataSources = PlotDataSources.LoadFrom(projectVM.Project);
                    return true;
                }
                catch(Exception ex) when(FindInputTooShortException(ex, out _)) // Inclinometer/Anemometer data warning
                {
                    await MessageBoxFactory.ShowNoDataFoundAsync();
                    return false;
                }
                catch(Exception ex) when(!FindInputTooShortException(ex, out _)) // All other errors
                {
                    MechanicalApp.EnqueueException(ex);
                    return false;
                }
            });
            // When loading failed, dataSources is still null and must not be used below.
            if(!loaded)
            {
                return null;
            }

            // The errors window is shown only when the setting is on and the errors actually
            // exist; it does not block the rest of the method.
            if(SettingsFileViewModel.ShowParsingErrors)
            {
                ParsingErrorCollection combinedParsingErrors = dataSources.CombinedParsingErrors;
                if(combinedParsingErrors.HasErrors)
                {
                    // Window creation is marshalled to the UI thread and the window is owned by
                    // the main window.
                    UI.Invoke(() =>
                    {
                        var errorWindow = new Views.ParsingErrorsWindow();
                        errorWindow.SetErrors(combinedParsingErrors);
                        errorWindow.Owner = mainVM.MainWindow;
                        errorWindow.Show();
                    });
                }
            }
            // Normally this section doesn't throw any exceptions.
            var timeRangeSelectorViewModel = new TimeRangeSelectorViewModel(mainVM, dataSources);
            // The reset command is run once with a null parameter before the new selector is
            // handed back.
            timeRangeSelectorViewModel.PopupVM.ResetCommand.Execute(null);
            return timeRangeSelectorViewModel;
        }
        /// <summary>
        /// Checks if the datasets are valid. On error outut message.
        /// </summary>
        /// <param name="errorMessage">Error message</param>
        public bool CanEvaluate(out string errorMessage)
        {
            // Returns the translated message only on failure; on success the message is null.
            if(!IsValid)
            {
                errorMessage = Translation.Current.Get("InputView", "CanNotEvaluate", null, true);
                return false;
            }
            errorMessage = null;
            return true;
        }

        /// <summary>
        /// Searches the exception and the exceptions it wraps for the first InputTooShortException;
        /// returns true and outputs it when one is found.
        /// </summary>
        internal static bool FindInputTooShortException(Exception sourceException, out InputTooShortException result)
        {
            result = MessageBoxFactory.FindFirstExceptionOfType<InputTooShortException>(sourceException);
            return result != null;
        }

        private readonly PropertyChangedActions propertyChangedActions;

        /// <summary>
        /// Reference to the main view model.
        /// </summary>
        private readonly MainViewModel mainVM;

        /// <summary>
        /// Reference to the parent view model.
        /// </summary>
        private readonly ProjectViewModel projectVM;

        /// <summary>
        /// Derived only from EvaluationButtonStatusText and never set from outside.
        /// </summary>
        private bool evaluationButtonStatusVisible = false;

        public bool EvaluationButtonStatusVisible
        {
            get => evaluationButtonStatusVisible;
            private set
            {
                if(evaluationButtonStatusVisible != value)
                {
                    evaluationButtonStatusVisible = value;
                    RaisePropertyChanged(nameof(EvaluationButtonStatusVisible));
                }
            }
        }

        private string evaluationButtonStatusText = string.Empty;

        public string EvaluationButtonStatusText
        {
            get => evaluationButtonStatusText;
            private set
            {
                // An ordinal comparison, so setting the same text again raises no notification.
                if(!string.Equals(evaluationButtonStatusText, value))
                {
                    evaluationButtonStatusText = value;
                    RaisePropertyChanged(nameof(EvaluationButtonStatusText));
                    // Examples: "" or "   " hides the status, while a non-blank message shows it.
                    EvaluationButtonStatusVisible = !string.IsNullOrWhiteSpace(value);
                }
            }
        }
    }
}
