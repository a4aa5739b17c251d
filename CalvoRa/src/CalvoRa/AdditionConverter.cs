using System;
using Mechanical3.MVVM;

namespace CalvoRa {
	/// <summary>
	/// Converter for <see cref="double"/> values that simply adds <see cref="Value"/> (its value).
	/// </summary>
	public class AdditionConverter : SimpleConverterBase<double, double> {
		/// <summary>
		/// Gets or sets the value added.
		/// </summary>
		public double Value { get; set; }

		/// <inheritdoc />
		public override double Convert(double value) {
			// ConvertBack subtracts the same Value, so a round trip returns the input, e.g. 3 + 2
			// = 5, then 5 - 2 = 3.
			return value + Value;
		}

		/// <inheritdoc />
		public override double ConvertBack(double value) {
			return value - Value;
		}
	}
}
