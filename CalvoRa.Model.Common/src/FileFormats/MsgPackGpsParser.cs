using System;
using Zennorio.Core;
using Mechanical3.Core;
using MsgPack;

namespace CalvoRa.Model.Common.FileFormats
{
	/// <summary>
	/// Parser for .msgpack-GPS files containing MessagePack data with <see cref="GpsCoordinate"/> entries.
	/// </summary>
	public class MsgPackGpsParser : MsgPackParsedFormatBase<GpsCoordinate>
	{
		#region Constants

		private static class Keys
		{
			internal const string Latitude = "latitude";
			internal const string Longitude = "longitude";
		}

		#endregion
		#region Properties

		/// <summary>
		/// The formats name.
		/// </summary>
		public static string FormatName => "Parsed GPS (MessagePack)";

		#endregion
		#region Inheritance of MsgPackParserBase

		/// <summary>File format name.</summary>
		public override string FileFormatName => FormatName;

		/// <summary>The format's current major version.</summary>
		protected override int MajorVersion => 1;

		/// <summary>The format's current minor version.</summary>
		protected override int MinorVersion => 0;

		/// <summary>
		/// Writes the data to raw bytes.
		/// </summary>
		protected override void SerializeTo (Packer packer, GpsCoordinate data)
		{
			// The entry count must equal the two pairs written below.
			packer.PackMapHeader (2);
			packer.Pack (Keys.Latitude);
			packer.Pack (data.Latitude);
			packer.Pack (Keys.Longitude);
			packer.Pack (data.Longitude);
		}

		/// <summary>
		/// Reads a .msgpack-GPS file.
		/// </summary>
		protected override GpsCoordinate DeserializeFrom (Unpacker unpacker, int fileMajorVersion, int fileMinorVersion)
		{
			double? latitude = null;
			double? longitude = null;
			if (!unpacker.ReadMapLength (out long mapLength)) MessagePackHelper.ThrowUnexpectedEndOfStream ();
			// Extra map entries are tolerated so newer minor versions can add keys; fewer than two
			// entries throws.
			if (mapLength < 2) throw new FormatException ("Invalid map length!").Store ("expectedLength", 2).Store ("actualLength", mapLength);
			for (long i = 0; i < mapLength; i++)
			{
				// Values belonging to unrecognised keys are not read, so the stream stays aligned
				// only if each such value is itself a string.
				string currentKey = MessagePackHelper.ReadString (unpacker);
				if (string.Equals (Keys.Latitude, currentKey, StringComparison.Ordinal))
				{
					latitude = MessagePackHelper.ReadDouble (unpacker);
				}
				else if (string.Equals (Keys.Longitude, currentKey, StringComparison.Ordinal))
				{
					longitude = MessagePackHelper.ReadDouble (unpacker);
				}
			}
			// Both coordinates must be present; a repeated key keeps its last value.
			if (!latitude.HasValue || !longitude.HasValue) throw new FormatException ("At least one of the data fields was not specified!").StoreFileLine ();
			return new GpsCoordinate (latitude.Value, longitude.Value);
		}

		#endregion
	}
}
