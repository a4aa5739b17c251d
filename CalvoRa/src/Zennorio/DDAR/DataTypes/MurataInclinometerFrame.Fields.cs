using System;

namespace Zennorio.DDAR.DataTypes
{
    /// <summary>
    /// Frame layout (little-endian words): [0..1] header, [2..3] raw X acceleration, [4..5] raw Y
    /// acceleration, [6..7] Murata overflows, [8..9] UART overflows, [10..11] RS errors,
    /// [12..13] merged Murata status, [14..15] reserved, [16..17] CRC over bytes 2 to 15.
    /// </summary>
    public unsafe partial struct MurataInclinometerFrame
    {
        private ushort Word(int index) => (ushort)(rawBytes[index] | (rawBytes[index + 1] << 8));

        private byte Header2 => rawBytes[1];

        public short RawAccX => (short)Word(2);
        public short RawAccY => (short)Word(4);

        public ushort NumMurataOverflows => Word(6);
        public ushort NumUartOverflows => Word(8);
        public ushort NumRsErrors => Word(10);

        public ushort RawMergedMurataStatus => Word(12);

        public ushort ExpectedCrc => Word(16);
    }
}
