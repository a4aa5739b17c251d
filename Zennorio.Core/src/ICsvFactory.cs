/*
 * Abstracts CSV handling: a factory wraps a text reader or writer with a chosen delimiter, giving
 * disposable record readers and field-by-field writers.
 */
using System.IO;

namespace Zennorio.Core
{
  public interface ICsvFactory
  {
    ICsvReader ReadFrom(TextReader textReader, char delimiter);
    ICsvWriter WriteTo(TextWriter textWriter, char delimiter);
  }

  public interface ICsvReader : System.IDisposable
  {
    string[] Read();
  }

  public interface ICsvWriter : System.IDisposable
  {
    void WriteField(string field);
    void NextRecord();
  }
}
