using System;
using System.Globalization;

using Newtonsoft.Json;

namespace Zennorio.Core.Api
{
  /// <summary>
  /// JSON methods which convert between the wrapper .NET objects and their string representation. Also sets the default JSON .NET settings
  /// for the process to the recommended defaults when this class is first loaded.
  /// </summary>
  public static class ApiJson
  {
    /// <summary>
    /// Sets process-wide JsonConvert defaults, so every JsonConvert call in the process is
    /// affected, not just these messages; they take effect only once this type has been
    /// initialized.
    /// </summary>
    static ApiJson()
    {
      JsonConvert.DefaultSettings = () => new JsonSerializerSettings()
      {
        Culture = CultureInfo.InvariantCulture,
        DateTimeZoneHandling = DateTimeZoneHandling.Utc,
        DateFormatHandling = DateFormatHandling.IsoDateFormat,
        DateParseHandling = DateParseHandling.None,
        Formatting = Formatting.None,
      };
    }

    /// <summary>
    /// Parses an HTTP API message either from a web request (client-side) or a server response.
    /// Missing fields, malformed JSON and other errors will cause a FormatException to be thrown. 
    /// </summary>
    public static TMessage ParseMessage<TMessage>(string json) where TMessage : EmptyRequestResponse
    {
      // Every failure comes out as a FormatException with the input JSON in Data["json"], so
      // callers need to catch only one exception type.
      try
      {
        if (string.IsNullOrEmpty(json))
          throw new FormatException("Failed to parse message! (null or empty string)");

        var result = JsonConvert.DeserializeObject<TMessage>(json);
        // The JSON literal "null" deserializes without error but produces no object.
        if (result == null)
          throw new FormatException("Failed to parse message! (deserializes to null)");

        return result;
      }
      catch (JsonReaderException e)
      {
        // The catch order matters: the specific Json.NET exceptions must come before the general
        // Exception catch, which would otherwise swallow them.
        throw new FormatException("Failed to parse message! (malformed JSON)", e) { Data = { { "json", json } } };
      }
      catch (JsonSerializationException e)
      {
        throw new FormatException("Failed to parse message! (missing property)", e) { Data = { { "json", json } } };
      }
      catch (Exception e)
      {
        // Also wraps the FormatExceptions thrown above, so those come out nested inside a second
        // FormatException.
        throw new FormatException("Failed to parse message! (constructor error or missing JSON property?)", e) { Data = { { "json", json } } };
      }
    }

    public static string ToString<TMessage>(TMessage message) where TMessage : EmptyRequestResponse
    {
      if (message == null)
        throw new ArgumentNullException(nameof(message));

      return JsonConvert.SerializeObject(message);
    }

    /// <summary>
    /// Property and value converter classes used to convert property values to the ISO 8601 format. UTC timestamps are represented in the
    /// form of YYYY-MM-DDThh:mm:ss.dddZ, where as local timstamps contain an UTC offset, like YYYY-MM-DDThh:mm:ss.ddd±hh:mm.
    /// <para>For example, both 2016-02-08T14:03:18.140Z and 2016-02-08T08:03:18.140-06:00 are the same UTC time instant.</para>
    /// </summary>
    public static class ISO8601Converter
    {
      /// <remarks>For formatting rules, see <see cref="DateTime.ToString(string,IFormatProvider)"/>.</remarks>
      public abstract class Base : JsonConverter
      {
        private readonly string format;

        /// <summary>
        /// Format strings follow DateTime.ToString rules; a trailing K writes "Z" for UTC values
        /// and an offset such as "-06:00" for local ones.
        /// </summary>
        internal Base(string format)
        {
          this.format = format ?? throw new ArgumentNullException(nameof(format));
        }

        public override bool CanRead => true;
        public override bool CanWrite => true;

        public override bool CanConvert(Type objectType)
        {
          if (objectType == null)
            throw new ArgumentNullException(nameof(objectType));

          return objectType == typeof(DateTime);
        }

        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
          if (writer == null)
            throw new ArgumentNullException(nameof(writer));
          if (value == null)
            throw new ArgumentNullException(nameof(value));
          if (serializer == null)
            throw new ArgumentNullException(nameof(serializer));

          if (!(value is DateTime))
            throw new ArgumentException($"Invalid value type! ({value.GetType().FullName})");

          var dateTime = (DateTime)value;
          // Without a Kind, K would write nothing and the instant would be ambiguous.
          if (dateTime.Kind == DateTimeKind.Unspecified)
            throw new ArgumentException($"{nameof(DateTimeKind)}.{nameof(DateTimeKind.Unspecified)} is not supported! " +
              $"{nameof(DateTimeKind.Utc)} and {nameof(DateTimeKind.Local)} are (the latter is converted to {nameof(DateTimeKind.Utc)}).");

          writer.WriteValue(dateTime.ToString(format, CultureInfo.InvariantCulture));
        }

        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
          if (reader == null)
            throw new ArgumentNullException(nameof(reader));
          if (objectType == null)
            throw new ArgumentNullException(nameof(objectType));
          if (serializer == null)
            throw new ArgumentNullException(nameof(serializer));

          // Expects a string token, which DateParseHandling.None in the defaults provides; a
          // non-string token makes this cast throw.
          var valueString = (string)reader.Value;
          if (objectType == typeof(DateTime))
            return DateTime.ParseExact(valueString, format, CultureInfo.InvariantCulture,
              DateTimeStyles.AdjustToUniversal | DateTimeStyles.AllowInnerWhite | DateTimeStyles.AllowLeadingWhite | DateTimeStyles.AllowTrailingWhite | DateTimeStyles.AssumeUniversal);

          throw new ArgumentException($"Invalid object type! ({objectType.FullName})");
        }
      }

      public class MinutesPrecision : Base
      {
        /// <summary>
        /// Example: 2016-02-08T14:03Z; seconds are dropped when writing.
        /// </summary>
        public MinutesPrecision() : base("yyyy-MM-dd'T'HH:mmK") { }
      }
      public class SecondsPrecision : Base
      {
        public SecondsPrecision() : base("yyyy-MM-dd'T'HH:mm:ssK") { }
      }
      public class MillisecondsPrecision : Base
      {
        public MillisecondsPrecision() : base("yyyy-MM-dd'T'HH:mm:ss.fffK") { }
      }
    }

    public static class PropertyName
    {
      public const string ProtocolMajor = "protocolMajor";
      public const string ProtocolMinor = "protocolMinor";
      public const string SessionID = "sessionID";
    }
  }
}
