using System;
using System.Linq;

namespace Zennorio.DDAR.DataTypes
{
    /// <summary>
    /// Eight bytes: the date word in the first four and the time word in the last four.
    /// </summary>
    public readonly struct RtccDateTime : IDataFrame
    {
        RtccDateTime(Byte[] bytes)
        {
            // BitConverter uses the machine's byte order, so the device bytes must be in that same
            // order.
            UInt32 dateIndicator = BitConverter.ToUInt32(bytes, 0);
            UInt32 timeIndicator = BitConverter.ToUInt32(bytes, 4);

            RtccDate = new RtccDate(dateIndicator);
            RtccTime = new RtccTime(timeIndicator);
        }

        /// <summary>Attempts to parse the bytes into a structured BCD RTCC date-time value.</summary>
        /// <param name="bytes">Raw bytes, optimally obsained from the device.</param>
        /// <param name="result">Parsed datetime value.</param>
        /// <returns></returns>
        public static Boolean TryParse(Byte[] bytes, out RtccDateTime result)
        {
            // Exactly eight bytes are required; null or any other length gives default and false.
            // A true result does not mean the BCD fields are valid, so check IsValid before using
            // Date or DateTime.
            if ((bytes?.Length ?? 0) != 8)
            {
                result = default(RtccDateTime);
                return false;
            }

            result = new RtccDateTime(bytes);
            return true;
        }

        /// <summary>Gets a value indicating whether the value is valid.</summary>
        /// <value><c>true</c> if valid; otherwise, <c>false</c>.</value>
        public Boolean IsValid => RtccDate.IsValid && RtccTime.IsValid;

        /// <summary>Gets the date part of this timestamp.</summary>
        /// <value>RTCC data indicator</value>
        public RtccDate RtccDate { get; }

        /// <summary>Gets the time part of this timestamp.</summary>
        /// <value>RTCC time indicator</value>
        public RtccTime RtccTime { get; }

        /// <summary>Gets a string value indicating the parsed time index's value, e.g. '2018. 01. 10. 09:25:15'</summary>
        public override String ToString() => RtccDate.ToString() + " " + RtccTime.ToString();

        /// <summary>Gets the timestamp's GPS-based UTC date</summary>
        /// <value>The date.</value>
        public DateTime Date =>  new DateTime(RtccDate.Year, RtccDate.Month, RtccDate.Day, 0, 0, 0, DateTimeKind.Utc);

        /// <summary>Gets the timestamp's GPS-based UTC datetime</summary>
        /// <value>The datetime.</value>
        public DateTime DateTime => new DateTime(RtccDate.Year, RtccDate.Month, RtccDate.Day, RtccTime.Hour, RtccTime.Minute, RtccTime.Second, DateTimeKind.Utc);

        /// <summary>Gets the timestamp's GPS-based UTC timeofday expressed as a timespan value.</summary>
        /// <value>The time of day.</value>
        public TimeSpan TimeOfDay => new TimeSpan(TimeSpan.TicksPerHour * RtccTime.Hour + TimeSpan.TicksPerMinute * RtccTime.Minute + TimeSpan.TicksPerSecond * RtccTime.Second);
    }
}
