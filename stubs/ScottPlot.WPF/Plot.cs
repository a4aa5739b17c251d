// Stand-in for ScottPlot.Plot (ScottPlot 4): holds the signals, axis limits, frame and layout,
// maps data to pixels and draws everything with a WPF DrawingContext. Sizes are device pixels.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using ScottPlot.Plottable;

namespace ScottPlot
{
	public class Plot
	{
		/// <summary>
		/// Every signal uses this one colour here; ScottPlot gives each new plottable the next
		/// palette colour.
		/// </summary>
		private static readonly Color LineColor = Color.FromRgb(0x1F, 0x77, 0xB4);
		private static readonly Brush FigureBrush = Brushes.White;
		private static readonly Brush LabelBrush = Brushes.Black;
		private static readonly Pen GridPen = CreatePen(Color.FromArgb(0x40, 0, 0, 0), 1);
		private static readonly Pen TickPen = CreatePen(Colors.Black, 1);
		private const double TickLength = 4;
		private const double TickFontSize = 12;
		private const double MinPixelsPerYTick = 40;

		private readonly List<SignalPlot> signals = new List<SignalPlot>();
		private double? xMin, xMax, yMin, yMax;
		private CultureInfo culture = CultureInfo.CurrentCulture;

		private bool frameVisible = true;
		private Color frameColor = Colors.Black;
		private bool frameLeft = true, frameRight = true, frameBottom = true, frameTop = true;

		private double layoutLeft = 60, layoutRight = 10, layoutBottom = 30, layoutTop = 10, layoutPadding = 5;

		public Axis XAxis { get; } = new Axis();

		public Axis YAxis { get; } = new Axis();

		/// <summary>Figure size in device pixels, set by the control before drawing.</summary>
		internal double Width { get; private set; } = 800;

		internal double Height { get; private set; } = 600;

		internal double DpiScale { get; private set; } = 1;

		internal Rect DataRect
		{
			get
			{
				double left = layoutLeft + layoutPadding;
				double top = layoutTop + layoutPadding;
				double right = Math.Max(left + 1, Width - layoutRight - layoutPadding);
				double bottom = Math.Max(top + 1, Height - layoutBottom - layoutPadding);
				return new Rect(new Point(left, top), new Point(right, bottom));
			}
		}

		public AxisLimits GetAxisLimits(int xAxisIndex = 0, int yAxisIndex = 0)
		{
			// Only axis index 0 exists here; ScottPlot also has XAxis2 and YAxis2 at index 1.
			if (xAxisIndex != 0 || yAxisIndex != 0)
				throw new ArgumentOutOfRangeException(xAxisIndex != 0 ? nameof(xAxisIndex) : nameof(yAxisIndex), "Only the primary axes exist.");

			if (!xMin.HasValue || !xMax.HasValue || !yMin.HasValue || !yMax.HasValue)
				AxisAuto(onlyUnset: true);
			return new AxisLimits(xMin.Value, xMax.Value, yMin.Value, yMax.Value);
		}

		/// <summary>Removes every plottable; the axis limits stay.</summary>
		public void Clear()
		{
			signals.Clear();
		}

		public SignalPlot AddSignal(float[] ys, double sampleRate = 1)
		{
			if (ys == null)
				throw new ArgumentNullException(nameof(ys));
			if (!(sampleRate > 0) || double.IsInfinity(sampleRate))
				throw new ArgumentOutOfRangeException(nameof(sampleRate), sampleRate, "The sample rate must be positive.");

			var signal = new SignalPlot(ys, sampleRate);
			signals.Add(signal);
			return signal;
		}

		/// <summary>Number format of the default tick labels.</summary>
		public void SetCulture(CultureInfo culture)
		{
			this.culture = culture ?? throw new ArgumentNullException(nameof(culture));
		}

		/// <summary>Null leaves a limit as it is.</summary>
		public void SetAxisLimits(double? xMin = null, double? xMax = null, double? yMin = null, double? yMax = null)
		{
			if (xMin.HasValue) this.xMin = xMin;
			if (xMax.HasValue) this.xMax = xMax;
			if (yMin.HasValue) this.yMin = yMin;
			if (yMax.HasValue) this.yMax = yMax;
		}

