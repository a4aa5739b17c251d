/*
 * Converts ElastometerData entries to and from a MessagePack map with three keys: a timestamp
 * stored as an ISO 8601 string with millisecond precision, plus two strain values. The version
 * header and the surrounding data array are handled by MsgPackParsedFormatBase, which calls
 * SerializeTo or DeserializeFrom for each element. When reading, the keys may come in any order,
 * and all three must be present.
 */
using System;
using Zennorio.Core;
using Mechanical3.Core;
using Mechanical3.DataStores;
using MsgPack;

namespace CalvoRa.Model.Common.FileFormats
{
	/// <summary>
	/// Parser for .msgpack-elastometer files containing MessagePack data with <see cref="ElastometerData"/> entries.
	/// </summary>
	public class MsgPackElastometerParser : MsgPackParsedFormatBase<ElastometerData>
	{
		#region Constants

		/// <summary>
		/// These keys are written by SerializeTo and matched ordinally by DeserializeFrom, so both
		/// sides must keep the same strings.
		/// </summary>
		private static class Keys
		{
			internal const string Timestamp = "timestamp";
			internal const string Strain1 = "strain1";
			internal const string Strain2 = "strain2";
		}

		#endregion
		#region Properties

		/// <summary>
		/// The formats name.
		/// </summary>
		public static string FormatName => "Parsed Elastometer (MessagePack)";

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
		protected override void SerializeTo (Packer packer, ElastometerData data)
		{
			packer.PackMapHeader (3);
			packer.Pack (Keys.Timestamp);
			// The timestamp is stored as text at millisecond precision, so finer ticks do not
			// survive a write and read.
			packer.Pack (ISO8601Converter.MillisecondsPrecision.ToString (data.Timestamp));
			packer.Pack (Keys.Strain1);
			packer.Pack (data.Strain1);
			packer.Pack (Keys.Strain2);
			packer.Pack (data.Strain2);
		}

		/// <summary>
		/// Reads a .msgpack-elastometer file.
		/// </summary>
		protected override ElastometerData DeserializeFrom (Unpacker unpacker, int fileMajorVersion, int fileMinorVersion)
		{
			DateTime? timestamp = null;
			float? strain1 = null;
			float? strain2 = null;
			// The length is read from the Unpacker directly because only a minimum of 3 entries is
			// enforced here, not an exact count.
			if (!unpacker.ReadMapLength (out long mapLength)) MessagePackHelper.ThrowUnexpectedEndOfStream ();
			if (mapLength < 3) throw new FormatException ("Invalid map length!").Store ("expectedLength", 3).Store ("actualLength", mapLength);
			for (long i = 0; i < mapLength; i++)
			{
				string currentKey = MessagePackHelper.ReadString (unpacker);
				// When a key appears twice, the later value replaces the earlier one.
				if (string.Equals (Keys.Timestamp, currentKey, StringComparison.Ordinal))
				{
					timestamp = DataStore.Parse<DateTime> (MessagePackHelper.ReadString (unpacker), ISO8601Converter.MillisecondsPrecision);
				}
				else if (string.Equals (Keys.Strain1, currentKey, StringComparison.Ordinal))
				{
					// Both strains are read as Double and then narrowed to Single, the type that
					// the nullable fields and FromRelativeStrain take.
					strain1 = (float)MessagePackHelper.ReadDouble (unpacker);
				}
				else if (string.Equals (Keys.Strain2, currentKey, StringComparison.Ordinal))
				{
					strain2 = (float)MessagePackHelper.ReadDouble (unpacker);
				}
			}
			// A map can pass the length check and still miss a field if it repeats a key, so each
			// field is checked on its own.
			if (!timestamp.HasValue || !strain1.HasValue || !strain2.HasValue) throw new FormatException ("At least one of the data fields was not specified!").StoreFileLine ();
			// The entry is built through ElastometerData.FromRelativeStrain, with the two strain
			// values passed in the order they were read.
			return ElastometerData.FromRelativeStrain (timestamp.Value, strain1.Value, strain2.Value);
		}

		#endregion
	}
}
