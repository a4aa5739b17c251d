/*
 * Reads a whole pak file into memory, parses its header, and lazily turns the body into
 * decompressed chunks, MsgPack entries and finally timestamped entries, tallying statistics along
 * the way. GetChunks picks one decoder from the header: FastLZ chunks separated by footers, one
 * Heatshrink stream, or the raw version-2 body. Each chunk's payload is unpacked entry by entry,
 * with resynchronisation after MsgPack failures. GetEntries then optionally applies the v0 tick
 * fix, completes the entries, and counts errors and tick gaps. The ChunkStatistics and
 * EntryStatistics objects are replaced each time an enumeration starts, and their counts grow as
 * items are pulled, so they are only final once enumeration finishes.
 */
using FastLZLib;
using Zennorio.DDAR.DataTypes;
using Zennorio.DDAR.PakFormat;

using HeatshrinkDotNet;
using MsgPack;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Threading;


namespace Zennorio.DDAR
{
    public partial class PakFile
    {
        /// <summary>
        /// Maximum tick difference, in milliseconds, allowed between consecutive entries of the
        /// same measurement tag before a gap is recorded. Tags missing from this table fall back to
        /// 2500 in GetPakEntriesWithStats.
        /// </summary>
        private static readonly Dictionary<string, uint> MaxGapTicks =
            new Dictionary<string, uint>(PakTag.Comparer);

        /// <summary>
        /// Footer expected after each FastLZ chunk when the major version is below 5.
        /// </summary>
        private static byte[] FooterPattern_v3v4 = new byte[] { 255, 255, 255, 255 };
        /// <summary>
        /// Footer for version 5 and later: the ASCII bytes of the literal, one byte per character.
        /// </summary>
        private static byte[] FooterPattern_v5 =
            "FPAKMARK".Select(ch => (byte)ch).ToArray();

        /// <summary>
        /// The entire file. Every iterator indexes into this array, so nothing is read from disk
        /// after LoadFrom.
        /// </summary>
        private readonly byte[] fileContent;


        /// <summary>
        /// Warning: These las-seen-deltas are valid ONLY for v4/v5 files!
        /// For v0, the difftime between last seen frames are low even without a flight.
        /// </summary>
        static PakFile()
        {
            // Keys are matched through PakTag.Comparer, the same comparer the gap check uses for
            // its lookups.
            MaxGapTicks.Add("INC", 2000);
            MaxGapTicks.Add("ELA", 2000);

            MaxGapTicks.Add("LCJ", 5000);

            MaxGapTicks.Add("DS2", 3000);
            MaxGapTicks.Add("ANT", 3000);
        }

        /// <summary>
        /// Only the header is parsed here. Decompression and entry parsing wait until an enumerator
        /// is actually iterated.
        /// </summary>
        public static PakFile LoadFrom(string filePath)
        {
            byte[] fileContent = File.ReadAllBytes(filePath);
            PakHeader pakHeader = PakHeader.ReadFrom(fileContent);

            return new PakFile(fileContent, pakHeader);
        }

        private PakFile(byte[] bytes, PakHeader header)
        {
            fileContent = bytes ?? throw new ArgumentNullException(nameof(bytes));
            Header = header;
        }

        public PakHeader Header { get; }

        public ChunkStats ChunkStatistics
        {
            // CompareExchange with null for both value and comparand acts as an atomic read that
            // never changes the field. The value is null until GetChunks is first enumerated.
            get => Interlocked.CompareExchange(ref chunkStats, null, null);
            private set => Interlocked.Exchange(ref chunkStats, value);
        }
        private ChunkStats chunkStats;

        public EntryStats EntryStatistics
        {
            // Null until an enumeration of GetEntries reaches GetPakEntriesWithStats.
            get => Interlocked.CompareExchange(ref entryStats, null, null);
            private set => Interlocked.Exchange(ref entryStats, value);
        }
        private EntryStats entryStats;

        /// <summary>
        /// RTCC uses only the first valid RTCC entry. NMEA_or_RTCC returns the first usable NMEA
        /// entry and falls back to RTCC only when no NMEA entry qualifies.
        /// </summary>
        public enum TimestampSource
        {
            RTCC,
            NMEA_or_RTCC,
        }

