// Stand-in for MahApps.Metro.Controls.TransitioningContentControl: a ContentControl that animates
// a content change. The old content is kept as a bitmap snapshot that slides out while the new
// content slides in.
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;

namespace MahApps.Metro.Controls
{
	public class TransitioningContentControl : ContentControl
	{
		public static readonly DependencyProperty TransitionProperty = DependencyProperty.Register(
			nameof(Transition), typeof(TransitionType), typeof(TransitioningContentControl), new FrameworkPropertyMetadata(TransitionType.Default));

		private const string PreviousPartName = "PART_PreviousContent";
		private const string CurrentPartName = "PART_CurrentContent";
		private static readonly Duration TransitionDuration = new Duration(TimeSpan.FromMilliseconds(300));
		private static readonly ControlTemplate TransitionTemplate = CreateTemplate();

		private Image previousPart;
		private ContentPresenter currentPart;

		public TransitioningContentControl()
		{
			Template = TransitionTemplate;
			ClipToBounds = true;
		}

		public TransitionType Transition
		{
			get { return (TransitionType)GetValue(TransitionProperty); }
			set { SetValue(TransitionProperty, value); }
		}

		public override void OnApplyTemplate()
		{
			base.OnApplyTemplate();
			previousPart = GetTemplateChild(PreviousPartName) as Image;
			currentPart = GetTemplateChild(CurrentPartName) as ContentPresenter;

			// Template values are frozen, so each instance gets its own animatable transforms.
			if (previousPart != null)
				previousPart.RenderTransform = new TranslateTransform();
			if (currentPart != null)
				currentPart.RenderTransform = new TranslateTransform();
		}

		protected override void OnContentChanged(object oldContent, object newContent)
		{
			// The presenter still shows the old content here; it is replaced on the next layout pass.
			ImageSource snapshot = Transition == TransitionType.Default || oldContent == null ? null : TakeSnapshot();

			base.OnContentChanged(oldContent, newContent);

			if (previousPart == null || currentPart == null)
				return;

			var previousSlide = (TranslateTransform)previousPart.RenderTransform;
			var currentSlide = (TranslateTransform)currentPart.RenderTransform;
			previousSlide.BeginAnimation(TranslateTransform.XProperty, null);
			currentSlide.BeginAnimation(TranslateTransform.XProperty, null);

			if (snapshot == null)
			{
				previousPart.Source = null;
				previousPart.Visibility = Visibility.Collapsed;
				return;
			}

			double width = ActualWidth;
			double direction = Transition == TransitionType.LeftReplace ? -1 : 1;
			var ease = new CubicEase { EasingMode = EasingMode.EaseOut };

			previousPart.Source = snapshot;
			previousPart.Visibility = Visibility.Visible;

			var outAnimation = new DoubleAnimation(0, direction * width, TransitionDuration) { EasingFunction = ease };
			outAnimation.Completed += (s, e) =>
			{
				if (previousPart.Source == snapshot)
				{
					previousPart.Source = null;
					previousPart.Visibility = Visibility.Collapsed;
				}
			};
			var inAnimation = new DoubleAnimation(-direction * width, 0, TransitionDuration) { EasingFunction = ease };

			previousSlide.BeginAnimation(TranslateTransform.XProperty, outAnimation);
			currentSlide.BeginAnimation(TranslateTransform.XProperty, inAnimation);
		}

		private ImageSource TakeSnapshot()
		{
			if (currentPart == null || !IsLoaded || currentPart.ActualWidth < 1 || currentPart.ActualHeight < 1)
				return null;

			var source = PresentationSource.FromVisual(this);
			Matrix toDevice = source?.CompositionTarget?.TransformToDevice ?? Matrix.Identity;
			int pixelWidth = (int)Math.Ceiling(currentPart.ActualWidth * toDevice.M11);
			int pixelHeight = (int)Math.Ceiling(currentPart.ActualHeight * toDevice.M22);

			// Drawn through a VisualBrush, so the presenter's own offset does not shift the image.
			var visual = new DrawingVisual();
			using (DrawingContext dc = visual.RenderOpen())
				dc.DrawRectangle(new VisualBrush(currentPart), null, new Rect(0, 0, currentPart.ActualWidth, currentPart.ActualHeight));

			var bitmap = new RenderTargetBitmap(pixelWidth, pixelHeight, 96 * toDevice.M11, 96 * toDevice.M22, PixelFormats.Pbgra32);
			bitmap.Render(visual);
			bitmap.Freeze();
			return bitmap;
		}

		private static ControlTemplate CreateTemplate()
		{
			var grid = new FrameworkElementFactory(typeof(Grid));
			grid.SetValue(Panel.BackgroundProperty, new TemplateBindingExtension(BackgroundProperty));

			var previous = new FrameworkElementFactory(typeof(Image), PreviousPartName);
			previous.SetValue(Image.StretchProperty, Stretch.Fill);
			previous.SetValue(UIElement.IsHitTestVisibleProperty, false);
			previous.SetValue(UIElement.VisibilityProperty, Visibility.Collapsed);
			grid.AppendChild(previous);

			var current = new FrameworkElementFactory(typeof(ContentPresenter), CurrentPartName);
			current.SetValue(ContentPresenter.ContentProperty, new TemplateBindingExtension(ContentProperty));
			current.SetValue(ContentPresenter.ContentTemplateProperty, new TemplateBindingExtension(ContentTemplateProperty));
			grid.AppendChild(current);

			var template = new ControlTemplate(typeof(TransitioningContentControl)) { VisualTree = grid };
			template.Seal();
			return template;
		}
	}
}
