// Stand-in for the HeatshrinkDotNet library (HeatshrinkDecoder): LZSS decoder for heatshrink-compressed data.
using System;

namespace HeatshrinkDotNet
{
	public enum DecoderSinkResult
	{
		Ok,
		/// <summary>The input buffer has no room; poll output first.</summary>
		Full,
	}

	public enum DecoderPollResult
	{
		/// <summary>All complete codes in the input buffer have been decoded.</summary>
		Empty,
		/// <summary>The output buffer was filled; poll again.</summary>
		More,
	}

	/// <summary>
	/// Bit stream, most significant bit first: a 1 bit is followed by an 8-bit literal; a 0 bit by
	/// a back-reference of windowBits bits (distance - 1) and lookaheadBits bits (length - 1) into
	/// the last 2^windowBits output bytes (zeros before the start).
	/// </summary>
	public class HeatshrinkDecoder
	{
		private readonly byte[] input;
		private readonly byte[] window;
		private readonly int windowBits;
		private readonly int lookaheadBits;

		private int inputSize;
		private int inputIndex;
		private int bitIndex;
		private int windowPos;
		private int pendingCount;
		private int pendingDistance;

		public HeatshrinkDecoder(int inputBufferSize, int windowBits, int lookaheadBits)
		{
			if (inputBufferSize < 1)
				throw new ArgumentOutOfRangeException(nameof(inputBufferSize));
			if (windowBits < 4 || windowBits > 15)
				throw new ArgumentOutOfRangeException(nameof(windowBits));
			if (lookaheadBits < 3 || lookaheadBits >= windowBits)
				throw new ArgumentOutOfRangeException(nameof(lookaheadBits));

			input = new byte[inputBufferSize];
			window = new byte[1 << windowBits];
			this.windowBits = windowBits;
			this.lookaheadBits = lookaheadBits;
		}

		public void Reset()
		{
			Array.Clear(window, 0, window.Length);
			inputSize = inputIndex = bitIndex = windowPos = pendingCount = pendingDistance = 0;
		}

		/// <summary>Copies as much input as fits into the input buffer.</summary>
		public DecoderSinkResult Sink(byte[] buffer, int offset, int count, out int consumed)
		{
			// Drop the bytes already decoded.
			Buffer.BlockCopy(input, inputIndex, input, 0, inputSize - inputIndex);
			inputSize -= inputIndex;
			inputIndex = 0;

			consumed = Math.Min(count, input.Length - inputSize);
			if (consumed <= 0)
			{
				consumed = 0;
				return DecoderSinkResult.Full;
			}

			Buffer.BlockCopy(buffer, offset, input, inputSize, consumed);
			inputSize += consumed;
			return DecoderSinkResult.Ok;
		}

		/// <summary>
		/// Decodes every complete code in the input buffer, until the output buffer is full. A code
		/// cut off at the end of the input waits for the next Sink.
		/// </summary>
		public DecoderPollResult Poll(byte[] output, out int produced)
		{
			produced = 0;
			while (produced < output.Length)
			{
				if (pendingCount > 0)
				{
					output[produced++] = Emit(window[(windowPos - pendingDistance) & (window.Length - 1)]);
					pendingCount--;
					continue;
				}

				int availableBits = (inputSize - inputIndex) * 8 - bitIndex;
				if (availableBits < 1)
					break;

				bool isLiteral = ((input[inputIndex] >> (7 - bitIndex)) & 1) == 1;
				if (availableBits < 1 + (isLiteral ? 8 : windowBits + lookaheadBits))
					break;

				GetBits(1);
				if (isLiteral)
				{
					output[produced++] = Emit((byte)GetBits(8));
				}
				else
				{
					pendingDistance = GetBits(windowBits) + 1;
					pendingCount = GetBits(lookaheadBits) + 1;
				}
			}

			return produced == output.Length ? DecoderPollResult.More : DecoderPollResult.Empty;
		}

		private byte Emit(byte value)
		{
			window[windowPos] = value;
			windowPos = (windowPos + 1) & (window.Length - 1);
			return value;
		}

		private int GetBits(int count)
		{
			int value = 0;
			for (int i = 0; i < count; i++)
			{
				value = (value << 1) | ((input[inputIndex] >> (7 - bitIndex)) & 1);
				if (++bitIndex == 8)
				{
					bitIndex = 0;
					inputIndex++;
				}
			}
			return value;
		}
	}
}
