/*
 * Lists the tag strings a .PAK entry may carry and classifies them. Every test uses ordinal,
 * case-sensitive comparison through Comparer, the same comparer MsgpackEntry uses for equality and
 * hashing. IsKnownTag accepts each tag declared here. IsMeasurementTag picks the subset that holds
 * measurements and counts the generic frame tag only when its frame type is 0. IsStringBasedEntry
 * picks INC and NMEA.
 */
using System;
using System.Collections.Generic;

namespace Zennorio.DDAR
{
    public static class PakTag
    {
        public const string LCJ = "LCJ";
        public const string RTCC = "RTCC";
        public const string GPSPOS = "GPSPOS";
        public const string LCJ_MULT = "LCJ_MULT";
        /// <summary>
        /// Accelerometers
        /// </summary>
        public const string ELA = "ELA";
        public const string INC = "INC";
        public const string BAT = "BAT";
        public const string DS2 = "DS2";
        public const string ANT = "ANT";
        public const string EL2 = "EL2";
        public const string FI2 = "FI2";
        public const string NMEA = "NMEA";
        public const string FI3 = "FI3";
        public const string MI = "MI";
        public const string TX20 = "TX20";
        /// <summary>
        /// Group of TX20-s for multiple sources.
        /// </summary>
        public const string TX20MULT = "TX20MULT";
        /// <summary>
        /// Arbitrary data, like a measurement or a report.
        /// </summary>
        public const string GenericFrame = "LDC";
        /// <summary>
        /// Calibration multiplier for the DS2 wind speed.
        /// </summary>
        public const string DS2_MULT = "DS2_MULT";

        /// <summary>
        /// Generic case sensitive comparer for all tags.
        /// </summary>
        public static readonly StringComparer Comparer = StringComparer.Ordinal;

        /// <summary>
        /// Covers all 18 constants above; a new tag must be added here too, or
        /// MsgpackEntry.TryParse rejects entries that carry it.
        /// </summary>
        public static bool IsKnownTag(string tag)
        {
            return Comparer.Equals(tag, LCJ) ||
                Comparer.Equals(tag, RTCC) ||
                Comparer.Equals(tag, GPSPOS) ||
                Comparer.Equals(tag, LCJ_MULT) ||
                Comparer.Equals(tag, ELA) ||
                Comparer.Equals(tag, INC) ||
                Comparer.Equals(tag, BAT) ||
                Comparer.Equals(tag, DS2) ||
                Comparer.Equals(tag, ANT) ||
                Comparer.Equals(tag, EL2) ||
                Comparer.Equals(tag, FI2) ||
                Comparer.Equals(tag, NMEA) ||
                Comparer.Equals(tag, FI3) ||
                Comparer.Equals(tag, MI) ||
                Comparer.Equals(tag, TX20) ||
                Comparer.Equals(tag, TX20MULT) ||
                Comparer.Equals(tag, GenericFrame) ||
                Comparer.Equals(tag, DS2_MULT);
        }

        /// <summary>
        /// A null frame type compares unequal to 0. Example: GenericFrame with type 0 gives true,
        /// while type 1 or null gives false.
        /// </summary>
        public static bool IsMeasurementTag(string tag, ushort? genericFrameType12)
        {
            if (Comparer.Equals(tag, GenericFrame))
            {
                return genericFrameType12 == 0;
            }

            // RTCC, GPSPOS, BAT, NMEA, LCJ_MULT, TX20MULT and DS2_MULT are known tags but are not
            // treated as measurements here.
            return Comparer.Equals(tag, LCJ) ||
                Comparer.Equals(tag, ELA) ||
                Comparer.Equals(tag, INC) ||
                Comparer.Equals(tag, DS2) ||
                Comparer.Equals(tag, ANT) ||
                Comparer.Equals(tag, EL2) ||
                Comparer.Equals(tag, FI2) ||
                Comparer.Equals(tag, FI3) ||
                Comparer.Equals(tag, MI) ||
                Comparer.Equals(tag, TX20);
        }

        public static bool IsStringBasedEntry(string tag)
        {
            // INC counts both as a measurement tag and as a string-based one, so the two tests are
            // independent.
            return Comparer.Equals(tag, INC) || Comparer.Equals(tag, NMEA);
        }
    }
}
