/*
 * Decodes one packed binary-coded-decimal byte into a two-digit integer, and rejects bytes whose
 * nibbles are not decimal digits.
 */
using System;

namespace Zennorio.DDAR.DataTypes
{
    internal static class BCD
    {
        public static bool TryConvertToDecimal(byte value, out int result)
        {
            int lowerNibble = value & Convert.ToInt32("00001111", 2);
            int higherNibble = (value >> 4);

            if (higherNibble > 9 || lowerNibble > 9)
            {
                result = 0;
                return false;
            }

            // Example: 0x47 gives 4*10+7 = 47.
            result = (10 * higherNibble) + lowerNibble;
            return true;

        }
    }
}
