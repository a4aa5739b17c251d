/*
 * Decodes a fixed 12-byte frame made of a two-byte header, four 16-bit strain words and a stored
 * checksum, and keeps a checksum recomputed from the received bytes next to it. TryParse checks
 * only the length and builds a frame for any 12-byte array. Whether the content is acceptable is
 * decided later by IsValid, which needs both header bytes to be 0xFF and the stored and recomputed
 * checksums to match. ToString prints the decimal strain values for a valid frame, or the failure
 * reasons and then a hex dump otherwise.
 */
namespace Zennorio.DDAR.DataTypes
{
	using System;

	public readonly struct Elastometer2Frame : IDataFrame
	{
		public Elastometer2Frame(
				byte headerHigh, byte headerLow, ushort rawStrain1, ushort rawStrain2, ushort strain1, ushort strain2, ushort frameChecksum, ushort calculatedChecksum)
		{
			this.HeaderHigh = headerHigh;
			this.HeaderLow = headerLow;
			this.RawStrain1 = rawStrain1;
			this.RawStrain2 = rawStrain2;
			this.Strain1 = strain1;
			this.Strain2 = strain2;
			this.FrameChecksum = frameChecksum;
			this.CalculatedChecksum = calculatedChecksum;
		}

		public static bool TryParse(byte[] bytes, out Elastometer2Frame result)
		{
			// A null array counts as length 0 and fails like any other wrong size; no header or
			// checksum check happens here, so a false result means only a wrong length.
			if ((bytes?.Length ?? 0) != 12)
			{
				result = default;
				return false;
			}

			// Words are read with BitConverter in the machine's byte order. The checksum call is
			// given 2 and 8, which match the offset and size of the four strain words between the
			// header and the stored checksum at offsets 10 to 11.
			result = new Elastometer2Frame(
					bytes[0],
					bytes[1],
					BitConverter.ToUInt16(bytes, 2),
					BitConverter.ToUInt16(bytes, 4),
					BitConverter.ToUInt16(bytes, 6),
					BitConverter.ToUInt16(bytes, 8),
					BitConverter.ToUInt16(bytes, 10),
					CRC16.ComputeChecksum(bytes, 2, 8));
			return true;
		}

		public bool IsValid => this.IsValidHeader && this.IsValidChecksum;

		private bool IsValidHeader => this.HeaderHigh == 0xFF && this.HeaderLow == 0xFF;

		private bool IsValidChecksum => this.FrameChecksum == this.CalculatedChecksum;

		public byte HeaderHigh { get; }

		public byte HeaderLow { get; }

		public ushort RawStrain1 { get; }

		public ushort RawStrain2 { get; }

		public ushort Strain1 { get; }

		public ushort Strain2 { get; }

		public ushort FrameChecksum { get; }

		public ushort CalculatedChecksum { get; }

		public override string ToString()
		{
			var sb = new System.Text.StringBuilder();
			if (this.IsValid)
			{
				sb.Append(this.RawStrain1.ToString(System.Globalization.CultureInfo.InvariantCulture));
				sb.Append("; ");
				sb.Append(this.RawStrain2.ToString(System.Globalization.CultureInfo.InvariantCulture));
				sb.Append("    ");
				sb.Append(this.Strain1.ToString(System.Globalization.CultureInfo.InvariantCulture));
				sb.Append("; ");
				sb.Append(this.Strain2.ToString(System.Globalization.CultureInfo.InvariantCulture));
				return sb.ToString();
			}

			if (!this.IsValidHeader)
			{
				sb.Append("INVALID_HEADER");
			}

			if (!this.IsValidChecksum)
			{
				if (sb.Length != 0)
				{
					sb.Append(", ");
				}

				sb.Append("INVALID_CHECKSUM");
			}

			sb.Append(": ");
			// The header is rebuilt high byte first, so it prints in received order. The other
			// words also print high byte first, so on a little-endian machine the received bytes
			// 34 12 appear as 12 34.
			AppendHexWord((ushort)((this.HeaderHigh << 8) | this.HeaderLow));
			sb.Append(' ');
			AppendHexWord(this.RawStrain1);
			sb.Append(' ');
			AppendHexWord(this.RawStrain2);
			sb.Append(' ');
			AppendHexWord(this.Strain1);
			sb.Append(' ');
			AppendHexWord(this.Strain2);
			sb.Append(' ');
			AppendHexWord(this.FrameChecksum);
			return sb.ToString();

			void AppendHexWord(ushort value)
			{
				sb.Append(((byte)((value & 0xFF00) >> 8)).ToString("X2"));
				sb.Append(' ');
				sb.Append(((byte)(value & 0xFF)).ToString("X2"));
			}
		}
	}
}
