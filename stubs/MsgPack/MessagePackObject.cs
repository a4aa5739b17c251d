// Stand-in for MsgPack.Cli's MsgPack.MessagePackObject: the value of the last item an Unpacker read.
using System;
using System.Globalization;

namespace MsgPack
{
	public readonly struct MessagePackObject
	{
		internal MessagePackObject (object value) => Value = value;

		/// <summary>byte[] (bin), string (str), ulong or long (integers), float, double, bool, a header's item count as long, or null (nil).</summary>
		internal object Value { get; }

		/// <summary>Null for nil; otherwise whether the value is a T.</summary>
		public bool? IsTypeOf<T> () => Value == null ? (bool?)null : Value is T;

		public byte[] AsBinary ()
		{
			if (Value is byte[] bytes) return bytes;
			throw new InvalidCastException ($"Binary expected, but found {this}!");
		}

		public override string ToString ()
			=> Value == null ? "nil" : Value is byte[] bytes ? $"bin[{bytes.Length}]" : Convert.ToString (Value, CultureInfo.InvariantCulture);
	}
}
