/*
 * Draws a square compass plot: a circle, horizontal and vertical axes with five labeled ticks
 * each, and the view model's point sequence as connected red segments that fade toward the older
 * end. The view follows its DataContext, subscribing to the current CompassViewModel's
 * PropertyChanged and invalidating itself when the points or the selected range change. OnRender
 * then reads that model and draws everything from scratch. Brushes and pens are built and frozen
 * once in the static constructor, one pen per alpha value, so rendering only picks from them by
 * index.
 */
using Mechanical3.MVVM;
using static CalvoRa.Model.Server.Algorithm;
using CalvoRa.ViewModels;
using System;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Effects;
using Zennorio.Translation2;

namespace CalvoRa.Views
{
	using System.Collections.Generic;

	using Point = System.Windows.Point;

	internal class CompassView : FrameworkElement
	{
		/// <summary>
		/// The paddings leave room for labels: 63 px horizontally and 32 px vertically. The
		/// horizontal pair therefore sets the circle size.
		/// </summary>
		private const double EdgePaddingLeftPx = 40;
		private const double EdgePaddingTopPx = 12;
		private const double EdgePaddingRightPx = 23;
		private const double EdgePaddingBottomPx = 20;

		/// <summary>
		/// DrawAxis fixes zero at index 2 and steps by half the range, so its tick values only
		/// match a count of five.
		/// </summary>
		private const int NumAxisLabels = 5;
		private const double LabelAxisSpacingPx = 3;
		private const double LabelFontSizeEm = 10;
		private static readonly Typeface font = new Typeface("Arial");

		private const double TickMarkLengthPx = 8;

		private static readonly Brush BlackBrush = new SolidColorBrush(Colors.Black);
		private static readonly Pen BlackPen = new Pen(BlackBrush, 1);

		/// <summary>
		/// Index i holds red with alpha i, from 0 to 255. DrawPoints picks an index from a
		/// segment's age.
		/// </summary>
		private static readonly Brush[] PointBrushes = new Brush[256];
		private static readonly Pen[] PointPens = new Pen[256];

		static CompassView()
		{
			for (int i = 0; i <= 255; ++i)
			{
				Color color = Color.FromArgb((byte)i, 255, 0, 0);  // ARGB Red
				PointBrushes[i] = new SolidColorBrush(color);
				PointPens[i] = new Pen(PointBrushes[i], 1);
			}

			// Frozen objects cannot be changed afterwards and can be shared by every instance and
			// thread.
			BlackBrush.Freeze();
			BlackPen.Freeze();

			for (int i = 0; i <= 255; ++i) {
				PointBrushes[i].Freeze();
				PointPens[i].Freeze();
			}
		}

		/// <summary>
		/// Holds the screen positions from the latest DrawPoints call. The list is cleared and
		/// refilled on each render.
		/// </summary>
		private readonly List<Point> pointsPx = new List<Point>();
		private CalvoRa.ViewModels.CompassViewModel? _currentVM;

		public CompassView()
		{
			DataContextChanged += OnDataContextChanged;
		}

		private void Redraw()
		{
			this.InvalidateVisual();
		}

		private CalvoRa.ViewModels.CompassViewModel? CurrentVM
		{
			// CompareExchange with null for both values never changes the field and returns its
			// current value. This gives an atomic read to match the atomic write.
			get => System.Threading.Interlocked.CompareExchange(ref _currentVM, null, null);
			set => System.Threading.Interlocked.Exchange(ref _currentVM, value);
		}

		private void OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
		{
			var oldVM = CurrentVM;
			if (oldVM != null)
			{
				// Detaching the old model first stops it from triggering redraws of this view
				// after it is replaced.
				oldVM.PropertyChanged -= VM_PropertyChanged;
			}

			// A DataContext that is not a CompassViewModel leaves CurrentVM null, so OnRender
			// draws nothing.
			var newVM = DataContext as CalvoRa.ViewModels.CompassViewModel;
			CurrentVM = newVM;
			if (newVM != null)
			{
				newVM.PropertyChanged += VM_PropertyChanged;
			}

			Redraw();
		}

		private void VM_PropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
		{
			// Only these two property names trigger a redraw. A change to AxisFormat or
			// SelectedRangeMaxLength alone does not.
			if (string.Equals(e.PropertyName, "Points", StringComparison.Ordinal) == true ||
				string.Equals(e.PropertyName, "SelectedRangeMax", StringComparison.Ordinal) == true)
			{
				Redraw();
			}
		}

		protected override Size MeasureOverride(Size availableSize)
		{
			// Takes the smaller available side, so 400 x 300 is measured as 300 x 300.
			double n = Math.Min(availableSize.Width, availableSize.Height);

			// Compass should be square
			return new Size(n, n);
		}