        // holds data that is complete regarding the chunks in the pak file.
        public class ChunkStats
        {
            internal ChunkStats(Dictionary<ChunkError, int> numErrors)
            {
                // ReadOnlyDictionary wraps the dictionary rather than copying it, so counts
                // GetChunks increments later are visible through this view.
                ErrorNumbers = new ReadOnlyDictionary<ChunkError, int>(numErrors);
            }

            public ReadOnlyDictionary<ChunkError, int> ErrorNumbers { get; }

            public int NumIssues => ErrorNumbers
                .Where(pair => pair.Key != ChunkError.None)
                .Sum(pair => pair.Value);

            /// <summary>
            /// Throws if the None key is absent. GetChunks seeds every ChunkError value with 0, so
            /// the key is present there.
            /// </summary>
            public int NumHealthy => ErrorNumbers[ChunkError.None];
        }

        // holds data that is complete as soon as you finish enumerating over all pak entries.
        public class EntryStats
        {
            // all ticks in a pak should be pretty trustworthy, but timestamps can sometimes be wrong (RTCC)...
            private DateTime minTimestamp = DateTime.MaxValue;
            /// <summary>
            /// The sentinels let the first timestamp become both the minimum and the maximum.
            /// </summary>
            private DateTime maxTimestamp = DateTime.MinValue;

            internal EntryStats(Dictionary<EntryError, int> numErrors, List<Gap> gapList)
            {
                ErrorNumbers = new ReadOnlyDictionary<EntryError, int>(numErrors);
                // Both gap totals start empty and are increased by GetPakEntriesWithStats as gaps
                // are found.
                NumGaps = 0;
                TotalGapDuration = TimeSpan.Zero;
                GapList = new ReadOnlyCollection<Gap>(gapList);
            }

            public ReadOnlyDictionary<EntryError, int> ErrorNumbers { get; }

            public int NumErrors
            {
                get
                {
                    var dict = ErrorNumbers;
                    // -1 marks a dictionary with no keys at all. GetPakEntriesWithStats seeds
                    // every EntryError value, so it does not hit this case.
                    if (dict.Count == 0)
                        return -1;
                    else
                        return dict
                            .Where(pair => pair.Key != EntryError.None)
                            .Sum(pair => pair.Value);
                }
            }

            public int NumGaps { get; internal set; }

            public TimeSpan TotalGapDuration { get; internal set; }
            public TimeSpan TotalMeasurementDuration
            {
                get
                {
                    // No timestamp has been recorded yet.
                    if (minTimestamp == DateTime.MaxValue)
                        return TimeSpan.Zero;

                    return maxTimestamp - minTimestamp;
                }
            }

            /// <summary>
            /// Tracks the extremes rather than the first and last values, so out-of-order
            /// timestamps still widen the range correctly. For example, 10:00:05, 10:00:01 and
            /// 10:00:09 give a duration of 8 s.
            /// </summary>
            internal void UpdateTotalMeasurementDuration(DateTime measurementTimestamp)
            {
                if (measurementTimestamp < minTimestamp)
                    minTimestamp = measurementTimestamp;
                if (measurementTimestamp > maxTimestamp)
                    maxTimestamp = measurementTimestamp;
            }

            public ReadOnlyCollection<Gap> GapList { get; }
        }

        /// <summary>
        /// Describes one detected gap. EndTick and EndTag belong to the entry after the gap, and
        /// Duration is the tick difference to the previous entry with that tag.
        /// </summary>
        public readonly struct Gap
        {
            internal Gap(uint endTick, string endTag, TimeSpan duration)
            {
                EndTick = endTick;
                EndTag = endTag;
                Duration = duration;
            }

            public uint EndTick { get; }
            public string EndTag { get; }
            public TimeSpan Duration { get; }
        }

        #region Deserialization
        private static bool IsPatternAt(byte[] source, int startIndex, byte[] pattern)
        {
            // Returns false when the pattern would run past the end of the array, so callers may
            // probe near the end.
            if (startIndex + pattern.Length > source.Length)
                return false;

            for (int i = 0; i < pattern.Length; i++)
                if (source[startIndex + i] != pattern[i])
                    return false;

            return true;
        }

