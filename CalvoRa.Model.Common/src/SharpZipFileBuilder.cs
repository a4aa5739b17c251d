/*
 * Builds a zip archive over a caller's stream by writing each file as an entry through a
 * ZipOutputStream. AddFile copies one seekable stream into a new entry. AddFilesFrom walks a whole
 * file system and feeds every file through AddFile. Disposing the builder finishes and disposes
 * the zip stream, and with it the caller's stream.
 */
using ICSharpCode.SharpZipLib.Zip;
using Mechanical3.Core;
using Mechanical3.IO.FileSystems;
using System;
using System.IO;

namespace CalvoRa.Model.Common
{
  /// <summary>
  /// Creates a zip file using SharpZipLib.
  /// Can store old-style CalvoRa files with exclamation mark characters in their filenames.
  /// </summary>
  public class SharpZipFileBuilder : DisposableObject
  {
    private ZipOutputStream zipStream;


    public SharpZipFileBuilder(Stream stream, int compressionLevel = 6)
    {
      if (stream == null)
        throw new ArgumentNullException(nameof(stream)).StoreFileLine();

      zipStream = new ZipOutputStream(stream);
      // The caller's stream is closed when this builder is disposed.
      zipStream.IsStreamOwner = true;

      // 0 means no compression, 9 means best compression with worst performance.
      // CalvoRa default is 6.
      zipStream.SetLevel(compressionLevel);
    }

    protected override void OnDispose(bool disposing)
    {
      if (disposing && (zipStream != null))
      {
        zipStream.Dispose();
        zipStream = null;
      }

      base.OnDispose(disposing);
    }


    /// <summary>
    /// SharpZipFileReader uses FromZipPath as the inverse, so entry names round-trip through
    /// FilePath's string form.
    /// </summary>
    internal static string ToZipPath(FilePath path)
    {
      return path?.ToString();
    }

    internal static FilePath FromZipPath(string zipPath)
    {
      if (zipPath == null)
        return null;

      return FilePath.From(zipPath);
    }


    /// <summary>
    /// The stream must be seekable because its Length is written into the entry header before any
    /// data is copied.
    /// </summary>
    public void AddFile(FilePath filePath, Stream streamToCopy)
    {
      if (filePath == null || filePath.IsDirectory)
        throw new ArgumentException("Invalid file path!").Store(nameof(filePath), filePath);

      if (streamToCopy == null)
        throw new ArgumentNullException(nameof(streamToCopy)).StoreFileLine();


      if (!streamToCopy.CanSeek)
        throw new ArgumentException("The specified file stream must be seekable, so that it's size can be determined!").StoreFileLine();


      var zipEntry = new ZipEntry(ToZipPath(filePath));

      // Each entry is stamped with the time it is added, not with the source file's time.
      zipEntry.DateTime = DateTime.UtcNow;
      zipEntry.Size = streamToCopy.Length;


      zipStream.PutNextEntry(zipEntry);

      // Rewinding means the whole stream is stored, wherever the caller left its position.
      streamToCopy.Position = 0;
      streamToCopy.CopyTo(zipStream);

      // Each entry is closed before the next PutNextEntry, so entries never overlap.
      zipStream.CloseEntry();
    }

    /// <summary>
    /// A null path stands for the root. Directories are expanded in first-in, first-out order, so
    /// files are written breadth-first, and directories get no entry of their own. Each stream from
    /// ReadFile must be seekable, or AddFile throws.
    /// </summary>
    public void AddFilesFrom(IFileSystemReader fileSystem)
    {
      var queue = new System.Collections.Generic.List<FilePath>();
      queue.Add(null);

      while (queue.Count != 0)
      {
        var entryPath = queue[0];
        queue.RemoveAt(0);

        if (entryPath == null || entryPath.IsDirectory)
        {
          queue.AddRange(fileSystem.GetPaths(entryPath));
          continue;
        }


        // Each source stream is disposed as soon as it has been copied.
        using (var entryStream = fileSystem.ReadFile(entryPath))
        {
          this.AddFile(entryPath, entryStream);
        }
      }
    }
  }
}
