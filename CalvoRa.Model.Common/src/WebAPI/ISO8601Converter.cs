/*
 * Json.NET converters that write DateTime, TimeSpan and DateTimeOffset values as JSON strings and
 * read them back. Base holds one Mechanical3 ISO8601Converter, and that instance sets the
 * precision for both writing and reading. MinutesPrecision, SecondsPrecision and
 * MillisecondsPrecision differ only in which static instance they pass to Base. TimeDuration
 * stands apart from Base: it writes dates at seconds precision and TimeSpans as xs:duration text
 * through the private ISO8601DurationStringConverter. Each converter's WriteJson picks a formatter
 * from the value's runtime type, and its ReadJson picks a parser from the requested type.
 */
#nullable enable

using Mechanical3.Core ;
using Mechanical3.DataStores ;
using Newtonsoft.Json ;
using System ;
using System.Xml ;

namespace CalvoRa.Model.Common.WebAPI
{
    public static class ISO8601Converter
    {

        #region Datetime conversion classes

        /// <summary>
        /// The internal constructor means only types in this assembly can derive from Base.
        /// </summary>
        public abstract class Base : JsonConverter
        {

            #region Constructors

            internal Base(
                Mechanical3.DataStores.ISO8601Converter converterToUse
                )
            {
                // Rejecting null here means WriteJson and ReadJson never need to check the field.
                if (converterToUse.NullReference())
                {
                    throw new ArgumentNullException(nameof(converterToUse)).StoreFileLine();
                }
                converter = converterToUse;
            }

            #endregion Constructors

            #region Converter helpers

            public override bool CanRead => true;

            public override bool CanWrite => true;

            /// <summary>
            /// Only the exact types DateTime, TimeSpan and DateTimeOffset match, so
            /// Nullable&lt;DateTime&gt; and the other nullable forms return false and are not
            /// routed here by a serializer that selects converters through CanConvert.
            /// </summary>
            public override bool CanConvert(
                Type objectType
                )
            {
                if (objectType.NullReference())
                {
                    throw new ArgumentNullException(nameof(objectType)).StoreFileLine();
                }
                return (objectType == typeof(DateTime))
                    || (objectType == typeof(TimeSpan))
                    || (objectType == typeof(DateTimeOffset))
                    ;
            }

            #endregion Converter helpers

            #region Write

            public override void WriteJson(
                JsonWriter? writer,
                object? value,
                JsonSerializer? serializer
                )
            {
                if (writer.NullReference())
                {
                    throw new ArgumentNullException(nameof(writer)).StoreFileLine();
                }
                if (value.NullReference())
                {
                    throw new ArgumentNullException(nameof(value)).StoreFileLine();
                }
                if (serializer.NullReference())
                {
                    throw new ArgumentNullException(nameof(serializer)).StoreFileLine();
                }
                // The boxed value matches at most one of the three patterns, and each branch
                // writes a single JSON string and returns before the final throw.
                if (value is DateTime ddtt)
                {
                    writer!.WriteValue(converter.ToString(ddtt));
                    return;
                }
                if (value is TimeSpan ttss)
                {
                    writer!.WriteValue(converter.ToString(ttss));
                    return;
                }
                if (value is DateTimeOffset ddtto)
                {
                    writer!.WriteValue(converter.ToString(ddtto));
                    return;
                }
                throw new ArgumentException("Invalid value type!").Store("valueType", typeof(ValueType));
            }

            #endregion Write

            #region Read

