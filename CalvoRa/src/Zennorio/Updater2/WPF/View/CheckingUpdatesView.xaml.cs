/*
 * A user control that shows a single status message; Text reads and writes its label directly.
 */
using System.Windows;
using System.Windows.Controls;

namespace Zennorio.Updater2.WPF.View
{
    /// <summary>
    /// Basic checking updates interface.
    /// </summary>
    public partial class CheckingUpdatesView : UserControl
    {
        public CheckingUpdatesView()
        {
            InitializeComponent();
        }

        public string Text
        {
            get => label.Text;
            set => label.Text = value;
        }
    }
}
