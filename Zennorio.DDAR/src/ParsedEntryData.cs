/*
 * Holds one decoded log entry as a compact tagged union: a one-byte kind, a UTC timestamp in
 * ticks, and a payload area where every frame type and calibration constant overlaps at the same
 * offset. TryParse picks the decoder from the entry's tag and passes the caller-supplied
 * calibration constants to the decoders that take them. An unknown tag or failed decode leaves a
 * None entry and returns false. IsValid, WithTimestamp and ToString all switch on Kind and read
 * only the payload field that Kind names, since the other overlapping fields reinterpret the same
 * bytes.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.InteropServices;

namespace Zennorio.DDAR.DataTypes
{
    /// <summary>
    /// Backed by a byte, so it fills exactly offset 0 in ParsedEntryData ahead of the timestamp at
    /// offset 1.
    /// </summary>
    public enum ParsedDataKind : byte
    {
        /// <summary>
        /// Kind of a default value and of any entry whose tag was unknown or whose decoding failed.
        /// </summary>
        None = 0,
        LCJ = 1,
        RTCC = 2,
        GPSPOS = 3,
        LCJ_MULT = 4,
        ELA = 5,
        INC = 6,
        BAT = 7,
        DS2 = 8,
        ANT = 9,
        EL2 = 10,
        FI2 = 11,
        NMEA = 12,
        FI3 = 13,
        MI = 14,
        TX20 = 15,
        TX20MULT = 16,
        /// <summary>
        /// Produced from the "LDC" tag rather than a tag of the same name.
        /// </summary>
        GenericFrame = 17,
        DS2_MULT = 18,
    }

    

    /// <summary>
    /// Explicit layout overlays all payload fields, so only the field matching Kind carries
    /// meaningful data; reading another field returns the same bytes interpreted as a different
    /// type.
    /// </summary>
    [StructLayout(LayoutKind.Explicit)]
    public readonly struct ParsedEntryData : IDataFrame
    {


        /// <summary>
        /// The payload starts after the one-byte Kind at offset 0 and the eight-byte tick count at
        /// offsets 1 to 8.
        /// </summary>
        private const int DataStartOffset = 9;

        /// <summary>
        /// Read first by every switch below; it decides which payload field is meaningful.
        /// </summary>
        [FieldOffset(0)]
        public readonly ParsedDataKind Kind;

        [FieldOffset(DataStartOffset + 0)]
        public readonly LcjSentence LCJ;

        [FieldOffset(DataStartOffset + 0)]
        public readonly RtccDateTime RTCC;

        [FieldOffset(DataStartOffset + 0)]
        public readonly GpsPos GPSPOS;

        /// <summary>
        /// LCJ_MULT, TX20MULT and DS2_MULT share the same four bytes, and the calibration
        /// constructor writes only the one named by the kind.
        /// </summary>
        [FieldOffset(DataStartOffset + 0)]
        public readonly float LCJ_MULT;

        [FieldOffset(DataStartOffset + 0)]
        public readonly ElastometerFrame ELA;

        [FieldOffset(DataStartOffset + 0)]
        public readonly InclinometerString INC;

        [FieldOffset(DataStartOffset + 0)]
        public readonly BatteryVoltage BAT;

        [FieldOffset(DataStartOffset + 0)]
        public readonly DS2Frame DS2;

        [FieldOffset(DataStartOffset + 0)]
        public readonly AntcFrame ANT;

#pragma warning disable IDE1006 // Naming Styles
        [FieldOffset(DataStartOffset + 0)]
        public readonly Elastometer2Frame EL2;

        [FieldOffset(DataStartOffset + 0)]
        public readonly ZennorioInclinometerBeta2Frame FI2;
#pragma warning restore IDE1006 // Naming Styles

        [FieldOffset(DataStartOffset + 0)]
        public readonly NmeaMessage NMEA;

#pragma warning disable IDE1006 // Naming Styles
        [FieldOffset(DataStartOffset + 0)]
        public readonly ZennorioInclinometer3Frame FI3;
#pragma warning restore IDE1006 // Naming Styles

        [FieldOffset(DataStartOffset + 0)]
        public readonly MurataInclinometerFrame MI;

        [FieldOffset(DataStartOffset + 0)]
        public readonly TX20InclinometerPakFrame TX20;

        [FieldOffset(DataStartOffset + 0)]
        public readonly float TX20MULT;

        [FieldOffset(DataStartOffset + 0)]
        public readonly GenericFrame GenericFrame;

        [FieldOffset(DataStartOffset + 0)]
        public readonly float DS2_MULT;

        /// <summary>
        /// Always UTC ticks; Timestamp rebuilds a DateTime of kind Utc from them.
        /// </summary>
        [FieldOffset(1)]
        private readonly long utcTimestampTicks;

        /// <summary>
        /// The this() call zeroes the whole struct first, so unused payload bytes are zero and a
        /// None entry carries no payload. Local times are converted to UTC, while an Unspecified
        /// timestamp throws, so every caller must pass Utc or Local.
        /// </summary>
        private ParsedEntryData(DateTime timestamp, ParsedDataKind kind)
            : this()
        {
            if(timestamp.Kind == DateTimeKind.Unspecified)
                throw new ArgumentException("DateTimeKind.Unspecified is not supported!");

            Kind = kind;
            utcTimestampTicks = timestamp.ToUniversalTime().Ticks;
        }

        public ParsedEntryData(DateTime timestamp, in LcjSentence lcj) : this(timestamp, ParsedDataKind.LCJ)
            => this.LCJ = lcj;

        /// <summary>
        /// The clock reading's own time wins when it is valid; expectedTimestamp is used only when
        /// the reading is invalid.
        /// </summary>
        public ParsedEntryData(DateTime expectedTimestamp, in RtccDateTime rtcc)
            : this(rtcc.IsValid ? rtcc.DateTime : expectedTimestamp, ParsedDataKind.RTCC)
            => this.RTCC = rtcc;

        public ParsedEntryData(DateTime timestamp, in GpsPos gps) : this(timestamp, ParsedDataKind.GPSPOS)
            => this.GPSPOS = gps;

        /// <summary>
        /// One float slot serves the three calibration kinds; any other kind throws, so this
        /// constructor cannot build, for example, a DS2 entry.
        /// </summary>
        public ParsedEntryData(DateTime timestamp, float mult, ParsedDataKind kind) : this(timestamp, kind)
        {
            if (kind == ParsedDataKind.LCJ_MULT)
                this.LCJ_MULT = mult;
            else if (kind == ParsedDataKind.TX20MULT)
                this.TX20MULT = mult;
            else if (kind == ParsedDataKind.DS2_MULT)
                this.DS2_MULT = mult;
            else
                throw new ArgumentException($"Invalid calibration constant kind: {kind}!");
        }

        public ParsedEntryData(DateTime timestamp, in ElastometerFrame ela) : this(timestamp, ParsedDataKind.ELA)
            => this.ELA = ela;

        public ParsedEntryData(DateTime timestamp, in InclinometerString inc) : this(timestamp, ParsedDataKind.INC)
            => this.INC = inc;

        public ParsedEntryData(DateTime timestamp, in BatteryVoltage bat) : this(timestamp, ParsedDataKind.BAT)
            => this.BAT = bat;

        public ParsedEntryData(DateTime timestamp, in DS2Frame ds2) : this(timestamp, ParsedDataKind.DS2)
            => this.DS2 = ds2;

        public ParsedEntryData(DateTime timestamp, in AntcFrame ant) : this(timestamp, ParsedDataKind.ANT)
            => this.ANT = ant;

        public ParsedEntryData(DateTime timestamp, in Elastometer2Frame el2) : this(timestamp, ParsedDataKind.EL2)
            => this.EL2 = el2;

        public ParsedEntryData(DateTime timestamp, in ZennorioInclinometerBeta2Frame fi2)
            : this(timestamp, ParsedDataKind.FI2)
            => this.FI2 = fi2;

        public ParsedEntryData(DateTime timestamp, in NmeaMessage nmea) : this(timestamp, ParsedDataKind.NMEA)
            => this.NMEA = nmea;

        public ParsedEntryData(DateTime timestamp, in ZennorioInclinometer3Frame fi3)
            : this(timestamp, ParsedDataKind.FI3)
            => this.FI3 = fi3;

        public ParsedEntryData(DateTime timestamp, in MurataInclinometerFrame mi)
            : this(timestamp, ParsedDataKind.MI)
            => this.MI = mi;

        public ParsedEntryData(DateTime timestamp, in TX20InclinometerPakFrame tx20)
            : this(timestamp, ParsedDataKind.TX20)
            => this.TX20 = tx20;

        public ParsedEntryData(DateTime timestamp, in GenericFrame genericFrame)
            : this(timestamp, ParsedDataKind.GenericFrame)
            => GenericFrame = genericFrame;



        /// <summary>
        /// An unknown tag and a failed decoder both return false with a None entry that still
        /// carries the timestamp, so an Unspecified timestamp throws even for an unknown tag. Tags
        /// are compared with PakTag.Comparer in a fixed order, and the first match decides.
        /// </summary>
        public static bool TryParse(DateTime timestamp, string tag, byte[] entryData,
                                    float lcjMult, float tx20Mult, float ds2Mult,
                                    out ParsedEntryData parsedData)
        {
            parsedData = new ParsedEntryData(timestamp, ParsedDataKind.None);

            // Each branch replaces parsedData only when its decoder succeeds, so a failed decode
            // keeps the None entry.
            if (PakTag.Comparer.Equals(tag, "INC"))
            {
                if (InclinometerString.TryParse(entryData, out var inc))
                    parsedData = new ParsedEntryData(timestamp, in inc);
            }
            else if (PakTag.Comparer.Equals(tag, "ELA"))
            {
                if (ElastometerFrame.TryParse(entryData, out var ela))
                    parsedData = new ParsedEntryData(timestamp, in ela);
            }
            else if (PakTag.Comparer.Equals(tag, "RTCC"))
            {
                if (RtccDateTime.TryParse(entryData, out var rtcc))
                    parsedData = new ParsedEntryData(timestamp, in rtcc);
            }
            else if (PakTag.Comparer.Equals(tag, "LCJ"))
            {
                // Only the LCJ, DS2 and TX20 decoders receive a multiplier, and the caller
                // supplies it; calibration entries decoded here do not change those values for
                // later calls.
                if (LcjSentence.TryParse(entryData, lcjMult, out var lcj))
                    parsedData = new ParsedEntryData(timestamp, in lcj);
            }
            else if (PakTag.Comparer.Equals(tag, "GPSPOS"))
            {
                if (GpsPos.TryParse(entryData, out var gpsPos))
                    parsedData = new ParsedEntryData(timestamp, in gpsPos);
            }
            else if (PakTag.Comparer.Equals(tag, "LCJ_MULT"))
            {
                // The out target is the by-value parameter, so the caller's lcjMult is not
                // changed; the parsed constant lives only in the returned entry. The TX20MULT and
                // DS2_MULT branches behave the same way.
                if (LcjSentence.TryParseCalibrationConstant(entryData, out lcjMult))
                    parsedData = new ParsedEntryData(timestamp, lcjMult, ParsedDataKind.LCJ_MULT);
            }
            else if (PakTag.Comparer.Equals(tag, "BAT"))
            {
                if (BatteryVoltage.TryParse(entryData, out var bat))
                    parsedData = new ParsedEntryData(timestamp, in bat);
            }
            else if (PakTag.Comparer.Equals(tag, "DS2"))
            {
                if (DS2Frame.TryParse(entryData, ds2Mult, out var ds2))
                    parsedData = new ParsedEntryData(timestamp, in ds2);
            }
            else if (PakTag.Comparer.Equals(tag, "ANT"))
            {
                if(AntcFrame.TryParse(entryData, out var ant))
                    parsedData = new ParsedEntryData(timestamp, in ant);
            }
            else if (PakTag.Comparer.Equals(tag, "EL2"))
            {
                if (Elastometer2Frame.TryParse(entryData, out var el2))
                    parsedData = new ParsedEntryData(timestamp, in el2);
            }
            else if (PakTag.Comparer.Equals(tag, "FI2"))
            {
                if (ZennorioInclinometerBeta2Frame.TryParse(entryData, out var fi2))
                    parsedData = new ParsedEntryData(timestamp, in fi2);
            }
            else if (PakTag.Comparer.Equals(tag, "NMEA"))
            {
                if (NmeaMessage.TryParse(entryData, out var nmea))
                    parsedData = new ParsedEntryData(timestamp, in nmea);
            }
            else if (PakTag.Comparer.Equals(tag, "FI3"))
            {
                if (ZennorioInclinometer3Frame.TryParse(entryData, out var fi3))
                    parsedData = new ParsedEntryData(timestamp, in fi3);
            }
            else if (PakTag.Comparer.Equals(tag, "MI"))
            {
                if (MurataInclinometerFrame.TryParse(entryData, out var mi))
                    parsedData = new ParsedEntryData(timestamp, in mi);
            }
            else if (PakTag.Comparer.Equals(tag, "TX20"))
            {
                if (TX20InclinometerPakFrame.TryParse(entryData, tx20Mult, out var tx20))
                    parsedData = new ParsedEntryData(timestamp, in tx20);
            }
            else if (PakTag.Comparer.Equals(tag, "TX20MULT"))
            {
                if (TX20InclinometerPakFrame.TryParseCalibrationConstant(entryData, out tx20Mult))
                    parsedData = new ParsedEntryData(timestamp, tx20Mult, ParsedDataKind.TX20MULT);
            }
            else if (PakTag.Comparer.Equals(tag, "LDC"))
            {
                if(GenericFrame.TryParseFrame(entryData, out var genericFrame))
                    parsedData = new ParsedEntryData(timestamp, in genericFrame);
            }
            else if (PakTag.Comparer.Equals(tag, "DS2_MULT"))
            {
                if (DS2Frame.TryParseCalibrationConstant(entryData, out ds2Mult))
                    parsedData = new ParsedEntryData(timestamp, ds2Mult, ParsedDataKind.DS2_MULT);
            }
            // True only when some decoder succeeded and replaced the None entry.
            return parsedData.Kind != ParsedDataKind.None;

        }

        /// <summary>
        /// Because the ticks are stored as UTC, a Local timestamp given to a constructor comes back
        /// as the equivalent UTC time with Kind Utc.
        /// </summary>
        public DateTime Timestamp => new DateTime(utcTimestampTicks, DateTimeKind.Utc);

        /// <summary>
        /// None is never valid. The calibration kinds are judged by the owning type's range check
        /// on the stored constant, so a DS2_MULT of 1.5 is invalid. A Kind outside the enum throws.
        /// </summary>
        public bool IsValid
        {
            get
            {
                switch(Kind)
                {
                    case ParsedDataKind.None: return false;
                    case ParsedDataKind.LCJ: return LCJ.IsValid;
                    case ParsedDataKind.RTCC: return RTCC.IsValid;
                    case ParsedDataKind.GPSPOS: return GPSPOS.IsValid;
                    case ParsedDataKind.LCJ_MULT: return LcjSentence.IsValidCalibrationConstant(LCJ_MULT);
                    case ParsedDataKind.ELA: return ELA.IsValid;
                    case ParsedDataKind.INC: return INC.IsValid;
                    case ParsedDataKind.BAT: return BAT.IsValid;
                    case ParsedDataKind.DS2: return DS2.IsValid;
                    case ParsedDataKind.ANT: return ANT.IsValid;
                    case ParsedDataKind.EL2: return EL2.IsValid;
                    case ParsedDataKind.FI2: return FI2.IsValid;
                    case ParsedDataKind.NMEA: return NMEA.IsValid;
                    case ParsedDataKind.FI3: return FI3.IsValid;
                    case ParsedDataKind.MI: return MI.IsValid;
                    case ParsedDataKind.TX20: return TX20.IsValid;
                    case ParsedDataKind.TX20MULT: return TX20InclinometerPakFrame.IsValidCalibrationConstant(TX20MULT);
                    case ParsedDataKind.GenericFrame: return GenericFrame.HasValidPayload;
                    case ParsedDataKind.DS2_MULT: return DS2Frame.IsValidCalibrationConstant(DS2_MULT);

                    default:
                        throw new NotImplementedException($"Unknown data kind: {Kind}!");
                }
            }

        }

        /// <summary>
        /// Rebuilds the entry through the matching constructor, so the new timestamp gets the same
        /// UTC conversion and Unspecified check. For RTCC the constructor keeps the clock's own
        /// time when the reading is valid, so newTimestamp takes effect only for an invalid
        /// reading.
        /// </summary>
        public ParsedEntryData WithTimestamp(DateTime newTimestamp)
        {
            switch(Kind)
            {
                case ParsedDataKind.None: return new ParsedEntryData(newTimestamp, Kind);
                case ParsedDataKind.LCJ: return new ParsedEntryData(newTimestamp, in LCJ);
                case ParsedDataKind.RTCC: return new ParsedEntryData(newTimestamp, RTCC);
                case ParsedDataKind.GPSPOS: return new ParsedEntryData(newTimestamp, GPSPOS);
                case ParsedDataKind.LCJ_MULT: return new ParsedEntryData(newTimestamp, LCJ_MULT, ParsedDataKind.LCJ_MULT);
                case ParsedDataKind.ELA: return new ParsedEntryData(newTimestamp, ELA);
                case ParsedDataKind.INC: return new ParsedEntryData(newTimestamp, INC);
                case ParsedDataKind.BAT: return new ParsedEntryData(newTimestamp, BAT);
                case ParsedDataKind.DS2: return new ParsedEntryData(newTimestamp, DS2);
                case ParsedDataKind.ANT: return new ParsedEntryData(newTimestamp, ANT);
                case ParsedDataKind.EL2: return new ParsedEntryData(newTimestamp, EL2);
                case ParsedDataKind.FI2: return new ParsedEntryData(newTimestamp, FI2);
                case ParsedDataKind.NMEA: return new ParsedEntryData(newTimestamp, NMEA);
                case ParsedDataKind.FI3: return new ParsedEntryData(newTimestamp, FI3);
                case ParsedDataKind.MI: return new ParsedEntryData(newTimestamp, MI);
                case ParsedDataKind.TX20: return new ParsedEntryData(newTimestamp, TX20);
                case ParsedDataKind.TX20MULT: return new ParsedEntryData(newTimestamp, TX20MULT, ParsedDataKind.TX20MULT);
                case ParsedDataKind.GenericFrame: return new ParsedEntryData(newTimestamp, in GenericFrame);
                case ParsedDataKind.DS2_MULT: return new ParsedEntryData(newTimestamp, DS2_MULT, ParsedDataKind.DS2_MULT);

                default:
                    throw new NotImplementedException($"Unknown data kind: {Kind}!");
            }

        }

        /// <summary>
        /// Calibration kinds print the constant in invariant G9 format, prefixed with "Invalid
        /// constant: " when it fails its range check; a DS2_MULT of 1.5 prints "Invalid constant:
        /// 1.5".
        /// </summary>
        public override string ToString()
        {
            switch (Kind)
            {
                case ParsedDataKind.None: return "NO DATA";
                case ParsedDataKind.LCJ: return LCJ.ToString();
                case ParsedDataKind.RTCC: return RTCC.ToString();
                case ParsedDataKind.GPSPOS: return GPSPOS.ToString();
                case ParsedDataKind.LCJ_MULT:
                    return (IsValid ? string.Empty : "Invalid constant: ")
                           + LCJ_MULT.ToString("G9", CultureInfo.InvariantCulture);
                case ParsedDataKind.ELA: return ELA.ToString();
                case ParsedDataKind.INC: return INC.ToString();
                case ParsedDataKind.BAT: return BAT.ToString();
                case ParsedDataKind.DS2: return DS2.ToString();
                case ParsedDataKind.ANT: return ANT.ToString();
                case ParsedDataKind.EL2: return EL2.ToString();
                case ParsedDataKind.FI2: return FI2.ToString();
                case ParsedDataKind.NMEA: return NMEA.ToString();
                case ParsedDataKind.FI3: return FI3.ToString();
                case ParsedDataKind.MI: return MI.ToString();
                case ParsedDataKind.TX20: return TX20.ToString();
                case ParsedDataKind.TX20MULT:
                    return (IsValid ? string.Empty : "Invalid constant: ")
                           + TX20MULT.ToString("G9", CultureInfo.InvariantCulture);
                case ParsedDataKind.GenericFrame: return GenericFrame.ToString();
                case ParsedDataKind.DS2_MULT:
                    return (IsValid ? string.Empty : "Invalid constant: ")
                           + DS2_MULT.ToString("G9", CultureInfo.InvariantCulture);
                default:
                    throw new NotImplementedException($"Unknown data kind: {Kind}!");
            }
        }

    }

}
