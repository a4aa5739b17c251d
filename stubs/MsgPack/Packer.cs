// Stand-in for MsgPack.Cli's MsgPack.Packer: writes MessagePack (map/array headers, strings, numbers) to a stream.
using System;
using System.IO;
using System.Text;

namespace MsgPack
{
	public abstract class Packer : IDisposable
	{
		public static Packer Create (Stream stream, bool ownsStream)
		{
			if (stream == null) throw new ArgumentNullException (nameof (stream));
			return new StreamPacker (stream, ownsStream);
		}

		protected abstract void WriteBytes (params byte[] bytes);

		private void WriteBigEndian (byte code, ulong value, int size)
		{
			var bytes = new byte[size + 1];
			bytes[0] = code;
			for (int i = 0; i < size; i++) bytes[size - i] = (byte)(value >> (8 * i));
			WriteBytes (bytes);
		}

		private void WriteHeader (int count, byte fixBase, int fixMax, byte code16, byte code32)
		{
			if (count < 0) throw new ArgumentOutOfRangeException (nameof (count));
			if (count <= fixMax) WriteBytes ((byte)(fixBase | count));
			else if (count <= ushort.MaxValue) WriteBigEndian (code16, (ulong)count, 2);
			else WriteBigEndian (code32, (ulong)count, 4);
		}

		public Packer PackMapHeader (int count)
		{
			WriteHeader (count, 0x80, 15, 0xde, 0xdf);
			return this;
		}

		public Packer PackArrayHeader (int count)
		{
			WriteHeader (count, 0x90, 15, 0xdc, 0xdd);
			return this;
		}

		public Packer Pack (string value)
		{
			if (value == null)
			{
				WriteBytes (0xc0);
				return this;
			}
			byte[] utf8 = Encoding.UTF8.GetBytes (value);
			if (utf8.Length <= 31) WriteBytes ((byte)(0xa0 | utf8.Length));
			else if (utf8.Length <= byte.MaxValue) WriteBigEndian (0xd9, (ulong)utf8.Length, 1);
			else if (utf8.Length <= ushort.MaxValue) WriteBigEndian (0xda, (ulong)utf8.Length, 2);
			else WriteBigEndian (0xdb, (ulong)utf8.Length, 4);
			WriteBytes (utf8);
			return this;
		}

		public Packer Pack (int value)
		{
			if (value >= 0) return PackUnsigned ((ulong)value);
			if (value >= -32) WriteBytes ((byte)(sbyte)value);
			else if (value >= sbyte.MinValue) WriteBigEndian (0xd0, (ulong)value, 1);
			else if (value >= short.MinValue) WriteBigEndian (0xd1, (ulong)value, 2);
			else WriteBigEndian (0xd2, (ulong)value, 4);
			return this;
		}

		public Packer Pack (ushort value) => PackUnsigned (value);

		private Packer PackUnsigned (ulong value)
		{
			if (value <= 127) WriteBytes ((byte)value);
			else if (value <= byte.MaxValue) WriteBigEndian (0xcc, value, 1);
			else if (value <= ushort.MaxValue) WriteBigEndian (0xcd, value, 2);
			else if (value <= uint.MaxValue) WriteBigEndian (0xce, value, 4);
			else WriteBigEndian (0xcf, value, 8);
			return this;
		}

		public Packer Pack (float value)
		{
			WriteBigEndian (0xca, (uint)BitConverter.ToInt32 (BitConverter.GetBytes (value), 0), 4);
			return this;
		}

		public Packer Pack (double value)
		{
			WriteBigEndian (0xcb, (ulong)BitConverter.DoubleToInt64Bits (value), 8);
			return this;
		}

		public void Dispose ()
		{
			Dispose (true);
			GC.SuppressFinalize (this);
		}

		protected virtual void Dispose (bool disposing)
		{
		}

		private sealed class StreamPacker : Packer
		{
			private readonly Stream stream;
			private readonly bool ownsStream;

			internal StreamPacker (Stream stream, bool ownsStream)
			{
				this.stream = stream;
				this.ownsStream = ownsStream;
			}

			protected override void WriteBytes (params byte[] bytes) => stream.Write (bytes, 0, bytes.Length);

			protected override void Dispose (bool disposing)
			{
				stream.Flush ();
				if (disposing && ownsStream) stream.Dispose ();
			}
		}
	}
}
