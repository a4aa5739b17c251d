namespace Zennorio.Updater2.WPF.View
{
	using System.Diagnostics;
	using System.Windows.Controls;

	/// <summary>
	/// View for displaying "Checking updates" message.
	/// </summary>
	/// <seealso cref="System.Windows.Controls.UserControl" />
	public partial class CheckingUpdatesView : UserControl
	{
		/// <summary>
		/// Initializes a new instance of the <see cref="CheckingUpdatesView"/> class.
		/// </summary>
		public CheckingUpdatesView()
		{
			// The label text is set through Text from code; the XAML leaves it empty.
			this.InitializeComponent();
		}

		/// <summary>
		/// Gets or sets the Text property of the label.
		/// </summary>
		public string Text
		{
			[DebuggerStepThrough]
			get => this.label.Text;

			[DebuggerStepThrough]
			set => this.label.Text = value;
		}
	}
}