            /// <summary>
            /// The result is always parsed fresh from the token text and existingValue is ignored;
            /// the requested objectType, not the token, decides which type is produced.
            /// </summary>
            public override object? ReadJson(
                JsonReader? reader,
                Type? objectType,
                object? existingValue,
                JsonSerializer? serializer
                )
            {
                if (reader.NullReference())
                {
                    throw new ArgumentNullException(nameof(reader)).StoreFileLine();
                }
                if (objectType.NullReference())
                {
                    throw new ArgumentNullException(nameof(objectType)).StoreFileLine();
                }
                if (serializer.NullReference())
                {
                    throw new ArgumentNullException(nameof(serializer)).StoreFileLine();
                }
                // The current token's value must be a string, because this direct cast throws
                // InvalidCastException for any other non-null value, such as a number.
                string raw = (string)reader!.Value!;
                // Parsing uses the same converter instance as writing, so values are read with the
                // same precision rules that produced them.
                if (objectType == typeof(DateTime))
                {
                    return DataStore.Parse<DateTime>(raw, converter);
                }
                if (objectType == typeof(TimeSpan))
                {
                    return DataStore.Parse<TimeSpan>(raw, converter);
                }
                if (objectType == typeof(DateTimeOffset))
                {
                    return DataStore.Parse<DateTimeOffset>(raw, converter);
                }
                // This is reached only when objectType is none of the three types, which
                // CanConvert excludes when converters are chosen through it.
                throw new ArgumentException("Invalid object type!")
                    .Store(nameof(objectType), objectType);
            }

            #endregion Read

            #region Implementation

            /// <summary>
            /// The constructor sets this once and nothing reassigns it.
            /// </summary>
            private readonly Mechanical3.DataStores.ISO8601Converter converter;

            #endregion Implementation

        }

        /// <summary>
        /// JSON converter that writes dates, times, and datetimes down to minutes only.
        /// </summary>
        public class MinutesPrecision : Base
        {

            /// <summary>
            /// The parameterless constructor lets the class be named in a JsonConverter attribute;
            /// it passes the minute-precision instance to Base.
            /// </summary>
            public MinutesPrecision() : base(Mechanical3.DataStores.ISO8601Converter.MinutesPrecision)
            { }

        }

        /// <summary>
        /// JSON converter that writes dates, times, and datetimes down to seconds only.
        /// </summary>
        public class SecondsPrecision : Base
        {

            /// <summary>
            /// Passes the seconds-precision instance to Base.
            /// </summary>
            public SecondsPrecision() : base(Mechanical3.DataStores.ISO8601Converter.SecondsPrecision)
            { }

        }

        /// <summary>
        /// JSON converter that writes dates, times, and datetimes down to milliseconds only.
        /// </summary>
        public class MillisecondsPrecision : Base
        {

            /// <summary>
            /// Passes the milliseconds-precision instance to Base.
            /// </summary>
            public MillisecondsPrecision() : base(Mechanical3.DataStores.ISO8601Converter.MillisecondsPrecision)
            { }

        }

        #endregion Datetime conversion classes

        #region Duration conversion classes

        /// <summary>
        /// String-converter for ISO8601 durations.  Length of time (such as PT2S, P3Y2M) - Nothing smaller than a second, no negative durations.
        /// </summary>
        private class ISO8601DurationStringConverter : IStringConverter<TimeSpan>
        {

            /// <summary>
            /// The type has no fields, so this single shared instance serves every call from
            /// TimeDuration.
            /// </summary>
            internal static readonly ISO8601DurationStringConverter Default = new ISO8601DurationStringConverter();

            public string ToString(
                TimeSpan obj
                )
            {
                // A negative span throws ArgumentException before any formatting happens.
                if (obj < TimeSpan.Zero)
                {
                    throw new ArgumentException("Negative time durations not supported!");
                }
                // Drops the part below one second. For 2.75 s, Ticks is 27,500,000, and 27,500,000
                // % 10,000,000 leaves 7,500,000. Subtracting that leaves 20,000,000 ticks, which
                // XmlConvert writes as PT2S.
                obj -= TimeSpan.FromTicks(obj.Ticks % TimeSpan.TicksPerSecond);
                return XmlConvert.ToString(obj);
            }

            public bool TryParse(
                string str,
                out TimeSpan obj
                )
            {
                // Any exception from XmlConvert.ToTimeSpan, whether for malformed text or an
                // out-of-range value, becomes a false result with obj set to TimeSpan.Zero.
                // Reading applies no sign or precision check of its own.
                try
                {
                    obj = XmlConvert.ToTimeSpan(str);
                    return true;
                }
                catch
                {
                    obj = TimeSpan.Zero;
                    return false;
                }
            }

        }

