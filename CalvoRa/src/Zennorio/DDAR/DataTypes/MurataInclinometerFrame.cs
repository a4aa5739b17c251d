/*
 * Holds one 18-byte inclinometer frame in a fixed buffer, checks its header and CRC, and converts
 * raw accelerometer counts to tilt angles in degrees. TryParse checks only the length. The CRC is
 * computed once at construction and compared later, while validity, angles and error flags are
 * read from the stored bytes when asked for. ToString prints the angles plus any nonzero error
 * counters and status, or, for an invalid frame, the failure reasons followed by the raw bytes in
 * hex.
 */
using System;
using System.Globalization;
using System.Text;

namespace Zennorio.DDAR.DataTypes
{
    public unsafe partial struct MurataInclinometerFrame : IDataFrame
    {
        /// <summary>
        /// 18-byte frame with a CRC over bytes 2 to 15, as in ZennorioInclinometer3Frame.
        /// </summary>
        private const int FRAME_SIZE = 18;

        private fixed byte rawBytes[FRAME_SIZE];

        private MurataInclinometerFrame(byte[] bytes)
        {
            // Computed from the input array before it is copied; IsValidCrc later compares it with
            // ExpectedCrc.
            ActualCrc = CRC16.ComputeChecksum(bytes, startIndex: 2, count: 14);

            fixed (byte* ptr = this.rawBytes)
            {
                InclinometerString.CopyBytes(bytes, ptr, FRAME_SIZE);
            }
        }

        public static bool TryParse(byte[] bytes, out MurataInclinometerFrame result)
        {
            // A null or wrong-length array yields a default frame, whose zero header fails
            // IsValidHeader.
            if ((bytes?.Length ?? 0) != FRAME_SIZE)
            {
                result = new MurataInclinometerFrame();
                return false;
            }

            result = new MurataInclinometerFrame(bytes);
            return true;
        }

        public bool IsValid => IsValidHeader && IsValidCrc;

        private byte Header1 => rawBytes[0];
        /// <summary>
        /// Two header forms are accepted: FF FF or F0 01.
        /// </summary>
        private bool IsValidHeader => HeaderEquals(0xFF, 0xFF) || HeaderEquals(0xF0, 0x01);
        private bool HeaderEquals(byte h1, byte h2) => Header1 == h1 && Header2 == h2;

        /// <summary>
        /// The raw count divided by 32768 is taken as the sine of the tilt, so 16384 gives
        /// asin(0.5) = 30°; a ratio beyond ±1 makes Asin return NaN.
        /// </summary>
        public float AccXDeg => (float)RadToDeg(Math.Asin((double)RawAccX / 32768));
        public float AccYDeg => (float)RadToDeg(Math.Asin((double)RawAccY / 32768));

        private static double RadToDeg(double radians) => radians * 180 / Math.PI;

        public bool HasErrorIndicator =>
            NumMurataOverflows > 0
            || NumUartOverflows > 0
            || NumRsErrors > 0;

        private void AppendErrorIndicators(StringBuilder sb)
        {
            if (NumMurataOverflows > 0)
            {
                sb.Append($" MURATA_OVERFLOW({NumMurataOverflows})");
            }

            if (NumUartOverflows > 0)
            {
                sb.Append($" UART_OVERFLOW({NumUartOverflows})");
            }

            if (NumRsErrors > 0)
            {
                sb.Append($" RS_ERRORS({NumRsErrors})");
            }
        }

        public MurataStatus MergedMurataStatus => (MurataStatus)RawMergedMurataStatus;

        private void AppendMergedMurataStatus(StringBuilder sb)
        {
            // MurataStatus has no Flags attribute, so a value that combines several bits, such as
            // 0x03, prints as its number.
            if (MergedMurataStatus != MurataStatus.OK)
            {
                sb.Append($" STATUS({MergedMurataStatus})");
            }
        }

        public ushort ActualCrc { get; }
        private bool IsValidCrc => ExpectedCrc == ActualCrc;

        public override string ToString()
        {
            var sb = new StringBuilder();

            if (IsValid)
            {
                sb.Append(AccXDeg.ToString("R", CultureInfo.InvariantCulture));
                sb.Append("°; ");
                sb.Append(AccYDeg.ToString("R", CultureInfo.InvariantCulture));
                sb.Append('°');

                AppendErrorIndicators(sb);
                AppendMergedMurataStatus(sb);

                return sb.ToString();
            }

            // Both failures can be listed, separated by a comma, before the hex dump.
            if (!IsValidHeader)
            {
                sb.Append("INVALID_HEADER");
            }

            if (!IsValidCrc)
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

        /// <summary>
        /// One bit per status condition; OK means no bit is set.
        /// </summary>
        public enum MurataStatus : UInt16
        {
            OK = 0x00,
            PIN_CONTINUITY = 0x01,
            MODE_CHANGE = 0x02,
            PD = 0x04,
            MEM = 0x08,
            PWR = 0x10,
            TEMP = 0x20,
            SAT = 0x40,
            CLK = 0x80,
            DIGI2 = 0x100,
            DIGI1 = 0x200,
        }
    }
}
