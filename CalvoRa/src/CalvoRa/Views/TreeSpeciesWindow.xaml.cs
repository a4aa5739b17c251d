/*
 * Window whose list box confirms the selection on double-click by running the view model's OK
 * command.
 */
using MahApps.Metro.Controls;
using System.Windows.Controls;
using System.Windows.Input;
using CalvoRa.ViewModels;

namespace CalvoRa.Views
{
	public partial class TreeSpeciesWindow : MetroWindow
	{
		public TreeSpeciesWindow()
		{
			InitializeComponent();
		}

		#region Event handlers
		private void ListBox_MouseDoubleClick(object sender, MouseButtonEventArgs e)
		{
			if (!IsLoaded)
				return;

			var listBox = sender as ListBox;
			var viewModel = DataContext as TreeSpeciesViewModel;
			if (listBox == null || viewModel == null)
				return;

			// The command runs only when an item is selected and CanExecute allows it. Otherwise
			// the double-click does nothing.
			if (listBox.SelectedItem != null && viewModel.OKCommand.CanExecute(null))
				viewModel.OKCommand.Execute(null);
		}
		#endregion Event handlers
	}
}
