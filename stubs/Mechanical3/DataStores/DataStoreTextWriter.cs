// Stand-in for Mechanical3 (outside library, not served): Mechanical3.DataStores.DataStoreTextWriter and its options.
using System;
using System.Text;
using Mechanical3.Core;

namespace Mechanical3.DataStores
{
    /// <summary>
    /// Options of a data store file format writer.
    /// </summary>
    public class DataStoreFileFormatWriterOptions
    {
        /// <summary>
        /// The encoding for turning the text into bytes (UTF-8 without byte order mark).
        /// </summary>
        public Encoding Encoding { get; set; } = new UTF8Encoding(encoderShouldEmitUTF8Identifier: false);
    }

    /// <summary>
    /// The syntax side of a data store text format (such as JSON), see <see cref="Json.JsonFileFormatFactory"/>.
    /// </summary>
    public interface IDataStoreTextFileFormatWriter : IDisposable
    {
        void WriteObjectStart();
        void WriteName(string name);
        void WriteValue(object value);
        void WriteEnd();
    }

    /// <summary>
    /// Writes named values to a data store text format.
    /// </summary>
    public class DataStoreTextWriter : DisposableObject
    {
        private IDataStoreTextFileFormatWriter writer;
        private int depth;

        public DataStoreTextWriter(IDataStoreTextFileFormatWriter formatWriter)
        {
            writer = formatWriter ?? throw new ArgumentNullException(nameof(formatWriter)).StoreFileLine();
        }

        public void WriteObjectStart()
        {
            ThrowIfDisposed();
            writer.WriteObjectStart();
            depth++;
        }

        public void WriteValue<T>(string name, T value)
        {
            ThrowIfDisposed();
            if (depth == 0)
                throw new InvalidOperationException("Values can only be written inside an object!").StoreFileLine();
            if (string.IsNullOrEmpty(name))
                throw new ArgumentNullException(nameof(name)).StoreFileLine();

            writer.WriteName(name);
            writer.WriteValue(value);
        }

        /// <summary>
        /// Ends the object started last.
        /// </summary>
        public void WriteEnd()
        {
            ThrowIfDisposed();
            if (depth == 0)
                throw new InvalidOperationException("There is nothing to end!").StoreFileLine();

            writer.WriteEnd();
            depth--;
        }

        protected override void OnDispose(bool disposing)
        {
            if (disposing)
            {
                writer?.Dispose();
                writer = null;
            }
            base.OnDispose(disposing);
        }
    }
}
