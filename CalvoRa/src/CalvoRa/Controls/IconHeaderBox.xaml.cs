using System;

using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Markup;
using System.Windows.Media;

using MahApps.Metro.IconPacks;

using Mechanical3.Core;
using Mechanical3.MVVM;

namespace CalvoRa.Controls
{
    /// <summary>
    /// A control containing a "header" element and an icon for use in large forms.
    /// It can also contain an error notification or an "OK" icon.
    /// </summary>
    [ContentProperty("Body")]
    public partial class IconHeaderBox : UserControl
    {
        /// <summary>
        /// Static constructor. Register all dependecy properties here.
        /// </summary>
        static IconHeaderBox()
        {
            // The change callback moves the width and height bindings from the old icon to the new
            // one, so only the current icon follows this box's size.
            IconProperty = DependencyProperty.Register
            (
                "Icon",
                typeof(Control),
                typeof(IconHeaderBox),
                new FrameworkPropertyMetadata(null, OnIconChanged)
            );

            HeaderProperty = DependencyProperty.Register
            (
                "Header",
                typeof(string),
                typeof(IconHeaderBox),
                new FrameworkPropertyMetadata(null)
            );

            // WPF does not run the change callback for a default value, so the constructor calls
            // OnStatusChanged itself to apply the Hidden layout.
            StatusProperty = DependencyProperty.Register
            (
                "Status",
                typeof(BoxStatus),
                typeof(IconHeaderBox),
                new FrameworkPropertyMetadata(BoxStatus.Hidden, OnStatusChanged)
            );

            ErrorMessageProperty = DependencyProperty.Register
            (
                "ErrorMessage",
                typeof(string),
                typeof(IconHeaderBox),
                new FrameworkPropertyMetadata(null)
            );

            BodyProperty = DependencyProperty.Register
            (
                "Body",
                typeof(object),
                typeof(IconHeaderBox),
                new FrameworkPropertyMetadata(null)
            );

            Mechanical3.MVVM.WpfDesigner.Mechanical3DesignerInitialization();
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="IconHeaderBox"/> class.
        /// </summary>
        public IconHeaderBox()
        {
            // initialize components
            InitializeComponent();

            // initialize members
            separatorNormalBrush = (SolidColorBrush)Application.Current.Resources["AccentColorBrush"];
            // This fixed color is used for the separator only while Status is Error. The accent
            // brush above is read once here, so a later change to that resource does not reach
            // this box.
            separatorErrorBrush = new SolidColorBrush(Color.FromRgb(0xFF, 0x4D, 0x4D));
            // The OK icon shares the normal separator brush, so both show the same accent color.
            okIcon.Foreground = separatorNormalBrush;

            // always run the post-property-set effects to initialize the object
            OnStatusChanged(this, new DependencyPropertyChangedEventArgs(StatusProperty, BoxStatus.Hidden, BoxStatus.Hidden));
        }

        /// <summary>
        /// A control that acts as an icon. Constraints (i.e. width, height) will be
        /// bound to this control when <see cref="Icon"/> is set.
        /// </summary>
        public Control Icon
        {
            get => (Control)GetValue(IconProperty);
            set => SetValue(IconProperty, value);
        }

        /// <summary>
        /// Called when <see cref="Icon"/> changes
        /// </summary>
        private static void OnIconChanged
        (
            DependencyObject obj,
            DependencyPropertyChangedEventArgs e
        )
        {
            // get this box
            var box = (IconHeaderBox)obj;

            // get the old and new icons
            Control oldIcon = (Control)e.OldValue;
            // Either value can be null: the old value on the first assignment, and the new value
            // when the icon is cleared.
            Control newIcon = (Control)e.NewValue;

            // unbind constraints from the old control
            if (oldIcon.NotNullReference())
            {
                // Clearing the bindings stops a detached icon from following this box's size after
                // it is replaced.
                BindingOperations.ClearBinding(oldIcon, WidthProperty);
                BindingOperations.ClearBinding(oldIcon, HeightProperty);
            }

            // bind constraints to the new control
            if (newIcon.NotNullReference())
            {
                // The bindings are one-way, so the icon's size follows the box, but sizing the
                // icon never resizes the box. An Auto (NaN) box width gives an Auto icon width.
                newIcon.SetBinding(WidthProperty, new Binding ("Width") { Source = box, Mode = BindingMode.OneWay });
                newIcon.SetBinding(HeightProperty, new Binding ("Height") { Source = box, Mode = BindingMode.OneWay });
            }
        }

        /// <summary>
        /// Header for this box
        /// </summary>
        public string Header
        {
            get => (string)GetValue(HeaderProperty);
            set => SetValue(HeaderProperty, value);
        }

        /// <summary>
        /// Determines the form of banner that is displayed at the top of the box
        /// </summary>
        public BoxStatus Status
        {
            get => (BoxStatus)GetValue(StatusProperty);
            set => SetValue(StatusProperty, value);
        }

        /// <summary>
        /// Called when <see cref="Status"/> changes
        /// </summary>
        private static void OnStatusChanged
        (
            DependencyObject obj,
            DependencyPropertyChangedEventArgs e
        )
        {
            // get this box
            var box = (IconHeaderBox)obj;

            // get the new status
            var status = (BoxStatus)e.NewValue;

            // set the appropriate visibilities
            switch (status)
            {
                // Hidden and OK share the normal separator brush. Only Error swaps the brush and
                // shows the error text.
                case BoxStatus.Hidden:
                    box.separator.Fill = box.separatorNormalBrush;
                    box.okIcon.Visibility = Visibility.Collapsed;
                    box.errorText.Visibility = Visibility.Collapsed;
                    break;
                case BoxStatus.OK:
                    box.separator.Fill = box.separatorNormalBrush;
                    box.okIcon.Visibility = Visibility.Visible;
                    box.errorText.Visibility = Visibility.Collapsed;
                    break;
                case BoxStatus.Error:
                    box.separator.Fill = box.separatorErrorBrush;
                    box.okIcon.Visibility = Visibility.Collapsed;
                    box.errorText.Visibility = Visibility.Visible;
                    break;
                default:
                    // This runs inside the property callback, so setting an undefined BoxStatus
                    // value makes the Status setter throw.
                    throw new ArgumentException().Store(nameof(status), status);
            }
        }

        /// <summary>
        /// To be displayed when <see cref="Status"/> is set to
        /// BoxStatus.Error
        /// </summary>
        public string ErrorMessage
        {
            get => (string)GetValue(ErrorMessageProperty);
            set => SetValue(ErrorMessageProperty, value);
        }

        /// <summary>
        /// The body of this box (can have data bindings).
        /// </summary>
        public object Body
        {
            get => GetValue(BodyProperty);
            set => SetValue(BodyProperty, value);
        }
    }
}
