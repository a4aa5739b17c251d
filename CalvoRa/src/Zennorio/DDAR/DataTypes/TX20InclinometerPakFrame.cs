/*
 * Holds one 8-byte wind-sensor frame in a fixed buffer together with a calibration multiplier, and
 * derives wind speed and direction from it. The frame CRC-16 over the first six bytes is computed
 * at construction. IsValid combines the frame header, the embedded sensor header, the
 * direction-code lookup and that CRC, while the sensor's own additive checksum is checked
 * separately. ToString always prints speed and direction, and when any check fails it appends each
 * failure reason and a hex dump.
 */
using System;
using System.Text;
using System.Collections.Generic;
using System.Globalization;

namespace Zennorio.DDAR.DataTypes
{
    public unsafe partial struct TX20InclinometerPakFrame : IDataFrame
    {
        private const int FRAME_SIZE = 8;

        private fixed byte rawBytes[FRAME_SIZE];

        /// <summary>
        /// Multiplies the speed; the constructor throws unless it is finite.
        /// </summary>
        private readonly float tx20_mult;

        internal const float DefaultCalibrationConstant = 1f;

        public static bool IsValidCalibrationConstant(float constant) => !float.IsNaN(constant) && !float.IsInfinity(constant);

        /// <summary>
        /// Reads a four-byte float in host byte order; any other length, including null, gives NaN
        /// and false.
        /// </summary>
        public static bool TryParseCalibrationConstant(byte[] bytes, out float result)
        {
            if (bytes?.Length == 4)
            {
                result = BitConverter.ToSingle(bytes, 0);
                return true;
            }

            result = float.NaN;
            return false;
        }

        private TX20InclinometerPakFrame(byte[] bytes, float calibration_mult)
        {
            if (!IsValidCalibrationConstant(calibration_mult))
            {
                throw new ArgumentOutOfRangeException(
                    FormattableString.Invariant($"Invalid calibration constant! ({calibration_mult})"));
            }

            // The CRC covers bytes 0 through 5 only.
            ActualCrc = CRC16.ComputeChecksum(bytes, 0, 6);

            fixed (byte* ptr = this.rawBytes)
            {
                InclinometerString.CopyBytes(bytes, ptr, FRAME_SIZE);
            }

            tx20_mult = calibration_mult;
        }

        /// <summary>
        /// Length is checked first, so a wrong-length array returns false, but a correct-length
        /// array with a NaN or infinite tx20_mult throws ArgumentOutOfRangeException.
        /// </summary>
        public static bool TryParse(byte[] bytes, float tx20_mult, out TX20InclinometerPakFrame result)
        {
            if ((bytes?.Length ?? 0) != FRAME_SIZE)
            {
                result = new TX20InclinometerPakFrame();
                return false;
            }

            result = new TX20InclinometerPakFrame(bytes, tx20_mult);
            return true;
        }

        public bool IsValid => IsValidFrameHeader
            && IsValidTX20Header
            && IsValidWindDirection
            && IsValidCrc;

        private byte FrameHeader1 => rawBytes[0];

        private bool IsValidFrameHeader => FrameHeader1 == 0xF0 && FrameHeader2 == 0x02;

        private bool IsValidTX20Header => TX20Header == 0xAA;

        /// <summary>
        /// Example: raw speed 10 with multiplier 1 gives 10.61816 km/h.
        /// </summary>
        public float WindSpeedKmh => WindSpeedKmhRaw * 1.061816f * tx20_mult;

        /// <summary>
        /// Codes missing from the table, that is 16 or higher, give -1 instead of throwing.
        /// </summary>
        public short WindDirectionDeg => directionsRawToDeg.TryGetValue(WindDirectionRaw, out var degrees) ? degrees : (short)-1;

        /// <summary>
        /// Maps each four-bit code 0-15 to a whole-degree bearing near a multiple of 22.5°; the
        /// codes are not in bearing order.
        /// </summary>
        private static readonly Dictionary<byte, short> directionsRawToDeg = new Dictionary<byte, short>() {
              {1 , 0},{0 , 22}, {4 , 45},{6 , 68},{2 , 90},{10, 112}, {14, 135},{12, 158}, {8 , 180}, {9 , 202}, {13, 225},{15, 248},{11, 270},{3 , 292},{7 , 315},{5 , 338}
        };

        private bool IsValidWindDirection => directionsRawToDeg.ContainsKey(WindDirectionRaw);

        /// <summary>
        /// Example: speed 10 and direction 4 give 16; sums above 255 wrap, so 250 and 10 give 6.
        /// </summary>
        private byte TX20ChecksumCalculated => unchecked((byte)(WindSpeedKmhRaw + WindDirectionRaw + 2)); // Adding (unchecked) integers with different sizes results in an int, then we need to revert back to a byte to match the incoming frame
        public bool IsValidTX20Checksum => TX20ChecksumRaw == TX20ChecksumCalculated;

        public ushort ActualCrc { get; }
        private bool IsValidCrc => ExpectedCrc == ActualCrc;

        public override string ToString()
        {
            var sb = new StringBuilder();

            void AppendError(StringBuilder builder, string error)
            {
                if (builder.Length > 0)
                {
                    builder.Append(", ");
                }
                builder.Append(error);
            }

            // Formats three decimals and pads to six characters, so 5.5 prints as " 5.500".
            sb.Append(WindSpeedKmh.ToString("#0.000", CultureInfo.InvariantCulture).PadLeft(6));
            sb.Append("km/h; ");
            sb.Append(WindDirectionDeg.ToString(CultureInfo.InvariantCulture));
            sb.Append('°');

            // IsValid does not include the sensor checksum, so it is tested here as well.
            if (IsValid && IsValidTX20Checksum)
            {
                return sb.ToString();
            }

            sb.Append(' ');

            if (!IsValidFrameHeader)
            {
                AppendError(sb, "INVALID_Frame_HEADER");
            }

            if (!IsValidTX20Header)
            {
                AppendError(sb, "INVALID_TX20_HEADER");
            }

            if (!IsValidWindDirection)
            {
                AppendError(sb, "INVALID_WIND_DIR");
            }

            if (!IsValidTX20Checksum)
            {
                // Shows the absolute gap between computed and received sensor checksums, so 16
                // against 14 prints 2.
                AppendError(sb, $"INVALID_TX20_CHECKSUM({Math.Abs(TX20ChecksumCalculated - TX20ChecksumRaw)})");
            }

            if (!IsValidCrc)
            {
                AppendError(sb, "INVALID_FRAME_CRC");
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
