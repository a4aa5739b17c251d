/*
 * Decodes a fixed eight-byte wind frame into an immutable value holding two header bytes, a raw
 * speed, a direction, the received checksum and a checksum recomputed over the data bytes.
 * TryParse checks only the length. Header, speed range and checksum agreement are judged later by
 * the validity properties. ToString either prints the readings or lists every failed check.
 */
using System;
using System.Globalization;
using System.Text;

namespace Zennorio.DDAR.DataTypes
{

    public readonly struct AntcFrame : IDataFrame
    {

        public AntcFrame(byte headerHigh, byte headerLow,
                         ushort rawWindSpeed,
                         ushort windDirectionInDegrees,
                         ushort frameChecksum,
                         ushort calculatedChecksum)
        {
            this.HeaderHigh = headerHigh;
            this.HeaderLow = headerLow;
            this.RawWindSpeed = rawWindSpeed;
            this.WindDirectionInDegrees = windDirectionInDegrees;
            this.FrameChecksum = frameChecksum;
            this.CalculatedChecksum = calculatedChecksum;
        }

        /// <summary>
        /// Every other field is copied unchanged, including both checksums, so checksum validity
        /// still reflects the bytes originally received even though the direction now differs.
        /// </summary>
        public AntcFrame WithDirection(ushort windDirectionInDegrees)
            => new AntcFrame(HeaderHigh, HeaderLow, RawWindSpeed, windDirectionInDegrees,
                             FrameChecksum, CalculatedChecksum);

        /// <summary>
        /// Returns false only for null or a length other than eight; any eight bytes yield a frame
        /// whose validity is judged separately. BitConverter reads the multi-byte fields in the
        /// platform byte order.
        /// </summary>
        public static bool TryParse(byte[] bytes, out AntcFrame result)
        {
            if (bytes?.Length != 8)
            {
                result = default;
                return false;
            }

            // Layout is bytes 0-1 header, 2-3 raw speed, 4-5 direction and 6-7 received checksum;
            // the CRC arguments 2 and Length - 4 (here 4) match exactly the speed and direction
            // bytes.
            result = new AntcFrame(bytes[0], bytes[1],
                                   BitConverter.ToUInt16(bytes, 2),
                                   BitConverter.ToUInt16(bytes, 4),
                                   BitConverter.ToUInt16(bytes, bytes.Length - 2),
                                   CRC16.ComputeChecksum(bytes, 2, bytes.Length - 4));

            return true;
        }

        /// <summary>
        /// Direction is left out, so a frame with direction 400 still counts as valid here;
        /// ToString checks direction separately.
        /// </summary>
        public bool IsValid => IsValid_WithoutWindDirection;

        public byte HeaderHigh { get; }
        public byte HeaderLow { get; }
        public ushort RawWindSpeed { get; }
        /// <summary>
        /// Raw speed is in tenths of m/s: raw 123 gives 12.3 m/s, and 12.3 × 3.6 gives 44.28 km/h.
        /// </summary>
        public float WindSpeedInMps => RawWindSpeed / 10f;
        public float WindSpeedInKmh => WindSpeedInMps * 3.6f;
        public ushort WindDirectionInDegrees { get; }
        public ushort FrameChecksum { get; }
        public ushort CalculatedChecksum { get; }

        public bool IsValid_WithoutWindDirection
            => IsValidHeader && IsValidWindSpeed && IsValidChecksum;

        private bool IsValidHeader
            => HeaderHigh == 0xFF && HeaderLow == 0xFF;

        private bool IsValidWindSpeed
            => RawWindSpeed < 1000;

        public bool IsValidWindDirection
            => WindDirectionInDegrees <= 360;

        private bool IsValidChecksum => FrameChecksum == CalculatedChecksum;

        /// <inheritdoc />
        public override string ToString()
        {
            var sb = new StringBuilder();

            // Writes the high byte and then the low byte as two-digit hex separated by a space, so
            // 0xFF00 becomes "FF 00".
            void AppendHex(ushort value)
            {
                sb.Append(((byte)((value & 0xFF00) >> 8)).ToString("X2"));
                sb.Append(' ');
                sb.Append(((byte)(value & 0xFF)).ToString("X2"));
            }

            if (IsValid_WithoutWindDirection && IsValidWindDirection)
            {
                sb.Append("wind speed: ");
                sb.Append(WindSpeedInKmh.ToString("G9", CultureInfo.InvariantCulture));
                sb.Append(" km/h; wind direction: ");
                sb.Append(WindDirectionInDegrees.ToString(CultureInfo.InvariantCulture));
                sb.Append(" °");

                return sb.ToString();
            }

            // Each failed check is appended in turn, preceded by ", " once something is already
            // written; a header of 0xFF00 with direction 400 gives "INVALID_HEADER(FF 00),
            // PARSING_ERROR(WindDirectionInDegrees: 400)".
            if (!IsValidHeader)
            {
                sb.Append("INVALID_HEADER(");
                AppendHex((ushort)((HeaderHigh << 8) | HeaderLow));
                sb.Append(')');
            }

            if (!IsValidChecksum)
            {
                if (sb.Length != 0)
                    sb.Append(", ");

                sb.Append("INVALID_CHECKSUM(frame: ");
                AppendHex(FrameChecksum);
                sb.Append("; calculated: ");
                AppendHex(CalculatedChecksum);
                sb.Append(')');
            }

            if(!IsValidWindSpeed)
            {
                if (sb.Length != 0)
                    sb.Append(", ");

                sb.Append($"PARSING_ERROR({nameof(RawWindSpeed)}: {RawWindSpeed})");
            }

            if (!IsValidWindDirection)
            {
                if (sb.Length != 0)
                    sb.Append(", ");

                sb.Append($"PARSING_ERROR({nameof(WindDirectionInDegrees)}: {WindDirectionInDegrees})");
            }

            return sb.ToString();


        }
    }
}
