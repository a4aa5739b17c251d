using System;
using System.Linq;
using System.Globalization;

namespace Zennorio.DDAR.DataTypes
{
    /// <summary>Indicates the geographic location represented as (x,y) GPS location data.</summary>
    public readonly struct GpsPos : IDataFrame
    {
        /// <summary>Initializes a new instance of the <see cref="GpsPos"/> structure.</summary>
        /// <param name="latitude">The x-position.</param>
        /// <param name="longitude">The y-position.</param>
        public GpsPos(Single latitude, Single longitude) => (Latitude, Longitude) = (latitude, longitude);

        /// <summary>Tries to parse the specified raw byte array.</summary>
        /// <param name="bytes">The raw data, obtained from the inclinometer.</param>
        /// <param name="result">The result.</param>
        /// <returns><c>true</c> if the data was parsed successfully, <c>false</c> if not.</returns>
        public static Boolean TryParse(Byte[] bytes, out GpsPos result)
        {
            // Exactly eight bytes: latitude as a Single at offset 0 and longitude at offset 4, in
            // machine byte order. Range is not checked here. IsValid later requires finite values
            // with |latitude| ≤ 90 and |longitude| ≤ 180.
            if ((bytes?.Length ?? 0) != 8)
            {
                result = default(GpsPos);
                return false;
            }

            Single latitude = BitConverter.ToSingle(bytes, 0);
            Single longitude = BitConverter.ToSingle(bytes, 4);
            result = new GpsPos(latitude, longitude);
            return true;
        }

        ///<summary>Gets a bool value indicating whether the data is valid.</summary>
        ///<value><c>true</c> if the GPSData is valid; otherwise, <c>false</c>.</value>
        public Boolean IsValid =>
            !Single.IsNaN(Latitude)      && !Single.IsNaN(Longitude) &&
            !Single.IsInfinity(Latitude) && !Single.IsInfinity(Longitude) &&
            Math.Abs(Latitude) <= 90 && Math.Abs(Longitude) <= 180;

        /// <summary>Gets the latitude part of the represented GPS location data.</summary>
        /// <value>The latitude (horizontal) value.</value>
        public Single Latitude { get; }

        /// <summary>Gets the longitude part of the represented GPS location data.</summary>
        /// <value>The longitude (vertical) value.</value>
        public Single Longitude { get; }

        ///<summary>Converts the represented values to a human-readable structured textual form.</summary>
        public override String ToString()
        {
            // Invalid values are still printed after the tag. 'R' keeps enough digits to
            // round-trip each Single, right-aligned in 11 characters.
            var invalidTag = IsValid ? String.Empty : "INVALID_COORDINATES: ";
            return invalidTag + string.Format(CultureInfo.InvariantCulture, "{0,11:R}; {1,11:R}", Latitude, Longitude);
        }
    }
}