        /// <summary>
        /// Linear scan from startIndex. Returns the start index of the first match, or -1 if none
        /// is found.
        /// </summary>
        private static int NextPatternAt(byte[] source, int startIndex, byte[] pattern)
        {
            for (int i = startIndex; i <= source.Length - pattern.Length; i++)
                if (IsPatternAt(source, i, pattern))
                    return i;

            return -1;
        }

        // assumption: chunks of FastLZ are placed consecutively, there is always footer in-between chunks
        private IEnumerable<PakChunk> IterateFastLZ()
        {
            // One buffer is reused for every chunk. Each yielded payload is copied out with
            // Take/ToArray, so later chunks do not overwrite earlier ones.
            byte[] decompressedBuffer = new byte[5000];
            bool hasCrc = Header.MajorVersion >= 5;
            byte[] footerPattern = Header.MajorVersion >= 5 ? FooterPattern_v5 : FooterPattern_v3v4;

            int chunkStartIndex = Header.Size;
            // Each chunk is laid out as a 2-byte uncompressed size, a 2-byte compressed size, the
            // compressed bytes, an optional 4-byte CRC, and then the footer.
            while (chunkStartIndex < fileContent.Length - 4 /* minimum a uint to see the endianness */)
            {
                int uncompressedSize = BitConverter.ToUInt16(fileContent, chunkStartIndex);
                int compressedSize = BitConverter.ToUInt16(fileContent, chunkStartIndex + 2);
                // Example: compressedSize 100 on v5 gives 4+100+4=108, so the footer is expected
                // at start+108 and the next chunk begins at start+116. On v4 the next chunk begins
                // at start+108.
                int chunkSize = 4 + compressedSize + (hasCrc ? 4 : 0);
                int compressedBlockEnd = chunkStartIndex + chunkSize;

                bool footerIsAsExpected = IsPatternAt(fileContent, compressedBlockEnd, footerPattern);
                // On a footer mismatch a FooterNotFound chunk with no payload is reported. Parsing
                // then resynchronises just after the next footer found from this chunk's start, or
                // stops if there is none.
                if (!footerIsAsExpected)
                {
                    yield return new PakChunk(chunkStartIndex, 0, null, ChunkError.FooterNotFound);
                    int nextFooterEnd = NextPatternAt(fileContent, chunkStartIndex, footerPattern);
                    if (nextFooterEnd == -1)
                        break; // get out of while loop
                    
                    chunkStartIndex = nextFooterEnd + footerPattern.Length;
                    continue; // try again with next chunk
                }

                // The return value is ignored. Success is judged only from decompressedSize.
                FastLZ.TryDecompress1(
                    fileContent, chunkStartIndex + 4, compressedSize,
                    decompressedBuffer, out int decompressedSize);
                // An empty output, or one larger than the declared size, cannot be trusted, so the
                // chunk and its footer are skipped.
                if (decompressedSize == 0 || uncompressedSize < decompressedSize)
                {
                    yield return new PakChunk(chunkStartIndex, compressedBlockEnd, null, ChunkError.FastLzUnrecoverable);
                    chunkStartIndex += chunkSize + footerPattern.Length;
                    continue;
                }

                // Output shorter than declared is a partial decompression. Only version 5 and
                // later accept it, flagged as FastLzRecovered; older versions report it as
                // unrecoverable.
                bool fastLzRecovered = decompressedSize != uncompressedSize;
                if (fastLzRecovered && Header.MajorVersion < 5)
                {
                    yield return new PakChunk(chunkStartIndex, compressedBlockEnd, null, ChunkError.FastLzUnrecoverable);
                    chunkStartIndex += chunkSize + footerPattern.Length;
                    continue;
                }

                yield return new PakChunk(chunkStartIndex, compressedBlockEnd,
                    decompressedBuffer.Take(decompressedSize).ToArray(), 
                    fastLzRecovered ? ChunkError.FastLzRecovered : ChunkError.None);
                
                chunkStartIndex += chunkSize + footerPattern.Length;
            }
        }

