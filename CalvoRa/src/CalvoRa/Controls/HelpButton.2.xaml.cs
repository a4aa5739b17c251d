using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Mechanical3.Core;
using MahApps.Metro.IconPacks;
using Mechanical3.MVVM;

namespace CalvoRa.Controls
{
	/// <summary>
	/// Interaction logic for HelpButton.xaml
	/// </summary>
	public partial class HelpButton : UserControl
	{
		/// <summary>
		/// A null default means the icon starts hidden until HelpText is set.
		/// </summary>
		public static readonly DependencyProperty HelpTextProperty = DependencyProperty.Register("HelpText", typeof(string), typeof(HelpButton),
			new FrameworkPropertyMetadata(null, new PropertyChangedCallback(OnHelpTextChanged)));

		public static readonly DependencyProperty HelpIconProperty = DependencyProperty.Register("HelpIcon", typeof(PackIconModernKind), typeof(HelpButton),
			new FrameworkPropertyMetadata(PackIconModernKind.QuestionCircle));

		private Brush normalBrush;
		private Brush mouseOverBrush;
		private Brush mouseDownBrush;
		private Brush missingBrush;

		private enum ColorStatus : byte { Ready, MouseOver, MouseDown };
		private ColorStatus colorStatus;

		/// <summary>
		/// Static constructor
		/// </summary>
		static HelpButton()
		{
			WpfDesigner.Mechanical3DesignerInitialization();
		}

		/// <summary>
		/// Constructor
		/// </summary>
		public HelpButton()
		{
			InitializeComponent();
			InitializeColors();
		}

		/// <summary>
		/// Popup content
		/// </summary>
		public string HelpText
		{
			get { return (string)GetValue(HelpTextProperty); }
			set { SetValue(HelpTextProperty, value); }
		}

		/// <summary>
		/// Update styling if help text changes
		/// </summary>
		private static void OnHelpTextChanged(DependencyObject obj, DependencyPropertyChangedEventArgs e)
		{
			var c = (HelpButton)obj;
			// This recolours at once when the text changes, so clearing the text hides the icon.
			c.SetForeground();
		}

		/// <summary>
		/// The icon that's shown
		/// </summary>
		public PackIconModernKind HelpIcon
		{
			get { return (PackIconModernKind)GetValue(HelpIconProperty); }
			set { SetValue(HelpIconProperty, value); }
		}

		/// <summary>
		/// Set colors
		/// </summary>
		public void SetColors(Brush normal, Brush mouseOver, Brush mouseDown)
		{
			if (normal.NullReference()) { throw new ArgumentNullException(nameof(normal)).StoreFileLine(); }
			if (mouseOver.NullReference()) { throw new ArgumentNullException(nameof(mouseOver)).StoreFileLine(); }
			if (mouseDown.NullReference()) { throw new ArgumentNullException(nameof(mouseDown)).StoreFileLine(); }

			normalBrush = normal;
			mouseOverBrush = mouseOver;
			mouseDownBrush = mouseDown;
			// missingBrush is only set here, so it stays null until SetColors has run once.
			missingBrush = Brushes.Transparent;
		}

		private void InitializeColors()
		{
			// Application.Current.Resources must contain "AccentColorBrush" as a SolidColorBrush.
			// If the key is missing, the null check in SetColors throws.
			SetColors(Brushes.Gray, Brushes.DimGray, (SolidColorBrush)Application.Current.Resources["AccentColorBrush"]);

			// Every access to colorStatus takes the lock on helpGrid, so readers and writers agree
			// on one monitor.
			lock (helpGrid)
			{
				colorStatus = ColorStatus.Ready;
			}

			SetForeground();
		}

		private void Grid_MouseEnter(object sender, System.Windows.Input.MouseEventArgs e)
		{
			lock (helpGrid)
			{
				colorStatus = ColorStatus.MouseOver;
			}

			SetForeground();
		}

		private void Grid_MouseLeave(object sender, System.Windows.Input.MouseEventArgs e)
		{
			// if the popup isn't open, revert to default gray
			if (!HelpPopup.IsOpen)
			{
				lock (helpGrid)
				{
					colorStatus = ColorStatus.Ready;
				}
			}

			SetForeground();
		}

		private void HelpPopup_Opened(object sender, EventArgs e)
		{
			lock (helpGrid)
			{
				colorStatus = ColorStatus.MouseDown;
			}

			SetForeground();
		}

		private void HelpPopup_Closed(object sender, EventArgs e)
		{
			lock (helpGrid)
			{
				// When the popup closes, the pointer may still be over the icon. In that case it
				// returns to the hover colour instead of the normal one.
				colorStatus = helpGrid.IsMouseOver ? ColorStatus.MouseOver : ColorStatus.Ready;
			}

			SetForeground();
		}

		private void SetForeground()
		{
			// If there is no help text, or only whitespace, the icon is drawn transparent whatever
			// the pointer state. It keeps its layout space, and it can still be clicked.
			if (HelpText.NullOrWhiteSpace())
			{
				Foreground = missingBrush;
				return;
			}

			ColorStatus c;

			lock (helpGrid)
			{
				c = colorStatus;
			}

			switch (c)
			{
				case ColorStatus.Ready:
					Foreground = normalBrush;
					return;
				case ColorStatus.MouseOver:
					Foreground = mouseOverBrush;
					return;
				case ColorStatus.MouseDown:
					Foreground = mouseDownBrush;
					// The popup border only takes a colour in the open state, so it keeps the
					// open-state brush after closing.
					helpPopupBorder.BorderBrush = mouseDownBrush;
					return;
				default:
					throw new Exception().Store("status", c);
			}
		}
	}
}
