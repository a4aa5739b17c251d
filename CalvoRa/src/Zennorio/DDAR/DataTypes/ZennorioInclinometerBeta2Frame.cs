/*
 * Decodes a fixed 38-byte inclinometer frame into two tilt angles. The private constructor reads a
 * header, two pairs of 16-bit counts, two calibration factors and a trailing checksum, and
 * computes a CRC16 over the payload. It also keeps a copy of all 38 raw bytes in a fixed buffer,
 * so an invalid frame can be dumped as hex.
 */
using System;
using System.Text;

namespace Zennorio.DDAR.DataTypes {
  #region ZennorioInclinometerBeta2Frame
  public unsafe struct ZennorioInclinometerBeta2Frame : IDataFrame {
    const int FRAME_SIZE = 38;

    fixed byte rawBytes[FRAME_SIZE];
    readonly ushort A0L;
    readonly ushort A0H;
    readonly ushort B0L;
    readonly ushort B0H;
    readonly ushort CAL_A;
    readonly ushort CAL_B;

    unsafe ZennorioInclinometerBeta2Frame(byte[] bytes) {
      HeaderHigh = bytes[0];
      HeaderLow = bytes[1];

      A0L = BitConverter.ToUInt16(bytes, 2);
      A0H = BitConverter.ToUInt16(bytes, 4);

      // Bytes 6–13 and 18–31 are not decoded and survive only in the raw copy.
      B0L = BitConverter.ToUInt16(bytes, 14);
      B0H = BitConverter.ToUInt16(bytes, 16);

      CAL_A = BitConverter.ToUInt16(bytes, 32);
      CAL_B = BitConverter.ToUInt16(bytes, 34);

      FrameChecksum = BitConverter.ToUInt16(bytes, 36);
      // The CRC spans bytes 2–35 (count 38 − 4 = 34), between the header and the checksum.
      CalculatedChecksum = CRC16.ComputeChecksum(bytes, 2, FRAME_SIZE - 2 - 2);

      fixed (byte* destination = rawBytes) {
        InclinometerString.CopyBytes(bytes, destination, FRAME_SIZE);
      }
    }

    public static bool TryParse(byte[] bytes, out ZennorioInclinometerBeta2Frame result) {
      if (bytes?.Length != FRAME_SIZE) {
        result = default;
        return false;
      }
      result = new ZennorioInclinometerBeta2Frame(bytes);
      return true;
    }

    public bool IsValid => IsValidHeader && IsValidChecksum;
    bool IsValidHeader => HeaderHigh == 0xff && HeaderLow == 0xff;
    bool IsValidChecksum => FrameChecksum == CalculatedChecksum;
    public byte HeaderHigh { get; }
    public byte HeaderLow { get; }
    /// <summary>
    /// The ushort difference is computed as int, so it can be negative. E.g. A0L 1200, A0H 1000 and
    /// CAL_A 5000 give 200 × 5000 / 10,000,000 = 0.1°.
    /// </summary>
    public double Deg_X => (A0L - A0H) * CAL_A / 10000000d;
    public double Deg_Y => (B0L - B0H) * CAL_B / 10000000d;
    public ushort FrameChecksum { get; }
    public ushort CalculatedChecksum { get; }


    public override string ToString() {
      var sb = new StringBuilder();
      if (IsValid) {

        sb.Append(Deg_X.ToString("R", System.Globalization.CultureInfo.InvariantCulture));
        sb.Append("°; ");
        sb.Append(Deg_Y.ToString("R", System.Globalization.CultureInfo.InvariantCulture));
        sb.Append("°");
        return sb.ToString();
      } else {

        if (!IsValidHeader) {
          sb.Append("INVALID_HEADER");
        }
        if (!IsValidChecksum) {
          if (sb.Length != 0) {
            sb.Append(", ");
          }
          sb.Append("INVALID_CHECKSUM");
        }
        // The hex dump of all 38 raw bytes follows the failure tags.
        sb.Append(": ");
        fixed (byte* sourceInput = rawBytes) {
          InclinometerString.AppendHex(sb, sourceInput, FRAME_SIZE);
        }
        return sb.ToString();
      }
    }
  }
  #endregion ZennorioInclinometerBeta2Frame
}
