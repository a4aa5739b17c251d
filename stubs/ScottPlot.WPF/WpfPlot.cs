// Stand-in for ScottPlot.WpfPlot (ScottPlot.WPF 4): a control that draws its Plot with a
// DrawingContext and pans (left drag), zooms (right drag, wheel, middle-drag rectangle) and
// fits the data (middle click) with the mouse.
using System;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;

namespace ScottPlot
{
	public class WpfPlot : System.Windows.Controls.Control
	{
		private const double ClickTolerancePx = 3;
		private const double WheelZoomFactor = 1.15;
		private const double DragZoomBase = 1.01;

		private bool lowQualityRender;
		private bool renderQueued;
		private bool showBenchmark;
		private TimeSpan lastRenderTime;

		private MouseButton? dragButton;
		private Point dragStartPx;
		private Point lastMousePx;
		private bool dragMoved;
		private AxisLimits dragStartLimits;

		public WpfPlot()
		{
			Focusable = true;
			ClipToBounds = true;
			RightClicked += DefaultRightClickEvent;
		}

		public Plot Plot { get; } = new Plot();

		public Control.Configuration Configuration { get; } = new Control.Configuration();

		/// <summary>Raised on a right click that did not drag.</summary>
		public event EventHandler RightClicked;

		/// <summary>Shows a context menu with "Zoom to fit data".</summary>
		public void DefaultRightClickEvent(object sender, EventArgs e)
		{
			var fit = new MenuItem { Header = "Zoom to fit data" };
			fit.Click += (s, a) =>
			{
				Plot.AxisAuto(lockVertical: Configuration.LockVerticalAxis);
				Render();
			};
			var menu = new ContextMenu { PlacementTarget = this };
			menu.Items.Add(fit);
			menu.IsOpen = true;
		}

		/// <summary>Redraws the plot; lowQuality draws aliased lines without density shading.</summary>
		public void Render(bool lowQuality = false)
		{
			lowQualityRender = lowQuality || (Configuration.Quality == Control.QualityMode.LowWhileDragging && dragButton.HasValue);

			if (!Configuration.UseRenderQueue)
			{
				InvalidateVisual();
				return;
			}

			// A queued render draws the latest state, so further requests can be dropped.
			if (renderQueued && (Configuration.AllowDroppedFramesWhileDragging || !dragButton.HasValue))
				return;
			renderQueued = true;
			Dispatcher.BeginInvoke(DispatcherPriority.Render, new Action(() =>
			{
				renderQueued = false;
				InvalidateVisual();
			}));
		}

		protected override Size MeasureOverride(Size constraint)
		{
			return new Size(
				double.IsInfinity(constraint.Width) ? 400 : constraint.Width,
				double.IsInfinity(constraint.Height) ? 300 : constraint.Height);
		}

		protected override Size ArrangeOverride(Size arrangeBounds)
		{
			return arrangeBounds;
		}

		protected override void OnRenderSizeChanged(SizeChangedInfo sizeInfo)
		{
			base.OnRenderSizeChanged(sizeInfo);
			UpdatePlotSize();
		}

		protected override void OnRender(DrawingContext dc)
		{
			var stopwatch = Stopwatch.StartNew();
			double scale = UpdatePlotSize();

			RenderOptions.SetEdgeMode(this, lowQualityRender ? EdgeMode.Aliased : EdgeMode.Unspecified);

			// The plot works in device pixels.
			dc.PushTransform(new ScaleTransform(1 / scale, 1 / scale));
			Plot.Render(dc, lowQualityRender);

			if (dragButton == MouseButton.Middle && dragMoved)
			{
				var selection = new Rect(dragStartPx, lastMousePx);
				if (Configuration.LockVerticalAxis)
					selection = new Rect(selection.Left, Plot.DataRect.Top, selection.Width, Plot.DataRect.Height);
				dc.DrawRectangle(new SolidColorBrush(Color.FromArgb(0x40, 0xFF, 0, 0)), new Pen(Brushes.Red, 1), selection);
			}

			if (showBenchmark)
			{
				var text = new FormattedText($"Rendered in {lastRenderTime.TotalMilliseconds:F1} ms", System.Globalization.CultureInfo.CurrentCulture,
					FlowDirection.LeftToRight, new Typeface("Segoe UI"), 12 * scale, Brushes.Black, scale);
				Rect data = Plot.DataRect;
				dc.DrawRectangle(Brushes.LightYellow, null, new Rect(data.Right - text.Width - 6, data.Bottom - text.Height - 4, text.Width + 4, text.Height + 2));
				dc.DrawText(text, new Point(data.Right - text.Width - 4, data.Bottom - text.Height - 3));
			}
			dc.Pop();

			lastRenderTime = stopwatch.Elapsed;
		}

