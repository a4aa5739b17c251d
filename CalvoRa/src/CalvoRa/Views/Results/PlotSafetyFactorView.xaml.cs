/*
 * Code-behind for a plot view whose save button, once the view is loaded, opens that button's own
 * context menu anchored to the button; a missing menu or sender makes the click do nothing.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

namespace CalvoRa.Views.Results
{
	/// <summary>
	/// Interaction logic for PlotSafetyFactorView.xaml
	/// </summary>
	public partial class PlotSafetyFactorView: UserControl
	{
		public PlotSafetyFactorView()
		{
			InitializeComponent();
		}

		private void SaveButton_Click(object sender, RoutedEventArgs e)
		{
			if (!this.IsLoaded) return;
			var btn = sender as Button;
			var ctx = btn?.ContextMenu;
			if (ctx == null) return;
			ctx.PlacementTarget = btn;
			ctx.IsOpen = true;

		}
	}
}
