using System.Windows;
using System.Windows.Controls;

namespace CalvoRa.Views
{
	/// <summary>
	/// Interaction logic for BusyView.xaml
	/// </summary>
	public partial class BusyView : UserControl
	{
		/// <summary>
		/// Has no code-behind logic beyond loading its markup.
		/// </summary>
		public BusyView()
		{
			InitializeComponent();
		}
	}
}
