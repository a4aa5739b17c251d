/*
 * Fills the password box from the login view model when that view model becomes the DataContext,
 * and lets Enter in a text box run the login button's command once both email and password are
 * non-empty. Exceptions in these handlers go to MechanicalApp.EnqueueException and are not
 * rethrown.
 */
using System;
using System.Security;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using CalvoRa.ViewModels;
using Mechanical3.Core;

namespace CalvoRa.Views
{
	public partial class LoginView : UserControl
	{
		public LoginView()
		{
			InitializeComponent();
		}

		private void UserControl_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
		{
			try
			{
				// The as-cast yields null for any other DataContext, and in that case the password
				// box is left untouched.
				var vm = DataContext as LoginViewModel;
				if (vm.NullReference())
					return;

				passwordBox.Password = vm.TryGetLastPassword();
			}
			catch (Exception exc)
			{
				MechanicalApp.EnqueueException(exc);
			}
		}

		private void ClickLoginIfFieldsNotEmpty()
		{
			if (string.IsNullOrWhiteSpace(emailTextBox.Text))
				return;

			// A null SecurePassword counts as length zero, so no login is attempted.
			int passwordLength = passwordBox.SecurePassword?.Length ?? 0;
			if (passwordLength == 0)
				return;

			var command = loginButton.Command;
			// The PasswordBox itself is the command parameter, not its text.
			if (command.CanExecute(passwordBox))
				command.Execute(passwordBox);
		}

		private void TextBox_PreviewKeyDown(object sender, KeyEventArgs e)
		{
			try
			{
				if (e.Key == Key.Return || e.Key == Key.Enter)
				{
					// Enter is consumed even when a field is empty and no login runs.
					e.Handled = true;
					ClickLoginIfFieldsNotEmpty();
				}
			}
			catch (Exception exc)
			{
				MechanicalApp.EnqueueException(exc);
			}
		}
	}
}
