using System;
using System.Windows;
using Mechanical3.Core;
using Mechanical3.MVVM;

namespace CalvoRa {
	/// <summary>
	/// Converter for <see cref="bool"/> values that returns is it's value <see cref="True"/> or <see cref="False"/>.
	/// </summary>
	public class BoolToThicknessConverter : SimpleConverterBase<bool, Thickness> {
		/// <summary>
		/// <see cref="Thickness"/> returned when binding value is <see langword="true"/>/
		/// </summary>
		public Thickness True { get; set; }

		/// <summary>
		/// <see cref="Thickness"/> returned when binding value is <see langword="false"/>/
		/// </summary>
		public Thickness False { get; set; }

		/// <inheritdoc />
		public override Thickness Convert(bool value) {
			// Any false input maps to False, so a value equal to both True and False converts back
			// as true.
			if (value != true)
				return False;
			return True;
		}

		/// <inheritdoc />
		public override bool ConvertBack(Thickness value) {
			if (value == True)
				return true;
			if (value == False)
				return false;
			// A thickness matching neither property cannot be mapped back, so it is rejected
			// rather than guessed.
			throw new ArgumentException().Store("value", value).Store("True", True).Store("False", False);
		}
	}
}
