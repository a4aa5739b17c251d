/*
 * Shows parsing errors as one block of read-only text. SetErrors formats every file entry of a
 * ParsingErrorCollection into errorsTextBox, and the button closes the window.
 */
using System;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using CalvoRa.Model.Common.FileFormats;
using CalvoRa.ViewModels;
using Mechanical3.Core;


namespace CalvoRa.Views
{
	public partial class ParsingErrorsWindow : MahApps.Metro.Controls.MetroWindow
	{
		public ParsingErrorsWindow()
		{
			InitializeComponent();
		}

		private void Button_Click(object sender, RoutedEventArgs e)
		{
			Close();
		}

		public void SetErrors(ParsingErrorCollection parsingErrors)
		{
			// A null collection is rejected with ArgumentNullException instead of producing an
			// empty text.
			if (parsingErrors.NullReference())
				throw new ArgumentNullException(nameof(parsingErrors)).StoreFileLine();

			StringBuilder builder = new StringBuilder();

			foreach (var kvp in parsingErrors.ToArray())
			{
				// Each file header adds text, so every group after the first is separated from the
				// previous one by three blank lines.
				if (builder.Length > 0)
				{
					builder.AppendLine();
					builder.AppendLine();
					builder.AppendLine();
				}

				// Each group starts with a header such as "Fmt / a.txt:" followed by one line per
				// error.
				builder.Append(kvp.Key.FormatName);
				builder.Append(" / ");
				builder.Append(kvp.Key.FileName);
				builder.AppendLine(":");

				foreach (var error in kvp.Value)
				{
					// A LineNumber of -1 drops the prefix, so an error prints either as "12: raw
					// text" or as "raw text".
					if (error.LineNumber != -1)
					{
						builder.Append(error.LineNumber);
						builder.Append(": ");
					}

					builder.AppendLine(error.RawLine);
				}
			}

			errorsTextBox.Text = builder.ToString();
		}
	}
}
