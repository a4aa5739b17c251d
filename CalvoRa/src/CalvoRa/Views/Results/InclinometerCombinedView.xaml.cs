/*
 * Code-behind for a user control whose only logic is loading its XAML in the constructor.
 */
using System.Windows;
using System.Windows.Controls;

using CalvoRa.ViewModels;

namespace CalvoRa.Views.Results
{
	/// <summary>
	/// Interaction logic for InclinometerCombinedView.xaml
	/// </summary>
	public partial class InclinometerCombinedView: UserControl
	{
		public InclinometerCombinedView()
		{
			InitializeComponent();
		}
	}
}
