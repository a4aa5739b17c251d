/*
 * Coordinates the time-range screen: a slider view model picks a time window, a popup view model
 * picks which sensor plots are shown, and a plot collection draws them. Slider changes are pushed
 * to the plots and turned into warning and error flags for ranges that are too short; those flags
 * enable or disable export and evaluation. Showing or hiding a plot can trigger Reset, which
 * restores sliders, range and plot heights from the data and the project's saved selection.
 * Evaluation trims each sensor series to the selected window and runs the calculation. On success
 * it stores the window in the project and opens the results.
 */
using CalvoRa.Model.Common;
using CalvoRa.Model.Common.Project;
using CalvoRa.Model.Server;
using Zennorio.Translation2;
using Mechanical3.Core;
using Mechanical3.MVVM;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using static CalvoRa.Model.Common.DataExport;

namespace CalvoRa.ViewModels
{
    public class TimeRangeSelectorViewModel : PropertyChangedBase
    {
        /// <summary>
        /// Main view model; gives access to the current project, navigation between views, the busy
        /// view and the web upload queue.
        /// </summary>
        private readonly MainViewModel mainVM;

        /// <summary>
        /// Bounds for each plot's height in UpdatePlotHeights; the minimum wins when the space is
        /// too small for all plots.
        /// </summary>
        internal const double MinSinglePlotHeightPx = 150;
        private const double MaxSinglePlotHeightPx = 350;

        /// <summary>
        /// A range under one hour sets the warning flag, which disables export. A range under
        /// thirty minutes also sets the error flag, which disables evaluation.
        /// </summary>
        private static readonly TimeSpan MinSelectedTimeRangeAfterTrimming_Warning = TimeSpan.FromHours(1);
        private static readonly TimeSpan MinSelectedTimeRangeAfterTrimming_Error = TimeSpan.FromMinutes(30);

        public TimeRangeSelectorViewModel(MainViewModel mainViewModel, PlotDataSources dataSources)
        {
            mainVM = mainViewModel ?? throw new ArgumentNullException(nameof(mainViewModel));
            DataSources = dataSources ?? throw new ArgumentNullException(nameof(dataSources));

            PlotSlidersVM = new PlotSlidersViewModel();
            // The popup keeps this instance and its setters call back into ChangePlotVisibility
            // and read DataSources and SettingsVM.
            PopupVM = new PlotsPopupViewModel(this);
            PlotCollectionVM = new PlotCollectionViewModel();

            PlotSlidersVM.PropertyChanged += PlotSlidersVM_PropertyChanged;

            ShowInputViewCommand = new DelegateCommand(() =>
            {
                mainVM.ShowInputView(false);
            });

            // The can-execute check is repeated inside the handler, so a stale command state
            // cannot start evaluation on a range under thirty minutes.
            EvaluateCommand = new DelegateCommand(
                async () => await OnEvaluateCommandClickedAsync(),
                () => !PlotSlidersVM.IsRangeTooShort_Error);

            ExportCommand = new DelegateCommand(
                OnExportClicked,
                () => !PlotSlidersVM.IsRangeTooShort_Warning);
        }

