/*
 * Turns a critical wind pressure into a safety factor against the pressure of a reference wind
 * speed, and maps that factor to a risk band.
 */
using System;

using CalvoRa.Model;
using CalvoRa.Model.Common;

using Mechanical3.Core;

namespace CalvoRa.Model.Server
{
    public static class SafetyFactor
    {
        public static double GetSafetyFactor(double Pcritical, double PcriticalError, double referenceWindSpeedInKmh)
        {
            // NaN pressure inputs come back as NaN rather than throwing.
            if (double.IsNaN(Pcritical) || double.IsNaN(PcriticalError))
                return double.NaN;

            if (double.IsNaN(referenceWindSpeedInKmh) || double.IsInfinity(referenceWindSpeedInKmh))
                throw NamedArgumentException.Store(nameof(referenceWindSpeedInKmh), referenceWindSpeedInKmh);

            double windPressureInPa = AnemometerData.GetWindPressureInPa(referenceWindSpeedInKmh);

            // Subtracting the error uses the lower bound of the critical pressure.
            double safetyFactor = (Pcritical - PcriticalError) / windPressureInPa;

            return safetyFactor;
        }

        public static SafetyFactorRisk GetRisk(double safetyFactor)
        {
            if (double.IsNaN(safetyFactor) || double.IsInfinity(safetyFactor))
                throw new ArgumentException().Store(nameof(safetyFactor), safetyFactor);

            // For example, 0.8 is High, 1.2 is Moderate, and 1.5 or more is Low.
            if (safetyFactor < 1.0)
                return SafetyFactorRisk.High;

            if (safetyFactor < 1.5)
                return SafetyFactorRisk.Moderate;

            return SafetyFactorRisk.Low;
        }
    }
}
