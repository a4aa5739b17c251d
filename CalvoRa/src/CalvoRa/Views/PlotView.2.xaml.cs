/*
 * Draws one sampled signal with ScottPlot and keeps two WPF overlays, a vertical line and a
 * horizontal range, aligned with its X axis. The control listens to its PlotViewModelBase. Plot
 * changes rebuild the chart at most once per second through a delayed delegate, and overlay
 * properties reposition only the overlays. Mouse panning and zooming change ScottPlot's X limits;
 * the view copies these back into the view model and tells the PlotCollectionViewModel found
 * further up the visual tree. Mouse handlers are attached only between Loaded and Unloaded.
 * Delayed callbacks go through the dispatcher before they touch UI.
 */
using CalvoRa.ViewModels;
using Zennorio.Core;
using Mechanical3.Core;
using ScottPlot;
using ScottPlot.Plottable;
using System;
using System.CodeDom.Compiler;
using System.ComponentModel;
using System.Drawing;
using System.Threading;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;

namespace CalvoRa.Views
{
    public partial class PlotView
    {
        public const double VerticalLineWidthPx = 2;

        /// <summary>
        /// Four colours handed to the signal plot as its DensityColors.
        /// </summary>
        private static readonly System.Drawing.Color[] PlotDensityColors = new[]
        {
            ColorTranslator.FromHtml("#440154"),
            ColorTranslator.FromHtml("#39568C"),
            ColorTranslator.FromHtml("#1F968B"),
            ColorTranslator.FromHtml("#73D055")
        };

        private PlotCollectionViewModel parentVM;

        #region OVERRIDE BEHAVIOR

        /// <summary>
        /// Horizontal device scale read on Loaded. ScottPlot pixel positions are divided by it
        /// before they are used as WPF coordinates; at a scale of 1.5, pixel 300 becomes 200.
        /// </summary>
        private double displayScalingX = 1.0; // Display scaling Transform matrix element (M11), to avoid blurry UI on PCs with a scale factor > 100 %!

        #endregion

        private PlotViewModelBase plotVM;

        #region ACTION THROTTLING

        /// <summary>
        /// Sends a final pan/zoom notification after the mouse interaction goes quiet. The
        /// immediate notifications during a drag are limited to one per MouseMoveUpdateInterval.
        /// </summary>
        private readonly DelayedDelegate delayedPanOrZoom;
        private bool hasMouseMovedWhileMiddleButtonWasDown;
        private DateTime lastMouseMoveTime = DateTime.MinValue;
        private static readonly TimeSpan MouseMoveUpdateInterval = TimeSpan.FromMilliseconds(500.0);
        private static readonly TimeSpan DelayedPanOrZoomInterval = TimeSpan.FromMilliseconds(500.0);

        private readonly DelayedDelegate delayedScottPlotUpdate;

        /// <summary>
        /// Stored as ticks in a long so the property below can read and write it with Interlocked
        /// from any thread.
        /// </summary>
        private long lastScottPlotUpdateTimeTicks = DateTime.MinValue.Ticks;

        private readonly DelayedDelegate delayedSizeChanged;

        private long lastSizeChangedTimeTicks = DateTime.MinValue.Ticks;

        /// <summary>
        /// Shortest gap between two chart rebuilds or two size recalculations.
        /// </summary>
        private static readonly TimeSpan MinUpdateInterval = TimeSpan.FromSeconds(1.0);

        #endregion

        public PlotView()
        {
            InitializeComponent();

            //! speed up ScottPlot rendering
            scottplot.Configuration.UseRenderQueue = true;
            scottplot.Configuration.Quality = ScottPlot.Control.QualityMode.High;
            scottplot.Configuration.DoubleClickBenchmark = false;
            // The vertical axis is locked, so pan and zoom by mouse only move X. This matches
            // UpdateVMAxis, which copies just XMin and XMax.
            scottplot.Configuration.LockVerticalAxis = true;
            // Removes the control's default right-click handler from the RightClicked event.
            scottplot.RightClicked -= scottplot.DefaultRightClickEvent;
            scottplot.Configuration.AllowDroppedFramesWhileDragging = true;

            //! cross hair
            horizontalRange.Visibility = Visibility.Collapsed;
            verticalLine.Visibility = Visibility.Collapsed;

            // delayed actions
            delayedPanOrZoom = new DelayedDelegate(NotifyOfPanOrZoom);
            // The MainThread_ callbacks check Dispatcher.CheckAccess, so they work on whichever
            // thread DelayedDelegate calls them.
            delayedScottPlotUpdate = new DelayedDelegate(MainThread_UpdatePlot);
            delayedSizeChanged = new DelayedDelegate(MainThread_OnSizeChanged);

            // Subscribed in the constructor, so the view model is hooked up even before Loaded.
            DataContextChanged += OnDataContextChanged;
        }

