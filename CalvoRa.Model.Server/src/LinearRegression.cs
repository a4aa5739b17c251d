/*
 * Fits a line through the origin, y = m·x, by least squares, with m = Σxy / Σxx. A second fitter
 * first fits that line, then drops points that lie far below it and fits again. Calculate takes
 * the points by ref so that a fitter can hand back the reduced array it actually used. Point
 * rejects NaN and infinite coordinates, so the sums only ever see finite values.
 */
using Mechanical3.Core;
using System;
using System.Collections.Generic;
using System.Linq;

namespace CalvoRa.Model.Server
{
	public static class LinearRegression
	{
		public struct Point
		{
			public double X { get; }
			public double Y { get; }

			public Point(double x, double y)
			{
				if(double.IsNaN(x) || double.IsInfinity(x))
					throw new ArgumentException().Store(nameof(x), x);

				if(double.IsNaN(y) || double.IsInfinity(y))
					throw new ArgumentException().Store(nameof(y), y);

				this.X = x;
				this.Y = y;
			}
		}

		public interface ILinearRegression
		{
			/// <summary>
			/// The points array may be replaced by the implementation, so callers should read it
			/// again after the call.
			/// </summary>
			void Calculate(ref Point[] points, out double lineSlope);
		}

        internal class SimpleThroughOrigin: ILinearRegression
        {
            public void Calculate(ref Point[] points, out double lineSlope)
            {
                // This fitter leaves the points array unchanged.
                lineSlope = M(points);
            }

            //https://en.wikipedia.org/wiki/Simple_linear_regression#Fitting_the_regression_line
            //Calculate the sum of x_i y_i

            private static double SumXY(Point[] measurements)
            {
                double sum = 0;
                foreach (Point measurement in measurements)
                {
                    sum += measurement.X * measurement.Y;
                }
                return sum;
            }

            //https://en.wikipedia.org/wiki/Simple_linear_regression#Fitting_the_regression_line
            //Calculate the sum of x_i^2.

            internal static double SumXX(Point[] measurements)
            {
                double sum = 0;
                foreach (Point measurement in measurements)
                {
                    sum += measurement.X * measurement.X;
                }
                return sum;
            }

            //https://en.wikipedia.org/wiki/Simple_linear_regression#Fitting_the_regression_line
            //Find the line slope

            private static double M(Point[] measurements)
            {
                double sumxy = SumXY(measurements);
                double sumxx = SumXX(measurements);

                // For points (1, 2) and (2, 4.2): Σxy = 10.4 and Σxx = 5, so m = 2.08. When every
                // X is zero, or the array is empty, Σxx is 0 and the double division gives NaN or
                // infinity rather than throwing.
                double m = sumxy / sumxx;

                return m;
            }
            //https://en.wikipedia.org/wiki/Simple_linear_regression#Fitting_the_regression_line
            //Calculate the sum for the variance

            private static double SumDiff(Point[] measurements)
            {
                double m = M(measurements);
                double sum = 0;
                foreach (Point measurement in measurements)
                {
                    // The residual is measured vertically from the fitted line, and squared.
                    double v = measurement.Y - m * measurement.X;
                    sum += v * v;
                }

                return sum;
            }

            //https://en.wikipedia.org/wiki/Simple_linear_regression#Fitting_the_regression_line
            //Calculate variance

            internal static double Sr2(Point[] measurements)
            {
                double sôm = SumDiff(measurements);
                double n = measurements.Length;
                // This is the residual variance, divided by n − 1 rather than by n.
                double variance = sôm / (n - 1);
                return variance;
            }
        }

        public class SimpleWithoutOutliers: ILinearRegression
        {
            public void Calculate(ref Point[] points, out double lineSlope)
            {
                simple.Calculate(ref points, out double simpleSlope);
                var quantileCalc = new BoxplotCollection<Point>(1.65);

                foreach (Point pt in points)
                    quantileCalc.Add(simpleSlope * pt.X - pt.Y, pt);
                quantileCalc.Calculate(false);

                // The limit is 5 % of the points, and Math.Round rounds halves to even: 30 points
                // give 1.5, so 2 may be removed; 50 points give 2.5, so also 2.
                int allowedOutliers = (int)Math.Round(points.Length * 0.05);

                List<KeyValuePair<double, Point>> outliers = quantileCalc.GetOutliers().ToList();

                // Only outliers below the line can be removed; outliers above it stay in the fit.
                var outliersBelowSlope = outliers.Where((KeyValuePair<double, Point> pair) => pair.Key > 0).ToList();

				if(outliersBelowSlope.Count > allowedOutliers)
				{
					// When there are too many candidates, each is rekeyed by its distance from the
					// boxplot median. They are sorted from farthest to nearest and trimmed from
					// the end, so the allowed number of most extreme points is removed.
					for(int i = 0; i < outliersBelowSlope.Count; ++i)
					{
						var kv = outliersBelowSlope[i];
						outliersBelowSlope[i] = new KeyValuePair<double, Point>(Math.Abs(quantileCalc.Median - kv.Key), kv.Value);
					}

					outliersBelowSlope.Sort((x, y) => y.Key.CompareTo(x.Key));
					while(outliersBelowSlope.Count > allowedOutliers)
						outliersBelowSlope.RemoveAt(outliersBelowSlope.Count - 1);
				}

                // Points are matched by their coordinates, so every point with the same X and Y as
                // a removed outlier is dropped too, duplicates included.
                points = points.Where((Point pt) => outliersBelowSlope.FirstOrNullable((o) => o.Value.X == pt.X && o.Value.Y == pt.Y).HasValue == false).ToArray();

                // The second fit runs on the filtered array, which the caller now receives through
                // points.
                simple.Calculate(ref points, out lineSlope);
            }

            private readonly SimpleThroughOrigin simple = new SimpleThroughOrigin();
            /// <summary>
            /// The shared instance holds no per-call state besides its inner fitter, which keeps
            /// none either.
            /// </summary>
            public static readonly SimpleWithoutOutliers Default = new SimpleWithoutOutliers();
        }
    }
}
