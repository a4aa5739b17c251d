/*
 * Decodes a variable-length ASCII wind and temperature frame whose bytes carry a parity bit in bit
 * 7. TryParse finds the signed fields by scanning for '+' or '-' after the two header bytes. Wind
 * speed runs up to the second sign, direction up to the third, and temperature up to the first CR,
 * LF or NUL. Unparsable fields are stored as markers (NaN for floats, ushort.MaxValue for
 * direction) rather than failing the parse. Parity and CRC16 results are kept alongside, so
 * IsValid and ToString judge and report each problem afterwards.
 */
using System;
using System.Text;

namespace Zennorio.DDAR.DataTypes {
  #region DS2

  public readonly struct DS2Frame : IDataFrame {
    /// <summary>
    /// Holds NaN when the temperature could not be parsed; TemperatureInCelsius turns that into
    /// null.
    /// </summary>
    readonly float temperature; // nullable

    public DS2Frame(
      byte headerHigh, byte headerLow, float windSpeedInMps, ushort windDirectionInDegrees, float temperatureInCelsius, bool hasParityError, ushort frameChecksum, ushort calculatedChecksum 
    ) {
      // NaN passes this check and serves as the missing-value marker, so only infinities are
      // refused.
      if (float.IsInfinity(windSpeedInMps) || float.IsInfinity(temperatureInCelsius)) {
        throw new ArgumentException("Positive and negative infinity are not supported!");
      }
      HeaderHigh = headerHigh;
      HeaderLow = headerLow;
      this.WindSpeedInMps = windSpeedInMps;
      this.WindDirectionInDegrees = windDirectionInDegrees;
      this.temperature = temperatureInCelsius;
      HasParityError = hasParityError;
      FrameChecksum = frameChecksum;
      CalculatedChecksum = calculatedChecksum;
    }

    public static bool TryParse(byte[] bytes, out DS2Frame result) {
      // Masks off bit 7, the parity bit, before any character comparison or conversion.
      static byte StripParityBit(byte value) => (byte)(value & 0b0111_1111);
      int IndexOfSign(int startIndex) {
        for (int i = startIndex; i < bytes.Length; i++) {
          byte currentByte = StripParityBit(bytes[i]);
          if (currentByte == '+' || currentByte == '-') {
            return i;
          }
        }
        return -1;
      }
      int IndexOfEnd(int startIndex) {
        for (int i = startIndex; i < bytes.Length; i++) {
          byte currentByte = StripParityBit(bytes[i]);
          if (currentByte == '\r' || currentByte == '\n' || currentByte == 0) {
            return i;
          }
        }
        return -1;
      }
      string ToString(int startIndex, int count) {
        var chars = new char[count];
        for (int i = 0; i < chars.Length; i++) {
          chars[i] = (char)StripParityBit(bytes[startIndex + i]);
        }
        return new string(chars);
      }
      // Counts the set bits among bits 0–6 and requires bit 7 to equal that count mod 2, so each
      // byte must have an even number of set bits overall. E.g. '+' is 0x2B with four bits set, so
      // 0x2B passes and 0xAB fails.
      bool ParityChecksOut(byte value) {
        byte parityBit = (byte)((value >> 7) & 1);
        int numberOfActiveBits = 0;
        for (byte bitValue = 1; bitValue != (1 << 7); bitValue <<= 1) {
          if ((value & bitValue) != 0) {
            numberOfActiveBits++;
          }
        }
        byte calculatedParityBit = (byte)(numberOfActiveBits % 2);
        return parityBit == calculatedParityBit;
      }

      // At least five bytes are required: two header bytes, two checksum bytes and some payload. A
      // null array counts as length 0.
      if ((bytes?.Length ?? 0) <= 4/*DS2_Header.Length + DS2_Checksum.Length*/) {
        result = default;
        return false;
      }
      float windSpeedInMps = float.NaN;
      ushort windDirectionInDegrees = ushort.MaxValue; // max invalid
      float temperatureInCelsius = float.NaN;

      // Each field starts at a sign character and ends just before the next delimiter. E.g. the
      // payload "+01.2+123+21.4" followed by CR yields speed "+01.2" (1.2 m/s), direction "+123"
      // and temperature "+21.4". A missing later sign leaves that field and every later one at its
      // marker.
      if (IndexOfSign(2/*DS2_Header.Length*/) is int startOfWindSpeed && startOfWindSpeed != -1) {
        if (IndexOfSign(startOfWindSpeed + 1) is int startOfWindDirection && startOfWindDirection != -1) {
          int windSpeedLength = startOfWindDirection - startOfWindSpeed;
          var windSpeedString = ToString(startOfWindSpeed, windSpeedLength);
          if (!float.TryParse(windSpeedString, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out windSpeedInMps)) {
            windSpeedInMps = float.NaN;
          }
          if (IndexOfSign(startOfWindDirection + 1) is int startOfWindTemperature && startOfWindTemperature != -1) {
            int windDirectionLength = startOfWindTemperature - startOfWindDirection;
            var windDirectionString = ToString(startOfWindDirection, windDirectionLength);
            // NumberStyles.Integer accepts the leading sign; text that is not an integer within
            // the ushort range falls back to the marker.
            if (!ushort.TryParse(windDirectionString, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out windDirectionInDegrees)) {
              windDirectionInDegrees = ushort.MaxValue; // max invalid
            }
            // The terminator search starts after the temperature's sign, so the sign stays part of
            // the field text.
            if (IndexOfEnd(startOfWindTemperature + 1) is int startOfChecksumOrNewLine && startOfChecksumOrNewLine != -1) {
              int windTemperatureLength = startOfChecksumOrNewLine - startOfWindTemperature;
              var windTemperatureString = ToString(startOfWindTemperature, windTemperatureLength);
              if (!float.TryParse(windTemperatureString, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out temperatureInCelsius)) {
                temperatureInCelsius = float.NaN;
              }
            }
          }
        }
      }

      bool hasParityError = false;

      // Parity is checked from the first byte after the header up to, but not including, the last
      // four bytes; the first failing byte ends the scan.
      for (int i = 2/*DS2_Header.Length*/; i < bytes.Length - 4/*Checksum.Length*/; i++) {
        if (!ParityChecksOut(bytes[i])) {
          hasParityError = true;
          break;
        }
      }

      // The CRC covers bytes 2 through Length − 3, everything between the header and the two
      // checksum bytes.
      result = new DS2Frame(
        bytes[0], // HeaderHigh
        bytes[1], // HeaderLow
        windSpeedInMps, // WindSpeedInMps
        windDirectionInDegrees, // WindDirectionInDegrees
        temperatureInCelsius, // TemperatureInCelsius
        hasParityError, // HasParityError
        BitConverter.ToUInt16(bytes, bytes.Length - 2/*DS2_Checksum.Length*/), // FrameChecksum
        CRC16.ComputeChecksum(bytes, 2/*DS2_Header.Length*/, bytes.Length - 4)
      );
      return true;
    }

    /// <summary>
    /// Temperature is not part of validity, so a frame whose only problem is an unparsable
    /// temperature is still valid, and ToString then prints PARSING_ERROR in its place.
    /// </summary>
    public bool IsValid => IsValidHeader && !HasParityError && IsValidChecksum && !float.IsNaN(WindSpeedInMps) && WindDirectionInDegrees != ushort.MaxValue;
    bool IsValidHeader => HeaderHigh == 0xff && HeaderLow == 0xff;
    bool IsValidChecksum => FrameChecksum == CalculatedChecksum;

    public byte HeaderHigh { get; }
    public byte HeaderLow { get; }
    /// <summary>
    /// NaN is invalid.
    /// </summary>
    public float WindSpeedInMps {get; }
    /// <summary>
    /// E.g. 1.2 m/s gives about 4.32 km/h.
    /// </summary>
    public float WindSpeedInKmh => WindSpeedInMps * 3.6f;
    public ushort WindDirectionInDegrees {get;}
    public float? TemperatureInCelsius => float.IsNaN(temperature) ? (float?)null : temperature;
    public bool HasParityError { get; }
    public ushort FrameChecksum { get; }
    public ushort CalculatedChecksum { get; }

    public override string ToString() {
      var sb = new StringBuilder();
      void AppendHex(ushort value) {
        sb.Append(((byte)((value & 0xff00)>>8)).ToString("X2"));
        sb.Append(' ');
        sb.Append(((byte)(value & 0xff)).ToString("X2"));
      }
      if (IsValid) {
        sb.Append("wind speed: ");
        sb.Append(WindSpeedInKmh.ToString("R", System.Globalization.CultureInfo.InvariantCulture));
        sb.Append(" km/h; wind direction: ");
        sb.Append(WindDirectionInDegrees.ToString(System.Globalization.CultureInfo.InvariantCulture));
        sb.Append(" °; temperature: ");
        sb.Append((TemperatureInCelsius != null) ? TemperatureInCelsius.Value.ToString("R", System.Globalization.CultureInfo.InvariantCulture) : "PARSING_ERROR");
        sb.Append(" °C");
        return sb.ToString();
      } else {
        // Each failed check appends its own tag, joined by commas, so several problems are
        // reported together. The temperature tag can appear here even though it does not affect
        // IsValid.
        if (!IsValidHeader) {
          sb.Append("INVALID_HEADER(");
          AppendHex((ushort)(HeaderHigh << 8 | HeaderLow));
          sb.Append(')');
        }
        if (HasParityError) {
          if (sb.Length != 0) {
            sb.Append(", ");
          }
          sb.Append("PARITY_ERROR");
        }
        if (!IsValidChecksum) {
          if (sb.Length != 0) {
            sb.Append(", ");
          }
          sb.Append("INVALID_CHECKSUM(frame: ");
          AppendHex(FrameChecksum);
          sb.Append("; calculated: ");
          AppendHex(CalculatedChecksum);
          sb.Append(')');
        }
        if (float.IsNaN(WindSpeedInMps)) {
          if (sb.Length != 0) {
            sb.Append(", ");
          }
          sb.Append($"PARSING_ERROR({nameof(WindSpeedInMps)})");
        }
        if (WindDirectionInDegrees == ushort.MaxValue) {
          if (sb.Length != 0) {
            sb.Append(", ");
          }
          sb.Append($"PARSING_ERROR({nameof(WindDirectionInDegrees)})");
        }
        if (TemperatureInCelsius == null) {
          if (sb.Length != 0) {
            sb.Append(", ");
          }
          sb.Append($"PARSING_ERROR({nameof(TemperatureInCelsius)})");
        }
        return sb.ToString();
      }
    }

    /// <summary>
    /// Same masking as the local helper in TryParse, reachable from other types in the assembly.
    /// </summary>
    internal static byte StripParityBit(byte value) => (byte)(value & 0b0111_1111);
  }
  #endregion
}
