/*
 * A WPF user control that shows an update message, an optional changelog and two answer buttons,
 * and sizes the window holding it to fit. Callers set the message, button captions and changelog;
 * each changelog change replaces the rich text box's document and then resizes the host window.
 * The larger fixed size is used only when that document has at least one block.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;

namespace Zennorio.Updater2.WPF.View
{
    /// <summary>
    /// UpdateFoundMessageView.xaml 的互動邏輯
    /// </summary>
    public partial class UpdateFoundMessageView : UserControl
    {
        public UpdateFoundMessageView()
        {
            InitializeComponent();
        }

        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            // Resizes once the control is loaded, because calls made before that may find no
            // window holding this view to resize.
            this.UpdateFormSize();
        }

        /// <summary>
        /// Window sizes in device-independent units: the first is used when the changelog has no
        /// blocks, the second otherwise.
        /// </summary>
        private static System.Windows.Size FormSize_NoChangelog = new System.Windows.Size(380, 200);
        private static System.Windows.Size FormSize_TextBoxVisible = new System.Windows.Size(530, 380);
        private void UpdateFormSize()
        {
            // A null Document or Blocks counts as zero blocks, so the small size is chosen.
            bool showText = (changelogRichTextBox.Document?.Blocks?.Count ?? 0) > 0;

            // The window is the one holding this view; if there is none yet, the size is left as
            // it is.
            Window thisWindow = Window.GetWindow(this);
            if (thisWindow == null)
                return;
            System.Windows.Size size = (
                showText ?
                    FormSize_TextBoxVisible
                    :
                    FormSize_NoChangelog
                );
            thisWindow.Width = size.Width;
            thisWindow.Height = size.Height;
        }

        public string Message
        {
            get { return messageLabel.Text; }
            set { messageLabel.Text = value; }
        }
        public void SetNoChangelog()
        {
            // Hidden rather than Collapsed keeps the box's layout space; the empty document set
            // next is what makes UpdateFormSize choose the small size.
            this.changelogRichTextBox.Visibility = System.Windows.Visibility.Hidden;
            this.changelogRichTextBox.Document = new FlowDocument();
            UpdateFormSize();
        }
        public void SetChangelog(Changelog.Entry[] entries, System.Globalization.CultureInfo language)
        {
            // A null or empty array takes the same path as SetNoChangelog.
            if (entries == null || entries.Length == 0)
            {
                SetNoChangelog();
                return;
            }
            
            FlowDocument flowDocument = new FlowDocument();

            // Headers are drawn 10% larger than the box's own font, so a font size of 12 becomes
            // 13.2.
            var fontsize = changelogRichTextBox.FontSize * 1.1;


            bool firstEntry = true;
            foreach (Changelog.Entry entry in entries)
            {
                var paragraph = new Paragraph();

                // Each entry after the first starts with a blank line, which separates entries
                // without adding a gap above the first.
                if (!firstEntry)
                    paragraph.Inlines.Add(new Run(Environment.NewLine));
                firstEntry = false;

                // The newline after the bold header puts the entry's text on the line below it.
                paragraph.Inlines.Add(new Bold(new Run(entry.HeaderText + Environment.NewLine) { FontSize = fontsize }));
                paragraph.Inlines.Add(new Run(entry.GetChangelogText(language)));
                flowDocument.Blocks.Add(paragraph);
            }
            changelogRichTextBox.Document = flowDocument;

            UpdateFormSize();
        }
        public void SetButtonTexts(string yes, string no)
        {
            YesButton.Content = yes;
            NoButton.Content = no;
        }

        /// <summary>
        /// Handlers are attached directly to the button, so the sender they receive is the button,
        /// not this control.
        /// </summary>
        public event RoutedEventHandler YesClick
        {
            add { this.YesButton.Click += value; }
            remove { this.YesButton.Click -= value; }
        }
        public event RoutedEventHandler NoClick
        {
            add { this.NoButton.Click += value; }
            remove { this.NoButton.Click -= value; }
        }
    }
}
