/*
 * Closes the popup that hosts this view when its button is clicked, by finding the nearest Popup
 * among its logical ancestors.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

namespace CalvoRa.Views
{
    /// <summary>
    /// Interaction logic for PlotsPopupView.xaml
    /// </summary>
    public partial class PlotsPopupView : UserControl
    {
        public PlotsPopupView()
        {
            InitializeComponent();
        }

        private void Button_Click(object sender, RoutedEventArgs e)
        {
            var popup = this.FindPopup();
            if (popup != null)
            {
                popup.IsOpen = false;
            }
        }

        private Popup FindPopup()
        {
            // The walk starts at this control and follows logical parents, returning the closest
            // Popup, or null at the root, in which case the click does nothing.
            for (DependencyObject obj = this; obj != null; obj = LogicalTreeHelper.GetParent(obj))
            {
                Popup popup = obj as Popup;
                if (popup != null)
                {
                    return popup;
                }
            }
            return null;
        }
    }
}
