/*
 * Decodes a fixed 8-byte frame: offsets 0 and 1 are the header, 2 to 5 hold two raw strain words
 * and 6 to 7 the stored checksum. TryParse accepts any array of exactly eight bytes and records a
 * recomputed checksum. IsValid then needs both header bytes to be 0xFF and the two checksums to
 * agree, and ToString shows either the two strain values or the failure reasons with a hex dump.
 */
namespace Zennorio.DDAR.DataTypes
{
	using System;

	public readonly struct ElastometerFrame : IDataFrame
	{
		public ElastometerFrame(byte headerHigh, byte headerLow, ushort rawStrain1, ushort rawStrain2, ushort frameChecksum, ushort calculatedChecksum)
		{
			this.HeaderHigh = headerHigh;
			this.HeaderLow = headerLow;
			this.RawStrain1 = rawStrain1;
			this.RawStrain2 = rawStrain2;
			this.FrameChecksum = frameChecksum;
			this.CalculatedChecksum = calculatedChecksum;
		}

		public static bool TryParse(byte[] bytes, out ElastometerFrame result)
		{
			if ((bytes?.Length ?? 0) != 8)
			{
				result = default;
				return false;
			}

			// The recomputed checksum is given 2 and 4, which match the two strain words only, so
			// neither the header nor the stored checksum feeds into it.
			result = new ElastometerFrame(bytes[0], bytes[1], BitConverter.ToUInt16(bytes, 2), BitConverter.ToUInt16(bytes, 4), BitConverter.ToUInt16(bytes, 6), CRC16.ComputeChecksum(bytes, 2, 4));
			return true;
		}

		public bool IsValid => this.IsValidHeader && this.IsValidChecksum;

		private bool IsValidHeader => this.HeaderHigh == 0xFF && this.HeaderLow == 0xFF;

		private bool IsValidChecksum => this.FrameChecksum == this.CalculatedChecksum;

		public byte HeaderHigh { get; }

		public byte HeaderLow { get; }

		public ushort RawStrain1 { get; }

		public ushort RawStrain2 { get; }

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
				return sb.ToString();
			}

			// Both reasons can appear, joined by a comma. For example, a header of FF 00 whose
			// checksum also fails prints "INVALID_HEADER, INVALID_CHECKSUM: FF 00 ..." and then
			// the remaining words.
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
			AppendHexWord((ushort)((this.HeaderHigh << 8) | this.HeaderLow));
			sb.Append(' ');
			AppendHexWord(this.RawStrain1);
			sb.Append(' ');
			AppendHexWord(this.RawStrain2);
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