        /// <summary>
        /// JSON converter that handles DateTimes, TimeSpans, and DateTimeOffsets in the following formats:
        /// TimeSpan:
        ///     ISO8601 duration (such as PT2S), nothing smaller than a second
        /// DateTime:
        ///     ISO8601 date and time of day, down to seconds
        /// DateTimeOffset:
        ///     ISO8601 date and time of day with timezone offset, down to seconds
        /// </summary>
        public class TimeDuration : JsonConverter
        {

            #region Converter helpers

            public override bool CanRead => true;

            public override bool CanWrite => true;

            /// <summary>
            /// This is the same exact-type test as Base.CanConvert, so nullable forms are excluded
            /// here too.
            /// </summary>
            public override bool CanConvert(
                Type objectType
                )
            {
                if (objectType.NullReference())
                {
                    throw new ArgumentNullException(nameof(objectType)).StoreFileLine();
                }
                return (objectType == typeof(DateTime))
                    || (objectType == typeof(TimeSpan))
                    || (objectType == typeof(DateTimeOffset))
                    ;
            }

            #endregion Converter helpers

            #region Write

            public override void WriteJson(
                JsonWriter? writer,
                object? value,
                JsonSerializer? serializer
                )
            {
                if (writer.NullReference())
                {
                    throw new ArgumentNullException(nameof(writer)).StoreFileLine();
                }
                if (value.NullReference())
                {
                    throw new ArgumentNullException(nameof(value)).StoreFileLine();
                }
                if (serializer.NullReference())
                {
                    throw new ArgumentNullException(nameof(serializer)).StoreFileLine();
                }
                // DateTime and DateTimeOffset share Mechanical3's seconds-precision converter,
                // while a TimeSpan goes through the duration converter instead, so a 90-minute
                // span is written as PT1H30M.
                if (value is DateTime ddtt)
                {
                    writer!.WriteValue(Mechanical3.DataStores.ISO8601Converter.SecondsPrecision.ToString(ddtt));
                    return;
                }
                if (value is TimeSpan ttss)
                {
                    // A negative TimeSpan makes this call throw ArgumentException, so it cannot be
                    // serialized by this converter.
                    writer!.WriteValue(ISO8601Converter.ISO8601DurationStringConverter.Default.ToString(ttss));
                    return;
                }
                if (value is DateTimeOffset ddtto)
                {
                    writer!.WriteValue(Mechanical3.DataStores.ISO8601Converter.SecondsPrecision.ToString(ddtto));
                    return;
                }
                throw new ArgumentException("Invalid value type!").Store("valueType", typeof(ValueType));
            }

            #endregion Write

            #region Read

            public override object? ReadJson(
                JsonReader? reader,
                Type? objectType,
                object? existingValue,
                JsonSerializer? serializer
                )
            {
                if (reader.NullReference())
                {
                    throw new ArgumentNullException(nameof(reader)).StoreFileLine();
                }
                if (objectType.NullReference())
                {
                    throw new ArgumentNullException(nameof(objectType)).StoreFileLine();
                }
                if (serializer.NullReference())
                {
                    throw new ArgumentNullException(nameof(serializer)).StoreFileLine();
                }
                // The same string precondition applies as in Base.ReadJson, and the requested type
                // picks the parser.
                string raw = (string)reader!.Value!;
                if (objectType == typeof(DateTime))
                {
                    return DataStore.Parse<DateTime>(raw, Mechanical3.DataStores.ISO8601Converter.SecondsPrecision);
                }
                if (objectType == typeof(TimeSpan))
                {
                    // Duration text is handed to DataStore.Parse together with the duration
                    // converter above, whose TryParse does no truncation, unlike writing.
                    return DataStore.Parse<TimeSpan>(raw, ISO8601Converter.ISO8601DurationStringConverter.Default);
                }
                if (objectType == typeof(DateTimeOffset))
                {
                    return DataStore.Parse<DateTimeOffset>(raw, Mechanical3.DataStores.ISO8601Converter.SecondsPrecision);
                }
                throw new ArgumentException("Invalid object type!")
                    .Store(nameof(objectType), objectType);
            }

            #endregion Read

        }

        #endregion Duration conversion classes

    }

}
