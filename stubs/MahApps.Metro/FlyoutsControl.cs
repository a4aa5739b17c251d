// Stand-in for MahApps.Metro.Controls.FlyoutsControl: holds the window's Flyouts, stacked on one cell.
using System.Windows;
using System.Windows.Controls;

namespace MahApps.Metro.Controls
{
	public class FlyoutsControl : ItemsControl
	{
		private static readonly ItemsPanelTemplate OverlayPanel = CreatePanel();

		public FlyoutsControl()
		{
			ItemsPanel = OverlayPanel;
		}

		protected override bool IsItemItsOwnContainerOverride(object item)
		{
			return item is Flyout;
		}

		protected override DependencyObject GetContainerForItemOverride()
		{
			return new Flyout();
		}

		private static ItemsPanelTemplate CreatePanel()
		{
			// A Grid without background lets clicks through where no open flyout is.
			var template = new ItemsPanelTemplate(new FrameworkElementFactory(typeof(Grid)));
			template.Seal();
			return template;
		}
	}
}
