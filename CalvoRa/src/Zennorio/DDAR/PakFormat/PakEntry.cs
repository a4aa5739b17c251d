/*
 * Bundles one log entry: its raw message-pack entry if present, optionally its parsed form, the
 * chunk it came from, and an error state. QuantizationId keys an entry by tag, and for generic
 * frames also by frame type and device id. CreateCopyWithNewTick moves an error-free entry to a
 * new tick and shifts its parsed timestamp by the same amount.
 */
using Zennorio.DDAR.DataTypes;
using System;
using System.Linq;

namespace Zennorio.DDAR.PakFormat
{
    public readonly struct PakEntry
    {
        public PakEntry(in MsgpackEntry? entry, in PakChunk chunk, EntryError error, string errorMessage = null, in ParsedEntryData? parsedData = null)
        {
            MsgpackEntry = entry;
            ParsedEntry = parsedData;
            Error = error;
            ErrorMessage = errorMessage;
            Chunk = chunk;
        }

        public MsgpackEntry? MsgpackEntry { get; }
        public ParsedEntryData? ParsedEntry { get; }
        public EntryError Error { get; }
        public string ErrorMessage { get; }
        public PakChunk Chunk { get; }

        internal QuantizeEnumerable.QuantizationId QuantizationId
        {
            get
            {
                // Throws when there is no message-pack entry, even if parsed data exists.
                if (!MsgpackEntry.HasValue)
                {
                    throw new InvalidOperationException($"No {nameof(this.MsgpackEntry)} to read the tag from!");
                }

                var tag = this.MsgpackEntry.Value.Tag;

                if (this.ParsedEntry?.Kind == ParsedDataKind.GenericFrame)
                {
                    return new QuantizeEnumerable.QuantizationId(
                        tag,
                        ParsedEntry.Value.GenericFrame.FrameType12bit,
                        ParsedEntry.Value.GenericFrame.DeviceId);
                }

                return new QuantizeEnumerable.QuantizationId(tag, null, null);
            }
        }

        internal PakEntry CreateCopyWithNewTick(uint newTick)
        {
            // Error entries come back unchanged; for all others both MsgpackEntry and ParsedEntry
            // are read with .Value, which throws if either is null.
            if (Error != EntryError.None)
            {
                return this;
            }

            var origMsgpackEntry = this.MsgpackEntry.Value;
            var origTick = origMsgpackEntry.TickInMs;

            var newMsgpackEntry = new MsgpackEntry(newTick, origMsgpackEntry.Tag, origMsgpackEntry.Data);

            // The difference is taken as long, so a new tick below the original gives a negative
            // offset.
            var timeStampOffset = TimeSpan.FromMilliseconds((long)newTick - (long)origTick);

            // Example: an original tick of 5000 and a new tick of 4200 give an offset of -800 ms
            // on the parsed timestamp.
            ParsedEntryData? newParsedEntry = ParsedEntry.Value.WithTimestamp(ParsedEntry.Value.Timestamp + timeStampOffset);

            return new PakEntry(newMsgpackEntry, Chunk, Error, ErrorMessage, newParsedEntry);
        }
    }
}
