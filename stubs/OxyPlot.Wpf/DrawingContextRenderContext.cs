// Stand-in for the OxyPlot.Wpf render context: draws OxyPlot.Core primitives on a WPF DrawingContext.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Windows;
using System.Windows.Media;

namespace OxyPlot.Wpf
{
	internal class DrawingContextRenderContext : RenderContextBase
	{
		private readonly DrawingContext dc;
		private readonly double pixelsPerDip;
		private bool clipPushed;

		public DrawingContextRenderContext(DrawingContext dc, Visual visual)
		{
			this.dc = dc;
			this.pixelsPerDip = VisualTreeHelper.GetDpi(visual).PixelsPerDip;
			RendersToScreen = true;
		}

		private static Brush ToBrush(OxyColor color)
		{
			if (color.IsInvisible())
				return null;
			var brush = new SolidColorBrush(Color.FromArgb(color.A, color.R, color.G, color.B));
			brush.Freeze();
			return brush;
		}

		private static Pen ToPen(OxyColor color, double thickness, double[] dashArray, OxyPlot.LineJoin lineJoin)
		{
			if (color.IsInvisible() || thickness <= 0)
				return null;
			var pen = new Pen(ToBrush(color), thickness);
			if (dashArray != null && dashArray.Length > 0)
				pen.DashStyle = new DashStyle(ScaleDashes(dashArray, thickness), 0);
			switch (lineJoin)
			{
				case OxyPlot.LineJoin.Round: pen.LineJoin = PenLineJoin.Round; break;
				case OxyPlot.LineJoin.Bevel: pen.LineJoin = PenLineJoin.Bevel; break;
				default: pen.LineJoin = PenLineJoin.Miter; break;
			}
			pen.Freeze();
			return pen;
		}

		/// <summary>
		/// OxyPlot dash lengths are in device units; WPF dash lengths are multiples of the pen width.
		/// </summary>
		private static double[] ScaleDashes(double[] dashArray, double thickness)
		{
			var scaled = new double[dashArray.Length];
			for (int i = 0; i < dashArray.Length; i++)
				scaled[i] = dashArray[i] / thickness;
			return scaled;
		}

		private static Geometry ToGeometry(IList<ScreenPoint> points, bool closed)
		{
			var geometry = new StreamGeometry();
			using (var ctx = geometry.Open())
			{
				ctx.BeginFigure(new Point(points[0].X, points[0].Y), closed, closed);
				for (int i = 1; i < points.Count; i++)
					ctx.LineTo(new Point(points[i].X, points[i].Y), true, false);
			}
			geometry.Freeze();
			return geometry;
		}

		/// <summary>
		/// The aliased flag is ignored here; OxyPlot's WPF render contexts turn off anti-aliasing
		/// for it.
		/// </summary>
		public override void DrawLine(IList<ScreenPoint> points, OxyColor stroke, double thickness, double[] dashArray, OxyPlot.LineJoin lineJoin, bool aliased)
		{
			var pen = ToPen(stroke, thickness, dashArray, lineJoin);
			if (pen == null || points == null || points.Count < 2)
				return;
			dc.DrawGeometry(null, pen, ToGeometry(points, false));
		}

		/// <summary>
		/// The aliased flag is ignored here too.
		/// </summary>
		public override void DrawPolygon(IList<ScreenPoint> points, OxyColor fill, OxyColor stroke, double thickness, double[] dashArray, OxyPlot.LineJoin lineJoin, bool aliased)
		{
			if (points == null || points.Count < 2)
				return;
			dc.DrawGeometry(ToBrush(fill), ToPen(stroke, thickness, dashArray, lineJoin), ToGeometry(points, true));
		}

		public override void DrawEllipse(OxyRect rect, OxyColor fill, OxyColor stroke, double thickness)
		{
			var center = new Point(rect.Left + (rect.Width / 2), rect.Top + (rect.Height / 2));
			dc.DrawEllipse(ToBrush(fill), ToPen(stroke, thickness, null, OxyPlot.LineJoin.Miter), center, rect.Width / 2, rect.Height / 2);
		}

		public override void DrawRectangle(OxyRect rect, OxyColor fill, OxyColor stroke, double thickness)
		{
			dc.DrawRectangle(ToBrush(fill), ToPen(stroke, thickness, null, OxyPlot.LineJoin.Miter), new Rect(rect.Left, rect.Top, rect.Width, rect.Height));
		}

		private FormattedText CreateText(string text, string fontFamily, double fontSize, double fontWeight, Brush brush)
		{
			var typeface = new Typeface(
				new FontFamily(string.IsNullOrEmpty(fontFamily) ? "Segoe UI" : fontFamily),
				FontStyles.Normal,
				FontWeight.FromOpenTypeWeight(Math.Max(1, Math.Min(999, (int)fontWeight))),
				FontStretches.Normal);
			return new FormattedText(text ?? string.Empty, CultureInfo.CurrentCulture, FlowDirection.LeftToRight, typeface, fontSize > 0 ? fontSize : 12, brush ?? Brushes.Black, pixelsPerDip);
		}

		public override void DrawText(ScreenPoint p, string text, OxyColor fill, string fontFamily, double fontSize, double fontWeight, double rotation, OxyPlot.HorizontalAlignment halign, OxyPlot.VerticalAlignment valign, OxySize? maxSize)
		{
			if (string.IsNullOrEmpty(text))
				return;

			var formatted = CreateText(text, fontFamily, fontSize, fontWeight, ToBrush(fill));
			if (maxSize.HasValue)
			{
				formatted.MaxTextWidth = Math.Max(1, maxSize.Value.Width);
				formatted.MaxTextHeight = Math.Max(1, maxSize.Value.Height);
				formatted.Trimming = TextTrimming.CharacterEllipsis;
			}

			// The anchor point is the aligned corner or middle of the text box, before rotation.
			double dx = halign == OxyPlot.HorizontalAlignment.Center ? -formatted.Width / 2 : halign == OxyPlot.HorizontalAlignment.Right ? -formatted.Width : 0;
			double dy = valign == OxyPlot.VerticalAlignment.Middle ? -formatted.Height / 2 : valign == OxyPlot.VerticalAlignment.Bottom ? -formatted.Height : 0;

			dc.PushTransform(new TranslateTransform(p.X, p.Y));
			if (rotation != 0)
				dc.PushTransform(new RotateTransform(rotation));
			dc.DrawText(formatted, new Point(dx, dy));
			if (rotation != 0)
				dc.Pop();
			dc.Pop();
		}

		public override OxySize MeasureText(string text, string fontFamily, double fontSize, double fontWeight)
		{
			if (string.IsNullOrEmpty(text))
				return OxySize.Empty;
			var formatted = CreateText(text, fontFamily, fontSize, fontWeight, null);
			return new OxySize(formatted.Width, formatted.Height);
		}

		public override bool SetClip(OxyRect clippingRect)
		{
			ResetClip();
			dc.PushClip(new RectangleGeometry(new Rect(clippingRect.Left, clippingRect.Top, clippingRect.Width, clippingRect.Height)));
			clipPushed = true;
			return true;
		}

		public override void ResetClip()
		{
			if (clipPushed)
			{
				dc.Pop();
				clipPushed = false;
			}
		}
	}
}
