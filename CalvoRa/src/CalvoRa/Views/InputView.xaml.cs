using System.Windows;
using System.Windows.Controls;
using MahApps.Metro.Controls;

namespace CalvoRa.Views
{
	/// <summary>
	/// Interaction logic for InputView.xaml
	/// </summary>
	public partial class InputView : UserControl 
	{
		public InputView()
		{
			InitializeComponent();
		}
	}
}
