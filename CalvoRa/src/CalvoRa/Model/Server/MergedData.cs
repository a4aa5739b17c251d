/*
 * Pairs each inclinometer/elastometer sample with the anemometer sample nearest to it in time,
 * given both arrays sorted by timestamp. A single forward-moving index walks the anemometer array,
 * so the merge is one pass over each input. Pairs farther apart than the allowed gap are dropped.
 */
using CalvoRa.Model.Common;

using Mechanical3.Core;

using System;
using System.Collections.Generic;

namespace CalvoRa.Model.Server
{
    /// <summary>
    /// Data containing anemometer, inclinometer, elastometer 
    /// sensors at the same time. If the sensors report within
    /// a maximum time span from one another, they are joined
    /// into a single <see cref="MergedData"/>.
    /// </summary>
    public readonly struct MergedData
    {
        public readonly AnemometerData Anemometer;
        public readonly InclinometerElastometerData InclinoElastometer;

        /// <summary>
        /// The merged sample takes the inclinometer/elastometer time, not the anemometer's.
        /// </summary>
        public DateTime Timestamp => InclinoElastometer.Timestamp;

        public MergedData(AnemometerData adata, InclinometerElastometerData iedata)
        {
            this.Anemometer = adata;
            this.InclinoElastometer = iedata;
        }

        public static MergedData[] MergeSortedData(
            AnemometerData[] anem,
            InclinometerElastometerData[] incl,
            TimeSpan maxTimeDiff)
        {
            if (anem.NullReference())
            {
                throw new ArgumentNullException(nameof(anem)).StoreFileLine();
            }

            if (incl.NullReference())
            {
                throw new ArgumentNullException(nameof(incl)).StoreFileLine();
            }

            if (maxTimeDiff < TimeSpan.Zero)
            {
                throw new ArgumentOutOfRangeException().Store(nameof(maxTimeDiff), maxTimeDiff);
            }

            if (anem == null || anem.Length == 0 || incl == null || incl.Length == 0)
            {
                return new MergedData[0];
            }

            List<MergedData> ls = new List<MergedData>();

            // Index of the current anemometer candidate. It only moves forward, which finds the
            // nearest match only when both arrays are sorted ascending.
            int l1 = 0;

            // walk until the closest in time match
            for (int icl = 0; icl < incl.Length; icl++)
            {
                long currentTimeDiff = GetTimeDiff(incl[icl], anem[l1]);

                // Advances while the next anemometer sample is no farther away; equal distance
                // also advances, so ties pick the later sample. For example, with anemometer
                // samples at 0, 10 and 20 s and a sample at 12 s, the diffs are 12, 2 and 8, so
                // the walk stops at 10 s.
                while (l1 + 1 < anem.Length)
                {
                    long l2 = GetTimeDiff(incl[icl], anem[l1 + 1]);

                    if (l2 > currentTimeDiff)
                    {
                        break;
                    }
                    else
                    {
                        currentTimeDiff = l2;
                        l1++;
                    }
                }

                // One anemometer sample may pair with several inclinometer samples; inclinometer
                // samples with no close match are skipped.
                if (currentTimeDiff <= maxTimeDiff.Ticks)
                {
                    ls.Add(new MergedData(anem[l1], incl[icl]));
                }
            }

            return ls.ToArray();
        }

        private static long GetTimeDiff(InclinometerElastometerData ie, AnemometerData a)
        {
            return Math.Abs(ie.Timestamp.Ticks - a.Timestamp.Ticks);
        }
    }
}
