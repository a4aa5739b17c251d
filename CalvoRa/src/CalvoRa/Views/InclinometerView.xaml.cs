/*
 * Code-behind for a view whose folder text box keeps the end of its text in sight. The same
 * helper, MoveCaretToEnd, is also shared with other views.
 */
using System.Windows.Controls;
using CalvoRa.ViewModels;
using Mechanical3.Core;
using System;

namespace CalvoRa.Views
{
	public partial class InclinometerView : UserControl
	{
		#region Constructors
		public InclinometerView()
		{
			InitializeComponent();
		}
		#endregion Constructors

		#region Methods
		internal static void MoveCaretToEnd(TextBox textBox)
		{
			// Empty or null text leaves the caret and scroll position untouched.
			if (!string.IsNullOrEmpty(textBox.Text))
			{
				textBox.CaretIndex = textBox.Text.Length;
				// Scrolling to the bottom-right of the caret's rectangle brings the last character
				// into view both vertically and horizontally, so long paths show their end.
				var rect = textBox.GetRectFromCharacterIndex(textBox.CaretIndex);
				textBox.ScrollToVerticalOffset(rect.Bottom);
				textBox.ScrollToHorizontalOffset(rect.Right);
			}
		}
		#endregion Methods

		#region Event handlers
		private void FolderTextBox_TextChanged(object sender, TextChangedEventArgs e)
		{
			try
			{
				MoveCaretToEnd((TextBox)sender);
			}
			catch (Exception ex)
			{
				MechanicalApp.EnqueueException(ex);
			}
		}
		#endregion Event handlers
	}
}
