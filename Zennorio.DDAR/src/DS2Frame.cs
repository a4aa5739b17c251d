/*
 * Parses a variable-length wind frame whose payload carries sign-led ASCII numbers for speed,
 * direction and temperature, followed by a two-byte checksum. Each payload byte holds seven data
 * bits plus a parity bit. TryParse splits the payload at '+' or '-' and at a line end. It stores
 * NaN or 0xFFFF for any field that fails to parse, and it records the parity and checksum results
 * instead of rejecting the frame. A calibration multiplier, checked against its range, scales the
 * stored speed on every read, and IsValid and ToString judge the collected results.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Text;
using Zennorio.DDAR;

namespace Zennorio.DDAR.DataTypes
{
    public readonly struct DS2Frame : IDataFrame
    {
        /// <summary>
        /// NaN marks a temperature that did not parse; TemperatureInCelsius exposes that case as
        /// null.
        /// </summary>
        private readonly float temperature;
        /// <summary>
        /// Uncalibrated speed as parsed; WindSpeedInMps applies the multiplier each time it is
        /// read.
        /// </summary>
        private readonly float _windSpeedMps;
        /// <summary>
        /// Always inside the valid calibration range, because the constructor substitutes the
        /// default for anything else.
        /// </summary>
        private readonly float ds2mult;
        internal const float DefaultCalibrationConstant = 1f;
        /// <summary>
        /// NaN and infinities are rejected explicitly; the range runs from 0.6 inclusive to 1.4
        /// exclusive, so 1.4 itself is invalid.
        /// </summary>
        public static bool IsValidCalibrationConstant(float constant)
            => !float.IsNaN(constant)
               && !float.IsInfinity(constant)
               && constant >= 0.6f
               && constant < 1.4f;

        /// <summary>
        /// Any four bytes are accepted and read as a float in the platform byte order, without a
        /// range check, so callers pair this with IsValidCalibrationConstant; null or any other
        /// length gives NaN and false.
        /// </summary>
        public static bool TryParseCalibrationConstant(byte[] bytes, out float result)
        {
            if(bytes?.Length == 4)
            {
                result = BitConverter.ToSingle(bytes, 0);
                return true;
            }

            result = float.NaN;
            return false;
        }


        public DS2Frame(byte headerHigh, byte headerLow,
                        float windSpeedInMps, ushort windDirectionInDegrees,
                        float temperatureInCelsius,
                        bool hasParityError,
                        ushort frameChecksum, ushort calculatedChecksum, float ds2mult)
        {
            // NaN stays allowed because it serves as the missing-value marker; only positive or
            // negative infinity throws.
            if(float.IsInfinity(windSpeedInMps) || float.IsInfinity(temperatureInCelsius))
                throw new ArgumentException("Positive and negative infinity are not supported!");


            this.HeaderHigh = headerHigh;
            this.HeaderLow = headerLow;
            this._windSpeedMps = windSpeedInMps;
            this.WindDirectionInDegrees = windDirectionInDegrees;
            this.temperature = temperatureInCelsius;
            this.HasParityError = hasParityError;
            this.FrameChecksum = frameChecksum;
            this.CalculatedChecksum = calculatedChecksum;
            // An out-of-range or NaN multiplier falls back to 1, so a constant of 1.5 leaves
            // speeds unscaled.
            this.ds2mult = IsValidCalibrationConstant(ds2mult) ? ds2mult : DefaultCalibrationConstant;
        }
        /// <summary>
        /// Once the length check passes, this always returns true; unparsable fields, parity
        /// failures and checksum mismatches surface through IsValid instead.
        /// </summary>
        public static bool TryParse(byte[] bytes, float ds2mult, out DS2Frame result)
        {
            // Bit 7 carries parity, so masking with 127 leaves the seven-bit character.
            static byte StripParityBit(byte value) => (byte)(value & 127);

            // Scans from startIndex for the next '+' or '-' and returns -1 if there is none; a
            // sign therefore both starts one field and ends the previous one.
            int IndexOfSign(int startIndex)
            {
                for(int i = startIndex; i < bytes.Length; i++)
                {
                    var b = StripParityBit(bytes[i]);

                    if (b == '+' || b == '-')
                        return i;
                }

                return -1;
            }

            // Temperature, the last field, ends at a carriage return, line feed or zero byte
            // rather than at a sign.
            int IndexOfEnd(int startIndex)
            {
                for(int i = startIndex; i < bytes.Length; i++)
                {
                    var b = StripParityBit(bytes[i]);

                    if (b == '\r' || b == '\n' || b == '\0')
                        return i;
                }

                return -1;
            }

            string ToString(int startIndex, int count)
            {
                var chars = new char[count];

                for (int i = 0; i < chars.Length; i++)
                    chars[i] = (char)StripParityBit(bytes[startIndex + i]);

                return new string(chars);
            }

            // Counts the ones in bits 0 to 6 (the loop stops when the mask reaches 128) and
            // expects bit 7 to equal that count modulo 2, which makes the total number of ones
            // even. '+' is 0x2B with four ones, so its parity bit must be 0.
            bool ParityChecksOut(byte value)
            {
                var parityBit = (byte)((value & 128) >> 7);
                int numberOfOnes = 0;

                for(byte i = 1; i != 128; i <<= 1)
                {
                    if ((value & i) != 0)
                        ++numberOfOnes;
                }

                var calculatedBit = (byte)(numberOfOnes % 2);
                return parityBit == calculatedBit;
            }

            // Rejects null and any array of four bytes or fewer.
            if(bytes?.Length is null or <= 4)
            {
                result = default;
                return false;
            }

            // Sentinels that IsValid and ToString treat as missing or unparsable fields.
            float windSpeedInMps = float.NaN;
            ushort windDirectionInDegrees = 0xFFFF;
            float temperatureInCelsius = float.NaN;

            // Trace for the payload "+012.3+180+021.5\r" after the header. The sign at 2 and the
            // next sign at 8 give "+012.3" = 12.3. The sign at 12 closes the direction text
            // "+180", which starts at the previous sign. The carriage return at 18 ends "+021.5" =
            // 21.5. Each later field is attempted only when the earlier boundaries were found.
            int index = IndexOfSign(2);
            if(index != -1)
            {
                int end = IndexOfSign(index + 1);

                if (end != -1)
                {
                    int length = end - index;
                    var str = ToString(index, length);
                    if (!float.TryParse(str,
                                        NumberStyles.Float, CultureInfo.InvariantCulture,
                                        out windSpeedInMps))
                        windSpeedInMps = float.NaN;

                    int index2 = IndexOfSign(end + 1);
                    if(index2 != -1)
                    {
                        // end2 holds a length, not an index: the direction text runs from the
                        // second sign up to the third.
                        int end2 = index2 - end;
                        var str2 = ToString(end, end2);
                        if (!ushort.TryParse(str2,
                                             NumberStyles.Integer, CultureInfo.InvariantCulture,
                                             out windDirectionInDegrees))
                            windDirectionInDegrees = 0xFFFF;


                        int index3 = IndexOfEnd(index2 + 1);

                        if(index3 != -1)
                        {
                            int end3 = index3 - index2;
                            var str3 = ToString(index2, end3);
                            if (!float.TryParse(str3,
                                                NumberStyles.Float, CultureInfo.InvariantCulture,
                                                out temperatureInCelsius))
                                temperatureInCelsius = float.NaN;
                        }
                    }
                }
            }

            var hasParityError = false;
            // Parity is checked from index 2, after the header, up to but excluding the last four
            // bytes; the first failing byte ends the scan.
            for(int i = 2; i < bytes.Length - 4; i++)
            {
                if(!ParityChecksOut(bytes[i]))
                {
                    hasParityError = true;
                    break;
                }

            }

            // The last two bytes are the received checksum, and the CRC arguments 2 and Length - 4
            // span the bytes between the header and that checksum.
            result = new DS2Frame(bytes[0], bytes[1],
                                  windSpeedInMps, windDirectionInDegrees,
                                  temperatureInCelsius,
                                  hasParityError,
                                  BitConverter.ToUInt16(bytes, bytes.Length - 2),
                                  CRC16.ComputeChecksum(bytes, 2, bytes.Length - 4), ds2mult);
            return true;
        }

        /// <summary>
        /// A missing temperature does not make the frame invalid; ToString only reports it.
        /// </summary>
        public bool IsValid => IsValidHeader
                               && !HasParityError
                               && IsValidChecksum
                               && !float.IsNaN(WindSpeedInMps)
                               && WindDirectionInDegrees != 0xFFFF;





        public byte HeaderHigh { get; }
        public byte HeaderLow { get; }

        /// <summary>
        /// NaN propagates through the multiplication, so an unparsed speed stays NaN; 12.3 m/s with
        /// multiplier 1.1 reads as 13.53 m/s and 48.708 km/h.
        /// </summary>
        public float WindSpeedInMps => this._windSpeedMps * this.ds2mult;
        public float WindSpeedInKmh => WindSpeedInMps * 3.6f;

        public ushort WindDirectionInDegrees { get; }

        public float? TemperatureInCelsius => float.IsNaN(temperature)
                                            ? null
                                            : temperature;
        public bool HasParityError { get; }
        public ushort FrameChecksum { get; }
        public ushort CalculatedChecksum { get; }

        private bool IsValidHeader
            => HeaderHigh == 0xFF && HeaderLow == 0xFF;

        private bool IsValidChecksum => FrameChecksum == CalculatedChecksum;

        /// <inheritdoc />
        public override string ToString()
        {
            var sb = new StringBuilder();

            void AppendHex(ushort value)
            {
                sb.Append(((byte)((value & 0xFF00) >> 8)).ToString("X2"));
                sb.Append(' ');
                sb.Append(((byte)(value & 0xFF)).ToString("X2"));
            }

            // Even a valid frame may lack a temperature, which then prints as PARSING_ERROR inside
            // the normal text.
            if (IsValid)
            {
                sb.Append("wind speed: ");
                sb.Append(WindSpeedInKmh.ToString("G9", CultureInfo.InvariantCulture));
                sb.Append(" km/h; wind direction: ");
                sb.Append(WindDirectionInDegrees.ToString(CultureInfo.InvariantCulture));
                sb.Append(" °; temperature: ");
                sb.Append(TemperatureInCelsius.HasValue
                              ? TemperatureInCelsius.Value.ToString("G9", CultureInfo.InvariantCulture)
                              : "PARSING_ERROR");
                sb.Append(" °C");

                return sb.ToString();
            }

            // Failures are appended in the fixed order header, parity, checksum, speed, direction,
            // temperature, joined by ", ".
            if (!IsValidHeader)
            {
                sb.Append("INVALID_HEADER(");
                AppendHex((ushort)((HeaderHigh << 8) | HeaderLow));
                sb.Append(')');
            }

            if(HasParityError)
            {

                if (sb.Length != 0)
                    sb.Append(", ");


                sb.Append("PARITY_ERROR");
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

            if (float.IsNaN(WindSpeedInMps))
            {
                if (sb.Length != 0)
                    sb.Append(", ");

                sb.Append("PARSING_ERROR(WindSpeedInMps)");
            }

            if (WindDirectionInDegrees == 0xFFFF)
            {
                if (sb.Length != 0)
                    sb.Append(", ");

                sb.Append("PARSING_ERROR(WindDirectionInDegrees)");
            }

            if (TemperatureInCelsius == null)
            {
                if (sb.Length != 0)
                    sb.Append(", ");

                sb.Append("PARSING_ERROR(TemperatureInCelsius)");
            }



            return sb.ToString();
        }
    }
}
