using System;
using System.Linq;
using System.Text;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Globalization;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace Zennorio.DDAR.DataTypes
{
    public partial struct NmeaMessage : IDataFrame
    {
        /// <summary>
        /// The result is always constructed, even for bad input, so callers get a populated struct
        /// whose IsValid reports the outcome.
        /// </summary>
        public static Boolean TryParse(Byte[] bytes, out NmeaMessage result)
        {
            result = new NmeaMessage(bytes);
            return result.IsValid;
        }

        public unsafe string RawMessage
        {
            get
            {
                // The fixed statement pins the buffer so the pointer stays stable during the read.
                // MAX_CHARS bytes are read, which matches the 128-byte Size of FixedCharBuffer.
                fixed (byte* pBytes = &charBuffer.FixedElementField)
                    return InclinometerString.ToString(pBytes, MAX_CHARS);
            }
        }

        public DateTime? Time { get; }

        /// <summary>
        /// A NaN in either coordinate marks a message without a usable position.
        /// </summary>
        public bool HasPosition => !Double.IsNaN(Latitude) && !Double.IsNaN(Longitude);

        public Double Latitude { get; }

        public Double Longitude { get; }

        #region Latitude/Longitude Parsing Helpers

        /// <summary>
        /// Rejects fix times whose UTC year is later than CurrentUtcYear. RMC years are mapped to
        /// 2000 + yy, so this filters out dates in the future. A default fix time means no date was present.
        /// </summary>
        private static Boolean IsValidTime(DateTimeOffset time) => time != default(DateTimeOffset) && time.UtcDateTime.Year <= CurrentUtcYear;

        /// <summary>
        /// Read on every check, so a process running across New Year accepts fixes of the new year.
        /// </summary>
        private static Int32 CurrentUtcYear => DateTime.UtcNow.Year;

        /// <summary>
        /// Takes a textual NMEA bytes and returns the Time and Lat/Lon if parseable
        /// </summary>
        public static Boolean TryParse(
            String nmea,
            out DateTimeOffset time,
            out Double latitude,
            out Double longitude)
        {
            NmeaParser.Rmc rmcMessage;

            // Parse throws on null, empty, malformed or checksum-failing text, and a constructor
            // failure arrives wrapped by Invoke. The catch turns every such case into a false
            // result.
            try
            {
                // Trim removes leading whitespace that would fail the '$' check. It also removes
                // trailing line endings, which would otherwise be rejected as invalid characters
                // when no checksum follows.
                rmcMessage = NmeaParser.NmeaMessage.Parse(nmea?.Trim()) as NmeaParser.Rmc;
            }
            catch
            {
                time = DateTimeOffset.MinValue;
                longitude = latitude = Double.NaN;
                return false;
            }

            // Parse returns null for unregistered types, and 'as' yields null for any message that
            // is not RMC. Both cases end here.
            if (!(rmcMessage is NmeaParser.Rmc message))
            {
                time = DateTimeOffset.MinValue;
                longitude = latitude = Double.NaN;
                return false;
            }

            // A future fix time rejects the whole message, not just its position.
            if (!IsValidTime(message.FixTime))
            {
                time = DateTimeOffset.MinValue;
                longitude = latitude = Double.NaN;
                return false;
            }

            // Coordinates are range-checked as Single through GpsPos. A NaN or out-of-range
            // position still returns true with the time, so the caller gets a timestamp without a
            // position.
            if (!new GpsPos((Single)message.Latitude, (Single)message.Longitude).IsValid)
            {
                time = message.FixTime;
                longitude = latitude = Double.NaN;
                return true;
            }

            time = message.FixTime;
            latitude = message.Latitude;
            longitude = message.Longitude;
            return true;
        }

        /// <summary>
        /// Runs the same checks as the string overload but never looks at coordinates.
        /// </summary>
        internal static Boolean TryParseTimestampOnly(
            Byte[] nmeaBytes,
            out DateTimeOffset time)
        {
            // A null array becomes a null string, which Parse rejects by throwing, so it ends in
            // the catch. Bytes above 127 decode as '?'.
            String nmea = nmeaBytes == null ? null : Encoding.ASCII.GetString(nmeaBytes);

            NmeaParser.Rmc rmcMessage;

            try
            {
                rmcMessage = NmeaParser.NmeaMessage.Parse(nmea?.Trim()) as NmeaParser.Rmc;
            }
            catch
            {
                time = DateTimeOffset.MinValue;
                return false;
            }

            if (!(rmcMessage is NmeaParser.Rmc message))
            {
                time = DateTimeOffset.MinValue;
                return false;
            }

            if (!IsValidTime(message.FixTime))
            {
                time = DateTimeOffset.MinValue;
                return false;
            }

            time = message.FixTime;

            return true;
        }

        #endregion
      
        public override string ToString()
        {
            if (!HasPosition)
                return RawMessage;
            else
            {
                // Invariant culture keeps '.' as the decimal separator regardless of system
                // locale, and six decimals are always printed.
                string coordinates = 
                    string.Format(CultureInfo.InvariantCulture, "{0:0.000000}, {1:0.000000}", Latitude, Longitude);

                // The 's' pattern is fixed and culture-independent; the literal Z marks the value
                // as UTC.
                return string.Format("{0:s}Z {1}", Time, coordinates);
            }
        }

        /// <summary>
        /// Inside this class, NmeaMessage refers to the nested base class, not to the enclosing
        /// struct.
        /// </summary>
        private static class NmeaParser
        {
            /// <summary>
            /// A helper attribute to specify what message type this is.
            /// </summary>
            [AttributeUsage(AttributeTargets.Class, AllowMultiple = false)]
            public sealed class NmeaMessageTypeAttribute : Attribute
            {
                /// <summary>
                /// Initializes a new instance of the <see cref="NmeaMessageTypeAttribute"/> class.
                /// </summary>
                /// <param name="nmeaType">Type of the nmea.</param>
                public NmeaMessageTypeAttribute(string nmeaType) => NmeaType = nmeaType;

                /// <summary>
                /// Gets the type of the NMEA message associated with this class.
                /// </summary>
                public string NmeaType { get; private set; }
            }

            /// <summary>
            /// Base class representing a one NMEA message.
            /// </summary>
            // This doesn't use ICloneable as per reccommendation in http://msdn.microsoft.com/en-us/library/ms228387(v=vs.110).aspx
            public abstract class NmeaMessage : IEquatable<NmeaMessage>
            {
                /// <summary>
                /// Maintains the master list of NMEA Message types.
                /// User messages should use the RegisterNmeaMessage method to update this dictionary.
                /// </summary>
                private static readonly Dictionary<String, ConstructorInfo> messageTypes = new Dictionary<String, ConstructorInfo>();

                /// <summary>
                /// Create a new NMEA message with a raw, but checksum-validated set of values.
                /// </summary>
                /// <param name="messageType">The message type, as found the the first (comma-separated) value of the NMEA message (excluding the $ character).</param>
                /// <param name="messageParts">An array of the comma-separated values in the NMEA message (excluding the leading $ and the trailing checksum).</param>
                protected NmeaMessage(string messageType, string[] messageParts)
                {
                    MessageType = messageType;
                    MessageParts = messageParts;
                    // Converts Stopwatch ticks to milliseconds in double, so multiplying by 1000
                    // cannot overflow Int64. For example, 5,000,000 ticks at 10,000,000 Hz gives
                    // 500.0.
                    Timestamp = (Stopwatch.GetTimestamp() * 1000.0) / Stopwatch.Frequency;
                }

                /// <summary>
                /// Initializes the <see cref="NmeaMessage"/> class.
                /// </summary>
                static NmeaMessage()
                {
                    // Loads all library-provided messages
                    TypeInfo libraryInfo = typeof(NmeaMessage).GetTypeInfo();
                    // Runs before the first Parse, so the RMC constructor is already in the table
                    // at the first lookup.
                    RegisterAssembly(libraryInfo.Assembly, false);
                }

                /// <summary>
                /// Registers the library-provided RMC message type.
                /// </summary>
                /// <param name="assembly">The assembly.</param>
                /// <param name="replace">Not used.</param>
                /// <returns>The number of message types registered.</returns>
                public static int RegisterAssembly(Assembly assembly, bool replace = false)
                {
                    // Ignores both arguments and registers only Rmc. Because replace is passed as
                    // false, a second call throws InvalidOperationException, since --RMC is
                    // already present.
                    Type messageType = typeof(Rmc);
                    NmeaMessageTypeAttribute messageTypeAttribute = messageType.GetCustomAttribute<NmeaMessageTypeAttribute>(false);
                    RegisterNmeaMessage(messageType.GetTypeInfo(), messageTypeAttribute.NmeaType, false);
                    return 1;
                }

                /// <summary>
                /// Registers the given type, with the specified NMEA type.  If the NmeaType is specified in the 
                /// NmeaMessageTypeAttribute then it is optional here.  You may also use the value in this method as
                /// an override.
                /// </summary>
                /// <param name="typeInfo">The type info.</param>
                /// <param name="nmeaType">A three-letter uppercase string identifying this message type (such as RMC or GGA).</param>
                /// <param name="replace">If set to <c>true</c> will replace any existing type registered with the same NMEA type.  If false, an 
                /// exception will be thrown on a conflict.</param>
                /// <exception cref="System.ArgumentException">Message does not have a NmeaMessageTypeAttribute</exception>
                public static void RegisterNmeaMessage(TypeInfo typeInfo, string nmeaType = "", bool replace = false)
                {
                    // An empty name falls back to the attribute on the type. Either source must
                    // yield a non-empty key.
                    if (String.IsNullOrEmpty(nmeaType))
                    {
                        NmeaMessageTypeAttribute typeAttr = typeInfo.GetCustomAttribute<NmeaMessageTypeAttribute>(false);
                        if (typeAttr == null)
                            throw new ArgumentException("Message does not have a NmeaMessageTypeAttribute and no type name was specified.");
                        else
                        {
                            nmeaType = typeAttr.NmeaType;
                            if (String.IsNullOrEmpty(nmeaType))
                                throw new ArgumentException("No NmeaType declared on the NmeaMessageTypeAttribute.");
                        }
                    }

                    foreach (ConstructorInfo constructor in typeInfo.DeclaredConstructors)
                    {
                        ParameterInfo[] parameters = constructor.GetParameters();
                        // Only a (String, String[]) constructor qualifies, because Parse invokes
                        // it with exactly those two arguments in that order.
                        if (parameters.Length == 2 &&
                            parameters[0].ParameterType == typeof(String) &&
                            parameters[1].ParameterType == typeof(String[]))
                        {
                            // Without replace, a duplicate key throws before the dictionary is
                            // changed.
                            if (!replace && messageTypes.ContainsKey(nmeaType))
                                throw new
                                    InvalidOperationException($"Message type {nmeaType} declared in {typeInfo.FullName} is already registered by {messageTypes[nmeaType].DeclaringType?.FullName}");
                            messageTypes[nmeaType] = constructor;
                            // The first matching constructor wins, and returning here skips the
                            // exception below.
                            return;
                        }
                    }
                    throw new ArgumentException($"Type does not have a constructor with parameters (string,string[])");
                }

                /// <summary>
                /// Parses a line of text into the appropiate MessageType, if known, or returns null if it 
                /// could not be parsed.
                /// </summary>
                /// <param name="message">The message.</param>
                /// <param name="ignoreChecksum">if set to <c>true</c> [ignore checksum].</param>
                /// <returns></returns>
                /// <exception cref="System.ArgumentException">
                /// Invalid NMEA message: Missing starting character '$'
                /// or
                /// Invalid checksum string
                /// </exception>
                /// <exception cref="System.ArgumentNullException">message</exception>
                public static NmeaMessage Parse(string message, bool ignoreChecksum = false)
                {
                    // Null and empty input both throw ArgumentNullException.
                    if (string.IsNullOrEmpty(message))
                        throw new ArgumentNullException(nameof(message));

                    // -1 means no checksum was given. While it stays -1, only the character check
                    // runs.
                    int lineChecksum = -1;
                    if (message[0] != '$')
                        throw new ArgumentException("Invalid NMEA message: Missing starting character '$'");

                    // Everything after the first '*' is the checksum. A trailing '*' with nothing
                    // after it is stripped but leaves no checksum to compare.
                    int endOfMessage = message.IndexOf('*');
                    if (endOfMessage >= 0)
                    {
                        if (message.Length > endOfMessage + 1)
                        {
                            int csum;
                            // Parsed as hex; for example, "6A" gives 106. HexNumber also tolerates
                            // surrounding whitespace.
                            if (Int32.TryParse(message.Substring(endOfMessage + 1), System.Globalization.NumberStyles.HexNumber, CultureInfo.InvariantCulture, out csum))
                                lineChecksum = csum;
                            else
                                throw new ArgumentException("Invalid checksum string");
                        }
                        message = message.Substring(0, message.IndexOf('*'));
                    }

                    // Check checksum
                    if (!ignoreChecksum && lineChecksum > -1)
                    {
                        int checksum = 0;
                        // Takes the XOR of every character after '$' up to the stripped '*'. For
                        // example, "AB" gives 0x41 ^ 0x42 = 0x03.
                        for (int i = 1; i < message.Length; i++)
                        {
                            char c = message[i];
                            // Only printable ASCII from space to '~' is accepted, which keeps
                            // every character within Convert.ToByte's range.
                            if (c < ' ' || c > '~')
                                throw new InvalidDataException("NMEA Message contains invalid characters");

                            checksum ^= Convert.ToByte(c);
                        }

                        if (lineChecksum != checksum)
                            throw new ArgumentException(string.Format(CultureInfo.InvariantCulture, "Invalid NMEA message: Checksum failure. Got {0:X2}, Expected {1:X2}", lineChecksum, checksum));
                    }
                    else
                    {
                        // The same printable-ASCII rule applies even when no checksum is verified.
                        for (int i = 1; i < message.Length; i++)
                        {
                            if (message[i] < ' ' || message[i] > '~')
                                throw new InvalidDataException("NMEA Message contains invalid characters");
                        }
                    }

                    // Split keeps empty fields, so field positions stay fixed even when values are
                    // blank; Rmc relies on fixed indexes.
                    string[] messageArray = message.Split(',');
                    string msgType = messageArray[0].Substring(1);
                    // For example, "$GPRMC,..." gives "GPRMC", while "$,..." gives an empty type
                    // and throws.
                    if (msgType == string.Empty)
                        throw new ArgumentException("Missing NMEA Message Type");

                    string[] parameterValues = messageArray.Skip(1).ToArray();
                    // An exact match is tried first. Otherwise the two-character talker prefix is
                    // replaced by "--", so "GPRMC" and "GNRMC" both resolve to "--RMC". The
                    // original type string is passed on. A one-character type makes Substring(2)
                    // throw ArgumentOutOfRangeException.
                    if (messageTypes.ContainsKey(msgType))
                    {
                        // Known and supported message type 
                        return (NmeaMessage)messageTypes[msgType].Invoke(new object[] { msgType, parameterValues });
                    }
                    else if (messageTypes.ContainsKey("--" + msgType.Substring(2))) // ignore talker type
                    {
                        // Known and supported message type 
                        return (NmeaMessage)messageTypes["--" + msgType.Substring(2)].Invoke(new object[] { msgType, parameterValues });
                    }
                    else
                    {
                        // Unknown message type
                        return null;
                    }
                }

                /// <summary>
                /// Gets the raw, string 'value list' found within the inclinometer string
                /// </summary>
                protected IReadOnlyList<string> MessageParts { get; }

                /// <summary>
                /// Gets the raw, string of the NMEA message type.
                /// </summary>
                public string MessageType { get; }

                /// <summary>
                /// Gets a value indicating whether this is a proprietary message according the NMEA spec.
                /// </summary>
                /// <value>
                ///   <c>true</c> if this instance is proprietary; otherwise, <c>false</c>.
                /// </value>
                public bool IsProprietary => MessageType[0] == 'P';

                /// <summary>
                /// Converts the message back to string form.
                /// </summary>
                /// <returns></returns>
                public override string ToString() => 
                    string.Format(CultureInfo.InvariantCulture, "${0},{1}*{2:X2}", MessageType, string.Join(",", MessageParts), Checksum);

                /// <summary>
                /// Gets the checksum of the message.
                /// </summary>
                /// <value>
                /// The checksum.
                /// </value>
                public byte Checksum => GetChecksum(MessageType, MessageParts);

                /// <summary>
                /// Returns the checksum of a message with a given message type and its message parts.
                /// </summary>
                /// <param name="messageType">Type of the message.</param>
                /// <param name="messageParts">The message parts.</param>
                /// <returns></returns>
                internal static byte GetChecksum(string messageType, IReadOnlyList<string> messageParts)
                {
                    int i = 0;
                    // j = -1 covers the type, then each part follows a ',' restored in place of
                    // those removed by Split. This reproduces the XOR of the text between '$' and
                    // '*'.
                    for (int j = -1; j < messageParts.Count; ++j)
                    {
                        string str = j < 0 ? messageType : messageParts[j];
                        if (j >= 0)
                            i ^= ',';
                        for (int index = 0; index < str.Length; ++index)
                        {
                            char c = str[index];
                            // Characters at or above 256 are skipped rather than converted.
                            if (c < 256)
                                i ^= Convert.ToByte(c);
                        }
                    }
                    // XOR of values below 256 stays below 256, so this conversion never throws.
                    return Convert.ToByte(i);
                }

                /// <summary>
                /// Converts an NMEA-type Latitude notation, such as 4807.038, N into a numerical value.
                /// </summary>
                /// <param name="value">The data, such as from an NMEA message.</param>
                /// <param name="ns"></param>
                /// <returns>A value representing a decimal latitude position, such as 48.78731.</returns>
                internal static double StringToLatitude(string value, string ns)
                {
                    // Fewer than three characters, including an empty field, yield NaN. Other
                    // malformed text makes int.Parse or double.Parse throw.
                    if (value == null || value.Length < 3)
                        return double.NaN;
                    // Format is ddmm.mmm: two degree digits followed by minutes. For example,
                    // "4807.038" gives 48 + 7.038 / 60 = 48.1173.
                    double num = int.Parse(value.Substring(0, 2), CultureInfo.InvariantCulture) + double.Parse(value.Substring(2), CultureInfo.InvariantCulture) / 60.0;
                    // Only exactly "S" negates; any other hemisphere text leaves the value
                    // positive.
                    if (ns == "S")
                        num *= -1.0;
                    return num;
                }

                /// <summary>
                /// Converts an NMEA-type Longitude notation, such as 4807.038, N into a numerical value.
                /// </summary>
                /// <param name="value">The data, such as from an NMEA message.</param>
                /// <param name="ew"></param>
                /// <returns>A value representing a decimal longitude position, such as 148.78731.</returns>
                internal static double StringToLongitude(string value, string ew)
                {
                    if (value == null || value.Length < 4)
                        return double.NaN;
                    // Format is dddmm.mmm with three degree digits. For example, "01131.000" gives
                    // 11 + 31 / 60 = 11.5167. Only exactly "W" negates.
                    double num = int.Parse(value.Substring(0, 3), CultureInfo.InvariantCulture) + double.Parse(value.Substring(3), CultureInfo.InvariantCulture) / 60.0;
                    if (ew == "W")
                        num *= -1.0;
                    return num;
                }

                /// <summary>
                /// A helper method for converting an NMEA string value to a Double.
                /// </summary>
                /// <param name="value">The data, such as from an NMEA message.</param>
                /// <returns></returns>
                internal static double StringToDouble(string value)
                {
                    if (value != null)
                    {
                        double num;
                        // NumberStyles.Any also accepts signs, thousands separators and currency
                        // symbols. Empty or unparseable text yields NaN instead of throwing.
                        if (double.TryParse(value, System.Globalization.NumberStyles.Any, CultureInfo.InvariantCulture, out num))
                            return num;
                    }
                    return double.NaN;
                }

                /// <summary>
                /// A helper function for converting an NMEA-string value in a TimeSpan constant.
                /// </summary>
                /// <param name="value">The data, such as from an NMEA message, set up without a decimal seperator (e.g. '210230')</param>
                /// <returns></returns>
                internal static TimeSpan StringToTimeSpan(string value) => 
                    value != null && value.Length >= 6 
                    ? new TimeSpan(int.Parse(value.Substring(0, 2), CultureInfo.InvariantCulture), int.Parse(value.Substring(2, 2), CultureInfo.InvariantCulture), 0).Add(TimeSpan.FromSeconds(double.Parse(value.Substring(4), CultureInfo.InvariantCulture))) 
                    : TimeSpan.Zero;

                /// <summary>
                /// Indicates whether the current object is equal to another object of the same type.
                /// </summary>
                /// <param name="other">An object to compare with this object.</param>
                /// <returns>
                /// true if the current object is equal to the <paramref name="other">other</paramref> parameter; 
                /// otherwise, false.
                /// </returns>
                public bool Equals(NmeaMessage other)
                {
                    if (other == null)
                        return false;
                    // Compares the type and each field with ordinal string equality; Timestamp is
                    // not part of equality.
                    if (other.MessageType != this.MessageType)
                        return false;
                    if (other.MessageParts.Count != this.MessageParts.Count)
                        return false;
                    for (int i = 0; i < this.MessageParts.Count; i++)
                    {
                        if (other.MessageParts[i] != this.MessageParts[i])
                            return false;
                    }
                    return true;
                }

                /// <summary>
                /// Gets the timestamp of this message.
                /// </summary>
                /// <remarks>
                /// The timestamp is log-function specific, but is monitonicly incresing and determines the order this message occurred relative to other messages.
                /// </remarks>
                public double Timestamp { get; }
            }

            /// <summary>
            /// Represents an RMC - Recommended Minimum Specific GPS/TRANSIT Data message.
            /// </summary>
            [NmeaMessageTypeAttribute("--RMC")]
            public class Rmc : NmeaMessage
            {
                /// <summary>
                /// Initializes a new instance of the <see cref="Rmc"/> class.
                /// </summary>
                /// <param name="type">The message type.</param>
                /// <param name="message">The message parts</param>
                /// <exception cref="ArgumentException">Invalid RMC</exception>
                public Rmc(string type, string[] message)
                    : base(type, message)
                {
                    // Indexes 0 to 10 are all read below, so at least 11 fields are required.
                    if (message == null || message.Length < 11)
                        throw new ArgumentException("Invalid RMC", nameof(message));

                    // Date and time are combined only when the date is exactly ddmmyy and the time
                    // has at least hhmmss. Otherwise FixTime keeps its default value.
                    if (message[8].Length == 6 && message[0].Length >= 6)
                    {
                        // The year is 2000 + yy. Seconds, including any fraction, are added as
                        // ticks; for example, "123519.50" gives 12:35 plus 19.5 s = 195,000,000
                        // ticks. Out-of-range fields make this constructor throw.
                        FixTime = new DateTimeOffset(
                            int.Parse(message[8].Substring(4, 2), CultureInfo.InvariantCulture) + 2000,
                            int.Parse(message[8].Substring(2, 2), CultureInfo.InvariantCulture),
                            int.Parse(message[8].Substring(0, 2), CultureInfo.InvariantCulture),
                            int.Parse(message[0].Substring(0, 2), CultureInfo.InvariantCulture),
                            int.Parse(message[0].Substring(2, 2), CultureInfo.InvariantCulture),
                            0,
                            TimeSpan.Zero
                        ).AddTicks((long)(double.Parse(message[0].Substring(4), CultureInfo.InvariantCulture) * TimeSpan.TicksPerSecond));
                    }

                    // active message
                    Active = message[1] == "A";

                    // latitude
                    Latitude = StringToLatitude(message[2], message[3]);

                    // longitude
                    Longitude = StringToLongitude(message[4], message[5]);

                    // speed
                    Speed = StringToDouble(message[6]);

                    // course
                    Course = StringToDouble(message[7]);

                    // magnetic variation
                    MagneticVariation = StringToDouble(message[9]);
                    // A sign is applied only to a numeric value; "W" negates it.
                    if (!double.IsNaN(MagneticVariation) && message[10] == "W")
                        MagneticVariation *= -1.0;
            }

            /// <summary>
            ///     The GPS fix time in UTC.
            /// </summary>
            public DateTimeOffset FixTime { get; }

            /// <summary>
            /// Gets a value indicating whether this is 'validity' of the message status.  
            /// </summary>
            /// <value>
            /// true if valid, false if void.
            /// </value>
            public bool Active { get; }

            /// <summary>
            /// The geographical latitude associated with the message.
            /// </summary>
            public double Latitude { get; }

            /// <summary>
            /// The geographical longitude associated with the message.
            /// </summary>
            public double Longitude { get; }

            /// <summary>
            /// The inclinometer's speed (NMEA major unit 'Knots').
            /// </summary>
            public double Speed { get; }

            /// <summary>
            /// The inclinometer's course reported by GPS.
            /// </summary>
            public double Course { get; }

            /// <summary>
            /// The inclinometer's magnetic variation.
            /// </summary>
            public double MagneticVariation { get; }
        }
        }

        /// <summary>
        /// Must match the Size of FixedCharBuffer, because RawMessage reads this many bytes from
        /// FixedElementField.
        /// </summary>
        private const Int32 MAX_CHARS = 128;

        /// <summary>
        /// Size reserves 128 bytes although only one field is declared. The remaining bytes are
        /// reached only through the pointer in RawMessage.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Size = 128)]
        public struct FixedCharBuffer
        {
            public byte FixedElementField;
        }

        FixedCharBuffer charBuffer;

        public Boolean IsValid { get; }
    }
}
