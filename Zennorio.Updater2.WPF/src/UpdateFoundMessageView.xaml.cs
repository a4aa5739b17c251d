namespace Zennorio.Updater2.WPF.View
{
	using System;
	using System.Diagnostics;
	using System.Globalization;
	using System.Linq;
	using System.Windows;
	using System.Windows.Controls;
	using System.Windows.Documents;

	/// <summary>
	/// The view that contains the "Update found" message.
	/// </summary>
	/// <seealso cref="System.Windows.Controls.UserControl" />
	public partial class UpdateFoundMessageView : UserControl
	{
		/// <summary>
		/// Compact size used when the changelog box is empty or hidden.
		/// </summary>
		private static readonly Size FormSize_NoChangelog = new Size(380, 200);
		private static readonly Size FormSize_TextBoxVisible = new Size(530, 380);

		/// <summary>
		/// Initializes a new instance of the <see cref="UpdateFoundMessageView"/> class.
		/// </summary>
		public UpdateFoundMessageView()
		{
			this.InitializeComponent();
		}

		private void UserControl_Loaded(object sender, RoutedEventArgs e)
		{
			this.UpdateFormSize();
		}

		private void UpdateFormSize()
		{
			// A null document or block list counts as no changelog, giving the smaller size.
			bool textBoxVisible = this.changelogRichTextBox.Document?.Blocks?.Count > 0;

			Window window = Window.GetWindow(this);

			if (window == null)
			{
				return;
			}

			var size = textBoxVisible ? FormSize_TextBoxVisible : FormSize_NoChangelog;

			window.Width = size.Width;
			window.Height = size.Height;
		}

		/// <summary>
		/// Gets or sets the message.
		/// </summary>
		public string Message
		{
			[DebuggerStepThrough]
			get => this.messageLabel.Text;

			[DebuggerStepThrough]
			set => this.messageLabel.Text = value;
		}

		/// <summary>
		/// Sets no changelog. Hides changelog textbox.
		/// </summary>
		public void SetNoChangelog()
		{
			// Hidden keeps the box's layout slot, and an empty document makes UpdateFormSize
			// choose the compact size.
			this.changelogRichTextBox.Visibility = Visibility.Hidden;
			this.changelogRichTextBox.Document = new FlowDocument();

			this.UpdateFormSize();
		}

		/// <summary>
		/// Sets the changelog to display.
		/// </summary>
		/// <param name="entries">The changelog entries.</param>
		/// <param name="language">The language.</param>
		public void SetChangelog(Changelog.Entry[] entries, CultureInfo language)
		{
			// Null or empty entries fall back to the no-changelog layout instead of showing an
			// empty box.
			if (entries == null || entries.Length == 0)
			{
				this.SetNoChangelog();
				return;
			}

			FlowDocument doc = new FlowDocument();

			// Headers are drawn 10% larger than the box text, for example 12 becomes 13.2.
			double fontSize = this.changelogRichTextBox.FontSize * 1.1;

			bool first = true;
			foreach (var entry in entries)
			{
				Paragraph paragraph = new Paragraph();

				// A blank line separates entries; the first entry gets none so the text starts at
				// the top.
				if (!first)
				{
					paragraph.Inlines.Add(new Run(Environment.NewLine));
				}

				first = false;

				paragraph.Inlines.Add(new Bold(new Run(entry.HeaderText + Environment.NewLine) { FontSize = fontSize }));
				paragraph.Inlines.Add(new Run(entry.GetChangelogText(language)));

				doc.Blocks.Add(paragraph);
			}

			// The document must be assigned before resizing, since UpdateFormSize reads its block
			// count.
			this.changelogRichTextBox.Document = doc;
			this.UpdateFormSize();
		}

		/// <summary>
		/// Sets the user defined text for the YES/NO buttons.
		/// </summary>
		/// <param name="yes">Text for the YES button.</param>
		/// <param name="no">Text for the NO button.</param>
		public void SetButtonTexts(string yes, string no)
		{
			this.YesButton.Content = yes;
			this.NoButton.Content = no;
		}

		/// <summary>
		/// Occurs when pressing the YES button.
		/// </summary>
		public event RoutedEventHandler YesClick
		{
			[DebuggerStepThrough]
			add => this.YesButton.Click += value;
			[DebuggerStepThrough]
			remove => this.YesButton.Click -= value;
		}

		/// <summary>
		/// Occurs when pressing the NO button.
		/// </summary>
		public event RoutedEventHandler NoClick
		{
			[DebuggerStepThrough]
			add => this.NoButton.Click += value;
			[DebuggerStepThrough]
			remove => this.NoButton.Click -= value;
		}
	}
}
