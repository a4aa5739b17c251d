/*
 * Switches the results grid between a portrait and a landscape arrangement of its three views.
 * Loaded applies the layout for the current size, and SizeChanged reapplies it only when the
 * portrait/landscape classification changes, so resizing within one mode leaves the grid
 * untouched.
 */
using System.Windows;
using System.Windows.Controls;

namespace CalvoRa.Views
{
	public partial class ResultsView : UserControl
	{
		public ResultsView() => InitializeComponent();

		private void UserControl_Loaded(object sender, RoutedEventArgs e)
		{
			Size size = new Size(ActualWidth, ActualHeight);
			ChangeLayout(IsPortrait(size));
		}

		private void UserControl_SizeChanged(object sender, SizeChangedEventArgs e)
		{
			bool previousPortrait = IsPortrait(e.PreviousSize);
			bool nextPortrait = IsPortrait(e.NewSize);
			if (previousPortrait != nextPortrait)
			{
				ChangeLayout(nextPortrait);
			}
		}

		private void ChangeLayout(bool portrait)
		{
			// Calls before Loaded are dropped; UserControl_Loaded applies the first layout.
			if (!IsLoaded) return;

			if (portrait)
			{
				// Portrait uses two equal columns, with the plot in row 1 spanning both and a top
				// margin separating it.
				while (contentGrid.ColumnDefinitions.Count > 2)
				{
					contentGrid.ColumnDefinitions.RemoveAt(2);
				}

				contentGrid.ColumnDefinitions[0].Width = new GridLength(1, GridUnitType.Star);
				contentGrid.ColumnDefinitions[1].Width = new GridLength(1, GridUnitType.Star);

				SetGridPosition(treeAnemometerView, 0, 0);
				SetGridPosition(inclinometerCombinedView, 0, 1);
				SetGridPosition(plotSafetyFactorView, 1, 0, 2);

				plotSafetyFactorView.Margin = new Thickness(0, 16, 0, 0);
			}
			else
			{
				// Landscape grows the grid to three columns sized 1:1:2, with the plot in the
				// widest one and a left margin.
				while (contentGrid.ColumnDefinitions.Count < 3)
				{
					contentGrid.ColumnDefinitions.Add(new ColumnDefinition());
				}
				contentGrid.ColumnDefinitions[0].Width = new GridLength(1, GridUnitType.Star);
				contentGrid.ColumnDefinitions[1].Width = new GridLength(1, GridUnitType.Star);
				contentGrid.ColumnDefinitions[2].Width = new GridLength(2, GridUnitType.Star);

				SetGridPosition(treeAnemometerView, 0, 0);
				SetGridPosition(inclinometerCombinedView, 0, 1);
				SetGridPosition(plotSafetyFactorView, 0, 2);

				plotSafetyFactorView.Margin = new Thickness(16, 0, 0, 0);
			}
		}

		/// <summary>
		/// A size counts as portrait when it is taller than wide or narrower than 1024, e.g.
		/// 1000x600 is portrait and 1280x720 landscape.
		/// </summary>
		private static bool IsPortrait(Size size) =>
			size.Height > size.Width || size.Width < 1024.0;

		internal static void SetGridPosition(UIElement element, int row, int col, int columnSpan = 1)
		{
			Grid.SetRow(element, row);
			Grid.SetColumn(element, col);
			Grid.SetColumnSpan(element, columnSpan);
		}
	}
}
