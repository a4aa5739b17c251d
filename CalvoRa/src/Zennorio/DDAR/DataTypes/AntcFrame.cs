/*
 * Holds one decoded 8-byte wind frame. The frame has two header bytes, a 16-bit wind speed in
 * tenths of a metre per second, a 16-bit direction in degrees and a trailing 16-bit checksum.
 * TryParse splits the bytes and computes a CRC16 over the payload, so validity is judged later by
 * comparing the stored checksum with the computed one. IsValid ignores the direction range.
 * ToString prints readings only when the direction is also within 0–360, and otherwise lists every
 * failed check.
 */
using System;
using System.Text;

namespace Zennorio.DDAR.DataTypes {
  public readonly struct AntcFrame : IDataFrame {

    public AntcFrame(byte headerHigh, byte headerLow, ushort rawWindSpeed, ushort windDirectionInDegrees, ushort frameChecksum, ushort calculatedChecksum) {
      this.HeaderHigh = headerHigh;
      this.HeaderLow = headerLow;
      this.RawWindSpeed = rawWindSpeed;
      this.WindDirectionInDegrees = windDirectionInDegrees;
      this.FrameChecksum = frameChecksum;
      this.CalculatedChecksum = calculatedChecksum;
    }

    /// <summary>
    /// Copies every other field unchanged, including both checksums, so the result's IsValid still
    /// reflects the bytes originally parsed and not the new direction.
    /// </summary>
    public AntcFrame WithDirection(ushort windDirectionInDegrees) {
      return new AntcFrame(HeaderHigh, HeaderLow, RawWindSpeed, windDirectionInDegrees, FrameChecksum, CalculatedChecksum);
    }

    public static bool TryParse(byte[] bytes, out AntcFrame result) {
      // Only arrays of exactly eight bytes are decoded; a null array fails the comparison and is
      // rejected.
      if (bytes?.Length != 8) {
        result = default;
        return false;
      }
      // The header is at bytes 0–1, speed at 2–3, direction at 4–5 and checksum at 6–7, read in
      // the platform's byte order by BitConverter. The CRC covers bytes 2–5 (start 2, count 8 − 4
      // = 4), which is the payload without header or checksum.
      result = new AntcFrame(
        bytes[0],
        bytes[1],
        BitConverter.ToUInt16(bytes, 2),
        BitConverter.ToUInt16(bytes, 4),
        BitConverter.ToUInt16(bytes, bytes.Length - 2),
        CRC16.ComputeChecksum(bytes, 2, bytes.Length - 4)
      );
      return true;
    }

    public bool IsValid => IsValid_WithoutWindDirection;

    public byte HeaderHigh { get; }
    public byte HeaderLow { get; }
    public ushort RawWindSpeed { get; }
    /// <summary>
    /// E.g. raw 125 gives 12.5 m/s, which WindSpeedInKmh turns into 45 km/h.
    /// </summary>
    public float WindSpeedInMps => RawWindSpeed / 10f;
    public float WindSpeedInKmh => WindSpeedInMps * 3.6f;
    public ushort WindDirectionInDegrees { get; }
    public ushort FrameChecksum { get; }
    public ushort CalculatedChecksum { get; }
    public bool IsValid_WithoutWindDirection => IsValidHeader && IsValidWindSpeed && IsValidChecksum;
    bool IsValidHeader => HeaderHigh == 0xff && HeaderLow == 0xff;
    /// <summary>
    /// Raw values 0–999 pass, i.e. speeds below 100 m/s.
    /// </summary>
    bool IsValidWindSpeed => RawWindSpeed < 1000;
    public bool IsValidWindDirection => WindDirectionInDegrees <= 360;
    bool IsValidChecksum => FrameChecksum == CalculatedChecksum;

    public override string ToString() {
      var sb = new StringBuilder();
      // Writes the high byte first, separated by a space, so 0x12AB becomes "12 AB".
      void AppendHex(ushort value) {
        sb.Append(((byte)((value & 0xff00) >> 8)).ToString("X2"));
        sb.Append(' ');
        sb.Append(((byte)(value & 0xff)).ToString("X2"));
      }
      if (IsValid_WithoutWindDirection && IsValidWindDirection) {
        sb.Append("wind speed: ");
        sb.Append(WindSpeedInKmh.ToString("R", System.Globalization.CultureInfo.InvariantCulture));
        sb.Append(" km/h; wind direction: ");
        sb.Append(WindDirectionInDegrees.ToString(System.Globalization.CultureInfo.InvariantCulture));
        sb.Append(" °");
        return sb.ToString();
      } else {
        if (!IsValidHeader) {
          sb.Append("INVALID_HEADER(");
          AppendHex((ushort)(HeaderHigh << 8 | HeaderLow));
          sb.Append(')');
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
        if (!IsValidWindSpeed) {
          if (sb.Length != 0) {
            sb.Append(", ");
          }
          sb.Append($"PARSING_ERROR({nameof(RawWindSpeed)}: {this.RawWindSpeed})");
        }
        if (!IsValidWindDirection) {
          if (sb.Length != 0) {
            sb.Append(", ");
          }
          sb.Append($"PARSING_ERROR({nameof(WindDirectionInDegrees)}: {this.WindDirectionInDegrees})");
        }
        return sb.ToString();
      }
    }
  }
}