        /// <summary>
        /// Reacts to slider properties by name. Range changes also recompute both short-range
        /// flags, and a change of either flag re-queries the matching command's can-execute.
        /// </summary>
        private void PlotSlidersVM_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (string.Equals(e.PropertyName, nameof(PlotSlidersVM.RangeMinTimestamp), StringComparison.Ordinal) ||
                string.Equals(e.PropertyName, nameof(PlotSlidersVM.RangeMaxTimestamp), StringComparison.Ordinal))
            {
                PlotCollectionVM.SetHorizontalRange(
                    PlotSlidersVM.RangeMinTimestamp,
                    PlotSlidersVM.RangeMaxTimestamp);

                // The checks use the window from GetTimeRange, intersected with the data and
                // rounded to seconds, not the raw slider values.
                GetTimeRange(out DateTime min, out DateTime max, fromSelection: true);
                PlotSlidersVM.IsRangeTooShort_Warning = IsSelectedTimeRangeTooShort(min, max, MinSelectedTimeRangeAfterTrimming_Warning);
                PlotSlidersVM.IsRangeTooShort_Error = IsSelectedTimeRangeTooShort(min, max, MinSelectedTimeRangeAfterTrimming_Error);
            }
            else if (string.Equals(e.PropertyName, nameof(PlotSlidersVM.CurrentTimestamp), StringComparison.Ordinal))
            {
                PlotCollectionVM.SetVerticalLine(
                    PlotSlidersVM.CurrentTimestamp);
            }
            else if (string.Equals(e.PropertyName, nameof(PlotSlidersVM.IsRangeTooShort_Warning), StringComparison.Ordinal))
            {
                ExportCommand.RaiseCanExecuteChanged();
            }
            else if (string.Equals(e.PropertyName, nameof(PlotSlidersVM.IsRangeTooShort_Error), StringComparison.Ordinal))
            {
                EvaluateCommand.RaiseCanExecuteChanged();
            }
        }

        /// <summary>
        /// Drops the data sources and clears the plots. GetTimeRange, TryGetResultAsync and export
        /// read DataSources without a null check, so this belongs after the last use of this view
        /// model.
        /// </summary>
        internal void CleanUp()
        {
            DataSources = null;
            PlotCollectionVM.Clear();
        }

        public PlotDataSources DataSources { get; private set; }

        public PlotSlidersViewModel PlotSlidersVM { get; }

        public PlotsPopupViewModel PopupVM { get; }

        public PlotCollectionViewModel PlotCollectionVM { get; }

        /// <summary>
        /// Read through the main view model on every access rather than cached.
        /// </summary>
        public SettingsFileViewModel SettingsVM => mainVM.SettingsFileViewModel;

        /// <summary>
        /// Called by the popup with a newly built plot view model, so removal goes through vm.Data
        /// rather than the instance, and insertion uses the index the popup counted. With reset
        /// false, only the plot list changes.
        /// </summary>
        internal void ChangePlotVisibility(PlotViewModelBase vm, int index, bool show, bool reset)
        {
            if(vm == null) { throw new ArgumentNullException(nameof(vm)); }

            if (show == false)
            {
                PlotCollectionVM.RemovePlot(vm.Data);
            }
            else
            {
                PlotCollectionVM.InsertPlot(index, vm);
            }

            if (reset)
            {
                Reset();
            }
        }

        /// <summary>
        /// Rebuilds the view state after the plot set changes. If the plots give no global
        /// timestamps, it stops right after resetting the plots and leaves the sliders as they
        /// were.
        /// </summary>
        private void Reset()
        {
            PlotCollectionVM.ResetAllPlots();

            if (!PlotCollectionVM.TryGetGlobalMinMaxTimestamps(
                out DateTime min, out DateTime max))
            {
                return;
            }

            PlotSlidersVM.SetGlobalTimestamps(min, max);

            DateTime rangeMin, rangeMax;

            RalriVioProject proj = mainVM.CurrentProjectViewModel.Project;
            // A range saved in the project by an earlier successful evaluation takes priority.
            // Without one, the whole slider span is selected, intersected across all sensors and
            // rounded to seconds.
            if (proj.RalriVio.SelectedTimeRangeMin.HasValue &&
                proj.RalriVio.SelectedTimeRangeMax.HasValue)
            {
                rangeMin = proj.RalriVio.SelectedTimeRangeMin.Value;
                rangeMax = proj.RalriVio.SelectedTimeRangeMax.Value;
            }
            else
            {
                GetTimeRange(out rangeMin, out rangeMax, false);
            }

            PlotSlidersVM.RangeMinTimestamp = rangeMin;
            PlotSlidersVM.RangeMaxTimestamp = rangeMax;

            // The current marker starts halfway across the slider: with minimum 0 and maximum 1000
            // it goes to 500.
            PlotSlidersVM.UpdateCurrent(
                PlotSlidersVM.SliderMinimum +
                (PlotSlidersVM.SliderMaximum - PlotSlidersVM.SliderMinimum) / 2,
                updateVerticalLine: true);

            PlotCollectionVM.SetHorizontalRange(
                PlotSlidersVM.RangeMinTimestamp, 
                PlotSlidersVM.RangeMaxTimestamp);

            PlotCollectionVM.SetVerticalLine(
                PlotSlidersVM.CurrentTimestamp);

            // The plot count may have changed, so heights are recomputed with the last valid
            // available height.
            UpdatePlotHeights(lastTotalAvailableHeight);
        }

