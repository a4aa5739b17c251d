/*
 * Hosts a ScottPlot control that draws one plot view model's signal and lays WPF overlays on top
 * of it: a vertical line and a horizontal range, positioned in device-independent pixels. User
 * pans and zooms are pushed into the view model's X axis and reported to the
 * PlotCollectionViewModel found up the visual tree. Redraws and size updates are throttled to at
 * most once per second through DelayedDelegate instances. Their callbacks move onto the dispatcher
 * thread when called from elsewhere, and their timestamps are kept as Interlocked ticks. Loaded
 * must run before the mouse handlers are useful, because it sets parentVM and subscribes them, and
 * Unloaded undoes both.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using CalvoRa.Model.Common;
using CalvoRa.ViewModels;
using Zennorio.Core;
using Zennorio.Translation2;
using Mechanical3.Core;
using ScottPlot;

namespace CalvoRa.Views
{
	public partial class PlotView : UserControl
	{
		public const double VerticalLineWidthPx = 2;
		public const int MinYAxisOffset = 60;

		/// <summary>
		/// Assigned to the signal's DensityColors in every UpdatePlot.
		/// </summary>
		private static readonly System.Drawing.Color[] PlotDensityColors = new System.Drawing.Color[]
		{
			ColorTranslator.FromHtml("#440154"),
			ColorTranslator.FromHtml("#39568C"),
			ColorTranslator.FromHtml("#1F968B"),
			ColorTranslator.FromHtml("#73D055"),
		};
		/// <summary>
		/// While dragging, the parent is told at most once per this interval.
		/// </summary>
		private static readonly TimeSpan MouseMoveUpdateInterval = TimeSpan.FromMilliseconds(500);
		/// <summary>
		/// After the last drag step or button release, NotifyOfPanOrZoom runs once more after this
		/// delay so the final axis is reported.
		/// </summary>
		private static readonly TimeSpan DelayedPanOrZoomInterval = TimeSpan.FromMilliseconds(500);
		/// <summary>
		/// Minimum spacing between two plot redraws, and between two size updates.
		/// </summary>
		private static readonly TimeSpan MinUpdateInterval = TimeSpan.FromSeconds(1);

		private readonly DelayedDelegate delayedPanOrZoom;
		private readonly DelayedDelegate delayedScottPlotUpdate;
		private readonly DelayedDelegate delayedSizeChanged;
		private PlotViewModelBase plotVM;
		private PlotCollectionViewModel parentVM;
		private double displayScalingX;
		private DateTime lastMouseMoveTime;
		/// <summary>
		/// Stored as ticks so Interlocked can read and write them atomically from any thread.
		/// </summary>
		private long lastScottPlotUpdateTimeTicks;
		private long lastSizeChangedTimeTicks;
		/// <summary>
		/// Separates a middle click, which zooms to fit all, from a middle drag, which pans.
		/// </summary>
		private bool hasMouseMovedWhileMiddleButtonWasDown;

		public PlotView()
		{
			displayScalingX = 1;
			lastMouseMoveTime = DateTime.MinValue;
			// MinValue makes the first throttled call see a huge interval and run with zero delay.
			lastScottPlotUpdateTimeTicks = DateTime.MinValue.Ticks;
			lastSizeChangedTimeTicks = DateTime.MinValue.Ticks;

			InitializeComponent();

			// Configure ScottPlot.
			scottplot.Configuration.UseRenderQueue = true;
			scottplot.Configuration.Quality = ScottPlot.Control.QualityMode.LowWhileDragging;
			scottplot.Configuration.DoubleClickBenchmark = false;
			// Only the X axis reacts to the mouse; UpdatePlot pins Y to the data's full range.
			scottplot.Configuration.LockVerticalAxis = true;
			// Removes ScottPlot's default right-click handler.
			scottplot.RightClicked -= scottplot.DefaultRightClickEvent;
			scottplot.Configuration.AllowDroppedFramesWhileDragging = true;

			horizontalRange.Visibility = Visibility.Collapsed;
			verticalLine.Visibility = Visibility.Collapsed;

			// NotifyOfPanOrZoom, MainThread_UpdatePlot and MainThread_OnSizeChanged each check
			// Dispatcher access, so these delegates may call them off the UI thread.
			delayedPanOrZoom = new DelayedDelegate(NotifyOfPanOrZoom);
			delayedScottPlotUpdate = new DelayedDelegate(MainThread_UpdatePlot);
			delayedSizeChanged = new DelayedDelegate(MainThread_OnSizeChanged);

			DataContextChanged += OnDataContextChanged;
		}

		private void UserControl_Loaded(object sender, RoutedEventArgs e)
		{
			parentVM = FindParentVM();
			SetWpfEvents(true);

			{
				// M11 is the horizontal device scale, for example 1.5 at 150% display scaling; it
				// stays 1 when no presentation source exists.
				var ps = PresentationSource.FromVisual(this);
				if (ps != null)
					displayScalingX = ps.CompositionTarget.TransformToDevice.M11;
			}

			// The working-area width divides by the scale, so it is computed after the scale is read.
			OnSizeChanged();
		}

		private void UserControl_Unloaded(object sender, RoutedEventArgs e)
		{
			SetWpfEvents(false);
			parentVM = null;
		}

		private void OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
		{
			// The old view model is unsubscribed first, so once replaced it no longer triggers
			// redraws or overlay updates here.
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

			// A null DataContext also schedules a redraw, which then clears the plot and renders
			// it empty.
			ThrottledScottPlotUpdate();
			OnSizeChanged();
		}

		private void PlotVM_PlotChanged(object sender, EventArgs e)
		{
			ThrottledScottPlotUpdate();
		}

		private void PlotVM_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
		{
			// Each property refreshes only the overlay that depends on it; axis or height changes
			// move both overlays.
			if (string.Equals(e.PropertyName, nameof(PlotViewModelBase.VerticalLineX), StringComparison.Ordinal))
				UpdateWpfVerticalLine();
			else if (string.Equals(e.PropertyName, nameof(PlotViewModelBase.HorizontalRange), StringComparison.Ordinal))
				UpdateWpfHorizontalRange();
			else if (string.Equals(e.PropertyName, nameof(PlotViewModelBase.CurrentXAxis), StringComparison.Ordinal) ||
					string.Equals(e.PropertyName, nameof(PlotViewModelBase.Height), StringComparison.Ordinal))
				UpdateWpfPlotElements();
		}

		private PlotCollectionViewModel FindParentVM()
		{
			// Walks from this control up the visual tree, itself included, and returns the first
			// PlotCollectionViewModel DataContext, or null if none is found.
			for (DependencyObject obj = this; obj != null; obj = VisualTreeHelper.GetParent(obj))
			{
				var fe = obj as FrameworkElement;
				if (fe != null)
				{
					var vm = fe.DataContext as PlotCollectionViewModel;
					if (vm != null)
						return vm;
				}
			}

			return null;
		}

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

		private void PlotView_MouseDown(object sender, MouseButtonEventArgs e)
		{
			if (!IsLoaded)
				return;

			// Only a middle press resets the flag, so PlotView_MouseMove can record whether this
			// press turns into a drag.
			if (e.ChangedButton == MouseButton.Middle && e.MiddleButton == MouseButtonState.Pressed)
				hasMouseMovedWhileMiddleButtonWasDown = false;
		}
		
		private void PlotView_MouseMove(object sender, MouseEventArgs e)
		{
			if (!IsLoaded)
				return;

			if (e.MiddleButton == MouseButtonState.Pressed)
				hasMouseMovedWhileMiddleButtonWasDown = true;

			// During a left or right drag, the view model's X axis is updated on every move and
			// the delayed final notification is pushed back. The parent is told immediately only
			// when 500 ms have passed since the last time: moves at 0, 200 and 600 ms notify at 0
			// and 600 ms.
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
				return;

			// With no movement since the press, a middle click zooms to fit all; after a drag, the
			// final axis is reported at once and again after the delay.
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
				return;

			// Each wheel step updates the axis and notifies the parent at once, without the drag
			// throttle.
			if (e.Delta != 0)
			{
				UpdateVMAxis();
				parentVM.HandlePlotPannedOrZoomed(plotVM);
			}
		}

		private void UserControl_SizeChanged(object sender, SizeChangedEventArgs e)
		{
			if (!IsLoaded || plotVM == null)
				return;

			ThrottledSizeChanged();
		}

		private void UpdateVMAxis()
		{
			// Axis indices 0, 0 are the primary X and Y axes; only the X limits are pushed to the
			// view model.
			var wpfPlotLimit = scottplot.Plot.GetAxisLimits(0, 0);
			plotVM.SetCurrentXAxis(wpfPlotLimit.XMin, wpfPlotLimit.XMax, false);
		}

		private void NotifyOfPanOrZoom()
		{
			// This can run from delayedPanOrZoom off the UI thread. IsLoaded is checked when it
			// actually runs, because the control may be unloaded during the 500 ms delay.
			if (Dispatcher.CheckAccess())
			{
				if (!IsLoaded)
					return;

				UpdateVMAxis();
				parentVM.HandlePlotPannedOrZoomed(plotVM);
			}
			else
			{
				Dispatcher.BeginInvoke(new Action(() =>
				{
					if (!IsLoaded)
						return;

					UpdateVMAxis();
					parentVM.HandlePlotPannedOrZoomed(plotVM);
				}));
			}
		}

		private DateTime LastScottPlotUpdateTime
		{
			get
			{
				// CompareExchange with 0, 0 returns the current value and changes nothing, so it
				// serves as an atomic 64-bit read.
				long ticks = Interlocked.CompareExchange(ref lastScottPlotUpdateTimeTicks, 0, 0);
				return new DateTime(ticks, DateTimeKind.Utc);
			}
			set
			{
				// The setter rejects Unspecified because ToUniversalTime could not tell which
				// conversion to apply.
				if (value.Kind == DateTimeKind.Unspecified)
					throw new ArgumentException("DateTimeKind.Unspecified is not supported!");

				long timeTicks = value.ToUniversalTime().Ticks;
				Interlocked.Exchange(ref lastScottPlotUpdateTimeTicks, timeTicks);
			}
		}

		private void ThrottledScottPlotUpdate()
		{
			var now = DateTime.UtcNow;
			var interval = now - LastScottPlotUpdateTime;
			// For example, last redraw at 10.0 s and a call at 10.3 s gives a delay of 0.7 s, so
			// the redraw happens at 11.0 s; a call at 11.5 s gives zero delay. The timestamp is
			// set when UpdatePlot runs, not when the redraw is scheduled.
			if (interval < MinUpdateInterval)
				delayedScottPlotUpdate.InvokeAfter(MinUpdateInterval - interval);
			else
				delayedScottPlotUpdate.InvokeAfter(TimeSpan.Zero);
		}

		private DateTime LastSizeChangedTime
		{
			get
			{
				long ticks = Interlocked.CompareExchange(ref lastSizeChangedTimeTicks, 0, 0);
				return new DateTime(ticks, DateTimeKind.Utc);
			}
			set
			{
				if (value.Kind == DateTimeKind.Unspecified)
					throw new ArgumentException("DateTimeKind.Unspecified is not supported!");

				long timeTicks = value.ToUniversalTime().Ticks;
				Interlocked.Exchange(ref lastSizeChangedTimeTicks, timeTicks);
			}
		}

		private void ThrottledSizeChanged()
		{
			var now = DateTime.UtcNow;
			// Same delay calculation as ThrottledScottPlotUpdate, measured against
			// LastSizeChangedTime.
			var interval = now - LastSizeChangedTime;
			if (interval < MinUpdateInterval)
				delayedSizeChanged.InvokeAfter(MinUpdateInterval - interval);
			else
				delayedSizeChanged.InvokeAfter(TimeSpan.Zero);
		}

		private void MainThread_UpdatePlot()
		{
			if (Dispatcher.CheckAccess())
				UpdatePlot();
			else
				Dispatcher.BeginInvoke(new Action(UpdatePlot));
		}

		private void UpdatePlot()
		{
			// Recorded before drawing, so throttled calls made during this redraw are measured
			// from its start.
			LastScottPlotUpdateTime = DateTime.UtcNow;

			// Every redraw rebuilds the plot from scratch, so nothing from the previous data
			// remains.
			scottplot.Plot.Clear();

			if (plotVM == null)
			{
				scottplot.Render(false);
				return;
			}

			StaticPlotData data = plotVM.Data;

			// Setup axis.
			scottplot.Plot.XAxis.Ticks(false);
			
			var signal = scottplot.Plot.AddSignal(data.Y, data.SampleRateInHz);
			// Only samples 0 to Count - 1 of data.Y are drawn.
			signal.MaxRenderIndex = data.Count - 1;
			// Shifts the signal by the view model's X offset so its X values match CurrentXAxis.
			signal.OffsetX = plotVM.XOffset;
			signal.DensityColors = PlotDensityColors;

			// Set culture.
			scottplot.Plot.SetCulture(Translation.Current.NumberCulture);

			// Set the Y tick formatter from the viewmodel.
			if (data.YTickFormatter != null)
				scottplot.Plot.YAxis.TickLabelFormat(data.YTickFormatter);

			// Setup axis limits.
			scottplot.Plot.SetAxisLimits(plotVM.CurrentXAxis.Item1, plotVM.CurrentXAxis.Item2, data.FullYAxis.Item1, data.FullYAxis.Item2);

			// Set remaining parameters.
			scottplot.Plot.Frame(null, null, null, false, false, false);
			// Uses MinYAxisOffset as the first Layout argument.
			scottplot.Plot.Layout((float)MinYAxisOffset, 0, 0, 0, 0);

			// Draw.
			scottplot.Render(false);

			// Runs after Render because GetPixelX depends on the axis limits just set.
			UpdateWpfPlotElements();
		}

		private void MainThread_OnSizeChanged()
		{
			if (Dispatcher.CheckAccess())
				OnSizeChanged();
			else
				Dispatcher.BeginInvoke(new Action(OnSizeChanged));
		}

		private void OnSizeChanged()
		{
			if (plotVM == null)
				return;

			// We need to remove the margins, labels, etc... Here's a heuristic: 60px.
			plotVM.PlotWorkingAreaWidthPx = (scottplot.ActualWidth / displayScalingX) - 60;
		}

		private void UpdateWpfPlotElements()
		{
			UpdateWpfHorizontalRange();
			UpdateWpfVerticalLine();
		}

		private void UpdateWpfVerticalLine()
		{
			double? x = plotVM?.VerticalLineX;
			(double, double)? firstLast = plotVM?.CurrentXAxis;
			// The line is shown only when X lies inside the visible X range, bounds included. A
			// NaN X passes these negated tests but is then hidden by the NaN check below.
			if (x.HasValue && firstLast.HasValue && !(x.Value < firstLast.Value.Item1) && !(x.Value > firstLast.Value.Item2))
			{
				// Convert to "wpf scale".
				double pixelX = scottplot.Plot.GetPixelX(x.Value) / displayScalingX;

				// Sanity check.
				if (!Double.IsNaN(pixelX) && !Double.IsInfinity(pixelX))
				{
					// Move, unhide.
					verticalLine.X1 = pixelX;
					verticalLine.X2 = pixelX;
					verticalLine.Visibility = Visibility.Visible;
					return;
				}
			}

			// Hide.
			verticalLine.Visibility = Visibility.Collapsed;
		}

		private void UpdateWpfHorizontalRange()
		{
			var range = plotVM?.HorizontalRange;
			(double, double)? firstLast = plotVM?.CurrentXAxis;
			// The range is kept when it overlaps the visible X axis at all and is then clipped to
			// it: axis (0, 10) and range (-5, 3) draw from 0 to 3.
			if (range.HasValue && firstLast.HasValue && !(range.Value.Item2 < firstLast.Value.Item1) && !(range.Value.Item1 > firstLast.Value.Item2))
			{
				// Convert to "wpf scale".
				double leftX = scottplot.Plot.GetPixelX(Math.Max(firstLast.Value.Item1, range.Value.Item1)) / displayScalingX;

				// Sanity check.
				if (!Double.IsNaN(leftX) && !Double.IsInfinity(leftX))
				{
					// Only the left margin moves; the other margins keep their XAML values. The
					// margin is updated even if the range is hidden below.
					var margin = horizontalRange.Margin;
					horizontalRange.Margin = new Thickness(leftX, margin.Top, margin.Right, margin.Bottom);

					double rightX = scottplot.Plot.GetPixelX(Math.Min(firstLast.Value.Item2, range.Value.Item2)) / displayScalingX;
					// A right edge at or left of the left edge would give zero or negative width,
					// so the range is hidden instead.
					if (!Double.IsNaN(rightX) && !Double.IsInfinity(rightX) && !(rightX <= leftX))
					{
						// Resize, unhide.
						horizontalRange.Width = rightX - leftX;
						horizontalRange.Visibility = Visibility.Visible;
						return;
					}
				}
			}

			// Hide.
			horizontalRange.Visibility = Visibility.Collapsed;
		}
	}
}