        private IEnumerable<PakChunk> IterateHeatshrink()
        {
            // Because this is an iterator, the exception surfaces on the first MoveNext, not when
            // the method is called.
            if (!Header.Heatshrink.HasValue)
                throw new InvalidOperationException("Not a Heatshrink file!");

            // decompress in 1 big Memory Block
            PakHeader.HeatshrinkParameters hsParams = Header.Heatshrink.Value;
            HeatshrinkDecoder hsDecoder = new HeatshrinkDecoder(
                4096, hsParams.WindowBits, hsParams.LookaheadBits);
            
            hsDecoder.Reset();
            byte[] buffer = new byte[4096];
            using (MemoryStream ms = new MemoryStream())
            {
                int k = Header.Size;
                while (k < fileContent.Length)
                {
                    // dmy receives the number of bytes the decoder accepted. When its input is
                    // full or it accepted nothing, output is polled into ms to free space before
                    // feeding the rest.
                    DecoderSinkResult rslt = hsDecoder.Sink(fileContent, k, fileContent.Length - k, out int dmy);
                    k += dmy;

                    if (rslt == DecoderSinkResult.Full || dmy == 0)
                        DecodeHeatshrink(hsDecoder, ms, buffer);
                }
                // After all input is fed, keep polling until the decoder yields no more bytes.
                do { } while (DecodeHeatshrink(hsDecoder, ms, buffer) > 0);

                // The whole decompressed stream becomes a single chunk with both positions 0.
                yield return new PakChunk(0, 0, ms.ToArray(), ChunkError.None);
            }
        }

        /// <summary>
        /// Performs one Poll, appends whatever was produced, and returns that count so callers can
        /// loop until it reaches 0.
        /// </summary>
        private static int DecodeHeatshrink(HeatshrinkDecoder decoder, MemoryStream ms, byte[] buffer)
        {
            decoder.Poll(buffer, out int numDecodedBytes);
            if (numDecodedBytes > 0)
                ms.Write(buffer, 0, numDecodedBytes);

            return numDecodedBytes;
        }
        
        private IEnumerable<PakChunk> IterateFPAKv2()
        {
            if (Header.Heatshrink.HasValue)
                throw new InvalidOperationException("File must not be Heatshrink encoded!");

            int bodyStart = Header.Size;
            int bodyLength = fileContent.Length - bodyStart;

            // The body after the header is copied as one uncompressed chunk.
            byte[] chunk = fileContent.Skip(bodyStart).Take(bodyLength).ToArray();

            yield return new PakChunk(0, 0, chunk, ChunkError.None);
        }

        // returned packs have arbitrary error codes
        private static IEnumerable<PakEntry> IterateIncompletePakEntries(PakChunk chunk, uint majorVersion)
        {

            // A chunk with any error other than a recovered FastLZ decompression yields a single
            // ChunkCorrupt entry with no data, and nothing else.
            if (chunk.Error != ChunkError.None && chunk.Error != ChunkError.FastLzRecovered)
            {
                yield return new PakEntry(null, chunk, EntryError.ChunkCorrupt, null, null);
                yield break;
            }

            // Passed by ref because TryReadRawEntry may replace the unpacker. The finally block
            // disposes whichever one is current, including when the consumer stops early.
            Unpacker upk = null;
            try
            {
                upk = MsgPack.Unpacker.Create(chunk.UncompressedPayload);
                bool hasCrc = majorVersion >= 5;

                while (true)
                {
                    // The loop ends only when TryReadRawEntry reports the end of the data. Parse
                    // failures still produce entries.
                    if (TryReadRawEntry(ref upk, hasCrc, chunk, out PakEntry? rawEntry))
                        yield return rawEntry.Value;
                    else
                        yield break;
                }
            }
            finally
            {
                upk?.Dispose();
            }
        }

