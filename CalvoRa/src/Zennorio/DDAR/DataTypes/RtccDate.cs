using System;
using System.Globalization;
using System.Linq;

namespace Zennorio.DDAR.DataTypes
{
    /// <summary>
    /// BCD date packed in a UInt32: weekday in bits 0-2, day in bits 8-13, month in bits 16-20,
    /// year in bits 24-31. IsValid also requires day 1-31 and month 1-12.
    /// </summary>
    public readonly struct RtccDate
    {
        /// <summary>Initializes a new instance from the raw value.</summary>
        /// <param name="rawValue">The raw BCD-encoded date value.</param>
        public RtccDate(UInt32 rawValue) => RawValue = rawValue;

        /// <summary>
        /// Raw BCD-encoded date value.
        /// </summary>
        public UInt32 RawValue { get; }

        #region Weekday

        /// <summary>
        /// Only three bits are kept, so the weekday can be 0 to 7.
        /// </summary>
        private Boolean TryParseWeekday(out Int32 result) => BCD.TryConvertToDecimal((Byte)((RawValue >> 00) & 0b00000111), out result);

        /// <summary>Gets the day of the week.</summary>
        /// <value>The day of the week.</value>
        public DayOfWeek Weekday
        {
            get
            {
                // The getters discard the conversion result; IsValid is the only place it is
                // checked.
                TryParseWeekday(out Int32 result);
                // DayOfWeek starts at Sunday = 0.
                return (DayOfWeek)result;
            }
        }

        #endregion 

        #region Day

        private Boolean TryParseDay(out Int32 result) => BCD.TryConvertToDecimal((Byte)((RawValue >> 08) & 0b00111111), out result);

        /// <summary>Gets the day.</summary>
        /// <value>The day.</value>
        public Int32 Day
        {
            get
            {
                TryParseDay(out Int32 result);
                return result;
            }
        }

        #endregion

        #region Month

        private Boolean TryParseMonth(out Int32 result) => BCD.TryConvertToDecimal((Byte)((RawValue >> 16) & 0b00011111), out result);

        /// <summary>Gets the month.</summary>
        /// <value>The month.</value>
        public Int32 Month
        {
            get
            {
                TryParseMonth(out Int32 result);
                return result;
            }
        }

        #endregion

        #region Year

        private Boolean TryParseYear(out Int32 result) => BCD.TryConvertToDecimal((Byte)((RawValue >> 24) & 0b11111111), out result);

        /// <summary>Gets the year.</summary>
        /// <value>The year.</value>
        public Int32 Year
        {
            get
            {
                TryParseYear(out Int32 result);
                // The two-digit BCD year maps into 2000 onward; for example, 0x18 gives 2018.
                return 2000 + result;
            }
        }
        #endregion

        /// <summary>Gets a value indicating whether the date is in a valid binary-coded decimal format.</summary>
        /// <value><c>true</c> if valid; otherwise, <c>false</c>.</value>
        public Boolean IsValid =>
            TryParseWeekday(out Int32 b1) &&
            TryParseDay    (out Int32 b2) &&
            TryParseMonth  (out Int32 b3) &&
            TryParseYear   (out Int32 b4) && b1 < 07 && 00 < b2 && b2 < 32 && 00 < b3 && b3 < 13;

        /// <summary>Converts the represented value to a human-readable string.</summary>
        /// <returns>Human-readable representation</returns>
        public override string ToString() => 
            IsValid 
            ? string.Format(CultureInfo.InvariantCulture, "{0:0000}. {1:00}. {2:00}.", Year, Month, Day, Weekday)
            : "INVALID_DATE";
    }
}
