using System;

namespace CalvoRa.Model.Common
{
    /// <summary>
    /// One tilt reading: time and the X and Y inclination in degrees.
    /// </summary>
    public readonly struct InclinometerData : ITimestampedData
    {
        public InclinometerData(DateTime timestamp, float x, float y)
        {
            this.Timestamp = timestamp;
            this.X = x;
            this.Y = y;
        }

        public DateTime Timestamp { get; }

        /// <summary>
        /// Inclination around the X axis, in degrees.
        /// </summary>
        public float X { get; }

        /// <summary>
        /// Inclination around the Y axis, in degrees.
        /// </summary>
        public float Y { get; }

        /// <summary>
        /// The total inclination √(x² + y²).
        /// </summary>
        public static float GetTotal(float x, float y)
        {
            return (float)Math.Sqrt((double)x * x + (double)y * y);
        }
    }
}
