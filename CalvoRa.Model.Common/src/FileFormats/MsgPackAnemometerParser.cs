/*
 * Converts AnemometerData entries to and from a MessagePack map with three keys: a timestamp
 * stored as an ISO 8601 string with millisecond precision, a direction as UInt16 and a speed as
 * Single. The base class writes and checks the version header and the data array, and calls
 * SerializeTo or DeserializeFrom once for each element. When reading, the keys may come in any
 * order.
 */
using System;
using Zennorio.Core;
using Mechanical3.Core;
using Mechanical3.DataStores;
using MsgPack;

namespace CalvoRa.Model.Common.FileFormats
{
	/// <summary>
	/// Parser for .msgpack-anemometer files containing MessagePack data with <see cref="AnemometerData"/> entries.
	/// </summary>
	public class MsgPackAnemometerParser : MsgPackParsedFormatBase<AnemometerData>
	{
		#region Constants

		/// <summary>
		/// The writer and the reader share these key strings, so renaming one stops existing files
		/// from reading back.
		/// </summary>
		private static class Keys
		{
			internal const string Timestamp = "timestamp";
			internal const string DirectionInDegrees = "directionInDegrees";
			internal const string SpeedInKmh = "speedInKmh";
		}

		#endregion
		#region Properties

		/// <summary>
		/// The formats name.
		/// </summary>
		public static string FormatName => "Parsed Anemometer (MessagePack)";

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
		protected override void SerializeTo (Packer packer, AnemometerData data)
		{
			packer.PackMapHeader (3);
			packer.Pack (Keys.Timestamp);
			// The timestamp goes out as text and comes back through the same converter, so any
			// part finer than a millisecond is lost in a round trip.
			packer.Pack (ISO8601Converter.MillisecondsPrecision.ToString (data.Timestamp));
			packer.Pack (Keys.DirectionInDegrees);
			packer.Pack (data.DirectionInDegrees);
			packer.Pack (Keys.SpeedInKmh);
			packer.Pack (data.SpeedInKmh);
		}

		/// <summary>
		/// Reads a .msgpack-anemometer file.
		/// </summary>
		protected override AnemometerData DeserializeFrom (Unpacker unpacker, int fileMajorVersion, int fileMinorVersion)
		{
			DateTime? timestamp = null;
			ushort? directionInDegrees = null;
			float? speedInKmh = null;
			// The Unpacker is called directly rather than the helper's ReadMapLength, because the
			// helper demands an exact length while this method only sets a minimum.
			if (!unpacker.ReadMapLength (out long mapLength)) MessagePackHelper.ThrowUnexpectedEndOfStream ();
			// A map of 2 entries is rejected; a map of 3 or more passes this check.
			if (mapLength < 3) throw new FormatException ("Invalid map length!").Store ("expectedLength", 3).Store ("actualLength", mapLength);
			for (long i = 0; i < mapLength; i++)
			{
				string currentKey = MessagePackHelper.ReadString (unpacker);
				// Keys are compared ordinally, so a key that differs only in case does not match.
				// If a key repeats, its later value overwrites the earlier one.
				if (string.Equals (Keys.Timestamp, currentKey, StringComparison.Ordinal))
				{
					timestamp = DataStore.Parse<DateTime> (MessagePackHelper.ReadString (unpacker), ISO8601Converter.MillisecondsPrecision);
				}
				else if (string.Equals (Keys.DirectionInDegrees, currentKey, StringComparison.Ordinal))
				{
					directionInDegrees = MessagePackHelper.ReadUInt16 (unpacker);
				}
				else if (string.Equals (Keys.SpeedInKmh, currentKey, StringComparison.Ordinal))
				{
					speedInKmh = MessagePackHelper.ReadSingle (unpacker);
				}
			}
			// Passing the length check does not ensure all fields are present: a 3-entry map that
			// repeats the timestamp key leaves one field unset and lands here.
			if (!timestamp.HasValue || !directionInDegrees.HasValue || !speedInKmh.HasValue) throw new FormatException ("At least one of the data fields was not specified!").StoreFileLine ();
			return new AnemometerData (timestamp.Value, directionInDegrees.Value, speedInKmh.Value, true);
		}

		#endregion
	}
}
