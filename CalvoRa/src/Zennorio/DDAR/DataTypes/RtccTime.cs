using System;
using System.Globalization;

namespace Zennorio.DDAR.DataTypes
{
    /// <summary>
    /// BCD time packed in a UInt32: seconds in bits 8-14, minutes in bits 16-22, hours in bits
    /// 24-29. Bits 0-7 are not read. IsValid also requires seconds and minutes below 60 and hours
    /// below 24.
    /// </summary>
    public readonly struct RtccTime
    {
        /// <summary>Initializes a new instance from the raw value.</summary>
        /// <param name="rawValue">The raw BCD-encoded time value.</param>
        public RtccTime(UInt32 rawValue) => RawValue = rawValue;

        /// <summary>
        /// Raw BCD-encoded time value.
        /// </summary>
        public UInt32 RawValue { get; }

        #region Seconds

        /// <summary>
        /// Seven bits allow BCD values up to 79, which is why IsValid still caps seconds at 59.
        /// </summary>
        private Boolean TryParseSecond(out Int32 result) => BCD.TryConvertToDecimal((Byte)((RawValue >> 08) & 0b01111111), out result);

        /// <summary>Gets the seconds component of the represented timestamp</summary>
        /// <value>The seconds value.</value>
        public Int32 Second
        {
            get
            {
                // The getters ignore the conversion flag; only IsValid reports bad BCD or
                // out-of-range values.
                TryParseSecond(out Int32 result);
                return result;
            }
        }

        #endregion

        #region Minutes

        private Boolean TryParseMinute(out Int32 result) => BCD.TryConvertToDecimal((Byte)((RawValue >> 16) & 0b01111111), out result);

        /// <summary>Gets the minutes component of the represented timestamp</summary>
        /// <value>The minutes value.</value>
        public Int32 Minute
        {
            get
            {
                TryParseMinute(out Int32 result);
                return result;
            }
        }

        #endregion

        #region Hours
        private Boolean TryParseHour(out Int32 result) => BCD.TryConvertToDecimal((Byte)((RawValue >> 24) & 0b00111111), out result);

        /// <summary>Gets the hours component of the represented timestamp</summary>
        /// <value>The hours value.</value>
        public Int32 Hour
        {
            get
            {
                TryParseHour(out Int32 result);
                return result;
            }
        }
        #endregion

        /// <summary>Gets a value indicating whether the time is in a valid binary-coded decimal format</summary>
        /// <value><c>true</c> if valid; otherwise, <c>false</c>.</value>
        public Boolean IsValid =>
            TryParseSecond(out Int32 b1) && 
            TryParseMinute(out Int32 b2) && 
            TryParseHour  (out Int32 b3) && b1 < 60 && b2 < 60 && b3 < 24;
      
        /// <summary>Converts the represented value to a human-readable string.</summary>
        /// <returns>Human-readable representation</returns>
        public override String ToString() => 
            IsValid 
            ? string.Format(CultureInfo.InvariantCulture, "{0:00}:{1:00}:{2:00}", Hour, Minute, Second) 
            : "INVALID_TIME";
    }
}
