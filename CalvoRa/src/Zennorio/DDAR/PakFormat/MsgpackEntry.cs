/*
 * Represents one logged record of a .PAK stream as a tick, a tag and a raw binary payload, and
 * parses it from a MessagePack unpacker. TryParse expects the unpacker to be positioned on an
 * array header. It reads the tick, the tag, the payload and, when the caller asks, a CRC16, in
 * that order, and rejects unknown tags and empty payloads. Equality and hashing compare tags with
 * PakTag.Comparer and compare payloads byte by byte, so entries read from different buffers are
 * equal when their contents match.
 */
using Zennorio.DDAR.DataTypes;
using MsgPack;
using System;
using System.Dynamic;
using System.Runtime.CompilerServices;
using System.Text;

namespace Zennorio.DDAR.PakFormat
{
    public readonly struct MsgpackEntry : IEquatable<MsgpackEntry>
    {
        /// <summary>
        /// Sentinel with the largest possible tick and no payload; its tag is non-blank, so it
        /// passes the constructor check.
        /// </summary>
        public static readonly MsgpackEntry Invalid = new MsgpackEntry(uint.MaxValue, "123456789", null);

        public MsgpackEntry(uint ticks, string tag, byte[]? data)
        {
            // Only the tag is validated here, so any tick and a null or empty payload are
            // accepted, whereas TryParse refuses both an unknown tag and empty data.
            if (string.IsNullOrWhiteSpace(tag))
            {
                throw new ArgumentException("Invalid tag! (" + tag + ")");
            }
            TickInMs = ticks;
            Tag = tag;
            Data = data;
        }

        /// <summary>
        /// The millisecond index of the RTCC when this entry has been logged.
        /// </summary>
        public uint TickInMs { get; }

        /// <summary>
        /// The log item tag, like: "RTCC" or "ELA".
        /// </summary>
        public string Tag { get; }

        /// <summary>
        /// The translated but non-deserialized data extracted from the Messagepack entry (which consists of Tick count, Tag and Data).
        /// </summary>
        public byte[]? Data { get; }

        public bool Equals(MsgpackEntry other)
        {
            if (TickInMs != other.TickInMs ||
                !PakTag.Comparer.Equals(Tag, other.Tag))
            {
                return false;
            }

            // A null payload maps to -1 and an empty one to 0, so an entry with null data never
            // equals one with a zero-length array.
            int a = Data?.Length ?? -1;
            int b = other.Data?.Length ?? -1;
            if (a != b)
            {
                return false;
            }

            // Equal lengths of -1 mean both payloads are null, which counts as equal; the loop
            // below runs only when both arrays exist with the same length.
            if (a == -1)
            {
                return true;
            }

            for (int i = 0; i < Data!.Length; i++)
            {
                if (Data[i] != other.Data![i])
                {
                    return false;
                }
            }

            return true;
        }

        public override bool Equals(object? obj)
        {
            if (obj is MsgpackEntry entry)
            {
                return Equals(entry);
            }

            // Better safe than sorry.
            return false;
        }

        public override int GetHashCode()
        {
            int dataHash = Data?.Length ?? -1;
            // Equal entries have the same payload length and bytes, so they reach the same XOR
            // result here; a null payload contributes -1 and an empty one 0.
            if (dataHash > 0)
            {
                // The length might not have too much information value to build our hash, so let's XOR it with the content.
                for (int i = 0; i < Data!.Length; i++)
                {
                    dataHash ^= Data[i].GetHashCode();
                }
            }

            // The tag hash uses the same ordinal comparer as Equals, so tags that Equals treats as
            // equal hash alike.
            return TickInMs.GetHashCode() ^
                PakTag.Comparer.GetHashCode(Tag) ^
                dataHash;
        }

        public static bool operator ==(MsgpackEntry entry1, MsgpackEntry entry2)
        {
            return entry1.Equals(entry2);
        }

        public static bool operator !=(MsgpackEntry entry1, MsgpackEntry entry2)
        {
            return !entry1.Equals(entry2);
        }

        /// <summary>
        /// Returns false on the first failed step, with a message in error and entry left null; on
        /// success error stays null. Each read advances the unpacker, so after a failure it sits
        /// wherever the failing read left it.
        /// </summary>
        internal static bool TryParse(Unpacker unpacker, bool hasCrc, out Nullable<MsgpackEntry> entry, out string? error)
        {
            entry = null;
            error = null;

            // [tick, tag, data]
            if (!unpacker.IsArrayHeader)
            {
                error = "Array header expected!";
                return false;
            }
            long itemCount = unpacker.ItemsCount;

            // If the flag is there, one more item is expected, the CRC16 checksum
            const long ItemsPerArray = 3;
            const long ItemsPerArrayWithCrc = 4;
            // Example: with hasCrc true, an array of 3 items is rejected because 4 are expected:
            // tick, tag, data and CRC16.
            long itemsExpected = hasCrc ? ItemsPerArrayWithCrc : ItemsPerArray;
            if (itemCount != itemsExpected)
            {
                error = string.Format("{0} items expected for each entry (tick, category and data), but found {1} items instead!", itemsExpected, itemCount);
                return false;
            }

            if (!unpacker.ReadUInt32(out uint tick))
            {
                error = "Failed to read tick count!";
                return false;
            }

            if (!unpacker.ReadString(out string? tag))
            {
                error = "Failed to read tag!";
                return false;
            }
            // The comparison is ordinal, so a known tag written in a different case is rejected.
            if (!PakTag.IsKnownTag(tag))
            {
                error = "Unknown tag: " + tag + "!";
                return false;
            }

            if (!unpacker.Read())
            {
                error = "Failed to read data!";
                return false;
            }

            // Any non-binary value, such as a string or an integer, leaves data null and fails the
            // check below.
            byte[]? data = unpacker.LastReadData.IsTypeOf<byte[]>().GetValueOrDefault() ? unpacker.LastReadData.AsBinary() : null;
            if (data == null || data.Length == 0)
            {
                error = "No entry data found!";
                return false;
            }

            // NOTE: CRC16 check has to be done at the end, since we need all the data to be read before checking only
            if (hasCrc)
            {
                if (!unpacker.ReadUInt16(out ushort crc16))
                {
                    error = "Failed to read Messagepack CRC16!";
                    return false;
                }

                // The received checksum is compared with one recomputed from the decoded tick, tag
                // and payload, so it can only be checked once all three have been read.
                ushort calculatedCrc16 = CalculateCrc(tick, tag, data);
                if (calculatedCrc16 != crc16)
                {
                    error = "CRC16 check failed!";
                    return false;
                }
            }

            entry = new MsgpackEntry(tick, tag, data);
            return true;
        }

        private static ushort CalculateCrc(uint tick, string tag, byte[] data)
        {
            // BitConverter uses the machine's byte order, so the four tick bytes follow that order
            // rather than a fixed one.
            byte[] tickBytes = BitConverter.GetBytes(tick);
            // tag.Length counts characters, which matches the byte count because ASCII encoding
            // writes one byte per character. Example: a 4-byte tick, tag "RTCC" and a 10-byte
            // payload give an 18-byte buffer.
            int size = tickBytes.Length + tag.Length + data.Length;

            byte[] dataToCrc = new byte[size];
            Buffer.BlockCopy(tickBytes, 0, dataToCrc, 0, tickBytes.Length);
            // The checksummed bytes are the tick bytes, then the tag bytes, then the payload, with
            // no separators.
            Encoding.ASCII.GetBytes(tag, 0, tag.Length, dataToCrc, tickBytes.Length);
            Buffer.BlockCopy(data, 0, dataToCrc, tickBytes.Length + tag.Length, data.Length);

            ushort checksum = CRC16.ComputeChecksum(dataToCrc, 0, dataToCrc.Length);
            return checksum;
        }

        /// <summary>
        /// The payload is left out; only the tick and the tag appear.
        /// </summary>
        public override string ToString()
        {
            return string.Format("{0}; {1}", TickInMs, Tag);
        }
    }
}
