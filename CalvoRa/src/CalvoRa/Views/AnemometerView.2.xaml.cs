/*
 * Code-behind for a user control: on each change to its file text box, the caret and scroll
 * position jump to the end of the text through InclinometerView.MoveCaretToEnd.
 */
using System.Windows;
using System.Windows.Controls;

namespace CalvoRa.Views {
    public partial class AnemometerView : UserControl {
        #region Constructors

        public AnemometerView() {
            InitializeComponent();
        }

        #endregion

        #region Event handlers

        private void FileTextBoxTextBox_TextChanged(object sender, TextChangedEventArgs e) {
            try {
                InclinometerView.MoveCaretToEnd((TextBox)sender);
            }
            catch (System.Exception ex) {
                // Errors are queued to the application instead of escaping the event handler.
                Mechanical3.Core.MechanicalApp.EnqueueException(ex);
            }
        }

        #endregion
    }
}
