/*
 * Reads a zip archive forward only, one entry at a time. Read moves to the next entry, and then
 * EntryPath, EntryStream and UncompressedEntrySize describe that entry. Before the first Read, or
 * after Read returns false, those members throw. Entry names become FilePath values through
 * SharpZipFileBuilder.FromZipPath.
 */
using ICSharpCode.SharpZipLib.Zip;
using Mechanical3.Core;
using Mechanical3.IO.FileSystems;
using System;
using System.IO;
using System.IO.Compression;

namespace CalvoRa.Model.Common
{
  /// <summary>
  /// Reads a zip file using SharpZipLib.
  /// It can read old-style CalvoRa files with exclamation mark characters in their filenames.
  /// </summary>
  public class SharpZipFileReader : DisposableObject
  {
    private ZipInputStream zipStream;
    private ZipEntry currentEntry;


    public SharpZipFileReader(Stream stream)
    {
      zipStream = new ZipInputStream(stream);
    }

    protected override void OnDispose(bool disposing)
    {
      if (disposing && (zipStream != null))
      {
        zipStream.Dispose();
        zipStream = null;
      }


      // The current entry is cleared on every dispose path, so the accessors cannot return a stale
      // entry.
      currentEntry = null;


      base.OnDispose(disposing);
    }


    /// <returns>True if an entry was read, or false if the end of the file has been reached.</returns>
    public bool Read()
    {
      this.ThrowIfDisposed();


      // GetNextEntry gives null at the end of the archive, which leaves currentEntry null.
      currentEntry = zipStream.GetNextEntry();
      return (currentEntry != null);
    }

    public FilePath EntryPath
    {
      get
      {
        this.ThrowIfDisposed();


        if (currentEntry == null)
          throw new InvalidOperationException("Either no entry was read yet, or the end of the file has already been reached!").StoreFileLine();


        return SharpZipFileBuilder.FromZipPath(currentEntry.Name);
      }
    }

    public Stream EntryStream
    {
      get
      {
        this.ThrowIfDisposed();


        if (currentEntry == null)
          throw new InvalidOperationException("Either no entry was read yet, or the end of the file has already been reached!").StoreFileLine();

        if (currentEntry.IsDirectory)
          throw new InvalidOperationException("The current entry is a directory!").StoreFileLine();


        // Each call wraps the one shared zipStream, which is positioned on the current entry's
        // data, so a returned stream belongs to that entry until the next Read.
        return new EchoStream(zipStream, null);  // ZipInputStream doesn't support seeking.
      }
    }

    public long UncompressedEntrySize
    {
      get
      {
        this.ThrowIfDisposed();


        if (currentEntry == null)
          throw new InvalidOperationException("Either no entry was read yet, or the end of the file has already been reached!").StoreFileLine();

        if (currentEntry.IsDirectory)
          throw new InvalidOperationException("The current entry is a directory!").StoreFileLine();


        // The value comes from the entry header; SharpZipLib reports -1 when the header does not
        // hold the size.
        return currentEntry.Size;
      }
    }
  }
}
