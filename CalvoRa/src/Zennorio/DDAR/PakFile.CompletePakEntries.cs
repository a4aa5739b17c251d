using Zennorio.DDAR.DataTypes;
using Zennorio.DDAR.PakFormat;

using System.Collections.Generic;


namespace Zennorio.DDAR
{
    public partial class PakFile
    {
        /// <summary>
        /// Gives every entry its timestamp and parsed data. Timestamps come from the first valid
        /// NMEA or RTCC entry (per timestampSource) and the tick distance to it. The LCJ, TX20 and
        /// DS2 frames take the multiplier of the last valid LCJ_MULT, TX20MULT or DS2_MULT entry
        /// before them, else the default. Error entries pass through; entries whose data does not
        /// parse, or all entries when the file has no usable time, get an error.
        /// </summary>
        private IEnumerable<PakEntry> GetCompletePakEntries(
            IEnumerable<PakEntry> incompletePakEntries, TimestampSource timestampSource)
        {
            uint firstValidNmeaTick = GetFirstValidNmeaTick(incompletePakEntries);
            bool hasTimestamp = TryFindFirstTimestamp(incompletePakEntries, timestampSource, firstValidNmeaTick,
                out uint referenceTick, out var referenceTime, out _);

            float lcjMult = LcjSentence.DefaultCalibrationConstant;
            float tx20Mult = TX20InclinometerPakFrame.DefaultCalibrationConstant;
            float ds2Mult = DS2Frame.DefaultCalibrationConstant;

            foreach (PakEntry entry in incompletePakEntries)
            {
                if (entry.Error != EntryError.None)
                {
                    yield return entry;
                    continue;
                }

                MsgpackEntry msgpackEntry = entry.MsgpackEntry.Value;
                if (!hasTimestamp)
                {
                    yield return new PakEntry(msgpackEntry, entry.Chunk, EntryError.NoTimestamp,
                        "No RTCC or NMEA entry to take the time from!", null);
                    continue;
                }

                var timestamp = PakTimestamp.Calculate(msgpackEntry.TickInMs, referenceTick, referenceTime);
                if (!ParsedEntryData.TryParse(timestamp, msgpackEntry.Tag, msgpackEntry.Data,
                        lcjMult, tx20Mult, ds2Mult, out ParsedEntryData parsed))
                {
                    yield return new PakEntry(msgpackEntry, entry.Chunk, EntryError.ParsingError,
                        "Failed to parse the data of " + msgpackEntry.Tag + "!", null);
                    continue;
                }

                if (parsed.IsValid)
                {
                    if (parsed.Kind == ParsedDataKind.LCJ_MULT)
                        lcjMult = parsed.LCJ_MULT;
                    else if (parsed.Kind == ParsedDataKind.TX20MULT)
                        tx20Mult = parsed.TX20MULT;
                    else if (parsed.Kind == ParsedDataKind.DS2_MULT)
                        ds2Mult = parsed.DS2_MULT;
                }

                yield return new PakEntry(msgpackEntry, entry.Chunk, EntryError.None, null, parsed);
            }
        }
    }
}
