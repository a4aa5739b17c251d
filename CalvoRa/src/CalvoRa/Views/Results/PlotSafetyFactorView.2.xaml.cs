/*
 * Code-behind for the safety-factor plot view; its save button opens the button's own context menu
 * instead of saving directly.
 */
using System.Windows;
using System.Windows.Controls;
using CalvoRa.ViewModels;

namespace CalvoRa.Views.Results
{
	public partial class PlotSafetyFactorView : UserControl
	{
		public PlotSafetyFactorView() => InitializeComponent();

		private void SaveButton_Click(object sender, RoutedEventArgs e)
		{
			if (!IsLoaded) return;

			Button? button = sender as Button;
			ContextMenu? menu = button?.ContextMenu;
			if (menu == null) return;

			// Anchoring the menu to the clicked button makes it open at that button.
			menu.PlacementTarget = button;
			menu.IsOpen = true;
		}
	}
}
