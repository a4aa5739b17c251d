using Zennorio.DDAR.PakFormat;
using System;
using System.Collections.Generic;

namespace Zennorio.DDAR
{
    /// <summary>
    /// Quantizes a data stream in a single pass, so that each measurement tag is
    /// delivered at a fixed interval. Gaps are forward filled with the last seen
    /// entry of the same tag, and entries that are not measurements pass through
    /// unchanged.
    /// </summary>
    public static class QuantizeEnumerable
    {
        /// <summary>
        /// Identity of one quantized stream. Tags compare ordinally, and a null frame type or
        /// device id never equals any set value.
        /// </summary>
        public readonly struct QuantizationId : IEquatable<QuantizationId>
        {
            public static readonly QuantizationId None = new QuantizationId(string.Empty);
            public QuantizationId(string tag, ushort? genericFrameType12 = null, byte? device_id = null)
            {
                Tag = tag;
                GenericFrameType12 = genericFrameType12;
                DeviceId = device_id;
            }

            public string Tag { get; }
            public ushort? GenericFrameType12 { get; }
            public byte? DeviceId { get; }

            public bool Equals(QuantizationId other)
            {
                return PakTag.Comparer.Equals(Tag, other.Tag) &&
                    GenericFrameType12 == other.GenericFrameType12 &&
                    DeviceId == other.DeviceId;
            }

            public override bool Equals(object? obj)
            {
                if (obj is QuantizationId qid)
                {
                    return Equals(qid);
                }
                return false;
            }

            public override int GetHashCode()
            {
                // Nulls hash as MaxValue, so null and MaxValue share a hash. Equals still tells
                // them apart.
                return PakTag.Comparer.GetHashCode(Tag) ^
                    GenericFrameType12.GetValueOrDefault(ushort.MaxValue).GetHashCode() ^
                    DeviceId.GetValueOrDefault(byte.MaxValue).GetHashCode();
            }

            public static bool operator ==(QuantizationId left, QuantizationId right)
            {
                return left.Equals(right);
            }

            public static bool operator !=(QuantizationId left, QuantizationId right)
            {
                return !left.Equals(right);
            }
        }

        /// <summary>
        /// Intervals are in the units getTick returns. For PakEntry that is milliseconds.
        /// </summary>
        private static readonly Dictionary<QuantizationId, uint> IntervalsByTag;

        static QuantizeEnumerable()
        {
            IntervalsByTag = new Dictionary<QuantizationId, uint>()
            {
                { new QuantizationId(PakTag.INC), 100 },
                { new QuantizationId(PakTag.FI2), 100 },
                { new QuantizationId(PakTag.FI3), 100 },
                { new QuantizationId(PakTag.MI),  100 },
                { new QuantizationId(PakTag.ELA), 100 },
                { new QuantizationId(PakTag.EL2), 100 },

                { new QuantizationId(PakTag.LCJ), 1500 },

                { new QuantizationId(PakTag.DS2), 1000 },
                { new QuantizationId(PakTag.ANT), 1000 },
                { new QuantizationId(PakTag.TX20), 1000 },

                { new QuantizationId(PakTag.GenericFrame, 0, 0), 100 },
                { new QuantizationId(PakTag.GenericFrame, 0, 1), 100 },
            };
        }

        /// <summary>
        /// A caller's dictionary wins, then the built-in table, then 1000. An unlisted id never
        /// gets an interval of zero here.
        /// </summary>
        internal static uint GetInterval(QuantizationId quantizationId, Dictionary<QuantizationId, uint>? intervals = null)
        {
            uint interval = 0u;

            if (intervals?.TryGetValue(quantizationId, out interval) == true)
            {
                return interval;
            }

            // If it's not passed in, we just do the standard lookup
            if (IntervalsByTag.TryGetValue(quantizationId, out interval))
            {
                return interval;
            }

            // If it's not known, we give it a default value of 1 sec.
            return 1000;
        }

