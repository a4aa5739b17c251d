using System;
using System.Text;

namespace Zennorio.DDAR.DataTypes
{
    public partial struct NmeaMessage
    {
        /// <summary>
        /// Keeps up to MAX_CHARS - 1 bytes of the sentence (zero-terminated) for RawMessage, and
        /// takes time and position from an RMC sentence. Without a fix, Latitude and Longitude are
        /// NaN; a sentence that is not a parseable RMC gives IsValid false.
        /// </summary>
        private unsafe NmeaMessage(byte[] bytes)
        {
            this = default;

            if (bytes != null)
            {
                fixed (byte* pDst = &charBuffer.FixedElementField)
                {
                    InclinometerString.CopyStringTo(pDst, bytes, MAX_CHARS);
                }
            }

            string nmea = bytes == null ? null : Encoding.ASCII.GetString(bytes);
            IsValid = TryParse(nmea, out DateTimeOffset time, out double latitude, out double longitude);
            Time = IsValid ? time.UtcDateTime : (DateTime?)null;
            Latitude = latitude;
            Longitude = longitude;
        }
    }
}