		protected override void OnRender(DrawingContext drawingContext)
		{
			base.OnRender(drawingContext);

			var vm = CurrentVM;
			if (vm == null)
			{
				return;
			}

			// Compensate pixel resolution for Windows >= 10 desktops this way to get the same size as on Windows 7
			double pixelsPerDip = VisualTreeHelper.GetDpi(this).PixelsPerDip;

			// Size, offset and location of the circle
			double n = Math.Min(ActualWidth, ActualHeight);

			// For n = 300 this gives min(237, 268) = 237, a radius of 118.5, axisOrigin (40, 249)
			// and circleCenter (158.5, 130.5). The axes run along the bottom and left of the
			// circle's bounding square.
			double diameter = Math.Min(n - EdgePaddingLeftPx - EdgePaddingRightPx, n - EdgePaddingTopPx - EdgePaddingBottomPx);
			double radius = diameter / 2;

			// HINT: Y descreases from bottom to top
			Point axisOrigin = new Point(EdgePaddingLeftPx, EdgePaddingTopPx + diameter);
			Point circleCenter = new Point(axisOrigin.X + radius, axisOrigin.Y - radius);

			drawingContext.DrawEllipse(null, BlackPen, circleCenter, radius, radius);  // Black

			// Axis: Horizontal and vertical
			DrawAxis(drawingContext, pixelsPerDip, diameter, vm.SelectedRangeMax, axisOrigin, vm, /* Horizontal */ true);
			DrawAxis(drawingContext, pixelsPerDip, diameter, vm.SelectedRangeMax, axisOrigin, vm, /* Horizontal */ false);


			// Plot the points
			DrawPoints(drawingContext, vm, radius, circleCenter);


            // Point: Center
            drawingContext.DrawEllipse(BlackBrush, null, circleCenter, 2, 2);  // Black
		}

		/// <summary>
		/// Snaps axis and tick endpoints to whole pixels so the 1-pixel lines fall on pixel
		/// positions.
		/// </summary>
		private static Point Round(Point pt)
		{
			return new Point(
				Math.Round(pt.X),
				Math.Round(pt.Y)
			);
		}

		private static void DrawAxis(DrawingContext drawingContext, double pixelsPerDip, double diameter, double selectedRangeMax, Point axisOrigin, CalvoRa.ViewModels.CompassViewModel vm, bool isHorizontal)
		{
			// Line
			Point pxEnd = new Point(
				axisOrigin.X + (isHorizontal ? diameter : 0),
				axisOrigin.Y - (isHorizontal ? 0 : diameter)
			);
			// The horizontal axis runs right from the origin along the bottom, and the vertical
			// one runs up along the left edge. Each is one diameter long.
			drawingContext.DrawLine(BlackPen, Round(axisOrigin), Round(pxEnd));

			// End text (X/Y)
			var endText = GetAxisEndText(vm, isHorizontal);

			FormattedText ft = new FormattedText(endText, Translation.Current.Language, FlowDirection.LeftToRight, font, LabelFontSizeEm, BlackBrush, pixelsPerDip);
			Point ptEndText;
			// The horizontal end label sits right of the axis end, centred vertically. The
			// vertical one sits above the end, centred horizontally.
			if (isHorizontal)
			{
				ptEndText = new Point(
					pxEnd.X + LabelAxisSpacingPx,
					pxEnd.Y - ft.Height / 2
				);
			}
			else
			{
				ptEndText = new Point(
					pxEnd.X - ft.Width / 2,
					pxEnd.Y - LabelAxisSpacingPx - ft.Height
				);
			}
			drawingContext.DrawText(ft, ptEndText);

			//  Ticks and labels
			Point vec = new Point(
				isHorizontal ? (diameter / 4) : 0,
				isHorizontal ? 0 : -(diameter / 4)
			);

			// Four steps of a quarter diameter place five ticks from the origin to the axis end.
			// The vertical step is negative because screen Y grows downward.
			Point[] ptTickPx = new Point[NumAxisLabels];
			ptTickPx[0] = axisOrigin;
			for (int tick = 1; tick < NumAxisLabels; ++tick)
			{
				var prevPt = ptTickPx[tick - 1];
				ptTickPx[tick] = new Point(
					prevPt.X + vec.X,
					prevPt.Y + vec.Y
				);
			}

			double?[] valueForTick = new double?[NumAxisLabels];
			valueForTick[0] = -selectedRangeMax;
			valueForTick[2] = 0;  // Center value is always 0
			valueForTick[NumAxisLabels - 1] = selectedRangeMax;

			// With a range of 2 the preset values are -2, unset, 0, unset, 2. Adding half the
			// range fills them to -2, -1, 0, 1, 2. Index 2 is preset, so the fill only touches
			// indexes 1 and 3.
			double lowerHalfAxisRange = selectedRangeMax / 2;
			for (int tick = 1; tick < valueForTick.Length; ++tick)
			{
				if (valueForTick[tick] == null)
				{
					valueForTick[tick] = valueForTick[tick - 1] + lowerHalfAxisRange;  // Lerp
				}
			}

			for (int tick = 0; tick < NumAxisLabels; ++tick)
			{
				var tickPt = ptTickPx[tick];

				// Draw the tick marks
				Point a, b;
				if (isHorizontal)
				{
					b = new Point(
						tickPt.X,
						tickPt.Y - TickMarkLengthPx / 2
					);
					a = new Point(
						tickPt.X,
						tickPt.Y + TickMarkLengthPx / 2
					);
				}
				else
				{
					a = new Point(
						tickPt.X - TickMarkLengthPx / 2,
						tickPt.Y
					);
					b = new Point(
						tickPt.X + TickMarkLengthPx / 2,
						tickPt.Y
					);
				}
				drawingContext.DrawLine(BlackPen, Round(a), Round(b));

				// Draw the tick numbers
				string labelText = valueForTick[tick]!.Value.ToString("0.###", Translation.Current.NumberCulture);
				ft = new FormattedText(labelText, Translation.Current.NumberCulture, FlowDirection.LeftToRight, font, LabelFontSizeEm, BlackBrush, pixelsPerDip);
				Point ptLabel;
				// Horizontal labels are centred under the tick's lower end. Vertical ones are
				// right-aligned to the left of the tick and centred on it.
				if (isHorizontal)
				{
					ptLabel = new Point(
						a.X - ft.Width / 2,
						a.Y + LabelAxisSpacingPx
					);
				}
				else
				{
					ptLabel = new Point(
						a.X - LabelAxisSpacingPx - ft.Width,
						a.Y - ft.Height / 2
					);
				}
				drawingContext.DrawText(ft, ptLabel);
			}
		}

