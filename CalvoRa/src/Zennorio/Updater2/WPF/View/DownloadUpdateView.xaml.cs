/*
 * A download-progress user control whose properties pass straight through to named child elements:
 * text labels, a progress bar and a cancel button. Once loaded, it resizes its host window to 450
 * by 220 unless it is in the designer or has no host window. Callers show progress by setting
 * these properties and learn of cancellation through CancelClick.
 */
using System.Windows;
using System.Windows.Controls;

namespace Zennorio.Updater2.WPF.View
{
    /// <summary>
    /// Interaction logic for DownloadUpdateView.xaml
    /// </summary>
    public partial class DownloadUpdateView : UserControl
    {
        public DownloadUpdateView()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Runs on Loaded because the host window can be found only once the control is in a
        /// window's tree; before that, Window.GetWindow returns null.
        /// </summary>
        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            var window = Window.GetWindow(this);

            // don't change values while in a designer
            if (UpdaterWindow.IsInDesigner)
            {
                return;
            }
            if (window == null)
            {
                return;
            }

            window.Width = 450;
            window.Height = 220;
        }

        public string Title
        {
            get { return titleLabel.Text; }
            set { titleLabel.Text = value; }
        }

        public string Message
        {
            get { return messageLabel.Text; }
            set { messageLabel.Text = value; }
        }

        public string Time
        {
            get { return timeLabel.Text; }
            set { timeLabel.Text = value; }
        }

        public string Bytes
        {
            get { return bytesLabel.Text; }
            set { bytesLabel.Text = value; }
        }

        public string Speed
        {
            get { return speedLabel.Text; }
            set { speedLabel.Text = value; }
        }

        public bool IsProgressBarIndeterminate
        {
            get { return progressBar.IsIndeterminate; }
            set { progressBar.IsIndeterminate = value; }
        }

        public double ProgressValue
        {
            get { return progressBar.Value; }
            set { progressBar.Value = value; }
        }

        /// <summary>
        /// Returns null if the button's content was set to something other than a string.
        /// </summary>
        public string CancelText
        {
            get { return cancelButton.Content as string; }
            set { cancelButton.Content = value; }
        }

        /// <summary>
        /// Handlers attach to the cancel button itself, so removing one needs the same delegate
        /// that was added.
        /// </summary>
        public event RoutedEventHandler CancelClick
        {
            add { cancelButton.Click += value; }
            remove { cancelButton.Click -= value; }
        }
    }
}
