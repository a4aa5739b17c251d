// Stand-in for the FastLZLib library (FastLZ.TryDecompress1): FastLZ level-1 block decompression.
namespace FastLZLib
{
	public static class FastLZ
	{
		/// <summary>
		/// Decodes a level-1 block. Instructions: a control byte below 32 starts a run of
		/// (control + 1) literal bytes; otherwise bits 5-7 hold the match length - 2 (7 means an
		/// extra length byte follows) and bits 0-4 with the next byte the distance - 1.
		/// Returns true when the whole input decoded; on corrupt input it stops at the first bad
		/// instruction and decompressedSize tells how many bytes were written up to there
		/// (0 when nothing could be decoded).
		/// </summary>
		public static bool TryDecompress1(byte[] input, int offset, int length, byte[] output, out int decompressedSize)
		{
			decompressedSize = 0;
			if (input == null || output == null || offset < 0 || length <= 0 || offset + length > input.Length)
				return false;

			int ip = offset;
			int ipEnd = offset + length;
			int op = 0;
			// The top three bits of the first byte give the level (0 for level 1).
			int ctrl = input[ip++] & 31;

			while (true)
			{
				if (ctrl < 32)
				{
					int run = ctrl + 1;
					if (ip + run > ipEnd || op + run > output.Length)
						return false;
					for (int i = 0; i < run; i++)
						output[op++] = input[ip++];
				}
				else
				{
					int len = ctrl >> 5;
					if (len == 7)
					{
						if (ip >= ipEnd)
							return false;
						len += input[ip++];
					}
					if (ip >= ipEnd)
						return false;
					int reference = op - (((ctrl & 31) << 8) + input[ip++]) - 1;
					len += 2;
					if (reference < 0 || op + len > output.Length)
						return false;
					// Byte by byte, because the match may overlap the bytes it produces.
					for (int i = 0; i < len; i++)
						output[op++] = output[reference++];
				}

				decompressedSize = op;
				if (ip >= ipEnd)
					return true;
				ctrl = input[ip++];
			}
		}
	}
}