        public static IEnumerable<T> ForwardFill<T>(IEnumerable<T> enumerable, Func<T, bool> hasError, Func<T, uint> getTick, Func<T, uint, T> changeTick, uint interval)
        {
            return ForwardFill(enumerable, hasError, _ => QuantizationId.None, getTick, changeTick, new() { { QuantizationId.None, interval } });
        }

        /// <summary>
        /// Fills in the blanks in a data stream so that the consumer has a nice, predictable
        /// frequency of data that is not too low for the speed the application is at.
        /// </summary>
        /// <typeparam name="T">The primary type</typeparam>
        /// <param name="enumerable">The data stream</param>
        /// <param name="getTick">Function that extracts the tick of a type instance</param>
        /// <param name="changeTick">Function that changes the tick of the type instance by creating a new one</param>
        /// <returns></returns>
        public static IEnumerable<T> ForwardFill<T>(IEnumerable<T> enumerable, Func<T, bool> hasError, Func<T, QuantizationId> getQuantizationId, Func<T, uint> getTick, Func<T, uint, T> changeTick, Dictionary<QuantizationId, uint>? intervals = null)
        {
            if (enumerable == null)
            {
                throw new ArgumentNullException(nameof(enumerable));
            }
            if (getQuantizationId == null)
            {
                throw new ArgumentNullException(nameof(getQuantizationId));
            }
            if (getTick == null)
            {
                throw new ArgumentNullException(nameof(getTick));
            }
            if (changeTick == null)
            {
                throw new ArgumentNullException(nameof(changeTick));
            }

            // This is an iterator, so the argument checks above only throw on the first MoveNext,
            // not at the call. Each id keeps its own grid and last-seen item for one enumeration.
            Dictionary<QuantizationId, TagInfo<T>> infosByTag = new();
            foreach (var item in enumerable)
            {
                // Error items are dropped. They are neither yielded nor used as fill sources.
                if (hasError(item))
                {
                    continue;
                }

                var quantizationId = getQuantizationId(item);

                // Special input handling to support the GenericFrame type as well.
                bool isMeasurementTag = (quantizationId == QuantizationId.None && intervals?.ContainsKey(QuantizationId.None) == true) ||
                    PakTag.IsMeasurementTag(quantizationId.Tag, quantizationId.GenericFrameType12);
                // Non-measurement items pass through in input order, interleaved with the
                // quantized ones.
                if (!isMeasurementTag)
                {
                    // Better to be safe... and yield all the other entries unquantized
                    yield return item;
                    continue;
                }

                uint tickInterval = GetInterval(quantizationId, intervals);

                TagInfo<T>? info;
                if (!infosByTag.TryGetValue(quantizationId, out info))
                {
                    // The first tick of each id is the grid origin. Later output falls only on
                    // origin + k * interval.
                    info = new TagInfo<T>() { LastQuantizedTick = getTick(item), LastSeen = item };
                    infosByTag.Add(quantizationId, info);

                    // Always yield the first instance
                    yield return item;
                    continue;
                }

                uint currentTick = getTick(item);
                uint nextTick = info.LastQuantizedTick + tickInterval;

                // If we have a too long time separation, add the missing items by repeating the last seen one
                while (nextTick < currentTick)
                {
                    var missingEntry = changeTick(info.LastSeen, nextTick);
                    yield return missingEntry;

                    info.LastQuantizedTick = nextTick;
                    nextTick += tickInterval;
                }

                // ..and the current one if it fits perfectly into the interval.
                if (nextTick == currentTick)
                {
                    yield return item;
                    info.LastQuantizedTick = currentTick;
                }

                // This is updated even when the item was not yielded, so later gap fills repeat
                // the newest value.
                info.LastSeen = item;
                info = null;
            }
        }

        private class TagInfo<T>
        {
            internal uint LastQuantizedTick { get; set; }
            internal T LastSeen { get; set; } = default!;
        }
    }
}