		/// <summary>Sets the data-area frame; null leaves a setting as it is.</summary>
		public void Frame(bool? visible = null, System.Drawing.Color? color = null, bool? left = null, bool? right = null, bool? bottom = null, bool? top = null)
		{
			if (visible.HasValue) frameVisible = visible.Value;
			if (color.HasValue) frameColor = Color.FromArgb(color.Value.A, color.Value.R, color.Value.G, color.Value.B);
			if (left.HasValue) frameLeft = left.Value;
			if (right.HasValue) frameRight = right.Value;
			if (bottom.HasValue) frameBottom = bottom.Value;
			if (top.HasValue) frameTop = top.Value;
		}

		/// <summary>Pixel space kept around the data area for the axes; null leaves a side as it is.</summary>
		public void Layout(float? left = null, float? right = null, float? bottom = null, float? top = null, float? padding = null)
		{
			if (left.HasValue) layoutLeft = left.Value;
			if (right.HasValue) layoutRight = right.Value;
			if (bottom.HasValue) layoutBottom = bottom.Value;
			if (top.HasValue) layoutTop = top.Value;
			if (padding.HasValue) layoutPadding = padding.Value;
		}

		/// <summary>Horizontal pixel position (from the figure's left edge) of an X coordinate.</summary>
		public double GetPixelX(double x)
		{
			AxisLimits limits = GetAxisLimits();
			Rect data = DataRect;
			return data.Left + ((x - limits.XMin) / (limits.XMax - limits.XMin) * data.Width);
		}

		internal double GetPixelY(double y, AxisLimits limits, Rect data)
		{
			return data.Bottom - ((y - limits.YMin) / (limits.YMax - limits.YMin) * data.Height);
		}

		internal double GetCoordinateX(double pixelX)
		{
			AxisLimits limits = GetAxisLimits();
			Rect data = DataRect;
			return limits.XMin + ((pixelX - data.Left) / data.Width * (limits.XMax - limits.XMin));
		}

		internal double GetCoordinateY(double pixelY)
		{
			AxisLimits limits = GetAxisLimits();
			Rect data = DataRect;
			return limits.YMin + ((data.Bottom - pixelY) / data.Height * (limits.YMax - limits.YMin));
		}

		internal void Resize(double width, double height, double dpiScale)
		{
			Width = Math.Max(1, width);
			Height = Math.Max(1, height);
			DpiScale = dpiScale;
		}

		/// <summary>Moves the view by a pixel distance (positive dx shows data further left).</summary>
		internal void PanPixels(double dx, double dy, bool lockVertical)
		{
			AxisLimits limits = GetAxisLimits();
			Rect data = DataRect;
			double shiftX = dx / data.Width * (limits.XMax - limits.XMin);
			SetAxisLimits(limits.XMin - shiftX, limits.XMax - shiftX);
			if (!lockVertical)
			{
				double shiftY = dy / data.Height * (limits.YMax - limits.YMin);
				SetAxisLimits(yMin: limits.YMin + shiftY, yMax: limits.YMax + shiftY);
			}
		}

		/// <summary>Scales the view about a data point; a factor above 1 zooms in.</summary>
		internal void Zoom(double factorX, double factorY, double centerX, double centerY, bool lockVertical)
		{
			AxisLimits limits = GetAxisLimits();
			SetAxisLimits(centerX - ((centerX - limits.XMin) / factorX), centerX + ((limits.XMax - centerX) / factorX));
			if (!lockVertical)
				SetAxisLimits(yMin: centerY - ((centerY - limits.YMin) / factorY), yMax: centerY + ((limits.YMax - centerY) / factorY));
		}

