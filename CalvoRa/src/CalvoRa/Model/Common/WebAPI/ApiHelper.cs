using System;
using System.Threading;
using System.Xml;
using Mechanical3.Core;
using Newtonsoft.Json;
using DataStores = Mechanical3.DataStores;

namespace CalvoRa.Model.Common.WebAPI
{
	/// <summary>
	/// Helper class to aid in parsing messages.
	/// </summary>
	public static class ApiHelper
	{
		/// <summary>
		/// Int flags stand in for a bool because Interlocked.CompareExchange has no bool overload.
		/// </summary>
		private const int TRUE = 1;
		private const int FALSE = 0;

		private static int defaultJsonSettingsSet = FALSE;
		/// <summary>
		/// Configures JSON.Net default settings.
		/// </summary>
		public static void SetDefaultJsonSettings()
		{
			// CompareExchange sets the flag once, so concurrent or repeated calls assign
			// DefaultSettings only once.
			if (Interlocked.CompareExchange(ref defaultJsonSettingsSet, TRUE, FALSE) == FALSE)
			{
				// DateParseHandling.None keeps date strings as strings, so the ISO 8601 converters
				// below receive the raw text rather than a DateTime Json.NET has already parsed.
				JsonConvert.DefaultSettings = () => new JsonSerializerSettings
				{
					Culture = System.Globalization.CultureInfo.InvariantCulture,
					DateTimeZoneHandling = DateTimeZoneHandling.Utc,
					DateFormatHandling = DateFormatHandling.IsoDateFormat,
					DateParseHandling = DateParseHandling.None,
					Formatting = Newtonsoft.Json.Formatting.None
				};
			}
		}

		/// <summary>
		/// Running on first use of ApiHelper means any message type that touches this class gets
		/// the settings without an explicit call.
		/// </summary>
		static ApiHelper() { ApiHelper.SetDefaultJsonSettings(); }

		/// <summary>
		/// JSON property names shared by the API messages.
		/// </summary>
		public static class PropertyNames
		{
			/// <summary>
			/// The major protocol version.
			/// </summary>
			public const string ProtocolMajor = "protocolMajor";
			/// <summary>
			/// The minor protocol version.
			/// </summary>
			public const string ProtocolMinor = "protocolMinor";
			/// <summary>
			/// The session identifier.
			/// </summary>
			public const string SessionID = "sessionID";
		}
	}

	/// <summary>
	/// Converts nullable GPS coords to a JSON format with properties 'latitude' and 'longitude'.
	/// </summary>
	public class NullableGpsCoordinateConverter : JsonConverter
	{
		/// <summary>
		/// Filled once from the JsonProperty attributes on GpsCoordinate, so the names read here
		/// follow any renaming there.
		/// </summary>
		private static readonly string LatitudePropertyName;
		private static readonly string LongitudePropertyName;
		static NullableGpsCoordinateConverter()
		{
			// Throws when the property has no JsonProperty attribute; inside a static constructor
			// that surfaces as a TypeInitializationException on first use of the converter.
			Func<string, string> getJsonName = (string dotNetPropertyName) =>
			{
				var attributes = (JsonPropertyAttribute[])typeof(GpsCoordinate).GetProperty(dotNetPropertyName)
					.GetCustomAttributes(typeof(JsonPropertyAttribute), false);
				if (!attributes.NullOrEmpty())
				{
					return attributes[0].PropertyName;
				}
				else
				{
					throw new Exception("Property not found: " + nameof(GpsCoordinate) + "." + dotNetPropertyName + "!").StoreFileLine();
				}
			};

			NullableGpsCoordinateConverter.LatitudePropertyName = getJsonName(nameof(GpsCoordinate.Latitude));
			NullableGpsCoordinateConverter.LongitudePropertyName = getJsonName(nameof(GpsCoordinate.Longitude));
		}

