/*
 * Keeps the ordered list of plot view models and fans shared horizontal state out to all of them:
 * the visible time range, the vertical cursor line, and pan or zoom changes. Each plot's compass
 * view model, when present, receives the same range and cursor. Only this class changes the list;
 * others see it through the read-only Plots wrapper. After each insert or removal, the final plot,
 * if any, is the only one with IsLastPlot set. ResetAllPlots first rebuilds every plot's full axis
 * from the earliest data timestamp and then zooms all plots to the union of those axes.
 */
using System;
using System.Collections.ObjectModel;
using System.Windows;

namespace CalvoRa.ViewModels
{
    public partial class PlotCollectionViewModel
    {
        private readonly ObservableCollection<PlotViewModelBase> plots;

        public PlotCollectionViewModel()
        {
            plots = new ObservableCollection<PlotViewModelBase>();
            Plots = new ReadOnlyObservableCollection<PlotViewModelBase>(plots);
        }

        internal void Clear()
        {
            // The collection is bound to the UI, so clearing is done on the application's
            // dispatcher thread; the direct path avoids a blocking Invoke when already on that
            // thread.
            var dispatcher = Application.Current.Dispatcher;

            if (dispatcher.CheckAccess())
            {
                plots.Clear();
                return;
            }

            dispatcher.Invoke(() => { plots.Clear(); });
        }

        public ReadOnlyObservableCollection<PlotViewModelBase> Plots { get; }

        internal void RemovePlot(StaticPlotData plotData)
        {
            // Removes every plot whose Data is this exact instance. The index only advances when
            // nothing was removed, because RemoveAt shifts the next plot into position i.
            int i = 0;
            while (i < plots.Count)
            {
                if (ReferenceEquals(plots[i].Data, plotData))
                {
                    plots.RemoveAt(i);
                }
                else
                {
                    i++;
                }
            }

            SetLastPlot();
        }

        internal void InsertPlot(int index, PlotViewModelBase vm)
        {
            if (vm == null) throw new ArgumentNullException(nameof(vm));

            // out of bounds or negative value --> append to the end
            if (index < 0 || index > plots.Count)
            {
                // With 3 plots, for example, an index of 7 or -1 both insert at position 3.
                index = plots.Count;
            }

            plots.Insert(index, vm);

            SetLastPlot();
        }

        internal void ResetAllPlots()
        {
            UpdateGlobalTimestamps();
            ZoomToFitAllPlots();
        }

        internal void SetLastPlot()
        {
            if (plots.Count == 0) return;

            for (int i = 0; i < plots.Count - 1; i++)
            {
                plots[i].IsLastPlot = false;
            }

            plots[plots.Count - 1].IsLastPlot = true;
        }

        private void UpdateGlobalTimestamps()
        {
            // When no plot has data, the plot axes are left unchanged.
            if (!TryGetGlobalMinMaxTimestamps(out var min, out var max))
            {
                return;
            }

            // update horizontal axis of every plot
            foreach (var plot in plots)
            {
                plot.SetFullXAxis(min);
            }
        }

        /// <summary>
        /// Only plots with Data are scanned. On false, min and max stay at DateTime.MaxValue and
        /// MinValue and must not be used.
        /// </summary>
        public bool TryGetGlobalMinMaxTimestamps(out DateTime min, out DateTime max)
        {
            min = DateTime.MaxValue;
            max = DateTime.MinValue;

            bool foundData = false;

            foreach (var plot in Plots)
            {
                var data = plot.Data;

                if (data == null)
                {
                    continue;
                }

                foundData = true;
                if (min > data.FirstDataTimestamp)
                    min = data.FirstDataTimestamp;
                if (max < data.LastDataTimestamp)
                    max = data.LastDataTimestamp;
            }

            return foundData;
        }

        public void SetHorizontalRange(DateTime min, DateTime max)
        {
            // dispatch to all plots
            foreach (var plot in Plots)
            {
                plot.SetHorizontalRange(min, max);

                // The compass setter converts the range to UTC and throws on an Unspecified kind.
                if (plot.CompassVM != null)
                {
                    plot.CompassVM.CurrentYellowSelectedTimeRange = (min, max);
                }
            }
        }

        public void SetVerticalLine(DateTime time)
        {
            // dispatch to all plots
            foreach (var plot in Plots)
            {
                plot.SetVerticalLine(time);

                if (plot.CompassVM != null)
                {
                    plot.CompassVM.CurrentRedVerticalLineTimestamp = time;
                }
            }
        }

        public void HandlePlotPannedOrZoomed(PlotViewModelBase eventSource)
        {
            SyncPlotsAfterPanOrZoom(eventSource);
        }

        public void HandlePlotZoomedToFitAll(PlotViewModelBase eventSource)
        {
            ZoomToFitAllPlots();
        }

        public void ZoomToFitAllPlots()
        {
            if (Plots.Count == 0)
            {
                return;
            }

            // Starts from the extremes so the first plot's range always replaces them; e.g. full
            // axes 2..8 and 5..12 set 2..12 on every plot.
            double min = double.MaxValue;
            double max = double.MinValue;
            foreach (var plot in Plots)
            {
                var range = plot.FullXAxis;
                if (range.Min < min) min = range.Min;
                if (range.Max > max) max = range.Max;
            }

            foreach (var plot in Plots)
            {
                plot.SetCurrentXAxis(min, max, true);
            }
        }

        /// <summary>
        /// Handle horizontal pan and zoom.
        /// Using event aggregation because all graphs should have the exact same horizontal scale
        /// </summary>
        private void SyncPlotsAfterPanOrZoom(PlotViewModelBase sender)
        {
            var scale = sender.CurrentXAxis;

            foreach (var plot in Plots)
            {
                // The sender already shows this range, so it is skipped.
                if (ReferenceEquals(plot, sender))
                {
                    continue;
                }

                plot.SetCurrentXAxis(scale.Min, scale.Max, true);
            }
        }
    }
}
