/*
 * Code-behind for the input user control; it only loads its XAML.
 */
using System.Windows.Controls;

namespace CalvoRa.Views
{
	public partial class InputView : UserControl
	{
		public InputView() => InitializeComponent();
	}
}