		protected override void OnMouseDown(MouseButtonEventArgs e)
		{
			// Left unhandled, so the hosting view sees the mouse too.
			base.OnMouseDown(e);

			if (e.ClickCount == 2 && e.ChangedButton == MouseButton.Left && Configuration.DoubleClickBenchmark)
			{
				showBenchmark = !showBenchmark;
				Render();
				return;
			}

			if (dragButton.HasValue)
				return;

			dragButton = e.ChangedButton;
			dragStartPx = lastMousePx = ToPixels(e.GetPosition(this));
			dragStartLimits = Plot.GetAxisLimits();
			dragMoved = false;
			CaptureMouse();
		}

		protected override void OnMouseMove(MouseEventArgs e)
		{
			base.OnMouseMove(e);
			if (!dragButton.HasValue)
				return;

			Point position = ToPixels(e.GetPosition(this));
			if (!dragMoved && (Math.Abs(position.X - dragStartPx.X) > ClickTolerancePx || Math.Abs(position.Y - dragStartPx.Y) > ClickTolerancePx))
				dragMoved = true;
			if (!dragMoved)
				return;

			bool lockVertical = Configuration.LockVerticalAxis;
			double dx = position.X - dragStartPx.X;
			double dy = position.Y - dragStartPx.Y;
			switch (dragButton.Value)
			{
				case MouseButton.Left:
					// Pan from the limits at mouse down, so rounding does not add up.
					Plot.SetAxisLimits(dragStartLimits.XMin, dragStartLimits.XMax, dragStartLimits.YMin, dragStartLimits.YMax);
					Plot.PanPixels(dx, dy, lockVertical);
					break;

				case MouseButton.Right:
					// Dragging right or up zooms in, about the point where the drag began.
					Plot.SetAxisLimits(dragStartLimits.XMin, dragStartLimits.XMax, dragStartLimits.YMin, dragStartLimits.YMax);
					double centerX = Plot.GetCoordinateX(dragStartPx.X);
					double centerY = Plot.GetCoordinateY(dragStartPx.Y);
					Plot.Zoom(Math.Pow(DragZoomBase, dx), Math.Pow(DragZoomBase, -dy), centerX, centerY, lockVertical);
					break;
			}

			lastMousePx = position;
			Render();
		}

		protected override void OnMouseUp(MouseButtonEventArgs e)
		{
			base.OnMouseUp(e);
			if (dragButton != e.ChangedButton)
				return;

			Point position = ToPixels(e.GetPosition(this));
			bool moved = dragMoved;
			dragButton = null;
			dragMoved = false;
			ReleaseMouseCapture();

			if (e.ChangedButton == MouseButton.Middle)
			{
				if (moved && Math.Abs(position.X - dragStartPx.X) > ClickTolerancePx)
				{
					// Zoom to the dragged rectangle.
					double x1 = Plot.GetCoordinateX(dragStartPx.X), x2 = Plot.GetCoordinateX(position.X);
					Plot.SetAxisLimits(Math.Min(x1, x2), Math.Max(x1, x2));
					if (!Configuration.LockVerticalAxis && Math.Abs(position.Y - dragStartPx.Y) > ClickTolerancePx)
					{
						double y1 = Plot.GetCoordinateY(dragStartPx.Y), y2 = Plot.GetCoordinateY(position.Y);
						Plot.SetAxisLimits(yMin: Math.Min(y1, y2), yMax: Math.Max(y1, y2));
					}
				}
				else if (!moved)
				{
					Plot.AxisAuto(lockVertical: Configuration.LockVerticalAxis);
				}
			}
			else if (e.ChangedButton == MouseButton.Right && !moved)
			{
				RightClicked?.Invoke(this, EventArgs.Empty);
			}

			// The drag is over, so this render is in full quality.
			Render();
		}

		protected override void OnLostMouseCapture(MouseEventArgs e)
		{
			base.OnLostMouseCapture(e);
			if (dragButton.HasValue)
			{
				dragButton = null;
				dragMoved = false;
				Render();
			}
		}

		protected override void OnMouseWheel(MouseWheelEventArgs e)
		{
			base.OnMouseWheel(e);
			if (e.Delta == 0)
				return;

			Point position = ToPixels(e.GetPosition(this));
			double factor = Math.Pow(WheelZoomFactor, e.Delta / 120.0);
			Plot.Zoom(factor, factor, Plot.GetCoordinateX(position.X), Plot.GetCoordinateY(position.Y), Configuration.LockVerticalAxis);
			Render();
		}

		private double UpdatePlotSize()
		{
			double scale = VisualTreeHelper.GetDpi(this).DpiScaleX;
			if (!(scale > 0))
				scale = 1;
			Plot.Resize(ActualWidth * scale, ActualHeight * scale, scale);
			return scale;
		}

		private Point ToPixels(Point dip)
		{
			double scale = Plot.DpiScale;
			return new Point(dip.X * scale, dip.Y * scale);
		}
	}
}
