/*
 * Decodes an 18-byte inclinometer frame: it checks an FF FF header and compares a CRC-16 over
 * bytes 2 to 15 with the checksum stored in bytes 16-17, then computes two tilt angles from packed
 * 24-bit sample pairs and per-axis calibration factors. The constructor unpacks every field once,
 * and TryParse calls it only for arrays of exactly 18 bytes.
 */
using System;
using System.Text;
using System.Globalization;

namespace Zennorio.DDAR.DataTypes
{
    public unsafe struct ZennorioInclinometer3Frame : IDataFrame
    {
        private const int FRAME_SIZE = 18;

        private fixed byte rawBytes[FRAME_SIZE];

        /// <summary>
        /// Each pair holds the low and high 12-bit halves of one packed 24-bit value, and the
        /// difference within a pair drives the angle.
        /// </summary>
        private readonly ushort A0L;
        private readonly ushort A0H;
        private readonly ushort B0L;
        private readonly ushort B0H;
        private readonly ushort CAL_A;
        private readonly ushort CAL_B;

        public static bool TryParse(byte[] bytes, out ZennorioInclinometer3Frame result)
        {
            if ((bytes?.Length ?? 0) != FRAME_SIZE)
            {
                result = new ZennorioInclinometer3Frame();
                return false;
            }

            result = new ZennorioInclinometer3Frame(bytes);
            return true;
        }

        private unsafe ZennorioInclinometer3Frame(byte[] bytes)
        {
            HeaderHigh = bytes[0];
            HeaderLow = bytes[1];


            // Bytes 2-4 hold the X pair and bytes 5-7 the Y pair; bytes 8-11 are not unpacked into
            // fields.
            Unpack24BitsFrom3Bytes(bytes, 2, out A0L, out A0H);
            Unpack24BitsFrom3Bytes(bytes, 5, out B0L, out B0H);

            // Calibration and checksum words are read in host byte order through BitConverter.
            CAL_A = BitConverter.ToUInt16(bytes, 12);
            CAL_B = BitConverter.ToUInt16(bytes, 14);
            FrameChecksum = BitConverter.ToUInt16(bytes, 16);
            CalculatedChecksum = CRC16.ComputeChecksum(bytes, startIndex: 2, count: 14);

            fixed (byte* ptr = this.rawBytes)
            {
                InclinometerString.CopyBytes(bytes, ptr, FRAME_SIZE);
            }
        }

        private static void Unpack24BitsFrom3Bytes(byte[] array, int startIndex, out ushort low_12bits, out ushort high_12bits)
        {
            byte byteOne = array[startIndex + 0];
            byte byteTwo = array[startIndex + 1];
            byte byteThree = array[startIndex + 2];

            // Example: bytes 0x34 0x12 0xAB form 0xAB1234, giving low 0x234 and high 0xAB1.
            uint unpackedUint = (uint)byteOne | ((uint)byteTwo << 8) | ((uint)byteThree << 16);
            low_12bits = (ushort)(unpackedUint & 0xFFF);
            high_12bits = (ushort)(unpackedUint >> 12);

        }

        public bool IsValid => IsValidHeader && IsValidChecksum;

        public byte HeaderHigh { get; }
        public byte HeaderLow { get; }

        /// <summary>
        /// The ushort operands are promoted to int, so a high half above the low half gives a
        /// negative angle; A0L 2000, A0H 1000 and CAL_A 10000 give 1000*10000/1e7 = 1.0.
        /// </summary>
        public double Deg_X => ((A0L - A0H) * CAL_A) / 10000000.0;
        public double Deg_Y => ((B0L - B0H) * CAL_B) / 10000000.0;

        public ushort FrameChecksum { get; }
        public ushort CalculatedChecksum { get; }

        private bool IsValidHeader => HeaderHigh == 0xFF && HeaderLow == 0xFF;

        private bool IsValidChecksum => FrameChecksum == CalculatedChecksum;

        public override string ToString()
        {
            var sb = new StringBuilder();

            if (IsValid)
            {
                sb.Append(Deg_X.ToString("R", CultureInfo.InvariantCulture));
                sb.Append("°; ");
                sb.Append(Deg_Y.ToString("R", CultureInfo.InvariantCulture));
                sb.Append("°");
                return sb.ToString();
            }

            if (!IsValidHeader)
            {
                sb.Append("INVALID_HEADER");
            }

            if (!IsValidChecksum)
            {
                if (sb.Length > 0)
                {
                    sb.Append(", ");
                }
                sb.Append("INVALID_CHECKSUM");
            }

            sb.Append(": ");

            fixed (byte* ptr = this.rawBytes)
            {
                InclinometerString.AppendHex(sb, ptr, FRAME_SIZE);
            }

            return sb.ToString();
        }
    }
}
