/*
 * Parses caliper readings received as text lines into CaliperMeasurement values and raises them
 * through the base class's DataReceived events. The constructor compiles one shared regex through
 * the injected compiler, and OnLineRead applies it to each line.
 */
using System;
using System.Globalization;
using System.Text.RegularExpressions;
using System.Threading;

namespace Zennorio.Core.SerialPort.Caliper
{
    public class BluetoothCaliperParser : TextParserBase<CaliperMeasurement>
    {
        /// <summary>
        /// Both numbers may carry a leading plus but never a minus, so the parser never passes a
        /// negative value to CaliperMeasurement's constructor.
        /// </summary>
        private const string RegexPattern = @"\s*DATA\s*=\s*(\+?\d+)\s*mm\s*,\s*BAT\s*=\s*(\+?\d+)\s*mV\s*";
        private static Regex regex;

        public BluetoothCaliperParser( IUIThreadHandler uiHandler, IRegexCompiler regexCompiler ) : base( uiHandler )
        {
            if ( regexCompiler == null )
            {
                throw new ArgumentNullException( "regexCompiler" );
            }

            if ( regex == null )
            {
                // CompareExchange stores a compiled regex only if the field is still null, so
                // constructors racing here may each compile one, but all instances end up sharing
                // whichever was stored first.
                Interlocked.CompareExchange( ref regex, regexCompiler.Compile( RegexPattern, RegexOptions.IgnoreCase ), null );
            }
        }

        public override SerialPortParameters DefaultParameters
        {
            get
            {
                // Same as the base default except for the CRLF line terminator.
                return new SerialPortParameters( 9600, Parity.None, 8, StopBits.One, LineTerminator.CRLF, 500, "COM1" );
            }
        }

        public override ParseResult OnLineRead( string line )
        {
            // Blank or whitespace-only lines give Inconclusive, not Error.
            if ( string.IsNullOrWhiteSpace( line ) )
            {
                return ParseResult.Inconclusive;
            }

            // Match is not anchored, so a matching fragment inside a longer line still succeeds.
            Match match = regex.Match( line );
            int lengthInMM, batteryInMV;
            // "DATA=+125mm, BAT=+2980mV" yields (125, 2980) and Success; a digit run too large for
            // int fails TryParse and yields Error.
            if ( match.Success &&
                int.TryParse( match.Groups[ 1 ].Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out lengthInMM ) &&
                int.TryParse( match.Groups[ 2 ].Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out batteryInMV ) )
            {
                this.RaiseDataReceived( new CaliperMeasurement( lengthInMM, batteryInMV ) );
                return ParseResult.Success;
            }

            return ParseResult.Error;
        }
    }
}
