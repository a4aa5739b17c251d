using System.Windows.Controls;

namespace CalvoRa.Views.Results
{
    /// <summary>
    /// Interaction logic for TreeAnemometerView.xaml
    /// </summary>
    public partial class TreeAnemometerView : UserControl
    {
        /// <summary>
        /// Code-behind only loads the layout defined in the XAML.
        /// </summary>
        public TreeAnemometerView()
        {
            this.InitializeComponent();
        }
    }
}