		private static string GetAxisEndText(CalvoRa.ViewModels.CompassViewModel vm, bool isHorizontal)
		{
			// FI swaps the labels, so the horizontal axis reads Y and the vertical one X. Any
			// other format throws during rendering.
			switch (vm.AxisFormat)
			{
				case PlotDataSources.InclinometerAxisFormat.Meas:
					return isHorizontal ? "X (°)" : "Y (°)";

				case PlotDataSources.InclinometerAxisFormat.FI:
					return isHorizontal ? "Y (°)" : "X (°)";

				default:
					throw new ArgumentException($"Unknown axis format: {vm.AxisFormat}!");
			}
		}

		private static readonly double A = (System.Math.Sqrt(5) - 1) / 2;

		/// <summary>
		/// A point whose coordinate equals SelectedRangeMaxLength lands on the circle. Positive Y
		/// plots above the centre, so its screen offset is subtracted because screen Y grows downward.
		/// </summary>
		private void DrawPoints(DrawingContext drawingContext, CalvoRa.ViewModels.CompassViewModel vm, double radius, Point circleCenter)
		{
			pointsPx.Clear();
			foreach (var pt in vm.Points)
			{
				pointsPx.Add(new Point(
					circleCenter.X + (pt.X * radius / vm.SelectedRangeMaxLength),
					circleCenter.Y - (pt.Y * radius / vm.SelectedRangeMaxLength)));
			}
			// Lines join consecutive points, so fewer than two points draw nothing. Segment i ends
			// at point i.
			for (int i = 1; i < pointsPx.Count; ++i)
			{
				var startPt = pointsPx[i - 1];
				var endPt = pointsPx[i];
				// Fade out points over time
				int intensity = GetPointIntensity_F(i);
				drawingContext.DrawLine(PointPens[intensity], startPt, endPt);
			}
			// [local function] Fades out points over time
			int GetPointIntensity_F(int index)
			{
				// Counts back from the newest point. With 10 points, the newest segment (index 9)
				// gets F = 1 and alpha 255, while index 1 gets F of about 0.087 and alpha 15. The
				// cube makes the fade steep, and the +15 keeps the oldest segments faintly
				// visible.
				int i = pointsPx.Count - 1 - index;
				double j = F(i, pointsPx.Count, 1);
				int k = (int)Math.Round(j * j * j * 240);
				return Math.Max(0, Math.Min(255, k + 15));
			}
		}

		/// <summary>
		/// With A as defined above, 1/A equals A + 1. So F(0) = StartY and F(EndX) = 0, with F
		/// falling smoothly between them. DrawPoints uses StartY = 1.
		/// </summary>
		private static double F(double x, double EndX, double StartY)
		{
			double k = 1 / EndX * x + A;  // Just a formula to convert a point index/position to a float between 0 and 1
			return (1 / k - A) * StartY;
		}
	}
}
