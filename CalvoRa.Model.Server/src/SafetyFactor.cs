/*
 * Turns a critical pressure and its error into a safety factor relative to the wind pressure at a
 * reference speed, and sorts that factor into a risk band.
 */
using CalvoRa.Model.Common;
using Mechanical3.Core;
using System;

namespace CalvoRa.Model.Server
{
	public static class SafetyFactor
	{
		public static double GetSafetyFactor(double Pcritical, double PcriticalError, double referenceWindSpeedInKmh)
		{
			// NaN in the pressure inputs gives NaN instead of an exception, while a bad wind speed
			// throws.
			if(double.IsNaN(Pcritical) || double.IsNaN(PcriticalError))
				return double.NaN;

			if(double.IsNaN(referenceWindSpeedInKmh) || double.IsInfinity(referenceWindSpeedInKmh))
				throw NamedArgumentException.Store("referenceWindSpeedInKmh", referenceWindSpeedInKmh);

			double windPressure = AnemometerData.GetWindPressureInPa(referenceWindSpeedInKmh);
			// Subtracting the error means the factor uses the lower end of the critical pressure.
			return (Pcritical - PcriticalError) / windPressure;
		}

		public static SafetyFactorRisk GetRisk(double safetyFactor)
		{
			if(double.IsNaN(safetyFactor) || double.IsInfinity(safetyFactor))
				throw new ArgumentException().Store(nameof(safetyFactor), safetyFactor);

			// Factors below 1 are High, 1 up to below 1.5 are Medium, and 1.5 or more are Low. For
			// example, 1.2 is Medium and 1.5 is Low.
			if(safetyFactor < 1.0)
				return SafetyFactorRisk.High;

			if(safetyFactor < 1.5)
				return SafetyFactorRisk.Medium;

			return SafetyFactorRisk.Low;
		}
	}
}