		/// <summary>Fits the axes to the data (only the unset limits, when asked).</summary>
		internal void AxisAuto(bool onlyUnset = false, bool lockVertical = false)
		{
			double dataXMin = double.PositiveInfinity, dataXMax = double.NegativeInfinity;
			double dataYMin = double.PositiveInfinity, dataYMax = double.NegativeInfinity;
			foreach (SignalPlot signal in signals)
			{
				(int first, int last) = signal.RenderRange;
				if (last < first)
					continue;
				dataXMin = Math.Min(dataXMin, signal.GetX(first));
				dataXMax = Math.Max(dataXMax, signal.GetX(last));
				for (int i = first; i <= last; i++)
				{
					float y = signal.Ys[i];
					if (float.IsNaN(y) || float.IsInfinity(y))
						continue;
					if (y < dataYMin) dataYMin = y;
					if (y > dataYMax) dataYMax = y;
				}
			}

			// No data gives -10..10; a single value gets a range of one around it.
			if (double.IsInfinity(dataXMin)) { dataXMin = -10; dataXMax = 10; }
			else if (dataXMin == dataXMax) { dataXMin -= 0.5; dataXMax += 0.5; }
			if (double.IsInfinity(dataYMin)) { dataYMin = -10; dataYMax = 10; }
			else if (dataYMin == dataYMax) { dataYMin -= 0.5; dataYMax += 0.5; }
			else
			{
				// 10% margin above and below the data.
				double margin = (dataYMax - dataYMin) * 0.1;
				dataYMin -= margin;
				dataYMax += margin;
			}

			// X gets no margin here; ScottPlot's AxisAuto adds a 5% horizontal margin by default.
			if (!onlyUnset || !xMin.HasValue) xMin = dataXMin;
			if (!onlyUnset || !xMax.HasValue) xMax = dataXMax;
			if (!lockVertical || !yMin.HasValue)
			{
				if (!onlyUnset || !yMin.HasValue) yMin = dataYMin;
				if (!onlyUnset || !yMax.HasValue) yMax = dataYMax;
			}
		}

		/// <summary>Draws the figure in device pixels.</summary>
		internal void Render(DrawingContext dc, bool lowQuality)
		{
			AxisLimits limits = GetAxisLimits();
			Rect data = DataRect;

			dc.DrawRectangle(FigureBrush, null, new Rect(0, 0, Width, Height));

			if (YAxis.TicksVisible)
				DrawYTicks(dc, limits, data);
			if (XAxis.TicksVisible)
				DrawXTicks(dc, limits, data);

			dc.PushClip(new RectangleGeometry(data));
			foreach (SignalPlot signal in signals)
				DrawSignal(dc, signal, limits, data, lowQuality);
			dc.Pop();

			if (frameVisible)
			{
				Pen framePen = CreatePen(frameColor, 1);
				if (frameLeft) dc.DrawLine(framePen, new Point(data.Left, data.Top), new Point(data.Left, data.Bottom));
				if (frameRight) dc.DrawLine(framePen, new Point(data.Right, data.Top), new Point(data.Right, data.Bottom));
				if (frameBottom) dc.DrawLine(framePen, new Point(data.Left, data.Bottom), new Point(data.Right, data.Bottom));
				if (frameTop) dc.DrawLine(framePen, new Point(data.Left, data.Top), new Point(data.Right, data.Top));
			}
		}

		private void DrawYTicks(DrawingContext dc, AxisLimits limits, Rect data)
		{
			foreach (double tick in GetTicks(limits.YMin, limits.YMax, data.Height, out int decimals))
			{
				double y = GetPixelY(tick, limits, data);
				dc.DrawLine(GridPen, new Point(data.Left, y), new Point(data.Right, y));
				dc.DrawLine(TickPen, new Point(data.Left - TickLength, y), new Point(data.Left, y));

				FormattedText text = CreateText(FormatTick(YAxis, tick, decimals));
				dc.DrawText(text, new Point(data.Left - TickLength - 2 - text.Width, y - (text.Height / 2)));
			}
		}