        #region EVENT HANDLERS

        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            // The parent is looked up on every Loaded, because the visual tree is only in place
            // once the control is loaded.
            parentVM = FindParentVM();
            SetWpfEvents(register: true);

            PresentationSource displaySource = PresentationSource.FromVisual(this);
            if (displaySource != null)
            {
                // M11 is the X scale of the device transform, for example 1.25 at 125 % display
                // scaling.
                displayScalingX = displaySource.CompositionTarget.TransformToDevice.M11;
            }

            // The working-area width divides by the scale, so it is computed after the scale is read.
            OnSizeChanged();
        }

        /// <summary>
        /// Mouse handlers and the parent reference are dropped so an unloaded view sends no more
        /// pan or zoom notifications.
        /// </summary>
        private void UserControl_Unloaded(object sender, RoutedEventArgs e)
        {
            SetWpfEvents(register: false);
            parentVM = null;
        }

        /// <summary>
        /// Detaches from the old view model before attaching to the new one, so a replaced view
        /// model no longer drives this view. It then schedules a rebuild even when the new
        /// DataContext is not a PlotViewModelBase, which leaves an empty chart.
        /// </summary>
        private void OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if (plotVM != null)
            {
                plotVM.PlotChanged -= PlotVM_PlotChanged;
                plotVM.PropertyChanged -= PlotVM_PropertyChanged;
            }

            plotVM = DataContext as PlotViewModelBase;

            if (plotVM != null)
            {
                plotVM.PlotChanged += PlotVM_PlotChanged;
                plotVM.PropertyChanged += PlotVM_PropertyChanged;
            }

