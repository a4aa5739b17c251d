using System.Windows;
using System.Windows.Controls;

namespace CalvoRa.Views
{
	/// <summary>
	/// Interaction logic for ProjectParamsView.xaml
	/// </summary>
	public partial class ProjectParamsView : UserControl
	{
		/// <summary>
		/// Has no code-behind logic beyond loading its markup.
		/// </summary>
		public ProjectParamsView()
		{
			InitializeComponent();
		}
	}
}