        private static bool TryReadRawEntry(
            ref Unpacker unpacker, bool hasCrc, in PakChunk chunk, out PakEntry? rawEntry)
        {
            // Returns false only when the unpacker has nothing more to read. Any failure still
            // returns true, with an error entry.
            try
            {
                if (!unpacker.Read())
                {
                    rawEntry = null;
                    return false;
                }

                // A MsgPack object that does not match the entry layout becomes a ToParsingError
                // entry carrying the parser's message.
                if (MsgpackEntry.TryParse(unpacker, hasCrc, out var entry, out string errorMsg))
                    rawEntry = new PakEntry(entry, chunk, EntryError.None, null, null);
                else
                    rawEntry = new PakEntry(null, chunk, EntryError.ToParsingError, errorMsg, null);
            }
            catch (Exception e)
            {
                // parsing error, null-entry
                rawEntry = new PakEntry(null, chunk, EntryError.MsgPackError, e.Message, null);

                // next entry most probably a frame breach
                int nextIndex = ((ByteArrayUnpacker)unpacker).Offset + 1;
                // Restarts unpacking one byte past the failure offset so later entries in the
                // payload can still be read. At the payload's end, the existing unpacker is kept.
                if (nextIndex < chunk.UncompressedPayload.Length)
                {
                    unpacker.Dispose();
                    unpacker = Unpacker.Create(chunk.UncompressedPayload, nextIndex);
                }
            }

            return true;
        }

        private bool TryFindFirstTimestamp(IEnumerable<PakEntry> incompletePakEntries,
            TimestampSource timestampSource, uint firstValidNmeaTick,
            out uint timestampTick, out DateTime timestamp, out bool hasNMEA)
        {
            // Rejects integers cast to the enum that match no named member.
            if (!Enum.IsDefined(typeof(TimestampSource), timestampSource))
                throw new ArgumentException($"Unknown {nameof(TimestampSource)}: {timestampSource}!");

            bool hasRTCC = false;
            hasNMEA = false;

            uint rtccTick = 0;
            uint nmeaTick = 0;

            DateTime rtccTime = new DateTime();
            DateTime nmeaTime = new DateTime();

            foreach (PakEntry entry in incompletePakEntries)
            {
                if (entry.Error != EntryError.None)
                    continue;

                if (!entry.MsgpackEntry.HasValue)
                    continue;

                var msgpackEntry = entry.MsgpackEntry.Value;

                // Only the first valid RTCC entry is kept. Later ones are ignored by the hasRTCC
                // check.
                if (!hasRTCC && PakTag.Comparer.Equals(msgpackEntry.Tag, "RTCC") && RtccDateTime.TryParse(msgpackEntry.Data, out var dateTime) && dateTime.IsValid)
                {
                    rtccTick = msgpackEntry.TickInMs;
                    rtccTime = dateTime.DateTime;
                    hasRTCC = true;
                }

                // NMEA entries before firstValidNmeaTick are skipped. This lets a caller exclude
                // NMEA data from before a large time jump.
                if (!hasNMEA && PakTag.Comparer.Equals(msgpackEntry.Tag, "NMEA") && msgpackEntry.TickInMs >= firstValidNmeaTick && NmeaMessage.TryParseTimestampOnly(msgpackEntry.Data, out var offsetTime))
                {
                    nmeaTick = msgpackEntry.TickInMs;
                    nmeaTime = offsetTime.UtcDateTime;
                    hasNMEA = true;
                }

                // Example: RTCC at tick 100, then NMEA at tick 300. NMEA_or_RTCC returns tick 300
                // with the NMEA time, while RTCC returns tick 100 as soon as that entry is read.
                if (timestampSource == TimestampSource.NMEA_or_RTCC & hasNMEA)
                {
                    timestampTick = nmeaTick;
                    timestamp = nmeaTime;
                    return true;
                }

                if (timestampSource == TimestampSource.RTCC & hasRTCC)
                {
                    timestampTick = rtccTick;
                    timestamp = rtccTime;
                    return true;
                }
            }

            // Reached only after the whole sequence has been scanned without an NMEA match, so
            // RTCC serves as the fallback.
            if (timestampSource == TimestampSource.NMEA_or_RTCC & hasRTCC)
            {
                timestampTick = rtccTick;
                timestamp = rtccTime;
                return true;
            }

            // Neither source was found. hasNMEA may still be true in RTCC mode if an NMEA entry
            // was seen.
            timestampTick = 0u;
            timestamp = default;
            return false;
        }

