/*
 * Code-behind for a user control whose constructor only loads its XAML-defined content.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Shell;
using Mechanical3.Core;

namespace CalvoRa.Views {
    public partial class InputView : UserControl {
       

        #region Constructors

        public InputView() {
            InitializeComponent();
        }

        #endregion
    }
}
