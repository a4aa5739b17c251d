using System.IO;

namespace Zennorio.Core
{
  public interface IZipFactory
  {
    /// <summary>
    /// The returned reader or writer is disposable.
    /// </summary>
    IZipReader ReadFrom(Stream stream);
    IZipWriter WriteTo(Stream stream);
  }

  public interface IZipReader : System.IDisposable
  {
    /// <returns>Returns <c>true</c> unless the end of the stream has been reached.</returns>
    bool Read();

    string Path { get; }
    /// <summary>
    /// Opens the entry at the reader's current position, so call Read before this.
    /// </summary>
    Stream OpenFile();
  }

  public interface IZipWriter : System.IDisposable
  {
    /// <summary>
    /// The writer callback must write exactly fileSize bytes to the stream it is given.
    /// </summary>
    void WriteFile(string zipFilePath, long fileSize, System.Action<Stream> writer);
  }
}
