/*
 * Code-behind for a user control: on each change to its folder text box, the caret and scroll
 * position move to the end of the text. AnemometerView reuses the same static helper.
 */
using System.Windows;
using System.Windows.Controls;

namespace CalvoRa.Views {
    public partial class InclinometerView : UserControl {
        
        #region Constructors

        public InclinometerView() {
            InitializeComponent();
        }

        #endregion


        #region Methods

        internal static void MoveCaretToEnd(TextBox textBox) {
            // Stolen from: https://stackoverflow.com/a/26484391
        
            if (!string.IsNullOrEmpty(textBox.Text)) {
                textBox.CaretIndex = textBox.Text.Length;
                // The rectangle of the last character position supplies the bottom and right
                // offsets, so the end of a long path scrolls into view.
                var rect = textBox.GetRectFromCharacterIndex(textBox.CaretIndex);
                textBox.ScrollToVerticalOffset(rect.Bottom);
                textBox.ScrollToHorizontalOffset(rect.Right);
            }
        }

        #endregion


        #region Event handlers

        private void FolderTextBox_TextChanged(object sender, TextChangedEventArgs e) {
            try {
                MoveCaretToEnd((TextBox)sender);
            }
            catch (System.Exception ex) {
                Mechanical3.Core.MechanicalApp.EnqueueException(ex);
            }
        }

        #endregion
    }
}
