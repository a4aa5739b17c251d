/*
 * Reads a text stream line by line and keeps only RMC sentences. GNRMC lines are first rewritten
 * as GPRMC with a recomputed checksum. Each sentence is parsed by NmeaParser under one static lock
 * shared by all instances, and the latitude and longitude are collected in file order. Any line
 * that throws while being handled is silently dropped, and this parser never adds anything to the
 * returned error collection. GetPosition reduces a parsed array to its last coordinate.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using CalvoRa.Model.Common;
using Zennorio.Core;
using Mechanical3.Core;
using NmeaParser;
using NmeaParser.Nmea;
using NmeaParser.Nmea.Gps;

namespace CalvoRa.Model.Common.FileFormats
{
    public class GpsTxtParser : IndependentFileParserBase<GpsCoordinate>
    {
        // NmeaParser is not assumed to be thread-safe, so messages are parsed under a lock.
        private static readonly object GpsLibrarySyncLock = new object();

        public static string FormatName => "Sylvatec Inclinometer GPS";

        /// <summary>
        /// Calculates a single coordinate to represent the entire file for easy plotting by
        /// choosing the last sample, if any.
        /// </summary>
        public static GpsCoordinate? GetPosition( GpsCoordinate[] array )
        {
            if( array.NullOrEmpty() )
                return null;

            // With three samples this returns array[2], the latest position in file order.
            return array[array.Length - 1];
        }

        public override string FileFormatName => FormatName;

        /// <summary>
        /// Because this is false, the base ParseDirectory replaces any caller-supplied offset with
        /// zero before calling ParseFile.
        /// </summary>
        public override bool FormatUsesLocalTime => false;

        public override string FileDialogFilter => null;

        public override bool IsCompatibleFileName( string fileName )
        {
            if( string.IsNullOrEmpty( fileName ) )
                return false;

            // Only the extension is checked, case-insensitively, so both "track.txt" and
            // "TRACK.TXT" qualify whatever their content.
            return string.Equals( Path.GetExtension( fileName ), ".txt", StringComparison.OrdinalIgnoreCase );
        }

        public override GpsCoordinate[] ParseFile( string fileName, Stream fileStream, TimeSpan utcOffset, out ParsingErrorCollection parsingErrors )
        {
            if( string.IsNullOrEmpty( fileName ) )
                throw NamedArgumentException.Store( "fileName", fileName );

            if( fileStream.NullReference() )
                throw new ArgumentNullException( "fileStream" ).StoreFileLine();

            parsingErrors = new ParsingErrorCollection();

            using( var reader = new StreamReader( fileStream ) )
            {
                int currentLineNumber = 1;
                string currentLine = null;
                var coordinatesList = new List<GpsCoordinate>();

                while( true )
                {
                    // ReadLine returns null at the end of the stream; the null test inside the try
                    // block then ends the loop.
                    currentLine = reader.ReadLine();
                    ++currentLineNumber;

                    try
                    {
                        if( currentLine.NullReference() )
                            break;

                        // https://forum.sparkfun.com/viewtopic.php?f=18&t=34766
                        // LC86G sends both GPRMC and GNRMC, and NmeaParser only checks for GPRMC. So we convert the GNRMC messages into GPRMC.
                        if( currentLine.IndexOf( "$GNRMC,", StringComparison.OrdinalIgnoreCase ) != -1 )
                            currentLine = ConvertGNRMCToGPRMC( currentLine );

                        // Lines without an RMC sentence, including all other NMEA sentence types,
                        // contribute nothing.
                        if( currentLine.IndexOf( "$GPRMC,", StringComparison.OrdinalIgnoreCase ) == -1 )
                            continue;

                        Gprmc message;
                        lock( GpsLibrarySyncLock )
                            message = (Gprmc) NmeaMessage.Parse( currentLine.Trim() );

                        // If Parse returns a type other than Gprmc, the cast throws and the empty
                        // catch drops the line, the same as for malformed or bad-checksum input.
                        coordinatesList.Add( new GpsCoordinate( message.Latitude, message.Longitude ) );
                    }
                    catch
                    {
                    }
                }

                return coordinatesList.ToArray();
            }
        }

        // https://forum.sparkfun.com/viewtopic.php?f=18&t=34766

        //MESSAGE-MANIPULATION
        private string ConvertGNRMCToGPRMC( string message )
        {
            //TRANSFORM $GNRMC to $GPRMC
            message = message.Replace( "$GNRMC,", "$GPRMC," );

            //CLEAR CRC
            int idxEndMsg = message.IndexOf( '*' );
            // Everything from the first '*' onwards, which is the old checksum, is removed; a line
            // without '*' is used whole.
            if( idxEndMsg >= 0 )
                message = message.Substring( 0, message.IndexOf( '*' ) );

            //CALC NEW CRC
            int new_crc = 0;
            // The NMEA checksum is the XOR of every character after the leading '$', so the loop
            // starts at index 1.
            for( int i = 1; i < message.Length; i++ )
            {
                // Convert.ToByte throws OverflowException for a character above 255; the caller's
                // catch then discards the line.
                new_crc ^= Convert.ToByte( message[i] );
            }

            //ADD NEW CHECKSUM TO OUR MESSAGE
            message = message + "*" + new_crc.ToString( "X2", CultureInfo.InvariantCulture );

            // The checksum is appended as two uppercase hex digits, so an XOR result of 10 becomes
            // "*0A".
            return message;
        }
    }
}
