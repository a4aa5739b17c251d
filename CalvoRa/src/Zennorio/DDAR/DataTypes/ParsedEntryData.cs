/*
 * Wraps one parsed log entry of any supported kind in a single fixed-layout value. Explicit layout
 * places the kind at byte 0, the UTC timestamp ticks at bytes 1–8 and every payload at byte 9. All
 * payload fields therefore overlap, and only the one matching Kind holds meaningful data. TryParse
 * picks a payload parser by tag and wraps the result through a per-kind constructor, which records
 * the kind and normalises the timestamp to UTC. IsValid, WithTimestamp and ToString each switch on
 * Kind to reach the matching payload, so a new kind needs a field, a constructor and a case in all
 * three switches.
 */
using System;
using System.Runtime.InteropServices;
namespace Zennorio.DDAR.DataTypes {
  [StructLayout(LayoutKind.Explicit)]
  public readonly struct ParsedEntryData : IDataFrame {
    /// <summary>
    /// Byte offset shared by every payload field, right after the one-byte Kind and the eight-byte
    /// ticks.
    /// </summary>
    private const int DataStartOffset = 9;
    [FieldOffset(0)]
    public readonly ParsedDataKind Kind;
    /// <summary>
    /// Stored as raw UTC ticks; Timestamp rebuilds a DateTime with kind Utc from them.
    /// </summary>
    [FieldOffset(1)]
    private readonly long utcTimestampTicks;
    // DateTime: offset: 1, end: 9
    [FieldOffset(DataStartOffset)]
    public readonly LcjSentence LCJ;
    [FieldOffset(DataStartOffset)]
    public readonly RtccDateTime RTCC;
    [FieldOffset(DataStartOffset)]
    public readonly GpsPos GPSPOS;
    /// <summary>
    /// LCJ_MULT and TX20MULT occupy the same first four bytes as the frame payloads; their kind is
    /// chosen through the float constructor.
    /// </summary>
    [FieldOffset(DataStartOffset)]
    public readonly float LCJ_MULT;

    [FieldOffset(DataStartOffset)]
    public readonly ElastometerFrame ELA;

    [FieldOffset(DataStartOffset)]
    public readonly InclinometerString INC;

    [FieldOffset(DataStartOffset)]
    public readonly BatteryVoltage BAT;

    [FieldOffset(DataStartOffset)]
    public readonly DS2Frame DS2;

    [FieldOffset(DataStartOffset)]
    public readonly AntcFrame ANT;

    [FieldOffset(DataStartOffset)]
    public readonly Elastometer2Frame EL2;

    [FieldOffset(DataStartOffset)]
    public readonly ZennorioInclinometerBeta2Frame FI2;

    [FieldOffset(DataStartOffset)]
    public readonly NmeaMessage NMEA;

    [FieldOffset(DataStartOffset)]
    public readonly ZennorioInclinometer3Frame FI3;

    [FieldOffset(DataStartOffset)]
    public readonly MurataInclinometerFrame MI;

    [FieldOffset(DataStartOffset)]
    public readonly TX20InclinometerPakFrame TX20;
    [FieldOffset(DataStartOffset)]
    public readonly float TX20MULT;

    [FieldOffset(DataStartOffset)]
    public readonly GenericFrame GenericFrame;

    /// <summary>
    /// Every public constructor chains through this one. Assigning default first zeroes the whole
    /// overlapped region before a payload is stored. Local times are converted to UTC; Unspecified
    /// is rejected because its offset is unknown.
    /// </summary>
    private ParsedEntryData(DateTime timestamp, ParsedDataKind kind) {
      this = default;
      if (timestamp.Kind == DateTimeKind.Unspecified) {
        throw new ArgumentException("DateTimeKind.Unspecified is not supported!");
      }
      Kind = kind;
      utcTimestampTicks = timestamp.ToUniversalTime().Ticks;
    }

    public ParsedEntryData(DateTime timestamp, in LcjSentence lcj) : this(timestamp, ParsedDataKind.LCJ) {
      LCJ = lcj;
    }

    /// <summary>
    /// Uses the date carried in the RTCC entry as the entry's timestamp when that entry is valid,
    /// and falls back to the expected timestamp otherwise.
    /// </summary>
    public ParsedEntryData(DateTime expectedTimestamp, in RtccDateTime rtcc) : this(rtcc.IsValid ? rtcc.DateTime : expectedTimestamp, ParsedDataKind.RTCC) {
      RTCC = rtcc;
    }

    public ParsedEntryData(DateTime timestamp, in GpsPos gps) : this(timestamp, ParsedDataKind.GPSPOS) {
      GPSPOS = gps;
    }

    /// <summary>
    /// Only LCJ_MULT and TX20MULT are accepted; any other kind throws after the base constructor
    /// has run.
    /// </summary>
    public ParsedEntryData(DateTime timestamp, float mult, ParsedDataKind kind) : this(timestamp, kind) {
      if (kind == ParsedDataKind.LCJ_MULT) {
        LCJ_MULT = mult;
      } else if (kind == ParsedDataKind.TX20MULT) {
        TX20MULT = mult;
      } else {
        throw new ArgumentException($"Invalid calibration constant kind: {kind}!");
      }
    }

    public ParsedEntryData(DateTime timestamp, in ElastometerFrame ela) : this(timestamp, ParsedDataKind.ELA) {
      ELA = ela;
    }

    public ParsedEntryData(DateTime timestamp, in InclinometerString inc) : this(timestamp, ParsedDataKind.INC) {
      INC = inc;
    }

    public ParsedEntryData(DateTime timestamp, in BatteryVoltage bat) : this(timestamp, ParsedDataKind.BAT) {
      BAT = bat;
    }

    public ParsedEntryData(DateTime timestamp, in DS2Frame ds2) : this(timestamp, ParsedDataKind.DS2) {
      DS2 = ds2;
    }

    public ParsedEntryData(DateTime timestamp, in AntcFrame ant) : this(timestamp, ParsedDataKind.ANT) {
      ANT = ant;
    }

    public ParsedEntryData(DateTime timestamp, in Elastometer2Frame el2) : this(timestamp, ParsedDataKind.EL2) {
      EL2 = el2;
    }

    public ParsedEntryData(DateTime timestamp, in ZennorioInclinometerBeta2Frame fi2) : this(timestamp, ParsedDataKind.FI2) {
      FI2 = fi2;
    }

    public ParsedEntryData(DateTime timestamp, in NmeaMessage nmea) : this(timestamp, ParsedDataKind.NMEA) {
      NMEA = nmea;
    }

    public ParsedEntryData(DateTime timestamp, in ZennorioInclinometer3Frame fi3) : this(timestamp, ParsedDataKind.FI3) {
      FI3 = fi3;
    }

    public ParsedEntryData(DateTime timestamp, in MurataInclinometerFrame mi) : this(timestamp, ParsedDataKind.MI) {
      MI = mi;
    }

    public ParsedEntryData(DateTime timestamp, in TX20InclinometerPakFrame tx20) : this(timestamp, ParsedDataKind.TX20) {
      TX20 = tx20;
    }

    public ParsedEntryData(DateTime timestamp, in GenericFrame genericFrame) : this(timestamp, ParsedDataKind.GenericFrame) {
      GenericFrame = genericFrame;
    }

    /// <summary>
    /// Starts as an empty None entry and replaces it only when the tag matches and that payload's
    /// parser succeeds. An unknown tag or a failed parse therefore returns false with Kind None.
    /// Tags are compared through PakTag.Comparer. Success here means only that the bytes had the
    /// right shape; checksum and range checks are left to IsValid.
    /// </summary>
    public static bool TryParse(DateTime timestamp, string tag, byte[] entryData, float lcjMult, float tx20Mult, out ParsedEntryData parsedData) {
      parsedData = new ParsedEntryData(timestamp, ParsedDataKind.None);
      if (PakTag.Comparer.Equals(tag, "INC")) {
        if (InclinometerString.TryParse(entryData, out var inc)) {
          parsedData = new ParsedEntryData(timestamp, in inc);
        }
      } else if (PakTag.Comparer.Equals(tag, "ELA")) {
        if (ElastometerFrame.TryParse(entryData, out var ela)) {
          parsedData = new ParsedEntryData(timestamp, in ela);
        }
      } else if (PakTag.Comparer.Equals(tag, "RTCC")) {
        if (RtccDateTime.TryParse(entryData, out var rtcc)) {
          parsedData = new ParsedEntryData(timestamp, rtcc);
        }
      } else if (PakTag.Comparer.Equals(tag, "LCJ")) {
        // The LCJ and TX20 parsers receive the caller's current constants, lcjMult and tx20Mult.
        if (LcjSentence.TryParse(entryData, lcjMult, out var lcj)) {
          parsedData = new ParsedEntryData(timestamp, in lcj);
        }
      } else if (PakTag.Comparer.Equals(tag, "GPSPOS")) {
        if (GpsPos.TryParse(entryData, out var gps)) {
          parsedData = new ParsedEntryData(timestamp, in gps);
        }
      } else if (PakTag.Comparer.Equals(tag, "LCJ_MULT")) {
        // The parsed constant is written into the lcjMult parameter, a local copy here, and leaves
        // the method only through the returned entry.
        if (LcjSentence.TryParseCalibrationConstant(entryData, out lcjMult)) {
          parsedData = new ParsedEntryData(timestamp, lcjMult, ParsedDataKind.LCJ_MULT);
        }
      } else if (PakTag.Comparer.Equals(tag, "BAT")) {
        if (BatteryVoltage.TryParse(entryData, out var bat)) {
          parsedData = new ParsedEntryData(timestamp, in bat);
        }
      } else if (PakTag.Comparer.Equals(tag, "DS2")) {
        if (DS2Frame.TryParse(entryData, out var ds2)) {
          parsedData = new ParsedEntryData(timestamp, ds2);
        }
      } else if (PakTag.Comparer.Equals(tag, "ANT")) {
        if (AntcFrame.TryParse(entryData, out var ant)) {
          parsedData = new ParsedEntryData(timestamp, ant);
        }
      } else if (PakTag.Comparer.Equals(tag, "EL2")) {
        if (Elastometer2Frame.TryParse(entryData, out var el2)) {
          parsedData = new ParsedEntryData(timestamp, el2);
        }
      } else if (PakTag.Comparer.Equals(tag, "FI2")) {
        if (ZennorioInclinometerBeta2Frame.TryParse(entryData, out var fi2)) {
          parsedData = new ParsedEntryData(timestamp, in fi2);
        }
      } else if (PakTag.Comparer.Equals(tag, "NMEA")) {
        if (NmeaMessage.TryParse(entryData, out var nmea)) {
          parsedData = new ParsedEntryData(timestamp, in nmea);
        }
      } else if (PakTag.Comparer.Equals(tag, "FI3")) {
        if (ZennorioInclinometer3Frame.TryParse(entryData, out var fi3)) {
          parsedData = new ParsedEntryData(timestamp, in fi3);
        }
      } else if (PakTag.Comparer.Equals(tag, "MI")) {
        if (MurataInclinometerFrame.TryParse(entryData, out var mi)) {
          parsedData = new ParsedEntryData(timestamp, mi);
        }
      } else if (PakTag.Comparer.Equals(tag, "TX20")) {
        if (TX20InclinometerPakFrame.TryParse(entryData, tx20Mult, out var tx20)) {
          parsedData = new ParsedEntryData(timestamp, tx20);
        }
      } else if (PakTag.Comparer.Equals(tag, "TX20MULT")) {
        if (TX20InclinometerPakFrame.TryParseCalibrationConstant(entryData, out tx20Mult)) {
          parsedData = new ParsedEntryData(timestamp, tx20Mult, ParsedDataKind.TX20MULT);
        }
      } else if (PakTag.Comparer.Equals(tag, "LDC")) {
        // Entries tagged LDC are parsed as a GenericFrame and stored with kind GenericFrame.
        if (GenericFrame.TryParseFrame(entryData, out var genericFrame)) {
          parsedData = new ParsedEntryData(timestamp, genericFrame);
        }
      }
      return parsedData.Kind != ParsedDataKind.None;
    }

    public DateTime Timestamp => new DateTime(utcTimestampTicks, DateTimeKind.Utc);

    /// <summary>
    /// Delegates to the matching payload's own check. The two constants use static validators, and
    /// GenericFrame reports whether its payload is valid. A Kind not listed throws
    /// NotImplementedException rather than returning false.
    /// </summary>
    public bool IsValid {
      get {
        switch (Kind) {
        case ParsedDataKind.None:
          return false;
        case ParsedDataKind.LCJ:
          return LCJ.IsValid;
        case ParsedDataKind.RTCC:
          return RTCC.IsValid;
        case ParsedDataKind.GPSPOS:
          return GPSPOS.IsValid;
        case ParsedDataKind.LCJ_MULT:
          return LcjSentence.IsValidCalibrationConstant(LCJ_MULT);
        case ParsedDataKind.ELA:
          return ELA.IsValid;
        case ParsedDataKind.INC:
          return INC.IsValid;
        case ParsedDataKind.BAT:
          return BAT.IsValid;
        case ParsedDataKind.DS2:
          return DS2.IsValid;
        case ParsedDataKind.ANT:
          return ANT.IsValid;
        case ParsedDataKind.EL2:
          return EL2.IsValid;
        case ParsedDataKind.FI2:
          return FI2.IsValid;
        case ParsedDataKind.NMEA:
          return NMEA.IsValid;
        case ParsedDataKind.FI3:
          return FI3.IsValid;
        case ParsedDataKind.MI:
          return MI.IsValid;
        case ParsedDataKind.TX20:
          return TX20.IsValid;
        case ParsedDataKind.TX20MULT:
          return TX20InclinometerPakFrame.IsValidCalibrationConstant(TX20MULT);
        case ParsedDataKind.GenericFrame:
          return GenericFrame.HasValidPayload;
        default:
          throw new NotImplementedException($"Unknown data kind: {Kind}!");
        }
      }
    }

    /// <summary>
    /// Rebuilds the entry through the same constructor as the original, so the payload is copied
    /// and the new time is normalised to UTC. For RTCC that constructor prefers the frame's own
    /// date, so newTimestamp only takes effect when that frame is invalid.
    /// </summary>
    public ParsedEntryData WithTimestamp(DateTime newTimestamp) {
      switch (Kind) {
      case ParsedDataKind.None:
        // Goes through the private constructor, yielding an empty entry that carries only the new
        // timestamp.
        return new ParsedEntryData(newTimestamp, Kind);
      case ParsedDataKind.LCJ:
        return new ParsedEntryData(newTimestamp, in LCJ);
      case ParsedDataKind.RTCC:
        return new ParsedEntryData(newTimestamp, RTCC);
      case ParsedDataKind.GPSPOS:
        return new ParsedEntryData(newTimestamp, in GPSPOS);
      case ParsedDataKind.LCJ_MULT:
        return new ParsedEntryData(newTimestamp, LCJ_MULT, ParsedDataKind.LCJ_MULT);
      case ParsedDataKind.ELA:
        return new ParsedEntryData(newTimestamp, in ELA);
      case ParsedDataKind.INC:
        return new ParsedEntryData(newTimestamp, in INC);
      case ParsedDataKind.BAT:
        return new ParsedEntryData(newTimestamp, in BAT);
      case ParsedDataKind.DS2:
        return new ParsedEntryData(newTimestamp, in DS2);
      case ParsedDataKind.ANT:
        return new ParsedEntryData(newTimestamp, in ANT);
      case ParsedDataKind.EL2:
        return new ParsedEntryData(newTimestamp, in EL2);
      case ParsedDataKind.FI2:
        return new ParsedEntryData(newTimestamp, in FI2);
      case ParsedDataKind.NMEA:
        return new ParsedEntryData(newTimestamp, in NMEA);
      case ParsedDataKind.FI3:
        return new ParsedEntryData(newTimestamp, in FI3);
      case ParsedDataKind.MI:
        return new ParsedEntryData(newTimestamp, in MI);
      case ParsedDataKind.TX20:
        return new ParsedEntryData(newTimestamp, in TX20);
      case ParsedDataKind.TX20MULT:
        return new ParsedEntryData(newTimestamp, TX20MULT, ParsedDataKind.TX20MULT);
      case ParsedDataKind.GenericFrame:
        return new ParsedEntryData(newTimestamp, GenericFrame);
      default:
        throw new NotImplementedException($"Unknown data kind: {Kind}!");
      }
    }

    /// <summary>
    /// Shows each payload's own text, and None prints NO DATA. Constants are printed round-trip in
    /// invariant culture, prefixed with "Invalid constant: " when their validator rejects them.
    /// </summary>
    public override string ToString() {
      switch (Kind) {
      case ParsedDataKind.None:
        return "NO DATA";
      case ParsedDataKind.LCJ:
        return LCJ.ToString();
      case ParsedDataKind.RTCC:
        return RTCC.ToString();
      case ParsedDataKind.GPSPOS:
        return GPSPOS.ToString();
      case ParsedDataKind.LCJ_MULT:
        return (IsValid ? string.Empty : "Invalid constant: ") + LCJ_MULT.ToString("R", System.Globalization.CultureInfo.InvariantCulture);
      case ParsedDataKind.ELA:
        return ELA.ToString();
      case ParsedDataKind.INC:
        return INC.ToString();
      case ParsedDataKind.BAT:
        return BAT.ToString();
      case ParsedDataKind.DS2:
        return DS2.ToString();
      case ParsedDataKind.ANT:
        return ANT.ToString();
      case ParsedDataKind.EL2:
        return EL2.ToString();
      case ParsedDataKind.FI2:
        return FI2.ToString();
      case ParsedDataKind.NMEA:
        return NMEA.ToString();
      case ParsedDataKind.FI3:
        return FI3.ToString();
      case ParsedDataKind.MI:
        return MI.ToString();
      case ParsedDataKind.TX20:
        return TX20.ToString();
      case ParsedDataKind.TX20MULT:
        return (IsValid ? string.Empty : "Invalid constant: ") + TX20MULT.ToString("R", System.Globalization.CultureInfo.InvariantCulture);
      case ParsedDataKind.GenericFrame:
        return GenericFrame.ToString();
      default:
        throw new NotImplementedException($"Unknown data kind: {Kind}!");
      }
    }

  }
}