            ThrottledScottPlotUpdate();
            OnSizeChanged();
        }

        #endregion

        #region VIEWMODEL INVOCATIONS

        private void PlotVM_PlotChanged(object sender, EventArgs e)
        {
            ThrottledScottPlotUpdate();
        }

        /// <summary>
        /// Only three kinds of change are handled here. A new axis or height moves both overlays
        /// because the data-to-pixel mapping changed; the chart itself is rebuilt only on
        /// PlotChanged.
        /// </summary>
        private void PlotVM_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            string propertyName = e.PropertyName;

            if (string.Equals(propertyName, nameof(PlotViewModelBase.VerticalLineX), StringComparison.Ordinal))
            {
                UpdateWpfVerticalLine();
            }
            else if (string.Equals(propertyName, nameof(PlotViewModelBase.HorizontalRange), StringComparison.Ordinal))
            {
                UpdateWpfHorizontalRange();
            }
            else if (string.Equals(propertyName, nameof(PlotViewModelBase.CurrentXAxis), StringComparison.Ordinal) ||
                     string.Equals(propertyName, nameof(PlotViewModelBase.Height), StringComparison.Ordinal))
            {
                UpdateWpfPlotElements();
            }
        }

        #endregion

        #region PARENT VIEWMODEL TRAVERSAL

        /// <summary>
        /// Walks up from this control itself through VisualTreeHelper.GetParent and returns the
        /// DataContext of the first FrameworkElement holding a PlotCollectionViewModel. It returns
        /// null if the root is reached without one.
        /// </summary>
        private PlotCollectionViewModel FindParentVM()
        {
            for (DependencyObject child = this; child != null; child = VisualTreeHelper.GetParent(child))
            {
                if (child is FrameworkElement fe)
                {
                    if (fe.DataContext is PlotCollectionViewModel vm)
                    {
                        return vm;
                    }
                }
            }

            return null;
        }

        #endregion

        private void SetWpfEvents(bool register)
        {
            if (register)
            {
                MouseDown += PlotView_MouseDown;
                MouseMove += PlotView_MouseMove;
                MouseUp += PlotView_MouseUp;
                MouseWheel += PlotView_MouseWheel;
            }
            else
            {
                MouseDown -= PlotView_MouseDown;
                MouseMove -= PlotView_MouseMove;
                MouseUp -= PlotView_MouseUp;
                MouseWheel -= PlotView_MouseWheel;
            }
        }

        #region WPF CONTROL EVENT HANDLERS

        private void PlotView_MouseDown(object sender, MouseButtonEventArgs e)
        {
            if (!IsLoaded)
            {
                return;
            }

            // A new middle-button press starts with no movement recorded, so the release can tell
            // a click from a drag.
            if (e.ChangedButton == MouseButton.Middle && e.MiddleButton == MouseButtonState.Pressed)
            {
                hasMouseMovedWhileMiddleButtonWasDown = false;
            }
        }

        private void PlotView_MouseMove(object sender, MouseEventArgs e)
        {
            if (!IsLoaded)
            {
                return;
            }

            if (e.MiddleButton == MouseButtonState.Pressed)
            {
                hasMouseMovedWhileMiddleButtonWasDown = true;
            }

            // While dragging with the left or right button, the view model axis follows every
            // move. The parent is told at most every 500 ms; the delayed call covers the last
            // move.
            if (e.LeftButton == MouseButtonState.Pressed || e.RightButton == MouseButtonState.Pressed)
            {
                UpdateVMAxis();

                delayedPanOrZoom.InvokeAfter(DelayedPanOrZoomInterval);

                DateTime now = DateTime.UtcNow;
                if (now - lastMouseMoveTime >= MouseMoveUpdateInterval)
                {
                    lastMouseMoveTime = now;

                    parentVM.HandlePlotPannedOrZoomed(plotVM);
                }
            }
        }

        private void PlotView_MouseUp(object sender, MouseButtonEventArgs e)
        {
            if (!IsLoaded)
            {
                return;
            }

            // A middle click without movement asks the parent to zoom to fit all. A middle drag is
            // reported like a pan, both at once and again after the delay.
            if (e.ChangedButton == MouseButton.Middle && e.MiddleButton == MouseButtonState.Released)
            {
                if (hasMouseMovedWhileMiddleButtonWasDown)
                {
                    NotifyOfPanOrZoom();

                    delayedPanOrZoom.InvokeAfter(DelayedPanOrZoomInterval);
                }
                else
                {
                    parentVM.HandlePlotZoomedToFitAll(plotVM);
                }

                hasMouseMovedWhileMiddleButtonWasDown = false;
            }
            else if ((e.ChangedButton == MouseButton.Left && e.LeftButton == MouseButtonState.Released) ||
                     (e.ChangedButton == MouseButton.Right && e.RightButton == MouseButtonState.Released))
            {
                NotifyOfPanOrZoom();

                delayedPanOrZoom.InvokeAfter(DelayedPanOrZoomInterval);
            }
        }

        private void PlotView_MouseWheel(object sender, MouseWheelEventArgs e)
        {
            if (!IsLoaded)
            {
                return;
            }

            // A zero delta does not change the zoom, so nothing is reported.
            if (e.Delta == 0)
            {
                return;
            }

            UpdateVMAxis();

            parentVM.HandlePlotPannedOrZoomed(plotVM);
        }

        private void UserControl_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            if (!IsLoaded)
            {
                // this event often happens when scottplot is not yet initialized
                return;
            }

            // Without a view model there is no width to store.
            if (plotVM == null)
            {
                return;
            }

            ThrottledSizeChanged();
        }

        #endregion

        private void UpdateVMAxis()
        {
            AxisLimits limits = scottplot.Plot.GetAxisLimits();

            // notifyUser is false because this only mirrors what ScottPlot already shows.
            plotVM.SetCurrentXAxis(limits.XMin, limits.XMax, notifyUser: false);
        }

        /// <summary>
        /// Called directly from mouse handlers and from the delayed delegate. IsLoaded is checked
        /// again inside the queued action because the control may unload before it runs.
        /// </summary>
        private void NotifyOfPanOrZoom()
        {
            if (Dispatcher.CheckAccess())
            {
                if (!IsLoaded)
                {
                    return;
                }

                UpdateVMAxis();

                parentVM.HandlePlotPannedOrZoomed(plotVM);
            }
            else
            {
                Dispatcher.BeginInvoke((Action)(() =>
                {
                    if (!IsLoaded)
                    {
                        return;
                    }

                    UpdateVMAxis();

                    parentVM.HandlePlotPannedOrZoomed(plotVM);
                })); //! ASYNC !//
            }
        }

        #region ACTION THROTTLING

        private DateTime LastScottPlotUpdateTime
        {
            get
            {
                // CompareExchange with 0 and 0 leaves the field unchanged and returns its current
                // value as an atomic read.
                long ticks = Interlocked.CompareExchange(ref lastScottPlotUpdateTimeTicks, 0L, 0L);
                return new DateTime(ticks, DateTimeKind.Utc);
            }

            set
            {
                // An Unspecified kind cannot be converted to UTC without guessing, so it is
                // refused.
                if (value.Kind == DateTimeKind.Unspecified)
                {
                    throw new ArgumentException(nameof(DateTimeKind) + "." + nameof(DateTimeKind.Unspecified) + " is not supported!");
                }

                long ticks = value.ToUniversalTime().Ticks;
                Interlocked.Exchange(ref lastScottPlotUpdateTimeTicks, ticks);
            }
        }

        /// <summary>
        /// Waits out the rest of MinUpdateInterval. With an update 300 ms ago, the rebuild is
        /// scheduled in 700 ms; after a second or more, it runs with no delay.
        /// </summary>
        private void ThrottledScottPlotUpdate()
        {
            DateTime now = DateTime.UtcNow;
            TimeSpan sinceLastExecution = now - LastScottPlotUpdateTime;
            if (sinceLastExecution < MinUpdateInterval)
            {
                TimeSpan leftWaitingTime = MinUpdateInterval - sinceLastExecution;
                delayedScottPlotUpdate.InvokeAfter(leftWaitingTime);
            }
            else
            {
                delayedScottPlotUpdate.InvokeAfter(TimeSpan.Zero);
            }
        }

        private DateTime LastSizeChangedTime
        {
            get
            {
                long ticks = Interlocked.CompareExchange(ref lastSizeChangedTimeTicks, 0L, 0L);
                return new DateTime(ticks, DateTimeKind.Utc);
            }

            set
            {
                if (value.Kind == DateTimeKind.Unspecified)
                {
                    throw new ArgumentException(nameof(DateTimeKind) + "." + nameof(DateTimeKind.Unspecified) + " is not supported!");
                }

                long ticks = value.ToUniversalTime().Ticks;
                Interlocked.Exchange(ref lastSizeChangedTimeTicks, ticks);
            }
        }

        /// <summary>
        /// Same scheme as ThrottledScottPlotUpdate, measured against LastSizeChangedTime.
        /// </summary>
        private void ThrottledSizeChanged()
        {
            DateTime now = DateTime.UtcNow;
            TimeSpan sinceLastExecution = now - LastSizeChangedTime;
            if (sinceLastExecution < MinUpdateInterval)
            {
                TimeSpan leftWaitingTime = MinUpdateInterval - sinceLastExecution;
                delayedSizeChanged.InvokeAfter(leftWaitingTime);
            }
            else
            {
                delayedSizeChanged.InvokeAfter(TimeSpan.Zero);
            }
        }

        #endregion

        #region PLOT AND ELEMENT UPDATES: ScottPlot

        private void MainThread_UpdatePlot()
        {
            if (Dispatcher.CheckAccess())
            {
                UpdatePlot();
            }
            else
            {
                Dispatcher.BeginInvoke((Action)UpdatePlot); //! ASYNC !//
            }
        }

        private void UpdatePlot()
        {
            // The time is stored first, so the throttle counts from the start of this rebuild.
            LastScottPlotUpdateTime = DateTime.UtcNow;

            scottplot.Plot.Clear();

            if (plotVM == null)
            {
                // With no view model, the cleared chart is rendered so the old signal disappears.
                scottplot.Render(false);

                return;
            }

            StaticPlotData data = plotVM.Data;

            scottplot.Plot.XAxis.Ticks(false);

            SignalPlot signalPlot = scottplot.Plot.AddSignal(data.Y, data.SampleRateInHz);

            // Only the first Count samples of Y are drawn.
            signalPlot.MaxRenderIndex = data.Count - 1;
            signalPlot.OffsetX = plotVM.XOffset;
            signalPlot.DensityColors = PlotDensityColors;

            // X comes from the view model's current window and Y from the full range of the data.
            scottplot.Plot.SetAxisLimits(xMin: plotVM.CurrentXAxis.Item1, xMax: plotVM.CurrentXAxis.Item2, yMin: data.FullYAxis.Item1, yMax: data.FullYAxis.Item2);

            scottplot.Plot.Frame(right: false, bottom: false, top: false);
            // The left margin reserves MinYAxisOffset pixels for the Y axis. OnSizeChanged
            // subtracts the same value to get the data area width.
            scottplot.Plot.Layout(left: MinYAxisOffset, right: 0, bottom: 0, top: 0, padding: 0);

            scottplot.Render(false);

            // Overlays are placed after the new limits and layout are applied, so GetPixelX maps
            // with them.
            UpdateWpfPlotElements();
        }

        public const int MinYAxisOffset = 60;
        #endregion

        #region PLOT AND ELEMENT UPDATES: WPF

        private void MainThread_OnSizeChanged()
        {
            if (Dispatcher.CheckAccess())
            {
                OnSizeChanged();
            }
            else
            {
                Dispatcher.BeginInvoke((Action)OnSizeChanged); //! ASYNC !//
            }
        }

        private void OnSizeChanged()
        {
            if (plotVM == null)
            {
                return;
            }

            // Example: ActualWidth 900 at scale 1.5 gives 900 / 1.5 - 60 = 540.
            plotVM.PlotWorkingAreaWidthPx = (scottplot.ActualWidth / displayScalingX) - MinYAxisOffset;
        }

        private void UpdateWpfPlotElements()
        {
            UpdateWpfHorizontalRange();
            UpdateWpfVerticalLine();
        }

        private void UpdateWpfVerticalLine()
        {
            double? xData = plotVM?.VerticalLineX;
            (double, double)? xAxis = plotVM?.CurrentXAxis;

            // The line is shown only when its X lies within the current axis window, ends
            // included. Otherwise, or when the pixel result is NaN or infinite, it is collapsed.
            if (xData.HasValue && xAxis.HasValue && xData.Value >= xAxis.Value.Item1 && xData.Value <= xAxis.Value.Item2)
            {
                double x = scottplot.Plot.GetPixelX(xData.Value) / displayScalingX;

                if (!double.IsNaN(x) && !double.IsInfinity(x))
                {
                    verticalLine.X1 = x;
                    verticalLine.X2 = x;

                    verticalLine.Visibility = Visibility.Visible;

                    return;
                }
            }

            verticalLine.Visibility = Visibility.Collapsed;
        }

        private void UpdateWpfHorizontalRange()
        {
            (double, double)? range = plotVM?.HorizontalRange;
            (double, double)? xAxis = plotVM?.CurrentXAxis;

            // Overlap test: the range must end at or after the axis start and begin at or before
            // the axis end. Both ends are then clamped to the window, so axis (10, 20) and range
            // (5, 15) are drawn from 10 to 15.
            if (range.HasValue && xAxis.HasValue && range.Value.Item2 >= xAxis.Value.Item1 && range.Value.Item1 <= xAxis.Value.Item2)
            {
                double start = scottplot.Plot.GetPixelX(Math.Max(xAxis.Value.Item1, range.Value.Item1)) / displayScalingX;

                if (!double.IsNaN(start) && !double.IsInfinity(start))
                {
                    Thickness margin = horizontalRange.Margin;
                    // The left margin sets the start pixel and keeps the other margins.
                    horizontalRange.Margin = new Thickness(start, margin.Top, margin.Right, margin.Bottom);

                    double end = scottplot.Plot.GetPixelX(Math.Min(xAxis.Value.Item2, range.Value.Item2)) / displayScalingX;

                    if (!double.IsNaN(end) && !double.IsInfinity(end))
                    {
                        // A range that maps to zero or negative width is collapsed.
                        if (end > start)
                        {
                            horizontalRange.Width = end - start;

                            horizontalRange.Visibility = Visibility.Visible;

                            return;
                        }
                    }
                }
            }

            horizontalRange.Visibility = Visibility.Collapsed;
        }

        #endregion
    }
}
