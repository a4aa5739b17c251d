/*
 * Code-behind for a Metro-styled window that only loads its XAML.
 */
using MahApps.Metro.Controls;

namespace CalvoRa.Views
{
	public partial class OptionsWindow : MetroWindow 
	{
		public OptionsWindow()
		{
			InitializeComponent();
		}
	}
}
