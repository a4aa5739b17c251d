// Stand-in for MahApps.Metro.Controls.MetroWindow: a Window that lays its Flyouts over its content.
using System.Collections;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;

namespace MahApps.Metro.Controls
{
	public class MetroWindow : Window
	{
		public static readonly DependencyProperty FlyoutsProperty = DependencyProperty.Register(
			nameof(Flyouts), typeof(FlyoutsControl), typeof(MetroWindow), new PropertyMetadata(null, OnFlyoutsChanged));

		private static readonly ControlTemplate WindowTemplate = CreateTemplate();

		public MetroWindow()
		{
			Template = WindowTemplate;
		}

		/// <summary>Flyouts shown above the window content.</summary>
		public FlyoutsControl Flyouts
		{
			get { return (FlyoutsControl)GetValue(FlyoutsProperty); }
			set { SetValue(FlyoutsProperty, value); }
		}

		protected override IEnumerator LogicalChildren
		{
			get
			{
				var children = new List<object>();
				for (IEnumerator e = base.LogicalChildren; e != null && e.MoveNext();)
					children.Add(e.Current);
				if (Flyouts != null)
					children.Add(Flyouts);
				return children.GetEnumerator();
			}
		}

		private static void OnFlyoutsChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
		{
			// The flyouts are logical children of the window, so they inherit its DataContext and
			// resources and take part in ElementName lookups.
			var window = (MetroWindow)d;
			if (e.OldValue != null)
				window.RemoveLogicalChild(e.OldValue);
			if (e.NewValue != null)
				window.AddLogicalChild(e.NewValue);
		}

		/// <summary>
		/// Unlike MahApps.Metro's MetroWindow, which draws its own title bar and window buttons,
		/// this template keeps the standard window frame and lays out only content and flyouts.
		/// </summary>
		private static ControlTemplate CreateTemplate()
		{
			// Border > AdornerDecorator > Grid { content, flyouts }
			var border = new FrameworkElementFactory(typeof(Border));
			border.SetValue(Border.BackgroundProperty, new TemplateBindingExtension(BackgroundProperty));
			border.SetValue(Border.BorderBrushProperty, new TemplateBindingExtension(BorderBrushProperty));
			border.SetValue(Border.BorderThicknessProperty, new TemplateBindingExtension(BorderThicknessProperty));

			var adorner = new FrameworkElementFactory(typeof(AdornerDecorator));
			border.AppendChild(adorner);

			var grid = new FrameworkElementFactory(typeof(Grid));
			adorner.AppendChild(grid);

			var content = new FrameworkElementFactory(typeof(ContentPresenter));
			content.SetValue(ContentPresenter.ContentProperty, new TemplateBindingExtension(ContentProperty));
			content.SetValue(ContentPresenter.ContentTemplateProperty, new TemplateBindingExtension(ContentTemplateProperty));
			grid.AppendChild(content);

			var flyouts = new FrameworkElementFactory(typeof(ContentPresenter));
			flyouts.SetValue(ContentPresenter.ContentProperty, new TemplateBindingExtension(FlyoutsProperty));
			grid.AppendChild(flyouts);

			var template = new ControlTemplate(typeof(MetroWindow)) { VisualTree = border };
			template.Seal();
			return template;
		}
	}
}
