/*
 * Maps a results message's severity to the brush used to draw it: red for errors, a dark gold for
 * warnings and gray for info. A null message gives no brush, a severity outside these three throws
 * NotImplementedException, and converting back is not supported.
 */
using CalvoRa.ViewModels;
using Mechanical3.MVVM;
using System;
using System.Windows.Media;

namespace CalvoRa {
	public class SafetyFactorErrorColorConverter : SimpleConverterBase<ResultsViewModel.ErrorMessageViewModel, Brush> {

		static readonly Brush ErrorColor = Brushes.Red;

		static readonly Brush WarningColor = new SolidColorBrush(Color.FromRgb(173, 124, 1)); // Easy to read "gold"/orange (#AD7C01).

		static readonly Brush InfoColor = Brushes.Gray;

		public override Brush Convert(ResultsViewModel.ErrorMessageViewModel vm) {
			if(vm == null) { return null; }

			switch (vm.Level) {
				case ResultsViewModel.ErrorMessageViewModel.Severity.Error: return ErrorColor;
				case ResultsViewModel.ErrorMessageViewModel.Severity.Warning: return WarningColor;
				case ResultsViewModel.ErrorMessageViewModel.Severity.Info: return InfoColor;
				default: throw new NotImplementedException();
			}
		}

		public override ResultsViewModel.ErrorMessageViewModel ConvertBack(Brush value) {
			throw new NotSupportedException();
		}
	}
}
