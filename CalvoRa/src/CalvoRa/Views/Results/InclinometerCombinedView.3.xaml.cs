/*
 * Code-behind that adds no logic beyond loading this results view's XAML layout.
 */
using System.Windows.Controls;

namespace CalvoRa.Views.Results
{
    /// <summary>
    /// Interaction logic for InclinometerCombinedView.xaml
    /// </summary>
    public partial class InclinometerCombinedView : UserControl
    {
        public InclinometerCombinedView()
        {
            this.InitializeComponent();
        }
    }
}
