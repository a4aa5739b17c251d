using System;

namespace CalvoRa.Model.Common
{
    /// <summary>
    /// One wind reading: UTC (or local) time, direction in degrees and speed in km/h.
    /// </summary>
    public readonly struct AnemometerData : ITimestampedData
    {
        /// <summary>
        /// Air density used for the dynamic wind pressure (DIN 1055-4), in kg/m³.
        /// </summary>
        private const double AirDensity = 1.25;

        /// <summary>
        /// With <paramref name="validate"/> the arguments are checked: the time must be Utc or
        /// Local, the direction at most 360° (rounding 359.6 gives 360), the speed a finite,
        /// non-negative number. Intermediate values (raw or filtered readings, shifted copies) skip
        /// the check.
        /// </summary>
        public AnemometerData(DateTime timestamp, ushort directionInDegrees, float speedInKmh, bool validate)
        {
            if (validate)
            {
                if (timestamp.Kind == DateTimeKind.Unspecified)
                    throw new ArgumentException("DateTimeKind.Unspecified is not supported!", nameof(timestamp));
                if (directionInDegrees > 360)
                    throw new ArgumentOutOfRangeException(nameof(directionInDegrees), directionInDegrees, "Invalid wind direction!");
                if (float.IsNaN(speedInKmh) || float.IsInfinity(speedInKmh) || speedInKmh < 0)
                    throw new ArgumentOutOfRangeException(nameof(speedInKmh), speedInKmh, "Invalid wind speed!");
            }

            this.Timestamp = timestamp;
            this.DirectionInDegrees = directionInDegrees;
            this.SpeedInKmh = speedInKmh;
        }

        public DateTime Timestamp { get; }

        public ushort DirectionInDegrees { get; }

        public float SpeedInKmh { get; }

        /// <summary>
        /// Dynamic wind pressure q = ½·ρ·v² with ρ = 1.25 kg/m³ and v in m/s (DIN 1055-4).
        /// For example 120 km/h gives 694.4 Pa.
        /// </summary>
        public static double GetWindPressureInPa(double speedInKmh)
        {
            double speedInMps = speedInKmh / 3.6;
            return 0.5 * AirDensity * speedInMps * speedInMps;
        }

        /// <summary>
        /// The inverse of <see cref="GetWindPressureInPa"/>: v = 3.6·√(2·q/ρ) km/h.
        /// </summary>
        public static double GetWindSpeedInKmh(double windPressureInPa)
        {
            return 3.6 * Math.Sqrt(2.0 * windPressureInPa / AirDensity);
        }
    }
}
