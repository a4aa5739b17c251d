using Mechanical3.Core;
using Mechanical3.IO.FileSystems;
using Mechanical3.IO.FileSystems.MemoryFileSystem;
using System;
using System.IO;
using ICSharpCode.SharpZipLib.Zip;

namespace CalvoRa.Model.Common
{
	/// <summary>
	/// Reads the entries of a zip stream one after another.
	/// </summary>
	public class SharpZipFileReader : DisposableObject
	{
		/// <summary>
		/// Initializes a new instance of the <see cref="SharpZipFileReader"/> class.
		/// </summary>
		/// <param name="stream">The zip stream to read.</param>
		public SharpZipFileReader(Stream stream) { this.zipStream = new ZipInputStream(stream); }

		/// <summary>
		/// Releases the zip stream.
		/// </summary>
		/// <param name="disposing"><c>true</c> if called from Dispose.</param>
		protected override void OnDispose(bool disposing)
		{
			// Dispose can run more than once; the null check and the reset below make repeated
			// calls harmless.
			if (disposing && this.zipStream.NotNullReference())
			{
				this.zipStream.Dispose();
				this.zipStream = null;
			}

			// Cleared even when finalizing, so the entry properties see no entry after disposal.
			this.currentEntry = null;

			base.OnDispose(disposing);
		}

		/// <summary>
		/// The ZipInputStream holds the caller's stream for the whole reader lifetime, so reading
		/// entries advances that stream.
		/// </summary>
		private ZipInputStream zipStream;
		/// <summary>
		/// Moves to the next entry.
		/// </summary>
		/// <returns><c>true</c> if an entry was read; <c>false</c> at the end of the file.</returns>
		public bool Read() { this.ThrowIfDisposed(); this.currentEntry = this.zipStream.GetNextEntry(); return this.currentEntry.NotNullReference(); }

		/// <summary>
		/// Null before the first Read and after Read has returned false; the entry properties throw
		/// in both cases.
		/// </summary>
		private ZipEntry currentEntry;
		/// <summary>
		/// Gets the path of the current entry.
		/// </summary>
		public FilePath EntryPath { get { this.ThrowIfDisposed(); if (this.currentEntry.NullReference()) { throw new InvalidOperationException("Either no entry was read yet, or the end of the file has already been reached!").StoreFileLine(); } return SharpZipFileBuilder.FromZipPath(this.currentEntry.Name); } }
		/// <summary>
		/// Gets a stream of the current file entry's contents.
		/// </summary>
		public Stream EntryStream { get { this.ThrowIfDisposed(); if (this.currentEntry.NullReference()) { throw new InvalidOperationException("Either no entry was read yet, or the end of the file has already been reached!").StoreFileLine(); } if (this.currentEntry.IsDirectory) { throw new InvalidOperationException("The current entry is a directory!").StoreFileLine(); } return new EchoStream(this.zipStream, null); } }
		/// <summary>
		/// Gets the uncompressed size of the current file entry.
		/// </summary>
		public long UncompressedEntrySize { get { this.ThrowIfDisposed(); if (this.currentEntry.NullReference()) { throw new InvalidOperationException("Either no entry was read yet, or the end of the file has already been reached!").StoreFileLine(); } if (this.currentEntry.IsDirectory) { throw new InvalidOperationException("The current entry is a directory!").StoreFileLine(); } return this.currentEntry.Size; } }
	}
}
