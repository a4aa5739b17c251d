/*
 * Results view that, apart from loading its XAML, handles the save button by opening that button's
 * own context menu anchored to it.
 */
using Mechanical3.MVVM;
using ScottPlot;
using System.Windows;
using System.Windows.Controls;

namespace CalvoRa.Views.Results
{
    /// <summary>
    /// Interaction logic for PlotSafetyFactorView.xaml
    /// </summary>
    public partial class PlotSafetyFactorView : UserControl
    {
        public PlotSafetyFactorView()
        {
            this.InitializeComponent();
        }

        private void SaveButton_Click(object sender, RoutedEventArgs e)
        {
            // Clicks that arrive before the view is loaded are ignored.
            if (!this.IsLoaded)
            {
                return;
            }

            // Nothing happens unless the sender is a Button with a ContextMenu. PlacementTarget
            // anchors the menu to that button.
            if (sender is Button btn && btn.ContextMenu is ContextMenu contextMenu)
            {
                contextMenu.PlacementTarget = btn;
                contextMenu.IsOpen = true;
            }
        }
    }
}
