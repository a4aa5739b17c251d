using System;
using System.Windows;
using Mechanical3.Core;
using Mechanical3.MVVM;

namespace CalvoRa {
	/// <summary>
	/// Converter for <see cref="bool"/> values that returns is it's value <see cref="True"/> or <see cref="False"/>.
	/// </summary>
	public class BoolToVisibilityConverter : SimpleConverterBase<bool, Visibility> {
		/// <summary>
		/// <see cref="Visibility"/> returned when binding value is <see langword="true"/>/
		/// </summary>
		public Visibility True { get; set; }

		/// <summary>
		/// <see cref="Visibility"/> returned when binding value is <see langword="false"/>/
		/// </summary>
		public Visibility False { get; set; }

		/// <inheritdoc />
		public override Visibility Convert(bool value) {
			// Any false input maps to False, so a value equal to both True and False converts back
			// as true.
			if (value != true)
				return False;
			return True;
		}

		/// <inheritdoc />
		public override bool ConvertBack(Visibility value) {
			if (value == True)
				return true;
			if (value == False)
				return false;
			// A visibility matching neither property cannot be mapped back, so it is rejected
			// rather than guessed.
			throw new ArgumentException().Store("value", value).Store("True", True).Store("False", False);
		}
	}
}
