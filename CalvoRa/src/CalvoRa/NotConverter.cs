using System;
using System.Windows;
using Mechanical3.MVVM;

namespace CalvoRa {
	/// <summary>
	/// Converter for <see cref="bool"/> values that returns their negation.
	/// </summary>
	public class NotConverter : SimpleConverterBase<bool, bool> {
		/// <inheritdoc />
		public override bool Convert(bool value) {
			// Negation is its own inverse, so Convert and ConvertBack are identical.
			return !value;
		}

		/// <inheritdoc />
		public override bool ConvertBack(bool value) {
			return !value;
		}
	}
}
