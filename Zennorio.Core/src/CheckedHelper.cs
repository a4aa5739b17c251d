using System;

namespace Zennorio.Core
{
    /// <summary>
    /// Conversions that report, instead of throwing or wrapping, when a value does not fit the
    /// target type (the checked-cast rule: a double is truncated toward zero).
    /// </summary>
    public static class CheckedHelper
    {
        /// <summary>
        /// False for NaN, infinities and values outside 0..65535 after truncation.
        /// </summary>
        public static bool TryConvert(double value, out ushort result)
        {
            // NaN fails both comparisons.
            if (value > -1.0 && value < ushort.MaxValue + 1.0)
            {
                result = (ushort)value;
                return true;
            }

            result = 0;
            return false;
        }

        /// <summary>
        /// False for NaN and for values beyond the float range.
        /// </summary>
        public static bool TryConvert(double value, out float result)
        {
            result = (float)value;
            if (float.IsNaN(result) || float.IsInfinity(result))
            {
                result = 0;
                return false;
            }

            return true;
        }

        public static bool TryConvert(int value, out ushort result)
        {
            if (value >= ushort.MinValue && value <= ushort.MaxValue)
            {
                result = (ushort)value;
                return true;
            }

            result = 0;
            return false;
        }
    }
}
