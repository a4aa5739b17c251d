/*
 * Converts a millisecond tick to a DateTime relative to a reference tick and timestamp; the branch
 * keeps each unsigned subtraction from wrapping.
 */
using System;

namespace Zennorio.DDAR.PakFormat
{
    internal static class PakTimestamp
    {
        public static DateTime Calculate(uint tick, uint rtccTick, DateTime rtccTimestamp)
        {
            if (tick >= rtccTick)
            {
                return rtccTimestamp + TimeSpan.FromMilliseconds(tick - rtccTick);
            }

            return rtccTimestamp - TimeSpan.FromMilliseconds(rtccTick - tick);
        }
    }
}
