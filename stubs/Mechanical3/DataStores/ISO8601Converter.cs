// Stand-in for Mechanical3 (outside library, not served): Mechanical3.DataStores.ISO8601Converter.
using System;
using System.Globalization;
using Mechanical3.Core;

namespace Mechanical3.DataStores
{
    /// <summary>
    /// ISO 8601 text for <see cref="DateTime"/>, <see cref="DateTimeOffset"/> and <see cref="TimeSpan"/>,
    /// written down to a fixed precision (later digits are cut off, not rounded):
    /// <list type="bullet">
    /// <item>DateTime: "2000-12-31T23:59Z" / "…:59Z" / "…:59.999Z"; local times carry their offset
    /// ("+02:00"). Text without an offset is read as UTC; every parsed value is UTC.</item>
    /// <item>DateTimeOffset: the same, with its offset ("Z" for zero).</item>
    /// <item>TimeSpan: "[-][d.]hh:mm", "…:ss", "…:ss.fff".</item>
    /// </list>
    /// Parsing accepts each of the three precisions.
    /// </summary>
    public class ISO8601Converter : IStringConverter<DateTime>, IStringConverter<DateTimeOffset>, IStringConverter<TimeSpan>
    {
        public static readonly ISO8601Converter MinutesPrecision = new ISO8601Converter(TimeSpan.TicksPerMinute, "HH':'mm", "hh':'mm");
        public static readonly ISO8601Converter SecondsPrecision = new ISO8601Converter(TimeSpan.TicksPerSecond, "HH':'mm':'ss", "hh':'mm':'ss");
        public static readonly ISO8601Converter MillisecondsPrecision = new ISO8601Converter(TimeSpan.TicksPerMillisecond, "HH':'mm':'ss'.'fff", "hh':'mm':'ss'.'fff");

        private static readonly string[] DateTimeParseFormats =
        {
            "yyyy'-'MM'-'dd'T'HH':'mmK",
            "yyyy'-'MM'-'dd'T'HH':'mm':'ssK",
            "yyyy'-'MM'-'dd'T'HH':'mm':'ss'.'FFFFFFFK",
        };

        private static readonly string[] TimeSpanParseFormats =
        {
            "hh':'mm",
            "hh':'mm':'ss",
            "hh':'mm':'ss'.'FFFFFFF",
            "d'.'hh':'mm",
            "d'.'hh':'mm':'ss",
            "d'.'hh':'mm':'ss'.'FFFFFFF",
        };

        private readonly long precisionTicks;
        private readonly string timeOfDayFormat;
        private readonly string timeSpanFormat;

        private ISO8601Converter(long precisionTicks, string timeOfDayFormat, string timeSpanFormat)
        {
            this.precisionTicks = precisionTicks;
            this.timeOfDayFormat = timeOfDayFormat;
            this.timeSpanFormat = timeSpanFormat;
        }

        /// <summary>
        /// <paramref name="value"/> with the digits below the precision cut off (same Kind).
        /// </summary>
        public DateTime Truncate(DateTime value)
        {
            return new DateTime(value.Ticks - (value.Ticks % precisionTicks), value.Kind);
        }

        /// <summary>
        /// <paramref name="value"/> with the digits below the precision cut off (towards zero).
        /// </summary>
        public TimeSpan Truncate(TimeSpan value)
        {
            return new TimeSpan(value.Ticks - (value.Ticks % precisionTicks));
        }

        public string ToString(DateTime obj)
        {
            return obj.ToString("yyyy'-'MM'-'dd'T'" + timeOfDayFormat + "K", CultureInfo.InvariantCulture);
        }

        public string ToString(DateTimeOffset obj)
        {
            string text = obj.ToString("yyyy'-'MM'-'dd'T'" + timeOfDayFormat, CultureInfo.InvariantCulture);
            return text + (obj.Offset == TimeSpan.Zero ? "Z" : obj.ToString("zzz", CultureInfo.InvariantCulture));
        }

        public string ToString(TimeSpan obj)
        {
            string format = (obj.Days != 0 ? "d'.'" : string.Empty) + timeSpanFormat;
            string text = obj.ToString(format, CultureInfo.InvariantCulture);
            return obj < TimeSpan.Zero ? "-" + text : text;
        }

        public bool TryParse(string str, out DateTime obj)
        {
            if (str != null
             && DateTime.TryParseExact(str.Trim(), DateTimeParseFormats, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out obj))
                return true;

            obj = default(DateTime);
            return false;
        }

        public bool TryParse(string str, out DateTimeOffset obj)
        {
            if (str != null
             && DateTimeOffset.TryParseExact(str.Trim(), DateTimeParseFormats, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out obj))
                return true;

            obj = default(DateTimeOffset);
            return false;
        }

        public bool TryParse(string str, out TimeSpan obj)
        {
            if (str != null)
            {
                str = str.Trim();
                bool negative = str.StartsWith("-", StringComparison.Ordinal);
                if (TimeSpan.TryParseExact(negative ? str.Substring(1) : str, TimeSpanParseFormats, CultureInfo.InvariantCulture, out obj))
                {
                    if (negative)
                        obj = obj.Negate();
                    return true;
                }
            }

            obj = default(TimeSpan);
            return false;
        }
    }
}
