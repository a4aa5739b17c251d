using Zennorio.DDAR.PakFormat;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Zennorio.DDAR
{
    /// <summary>
    /// Fixes the ticks of the entries of a PAK file in a single pass: overflowing ticks are
    /// rewound, and the entries between two RTCC entries are kept within one second of the
    /// preceding RTCC entry.
    /// </summary>
    internal class TickFix_v0
    {
        /// <summary>
        /// This is subtracted from every later tick and only grows. It is reset per enumeration but
        /// lives on the instance, so overlapping enumerations share it.
        /// </summary>
        private uint tickCorrection;

        /// <summary>
        /// Example: RTCC at 5000 with three ELA entries gives 5000, 5333 and 5666, using integer
        /// division. Non-data tags all take 5000. OrderBy is stable, so equal ticks keep their
        /// grouped order.
        /// </summary>
        private static IEnumerable<PakEntry> InterpolatePakEntries(PakEntry RtccPakEntry, IList<PakEntry> queue)
        {
            const int OneSecond = 1000;

            // Group the entries by tag
            Dictionary<string, List<PakEntry>> entriesByTag = new Dictionary<string, List<PakEntry>>();
            foreach (var entry in queue)
            {
                string tag = entry.MsgpackEntry!.Value.Tag;
                List<PakEntry>? list;
                if (!entriesByTag.TryGetValue(tag, out list))
                {
                    list = new List<PakEntry>();
                    entriesByTag[tag] = list;
                }
                list.Add(entry);
            }

            // Distribute the ticks of the data tags evenly within the second, the others get the tick of the RTCC entry
            foreach (var tag in entriesByTag.Keys)
            {
                var list = entriesByTag[tag];
                for (int i = 0; i < list.Count; i++)
                {
                    uint interval;
                    // IsDataTag below decides this, not PakTag.IsMeasurementTag. The two lists
                    // differ.
                    if (!IsDataTag(tag))
                    {
                        interval = RtccPakEntry.MsgpackEntry!.Value.TickInMs;
                        list[i] = ChangeTick(list[i], interval);
                    }
                    else
                    {
                        interval = RtccPakEntry.MsgpackEntry!.Value.TickInMs + (uint)(i * OneSecond / list.Count);
                        list[i] = ChangeTick(list[i], interval);
                    }
                }
            }

            // Flatten the groups and order them by their ticks.
            var result = entriesByTag.SelectMany(kvp => kvp.Value).OrderBy(entry => entry.MsgpackEntry!.Value.TickInMs);
            return result;
        }

        /// <summary>
        /// Only the upper bound is checked, inclusively. With RTCC at 5000, 6000 passes and 6001
        /// fails. Ticks below the RTCC tick still count as healthy.
        /// </summary>
        private static bool AreTicksHealthy(PakEntry RtccPakEntry, IList<PakEntry> queue)
        {
            const int OneSecond = 1000;
            return queue.All(item => item.MsgpackEntry!.Value.TickInMs <= RtccPakEntry.MsgpackEntry!.Value.TickInMs + OneSecond);
        }

        /// <summary>
        /// All or nothing: one entry out of range re-spreads every entry of the window.
        /// </summary>
        private static IEnumerable<PakEntry> EnsureWithinOneSecondOf(PakEntry RtccPakEntry, IList<PakEntry> queue)
        {
            // If everything is ok already, we don't have to postprocess
            if (AreTicksHealthy(RtccPakEntry, queue))
            {
                return queue;
            }

            return InterpolatePakEntries(RtccPakEntry, queue);
        }


        /// <summary>
        /// When we were able to read an incomplete PAK file (because the process or device crashed during the write),
        /// we need to calculate a proper logging timeline as well, which is the goal of this function.
        /// PAK files don't have ordered entries and a new RTCC entry appears every second, so our job is to
        /// group all previous entries (that timeline doesn't have to be synced until another RTCC entry arrives).
        /// </summary>
        /// <param name="incompleteEntries"></param>
        /// <returns></returns>
        internal IEnumerable<PakEntry> EnumerateTickFixedEntries_UsingIncompleteEntries(IEnumerable<PakEntry> incompleteEntries)
        {
            PakEntry? lastRtccEntry = null;
            List<PakEntry> queue = new();
            tickCorrection = 0u;

            PakEntry? lastEntry = null;
            foreach (var newEntry2 in incompleteEntries)
            {
                // Error entries leave lastEntry and the queue untouched. They can come out ahead
                // of valid entries queued earlier.
                if (newEntry2.Error != EntryError.None)
                {
                    yield return newEntry2;
                    continue;
                }

                PakEntry newEntry = newEntry2;

                if (lastEntry != null)
                {
                    // The overflow check compares against the previous corrected tick, not the raw
                    // one.
                    newEntry = FixEntry(lastEntry.Value, newEntry);
                }
                lastEntry = newEntry;

                // An RTCC closes the window that the previous RTCC opened. That RTCC is yielded
                // first, then its queue.
                if (PakTag.Comparer.Equals(newEntry.MsgpackEntry!.Value.Tag, PakTag.RTCC))
                {
                    if (lastRtccEntry != null)
                    {
                        yield return lastRtccEntry.Value;

                        // Yield all our new entries, even the incomplete ones, to ensure interpolation for all tags.
                        var orderedQueue = EnsureWithinOneSecondOf(lastRtccEntry.Value, queue);
                        foreach (var queueEntry in orderedQueue)
                        {
                            yield return queueEntry;
                        }
                        queue.Clear();
                    }

                    lastRtccEntry = newEntry;
                }
                else
                {
                    // Before the first RTCC there is no window, so entries get only the overflow
                    // fix.
                    if (lastRtccEntry == null)
                    {
                        yield return newEntry;
                    }
                    else
                    {
                        queue.Add(newEntry);
                    }
                }
            }

            // The last window has no closing RTCC. Its entries are yielded as they are, without
            // the one-second check.
            if (lastRtccEntry != null)
            {
                yield return lastRtccEntry.Value;
            }

            // Yield the remaining entries at the end
            foreach (var entry in queue)
            {
                yield return entry;
            }
        }

        /// <summary>
        /// Builds a new entry that keeps chunk, error and message. Only the tick changes.
        /// </summary>
        private static PakEntry ChangeTick(in PakEntry entry, uint newTick)
        {
            var msgpackEntry = entry.MsgpackEntry!.Value;
            MsgpackEntry? newMsgpackEntry = new MsgpackEntry(newTick, msgpackEntry.Tag, msgpackEntry.Data);
            return new PakEntry(newMsgpackEntry, entry.Chunk, entry.Error, entry.ErrorMessage);
        }

        /// <summary>
        /// A forward jump of at least this many ticks is taken as a counter overflow.
        /// </summary>
        private const uint TickOverflowCorrection = 286331u;
        private PakEntry FixEntry(in PakEntry lastEntry, in PakEntry newEntry)
        {
            uint lastTick = lastEntry.MsgpackEntry!.Value.TickInMs;
            uint currentTick = newEntry.MsgpackEntry!.Value.TickInMs - tickCorrection;

            // The subtraction is unsigned, so only a tick above the previous one can add a
            // correction. Example: last 1000, new 290000, correction 0. The
            // difference 289000 crosses the threshold, so the result is 290000 - 286331 = 3669.
            if (currentTick > lastTick && currentTick - lastTick >= TickOverflowCorrection)
            {
                // A jump this large is treated as an overflow of the tick counter, so the excess ticks are removed.
                tickCorrection += TickOverflowCorrection;
            }

            return ChangeTick(newEntry, newEntry.MsgpackEntry!.Value.TickInMs - tickCorrection);
        }

        private static bool IsDataTag(string tag)
        {
            return PakTag.Comparer.Equals(tag, PakTag.LCJ) ||
                PakTag.Comparer.Equals(tag, PakTag.GPSPOS) ||
                PakTag.Comparer.Equals(tag, PakTag.ELA) ||
                PakTag.Comparer.Equals(tag, PakTag.INC) ||
                PakTag.Comparer.Equals(tag, PakTag.DS2) ||
                PakTag.Comparer.Equals(tag, PakTag.ANT) ||
                PakTag.Comparer.Equals(tag, PakTag.EL2) ||
                PakTag.Comparer.Equals(tag, PakTag.FI2) ||
                PakTag.Comparer.Equals(tag, PakTag.NMEA) ||
                PakTag.Comparer.Equals(tag, PakTag.FI3);
        }
    }
}