        /// <summary>
        /// Set only from valid input to UpdatePlotHeights, so Reset can re-run the layout without
        /// being handed a height.
        /// </summary>
        private double lastTotalAvailableHeight;
        public void UpdatePlotHeights(double totalAvailableHeight)
        {
            // NaN, infinite or negative input is treated as 0 for this call only and does not
            // overwrite the stored height.
            if (double.IsNaN(totalAvailableHeight) || 
                double.IsInfinity(totalAvailableHeight) ||
                totalAvailableHeight < 0)
            {
                totalAvailableHeight = 0;
            }
            else
            {
                lastTotalAvailableHeight = totalAvailableHeight;
            }

            if (PlotCollectionVM.Plots.Count == 0)
            {
                return;
            }

            // Splits the space evenly, then clamps it. Example: 1001 px and 4 plots give
            // floor(1000 / 4) = 250. 301 px and 3 plots give 100, raised to 150, and an input of 0
            // gives a negative value, also raised to 150.
            double height = Math.Floor((totalAvailableHeight - 1) / PlotCollectionVM.Plots.Count);

            height = Math.Max(MinSinglePlotHeightPx, Math.Min(MaxSinglePlotHeightPx, height));

            foreach (PlotViewModelBase item in PlotCollectionVM.Plots)
            {
                item.Height = height;
            }
        }

        private async Task OnEvaluateCommandClickedAsync()
        {
            try
            {
                if (PlotSlidersVM.IsRangeTooShort_Error)
                {
                    return;
                }

                // show busy view
                BusyViewModel busyVM = mainVM.ShowBusyView(transitionForwards: true);
                busyVM.ProgressString = Translation.Current.Get("BusyView", "ProcessingData");
                // The project upload is queued before the calculation; a failure to queue is only
                // logged and does not stop evaluation.
                UploadLeanProject();

                // run calculation
                (bool wasCalculated, DateTime timestamp, ModelResult result) =
                    await TryGetResultAsync(busyVM);

                // The selected range is written to the project only after a successful
                // calculation; Reset later restores it from there.
                if (wasCalculated)
                {
                    // save settings
                    RalriVioProject proj = mainVM.CurrentProjectViewModel.Project;
                    proj.RalriVio.SelectedTimeRangeMin = PlotSlidersVM.RangeMinTimestamp;
                    proj.RalriVio.SelectedTimeRangeMax = PlotSlidersVM.RangeMaxTimestamp;

                    // show results view
                    mainVM.ShowResultsView(timestamp, result, true);
                }
                else
                {
                    // go back to input view
                    mainVM.ReturnFromBusyView(false);
                }
            }
            catch(Exception ex)
            {
                // Any exception, including one from opening the results view, goes to the app's
                // exception queue and the busy view is left.
                MechanicalApp.EnqueueException(ex);
                mainVM.ReturnFromBusyView(false);
            }
        }

