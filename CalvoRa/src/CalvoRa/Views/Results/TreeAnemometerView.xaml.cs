using System.Windows;
using System.Windows.Controls;

namespace CalvoRa.Views.Results
{
	/// <summary>
	/// Interaction logic for TreeAnemometerView.xaml
	/// </summary>
	public partial class TreeAnemometerView: UserControl
	{
		public TreeAnemometerView()
		{
			// The code-behind holds nothing more than InitializeComponent.
			InitializeComponent();
		}
	}
}
