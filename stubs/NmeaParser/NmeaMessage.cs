// Stand-in for NmeaParser.Nmea.NmeaMessage of the NmeaParser library: parses one NMEA 0183
// sentence, checks its checksum and returns the typed message (only GPRMC is known here).
using System;
using System.Globalization;

namespace NmeaParser.Nmea
{
	public abstract class NmeaMessage
	{
		protected NmeaMessage(string messageType, string[] messageParts)
		{
			MessageType = messageType;
			MessageParts = messageParts;
		}

		/// <summary>Talker and sentence id, e.g. "GPRMC".</summary>
		public string MessageType { get; }

		/// <summary>The comma separated fields after the sentence id.</summary>
		public string[] MessageParts { get; }

		/// <summary>
		/// Parses "$TTSSS,f1,f2,...*hh". The checksum (XOR of the characters between '$' and '*',
		/// two hex digits) is required and must match.
		/// </summary>
		public static NmeaMessage Parse(string message)
		{
			if (message == null)
				throw new ArgumentNullException(nameof(message));
			if (message.Length < 2 || message[0] != '$')
				throw new FormatException("An NMEA sentence starts with '$'.");

			int star = message.IndexOf('*');
			if (star < 0)
				throw new FormatException("The NMEA sentence has no checksum.");
			if (message.Length != star + 3)
				throw new FormatException("The NMEA checksum must be two hex digits at the end of the sentence.");
			if (!byte.TryParse(message.Substring(star + 1, 2), NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out byte expected))
				throw new FormatException("The NMEA checksum is not a hex number.");

			byte actual = 0;
			for (int i = 1; i < star; i++)
			{
				char c = message[i];
				if (c > 0x7F)
					throw new FormatException("An NMEA sentence holds only ASCII characters.");
				actual ^= (byte)c;
			}
			if (actual != expected)
				throw new FormatException($"NMEA checksum mismatch: expected {expected:X2}, computed {actual:X2}.");

			string[] fields = message.Substring(1, star - 1).Split(',');
			string type = fields[0];
			string[] parts = new string[fields.Length - 1];
			Array.Copy(fields, 1, parts, 0, parts.Length);

			switch (type)
			{
				case "GPRMC":
					return new Gps.Gprmc(type, parts);
				default:
					throw new NotSupportedException($"Unsupported NMEA sentence: {type}");
			}
		}

		/// <summary>
		/// Converts "ddmm.mmmm" (or "dddmm.mmmm") and a hemisphere letter to signed degrees.
		/// Empty fields (a receiver without a fix) throw, like any other unreadable field.
		/// </summary>
		internal static double ParseCoordinate(string value, string hemisphere, string positive, string negative)
		{
			if (string.IsNullOrEmpty(value) || string.IsNullOrEmpty(hemisphere))
				throw new FormatException("The NMEA sentence holds no position.");

			if (!double.TryParse(value, NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out double raw))
				throw new FormatException($"Invalid NMEA coordinate: \"{value}\"");

			double degrees = Math.Floor(raw / 100);
			double minutes = raw - (degrees * 100);
			if (minutes >= 60)
				throw new FormatException($"Invalid NMEA coordinate minutes: \"{value}\"");

			double result = degrees + (minutes / 60);
			if (hemisphere == negative)
				return -result;
			if (hemisphere == positive)
				return result;
			throw new FormatException($"Invalid NMEA hemisphere: \"{hemisphere}\"");
		}
	}
}
