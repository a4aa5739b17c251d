/*
 * Fits a straight line through the origin, y = m·x, to finite points by least squares, and offers
 * a variant that fits twice. The variant fits once and ranks each point's residual with a boxplot
 * collection. It then drops at most about 5% of the points that lie below the first line as
 * outliers, refits on the rest, and hands the filtered array back through the ref parameter.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Mechanical3.Core;

namespace CalvoRa.Model.Server
{
    public static class LinearRegression
    {
        /// <summary>
        /// Passed to every BoxplotCollection built for the outlier pass.
        /// </summary>
        private const double confInterval = 1.65;

        public struct Point
        {
            private readonly double x;
            private readonly double y;

            /// <summary>
            /// Rejects NaN and infinite coordinates, so every point summed by the regression is
            /// finite.
            /// </summary>
            public Point(double x, double y)
            {
                if (double.IsNaN(x) || double.IsInfinity(x))
                    throw new ArgumentException().Store(nameof(x), x);

                if (double.IsNaN(y) || double.IsInfinity(y))
                    throw new ArgumentException().Store(nameof(y), y);

                this.x = x;
                this.y = y;
            }

            public double X => x;

            public double Y => y;
        }

        public interface ILinearRegression
        {
            void Calculate(ref Point[] points, out double lineSlope);
        }

        internal class SimpleThroughOrigin : ILinearRegression
        {
            public void Calculate(ref Point[] points, out double lineSlope)
            {
                // Leaves the array untouched; only the slope is written.
                lineSlope = M(points);
            }

            private static double SumXY(Point[] measurements)
            {
                double accu = 0.0;

                foreach (Point m in measurements)
                {
                    accu += (m.X * m.Y);
                }

                return accu;
            }

            internal static double SumXX(Point[] measurements)
            {
                double accu = 0.0;

                foreach (Point m in measurements)
                {
                    accu += (m.X * m.X);
                }

                return accu;
            }

            /// <summary>
            /// Least-squares slope through the origin, sum(xy)/sum(xx). For example, (1,2) and
            /// (2,3) give 8/5 = 1.6. With no points, or with every X zero, this is 0/0 and yields
            /// NaN instead of throwing.
            /// </summary>
            private static double M(Point[] measurements)
            {
                double sumXY = SumXY(measurements);
                double sumXX = SumXX(measurements);
                return sumXY / sumXX;
            }

            /// <summary>
            /// Sum of the squared vertical distances of the points from the fitted line.
            /// </summary>
            private static double SumDiff(Point[] measurements)
            {
                double m = M(measurements);
                double accu = 0.0;

                foreach (Point pt in measurements)
                {
                    double yp = m * pt.X;
                    double x = pt.Y - yp;

                    accu += x * x;
                }

                return accu;
            }

            /// <summary>
            /// Residual error.
            /// </summary>
            internal static double Sr2(Point[] measurements)
            {
                double sumDiff = SumDiff(measurements);
                double len = measurements.Length;

                // Divides by n - 1, so a single point gives a zero denominator.
                return sumDiff / (len - 1);
            }
        }

        public class SimpleWithoutOutliers : ILinearRegression
        {
            private readonly SimpleThroughOrigin simple = new SimpleThroughOrigin();

            public static readonly SimpleWithoutOutliers Default = new SimpleWithoutOutliers();

            public void Calculate(ref Point[] points, out double lineSlope)
            {
                // PASS #1
                simple.Calculate(ref points, out double slopePass1);

                BoxplotCollection<Point> col = new BoxplotCollection<Point>(confInterval);

                foreach (Point pt in points)
                {
                    // A positive key (fitted minus measured Y) means the point lies below the
                    // first-pass line.
                    double measuredY = slopePass1 * pt.X;
                    col.Add(measuredY - pt.Y, pt);
                }

                col.Calculate(false);

                // eliminate outliers
                int percentage = (int)Math.Round(points.Length * 0.05);
                var outliersBelowLine = col.GetOutliers().ToList();
                // Only outliers below the line are candidates; those above it are always kept.
                var outliersBelowSlope = outliersBelowLine.Where(pair => pair.Key > 0).ToList();

                // With more candidates than the cap, only the cap's worth farthest from the
                // residual median are kept for removal; otherwise every candidate is removed.
                if (outliersBelowSlope.Count > percentage)
                {
                    for (int i = 0; i < outliersBelowSlope.Count; i++)
                    {
                        var pair = outliersBelowSlope[i];
                        outliersBelowSlope[i] = new KeyValuePair<double, Point>(Math.Abs(col.Median - pair.Key), pair.Value);
                    }

                    outliersBelowSlope.Sort((x, y) => y.Key.CompareTo(x.Key));

                    while (outliersBelowSlope.Count > percentage)
                    {
                        outliersBelowSlope.RemoveAt(outliersBelowSlope.Count - 1);
                    }
                }

                // Removes every point whose X and Y exactly equal a chosen outlier, so duplicates
                // of an outlier go too. The caller's array reference is replaced.
                points = points.Where(pt => !outliersBelowSlope.FirstOrNullable(o => o.Value.X == pt.X && o.Value.Y == pt.Y).HasValue).ToArray();

                // PASS #2
                simple.Calculate(ref points, out lineSlope);
                return;
            }
        }
    }
}
