using System.Windows;
using System.Windows.Controls;
using System.Runtime.CompilerServices;

namespace CalvoRa.Views
{
	/// <summary>
	/// Interaction logic for TreeInputView.xaml
	/// </summary>
	public partial class TreeInputView : UserControl
	{
		/// <summary>
		/// Has no code-behind logic beyond loading its markup.
		/// </summary>
		public TreeInputView()
		{
			InitializeComponent();
		}
	}
}
