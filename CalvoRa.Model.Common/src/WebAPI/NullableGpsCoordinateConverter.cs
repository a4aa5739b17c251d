/*
 * Reads a nullable GpsCoordinate from JSON, either as null or as an object with latitude and
 * longitude. It is read-only, so Newtonsoft writes the value in its default way. The JSON property
 * names are taken from the JsonProperty attributes on GpsCoordinate, so reading follows whatever
 * names that type writes under. Any failure while reading is tagged with the reader's state before
 * it is rethrown.
 */
using Mechanical3.Core;
using Newtonsoft.Json;
using System;

namespace CalvoRa.Model.Common.WebAPI
{
  public class NullableGpsCoordinateConverter : JsonConverter
  {
    private static readonly string LatitudePropertyName;
    private static readonly string LongitudePropertyName;

    static NullableGpsCoordinateConverter()
    {
      // If Latitude or Longitude lacks a JsonProperty attribute, the exception thrown here makes
      // the type initializer fail. Every later use of the converter then throws
      // TypeInitializationException.
      Func<string, string> getJsonPropertyName = (dotNetPropertyName) =>
      {
        var attributes = typeof(GpsCoordinate).GetProperty(dotNetPropertyName).GetCustomAttributes(typeof(JsonPropertyAttribute), false) as JsonPropertyAttribute[];
        if (!attributes.NullOrEmpty())
          return attributes[0].PropertyName;
        else
          throw new Exception($"Property not found: GpsCoordinate.{dotNetPropertyName}!").StoreFileLine();
      };

      LatitudePropertyName = getJsonPropertyName("Latitude");
      LongitudePropertyName = getJsonPropertyName("Longitude");
    }


    // The "canRead" property in the serializer gets initialized by calling this.
    public override bool CanRead
    {
      get
      {
        return true;
      }
    }

    // The "canWrite" property in the serializer gets initialized by calling this.
    public override bool CanWrite
    {
      get
      {
        // Returning false makes Newtonsoft skip this converter when writing, so WriteJson is never
        // reached through the serializer.
        return false;
      }
    }


    public override bool CanConvert(Type objectType)
    {
      if (objectType == null)
        throw new ArgumentNullException(nameof(objectType)).StoreFileLine();


      // Only the nullable form matches; a plain GpsCoordinate is not handled here.
      return objectType == typeof(GpsCoordinate?);
    }

    public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
    {
      throw new NotSupportedException().StoreFileLine();
    }

    public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
    {
      if (reader == null)
        throw new ArgumentNullException(nameof(reader)).StoreFileLine();

      if (objectType == null)
        throw new ArgumentNullException(nameof(objectType)).StoreFileLine();

      if (serializer == null)
        throw new ArgumentNullException(nameof(serializer)).StoreFileLine();


      try
      {
        // A JSON null becomes a null GpsCoordinate.
        if (reader.TokenType == JsonToken.Null)
          return null;

        if (reader.TokenType == JsonToken.StartObject)
        {
          double? latitude = null;
          double? longitude = null;

          // The loop reads one property per pass until EndObject. If a property appears twice, the
          // later value wins.
          while (true)
          {
            if (!reader.Read())
              throw new FormatException("Unexpected end of JSON stream!").StoreFileLine();

            if (reader.TokenType == JsonToken.EndObject)
              break;


            if (reader.TokenType != JsonToken.PropertyName)
              throw new FormatException("Json property expected!").StoreFileLine();


            // Any other property is skipped along with its value.
            string propertyName = (string)reader.Value;

            // Names are compared ordinally, so a name that differs only in case is skipped like
            // any unknown property.
            if (string.Equals(propertyName, LatitudePropertyName, StringComparison.Ordinal))
            {
              // ReadAsDouble gives null for a JSON null, which then counts as missing below.
              latitude = reader.ReadAsDouble();
            }
            else if (string.Equals(propertyName, LongitudePropertyName, StringComparison.Ordinal))
            {
              longitude = reader.ReadAsDouble();
            }
            else
            {
              reader.Skip();
            }
          }

          // Both values are needed; for example, an object with only the latitude property throws
          // FormatException.
          if (latitude != null && longitude != null)
          {
            return new GpsCoordinate(latitude.Value, longitude.Value);
          }
          else
          {
            throw new FormatException("At least one of the properties was not found!").Store("latitude", latitude).Store("longitude", longitude);
          }
        }

        // Reached for any token other than null or the start of an object, such as a number or an
        // array.
        throw new FormatException("Unexpected JSON format!").StoreFileLine();
      }
      catch (Exception ex)
      {
        // The lambdas read the reader's state at the point of failure. A bare throw then keeps the
        // original stack trace.
        ex.Store("TokenType", () => reader.TokenType);
        ex.Store("Path", () => reader.Path);
        ex.Store("Value", () => reader.Value);
        ex.Store("ValueType", () => reader.ValueType);
        throw;
      }
    }
  }
}
