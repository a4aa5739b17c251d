using System;

using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;

using MahApps.Metro.IconPacks;

using Mechanical3.Core;
using Mechanical3.MVVM;

namespace CalvoRa.Controls
{
    /// <summary>
    /// A description help button
    /// </summary>
    public partial class HelpButton : UserControl
    {
        /// <summary>
        /// Static constructor. Use this to register dependency properties.
        /// </summary>
        static HelpButton()
        {
            // dependency property registration
            HelpTextProperty = DependencyProperty.Register
            (
                "HelpText", typeof(string), typeof(HelpButton),
                new FrameworkPropertyMetadata(null, OnHelpTextChanged)
            );
            // Defaults to the question-mark icon.
            HelpIconProperty = DependencyProperty.Register
            (
                "HelpIcon", typeof(PackIconModernKind), typeof(HelpButton),
                new FrameworkPropertyMetadata(PackIconModernKind.Question)
            );

            Mechanical3.MVVM.WpfDesigner.Mechanical3DesignerInitialization();
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="HelpButton"/> class.
        /// </summary>
        public HelpButton()
        {
            // initialize components
            InitializeComponent();

            // initial colors
            InitializeColors();
        }

        /// <summary>
        /// The description to be displayed when mousing over this button.
        /// While it is empty, the button is drawn transparent.
        /// </summary>
        public string HelpText
        {
            get => (string)GetValue(HelpTextProperty);
            set => SetValue(HelpTextProperty, value);
        }

        /// <summary>
        /// Called when the help text is set
        /// </summary>
        private static void OnHelpTextChanged
        (
            DependencyObject obj,
            DependencyPropertyChangedEventArgs e
        )
        {
            // set the foreground
            var helpButton = (HelpButton)obj;
            helpButton.SetForeground();
        }

        /// <summary>
        /// The icon to be displayed. Defaults to a question mark.
        /// </summary>
        public PackIconModernKind HelpIcon
        {
            get => (PackIconModernKind)GetValue(HelpIconProperty);
            set => SetValue(HelpIconProperty, value);
        }

        /// <summary>
        /// Sets all three colors of the button. These can be changed at anytime, 
        /// but you must supply all 3. Setting any to null will through an exception
        /// and leave the colors unchanged. Defaults to shades of grey that are backed
        /// by the application resources.
        /// </summary>
        public void SetColors(Brush normal, Brush mouseOver, Brush mouseDown)
        {
            // ensure we are setting all values
            if (normal.NullReference())
            {
                // All three arguments are checked before any field is assigned, so a null leaves
                // the previous colors in place. The new colors do not appear until the next state
                // or HelpText change calls SetForeground.
                throw new ArgumentNullException(nameof(normal)).StoreFileLine();
            }
            if (mouseOver.NullReference())
            {
                throw new ArgumentNullException(nameof(mouseOver)).StoreFileLine();
            }
            if (mouseDown.NullReference())
            {
                throw new ArgumentNullException(nameof(mouseDown)).StoreFileLine();
            }

            // set the properties
            normalBrush = normal;
            mouseOverBrush = mouseOver;
            mouseDownBrush = mouseDown;
            // The missing brush is always reset to Transparent. It is drawn while HelpText is
            // empty.
            missingBrush = Brushes.Transparent;
        }
        void InitializeColors()
        {
            // The mouse-down brush also colors the popup border, so it comes from the application
            // accent.
            SetColors
            (
                Brushes.Gray,
                Brushes.DimGray,
                (SolidColorBrush)Application.Current.Resources["AccentColorBrush"]
            );

            // colorStatus is always read and written under the helpGrid lock.
            lock (helpGrid)
            {
                colorStatus = ColorStatus.Ready;
            }
            SetForeground();
        }
        void Grid_MouseEnter(object sender, MouseEventArgs e)
        {
            lock (helpGrid)
            {
                colorStatus = ColorStatus.MouseOver;
            }
            SetForeground();
        }
        void Grid_MouseLeave(object sender, MouseEventArgs e)
        {
            // While the popup is open the state stays MouseDown, so leaving the grid keeps the
            // pressed color until the popup closes.
            if (!HelpPopup.IsOpen)
            {
                lock (helpGrid)
                {
                    colorStatus = ColorStatus.Ready;
                }
            }
            SetForeground();
        }
        void HelpPopup_Opened(object sender, EventArgs e)
        {
            lock (helpGrid)
            {
                colorStatus = ColorStatus.MouseDown;
            }
            SetForeground();
        }
        void HelpPopup_Closed(object sender, EventArgs e)
        {
            lock (helpGrid)
            {
                // On close, the state returns to MouseOver if the pointer is still over the grid,
                // and to Ready otherwise.
                colorStatus = helpGrid.IsMouseOver ? ColorStatus.MouseOver : ColorStatus.Ready;
            }
            SetForeground();
        }
        void SetForeground()
        {
            // An empty or whitespace HelpText overrides every state and hides the button.
            if (HelpText.NullOrWhiteSpace())
            {
                Foreground = missingBrush;
                return;
            }

            ColorStatus status;
            lock (helpGrid)
            {
                status = colorStatus;
            }

            switch (status)
            {
                case ColorStatus.Ready:
                    Foreground = normalBrush;
                    break;
                case ColorStatus.MouseOver:
                    Foreground = mouseOverBrush;
                    break;
                case ColorStatus.MouseDown:
                    Foreground = mouseDownBrush;
                    // Only MouseDown updates the popup border. The other states leave the last
                    // border brush in place.
                    helpPopupBorder.BorderBrush = mouseDownBrush;
                    break;
                default:
                    // This is reachable only for a value outside the three states.
                    throw new Exception
                    (

                    ).Store(nameof(status), status);
            }
        }
    }
}
