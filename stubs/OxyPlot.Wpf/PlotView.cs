// Stand-in for OxyPlot.Wpf.PlotView: a control that draws the OxyPlot.Core model bound to Model.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace OxyPlot.Wpf
{
	public class PlotView : Control
	{
		public static readonly DependencyProperty ModelProperty = DependencyProperty.Register(
			nameof(Model), typeof(PlotModel), typeof(PlotView), new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.AffectsRender));

		public PlotView()
		{
			// The view draws the model itself; no theme template is applied.
			OverridesDefaultStyle = true;
			SnapsToDevicePixels = true;
		}

		public PlotModel Model
		{
			get { return (PlotModel)GetValue(ModelProperty); }
			set { SetValue(ModelProperty, value); }
		}

		protected override Size MeasureOverride(Size constraint)
		{
			// Takes the space it is given; with none, a default chart size.
			return new Size(double.IsInfinity(constraint.Width) ? 400 : constraint.Width, double.IsInfinity(constraint.Height) ? 300 : constraint.Height);
		}

		protected override void OnRenderSizeChanged(SizeChangedInfo sizeInfo)
		{
			base.OnRenderSizeChanged(sizeInfo);
			InvalidateVisual();
		}

		protected override void OnRender(DrawingContext drawingContext)
		{
			base.OnRender(drawingContext);

			var model = (IPlotModel)Model;
			if (model == null || ActualWidth <= 0 || ActualHeight <= 0)
				return;

			drawingContext.PushClip(new RectangleGeometry(new Rect(0, 0, ActualWidth, ActualHeight)));
			drawingContext.DrawRectangle(Brushes.White, null, new Rect(0, 0, ActualWidth, ActualHeight));
			lock (Model.SyncRoot)
			{
				var rc = new DrawingContextRenderContext(drawingContext, this);
				model.Update(true);
				model.Render(rc, ActualWidth, ActualHeight);
				rc.ResetClip();
			}
			drawingContext.Pop();
		}
	}
}
