/*
 * Code-behind for the tree anemometer result view; it only loads its XAML.
 */
using System.Windows.Controls;

namespace CalvoRa.Views.Results
{
	public partial class TreeAnemometerView : UserControl
	{
		public TreeAnemometerView() => InitializeComponent();
	}
}
