/*
 * Immutable reading of a length in millimetres and a battery level in millivolts, rejecting
 * negative values on construction.
 */
using System;
using System.Globalization;

namespace Zennorio.Core.SerialPort.Caliper
{
    public struct CaliperMeasurement
    {
        /// <summary>
        /// default(CaliperMeasurement) skips this check and gives 0 and 0.
        /// </summary>
        public CaliperMeasurement( int lengthInMM, int batteryInMV )
        {
            if ( lengthInMM < 0 )
            {
                throw new ArgumentOutOfRangeException( "lengthInMM", lengthInMM, "Length may not be negative!" );
            }

            if ( batteryInMV < 0 )
            {
                throw new ArgumentOutOfRangeException( "batteryInMV", batteryInMV, "Battery may not be negative!" );
            }

            this.LengthInMillimeters = lengthInMM;
            this.BatteryInMillivolts = batteryInMV;
        }

        public int LengthInMillimeters { get; }

        public int BatteryInMillivolts { get; }

        public override string ToString()
        {
            // Invariant culture, so (125, 2980) gives "125 mm, 2980 mV".
            return string.Format( CultureInfo.InvariantCulture, "{0} mm, {1} mV", this.LengthInMillimeters, this.BatteryInMillivolts );
        }
    }
}