		/// <summary>
		/// Returns <c>true</c> since this format converter implements reading.
		/// </summary>
		public override bool CanRead { get { return true; } }
		/// <summary>
		/// Returns <c>false</c> since this format converter doesn't implement writing.
		/// </summary>
		public override bool CanWrite { get { return false; } }

		/// <summary>
		/// Returns true for <see cref="Nullable{GpsCoordinate}"/>.
		/// </summary>
		public override bool CanConvert(Type objectType)
		{
			if (objectType.NullReference())
			{
				throw new ArgumentNullException("objectType").StoreFileLine();
			}
			else
			{
				// Only the nullable form matches; a plain GpsCoordinate is left to other
				// converters.
				return objectType == typeof(GpsCoordinate?);
			}
		}

		/// <summary>
		/// Not supported.
		/// </summary>
		public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer) { throw new NotSupportedException().StoreFileLine(); }

		/// <summary>
		/// Reads a JSON object with latitude and longitude properties, or null, as a nullable <see cref="GpsCoordinate"/>.
		/// </summary>
		public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
		{
			if (reader.NullReference())
			{
				throw new ArgumentNullException("reader").StoreFileLine();
			}
			else if (objectType.NullReference())
			{
				throw new ArgumentNullException("objectType").StoreFileLine();
			}
			else if (serializer.NullReference())
			{
				throw new ArgumentNullException("serializer").StoreFileLine();
			}
			else
			{
				try
				{
					// Json.NET positions the reader on the value's first token, so only null or an
					// object start are accepted here.
					if (reader.TokenType == JsonToken.Null)
					{
						return null;
					}
					else if (reader.TokenType == JsonToken.StartObject)
					{
						double? latitude = null;
						double? longitude = null;
						// Walks property tokens until EndObject; names other than latitude and
						// longitude are skipped along with their values.
						for (; ; )
						{
							if (!reader.Read())
							{
								throw new FormatException("Unexpected end of JSON stream!").StoreFileLine();
							}
							else if (reader.TokenType == JsonToken.EndObject)
							{
								break;
							}
							else if (reader.TokenType != JsonToken.PropertyName)
							{
								throw new FormatException("Json property expected!").StoreFileLine();
							}
							else
							{
								var value = (string)reader.Value;
								if (string.Equals(value, NullableGpsCoordinateConverter.LatitudePropertyName, StringComparison.Ordinal))
								{
									// A repeated property overwrites the earlier value; a JSON
									// null here leaves the value null, which fails the check
									// below.
									latitude = reader.ReadAsDouble();
								}
								else if (string.Equals(value, NullableGpsCoordinateConverter.LongitudePropertyName, StringComparison.Ordinal))
								{
									longitude = reader.ReadAsDouble();
								}
								else
								{
									reader.Skip();
								}
							}
						}

						// Both coordinates must be present and non-null; for example {"latitude":
						// 1.5} alone throws.
						if (latitude.HasValue && longitude.HasValue)
						{
							return new GpsCoordinate(latitude.Value, longitude.Value);
						}
						else
						{
							throw new FormatException("At least one of the properties was not found!").Store(nameof(latitude), latitude).Store(nameof(longitude), longitude);
						}
					}
					else
					{
						throw new FormatException("Unexpected JSON format!").StoreFileLine();
					}
				}
				catch (Exception ex)
				{
					// Reader state is attached lazily to any failure before rethrowing, preserving
					// the original stack trace.
					ex.Store(nameof(reader.TokenType), () => reader.TokenType);
					ex.Store(nameof(reader.Path), () => reader.Path);
					ex.Store(nameof(reader.Value), () => reader.Value);
					ex.Store(nameof(reader.ValueType), () => reader.ValueType);
					throw;
				}
			}
		}
	}

	/// <summary>
	/// Converters for ISO conformant <see cref="DateTime"/>, <see cref="DateTimeOffset"/> and <see cref="TimeSpan"/> implemented
	/// in <see cref="JsonConverter"/> classes.
	/// </summary>
	public static class ISO8601Converter
	{
		/// <summary>
		/// Base class for this class' converters.
		/// </summary>
		/// <remarks>
		/// Why do we even need this? If we merge these to one class, we get no compile error when targetting .NET 4.x,
		/// but at runtime only the first converter registered in the JsonSerializerSettings.Converters will work, even
		/// if we manually instantiate these classes.
		/// </remarks>
		public abstract class Base : JsonConverter
		{
			/// <summary>
			/// Holds the precision-specific format shared by every read and write of this instance.
			/// </summary>
			private readonly DataStores.ISO8601Converter converter;
			internal Base(DataStores.ISO8601Converter converterToUse)
			{
				if (converterToUse.NullReference())
				{
					throw new ArgumentNullException("converterToUse").StoreFileLine();
				}
				else
				{
					this.converter = converterToUse;
				}
			}

			/// <summary>
			/// Returns <c>true</c> since this format converter implements reading.
			/// </summary>
			public override bool CanRead { get { return true; } }
			/// <summary>
			/// Returns <c>true</c> since this format converter implements writing.
			/// </summary>
			public override bool CanWrite { get { return true; } }

			/// <summary>
			/// Returns true for <see cref="DateTime"/>, <see cref="TimeSpan"/> and <see cref="DateTimeOffset"/>.
			/// </summary>
			public override bool CanConvert(Type objectType)
			{
				if (objectType.NullReference())
				{
					throw new ArgumentNullException("objectType").StoreFileLine();
				}
				else
				{
					// Nullable variants are not listed, so a nullable DateTime is not claimed by
					// this check.
					return objectType == typeof(DateTime) || objectType == typeof(TimeSpan) || objectType == typeof(DateTimeOffset);
				}
			} // CanConvert(Type)

			/// <summary>
			/// Writes <see cref="DateTime"/>/<see cref="TimeSpan"/>/<see cref="DateTimeOffset"/> as ISO 8601 conformant string
			/// using the current <see cref="ISO8601Converter"/>.
			/// </summary>
			public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
			{
				if (writer.NullReference())
				{
					throw new ArgumentNullException("writer").StoreFileLine();
				}
				else if (value.NullReference())
				{
					throw new ArgumentNullException("value").StoreFileLine();
				}
				else if (serializer.NullReference())
				{
					throw new ArgumentNullException("serializer").StoreFileLine();
				}
				else
				{
					// Values are matched by runtime type, which is why each branch casts
					// separately.
					if (value is DateTime)
					{
						writer.WriteValue(this.converter.ToString((DateTime)value));
					}
					else if (value is TimeSpan)
					{
						writer.WriteValue(this.converter.ToString((TimeSpan)value));
					}
					else if (value is DateTimeOffset)
					{
						writer.WriteValue(this.converter.ToString((DateTimeOffset)value));
					}
					else
					{
						throw new ArgumentException("Invalid value type!").Store("valueType", typeof(ValueType));
					}
				}
			}

			/// <summary>
			/// Reads a JSON ISO 8601 conformant string instance and converts it to <see cref="DateTime"/>/<see cref="TimeSpan"/>/<see cref="DateTimeOffset"/>
			/// instance using the current <see cref="ISO8601Converter"/>.
			/// </summary>
			public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
			{
				if (reader.NullReference())
				{
					throw new ArgumentNullException("reader").StoreFileLine();
				}
				else if (objectType.NullReference())
				{
					throw new ArgumentNullException("objectType").StoreFileLine();
				}
				else if (serializer.NullReference())
				{
					throw new ArgumentNullException("serializer").StoreFileLine();
				}
				else
				{
					// The cast throws an InvalidCastException when the token is not a string, for
					// example a number.
					var str = (string)reader.Value;
					if (objectType == typeof(DateTime))
					{
						return DataStores.DataStore.Parse<DateTime>(str, this.converter);
					}
					else if (objectType == typeof(TimeSpan))
					{
						return DataStores.DataStore.Parse<TimeSpan>(str, this.converter);
					}
					else if (objectType == typeof(DateTimeOffset))
					{
						return DataStores.DataStore.Parse<DateTimeOffset>(str, this.converter);
					}
					else
					{
						throw new ArgumentException("Invalid object type!").Store(nameof(objectType), objectType);
					}
				}
			}
		} // class Base

		#region Formats that employ different string precision.

		// We cannot just use the base class 'ISO8601Converter', because some JSON format ISO 8601 representation differs
		// from the format supplied by the current culture.

		/// <summary>
		/// JSON format converter for minutes precision (e.g. 2000-12-31T23:59Z).
		/// </summary>
		public class MinutesPrecision : Base { public MinutesPrecision() : base(DataStores.ISO8601Converter.MinutesPrecision) { } }

		/// <summary>
		/// JSON format converter for seconds precision (e.g. 2000-12-31T23:59:59Z).
		/// </summary>
		public class SecondsPrecision : Base { public SecondsPrecision() : base(DataStores.ISO8601Converter.SecondsPrecision) { } }

		/// <summary>
		/// JSON format converter for milliseconds precision (e.g. 2000-12-31T23:59:59.999Z).
		/// </summary>
		public class MillisecondsPrecision : Base { public MillisecondsPrecision() : base(DataStores.ISO8601Converter.MillisecondsPrecision) { } }

		#endregion

		/// <summary>
		/// Handles TimeSpan as an ISO 8601 duration string such as "PT1H30M" rather than a time of
		/// day.
		/// </summary>
		private class ISO8601DurationStringConverter : DataStores.IStringConverter<TimeSpan>
		{
			public string ToString(TimeSpan obj)
			{
				// Negative spans are rejected outright because the XmlConvert round trip cannot
				// reproduce them.
				if (obj < TimeSpan.Zero)
				{
					// According to the ISO/TR 8601:2004(E) 4.4.3.4.1 specification we'd have to transform
					// obj to to corresponding negative values for date and time elements, but this would lead to
					// a format, which is not compatible with XmlConvert's implementation for roundtrip convertion.
					throw new ArgumentException("Negative time durations not supported!");
				}

				// ...and yes, we need XML schema for this data type. It's poorly designed from
				// .NET perspective and it's missing from the standard .NET formatting facility.

				// Fractions of a second are dropped.
				obj -= TimeSpan.FromTicks(obj.Ticks % TimeSpan.TicksPerSecond);
				// Whole seconds only: 1.75 seconds is written as "PT1S", so a round trip loses the
				// fraction.
				return XmlConvert.ToString(obj); // need to go down the XML road here
			}
			public bool TryParse(string str, out TimeSpan obj)
			{
				try
				{
					// Any parse failure reports false with TimeSpan.Zero instead of throwing;
					// DataStore.Parse decides what follows.
					obj = XmlConvert.ToTimeSpan(str);
					return true;
				}
				catch
				{
					obj = TimeSpan.Zero;
					return false;
				}
			}
			/// <summary>
			/// Stateless, so a single shared instance serves all TimeDuration reads and writes.
			/// </summary>
			internal static readonly ISO8601DurationStringConverter Default = new ISO8601DurationStringConverter();
		}

		/// <summary>
		/// JSON format converter that writes time spans as ISO 8601 durations and dates with seconds precision.
		/// </summary>
		public class TimeDuration : JsonConverter
		{
			/// <summary>
			/// Returns <c>true</c> since this format converter implements reading.
			/// </summary>
			public override bool CanRead { get { return true; } }
			/// <summary>
			/// Returns <c>true</c> since this format converter implements writing.
			/// </summary>
			public override bool CanWrite { get { return true; } }

			/// <summary>
			/// Returns true for <see cref="DateTime"/>, <see cref="TimeSpan"/> and <see cref="DateTimeOffset"/>.
			/// </summary>
			public override bool CanConvert(Type objectType)
			{
				if (objectType.NullReference())
				{
					throw new ArgumentNullException("objectType").StoreFileLine();
				}
				else
				{
					return objectType == typeof(DateTime) || objectType == typeof(TimeSpan) || objectType == typeof(DateTimeOffset);
				}
			} // CanConvert(Type)

			/// <summary>
			/// Writes <see cref="DateTime"/>/<see cref="DateTimeOffset"/> as ISO 8601 conformant string with seconds precision,
			/// and <see cref="TimeSpan"/> as ISO 8601 duration.
			/// </summary>
			public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
			{
				if (writer.NullReference())
				{
					throw new ArgumentNullException("writer").StoreFileLine();
				}
				else if (value.NullReference())
				{
					throw new ArgumentNullException("value").StoreFileLine();
				}
				else if (serializer.NullReference())
				{
					throw new ArgumentNullException("serializer").StoreFileLine();
				}
				else
				{
					if (value is DateTime)
					{
						// Dates keep seconds precision while only TimeSpan switches to the
						// duration format, so one converter covers both.
						writer.WriteValue(DataStores.ISO8601Converter.SecondsPrecision.ToString((DateTime)value));
					}
					else if (value is TimeSpan)
					{
						writer.WriteValue(ISO8601DurationStringConverter.Default.ToString((TimeSpan)value));
					}
					else if (value is DateTimeOffset)
					{
						writer.WriteValue(DataStores.ISO8601Converter.SecondsPrecision.ToString((DateTimeOffset)value));
					}
					else
					{
						throw new ArgumentException("Invalid value type!").Store("valueType", typeof(ValueType));
					}
				}
			}

			/// <summary>
			/// Reads a JSON ISO 8601 conformant string and converts it to a <see cref="DateTime"/>/<see cref="TimeSpan"/>/<see cref="DateTimeOffset"/>
			/// instance.
			/// </summary>
			public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
			{
				if (reader.NullReference())
				{
					throw new ArgumentNullException("reader").StoreFileLine();
				}
				else if (objectType.NullReference())
				{
					throw new ArgumentNullException("objectType").StoreFileLine();
				}
				else if (serializer.NullReference())
				{
					throw new ArgumentNullException("serializer").StoreFileLine();
				}
				else
				{
					// Expects a string token; any other token type throws on the cast.
					var str = (string)reader.Value;
					if (objectType == typeof(DateTime))
					{
						return DataStores.DataStore.Parse<DateTime>(str, DataStores.ISO8601Converter.SecondsPrecision);
					}
					else if (objectType == typeof(TimeSpan))
					{
						return DataStores.DataStore.Parse<TimeSpan>(str, ISO8601DurationStringConverter.Default);
					}
					else if (objectType == typeof(DateTimeOffset))
					{
						return DataStores.DataStore.Parse<DateTimeOffset>(str, DataStores.ISO8601Converter.SecondsPrecision);
					}
					else
					{
						throw new ArgumentException("Invalid object type!").Store(nameof(objectType), objectType);
					}
				}
			}
		}
	}

	/// <summary>
	/// API response containing a model result.
	/// </summary>
	public class ModelResultResponse : ResponseBase
	{
		/// <summary>
		/// Initializes a new instance of the <see cref="ModelResultResponse"/> class.
		/// </summary>
		/// <param name="sessionID">The session identifier.</param>
		/// <param name="result">The model result.</param>
		/// <exception cref="ArgumentNullException">Thrown when result is null.</exception>
		public ModelResultResponse(string sessionID, ModelResult result)
			: base(sessionID)
		{
			// Checked here because the "result" property is Required.Always, so a null result
			// could not be serialized.
			if (result.NullReference())
			{
				throw new ArgumentNullException("result").StoreFileLine();
			}
			else
			{
				this.Result = result;
			}
		}

		/// <summary>
		/// Gets the model result.
		/// </summary>
		[Newtonsoft.Json.JsonProperty("result", Required = Newtonsoft.Json.Required.Always)]
		public ModelResult Result { get; }
	}
}
