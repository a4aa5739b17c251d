// Stand-in for MsgPack.Cli's MsgPack.Unpacker and ByteArrayUnpacker: reads MessagePack items one by one from a stream or a byte array.
using System;
using System.IO;
using System.Text;

namespace MsgPack
{
	public abstract class Unpacker : IDisposable
	{
		public static Unpacker Create (Stream stream, bool ownsStream)
		{
			if (stream == null) throw new ArgumentNullException (nameof (stream));
			return new StreamUnpacker (stream, ownsStream);
		}

		public static ByteArrayUnpacker Create (byte[] source) => Create (source, 0);

		public static ByteArrayUnpacker Create (byte[] source, int offset)
		{
			if (source == null) throw new ArgumentNullException (nameof (source));
			if (offset < 0 || offset > source.Length) throw new ArgumentOutOfRangeException (nameof (offset));
			return new ByteArrayUnpacker (source, offset);
		}

		/// <summary>The next byte, or -1 at the end of the source.</summary>
		protected abstract int ReadByte ();

		public bool IsArrayHeader { get; private set; }
		public bool IsMapHeader { get; private set; }
		/// <summary>Number of items (array) or key/value pairs (map) of the last header read.</summary>
		public long ItemsCount { get; private set; }
		public MessagePackObject LastReadData { get; private set; }

		private byte[] ReadExactly (long count)
		{
			// Grows as bytes arrive, so a corrupt length cannot allocate more than the source holds.
			var bytes = new MemoryStream ();
			for (long i = 0; i < count; i++)
			{
				int b = ReadByte ();
				if (b < 0) throw new InvalidDataException ("Unexpected end of MessagePack data!");
				bytes.WriteByte ((byte)b);
			}
			return bytes.ToArray ();
		}

		private ulong ReadBigEndian (int size)
		{
			byte[] bytes = ReadExactly (size);
			ulong value = 0;
			foreach (byte b in bytes) value = (value << 8) | b;
			return value;
		}

		/// <summary>
		/// Reads one item (a scalar, or the header of an array or map). False at the end of the
		/// source; throws on truncated or invalid data, with the bytes read so far consumed.
		/// </summary>
		public bool Read ()
		{
			int code = ReadByte ();
			if (code < 0) return false;

			IsArrayHeader = IsMapHeader = false;
			object value;
			if (code <= 0x7f) value = (ulong)code;
			else if (code <= 0x8f) value = Header (false, code & 0x0f);
			else if (code <= 0x9f) value = Header (true, code & 0x0f);
			else if (code <= 0xbf) value = Encoding.UTF8.GetString (ReadExactly (code & 0x1f));
			else if (code >= 0xe0) value = (long)(sbyte)code;
			else
			{
				switch (code)
				{
					case 0xc0: value = null; break;
					case 0xc2: value = false; break;
					case 0xc3: value = true; break;
					case 0xc4: value = ReadExactly ((long)ReadBigEndian (1)); break;
					case 0xc5: value = ReadExactly ((long)ReadBigEndian (2)); break;
					case 0xc6: value = ReadExactly ((long)ReadBigEndian (4)); break;
					case 0xc7: value = ReadExtension (1); break;
					case 0xc8: value = ReadExtension (2); break;
					case 0xc9: value = ReadExtension (4); break;
					case 0xca: value = BitConverter.ToSingle (BitConverter.GetBytes ((uint)ReadBigEndian (4)), 0); break;
					case 0xcb: value = BitConverter.Int64BitsToDouble ((long)ReadBigEndian (8)); break;
					case 0xcc: value = ReadBigEndian (1); break;
					case 0xcd: value = ReadBigEndian (2); break;
					case 0xce: value = ReadBigEndian (4); break;
					case 0xcf: value = ReadBigEndian (8); break;
					case 0xd0: value = (long)(sbyte)ReadBigEndian (1); break;
					case 0xd1: value = (long)(short)ReadBigEndian (2); break;
					case 0xd2: value = (long)(int)ReadBigEndian (4); break;
					case 0xd3: value = (long)ReadBigEndian (8); break;
					// Fixed-size extension items also come back as raw bytes in this stub (type
					// byte first), so AsBinary accepts them, unlike MsgPack.Cli, which gives a
					// MessagePackExtendedTypeObject for extension items.
					case 0xd4: value = ReadExactly (1 + 1); break;
					case 0xd5: value = ReadExactly (1 + 2); break;
					case 0xd6: value = ReadExactly (1 + 4); break;
					case 0xd7: value = ReadExactly (1 + 8); break;
					case 0xd8: value = ReadExactly (1 + 16); break;
					case 0xd9: value = Encoding.UTF8.GetString (ReadExactly ((long)ReadBigEndian (1))); break;
					case 0xda: value = Encoding.UTF8.GetString (ReadExactly ((long)ReadBigEndian (2))); break;
					case 0xdb: value = Encoding.UTF8.GetString (ReadExactly ((long)ReadBigEndian (4))); break;
					case 0xdc: value = Header (true, (long)ReadBigEndian (2)); break;
					case 0xdd: value = Header (true, (long)ReadBigEndian (4)); break;
					case 0xde: value = Header (false, (long)ReadBigEndian (2)); break;
					case 0xdf: value = Header (false, (long)ReadBigEndian (4)); break;
					default: throw new InvalidDataException ($"Invalid MessagePack code 0x{code:X2}!");
				}
			}

			LastReadData = new MessagePackObject (value);
			return true;
		}

