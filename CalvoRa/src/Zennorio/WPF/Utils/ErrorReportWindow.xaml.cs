/*
 * Dialog that collects an email address and can reveal exception details before the user confirms
 * sending. Setting ExceptionDetails shows the details button only for non-blank text, and each
 * handler passes failures to WpfUtils.RaiseUnhandledException.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using Zennorio.Utils;

namespace Zennorio.WPF.Utils
{
	/// <summary>
	/// Interaction logic for ErrorReportWindow.xaml
	/// </summary>
	public partial class ErrorReportWindow: Window
	{
		public ErrorReportWindow()
		{
			this.InitializeComponent();
		}

		private void Window_Loaded( object sender,RoutedEventArgs e )
		{
			try
			{
				// Uses the size the window first laid out at as its minimum, so it cannot be
				// shrunk below that layout.
				this.MinWidth = ActualWidth;
				this.MinHeight = ActualHeight;
				Email_TextBox.Focus();
				Email_TextBox.Select( Email?.Length ?? 0, 0 );
			}
			catch( Exception ex )
			{
				WpfUtils.RaiseUnhandledException( ex );
			}
		}

		public string ExceptionDetails
		{
			get => this._exceptionDetails;
			set
			{
				this._exceptionDetails = value;
				ShowDetails_Button.Visibility = String.IsNullOrWhiteSpace( value ) ? Visibility.Collapsed : Visibility.Visible;
			}
		}

		public string Email
		{
			get => Email_TextBox.Text;
			set => Email_TextBox.Text = value;
		}

		private void Send_Button_Click( object sender,RoutedEventArgs e )
		{
			try
			{
				this.DialogResult = true;
			}
			catch( Exception ex )
			{
				WpfUtils.RaiseUnhandledException( ex );
			}
		}

		private void ShowDetails_Button_Click( object sender,RoutedEventArgs e )
		{
			try
			{
				if( String.IsNullOrEmpty( this.ExceptionDetails ) ) return;

				// Raises the minimum height by 300 to make room for the details box before it
				// becomes visible.
				this.MinHeight += 300;
				ResizeMode = ResizeMode.CanResizeWithGrip;
				ExceptionDetails_TextBox.Text = this.ExceptionDetails;
				ExceptionDetails_TextBox.Visibility = Visibility.Visible;

				var prevSize = WindowRect.From( this );
				// Apply old size to window
				prevSize.ApplyTo( this );
			}
			catch( Exception ex )
			{
				WpfUtils.RaiseUnhandledException( ex );
			}
			finally
			{
				// Runs even when the details are empty or a step throws, so the button goes away
				// after the first click; Hidden keeps its layout space, unlike Collapsed.
				ShowDetails_Button.Visibility = Visibility.Hidden;
			}
		}
	}
}
