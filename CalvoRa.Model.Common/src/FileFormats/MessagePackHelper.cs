/*
 * Wraps the MsgPack Unpacker's try-style reads so that each helper either returns the value read
 * or throws a FormatException. The caller-info parameters are filled in at the call site and
 * handed on from helper to helper, so the location stored on the exception is the parser code that
 * asked for the value, not this class. The parsers in this namespace use these helpers to check
 * the fixed header keys and to read typed field values in sequence.
 */
using System;
using System.Runtime.CompilerServices;
using Mechanical3.Core;
using MsgPack;

namespace CalvoRa.Model.Common.FileFormats
{
	/// <summary>
	/// Helper functions for working with MessagePack data.
	/// </summary>
	internal static class MessagePackHelper
	{
		/// <summary>
		/// Every other helper forwards its own file, member and line arguments here, so the stored
		/// location stays that of the outermost caller.
		/// </summary>
		internal static void ThrowUnexpectedEndOfStream ([CallerFilePath] string file = "", [CallerMemberName] string member = "", [CallerLineNumber] int line = 0)
		{
			throw new FormatException ("Unexpected end of stream!").StoreFileLine (file, member, line);
		}

		internal static void ReadMapLength (Unpacker unpacker, long expectedLength, [CallerFilePath] string file = "", [CallerMemberName] string member = "", [CallerLineNumber] int line = 0)
		{
			if (!unpacker.ReadMapLength (out long mapLength)) ThrowUnexpectedEndOfStream (file, member, line);
			// The length must match exactly: when 3 entries are expected, a map of 2 or of 4
			// throws, and both lengths are stored on the exception.
			if (mapLength != expectedLength) throw new FormatException ("Invalid map length!").StoreFileLine (file, member, line).Store ("expectedLength", expectedLength).Store ("actualLength", mapLength);
		}

		internal static string ReadString (Unpacker unpacker, [CallerFilePath] string file = "", [CallerMemberName] string member = "", [CallerLineNumber] int line = 0)
		{
			if (unpacker.ReadString (out string value)) return value;
			ThrowUnexpectedEndOfStream (file, member, line);
			// Never reached, because ThrowUnexpectedEndOfStream always throws; the return exists
			// only to satisfy the method's return type, as do the zero returns below.
			return null;
		}

		/// <summary>
		/// Reads a string and requires it to equal expectedValue under the given comparison. The
		/// base parser uses it to check the header keys in their fixed order.
		/// </summary>
		internal static void ReadString (Unpacker unpacker, string expectedValue, StringComparison comparison, [CallerFilePath] string file = "", [CallerMemberName] string member = "", [CallerLineNumber] int line = 0)
		{
			// Passing the caller info on means that an end of stream here is reported at the
			// original caller's location.
			string actualValue = ReadString (unpacker, file, member, line);
			if (!string.Equals (expectedValue, actualValue, comparison)) throw new FormatException ("Unexpected string!").Store ("expectedString", expectedValue).Store ("actualString", actualValue);
		}

		internal static ushort ReadUInt16 (Unpacker unpacker, [CallerFilePath] string file = "", [CallerMemberName] string member = "", [CallerLineNumber] int line = 0)
		{
			if (unpacker.ReadUInt16 (out ushort value)) return value;
			ThrowUnexpectedEndOfStream (file, member, line);
			return 0;
		}

		internal static int ReadInt32 (Unpacker unpacker, [CallerFilePath] string file = "", [CallerMemberName] string member = "", [CallerLineNumber] int line = 0)
		{
			if (unpacker.ReadInt32 (out int value)) return value;
			ThrowUnexpectedEndOfStream (file, member, line);
			return 0;
		}

		internal static long ReadInt64 (Unpacker unpacker, [CallerFilePath] string file = "", [CallerMemberName] string member = "", [CallerLineNumber] int line = 0)
		{
			if (unpacker.ReadInt64 (out long value)) return value;
			ThrowUnexpectedEndOfStream (file, member, line);
			return 0;
		}

		internal static float ReadSingle (Unpacker unpacker, [CallerFilePath] string file = "", [CallerMemberName] string member = "", [CallerLineNumber] int line = 0)
		{
			if (unpacker.ReadSingle (out float value)) return value;
			ThrowUnexpectedEndOfStream (file, member, line);
			return 0;
		}

		internal static double ReadDouble (Unpacker unpacker, [CallerFilePath] string file = "", [CallerMemberName] string member = "", [CallerLineNumber] int line = 0)
		{
			if (unpacker.ReadDouble (out double value)) return value;
			ThrowUnexpectedEndOfStream (file, member, line);
			return 0;
		}
	}
}