		private void DrawXTicks(DrawingContext dc, AxisLimits limits, Rect data)
		{
			foreach (double tick in GetTicks(limits.XMin, limits.XMax, data.Width / 2, out int decimals))
			{
				double x = GetPixelX(tick);
				dc.DrawLine(GridPen, new Point(x, data.Top), new Point(x, data.Bottom));
				dc.DrawLine(TickPen, new Point(x, data.Bottom), new Point(x, data.Bottom + TickLength));

				FormattedText text = CreateText(FormatTick(XAxis, tick, decimals));
				dc.DrawText(text, new Point(x - (text.Width / 2), data.Bottom + TickLength + 1));
			}
		}

		private string FormatTick(Axis axis, double value, int decimals)
		{
			if (axis.LabelFormatter != null)
				return axis.LabelFormatter(value);
			return value.ToString("N" + decimals.ToString(CultureInfo.InvariantCulture), culture);
		}

		private FormattedText CreateText(string text)
		{
			return new FormattedText(text ?? string.Empty, culture, FlowDirection.LeftToRight, new Typeface("Segoe UI"), TickFontSize * DpiScale, LabelBrush, DpiScale);
		}

		/// <summary>Ticks at 1, 2 or 5 times a power of ten, about one per MinPixelsPerYTick.</summary>
		private static IEnumerable<double> GetTicks(double min, double max, double lengthPx, out int decimals)
		{
			decimals = 0;
			double range = max - min;
			if (!(range > 0) || double.IsInfinity(range) || !(lengthPx > 0))
				return Array.Empty<double>();

			double maxCount = Math.Max(2, Math.Floor(lengthPx / MinPixelsPerYTick));
			double rough = range / maxCount;
			double power = Math.Pow(10, Math.Floor(Math.Log10(rough)));
			double spacing = power;
			foreach (double step in new[] { 1.0, 2.0, 5.0, 10.0 })
			{
				spacing = step * power;
				if (spacing >= rough)
					break;
			}
			decimals = Math.Max(0, (int)-Math.Floor(Math.Log10(spacing)));

			// Counted by index, so a spacing below the precision of min cannot loop forever.
			var ticks = new List<double>();
			double firstIndex = Math.Ceiling(min / spacing);
			double lastIndex = Math.Floor(max / spacing);
			for (double i = firstIndex; i <= lastIndex && ticks.Count <= maxCount; i++)
				ticks.Add(Math.Round(i * spacing, Math.Min(15, decimals + 1)));
			return ticks;
		}

		private void DrawSignal(DrawingContext dc, SignalPlot signal, AxisLimits limits, Rect data, bool lowQuality)
		{
			(int first, int last) = signal.RenderRange;
			if (last < first)
				return;

			// Visible index range, one sample beyond each edge so lines reach the frame.
			double unitsPerPixel = (limits.XMax - limits.XMin) / data.Width;
			int from = Clamp((int)Math.Floor((limits.XMin - signal.OffsetX) * signal.SampleRate) - 1, first, last);
			int to = Clamp((int)Math.Ceiling((limits.XMax - signal.OffsetX) * signal.SampleRate) + 1, first, last);
			if (to < from)
				return;

			double samplesPerPixel = 1 / (unitsPerPixel * signal.SampleRate);
			if (samplesPerPixel <= 1)
				DrawSignalLines(dc, signal, from, to, limits, data, unitsPerPixel);
			else
				DrawSignalColumns(dc, signal, from, to, limits, data, unitsPerPixel, lowQuality);
		}

		/// <summary>Sparse data: one line through every sample.</summary>
		private void DrawSignalLines(DrawingContext dc, SignalPlot signal, int from, int to, AxisLimits limits, Rect data, double unitsPerPixel)
		{
			var geometry = new StreamGeometry();
			using (StreamGeometryContext ctx = geometry.Open())
			{
				bool inFigure = false;
				for (int i = from; i <= to; i++)
				{
					float y = signal.Ys[i];
					if (float.IsNaN(y) || float.IsInfinity(y))
					{
						inFigure = false;
						continue;
					}
					var point = new Point(data.Left + ((signal.GetX(i) - limits.XMin) / unitsPerPixel), GetPixelY(y, limits, data));
					if (!inFigure)
					{
						ctx.BeginFigure(point, false, false);
						inFigure = true;
					}
					else
					{
						ctx.LineTo(point, true, false);
					}
				}
			}
			geometry.Freeze();
			dc.DrawGeometry(null, CreatePen(LineColor, DpiScale), geometry);
		}