        /// <summary>
        /// Trims each sensor series to the selected window and runs the calculation. It returns
        /// wasCalculated false without calculating when the window has zero length or a needed
        /// series has fewer than two samples in it. It also returns false after showing an error
        /// box when the calculation throws.
        /// </summary>
        private async Task<(bool wasCalculated, DateTime timestamp, ModelResult result)> TryGetResultAsync(BusyViewModel busyVM)
        {
            // let UI refresh
            await UI.ReleaseAsync();
            
            RalriVioProject proj = mainVM.CurrentProjectViewModel.Project;

            // get current time range
            GetTimeRange(out DateTime time_min, out DateTime time_max, true);

            // fail if time range is zero
            if (time_min == time_max)
            {
                return (false, time_min, null);
            }

            // check that data anemometer falls in the range
            ArraySegment<AnemometerData> anemometerSegment = GetArraySegment(
                DataSources.RawAnemometerData,
                new PlotViewModelBase.Anemometer(
                    DataSources, PlotViewModelBase.AnemometerSource.WindSpeed, null, null, ""),
                time_min, time_max);

            // Segments always hold at least one element because both ends are inclusive, so this
            // rejects windows holding just one anemometer sample.
            if (anemometerSegment.Count <= 1)
            {
                return (false, time_min, null);
            }

            // trim inclinometer data
            ArraySegment<InclinometerData> inclinometerSegment = GetArraySegment(
                DataSources.FilteredInclinometerData,
                new PlotViewModelBase.Inclinometer(
                    DataSources, SettingsVM, PlotViewModelBase.InclinometerSource.Total, null, null, ""),
                time_min, time_max);

            if (inclinometerSegment.Count <= 1)
            {
                return (false, time_min, null);
            }

            // trim elastometer data (can be null if there is no elastometer)
            ArraySegment<ElastometerData>? elastometerSegment = null;
            // Without an elastometer the segment stays null and the calculation receives null for
            // that series.
            if (DataSources.HasElastometer)
            {
                elastometerSegment = GetArraySegment(
                    DataSources.FilteredElastometerData,
                    new PlotViewModelBase.Elastometer(
                        DataSources, PlotViewModelBase.ElastometerSource.Total, null, null, ""),
                    time_min, time_max);

                if (elastometerSegment.Value.Count <= 1)
                {
                    return (false, time_min, null);
                }
            }

            GpsCoordinate? gps = DataSources.GpsData;

            // call calculation
            ModelResult result;
            try
            {
                // Each segment is copied into a new array before being passed on.
                result = Algorithm.CalculateFrom(proj,
                    SegmentToArray(anemometerSegment),
                    SegmentToArray(inclinometerSegment),
                    elastometerSegment.HasValue ? SegmentToArray(elastometerSegment.Value) : null,
                    gps, time_min, time_max);
            }
            catch (Exception ex)
            {
                Log.Error("Algorithm.CalculateFrom failed!", ex);

                await MessageBoxFactory.ShowAlgorithmCalculateFromErrorAsync(ex);
                // The timestamp is not used when wasCalculated is false.
                return (false, DateTime.MinValue, null);
            }

            return (true, time_min, result);
        }

        /// <summary>
        /// True when the range is empty, reversed or shorter than the limit. Example: 10:00 to
        /// 10:45 is too short for the one-hour warning but not for the thirty-minute error, so
        /// export is disabled while evaluation stays enabled.
        /// </summary>
        private static bool IsSelectedTimeRangeTooShort(DateTime minTimestamp, DateTime maxTimestamp, TimeSpan limit)
        {
            return minTimestamp >= maxTimestamp || (maxTimestamp - minTimestamp) < limit;
        }

