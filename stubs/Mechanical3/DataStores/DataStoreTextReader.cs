// Stand-in for Mechanical3 (outside library, not served): Mechanical3.DataStores.DataStoreTextReader.
using System;
using Mechanical3.Core;

namespace Mechanical3.DataStores
{
    /// <summary>
    /// The syntax side of a data store text format (such as JSON), see <see cref="Json.JsonFileFormatFactory"/>.
    /// </summary>
    public interface IDataStoreTextFileFormatReader : IDisposable
    {
        /// <summary>
        /// Reads the start of an object; throws <see cref="FormatException"/> on anything else.
        /// </summary>
        void ReadObjectStart();

        /// <summary>
        /// Reads a name and its value; throws <see cref="FormatException"/> if the name differs or the
        /// value is not a <typeparamref name="T"/>.
        /// </summary>
        T ReadValue<T>(string name);

        /// <summary>
        /// Reads the end of the current object; throws <see cref="FormatException"/> on anything else.
        /// </summary>
        void ReadEnd();

        /// <summary>
        /// Throws <see cref="FormatException"/> if anything but white space follows.
        /// </summary>
        void ReadEndOfText();
    }

    /// <summary>
    /// Reads named values, in the order they were written, from a data store text format.
    /// </summary>
    public class DataStoreTextReader : DisposableObject
    {
        private IDataStoreTextFileFormatReader reader;
        private int depth;

        public DataStoreTextReader(IDataStoreTextFileFormatReader formatReader)
        {
            reader = formatReader ?? throw new ArgumentNullException(nameof(formatReader)).StoreFileLine();
        }

        public void ReadObjectStart()
        {
            ThrowIfDisposed();
            reader.ReadObjectStart();
            depth++;
        }

        public T ReadValue<T>(string name)
        {
            ThrowIfDisposed();
            if (depth == 0)
                throw new InvalidOperationException("Values can only be read inside an object!").StoreFileLine();
            if (string.IsNullOrEmpty(name))
                throw new ArgumentNullException(nameof(name)).StoreFileLine();

            return reader.ReadValue<T>(name);
        }

        /// <summary>
        /// Reads the end of the object started last (and, for the outermost one, the end of the text).
        /// </summary>
        public void ReadEnd()
        {
            ThrowIfDisposed();
            if (depth == 0)
                throw new InvalidOperationException("There is nothing to end!").StoreFileLine();

            reader.ReadEnd();
            depth--;
            if (depth == 0)
                reader.ReadEndOfText();
        }

        protected override void OnDispose(bool disposing)
        {
            if (disposing)
            {
                reader?.Dispose();
                reader = null;
            }
            base.OnDispose(disposing);
        }
    }
}