		/// <summary>
		/// Dense data: per pixel column the span from the lowest to the highest sample (joined to
		/// the previous column), shaded by sample density when DensityColors are given.
		/// </summary>
		private void DrawSignalColumns(DrawingContext dc, SignalPlot signal, int from, int to, AxisLimits limits, Rect data, double unitsPerPixel, bool lowQuality)
		{
			int columns = (int)Math.Ceiling(data.Width);
			int rows = (int)Math.Ceiling(data.Height);
			var min = new int[columns];
			var max = new int[columns];
			for (int c = 0; c < columns; c++) { min[c] = int.MaxValue; max[c] = int.MinValue; }

			// Low quality only drops the shading here; ScottPlot also renders without
			// anti-aliasing then.
			bool shade = !lowQuality && signal.DensityColors != null && signal.DensityColors.Length > 0;
			int[] counts = shade ? new int[columns * rows] : null;

			int previousRow = -1;
			int previousColumn = -1;
			for (int i = from; i <= to; i++)
			{
				float y = signal.Ys[i];
				if (float.IsNaN(y) || float.IsInfinity(y))
				{
					previousRow = -1;
					continue;
				}

				int column = (int)Math.Floor((signal.GetX(i) - limits.XMin) / unitsPerPixel);
				if (column < 0 || column >= columns)
				{
					previousRow = -1;
					continue;
				}
				int row = Clamp((int)Math.Floor(GetPixelY(y, limits, data) - data.Top), 0, rows - 1);

				if (row < min[column]) min[column] = row;
				if (row > max[column]) max[column] = row;
				// Join with the last sample of the previous column, so the trace has no gaps.
				if (previousRow >= 0 && previousColumn == column - 1)
				{
					if (previousRow < min[column]) min[column] = previousRow;
					if (previousRow > max[column]) max[column] = previousRow;
				}
				if (counts != null)
					counts[(row * columns) + column]++;

				previousRow = row;
				previousColumn = column;
			}

			if (counts == null)
			{
				var geometry = new StreamGeometry();
				using (StreamGeometryContext ctx = geometry.Open())
				{
					for (int c = 0; c < columns; c++)
					{
						if (min[c] > max[c])
							continue;
						double x = data.Left + c + 0.5;
						ctx.BeginFigure(new Point(x, data.Top + min[c]), false, false);
						ctx.LineTo(new Point(x, data.Top + max[c] + 1), true, false);
					}
				}
				geometry.Freeze();
				dc.DrawGeometry(null, CreatePen(LineColor, 1), geometry);
				return;
			}

			int maxCount = 1;
			foreach (int count in counts)
				if (count > maxCount) maxCount = count;

			System.Drawing.Color[] colors = signal.DensityColors;
			var pixels = new int[columns * rows];
			for (int c = 0; c < columns; c++)
			{
				for (int r = min[c]; r <= max[c]; r++)
				{
					// Pixels crossed only by the joining line count as one sample.
					int count = Math.Max(1, counts[(r * columns) + c]);
					int index = Math.Min(colors.Length - 1, (int)((double)(count - 1) / maxCount * colors.Length));
					System.Drawing.Color color = colors[index];
					pixels[(r * columns) + c] = (color.A << 24) | (color.R * color.A / 255 << 16) | (color.G * color.A / 255 << 8) | (color.B * color.A / 255);
				}
			}

			BitmapSource bitmap = BitmapSource.Create(columns, rows, 96, 96, PixelFormats.Pbgra32, null, pixels, columns * 4);
			bitmap.Freeze();
			dc.DrawImage(bitmap, new Rect(data.Left, data.Top, columns, rows));
		}

		private static int Clamp(int value, int min, int max)
		{
			return value < min ? min : (value > max ? max : value);
		}

		private static Pen CreatePen(Color color, double thickness)
		{
			var pen = new Pen(new SolidColorBrush(color), thickness);
			pen.Freeze();
			return pen;
		}
	}
}