        /// <summary>
        /// Produces the window that can actually be evaluated: the slider selection or the full
        /// slider span, converted to UTC and narrowed to the span every sensor series covers. Each
        /// series must be non-empty and ordered by time, since only its first and last timestamps
        /// are read. DateTime comparison ignores Kind, so the data timestamps are compared by ticks
        /// against the UTC values.
        /// </summary>
        private void GetTimeRange(out DateTime minTimestamp, out DateTime maxTimestamp, bool fromSelection)
        {
            if (fromSelection)
            {
                minTimestamp = PlotSlidersVM.RangeMinTimestamp.ToUniversalTime();
                maxTimestamp = PlotSlidersVM.RangeMaxTimestamp.ToUniversalTime();
            }
            else
            {
                minTimestamp = PlotSlidersVM.GlobalMinTimestamp.ToUniversalTime();
                maxTimestamp = PlotSlidersVM.GlobalMaxTimestamp.ToUniversalTime();
            }

            // intersect with available data

            AnemometerData[] anemometer = DataSources.RawAnemometerData;
            DateTime time_min = anemometer[0].Timestamp;
            DateTime time_max = anemometer[anemometer.Length - 1].Timestamp;
            if (time_min > minTimestamp) minTimestamp = time_min;
            if (time_max < maxTimestamp) maxTimestamp = time_max;

            InclinometerData[] inclinometer = DataSources.FilteredInclinometerData;
            time_min = inclinometer[0].Timestamp;
            time_max = inclinometer[inclinometer.Length - 1].Timestamp;
            if (time_min > minTimestamp) minTimestamp = time_min;
            if (time_max < maxTimestamp) maxTimestamp = time_max;

            // intersect with available data
            if (DataSources.HasElastometer)
            {
                ElastometerData[] elastometer = DataSources.FilteredElastometerData;
                time_min = elastometer[0].Timestamp;
                time_max = elastometer[elastometer.Length - 1].Timestamp;
                if (time_min > minTimestamp) minTimestamp = time_min;
                if (time_max < maxTimestamp) maxTimestamp = time_max;
            }

            // round to seconds
            long tickOffset;

            // The start is rounded down and the end up to whole seconds, so rounding only widens
            // the window. Example: 12:00:00.4 becomes 12:00:00 and 12:05:00.2 becomes 12:05:01,
            // while an end already on a whole second is kept.
            tickOffset = minTimestamp.Ticks % TimeSpan.TicksPerSecond;
            minTimestamp = new DateTime(minTimestamp.Ticks - tickOffset, minTimestamp.Kind);

            tickOffset = maxTimestamp.Ticks % TimeSpan.TicksPerSecond;
            if (tickOffset > 0)
            {
                maxTimestamp = new DateTime(maxTimestamp.Ticks - tickOffset + TimeSpan.TicksPerSecond, maxTimestamp.Kind);
            }

            // When the series do not overlap, the end can fall before the start. It is then pinned
            // to the start, giving a zero-length window that TryGetResultAsync rejects.
            if (maxTimestamp < minTimestamp)
            {
                maxTimestamp = minTimestamp;
            }
        }

        /// <summary>
        /// Maps both timestamps to indices through the plot view model's ToIndex; callers build
        /// plot view models only for this mapping. Both ends are inclusive, so indices 10 and 15
        /// give 6 elements, and a reversed pair collapses to the single element at indexMax.
        /// </summary>
        private static ArraySegment<TData> GetArraySegment<TData>(TData[] data, PlotViewModelBase vm,
            DateTime minTimestamp, DateTime maxTimestamp) where TData : ITimestampedData
        {
            int indexMin = vm.ToIndex(minTimestamp);
            int indexMax = vm.ToIndex(maxTimestamp);

            if (indexMin > indexMax) indexMin = indexMax;

            ArraySegment<TData> selectedData = new ArraySegment<TData>(
               data, indexMin, indexMax - indexMin + 1);

            return selectedData;
        }

        private void UploadLeanProject()
        {
            try
            {
                // Only queued here; any exception while queueing is logged as a warning and
                // swallowed.
                mainVM.WebApi.Queue.EnqueueLeanProjectUpload(
                    mainVM.CurrentProjectViewModel.Project);
            }
            catch(Exception ex)
            {
                Log.Warn("Failed to enqueue lean project upload!", ex);
            }
        }

        public DelegateCommand ShowInputViewCommand { get; }

        public DelegateCommand EvaluateCommand { get; private set; }

        public DelegateCommand ExportCommand { get; }

