/*
 * Describes pending edits to a project file whose entries are addressed by ZIP paths, as objects
 * sharing the IFileChange contract. Each change gives a destination path, whether it creates or
 * removes the entry, and whether an existing entry may be replaced. DeleteFile only marks removal.
 * WriteMemoryFile holds bytes in memory, and WriteJsonFile fills such a buffer from indented JSON.
 * CopyFile keeps a seekable stream opened on a platform file. The writing types own their streams,
 * release them on Dispose, and rewind before each copy.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Zennorio.Core
{
  /// <summary>
  /// Classes to represent the changes to be committed to a project file (because the work happens in a remote process).
  /// </summary>
  internal static class ProjectFileChange
  {
    /// <summary>
    /// Create is false and there is no content, so the size and content members throw
    /// NotSupportedException.
    /// </summary>
    public class DeleteFile : IFileChange
    {
      public DeleteFile(string fullZipPath)
      {
        // Only ZipPath.IsFilePath decides validity; the path is stored unchanged.
        if (!ZipPath.IsFilePath(fullZipPath))
          throw new ArgumentException($"The specified string is not a valid .ZIP file path! (\"{fullZipPath}\")");

        FullZipFilePath = fullZipPath;
        Create = false;
        CanOverwrite = false;
      }

      public string FullZipFilePath { get; }
      public bool Create { get; }
      public bool CanOverwrite { get; }

      /// <summary>
      /// Explicit implementation keeps these members off DeleteFile's public surface; through
      /// IFileChange they throw, so callers must check Create first.
      /// </summary>
      long IFileChange.UpdatedFileSize => throw new NotSupportedException();

      void IFileChange.WriteTo(Stream stream)
      {
        throw new NotSupportedException();
      }
    }

    /// <summary>
    /// Takes ownership of the given MemoryStream: its whole length becomes the entry size, and
    /// Dispose disposes it.
    /// </summary>
    public class WriteMemoryFile : IFileChange, IDisposable
    {
      private readonly MemoryStream memoryStream;

      public WriteMemoryFile(string fullZipPath, MemoryStream stream, bool overwrite = true)
      {
        if (!ZipPath.IsFilePath(fullZipPath))
          throw new ArgumentException($"Invalid zip file path: \"{fullZipPath}\"!");

        FullZipFilePath = fullZipPath;
        Create = true;
        CanOverwrite = overwrite;
        memoryStream = stream ?? throw new ArgumentNullException(nameof(stream));
      }

      public void Dispose()
      {
        memoryStream.Dispose();
      }

      public string FullZipFilePath { get; }
      public bool Create { get; }
      public bool CanOverwrite { get; }
      /// <summary>
      /// Uses the full length rather than what remains after Position, matching WriteTo, which
      /// always copies from the start.
      /// </summary>
      public long UpdatedFileSize => memoryStream.Length;

      public void WriteTo(Stream stream)
      {
        // Without rewinding, a second WriteTo would copy nothing, because CopyTo starts at the
        // current position.
        memoryStream.Position = 0;
        memoryStream.CopyTo(stream);
      }
    }

    /// <summary>
    /// The token is serialized once, during construction, so later changes to the JToken do not
    /// affect the entry.
    /// </summary>
    public class WriteJsonFile : WriteMemoryFile
    {
      private static readonly Encoding JsonEncoding = new UTF8Encoding(false);
      
      public WriteJsonFile(string fullZipPath, JToken token, bool overwrite = true) : base(fullZipPath, ToMemoryStream(token), overwrite)
      {
      }

      private static MemoryStream ToMemoryStream(JToken token)
      {
        // A null token fails here with NullReferenceException before the base constructor runs.
        var json = token.ToString(Formatting.Indented);
        return new MemoryStream(JsonEncoding.GetBytes(json));
      }
    }

    /// <summary>
    /// Opens the source file during construction and holds the stream until Dispose, so the file
    /// stays open for the object's lifetime.
    /// </summary>
    public class CopyFile : IFileChange, IDisposable
    {
      private Stream fileStream;

      public CopyFile(IPlatformStorage platformStorage, IStoragePath sourceFilePath, string destinationZipPath, bool overwrite = true)
      {
        if (platformStorage == null)
          throw new ArgumentNullException(nameof(platformStorage));
        // Existence is checked before the destination path, so a missing file throws
        // FileNotFoundException even when the zip path is also invalid.
        if (!platformStorage.Exists(sourceFilePath))
          throw new FileNotFoundException();
        if (!ZipPath.IsFilePath(destinationZipPath))
          throw new ArgumentException($"Invalid zip file path: \"{destinationZipPath}\"!");

        FullZipFilePath = destinationZipPath;
        Create = true;
        CanOverwrite = overwrite;
        // The file is opened only after every argument check, so a failed validation leaves no
        // stream open.
        fileStream = platformStorage.OpenRead(sourceFilePath);
        // WriteTo resets Position and UpdatedFileSize reads Length, and both need seeking. A
        // rejected stream is disposed here, because the constructor never completes and nothing
        // else could release it.
        if (!fileStream.CanSeek)
        {
          fileStream.Dispose();
          throw new IOException("File must be seekable!");
        }
      }

      /// <summary>
      /// Builds one CopyFile per file and mirrors the directory tree. A null destination means the
      /// archive root. Example: a.txt and sub/b.txt with a null destination and recursion give
      /// "a.txt", then "sub/" combined with "b.txt".
      /// </summary>
      public static CopyFile[] FromDirectory(IPlatformStorage platformStorage, IStoragePath sourceDirectoryPath, bool topDirectoryOnly, string destinationZipDirPath, bool overwrite = true)
      {
        if (platformStorage == null)
          throw new ArgumentNullException(nameof(platformStorage));
        if (sourceDirectoryPath == null)
          throw new ArgumentNullException(nameof(sourceDirectoryPath));
        if (sourceDirectoryPath.IsFile)
          throw new ArgumentException("Source can not be a file!");
        // A null value is allowed; a non-null value must pass ZipPath.IsDirectoryPath.
        if (destinationZipDirPath != null && !ZipPath.IsDirectoryPath(destinationZipDirPath))
          throw new ArgumentException($"Invalid .ZIP directory path: \"{destinationZipDirPath}\"!");

        // Only files are kept here. With recursion, each subdirectory is copied below its own
        // name, so files with the same name in different subdirectories keep apart.
        var entries = platformStorage.GetEntries(sourceDirectoryPath, topDirectoryOnly: true);
        var sourcePaths = entries.Where(e => e.IsFile).ToArray();
        var result = new CopyFile[sourcePaths.Length];
        for (int i = 0; i < sourcePaths.Length; ++i)
        {
          var destinationZipPath = destinationZipDirPath == null
            ? sourcePaths[i].Name
            : ZipPath.Combine(destinationZipDirPath, sourcePaths[i].Name);

          result[i] = new CopyFile(platformStorage, sourcePaths[i], destinationZipPath, overwrite);
        }
        // Without recursion, only this level's files are returned.
        if (topDirectoryOnly)
          return result;
        // Subdirectory results follow this level's files. Each name gets a trailing slash, so the
        // recursive call passes its IsDirectoryPath check.
        return result.Concat(entries.Where(e => e.IsDirectory).SelectMany(d => FromDirectory(platformStorage, d, false,
          destinationZipDirPath == null ? d.Name + "/" : ZipPath.Combine(destinationZipDirPath, d.Name + "/"), overwrite))).ToArray();
      }

      /// <summary>
      /// Clearing the field makes repeated Dispose calls harmless. Later size or write calls then
      /// throw ObjectDisposedException.
      /// </summary>
      public void Dispose()
      {
        if (fileStream != null)
        {
          fileStream.Dispose();
          fileStream = null;
        }
      }

      public string FullZipFilePath { get; }

      public bool Create { get; }
      public bool CanOverwrite { get; }
      /// <summary>
      /// After Dispose there is no stream to measure, so ObjectDisposedException is thrown.
      /// </summary>
      public long UpdatedFileSize => (fileStream ?? throw new ObjectDisposedException(null)).Length;

      public void WriteTo(Stream stream)
      {
        if (fileStream == null)
          throw new ObjectDisposedException(null);
        if (stream == null)
          throw new ArgumentNullException(nameof(stream));

        // This rewind is why the constructor demands a seekable stream.
        fileStream.Position = 0;
        fileStream.CopyTo(stream);
      }
    }

    /// <summary>
    /// Create separates writes from removal. UpdatedFileSize and WriteTo only make sense when
    /// Create is true, since DeleteFile throws for both.
    /// </summary>
    public interface IFileChange
    {
      string FullZipFilePath { get; }
      bool Create { get; }
      bool CanOverwrite { get; }
      long UpdatedFileSize { get; }
      void WriteTo(Stream stream);
    }
  }
}
