/*
 * A user control that frames caller-supplied Body content with an icon, a header and a status
 * strip. Content written inside the element in XAML goes to Body. Changing Status recolors the
 * separator and shows either the OK icon or the error text, or neither. Any control assigned as
 * Icon is bound one-way to the box's own Width and Height, and those bindings are removed when it
 * is replaced. The constructor needs InitializeComponent to run before anything touches the named
 * parts, and then applies the Hidden layout itself.
 */
using MahApps.Metro.IconPacks;
using Mechanical3.Core;
using Mechanical3.MVVM;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Markup;
using System.Windows.Media;

namespace CalvoRa.Controls
{
    [ContentProperty("Body")]
    public partial class IconHeaderBox : UserControl
    {
        /// <summary>
        /// Assigned once in the constructor, so the separator has a brush before any status change
        /// is handled.
        /// </summary>
        private readonly SolidColorBrush separatorNormalBrush;
        private readonly SolidColorBrush separatorErrorBrush;

        /// <summary>
        /// Its change callback moves the size bindings from the old icon to the new one.
        /// </summary>
        public static readonly DependencyProperty IconProperty = DependencyProperty.Register("Icon", typeof(Control), typeof(IconHeaderBox), new FrameworkPropertyMetadata(null, OnIconChanged));

        public static readonly DependencyProperty HeaderProperty = DependencyProperty.Register("Header", typeof(string), typeof(IconHeaderBox), new FrameworkPropertyMetadata(null));

        /// <summary>
        /// WPF does not raise the change callback for a default value, so the constructor applies
        /// the Hidden layout by hand.
        /// </summary>
        public static readonly DependencyProperty StatusProperty = DependencyProperty.Register("Status", typeof(BoxStatus), typeof(IconHeaderBox), new FrameworkPropertyMetadata(BoxStatus.Hidden, OnStatusChanged));

        public static readonly DependencyProperty ErrorMessageProperty = DependencyProperty.Register("ErrorMessage", typeof(string), typeof(IconHeaderBox), new FrameworkPropertyMetadata(null));

        public static readonly DependencyProperty BodyProperty = DependencyProperty.Register("Body", typeof(object), typeof(IconHeaderBox), new FrameworkPropertyMetadata(null));

        static IconHeaderBox()
        {
            // A static constructor, so this runs once for the type, before the first instance is
            // created.
            Mechanical3.MVVM.WpfDesigner.Mechanical3DesignerInitialization();
        }

        /// <summary>
        /// Create a new instance of <see cref="IconHeaderBox"/>.
        /// </summary>
        public IconHeaderBox()
        {
            // Must come first, because okIcon, separator and errorText are only set once the XAML
            // is loaded.
            this.InitializeComponent();

            // The cast throws if the AccentColorBrush resource is missing or is not a
            // SolidColorBrush.
            separatorNormalBrush = (SolidColorBrush)Application.Current.Resources["AccentColorBrush"];
            separatorErrorBrush = new SolidColorBrush(Color.FromRgb(255, 77, 77));
            okIcon.Foreground = separatorNormalBrush;

            // This comes after the brushes are set, because the Hidden branch reads
            // separatorNormalBrush.
            OnStatusChanged(this, new DependencyPropertyChangedEventArgs(StatusProperty, BoxStatus.Hidden, BoxStatus.Hidden));
        }

        public Control Icon
        {
            get { return (Control)GetValue(IconProperty); }
            set { SetValue(IconProperty, value); }
        }

        private static void OnIconChanged(DependencyObject obj, DependencyPropertyChangedEventArgs e)
        {
            var owner = (IconHeaderBox)obj;

            var oldIcon = (Control)e.OldValue;
            var newIcon = (Control)e.NewValue;

            // An icon that has been detached stops following this box's size.
            if (oldIcon.NotNullReference())
            {
                BindingOperations.ClearBinding(oldIcon, WidthProperty);
                BindingOperations.ClearBinding(oldIcon, HeightProperty);
            }

            if (newIcon.NotNullReference())
            {
                // With OneWay, the icon follows the box's size, but a size set on the icon does
                // not flow back. A box left at its default Width of NaN gives the icon NaN too, so
                // it sizes itself.
                newIcon.SetBinding(WidthProperty, new Binding("Width") { Source = owner, Mode = BindingMode.OneWay });
                newIcon.SetBinding(HeightProperty, new Binding("Height") { Source = owner, Mode = BindingMode.OneWay });
            }
        }

        public string Header
        {
            get { return (string)GetValue(HeaderProperty); }
            set { SetValue(HeaderProperty, value); }
        }

        public BoxStatus Status
        {
            get { return (BoxStatus)GetValue(StatusProperty); }
            set { SetValue(StatusProperty, value); }
        }

        private static void OnStatusChanged(DependencyObject obj, DependencyPropertyChangedEventArgs e)
        {
            var owner = (IconHeaderBox)obj;
            var status = (BoxStatus)e.NewValue;

            // Hidden and OK both use the accent separator and differ only in the OK icon. Error
            // alone switches to the red brush and shows the error text.
            switch (status)
            {
                case BoxStatus.Hidden:
                    {
                        owner.separator.Fill = owner.separatorNormalBrush;
                        owner.okIcon.Visibility = Visibility.Collapsed;
                        owner.errorText.Visibility = Visibility.Collapsed;
                        break;
                    }

                case BoxStatus.OK:
                    {
                        owner.separator.Fill = owner.separatorNormalBrush;
                        owner.okIcon.Visibility = Visibility.Visible;
                        owner.errorText.Visibility = Visibility.Collapsed;
                        break;
                    }

                case BoxStatus.Error:
                    {
                        owner.separator.Fill = owner.separatorErrorBrush;
                        owner.okIcon.Visibility = Visibility.Collapsed;
                        owner.errorText.Visibility = Visibility.Visible;
                        break;
                    }

                // A value outside the three members, such as an int cast to BoxStatus, throws
                // here.
                default: throw new ArgumentException().Store("status", status);
            }
        }

        public string ErrorMessage
        {
            get { return (string)GetValue(ErrorMessageProperty); }
            set { SetValue(ErrorMessageProperty, value); }
        }

        /// <summary>
        /// This is the ContentProperty, so child elements written in XAML are assigned here.
        /// </summary>
        public object Body
        {
            get { return (object)GetValue(BodyProperty); }
            set { SetValue(BodyProperty, value); }
        }
    }
}
