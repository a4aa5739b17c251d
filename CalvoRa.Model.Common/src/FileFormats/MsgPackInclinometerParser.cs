/*
 * Writes and reads inclinometer samples as MessagePack maps with the keys "timestamp", "x" and
 * "y". Version 2.0 is the format written, while CanParseFormat accepts files of version 1.0 or
 * 2.0. The two versions differ only in how the timestamp is stored: version 1 uses Int64 ticks
 * with UTC kind, and version 2 uses a text form with millisecond precision.
 */
using System;
using Mechanical3.Core;
using Mechanical3.DataStores;
using MsgPack;

namespace CalvoRa.Model.Common.FileFormats
{
    /// <summary>
    /// Parsed inclinometer file parser, MessagePack implementation
    /// </summary>
    public class MsgPackInclinometerParser : MsgPackParsedFormatBase<InclinometerData>
    {
        public static string FormatName
        {
            get { return "Parsed Inclinometer (MessagePack)"; }
        }

        public override string FileFormatName
        {
            get { return FormatName; }
        }


        protected override int MajorVersion
        {
            get { return 2; }
        }


        protected override int MinorVersion
        {
            get { return 0; }
        }


        protected override bool CanParseFormat(int fileMajorVersion, int fileMinorVersion)
        {
            return
                (fileMajorVersion == 1 && fileMinorVersion == 0) ||
                (fileMajorVersion == 2 && fileMinorVersion == 0);
        }


        protected override void SerializeTo(Packer packer, InclinometerData data)
        {
            // The header count must match the three key/value pairs written after it.
            packer.PackMapHeader(3);
            packer.Pack(Keys.Timestamp);
            // The timestamp is written as text through the same converter that version-2 reading
            // uses, so values written here read back through that path.
            packer.Pack(ISO8601Converter.MillisecondsPrecision.ToString(data.Timestamp));
            packer.Pack(Keys.X);
            packer.Pack(data.X);
            packer.Pack(Keys.Y);
            packer.Pack(data.Y);
        }


        protected override InclinometerData DeserializeFrom(Unpacker unpacker, int fileMajorVersion, int fileMinorVersion)
        {
            DateTime? timestamp = null;
            float? x = null;
            float? y = null;

            long mapLength;
            if (!unpacker.ReadMapLength(out mapLength))
            {
                MessagePackHelper.ThrowUnexpectedEndOfStream();
            }

            // A map with fewer than three entries cannot hold every field and is rejected before
            // any key is read.
            if (mapLength < 3)
                throw new FormatException("Invalid map length!").Store("expectedLength", 3).Store("actualLength", mapLength);

            // Keys are matched by name, so the fields may come in any order. If a key repeats, the
            // last value wins.
            for (long i = 0; i < mapLength; ++i)
            {
                var itemKey = MessagePackHelper.ReadString(unpacker);

                if (String.Equals(Keys.Timestamp, itemKey, StringComparison.Ordinal))
                {
                    if (fileMajorVersion == 1)
                    {
                        // Version-1 timestamps are raw tick counts, and their kind is set to UTC
                        // explicitly.
                        timestamp = new DateTime(MessagePackHelper.ReadInt64(unpacker), DateTimeKind.Utc);
                    }
                    else if (fileMajorVersion == 2)
                    {
                        timestamp = MessagePackHelper.ReadString(unpacker).Parse<DateTime>(ISO8601Converter.MillisecondsPrecision);
                    }
                    else
                        throw new FormatException("Unknown format version!").Store("fileMajorVersion", fileMajorVersion).Store("fileMinorVersion", fileMinorVersion).Store("MajorVersion", MajorVersion).Store("MinorVersion", MinorVersion);
                }
                else if (String.Equals(Keys.X, itemKey, StringComparison.Ordinal))
                {
                    x = MessagePackHelper.ReadSingle(unpacker);
                }
                else if (String.Equals(Keys.Y, itemKey, StringComparison.Ordinal))
                {
                    y = MessagePackHelper.ReadSingle(unpacker);
                }
            }

            // A record missing any field raises an exception, so partly filled samples are never
            // returned.
            if (timestamp == null || x == null || y == null)
            {
                throw new FormatException("At least one of the data fields was not specified!").StoreFileLine();
            }
            else
            {
                return new InclinometerData(timestamp.Value, x.Value, y.Value);
            }
        }


        /// <summary>
        /// Serialization and deserialization use the same constants, so the key names written and
        /// expected always match.
        /// </summary>
        private static class Keys
        {
            internal const string Timestamp = "timestamp";
            internal const string X = "x";
            internal const string Y = "y";
        }
    }
}
