/*
 * Code-behind for a user control whose constructor does nothing beyond loading its XAML-defined
 * content.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using Mechanical3.Core;
using MahApps.Metro.Controls;

namespace CalvoRa.Views {
    public partial class TreeInputView : UserControl {
        
        #region Constructors

        public TreeInputView() {
            InitializeComponent();
        }

        #endregion
    }
}
