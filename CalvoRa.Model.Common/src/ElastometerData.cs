using System;
using System.Linq;

namespace CalvoRa.Model.Common
{
    /// <summary>
    /// One strain reading of the two elastometer channels. Strains are relative (the UI shows them
    /// ×1000 as ‰).
    /// </summary>
    public readonly struct ElastometerData : ITimestampedData
    {
        private ElastometerData(DateTime timestamp, float strain1, float strain2)
        {
            if (timestamp.Kind == DateTimeKind.Unspecified)
                throw new ArgumentException("DateTimeKind.Unspecified is not supported!", nameof(timestamp));

            this.Timestamp = timestamp;
            this.Strain1 = strain1;
            this.Strain2 = strain2;
        }

        public DateTime Timestamp { get; }

        public float Strain1 { get; }

        public float Strain2 { get; }

        /// <summary>
        /// A measured strain pair, as the parsers produce it. Both values must be finite.
        /// </summary>
        public static ElastometerData FromRelativeStrain(DateTime timestamp, float strain1, float strain2)
        {
            if (float.IsNaN(strain1) || float.IsInfinity(strain1))
                throw new ArgumentOutOfRangeException(nameof(strain1), strain1, "Invalid strain!");
            if (float.IsNaN(strain2) || float.IsInfinity(strain2))
                throw new ArgumentOutOfRangeException(nameof(strain2), strain2, "Invalid strain!");

            return new ElastometerData(timestamp, strain1, strain2);
        }

        /// <summary>
        /// A strain pair relative to a moving baseline (measured value minus baseline); the values
        /// may be negative.
        /// </summary>
        public static ElastometerData FromBaselineCorrection(DateTime timestamp, float strain1, float strain2)
        {
            return new ElastometerData(timestamp, strain1, strain2);
        }

        /// <summary>
        /// The same strains at another time.
        /// </summary>
        public static ElastometerData WithTimestamp(ElastometerData data, DateTime timestamp)
        {
            return new ElastometerData(timestamp, data.Strain1, data.Strain2);
        }

        /// <summary>
        /// The total strain √(s1² + s2²).
        /// </summary>
        public static float GetTotal(float strain1, float strain2)
        {
            return (float)Math.Sqrt((double)strain1 * strain1 + (double)strain2 * strain2);
        }

        /// <summary>
        /// Returns true when the samples that carry strain (both strains non-zero, data ordered by
        /// time) span at least <paramref name="minDuration"/>. Otherwise <paramref name="invalidDuration"/>
        /// is the span found (last − first such sample; zero without one); it is null when the
        /// duration is valid.
        /// </summary>
        public static bool HasValidDataDuration(ElastometerData[] data, TimeSpan minDuration, out TimeSpan? invalidDuration)
        {
            var strained = (data ?? new ElastometerData[0]).Where(d => d.Strain1 != 0 && d.Strain2 != 0).ToArray();
            TimeSpan duration = strained.Length == 0
                ? TimeSpan.Zero
                : strained[strained.Length - 1].Timestamp - strained[0].Timestamp;

            if (strained.Length != 0 && duration >= minDuration)
            {
                invalidDuration = null;
                return true;
            }

            invalidDuration = duration;
            return false;
        }
    }
}
