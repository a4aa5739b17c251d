namespace Zennorio.Updater2.WPF.View
{
	using System.Diagnostics;
	using System.Windows;
	using System.Windows.Controls;

	/// <summary>
	/// The view for downloading updates.
	/// </summary>
	/// <seealso cref="System.Windows.Controls.UserControl" />
	public partial class DownloadUpdateView : UserControl
	{
		/// <summary>
		/// Initializes a new instance of the <see cref="DownloadUpdateView"/> class.
		/// </summary>
		public DownloadUpdateView()
		{
			this.InitializeComponent();
		}

		private void UserControl_Loaded(object sender, RoutedEventArgs e)
		{
			// Sizes the updater window hosting this view.
			var window = Window.GetWindow(this);

			// In the designer or with no hosting window there is nothing to resize, so the view
			// keeps whatever size it is given.
			if (UpdaterWindow.IsInDesigner || window == null)
			{
				return;
			}

			// Fixed size for the progress layout; it replaces any size set by a previously shown
			// view in the same window.
			window.Width = 450;
			window.Height = 220;
		}

		/// <summary>
		/// Gets or sets the title.
		/// </summary>
		public string Title
		{
			[DebuggerStepThrough]
			get => this.titleLabel.Text;

			[DebuggerStepThrough]
			set => this.titleLabel.Text = value;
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
		/// Gets or sets the time.
		/// </summary>
		public string Time
		{
			[DebuggerStepThrough]
			get => this.timeLabel.Text;

			[DebuggerStepThrough]
			set => this.timeLabel.Text = value;
		}

		/// <summary>
		/// Gets or sets the bytes.
		/// </summary>
		public string Bytes
		{
			[DebuggerStepThrough]
			get => this.bytesLabel.Text;

			[DebuggerStepThrough]
			set => this.bytesLabel.Text = value;
		}

		/// <summary>
		/// Gets or sets the speed.
		/// </summary>
		public string Speed
		{
			[DebuggerStepThrough]
			get => this.speedLabel.Text;

			[DebuggerStepThrough]
			set => this.speedLabel.Text = value;
		}

		/// <summary>
		/// Gets or sets a value indicating whether this instance is progress bar indeterminate.
		/// </summary>
		public bool IsProgressBarIndeterminate
		{
			[DebuggerStepThrough]
			get => this.progressBar.IsIndeterminate;

			[DebuggerStepThrough]
			set => this.progressBar.IsIndeterminate = value;
		}

		/// <summary>
		/// Gets or sets the progress value.
		/// </summary>
		public double ProgressValue
		{
			[DebuggerStepThrough]
			get => this.progressBar.Value;

			[DebuggerStepThrough]
			set => this.progressBar.Value = value;
		}

		/// <summary>
		/// Gets or sets the cancel text.
		/// </summary>
		public string CancelText
		{
			[DebuggerStepThrough]
			get => this.cancelButton.Content as string;
			// Content may be set to a non-string elsewhere, in which case the getter returns null.
			[DebuggerStepThrough]
			set => this.cancelButton.Content = value;
		}

		/// <summary>
		/// Occurs when the Cancel button is pressed.
		/// </summary>
		public event RoutedEventHandler CancelClick
		{
			// Forwards handlers straight to the button, so removing must use the same delegate
			// that was added.
			[DebuggerStepThrough]
			add => this.cancelButton.Click += value;
			[DebuggerStepThrough]
			remove => this.cancelButton.Click -= value;
		}
	}
}
