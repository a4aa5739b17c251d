// Stand-in for MahApps.Metro.Controls.Flyout: a panel that slides in from the left edge while IsOpen.
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace MahApps.Metro.Controls
{
	public class Flyout : ContentControl
	{
		public static readonly DependencyProperty IsOpenProperty = DependencyProperty.Register(
			nameof(IsOpen), typeof(bool), typeof(Flyout),
			new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, OnIsOpenChanged));

		private static readonly Duration SlideDuration = new Duration(TimeSpan.FromMilliseconds(250));

		private static readonly ControlTemplate FlyoutTemplate = CreateTemplate();

		private readonly TranslateTransform slide = new TranslateTransform();

		public Flyout()
		{
			HorizontalAlignment = HorizontalAlignment.Left;
			VerticalAlignment = VerticalAlignment.Stretch;
			Visibility = Visibility.Collapsed;
			RenderTransform = slide;
			SetResourceReference(BackgroundProperty, SystemColors.WindowBrushKey);
			SetResourceReference(ForegroundProperty, SystemColors.WindowTextBrushKey);
			Template = FlyoutTemplate;
		}

		public bool IsOpen
		{
			get { return (bool)GetValue(IsOpenProperty); }
			set { SetValue(IsOpenProperty, value); }
		}

		private static void OnIsOpenChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
		{
			((Flyout)d).Slide((bool)e.NewValue);
		}

		private void Slide(bool open)
		{
			if (open)
			{
				Visibility = Visibility.Visible;
				// The width is known only after layout, so the start position is set then.
				UpdateLayout();
				var animation = new DoubleAnimation(-ActualWidth, 0, SlideDuration) { EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut } };
				slide.BeginAnimation(TranslateTransform.XProperty, animation);
			}
			else
			{
				var animation = new DoubleAnimation(slide.X, -ActualWidth, SlideDuration) { EasingFunction = new CubicEase { EasingMode = EasingMode.EaseIn } };
				animation.Completed += (s, a) =>
				{
					// A reopen during the slide-out keeps the flyout visible.
					if (!IsOpen)
						Visibility = Visibility.Collapsed;
				};
				slide.BeginAnimation(TranslateTransform.XProperty, animation);
			}
		}

		private static ControlTemplate CreateTemplate()
		{
			var border = new FrameworkElementFactory(typeof(Border));
			border.SetValue(Border.BackgroundProperty, new TemplateBindingExtension(BackgroundProperty));
			border.SetValue(Border.BorderBrushProperty, new TemplateBindingExtension(BorderBrushProperty));
			border.SetValue(Border.BorderThicknessProperty, new TemplateBindingExtension(BorderThicknessProperty));
			border.SetValue(Border.PaddingProperty, new TemplateBindingExtension(PaddingProperty));

			var content = new FrameworkElementFactory(typeof(ContentPresenter));
			border.AppendChild(content);

			var template = new ControlTemplate(typeof(Flyout)) { VisualTree = border };
			template.Seal();
			return template;
		}
	}
}
