// Stand-in for Mechanical3 (outside library, not served): Mechanical3.DataStores.Json.JsonFileFormatFactory, on Newtonsoft.Json.
using System;
using System.Globalization;
using System.IO;
using System.Text;
using Mechanical3.Core;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Mechanical3.DataStores.Json
{
    /// <summary>
    /// Makes JSON readers and writers for <see cref="DataStoreTextReader"/> and <see cref="DataStoreTextWriter"/>.
    /// </summary>
    public class JsonFileFormatFactory
    {
        public static readonly JsonFileFormatFactory Default = new JsonFileFormatFactory();

        private JsonFileFormatFactory()
        {
        }

        /// <summary>
        /// A writer appending indented JSON to <paramref name="sb"/>.
        /// </summary>
        public IDataStoreTextFileFormatWriter CreateWriter(StringBuilder sb, DataStoreFileFormatWriterOptions options)
        {
            if (sb == null)
                throw new ArgumentNullException(nameof(sb)).StoreFileLine();
            if (options == null)
                throw new ArgumentNullException(nameof(options)).StoreFileLine();

            return new Writer(new StringWriter(sb, CultureInfo.InvariantCulture));
        }

        /// <summary>
        /// A reader of the JSON text <paramref name="json"/>.
        /// </summary>
        public IDataStoreTextFileFormatReader CreateReader(string json)
        {
            if (json == null)
                throw new ArgumentNullException(nameof(json)).StoreFileLine();

            return new Reader(new StringReader(json));
        }

        private sealed class Writer : IDataStoreTextFileFormatWriter
        {
            private readonly JsonTextWriter json;

            internal Writer(TextWriter textWriter)
            {
                json = new JsonTextWriter(textWriter) { Formatting = Formatting.Indented };
            }

            public void WriteObjectStart() => json.WriteStartObject();

            public void WriteName(string name) => json.WritePropertyName(name);

            public void WriteValue(object value)
            {
                if (value == null)
                    json.WriteNull();
                else
                    JToken.FromObject(value).WriteTo(json);
            }

            public void WriteEnd() => json.WriteEndObject();

            public void Dispose()
            {
                json.Flush();
                ((IDisposable)json).Dispose();
            }
        }

        private sealed class Reader : IDataStoreTextFileFormatReader
        {
            private readonly JsonTextReader json;

            internal Reader(TextReader textReader)
            {
                json = new JsonTextReader(textReader) { DateParseHandling = DateParseHandling.None };
            }

            public void ReadObjectStart()
            {
                Expect(JsonToken.StartObject);
            }

            public T ReadValue<T>(string name)
            {
                Expect(JsonToken.PropertyName);
                if (!string.Equals((string)json.Value, name, StringComparison.Ordinal))
                    throw new FormatException("Unexpected name!").Store("expected", name).Store("actual", json.Value).Store("path", json.Path);

                if (!json.Read())
                    throw new FormatException("Unexpected end of JSON!").Store("name", name);

                try
                {
                    var token = JToken.ReadFrom(json);
                    if (token.Type == JTokenType.Null)
                    {
                        if (default(T) != null)
                            throw new FormatException("Null value not allowed!").Store("name", name).Store("type", typeof(T).FullName);
                        return default(T);
                    }
                    return token.ToObject<T>();
                }
                catch (Exception ex) when (!(ex is FormatException))
                {
                    throw new FormatException("Invalid value!", ex).Store("name", name).Store("type", typeof(T).FullName);
                }
            }

            public void ReadEnd()
            {
                Expect(JsonToken.EndObject);
            }

            public void ReadEndOfText()
            {
                if (json.Read())
                    throw new FormatException("Unexpected JSON after the end!").Store("tokenType", json.TokenType).Store("path", json.Path);
            }

            private void Expect(JsonToken tokenType)
            {
                bool read;
                try
                {
                    read = json.Read();
                }
                catch (JsonReaderException ex)
                {
                    throw new FormatException("Invalid JSON!", ex);
                }

                if (!read)
                    throw new FormatException("Unexpected end of JSON!").Store("expected", tokenType);
                if (json.TokenType != tokenType)
                    throw new FormatException("Unexpected JSON token!").Store("expected", tokenType).Store("actual", json.TokenType).Store("path", json.Path);
            }

            public void Dispose()
            {
                ((IDisposable)json).Dispose();
            }
        }
    }
}
