using System;
using System.Collections.Generic;
using System.IO;
using Zennorio.Core;
using Mechanical3.Core;
using MsgPack;

namespace CalvoRa.Model.Common.FileFormats
{
	/// <summary>
	/// Base class for .msgpack files containing MessagePack data.
	/// </summary>
	/// <typeparam name="TData">Type of the data array.</typeparam>
	public abstract class MsgPackParsedFormatBase<TData> : IndependentFileParserBase<TData>
	{
		#region Constants

		private static class Keys
		{
			internal const string MajorVersion = "majorVersion";
			internal const string MinorVersion = "minorVersion";
			internal const string Data = "data";
		}

		#endregion
		#region Helper Functions / Functions to Override

		/// <summary>The format's current major version.</summary>
		protected abstract int MajorVersion { get; }

		/// <summary>The format's current minor version.</summary>
		protected abstract int MinorVersion { get; }

		/// <summary>
		/// Writes the data to raw bytes.
		/// </summary>
		protected abstract void SerializeTo (Packer packer, TData data);

		/// <summary>
		/// Reads one data element from the MessagePack-encoded file.
		/// </summary>
		protected abstract TData DeserializeFrom (Unpacker unpacker, int fileMajorVersion, int fileMinorVersion);

		/// <summary>
		/// Returns whether the parser format is compatible with the specified file version.
		/// </summary>
		protected virtual bool CanParseFormat (int fileMajorVersion, int fileMinorVersion)
		{
			// The major version must match exactly. Any minor version equal to or older than the
			// parser's is accepted.
			return (fileMajorVersion == MajorVersion) && (fileMinorVersion <= MinorVersion);
		}

		/// <summary>
		/// Writes the data to the specified steam.
		/// </summary>
		public void WriteTo (Stream stream, ArraySegment<TData> data, bool ownsStream = true)
		{
			// When ownsStream is true, disposing the packer also closes the caller's stream.
			using (Packer writer = Packer.Create (stream, ownsStream))
			{
				// The key order here (major, minor, data) must match the order that ParseFile
				// reads strictly.
				writer.PackMapHeader (3);
				writer.Pack (Keys.MajorVersion);
				writer.Pack (MajorVersion);
				writer.Pack (Keys.MinorVersion);
				writer.Pack (MinorVersion);
				writer.Pack (Keys.Data);
				if (data.NullOrEmpty ())
				{
					writer.PackArrayHeader (0);
				}
				else
				{
					writer.PackArrayHeader (data.Count);
					// The segment's offset is honoured, so only the Count items starting at Offset
					// are written.
					for (int i = 0; i < data.Count; i++) SerializeTo (writer, data.Array[data.Offset + i]);
				}
			}
		}

		#endregion
		#region Inheritance of FileParserBase

		/// <summary>
		/// Returns false.
		/// </summary>
		public override bool FormatUsesLocalTime => false;

		/// <summary>
		/// Returns the file dialog filter.
		/// </summary>
		public override string FileDialogFilter => "MessagePack Files (*.msgpack)|*.msgpack";

		/// <summary>
		/// Returns whether the specified file name is compatible with this format.
		/// </summary>
		public override bool IsCompatibleFileName (string fileName)
		{
			if (string.IsNullOrEmpty (fileName)) return false;
			return string.Equals (Path.GetExtension (fileName), ".msgpack", StringComparison.OrdinalIgnoreCase);
		}

		/// <summary>
		/// Reads a .msgpack file by loading it from a stream and parsing its content.
		/// </summary>
		public override TData[] ParseFile (string fileName, Stream fileStream, TimeSpan utcOffset, out ParsingErrorCollection parsingErrors)
		{
			if (string.IsNullOrEmpty (fileName)) throw NamedArgumentException.Store ("fileName", fileName);
			return ParseFile (fileStream, utcOffset, out parsingErrors);
		}

		#endregion
		#region File Reading / Writing

		/// <summary>
		/// Reads a .msgpack file.
		/// </summary>
		public TData[] ParseFile (Stream fileStream, TimeSpan utcOffset, out ParsingErrorCollection parsingErrors)
		{
			if (fileStream.NullReference ()) throw new ArgumentNullException ("fileStream").StoreFileLine ();
			// This parser never reports per-item errors; malformed content throws instead.
			parsingErrors = null;
			TData[] result;
			// The reader is created so that it leaves the caller's stream open when it is
			// disposed.
			using (Unpacker reader = Unpacker.Create (fileStream, false))
			{
				// The header must be exactly these three keys in this order; any other order or
				// extra key throws.
				MessagePackHelper.ReadMapLength (reader, 3);
				MessagePackHelper.ReadString (reader, Keys.MajorVersion, StringComparison.Ordinal);
				int fileMajorVersion = MessagePackHelper.ReadInt32 (reader);
				MessagePackHelper.ReadString (reader, Keys.MinorVersion, StringComparison.Ordinal);
				int fileMinorVersion = MessagePackHelper.ReadInt32 (reader);
				// The version is checked before any data is read, so a file from an incompatible
				// version fails before per-item decoding.
				if (!CanParseFormat (fileMajorVersion, fileMinorVersion)) throw new FormatException ("Incompatible format version!").Store ("parserVersion", $"{MajorVersion}.{MinorVersion}").Store ("fileVersion", $"{fileMajorVersion}.{fileMinorVersion}");
				MessagePackHelper.ReadString (reader, Keys.Data, StringComparison.Ordinal);
				if (!reader.ReadArrayLength (out long arrayLength)) MessagePackHelper.ThrowUnexpectedEndOfStream ();
				List<TData> items = new List<TData> ();
				for (long i = 0; i < arrayLength; i++)
				{
					items.Add (DeserializeFrom (reader, fileMajorVersion, fileMinorVersion));
				}
				result = items.ToArray ();
			}
			return result;
		}

		#endregion
	}
}
