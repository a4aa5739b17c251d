/*
 * Computes a table-driven, MSB-first 16-bit CRC with polynomial 0x1021 and zero start value over a
 * slice of a byte list or array; the 256-entry table is built once by the static initializer.
 */
using System.Collections.Generic;

namespace Zennorio.DDAR.DataTypes
{
    internal static class CRC16
    {
        const ushort polynomial = 0x1021;
        const ushort initialValue = 0x0000;

        internal static ushort ComputeChecksum(List<byte> bytes, int startIndex, int count)
        {
            ushort crc = initialValue;

            for (int i = startIndex; i < startIndex + count; i++)
            {
                // Each step indexes the table with the CRC's top byte XORed with the input byte,
                // then XORs that entry with the CRC shifted left by eight; the cast drops bits
                // past 16.
                crc = (ushort)(table[((crc >> 8) ^ (ushort)(bytes[i])) & 0xFF] ^ (crc << 8));
            }

            return crc;
        }

        internal static ushort ComputeChecksum(byte[] bytes, int startIndex, int count)
        {
            ushort crc = initialValue;

            for (int i = startIndex; i < startIndex + count; i++)
            {
                crc = (ushort)(table[((crc >> 8) ^ (ushort)(bytes[i])) & 0xFF] ^ (crc << 8));
            }

            return crc;
        }

        private static readonly ushort[] table = CreateTable();

        private static ushort[] CreateTable()
        {
            ushort[] table = new ushort[256];

            for (int i = 0; i < table.Length; ++i)
            {
                table[i] = CreateTableEntry(i);
            }

            return table;
        }

        /// <summary>
        /// The entry for index i starts as i in the high byte, then gets eight shift-left rounds,
        /// XORing in the polynomial whenever the top bit was set.
        /// </summary>
        private static ushort CreateTableEntry(int index)
        {
            ushort reg = (ushort)index;
            reg <<= 8;
            ulong mask = 0x8000; // 1000 0000 0000 0000

            for (int j = 0; j < 8; ++j)
            {
                if ((reg & mask) != 0)
                    reg = (ushort)((reg << 1) ^ polynomial);
                else
                    reg <<= 1;
            }

            return reg;
        }
    }
}