        /// <summary>
        /// Writes the selected window of the visible series to a CSV file and opens it; export
        /// needs at least one hour, a stricter limit than evaluation.
        /// </summary>
        private void OnExportClicked()
        {
            try
            {
                if (PlotSlidersVM.IsRangeTooShort_Warning)
                {
                    return;
                }

                // Save-dialog filter in the "description|pattern" form, offering only .csv.
                string defaultExt = $"{Translation.Current.Get("ResultsView", "ExportMenu_TextFile")} (*.csv)|*.csv";

                bool success = WindowsDialog.SaveFileDialog("Export...",
                    defaultExt, out string path, out int filterIndex);
                if (!success)
                {
                    return;
                }
                
                // Each flag stays false unless a shown plot sets it; both anemometer plots, speed
                // and direction, map to the single anemometer flag.
                bool exportAnemometer = false;

                bool exportInclinometer_X = false;
                bool exportInclinometer_Y = false;
                bool exportInclinometer_Total = false;

                bool exportElastometer_Strain1 = false;
                bool exportElastometer_Strain2 = false;
                bool exportElastometer_Total = false;

                foreach(PlotViewModelBase item in PlotCollectionVM.Plots)
                {
                    if (item is PlotViewModelBase.Anemometer)
                    {
                        exportAnemometer = true;
                    }
                    else if (item is PlotViewModelBase.Inclinometer inclinometer)
                    {
                        switch (inclinometer.Source)
                        {
                            case PlotViewModelBase.InclinometerSource.X:
                                exportInclinometer_X = true;
                                break;
                            
                            case PlotViewModelBase.InclinometerSource.Y:
                                exportInclinometer_Y = true;
                                break;
                            
                            case PlotViewModelBase.InclinometerSource.Total:
                                exportInclinometer_Total = true;
                                break;

                            // Unknown sources or plot types throw before anything is written; the
                            // catch below hands the exception to the app's queue.
                            default:
                                throw new NotImplementedException($"Unknown inclinometer source: {inclinometer.Source}");
                        }
                    }
                    else if (item is PlotViewModelBase.Elastometer elastometer)
                    {
                        switch (elastometer.Source)
                        {
                            case PlotViewModelBase.ElastometerSource.Strain1:
                                exportElastometer_Strain1 = true;
                                break;

                            case PlotViewModelBase.ElastometerSource.Strain2:
                                exportElastometer_Strain2 = true;
                                break;

                            case PlotViewModelBase.ElastometerSource.Total:
                                exportElastometer_Total = true;
                                break;

                            default:
                                throw new NotImplementedException($"Unknown elastometer source: {elastometer.Source}");
                        }
                    }
                    else
                    {
                        throw new NotImplementedException($"Unknown plot kind: {item.GetType().FullName}");
                    }
                }

                // Export uses the slider range as is, not the trimmed and rounded window from
                // GetTimeRange.
                DataExport.ExportTo(path, PlotSlidersVM.RangeMinTimestamp, PlotSlidersVM.RangeMaxTimestamp,
                    DataSources.RawAnemometerData,
                    DataSources.FilteredInclinometerData,
                    DataSources.FilteredElastometerData,
                    exportAnemometer,
                    exportInclinometer_X,
                    exportInclinometer_Y,
                    exportInclinometer_Total,
                    exportElastometer_Strain1,
                    exportElastometer_Strain2,
                    exportElastometer_Total);

                OpenUsingDefaultApp(path);
            }
            catch(Exception ex)
            {
                MechanicalApp.EnqueueException(ex);
            }
        }

        /// <summary>
        /// Passes the file path to Process.Start. Any exception is swallowed, so a file that cannot
        /// be opened leaves no error and the caller carries on.
        /// </summary>
        internal static void OpenUsingDefaultApp(string filePath)
        {
            try
            {
                Process.Start(filePath);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Copies Count elements starting at Offset into a new array: offset 10 and count 6 copy
        /// elements 10 to 15.
        /// </summary>
        internal static T[] SegmentToArray<T>(ArraySegment<T> segment)
        {
            return segment.Array.Skip(segment.Offset).Take(segment.Count).ToArray();
        }
    }
}
