/*
 * Code-behind for a view whose file text box keeps its caret and scroll at the end of the text on
 * every change, with any error handed to MechanicalApp.EnqueueException.
 */
using CalvoRa.ViewModels;
using Mechanical3.Core;
using System;
using System.Windows.Controls;

namespace CalvoRa.Views
{
	public partial class AnemometerView : UserControl 
	{
		public AnemometerView()
		{
			InitializeComponent();
		}
		#region Event handlers
		private void FileTextBoxTextBox_TextChanged(object sender, TextChangedEventArgs e)
		{
			try
			{
				InclinometerView.MoveCaretToEnd((TextBox)sender);
			}
			catch (Exception ex)
			{
				MechanicalApp.EnqueueException(ex);
			}
		}
		#endregion Event handlers
	}
}
