/*
 * Wraps a battery voltage in millivolts read from a two-byte payload, marks it as low at or below
 * a fixed threshold, and formats it with invariant culture.
 */
using System;
using System.Globalization;

namespace Zennorio.DDAR.DataTypes
{
    public readonly struct BatteryVoltage : IDataFrame
    {
        private const int LowBatteryThreshold = 8500;


        public BatteryVoltage(UInt16 voltageInMV)
        {
            VoltageInMV = voltageInMV;
        }

        public static bool TryParse(byte[] bytes, out BatteryVoltage result)
        {
            if ((bytes?.Length ?? 0) != 2)
            {
                result = new BatteryVoltage();
                return false;
            }

            // Uses host byte order, so on little-endian hosts bytes 0x34, 0x21 give 8500 mV, which
            // counts as low.
            var voltageInMV = BitConverter.ToUInt16(bytes, 0);
            result = new BatteryVoltage(voltageInMV);
            return true;
        }

        public bool IsValid => true;
        public UInt16 VoltageInMV { get; }

        public bool IsLowVoltage => VoltageInMV <= LowBatteryThreshold;

        public override string ToString()
        {
            return $"{VoltageInMV.ToString(CultureInfo.InvariantCulture)} mV";
        }
    }
}
