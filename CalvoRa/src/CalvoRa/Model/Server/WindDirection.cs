/*
 * Averages wind direction as a vector mean: each sample becomes a vector whose length is its speed
 * and whose angle is its direction, the vectors are summed, and the angle of the sum is the
 * result, in [0, 360). GetAverageDirectionInDegrees does this over an array segment in one pass.
 * SlidingWindow keeps running sums over a fixed number of samples and updates them as it slides
 * forward one sample at a time.
 */
using System;

using Mechanical3.Core;

namespace CalvoRa.Model.Server
{
    using AnemD = Common.AnemometerData;

    public static class WindDirection
    {
        #region enhanced

        public static double GetAverageDirectionInDegrees(AnemD[] data)
        {
            return GetAverageDirectionInDegrees(data, 0, data.Length);
        }

        public static double GetAverageDirectionInDegrees(AnemD[] data, int startIndex, int count)
        {
            // we need this, since when we average linear values: over the
            // 0/360 degrees wind direction jump we would get nonsensical values:
            // e.g.: (0 + 360)/2 = 360/2 = 180! obviously there's a lot wrong here.
            // see: https://en.wikipedia.org/wiki/Mean_of_circular_quantities
            //      https://rosettacode.org/wiki/Averages/Mean_angle
            if (data.NullReference() || data.Length == 0)
            {
                throw new ArgumentException().Store(nameof(data.Length), data?.Length);
            }

            // The segment [startIndex, startIndex + count) must lie inside the array. A count of
            // zero is allowed; it leaves both sums at zero, which Atan2 turns into 0 degrees.
            if (startIndex < 0 || count < 0 || startIndex + count > data.Length)
            {
                throw new ArgumentException($"Invalid array segment! (start: {startIndex}; count: {count})");
            }

            double sumX = 0.0, sumY = 0.0;

            for (int i = startIndex; i < startIndex + count; i++)
            {
                AnemD ad = data[i];
                double alpha = ToRadians(ad.DirectionInDegrees);

                // Weighting by speed lets strong wind dominate. Equal speeds at 350 and 10 degrees
                // cancel in Y and average to 0.
                double x = ad.SpeedInKmh * Math.Cos(alpha);
                double y = ad.SpeedInKmh * Math.Sin(alpha);

                sumX += x;
                sumY += y;
            }

            double avgAngleRad = Math.Atan2(sumY, sumX);
            double avgAngleDeg = ToDegrees(avgAngleRad);

            // Atan2 returns (-180, 180]; negative results are shifted into [0, 360).
            if (avgAngleDeg < 0.0)
                return avgAngleDeg + 360d;

            return avgAngleDeg;
        }

        private static double ToRadians(double degrees)
        {
            return degrees * Math.PI / 180.0;
        }

        private static double ToDegrees(double radians)
        {
            return radians * 180.0 / Math.PI;
        }

        #endregion

        /// <summary>
        /// Holds the vector sums of a contiguous run of samples. Its length in samples is fixed
        /// when it is created, so later windows need not span exactly one minute.
        /// </summary>
        public class SlidingWindow
        {
            private static readonly TimeSpan WindowDuration = TimeSpan.FromMinutes(1.0);

            private readonly AnemD[] array;
            private int firstIndex;
            private int centerIndex;
            private int lastIndex;
            private double sumX;
            private double sumY;
            private readonly double epsilon;

            private SlidingWindow(AnemD[] data, int wndSize)
            {
                array = data;
                Size = wndSize;
                firstIndex = 0;
                // The window covers indices 0 to wndSize - 1 and reports the time of its middle
                // sample.
                lastIndex = wndSize - 1;
                centerIndex = wndSize / 2;

                sumX = 0.0;
                sumY = 0.0;

                for (int i = 0; i < Size; i++)
                {
                    GetXY(in array[i], out double x, out double y);

                    this.sumX += x;
                    this.sumY += y;
                }

                // The tolerance grows with window size; for example, 12 samples give 2.4e-11.
                // AdvanceWindow snaps sums within it to exact zero, so rounding residue from
                // repeated adding and subtracting is not read as a direction.
                epsilon = 1.0e-012;
                epsilon *= Size * 2;
            }

            public static SlidingWindow CreateFirstWindow(AnemD[] data)
            {
                if (data == null || data.Length == 0)
                    throw new ArgumentException("Empty array!");

                // Size becomes the index of the first sample at least one minute after the first
                // one, so the window holds the samples strictly within that minute. For example,
                // samples every 10 s give index 6 and six samples.
                int idx = 0;

                for (int i = 1; i < data.Length; i++)
                {
                    TimeSpan ts = data[i].Timestamp - data[0].Timestamp;

                    if (ts >= WindowDuration)
                    {
                        idx = i;
                        break;
                    }
                }

                // Thrown when no sample lies a full minute after the first, including for a
                // one-sample array.
                if (idx == 0)
                    throw new ArgumentException("The measurement is too short!");

                return new SlidingWindow(data, idx);
            }

            public int Size { get; }

            public DateTime Timestamp => array[centerIndex].Timestamp;

            public double DirectionInDegrees
            {
                get
                {
                    double avgAngleDeg = ToDegrees(Math.Atan2(sumY, sumX));

                    if (avgAngleDeg < 0.0)
                        return avgAngleDeg + 360d;

                    return avgAngleDeg;
                }
            }

            /// <summary>
            /// Advances window to the next sample.
            /// </summary>
            /// <returns></returns>
            public bool AdvanceWindow()
            {
                // advance sum, remove first sample, add last sample
                int newLastIdx = lastIndex + 1;

                // At the end of the array the window stays put, and false tells the caller to stop
                // iterating.
                if (newLastIdx >= array.Length)
                {
                    return false;
                }

                AnemD f = array[firstIndex];
                GetXY(in f, out double fx, out double fy);

                AnemD l = array[newLastIdx];
                GetXY(in l, out double lx, out double ly);

                // Removes the oldest sample's vector and adds the incoming one, keeping the sum
                // over exactly Size samples.
                sumX = sumX - fx + lx;
                sumY = sumY - fy + ly;

                if (sumX < epsilon && sumX > -epsilon)
                {
                    sumX = 0.0;
                }

                if (sumY < epsilon && sumY > -epsilon)
                {
                    sumY = 0.0;
                }

                firstIndex += 1;
                centerIndex += 1;
                lastIndex += 1;
                return true;
            }

            private static void GetXY(in AnemD d, out double x, out double y)
            {
                double alphaRadians = ToRadians(d.DirectionInDegrees);

                x = d.SpeedInKmh * Math.Cos(alphaRadians);
                y = d.SpeedInKmh * Math.Sin(alphaRadians);
            }
        }
    }
}
