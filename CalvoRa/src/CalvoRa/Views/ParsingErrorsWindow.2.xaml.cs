/*
 * Shows parse errors in a read-only text box. SetErrors turns a ParsingErrorCollection into one
 * block of text grouped by error source, and the button only closes the window.
 */
using CalvoRa.Model.Common.FileFormats;
using MahApps.Metro.Controls;
using Mechanical3.Core;
using System;
using System.Collections.Generic;
using System.Text;
using System.Windows;

namespace CalvoRa.Views
{
    public partial class ParsingErrorsWindow : MetroWindow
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
            // A null collection is rejected before anything is built, so the text box keeps
            // whatever it showed before.
            if (parsingErrors.NullReference())
            {
                throw new ArgumentNullException(nameof(parsingErrors)).StoreFileLine(); //! EXIT condition
            }

            StringBuilder builder = new StringBuilder();

            foreach (KeyValuePair<ParsingErrorCollection.ErrorSource, ParsingErrorCollection.Error[]> pair in parsingErrors.ToArray())
            {
                // Three empty lines separate two sources. The builder is empty only before the
                // first group, so no gap comes before it.
                if (builder.Length != 0)
                {
                    builder.AppendLine();
                    builder.AppendLine();
                    builder.AppendLine();
                }

                // Each group starts with a "FormatName / FileName:" header line.
                builder.Append(pair.Key.FormatName);
                builder.Append(" / ");
                builder.Append(pair.Key.FileName);
                builder.AppendLine(":");

                foreach (ParsingErrorCollection.Error error in pair.Value)
                {
                    // A line number of -1 means none is known, so only the raw line is written.
                    // For example, error 12 with raw line "abc" gives "12: abc".
                    if (error.LineNumber != -1)
                    {
                        builder.Append(error.LineNumber);
                        builder.Append(": ");
                    }

                    builder.AppendLine(error.RawLine);
                }
            }

            // The whole text is assigned at once, replacing any earlier content.
            errorsTextBox.Text = builder.ToString();
        }
    }
}
