/*
 * Code-behind for the combined inclinometer result view; it only loads its XAML.
 */
using System.Windows.Controls;

namespace CalvoRa.Views.Results
{
	public partial class InclinometerCombinedView : UserControl
	{
		public InclinometerCombinedView() => InitializeComponent();
	}
}