        // just regard leaps larger than 1 day as new tick-zeros
        private static uint GetFirstValidNmeaTick(IEnumerable<PakEntry> incompletePakEntries)
        {
            List<(uint tick, DateTime timestamp)> nmeas = new List<(uint tick, DateTime timestamp)>();
            // Enumerating here runs a full pass over the entries, including decompression,
            // separate from any other enumeration.
            foreach (PakEntry entry in incompletePakEntries)
            {
                if (entry.Error != EntryError.None)
                    continue;

                if (!entry.MsgpackEntry.HasValue)
                    continue;

                var msgpackEntry = entry.MsgpackEntry.Value;

                if (PakTag.Comparer.Equals(msgpackEntry.Tag, "NMEA") && NmeaMessage.TryParseTimestampOnly(msgpackEntry.Data, out var offsetTime))
                    nmeas.Add((msgpackEntry.TickInMs, offsetTime.UtcDateTime));
            }

            TimeSpan maxAllowedOffset = TimeSpan.FromDays(1);
            // Walks adjacent pairs from the end and returns the tick after the last forward jump
            // of more than a day. Example: NMEA on day 1 at ticks 0 and 1000, then day 40 at tick
            // 2000, returns 2000. Backward jumps count as zero.
            for (int i = nmeas.Count - 1; i >= 1; i--)
            {
                var right = nmeas[i];
                var left = nmeas[i - 1];
                var offset = right.timestamp >= left.timestamp ? right.timestamp - left.timestamp : TimeSpan.Zero;
                if (offset > maxAllowedOffset)
                    return right.tick;
            }

            // No jump was found, so every NMEA entry is usable.
            return 0;
        }

        private IEnumerable<PakEntry> GetPakEntriesWithStats(IEnumerable<PakEntry> completePakEntries)
        {
            // stats
            Dictionary<EntryError, int> numErrors = new Dictionary<EntryError, int>();
            // Seeding every value with 0 keeps NumErrors from returning -1 and lets the increment
            // below index any error.
            foreach (EntryError e in Enum.GetValues(typeof(EntryError)))
                numErrors.Add(e, 0);

            var lastTickSeen = new Dictionary<string, uint>(PakTag.Comparer);

            var gapList = new List<Gap>();
            var entryStats = new EntryStats(numErrors, gapList);
            // Published before the first entry, so readers see counts growing live through the
            // read-only wrappers.
            EntryStatistics = entryStats;

            foreach (PakEntry entry in completePakEntries)
            {
                numErrors[entry.Error]++;
                if (entry.Error != EntryError.None)
                {
                    yield return entry;
                    continue;
                }

                MsgpackEntry msgpackEntry = entry.MsgpackEntry.Value;

                // Non-measurement entries pass through without gap or duration tracking.
                if (!PakTag.IsMeasurementTag(msgpackEntry.Tag, entry.QuantizationId.GenericFrameType12))
                {
                    yield return entry;
                    continue;
                }

                bool didNotSeeTagBefore = !lastTickSeen.TryGetValue(msgpackEntry.Tag, out uint previousTick);
                uint thisTick = msgpackEntry.TickInMs;
                // The first occurrence of a tag only records its tick, because there is nothing to
                // compare against yet.
                if (didNotSeeTagBefore)
                {
                    lastTickSeen.Add(msgpackEntry.Tag, thisTick);
                    yield return entry;
                    continue;
                }

                // unsigned ints make this a problem of type "both before and after (or neither)"
                // normal messages may have from over 1000ms to 2000ms deltas.
                uint maxAllowedGap = MaxGapTicks.TryGetValue(msgpackEntry.Tag, out uint specValue)
                    ? specValue
                    : 2500;

                // Only forward jumps count, because the unsigned subtraction would wrap if the
                // tick went backwards. Example: LCJ at 10000 then 16000 gives 6000 > 5000, a 6 s
                // gap; an untabled tag with a 2400 difference stays under 2500.
                if (thisTick > previousTick && thisTick - previousTick > maxAllowedGap)
                {
                    entryStats.NumGaps += 1;
                    entryStats.TotalGapDuration += TimeSpan.FromMilliseconds(thisTick - previousTick);
                    gapList.Add(new Gap(thisTick, msgpackEntry.Tag, TimeSpan.FromMilliseconds(thisTick - previousTick)));
                }

                entryStats.UpdateTotalMeasurementDuration(entry.ParsedEntry.Value.Timestamp);

                // Updated even after a backward tick, so the next comparison is made against the
                // most recent entry.
                lastTickSeen[msgpackEntry.Tag] = thisTick;
                yield return entry;
            }
        }

