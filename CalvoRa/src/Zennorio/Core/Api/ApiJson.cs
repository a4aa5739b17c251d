/*
 * Sets process-wide Json.NET defaults and converts API messages to and from compact JSON. The
 * static constructor runs the first time ParseMessage or ToString is called, and from then on
 * every JsonConvert call in the process uses its settings. ParseMessage turns every failure into a
 * FormatException that carries the input text under the "json" key of Data. The nested converters
 * format DateTime properties at a fixed precision when a message class names them in a
 * JsonConverter attribute. The PropertyName constants let attribute arguments share the same JSON
 * names.
 */
using System;
using System.Globalization;

using Newtonsoft.Json;

namespace Zennorio.Core.Api {

	public static class ApiJson {
		/// <summary>
		/// DateParseHandling.None keeps ISO-looking strings as plain strings, so the
		/// ISO8601Converter classes receive raw text and parse it with their own exact format.
		/// </summary>
		static ApiJson() {
			JsonConvert.DefaultSettings = () => new JsonSerializerSettings {
				Culture = CultureInfo.InvariantCulture,
				DateTimeZoneHandling = DateTimeZoneHandling.Utc,
				DateFormatHandling = DateFormatHandling.IsoDateFormat,
				DateParseHandling = DateParseHandling.None,
				Formatting = Formatting.None
			};
		}

		/// <summary>
		/// Required.Always properties that are absent raise JsonSerializationException, which is
		/// reported as a missing property. The specific Json.NET exceptions are caught before the
		/// general catch so that they get their own messages.
		/// </summary>
		public static TMessage ParseMessage<TMessage>(string json) where TMessage : EmptyRequestResponse {
			try {
				if (string.IsNullOrEmpty(json)) {
					throw new FormatException("Failed to parse message! (null or empty string)");
				}
				var message = JsonConvert.DeserializeObject<TMessage>(json);
				if (message == null) {
					throw new FormatException("Failed to parse message! (deserializes to null)");
				}
				return message;
			}
			catch (JsonReaderException ex) {
				throw new FormatException("Failed to parse message! (malformed JSON)", ex) { Data = { { "json", json } } };
			}
			catch (JsonSerializationException ex) {
				throw new FormatException("Failed to parse message! (missing property)", ex) { Data = { { "json", json } } };
			}
			catch (Exception ex) {
				throw new FormatException("Failed to parse message! (constructor error or missing JSON property?)", ex) { Data = { { "json", json } } };
			}
		}

		/// <summary>
		/// Uses the process-wide defaults from the static constructor, so the output has no
		/// indentation and uses the invariant culture.
		/// </summary>
		public static string ToString<TMessage>(TMessage message) where TMessage : EmptyRequestResponse {
			if (message == null) {
				throw new ArgumentNullException("message");
			}
			return JsonConvert.SerializeObject(message);
		}

		public static class ISO8601Converter {
			/// <summary>
			/// The constructor is internal, so the only subclasses are the precision classes below,
			/// each fixing one format string.
			/// </summary>
			public abstract class Base : JsonConverter {
				private readonly string format;
				internal Base(string format) {
					if (format == null) {
						throw new ArgumentNullException("format");
					}
					this.format = format;
				}

				public override bool CanRead => true;

				public override bool CanWrite => true;

				/// <summary>
				/// Only DateTime itself matches; a nullable DateTime property is not claimed by
				/// this check.
				/// </summary>
				public override bool CanConvert(Type objectType) {
					if (objectType == null) {
						throw new ArgumentNullException("objectType");
					}
					return objectType == typeof(DateTime);
				}

				public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer) {
					if (writer == null) {
						throw new ArgumentNullException("writer");
					}
					if (value == null) {
						throw new ArgumentNullException("value");
					}
					if (serializer == null) {
						throw new ArgumentNullException("serializer");
					}

					if (value is DateTime) {
						var dt = (DateTime)value;
						// The K specifier writes "Z" for a Utc value and a numeric offset such as
						// "+02:00" for a Local value, so the written text keeps the instant.
						if (dt.Kind == DateTimeKind.Unspecified) {
							throw new ArgumentException("DateTimeKind.Unspecified is not supported! Utc and Local are (the latter is converted to Utc).");
						}
						writer.WriteValue(dt.ToString(format, CultureInfo.InvariantCulture));
					}
					else {
						throw new ArgumentException("Invalid value type! (" + value.GetType().FullName + ")");
					}
				}

				public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer) {
					if (reader == null) {
						throw new ArgumentNullException("reader");
					}
					if (objectType == null) {
						throw new ArgumentNullException("objectType");
					}
					if (serializer == null) {
						throw new ArgumentNullException("serializer");
					}

					// A JSON null gives a null string here, and ParseExact then throws.
					string s = (string)reader.Value;

					if (objectType == typeof(DateTime)) {
						// AssumeUniversal treats text without an offset as UTC, and
						// AdjustToUniversal converts text with an offset, so the result always has
						// Kind Utc.
						return DateTime.ParseExact(
							s, format, CultureInfo.InvariantCulture,
							DateTimeStyles.AllowLeadingWhite | DateTimeStyles.AllowTrailingWhite | DateTimeStyles.AllowInnerWhite | DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal
						);
					}
					else {
						throw new ArgumentException("Invalid object type! (" + objectType.FullName + ")");
					}
				}
			}

			public class MinutesPrecision : Base {
				public MinutesPrecision() : base("yyyy-MM-dd'T'HH:mmK") { }
			}

			public class SecondsPrecision : Base {
				public SecondsPrecision() : base("yyyy-MM-dd'T'HH:mm:ssK") { }
			}

			public class MillisecondsPrecision : Base {
				public MillisecondsPrecision() : base("yyyy-MM-dd'T'HH:mm:ss.fffK") { }
			}
		}

		/// <summary>
		/// These are const, so they can be used as attribute arguments, as EmptyRequestResponse
		/// does.
		/// </summary>
		public static class PropertyName {
			public const string ProtocolMajor = "protocolMajor";
			public const string ProtocolMinor = "protocolMinor";
			public const string SessionID = "sessionID";
		}
	}
}
