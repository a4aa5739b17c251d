/*
 * Decodes the header at the start of a .PAK byte array into major and minor versions, plus
 * Heatshrink window and lookahead bits for major versions 0 and 1 only. ReadFrom throws
 * FormatException for short input, a missing FPAK signature or a major version above
 * CurrentMajorVersion. Size then gives the number of bytes the header took, and UsesFastLZ reports
 * whether the major version is 3 or later.
 */
using System;

namespace Zennorio.DDAR.PakFormat
{
    public readonly struct PakHeader
    {
        public const int CurrentMajorVersion = 5;
        public readonly uint MajorVersion;
        public readonly uint MinorVersion;
        public Nullable<HeatshrinkParameters> Heatshrink { get; }

        public readonly struct HeatshrinkParameters
        {
            public readonly byte WindowBits;
            public readonly byte LookaheadBits;
            internal HeatshrinkParameters(byte windowBits, byte lookaheadBits)
            {
                WindowBits = windowBits;
                LookaheadBits = lookaheadBits;
            }

            public override string ToString()
            {
                return string.Format("{0}, {1}", WindowBits, LookaheadBits);
            }
        }

        public PakHeader(uint majorVersion, uint minorVersion, HeatshrinkParameters? heatshrink)
        {
            MajorVersion = majorVersion;
            MinorVersion = minorVersion;
            Heatshrink = heatshrink;
        }

        public override string ToString()
        {
            string compression = Heatshrink == null ? string.Empty : string.Format(" (Heatshrink: {0})", Heatshrink.Value);
            return string.Format("FPAK v{0}.{1}", MajorVersion, MinorVersion) + compression;
        }

        public static PakHeader ReadFrom(byte[] bytes)
        {
            // A null array counts as length 0, so it raises the same FormatException as a
            // too-short array rather than a null reference error.
            int length = bytes?.Length ?? 0;
            if (length < 12)
            {
                throw new FormatException(".PAK file content is too short!");
            }

            if (bytes![0] != 'F' || bytes[1] != 'P' || bytes[2] != 'A' || bytes[3] != 'K')
            {
                throw new FormatException("Invalid .PAK header! (FPAK not found)");
            }

            // Both versions are read by BitConverter in the machine's byte order, at offsets 4 and
            // 8, right after the four signature bytes.
            uint majorVersion = BitConverter.ToUInt32(bytes, 4);
            uint minorVersion = BitConverter.ToUInt32(bytes, 8);

            if (majorVersion > CurrentMajorVersion)
            {
                throw new FormatException(string.Format("Unknown .PAK header version! (current major: {0}; file: v{1}.{2})", CurrentMajorVersion, majorVersion, minorVersion));
            }

            Nullable<HeatshrinkParameters> heatshrink = null;
            // Major versions 0 and 1 carry two more bytes, at offsets 12 and 13; from version 2 on
            // the header stays 12 bytes and Heatshrink is null.
            if (0 <= majorVersion && majorVersion < 2)
            {
                if (length < 14)
                {
                    throw new FormatException(".PAK file content is too short!");
                }

                byte windowBits = bytes[12];
                byte lookaheadBits = bytes[13];
                heatshrink = new HeatshrinkParameters(windowBits, lookaheadBits);
            }

            return new PakHeader(majorVersion, minorVersion, heatshrink);
        }

        internal int Size
        {
            get
            {
                // Derived from whether Heatshrink was read, so it matches the bytes ReadFrom
                // consumed: 14 for major versions 0 and 1, 12 otherwise.
                return Heatshrink != null ? 14 : 12;
            }
        }

        internal bool UsesFastLZ
        {
            get
            {
                // Under these rules, major version 2 has neither Heatshrink parameters nor FastLZ.
                return MajorVersion >= 3;
            }
        }
    }
}
