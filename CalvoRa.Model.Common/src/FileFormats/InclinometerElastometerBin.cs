/*
 * Decodes a binary log made of fixed 16-byte records, each holding two inclinometer readings and
 * two 16-bit elastometer counts. The private ParseFile reads whole records byte by byte through
 * TryRead and ReadByte until the stream runs out. GenerateTimestamps pairs each record with a time
 * that starts at the date and time encoded in the file name and advances 0.1 s per record.
 * InclinometerParser and ElastometerParser filter those pairs by IsValid and convert them into
 * their own data types. ToCsvString exposes the same decoded records as semicolon-separated text
 * without timestamps.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using Zennorio.Core;
using Mechanical3.Core;

namespace CalvoRa.Model.Common.FileFormats
{
    public static class InclinometerElastometerBin
    {
        /// <summary>
        /// Carries the stream being read; it is passed by reference from TryRead to every ReadByte
        /// call.
        /// </summary>
        [StructLayout( LayoutKind.Auto )]
        private struct ParseFileContext
        {
            public Stream stream;
        }

        /// <summary>Data structure to map the binary struct of the inclinometer-elastometer BIN file to.</summary>
        [StructLayout( LayoutKind.Explicit, Pack = 1, Size = InclinometerElastometerData.TotalSizeInBytes )]  // We can safely assume that the struct size is 16 bytes. Align as closely as possible.
        private struct InclinometerElastometerData
        {
            /// <summary>
            /// Must equal the sixteen Byte fields and the layout below, where Checksum at offset 14
            /// ends the record at byte 16.
            /// </summary>
            public const int TotalSizeInBytes = 16;

            // This duplicates the fields below, so that the struct can be filled byte by byte.
            [FieldOffset( 0 )] internal byte Byte0;
            [FieldOffset( 1 )] internal byte Byte1;
            [FieldOffset( 2 )] internal byte Byte2;
            [FieldOffset( 3 )] internal byte Byte3;
            [FieldOffset( 4 )] internal byte Byte4;
            [FieldOffset( 5 )] internal byte Byte5;
            [FieldOffset( 6 )] internal byte Byte6;
            [FieldOffset( 7 )] internal byte Byte7;
            [FieldOffset( 8 )] internal byte Byte8;
            [FieldOffset( 9 )] internal byte Byte9;
            [FieldOffset( 10 )] internal byte Byte10;
            [FieldOffset( 11 )] internal byte Byte11;
            [FieldOffset( 12 )] internal byte Byte12;
            [FieldOffset( 13 )] internal byte Byte13;
            [FieldOffset( 14 )] internal byte Byte14;
            [FieldOffset( 15 )] internal byte Byte15;

            /// <summary>
            /// Layout: Head at byte 0, Size at 1, D at 2, DX at 3–5, DY at 6–8, N at 9, N1 at
            /// 10–11, N2 at 12–13 and Checksum at 14–15. The ushort fields are read in machine byte
            /// order. On a little-endian machine, bytes 0x34, 0x12 at offsets 10–11 give N1 =
            /// 0x1234.
            /// </summary>
            [FieldOffset( 0 )]
            private readonly byte Head;

            [FieldOffset( 1 )]
            private readonly byte Size;

            [FieldOffset( 2 )]
            private readonly byte D;  // ?

            [FieldOffset( 3 )]
            private readonly InclinometerFloat DX;

            [FieldOffset( 6 )]
            private readonly InclinometerFloat DY;

            [FieldOffset( 9 )]
            private readonly byte N;  // ?

            [FieldOffset( 10 )]
            private readonly ushort N1;  // single-word - 16 bits

            [FieldOffset( 10 )]
            private readonly byte N1_L;

            [FieldOffset( 11 )]
            private readonly byte N1_H;

            [FieldOffset( 12 )]
            private readonly ushort N2;

            [FieldOffset( 12 )]
            private readonly byte N2_L;

            [FieldOffset( 13 )]
            private readonly byte N2_H;

            [FieldOffset( 14 )]
            private readonly ushort Checksum;

            /// <summary>
            /// May return an infinity for the marker values or NaN for out-of-range digits; callers
            /// must filter these.
            /// </summary>
            public float InclinometerX { get { return DX.AsSingle; } }

            public float InclinometerY { get { return DY.AsSingle; } }

            /// <summary>
            /// Raw count as stored in the file; ElastometerParser scales it with its calibration
            /// coefficient.
            /// </summary>
            public ushort Elastometer1 { get { return N1; } }

            public ushort Elastometer2 { get { return N2; } }

            /// <summary>
            /// Determines whether the checksum matches and both inclinometer X and Y readings are valid.
            /// </summary>
            public bool IsValid
            {
                get
                {
                    // A record is rejected unless its three leading bytes hold exactly these fixed
                    // values.
                    if( Head != 0xFA || Size != 12 || D != 0x44 )
                        return false;

                    // The infinity markers count as valid here, so a record can pass IsValid and
                    // still yield an infinite reading.
                    if( !DX.IsValid || !DY.IsValid )
                        return false;

                    // The checksum covers bytes 0 to 13. Since 14 bytes sum to at most 14 × 255 =
                    // 3570, the ushort cast never truncates. For example, the fixed header alone
                    // contributes 250 + 12 + 68 = 330.
                    int sum = Head + Size + D;
                    sum += DX.SumBytes;
                    sum += DY.SumBytes;
                    sum += N;
                    sum += N1_L + N1_H;
                    sum += N2_L + N2_H;

                    if( unchecked( (ushort) sum ) != Checksum )
                        return false;

                    return true;
                }
            }

            /// <summary>
            /// DX and DY are formatted through InclinometerFloat.ToString, so they print as "+inf",
            /// "-inf", "error" or a signed decimal.
            /// </summary>
            public override string ToString()
            {
                return string.Format( CultureInfo.InvariantCulture, "X:{0}; Y:{1}; N1: {2}; N2: {3}", DX, DY, N1, N2 );
            }
        }

        /// <summary>Represents a 3-byte floating point number in the original inclinometer unit.</summary>
        [StructLayout( LayoutKind.Explicit, Pack = 1, Size = 3 )]  // We can safely assume that the struct size is 3 bytes.
        private struct InclinometerFloat
        {
            /// <summary>
            /// Byte 0 holds a sign bit and the integer part, which is valid from 0 to 99. Bytes 1–2
            /// hold the thousandths as a ushort, valid from 0 to 999. Numerator values 0x7F and
            /// 0xFF mark +inf and -inf.
            /// </summary>
            [FieldOffset( 0 )]
            private readonly byte Numerator;

            [FieldOffset( 1 )]
            private readonly ushort Denominator;

            [FieldOffset( 1 )]
            private readonly byte Denominator_L;

            [FieldOffset( 2 )]
            private readonly byte Denominator_H;

            private bool IsNegative
            {
                // The top bit of the first byte is the sign.
                get { return ( Numerator & 0x80 ) != 0; }
            }

            private byte UnsignedNumerator
            {
                get
                {
                    if( IsNegative )
                        return (byte) ( Numerator & ~0x80 ); // Clear the sign bit
                    else
                        return Numerator;
                }
            }

            private bool IsPositiveInfinity
            {
                // byte.MaxValue / 2 is 127, i.e. 0x7F, the positive-infinity marker.
                get { return Numerator == byte.MaxValue / 2; }
            }

            private bool IsNegativeInfinity
            {
                get { return Numerator == byte.MaxValue; }
            }

            /// <summary>
            /// Raw byte sum used by the record checksum, independent of sign or validity.
            /// </summary>
            internal int SumBytes
            {
                get { return Numerator + Denominator_L + Denominator_H; }
            }

            public bool IsValid
            {
                get
                {
                    // The markers must be tested first: 0x7F has an unsigned numerator of 127, so
                    // the range check below would reject it.
                    if( IsPositiveInfinity || IsNegativeInfinity )
                        return true;

                    if( UnsignedNumerator > 99 || Denominator > 999 )
                        return false;

                    return true;
                }
            }

            public override string ToString()
            {
                if( IsPositiveInfinity )
                    return "+inf";
                else if( IsNegativeInfinity )
                    return "-inf";

                if( UnsignedNumerator > 99 || Denominator > 999 )
                    return "error";
                else
                    return ( IsNegative ? "-" : string.Empty ) + string.Format( CultureInfo.InvariantCulture, "{0}.{1}", UnsignedNumerator, Denominator );
            }

            public float AsSingle
            {
                get
                {
                    if( IsPositiveInfinity )
                        return float.PositiveInfinity;

                    if( IsNegativeInfinity )
                        return float.NegativeInfinity;

                    if( UnsignedNumerator > 99 || Denominator > 999 )
                        return float.NaN;

                    // Example: Numerator 0x83 and Denominator 250 give -(3 + 250 / 1000.0) =
                    // -3.25.
                    return ( 
                        IsNegative ? -1 : 1 )
                        * (float) ( UnsignedNumerator + Denominator / 1000.0d );
                }
            }
        }

        /// <summary>
        /// Keeps only records that pass IsValid and have finite X and Y readings, timestamped in
        /// UTC from the file name.
        /// </summary>
        public class InclinometerParser : LegacyInlicnoElastoDirParserBase<InclinometerData>
        {
            public static string FormatName { get { return "Sylvatec Inclino-Elastometer / Inclinometer"; } }

            public override string FileFormatName { get { return FormatName; } }

            public override bool FormatUsesLocalTime { get { return false; } }

            public override string FileDialogFilter { get { return null; } }

            /// <summary>
            /// The name must end in ".bin" and its stem must parse with the "yyyy-MM-dd HH_mm_ss"
            /// pattern. Otherwise ParseFile would throw when generating timestamps.
            /// </summary>
            public override bool IsCompatibleFileName( string fileName )
            {
                if( string.IsNullOrEmpty( fileName ) )
                    return false;

                DateTime dateTime;
                return 
                    string.Equals( 
                        Path.GetExtension( fileName ), ".bin", StringComparison.OrdinalIgnoreCase )
                    && TryParseFileNameWithoutExtension( 
                        Path.GetFileNameWithoutExtension( fileName ), out dateTime );
            }

            public override InclinometerData[] ParseFile( string fileName, Stream fileStream, TimeSpan utcOffset, out DateTime fileTimestamp, out ParsingErrorCollection parsingErrors )
            {
                if( string.IsNullOrEmpty( fileName ) )
                    throw NamedArgumentException.Store( "fileName", fileName );

                if( fileStream.NullReference() )
                    throw new ArgumentNullException( "fileStream" ).StoreFileLine();

                // Timestamps come from the file name, parsed as UTC, so only a zero offset is
                // accepted.
                if( utcOffset != TimeSpan.Zero )
                    throw new ArgumentException( "Invalid UTC offset: timestamps are already in UTC, offset must be zero!" );

                var rawData = ParseFile( fileStream );

                var data = new List<InclinometerData>( rawData.Length );
                int index = 0;
                parsingErrors = new ParsingErrorCollection();

                // GenerateTimestamps is a lazy iterator. Its FormatException for an unparsable
                // file name is raised at the first iteration, even when the file holds no records.
                foreach( var pair in GenerateTimestamps( fileName, rawData ) )
                {
                    var item = pair.Value;
                    // Rejected records still consume their 0.1 s slot. If record 1 is dropped,
                    // record 2 keeps its time of start + 0.2 s.
                    if( item.IsValid && !float.IsInfinity( item.InclinometerX ) && !float.IsInfinity( item.InclinometerY ) && !float.IsNaN( item.InclinometerX ) && !float.IsNaN( item.InclinometerY ) )
                        data.Add( new InclinometerData( pair.Key, item.InclinometerX, item.InclinometerY ) );

                    ++index;
                }

                // The file timestamp is the time of the first kept record; when none is kept, it
                // falls back to the time in the file name.
                if( data.Any() )
                {
                    fileTimestamp = data[0].Timestamp;
                }
                else
                {
                    DateTime fileNameTimestamp;
                    if( TryParseFileNameWithoutExtension( Path.GetFileNameWithoutExtension( fileName ), out fileNameTimestamp ) )
                        fileTimestamp = fileNameTimestamp;
                    else
                        throw new FormatException( "There is no valid data in file \"" + fileName + "\n, and the timestamp of the file name can not be parsed either!" );
                }

                return data.ToArray();
            }
        }

        /// <summary>
        /// Converts both elastometer counts of every record that passes IsValid into relative
        /// strain. C1 and C2 must be set before ParseFile is called.
        /// </summary>
        public class ElastometerParser : LegacyInlicnoElastoDirParserBase<ElastometerData>
        {
            public static string FormatName { get { return "Sylvatec Inclino-Elastometer / Elastometer"; } }

            /// <summary>
            /// Accepts only finite coefficients in the closed range 0 to 2; NaN, which marks an
            /// unset coefficient, is rejected, so a setter cannot clear it.
            /// </summary>
            public static bool IsValidCalibrationCoefficient( double value )
            {
                return
                    !double.IsNaN( value )
                    && !double.IsInfinity( value )
                    && value >= 0.0d
                    && value <= 2.0d;
            }

            public double C1
            {
                // Reads atomically. Whatever the comparison outcome, the exchange leaves the field
                // holding the value it already had.
                get { return Interlocked.CompareExchange( ref c1, double.NaN, double.NaN ); }
                set
                {
                    if( !IsValidCalibrationCoefficient( value ) )
                        throw new ArgumentException( "Invalid value: " + value.ToString( "R", CultureInfo.InvariantCulture ) );

                    Interlocked.Exchange( ref c1, value );
                }
            }
            /// <summary>
            /// NaN marks the coefficient as not yet set; ParseFile throws until both C1 and C2 have
            /// been assigned.
            /// </summary>
            private double c1 = double.NaN;

            public double C2
            {
                get { return Interlocked.CompareExchange( ref c2, double.NaN, double.NaN ); }
                set
                {
                    if( !IsValidCalibrationCoefficient( value ) )
                        throw new ArgumentException( "Invalid value: " + value.ToString( "R", CultureInfo.InvariantCulture ) );

                    Interlocked.Exchange( ref c2, value );
                }
            }
            private double c2 = double.NaN;

            public override string FileFormatName { get { return FormatName; } }

            public override bool FormatUsesLocalTime { get { return false; } }

            public override string FileDialogFilter { get { return null; } }

            public override bool IsCompatibleFileName( string fileName )
            {
                if( string.IsNullOrEmpty( fileName ) )
                    return false;

                DateTime dateTime;
                return
                    string.Equals(
                        Path.GetExtension( fileName ), ".bin", StringComparison.OrdinalIgnoreCase )
                    && TryParseFileNameWithoutExtension(
                        Path.GetFileNameWithoutExtension( fileName ), out dateTime );
            }

            public override ElastometerData[] ParseFile( string fileName, Stream fileStream, TimeSpan utcOffset, out DateTime fileTimestamp, out ParsingErrorCollection parsingErrors )
            {
                if( string.IsNullOrEmpty( fileName ) )
                    throw NamedArgumentException.Store( "fileName", fileName );

                if( fileStream.NullReference() )
                    throw new ArgumentNullException( "fileStream" ).StoreFileLine();

                if( utcOffset != TimeSpan.Zero )
                    throw new ArgumentException( "Invalid UTC offset: timestamps are already in UTC, offset must be zero!" );

                // Each coefficient is read once, so a setter running concurrently cannot change
                // the value part-way through a file.
                double c1 = C1;
                double c2 = C2;

                if( double.IsNaN( c1 ) || double.IsNaN( c2 ) )
                    throw new ArgumentException( "Calibration coefficients not specified!" );

                var rawData = ParseFile( fileStream );

                var data = new List<ElastometerData>( rawData.Length );

                int index = 0;
                parsingErrors = new ParsingErrorCollection();

                foreach( var pair in GenerateTimestamps( fileName, rawData ) )
                {
                    var item = pair.Value;
                    // Only the record check applies here; the inclinometer readings of the record
                    // may still be infinite or NaN.
                    if( item.IsValid )
                    {
                        data.Add(
                            ElastometerData.FromRelativeStrain(
                                pair.Key,
                                ToStrain( c1, item.Elastometer1 ),
                                ToStrain( c2, item.Elastometer2 ) ) );
                    }
                    ++index;
                }

                if( data.Any() )
                {
                    fileTimestamp = data[0].Timestamp;
                }
                else
                {
                    DateTime fileNameTimestamp;
                    if( TryParseFileNameWithoutExtension( Path.GetFileNameWithoutExtension( fileName ), out fileNameTimestamp ) )
                        fileTimestamp = fileNameTimestamp;
                    else
                        throw new FormatException( "There is no valid data in file \"" + fileName + "\n, and the timestamp of the file name can not be parsed either!" );
                }

                return data.ToArray();
            }

            private const double L = 244000;

            internal static float ToStrain( double calibrationCoefficient, ushort rawStrain )
            {
                // Example: a coefficient of 1.0 and a raw count of 24400 give 1.0 × 24400 / 244000
                // = 0.1.
                return (float) ( calibrationCoefficient * rawStrain / L );
            }

            /// <summary>
            /// A ushort argument binds to this overload rather than the double one, and is divided
            /// by the same constant without a coefficient.
            /// </summary>
            internal static float ToStrain( ushort calibratedStrain )
            {
                return (float) ( calibratedStrain / L );
            }

            internal static float ToStrain( double micrometers )
            {
                return (float) ( micrometers / L );
            }
        }

        /// <summary>
        /// Fills the record in byte order. It returns false as soon as the stream ends, so a
        /// trailing partial record is never reported, although its bytes are left in data.
        /// </summary>
        private static bool TryRead( Stream stream, ref InclinometerElastometerData data )
        {
            ParseFileContext context;
            context.stream = stream;

            if( !ReadByte( ref data.Byte0, ref context ) )
                return false;

            if( !ReadByte( ref data.Byte1, ref context ) )
                return false;

            if( !ReadByte( ref data.Byte2, ref context ) )
                return false;

            if( !ReadByte( ref data.Byte3, ref context ) )
                return false;

            if( !ReadByte( ref data.Byte4, ref context ) )
                return false;

            if( !ReadByte( ref data.Byte5, ref context ) )
                return false;

            if( !ReadByte( ref data.Byte6, ref context ) )
                return false;

            if( !ReadByte( ref data.Byte7, ref context ) )
                return false;

            if( !ReadByte( ref data.Byte8, ref context ) )
                return false;

            if( !ReadByte( ref data.Byte9, ref context ) )
                return false;

            if( !ReadByte( ref data.Byte10, ref context ) )
                return false;

            if( !ReadByte( ref data.Byte11, ref context ) )
                return false;

            if( !ReadByte( ref data.Byte12, ref context ) )
                return false;

            if( !ReadByte( ref data.Byte13, ref context ) )
                return false;

            if( !ReadByte( ref data.Byte14, ref context ) )
                return false;

            if( !ReadByte( ref data.Byte15, ref context ) )
                return false;

            return true;
        }

        /// <summary>
        /// A 50-byte stream yields three records, and its last 2 bytes are ignored. Each Add copies
        /// the struct, so reusing entry does not alter earlier items.
        /// </summary>
        private static InclinometerElastometerData[] ParseFile( Stream fileStream )
        {
            if( fileStream == null )
                throw new ArgumentNullException( "fileStream" );

            if( !fileStream.CanRead )
                throw new ArgumentException( "Stream must be readable!" );

            var data = new List<InclinometerElastometerData>();

            InclinometerElastometerData entry = default( InclinometerElastometerData );
            while( TryRead( fileStream, ref entry ) )
            {
                data.Add( entry );
            }

            return data.ToArray();
        }

        /// <summary>
        /// The index counts every decoded record, including rejected ones, so skipped records leave
        /// gaps in the first column.
        /// </summary>
        private static string ToCsvString( InclinometerElastometerData[] data )
        {
            var stringBuilder = new StringBuilder();
            stringBuilder.Append( "index;dolesmero X;dolesmero Y;nyulasmero 1;nyulasmero 2" );
            stringBuilder.Append( "\r\n" ); // CRLF

            // Starting at -1 makes the first record's index 0 after the increment at the top of
            // the loop.
            int index = -1;
            foreach( var item in data )
            {
                ++index;
                if( !item.IsValid )
                    continue;

                stringBuilder.Append( index.ToString( CultureInfo.InvariantCulture ) );
                stringBuilder.Append( ';' );
                // "R" formatting lets the float round-trip exactly; infinite readings that pass
                // IsValid are written as well.
                stringBuilder.Append( item.InclinometerX.ToString( "R", CultureInfo.InvariantCulture ) );
                stringBuilder.Append( ';' );
                stringBuilder.Append( item.InclinometerY.ToString( "R", CultureInfo.InvariantCulture ) );
                stringBuilder.Append( ';' );
                stringBuilder.Append( item.Elastometer1.ToString( CultureInfo.InvariantCulture ) );
                stringBuilder.Append( ';' );
                stringBuilder.Append( item.Elastometer2.ToString( CultureInfo.InvariantCulture ) );
                stringBuilder.Append( "\r\n" ); // CRLF
            }
            return stringBuilder.ToString();
        }

        /// <summary>
        /// Performs no timestamping and no filtering beyond the per-record check in the private
        /// overload.
        /// </summary>
        public static string ToCsvString( Stream fileStream )
        {
            var data = ParseFile( fileStream );
            return ToCsvString( data );
        }

        private static bool TryParseFileNameWithoutExtension( string fileNameWithoutExtension, out DateTime dateTime )
        {
            // AssumeUniversal together with AdjustToUniversal yields a DateTime of kind Utc with
            // the digits unchanged.
            return DateTime.TryParseExact( fileNameWithoutExtension, "yyyy-MM-dd HH_mm_ss", CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out dateTime );
        }

        private static IEnumerable<KeyValuePair<DateTime, InclinometerElastometerData>> GenerateTimestamps( string fileName, InclinometerElastometerData[] data )
        {
            // 1,000,000 ticks of 100 ns each make 0.1 s between consecutive records.
            var intervalBetweenLines = TimeSpan.FromTicks( 1000000L );

            DateTime timestamp;
            if( !TryParseFileNameWithoutExtension( Path.GetFileNameWithoutExtension( fileName ), out timestamp ) )
                throw new FormatException( "Could not parse file name! (" + fileName + ")" );

            if( data == null )
                yield break;

            for( int i = 0; i < data.Length; ++i )
            {
                yield return new KeyValuePair<DateTime, InclinometerElastometerData>( timestamp, data[i] );
                timestamp += intervalBetweenLines;
            }
        }

        private static bool ReadByte( ref byte field, ref ParseFileContext context )
        {
            // Stream.ReadByte returns -1 at the end of the stream; any other value fits in a byte.
            int byte0 = context.stream.ReadByte();
            if( byte0 == -1 )
                return false;
            field = (byte) byte0;
            return true;
        }
    }
}
