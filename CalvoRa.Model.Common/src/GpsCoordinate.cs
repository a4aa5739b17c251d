using Newtonsoft.Json;

namespace CalvoRa.Model.Common
{
    /// <summary>
    /// A GPS position in signed decimal degrees (north and east positive).
    /// </summary>
    public readonly struct GpsCoordinate
    {
        [JsonConstructor]
        public GpsCoordinate(double latitude, double longitude)
        {
            this.Latitude = latitude;
            this.Longitude = longitude;
        }

        /// <summary>
        /// The JSON name is read by reflection (see WebAPI.NullableGpsCoordinateConverter).
        /// </summary>
        [JsonProperty("latitude")]
        public double Latitude { get; }

        [JsonProperty("longitude")]
        public double Longitude { get; }
    }
}
