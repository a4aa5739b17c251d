/*
 * Switches the results grid between portrait and landscape arrangements of three child views. The
 * layout is first applied on Loaded. After that it is rebuilt only when a size change crosses the
 * portrait/landscape boundary.
 */
using System.Windows;
using System.Windows.Controls;

namespace CalvoRa.Views
{
	public partial class ResultsView : UserControl
	{
		public ResultsView()
		{
			InitializeComponent();
		}

		private void UserControl_Loaded(object sender, RoutedEventArgs e)
		{
			var size = new Size(ActualWidth, ActualHeight);
			ChangeLayout(IsPortrait(size));
		}

		private void UserControl_SizeChanged(object sender, SizeChangedEventArgs e)
		{
			var oldPortrait = IsPortrait(e.PreviousSize);
			var newPortrait = IsPortrait(e.NewSize);
			if (oldPortrait != newPortrait)
			{
				ChangeLayout(newPortrait);
			}
		}

		private void ChangeLayout(bool portrait)
		{
			// Before loading, the layout is not changed; the Loaded handler applies it once the
			// control is ready.
			if (!IsLoaded)
				return;

			if (portrait)
			{
				// Portrait needs only two columns. This indexes columns 0 and 1, so the grid must
				// already define at least two.
				while (contentGrid.ColumnDefinitions.Count > 2)
				{
					contentGrid.ColumnDefinitions.RemoveAt(2);
				}

				contentGrid.ColumnDefinitions[0].Width = new GridLength(1, GridUnitType.Star);
				contentGrid.ColumnDefinitions[1].Width = new GridLength(1, GridUnitType.Star);

				Plot(treeAnemometerView, 0, 0);
				Plot(inclinometerCombinedView, 0, 1);
				// The safety factor view moves under the other two, spanning both columns, with a
				// top gap.
				Plot(plotSafetyFactorView, 1, 0, 2);
				plotSafetyFactorView.Margin = new Thickness(0, 16, 0, 0);
			}
			else
			{
				while (contentGrid.ColumnDefinitions.Count < 3)
				{
					contentGrid.ColumnDefinitions.Add(new ColumnDefinition());
				}

				contentGrid.ColumnDefinitions[0].Width = new GridLength(1, GridUnitType.Star);
				contentGrid.ColumnDefinitions[1].Width = new GridLength(1, GridUnitType.Star);
				contentGrid.ColumnDefinitions[2].Width = new GridLength(2, GridUnitType.Star);

				Plot(treeAnemometerView, 0, 0);
				Plot(inclinometerCombinedView, 0, 1);
				// Plot's default span of 1 undoes the two-column span set in portrait.
				Plot(plotSafetyFactorView, 0, 2);
				plotSafetyFactorView.Margin = new Thickness(16, 0, 0, 0);
			
			}
		}

		internal static void Plot(UIElement element, int row, int col, int columnSpan = 1)
		{
			Grid.SetRow(element, row);
			Grid.SetColumn(element, col);
			Grid.SetColumnSpan(element, columnSpan);
		}
		private static bool IsPortrait(Size size)
		{
			// Portrait when taller than wide or narrower than 1024. For example, 1200×800 is
			// landscape, while 900×600 is portrait because its width is under 1024.
			return size.Height > size.Width || size.Width < 1024;
		}
	}
}
