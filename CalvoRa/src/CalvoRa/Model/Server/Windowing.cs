/*
 * Cuts merged sensor data into consecutive fixed-length time windows and reduces each to one
 * DataPoint: the largest inclinometer swing, the wind pressure at the peak speed and the combined
 * strain range. Windows with a single sample or no inclinometer movement are dropped, and a zero
 * point is appended at the end.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;

using CalvoRa.Model.Common;

using Mechanical3.Core;

namespace CalvoRa.Model.Server
{
    public static class Windowing
    {
        public static DataPoint[] From(MergedData[] data, TimeSpan windowLength)
        {
            if (data == null || data.Length == 0)
            {
                throw new ArgumentException("No data!");
            }

            DateTime startTimestamp = data[0].Timestamp;

            // The window key is the elapsed ticks since the first sample divided by the window
            // length. For example, 25 minutes with 10-minute windows is window 2; a zero length
            // makes this integer division throw.
            var ls = data
                .GroupBy(v => (v.Timestamp - startTimestamp).Ticks / windowLength.Ticks)
                .Where(currentWindow => currentWindow.Count() > 1)
                .Select(group =>
                {
                    var groupList = group.ToList();

                    var alpha = GetAlpha(groupList);
                    var Pcritical = GetWindPressureInPa(groupList);
                    var strain = GetStrain(groupList);

                    return new DataPoint(alpha, Pcritical, strain);
                })
                .Where(dp => dp.Alpha > 0.0)
                .ToList();

            // The appended zero point carries zero strain only when the first sample has
            // elastometer data; otherwise its strain is null, matching GetStrain.
            ls.Add(new DataPoint(0, 0, data[0].InclinoElastometer.Elastometer.HasValue ? 0 : default(double?)));

            return ls.ToArray();
        }

        /// <summary>
        /// The largest distance between any two distinct inclinometer readings in the window, found
        /// by comparing every pair. Duplicates are removed first, and a window whose readings are
        /// all equal yields 0.
        /// </summary>
        private static double GetAlpha(List<MergedData> data)
        {
            var inclinoTuples = new HashSet<(float X, float Y)>(data.Select(v =>
                (v.InclinoElastometer.Inclinometer.X, v.InclinoElastometer.Inclinometer.Y)).ToArray());

            var alpha = inclinoTuples.Select(t1 =>
                inclinoTuples.Select(t2 => Distance(t1, t2)).Max()).Max();

            return alpha;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private static double Distance((float X, float Y) a, (float X, float Y) b)
        {
            float x = a.X - b.X;
            float y = a.Y - b.Y;

            return InclinometerData.GetTotal(x, y);
        }

        /// <summary>
        /// Uses the first sample to decide whether strain exists; each later sample is then read
        /// with .Value, which throws if it lacks elastometer data. The result is the Euclidean
        /// length of the two strain channels' max-minus-min ranges; for example, ranges of 3 and 4
        /// give 5.
        /// </summary>
        private static double? GetStrain(List<MergedData> data)
        {
            if (!data[0].InclinoElastometer.Elastometer.HasValue)
                return null;

            var elasto = data[0].InclinoElastometer.Elastometer.Value;

            double str1Max = elasto.Strain1, str1Min = elasto.Strain1, str2Max = elasto.Strain2, str2Min = elasto.Strain2;

            for (int i = 1; i < data.Count; i++)
            {
                elasto = data[i].InclinoElastometer.Elastometer.Value;

                if (elasto.Strain1 < str1Min)
                    str1Min = elasto.Strain1;
                else if (elasto.Strain1 > str1Max)
                    str1Max = elasto.Strain1;

                if (elasto.Strain2 < str2Min)
                    str2Min = elasto.Strain2;
                else if (elasto.Strain2 > str2Max)
                    str2Max = elasto.Strain2;
            }

            var str1Diff = str1Max - str1Min;
            var str2Diff = str2Max - str2Min;

            return Math.Sqrt(str1Diff * str1Diff + str2Diff * str2Diff);
        }

        /// <summary>
        /// Converts only the window's highest wind speed.
        /// </summary>
        private static double GetWindPressureInPa(List<MergedData> data)
        {
            var m = data[0];
            var speedInKmh = m.Anemometer.SpeedInKmh;

            for (int i = 1; i < data.Count; i++)
            {
                var v = data[i].Anemometer;

                if (v.SpeedInKmh > speedInKmh)
                    speedInKmh = v.SpeedInKmh;
            }

            return AnemometerData.GetWindPressureInPa(speedInKmh);
        }
    }
}
