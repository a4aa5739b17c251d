/*
 * Returns NullValue for a null input and its negation for any other input, so setting NullValue to
 * true makes null map to true.
 */
using System;
using Mechanical3.MVVM;

namespace CalvoRa {
	public class NullToBoolConverter : SimpleConverterBase<object, bool> {
		public bool NullValue { get; set; }

		public override bool Convert(object obj) {
			if(obj == null) { return NullValue; }
			else { return !NullValue; }
		}

		public override object ConvertBack(bool value) {
			throw new NotSupportedException();
		}
	}
}