        public IEnumerable<PakChunk> GetChunks()
        {
            IEnumerable<PakChunk> chunks;
            // The FastLZ flag is checked first, then version 2. Anything else goes to Heatshrink,
            // which throws if the header has no Heatshrink parameters.
            if (Header.UsesFastLZ)
                chunks = IterateFastLZ();
            else if (Header.MajorVersion == 2)
                chunks = IterateFPAKv2();
            else
                chunks = IterateHeatshrink();

            Dictionary<ChunkError, int> numErrors = new Dictionary<ChunkError, int>();
            foreach (ChunkError e in Enum.GetValues(typeof(ChunkError)))
                numErrors.Add(e, 0);
            // Each enumeration starts a fresh statistics object, replacing the counts from any
            // earlier run.
            ChunkStatistics = new ChunkStats(numErrors);

            foreach (PakChunk chunk in chunks)
            {
                numErrors[chunk.Error]++;
                yield return chunk;
            }
        }

        // returned packs have arbitrary error codes
        private IEnumerable<PakEntry> GetIncompletePakEntries()
            => GetChunks().SelectMany(chunk => IterateIncompletePakEntries(chunk, Header.MajorVersion));
        #endregion

        // unquantized version
        // tick fix must be here: incomplete entries are superior over complete in context
        public IEnumerable<PakEntry> GetEntries(
            bool tickFixv0 = true, TimestampSource timestampSource = TimestampSource.NMEA_or_RTCC)
        {
            // The whole pipeline is lazy and each step wraps the previous one. Every enumeration
            // of the result decompresses the file again and resets both statistics objects.
            IEnumerable<PakEntry> incompletePakEntries = GetIncompletePakEntries();
            // The tick fix applies only to major version 0, and only when requested.
            if (Header.MajorVersion == 0 & tickFixv0)
            {
                TickFix_v0 tf = new TickFix_v0();
                incompletePakEntries = tf.EnumerateTickFixedEntries_UsingIncompleteEntries(incompletePakEntries);
            }

            var completePakEntries = GetCompletePakEntries(incompletePakEntries, timestampSource);
            var entriesWithStats = GetPakEntriesWithStats(completePakEntries);

            return entriesWithStats;
        }

        // remove entries not considered suitable for analysis; that is all error entries and otherwise bad data ticks.
        public static IEnumerable<PakEntry> RemoveInvalidEntries(IEnumerable<PakEntry> entries)
        {
            // Keeps only entries without an error whose parsed entry exists and reports itself
            // valid. Evaluation stays deferred.
            var queriedEntries = entries
                .Where(e => e.Error == EntryError.None && e.ParsedEntry.HasValue && e.ParsedEntry.Value.IsValid);
            
            return queriedEntries;
        }

        public static IEnumerable<PakEntry> QuantizeEntries(IEnumerable<PakEntry> entries)
        {
            // Passes ForwardFill a predicate marking error entries, the quantization key, the tick
            // in milliseconds, and a factory that copies an entry with a replacement tick. The
            // last argument is null.
            var forwardFilledEntries = QuantizeEnumerable.ForwardFill(entries,
                pakEntry => pakEntry.Error != EntryError.None,
                pakEntry => pakEntry.QuantizationId,
                pakEntry => pakEntry.MsgpackEntry.Value.TickInMs,
                (pakEntry, newTick) => pakEntry.CreateCopyWithNewTick(newTick),
                null);
            
            return forwardFilledEntries;
        }
    }
}