		// Extension payloads are kept as raw bytes (type byte first); no caller interprets them.
		private byte[] ReadExtension (int lengthSize) => ReadExactly (1 + (long)ReadBigEndian (lengthSize));

		private object Header (bool isArray, long count)
		{
			IsArrayHeader = isArray;
			IsMapHeader = !isArray;
			ItemsCount = count;
			return count;
		}

		private bool ReadHeader (bool isArray, out long count)
		{
			count = 0;
			if (!Read ()) return false;
			if (isArray ? !IsArrayHeader : !IsMapHeader) throw TypeError (isArray ? "array" : "map");
			count = ItemsCount;
			return true;
		}

		private Exception TypeError (string expected)
			=> new InvalidCastException ($"MessagePack {expected} expected, but found {LastReadData}!");

		/// <summary>Reads an integer item that must lie within [min, max].</summary>
		private bool ReadInteger (decimal min, decimal max, out decimal result)
		{
			result = 0;
			if (!Read ()) return false;
			object value = LastReadData.Value;
			if (IsArrayHeader || IsMapHeader || !(value is long || value is ulong)) throw TypeError ("integer");
			result = Convert.ToDecimal (value);
			if (result < min || result > max) throw new OverflowException ($"{result} is out of range [{min}, {max}]!");
			return true;
		}

		private bool ReadReal (out double result)
		{
			result = 0;
			if (!Read ()) return false;
			object value = LastReadData.Value;
			if (IsArrayHeader || IsMapHeader) throw TypeError ("number");
			if (value is float f) result = f;
			else if (value is double d) result = d;
			else if (value is long l) result = l;
			else if (value is ulong u) result = u;
			else throw TypeError ("number");
			return true;
		}

		public bool ReadMapLength (out long result) => ReadHeader (false, out result);

		public bool ReadArrayLength (out long result) => ReadHeader (true, out result);

		/// <summary>A nil item gives null.</summary>
		public bool ReadString (out string result)
		{
			result = null;
			if (!Read ()) return false;
			if (IsArrayHeader || IsMapHeader || !(LastReadData.Value is string || LastReadData.Value == null)) throw TypeError ("string");
			result = (string)LastReadData.Value;
			return true;
		}

		public bool ReadUInt16 (out ushort result)
		{
			bool ok = ReadInteger (ushort.MinValue, ushort.MaxValue, out decimal value);
			result = (ushort)value;
			return ok;
		}

		public bool ReadUInt32 (out uint result)
		{
			bool ok = ReadInteger (uint.MinValue, uint.MaxValue, out decimal value);
			result = (uint)value;
			return ok;
		}

		public bool ReadInt32 (out int result)
		{
			bool ok = ReadInteger (int.MinValue, int.MaxValue, out decimal value);
			result = (int)value;
			return ok;
		}

		public bool ReadInt64 (out long result)
		{
			bool ok = ReadInteger (long.MinValue, long.MaxValue, out decimal value);
			result = (long)value;
			return ok;
		}

		/// <summary>Accepts float32, float64 and integers.</summary>
		public bool ReadSingle (out float result)
		{
			bool ok = ReadReal (out double value);
			result = (float)value;
			return ok;
		}

		/// <summary>Accepts float32, float64 and integers.</summary>
		public bool ReadDouble (out double result) => ReadReal (out result);

		public void Dispose ()
		{
			Dispose (true);
			GC.SuppressFinalize (this);
		}

		protected virtual void Dispose (bool disposing)
		{
		}

		private sealed class StreamUnpacker : Unpacker
		{
			private readonly Stream stream;
			private readonly bool ownsStream;

			internal StreamUnpacker (Stream stream, bool ownsStream)
			{
				this.stream = stream;
				this.ownsStream = ownsStream;
			}

			protected override int ReadByte () => stream.ReadByte ();

			protected override void Dispose (bool disposing)
			{
				if (disposing && ownsStream) stream.Dispose ();
			}
		}
	}

	public sealed class ByteArrayUnpacker : Unpacker
	{
		private readonly byte[] source;

		internal ByteArrayUnpacker (byte[] source, int offset)
		{
			this.source = source;
			Offset = offset;
		}

		/// <summary>Index of the next byte to read in the source array.</summary>
		public int Offset { get; private set; }

		protected override int ReadByte () => Offset < source.Length ? source[Offset++] : -1;
	}
}
