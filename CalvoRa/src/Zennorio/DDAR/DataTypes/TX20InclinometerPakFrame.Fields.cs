using System;

namespace Zennorio.DDAR.DataTypes
{
    /// <summary>
    /// Frame layout: [0..1] frame header F0 02, [2] TX20 header AA, [3] wind direction (4-bit
    /// code), [4] raw wind speed, [5] TX20 checksum, [6..7] little-endian CRC over bytes 0 to 5.
    /// </summary>
    public unsafe partial struct TX20InclinometerPakFrame
    {
        private byte FrameHeader2 => rawBytes[1];

        private byte TX20Header => rawBytes[2];

        public byte WindDirectionRaw => rawBytes[3];

        public byte WindSpeedKmhRaw => rawBytes[4];

        public byte TX20ChecksumRaw => rawBytes[5];

        public ushort ExpectedCrc => (ushort)(rawBytes[6] | (rawBytes[7] << 8));
    }
}
