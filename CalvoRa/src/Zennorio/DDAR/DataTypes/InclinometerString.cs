/*
 * Holds one reading received as 22 ASCII bytes in two 11-byte lines, such as
 * "X=+12.345\r\nY=-01.500\r\n", keeping both the parsed X and Y values and a copy of the text.
 * TryParse checks the exact layout byte by byte. Only when parsing succeeds does it copy the text
 * into a 32-byte inline buffer ending in a zero byte. RawString and ToString read the text back up
 * to that zero. IsValid only checks that X and Y are finite numbers.
 */
namespace Zennorio.DDAR.DataTypes
{
	using System;
	using System.Runtime.CompilerServices;
	using System.Text;

#pragma warning disable HAA0401 // Possible allocation of reference type enumerator
	public unsafe struct InclinometerString : IDataFrame
	{
		private const int MAX_CHARS = 32;

		/// <summary>
		/// An inline fixed buffer lets the struct carry the raw text without a separate heap array,
		/// which is why the struct needs unsafe code.
		/// </summary>
		private fixed byte charBuffer[MAX_CHARS];

		private unsafe InclinometerString(byte[] stringBytes, float x, float y)
		{
			fixed (byte* pDst = this.charBuffer)
			{
				CopyStringTo(pDst, stringBytes, MAX_CHARS);
			}

			this.X = x;
			this.Y = y;
		}

		public static bool TryParse(byte[] bytes, out InclinometerString value)
		{
			if (bytes == null || bytes.Length == 0)
			{
				value = default;
				return false;
			}

			if (TryParse(bytes, out float x, out float y))
			{
				value = new InclinometerString(bytes, x, y);
				return true;
			}

			value = default;
			return false;
		}

		internal static unsafe void CopyStringTo(byte* pDst, byte[] src, int dstSize)
		{
			// At most dstSize - 1 bytes are copied so the terminating zero always fits; with
			// MAX_CHARS of 32, a 22-byte reading is copied whole.
			int actualNumberOfCharsToCopy = Math.Min(dstSize - 1, src.Length);
			CopyBytes(src, pDst, actualNumberOfCharsToCopy);
			pDst += actualNumberOfCharsToCopy;
			*pDst = 0; // terminating zero
		}

		internal static unsafe void CopyBytes(byte[] src, byte* pDst, int count)
		{
			for (int i = 0; i < count; ++i)
			{
				*pDst = src[i];
				++pDst;
			}
		}

		private static unsafe int IndexOfClosingZero(byte* ptr, int count)
		{
			for (int i = 0; i < count; ++i)
			{
				if (ptr[0] == 0)
				{
					return i;
				}

				++ptr;
			}

			return -1;
		}

		internal static unsafe string ToString(byte* ptr, int count)
		{
			// Counts bytes up to the first zero, which CopyStringTo writes inside the buffer. Each
			// byte becomes one char, so the text is read as single-byte characters.
			int actualCount = IndexOfClosingZero(ptr, count);

			char[] result = new char[actualCount];
			for (int i = 0; i < result.Length; ++i)
			{
				result[i] = (char)ptr[0];
				++ptr;
			}

			return new string(result);
		}

		/// <summary>
		/// Writes count bytes as two-digit uppercase hex separated by single spaces, so 0x0D 0x0A
		/// becomes "0D 0A".
		/// </summary>
		internal static unsafe void AppendHex(StringBuilder sb, byte* ptr, int count)
		{
			for (int i = 0; i < count; ++i)
			{
				byte b = ptr[i];
				if (i != 0)
				{
					sb.Append(' ');
				}

				sb.Append(b.ToString("X2"));
			}
		}

		public bool IsValid => !float.IsNaN(this.X) && !float.IsNaN(this.Y) && !float.IsInfinity(this.X) && !float.IsInfinity(this.Y);

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		private static bool IsDigit(byte c)
		{
			return (48 <= c) & (c <= 57);
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		private static bool TryParseSingleMeasPart(byte[] str, int startIndex, char leadingChar, out float v)
		{
			// Each part has the fixed shape: letter, '=', sign, two digits, '.', three digits, CR,
			// LF. It takes up startIndex through startIndex + 10.
			if ((str[startIndex] == leadingChar) && (str[startIndex + 1] == (byte)'='))
			{
				if ((str[startIndex + 2] == '+') || (str[startIndex + 2] == '-'))
				{
					if (IsDigit(str[startIndex + 3]) && IsDigit(str[startIndex + 4]) && (str[startIndex + 5] == (byte)'.') && IsDigit(str[startIndex + 6]) && IsDigit(str[startIndex + 7]) && IsDigit(str[startIndex + 8]) && (str[startIndex + 9] == (byte)'\r') && (str[startIndex + 10] == (byte)'\n'))
					{
						// Digits are combined in float arithmetic: "+12.345" gives 10 + 2 + 0.3 +
						// 0.04 + 0.005, about 12.345 with float rounding, and the sign is applied
						// afterward.
						v = ((str[startIndex + 3] - '0') * 10) + (str[startIndex + 4] - '0') + ((str[startIndex + 6] - '0') * 0.1f) + ((str[startIndex + 7] - '0') * 0.01f) + ((str[startIndex + 8] - '0') * 0.001f);
						if (str[startIndex + 2] == '-')
						{
							v = -v;
						}

						return true;
					}
				}
			}

			v = float.NaN;
			return false;
		}

		private static bool TryParse(byte[] str, out float x, out float y)
		{
			// Requiring exactly 22 bytes keeps every fixed index in range for both 11-byte parts,
			// with X at 0 and Y at 11.
			if (str.Length != 22)
			{
				x = float.NaN;
				y = float.NaN;
				return false;
			}

			if (!TryParseSingleMeasPart(str, 0, 'X', out x))
			{
				y = float.NaN;
				return false;
			}

			return TryParseSingleMeasPart(str, 11, 'Y', out y);
		}

		public string RawString
		{
			get
			{
				fixed (byte* pSrc = this.charBuffer)
				{
					return ToString(pSrc, MAX_CHARS);
				}
			}
		}

		public float X { get; }

		public float Y { get; }

		public override string ToString()
		{
			// Escapes CR and LF so the reading stays on one line, for example "X=+12.345\r\nY=..."
			// with literal backslashes.
			return this.RawString
							.Replace("\r", "\\r")
							.Replace("\n", "\\n");
		}
	}
#pragma warning restore HAA0401 // Possible allocation of reference type enumerator
}
