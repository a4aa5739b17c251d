/*
 * Adapts SharpZipLib to the program's zip reader and writer interfaces. The reader walks entries
 * forward one at a time with Read and exposes the current entry's name and a stream over its data;
 * the writer adds one file entry per WriteFile call. Both own the stream they are given and close
 * it on Dispose. Both hand out EchoStream wrappers, so callers can dispose those without closing
 * the archive stream. Each instance serializes its calls with a lock.
 */
using System;
using System.IO;
using ICSharpCode.SharpZipLib.Zip;

namespace Zennorio.Core
{
	public class SharpZipLibFactory : IZipFactory
	{
		public static readonly SharpZipLibFactory Default = new SharpZipLibFactory();

		public IZipReader ReadFrom(Stream stream)
			=> new SharpZipLibReader(stream);

		public IZipWriter WriteTo(Stream stream)
			=> new SharpZipLibWriter(stream);
	}

	internal class SharpZipLibReader : IZipReader
	{
		private readonly object syncLock = new object();
		private ZipInputStream zipStream;
		private ZipEntry currentEntry;

		internal SharpZipLibReader(Stream stream)
		{
			if (stream == null)
			{
				throw new ArgumentNullException(nameof(stream));
			}
			if (!stream.CanRead)
			{
				throw new ArgumentException("Stream not readable!");
			}

			// IsStreamOwner makes disposing the zip stream also close the stream passed in.
			this.zipStream = new ZipInputStream(stream)
			{
				IsStreamOwner = true
			};
		}

		public void Dispose()
		{
			lock (this.syncLock)
			{
				if (this.zipStream != null)
				{
					this.zipStream.Dispose();
					this.zipStream = null;
				}
				// After disposal, Read, Path and OpenFile throw ObjectDisposedException.
				this.currentEntry = null;
			}
		}

		public bool Read()
		{
			lock (this.syncLock)
			{
				if (this.zipStream == null)
				{
					throw new ObjectDisposedException(null);
				}

				// Returns false once the last entry has been passed; after that, Path and OpenFile
				// throw.
				this.currentEntry = this.zipStream.GetNextEntry();
				return this.currentEntry != null;
			}
		}

		public string Path
		{
			get
			{
				lock (this.syncLock)
				{
					if (this.zipStream == null)
					{
						throw new ObjectDisposedException(null);
					}
					if (this.currentEntry == null)
					{
						throw new InvalidOperationException("Nothing read yet, or archive end already reached!");
					}

					return this.currentEntry.Name;
				}
			}
		}

		public Stream OpenFile()
		{
			lock (this.syncLock)
			{
				if (this.zipStream == null)
				{
					throw new ObjectDisposedException(null);
				}
				if (this.currentEntry == null)
				{
					throw new InvalidOperationException("Nothing read yet, or archive end already reached!");
				}
				// Only file entries have data to open.
				if (ZipPath.IsDirectoryPath(this.currentEntry.Name))
				{
					throw new InvalidOperationException("The current .ZIP entry is a directory!");
				}

				// Note: This returns a stream wrapper that won't close
				//       the underlying SharpZipLib stream on .Dispose():
				return new SharpZipLibWriter.EchoStream(this.zipStream);
			}
		}
	}

	internal class SharpZipLibWriter : IZipWriter
	{
		private readonly object syncLock = new object();
		private ZipOutputStream zipStream;

		internal SharpZipLibWriter(Stream stream)
		{
			if (stream == null)
			{
				throw new ArgumentNullException(nameof(stream));
			}
			if (!stream.CanWrite)
			{
				throw new ArgumentException("Stream not writable!");
			}

			this.zipStream = new ZipOutputStream(stream)
			{
				IsStreamOwner = true
			};
			// Deflate compression level on SharpZipLib's 0 to 9 scale.
			this.zipStream.SetLevel(6);
		}

		public void Dispose()
		{
			lock (this.syncLock)
			{
				if (this.zipStream != null)
				{
					this.zipStream.Dispose();
					this.zipStream = null;
				}
			}
		}

		public void WriteFile(string zipFilePath, long fileSize, Action<Stream> writer)
		{
			if (!ZipPath.IsFilePath(zipFilePath))
			{
				throw new ArgumentException("Not a valid zip directory path: \"" + zipFilePath + "\"!");
			}
			if (fileSize < 0L)
			{
				throw new ArgumentOutOfRangeException(nameof(fileSize));
			}
			if (writer == null)
			{
				throw new ArgumentNullException(nameof(writer));
			}

			lock (this.syncLock)
			{
				if (this.zipStream == null)
				{
					throw new ObjectDisposedException(null);
				}

				// The declared size is set before any data is written.
				var entry = new ZipEntry(zipFilePath)
				{
					DateTime = DateTime.UtcNow,
					Size = fileSize
				};
				// Opens the entry; everything written to the zip stream until CloseEntry becomes
				// its data.
				this.zipStream.PutNextEntry(entry);

				// The callback writes through a wrapper, so it may dispose its stream without
				// closing the archive. The lock stays held for the whole callback.
				using (var echoStream = new EchoStream(this.zipStream))
				{
					writer(echoStream);
				}

				// Finishes the entry so the next WriteFile can start a new one.
				this.zipStream.CloseEntry();
			}
		}

		/// <summary>
		/// Forwards every stream member to the wrapped stream and, on Dispose, only drops the
		/// reference.
		/// </summary>
		internal class EchoStream : Stream
		{
			private Stream wrappedStream;

			internal EchoStream(Stream stream)
			{
				this.wrappedStream = stream;
			}

			protected override void Dispose(bool disposing)
			{
				// Note: We do NOT want to dispose the underlying stream, it's the ZipStream that owns it!
				//       (This type is used for both reading and writing, and relies on not closing
				//        the underlying base stream, but only the enveloping ZipStream!)
				this.wrappedStream = null;
				base.Dispose(disposing);
			}

			internal Stream BaseStream
			{
				get
				{
					// Once disposed, every member goes through this getter and throws
					// ObjectDisposedException.
					var s = this.wrappedStream;
					if (s == null)
					{
						throw new ObjectDisposedException(null);
					}
					return s;
				}
			}

			public override bool CanRead
				=> this.BaseStream.CanRead;

			public override bool CanSeek
				=> this.BaseStream.CanSeek;

			public override bool CanWrite
				=> this.BaseStream.CanWrite;

			public override long Length
				=> this.BaseStream.Length;

			public override long Position
			{
				get => this.BaseStream.Position;
				set => this.BaseStream.Position = value;
			}

			public override void Flush()
				=> this.BaseStream.Flush();

			public override int Read(byte[] buffer, int offset, int count)
				=> this.BaseStream.Read(buffer, offset, count);

			public override long Seek(long offset, SeekOrigin origin)
				=> this.BaseStream.Seek(offset, origin);

			public override void SetLength(long value)
				=> this.BaseStream.SetLength(value);

			public override void Write(byte[] buffer, int offset, int count)
				=> this.BaseStream.Write(buffer, offset, count);
		}
	}
}
