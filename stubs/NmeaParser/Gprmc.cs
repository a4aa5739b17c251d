// Stand-in for NmeaParser.Nmea.Gps.Gprmc of the NmeaParser library: the GPS
// "Recommended Minimum" (RMC) sentence, read for its latitude and longitude (a sentence
// without a position does not parse).
namespace NmeaParser.Nmea.Gps
{
	public class Gprmc : NmeaMessage
	{
		// $GPRMC,hhmmss.ss,A,llll.ll,a,yyyyy.yy,a,speed,course,ddmmyy,variation,E/W*hh
		internal Gprmc(string type, string[] parts)
			: base(type, parts)
		{
			if (parts.Length < 6)
				throw new System.FormatException("A GPRMC sentence has at least 6 fields.");

			Latitude = ParseCoordinate(parts[2], parts[3], "N", "S");
			Longitude = ParseCoordinate(parts[4], parts[5], "E", "W");
		}

		/// <summary>Signed degrees, north positive.</summary>
		public double Latitude { get; }

		/// <summary>Signed degrees, east positive.</summary>
		public double Longitude { get; }
	}
}
