/*
 * Fits lines through the origin of tilt (Alpha) or strain against wind pressure, drops outlying
 * points, and turns the fitted slope into a critical wind pressure with an error term. Both public
 * entry points go through the private Calculate, which runs the outlier-filtering regression and
 * maps the kept regression points back to their DataPoint records. The error helpers then read
 * residual sums from those same kept points. The alpha path fits twice: first on everything, then
 * only on points lying on or above the first line. Two further helpers return Pearson correlation
 * coefficients for the alpha and strain series.
 */
namespace CalvoRa.Model.Server
{
    using static CalvoRa.Model.Server.Algorithm;
    using CalvoRa.Model.Common;
    using Mechanical3.Core;
    using System;
    using System.Linq;

    public static class CriticalWindPressure
    {
        private const double C1 = 1.2;
        private const double C2 = 1.3540961408259988;
        private const double C95 = 1.959964;

        /// <summary>
        /// DIN 1055-4:2005-03, Abschnitt 10.6.3
        /// </summary>
        /// <param name="measurements"></param>
        /// <param name="lineSlope"></param>
        /// <param name="Pcritical"></param>
        /// <returns></returns>
        private static double GetAlphaRegressionError(LinearRegression.Point[] measurements, double lineSlope, double Pcritical)
        {
            double Sr2 = LinearRegression.SimpleThroughOrigin.Sr2(measurements);
            double sum_xx = LinearRegression.SimpleThroughOrigin.SumXX(measurements);

            // Standard error of a slope through the origin: sqrt(Sr2 * Σx²) / Σx² equals sqrt(Sr2
            // / Σx²). For example, Sr2 = 4 and Σx² = 100 give sqrt(400) / 100 = 0.2.
            double xff_c = Math.Sqrt(Sr2 * sum_xx) / sum_xx;
            // Dividing by the slope makes the doubled error relative, so Pdiff below grows in
            // proportion to Pcritical.
            double alpha = 2 * xff_c / lineSlope;

            double Pdiff = C95 * alpha * Pcritical;

            return Pdiff;
        }

        private static double GetStrainRegressionError(LinearRegression.Point[] measurements)
        {
            double Sr2 = LinearRegression.SimpleThroughOrigin.Sr2(measurements);
            double sum_xx = LinearRegression.SimpleThroughOrigin.SumXX(measurements);

            // Same slope standard error as in GetAlphaRegressionError, but kept in slope units so
            // CalculateStrain can add it directly to m.
            double s = Math.Sqrt(Sr2 * sum_xx) / sum_xx;

            double sError = C95 * s;

            return sError;
        }

        /// <summary>
        /// Calculates the regression slope without outliers and returns the remaining points and measurements.
        /// </summary>
        private static void Calculate(
            DataPoint[] allMeasurements,
            Func<DataPoint, LinearRegression.Point> getPoint,
            out double m, out LinearRegression.Point[] filteredPoints, out DataPoint[] filteredMeasurements)
        {
            if(allMeasurements.NullOrEmpty())
                throw NamedArgumentException.From(nameof(allMeasurements)).StoreFileLine();
            if(getPoint.NullReference())
                throw new ArgumentNullException(nameof(getPoint));

            // A copy goes to the regression because it takes the array by ref and may reassign it;
            // the filtered outputs below are read from whatever array it hands back.
            var points = allMeasurements.Select(getPoint).ToArray();

            LinearRegression.Point[] measurements = new LinearRegression.Point[points.Length];
            Array.Copy(points, measurements, points.Length);
            var instance = LinearRegression.SimpleWithoutOutliers.Default;
            instance.Calculate(ref measurements, out m);

            filteredMeasurements = new DataPoint[measurements.Length];
            // Each kept point is matched to the first DataPoint with exactly equal X and Y, so
            // duplicate measurements map to the same record; this costs one scan of the input per
            // kept point.
            for(int i = 0; i < measurements.Length; i++)
                filteredMeasurements[i] = allMeasurements.First(data =>
                    {
                        var pt = getPoint(data);
                        return pt.X == measurements[i].X &&
                               pt.Y == measurements[i].Y;
                    });

            filteredPoints = measurements;
        }

        /// <summary>
        /// Calculates the critical wind pressure.
        /// </summary>
        public static void CalculateCriticalWindPressure(
            DataPoint[] allMeasurements,
            out DataPoint[] filteredMeasurements,
            out double m,
            out double Pcritical,
            out double PcriticalError)
        {
            // First pass fits Alpha against wind pressure over all data; only its slope is used,
            // because the second pass overwrites the filtered outputs.
            Calculate(allMeasurements, dataPoint => new LinearRegression.Point(dataPoint.WindPressureInPa, dataPoint.Alpha), out m, out LinearRegression.Point[] measurements, out filteredMeasurements);

            // The slope is copied into a local because an out parameter cannot be captured in a
            // lambda.
            var tmp_m = m;

            // Second pass keeps only points on or above the first line (Alpha >= P * m) and
            // refits, so its slope replaces the first one; an empty selection reaches Calculate's
            // argument check.
            Calculate(
                allMeasurements.Where(pt => pt.Alpha >= (pt.WindPressureInPa * tmp_m)).ToArray(),
                dataPoint => new LinearRegression.Point(dataPoint.WindPressureInPa, dataPoint.Alpha),
                out m, out measurements, out filteredMeasurements);

            // Used only for the exception message; the largest pressure is passed through
            // GetWindSpeedInKmh, so the value it holds is a speed.
            float windPressureMax = (float)AnemometerData.GetWindSpeedInKmh(allMeasurements.Max(p => p.WindPressureInPa));

            if(m == 0)
                throw new LowWindPressureException(windPressureMax);

            // Critical pressure is inversely proportional to the second-pass slope, so doubling m
            // halves Pcritical.
            Pcritical = 1.6249153689911986 / m;

            PcriticalError = GetAlphaRegressionError(measurements, m, Pcritical);
        }

        public static void CalculateStrain(
            DataPoint[] allMeasurements,
            double elasticLimit,
            out DataPoint[] filteredMeasurements,
            out double m,
            out double Pcritical,
            out double PcriticalError)
        {
            if(allMeasurements.NullOrEmpty())
                throw NamedArgumentException.From(nameof(allMeasurements)).StoreFileLine();
            // Only the first record is checked, but the projection below reads Strain.Value on
            // every record, so every record must carry a strain value.
            if(!allMeasurements[0].Strain.HasValue)
                throw new ArgumentException("Strain values must be available!");

            Calculate(allMeasurements, dataPoint => new LinearRegression.Point(dataPoint.WindPressureInPa, dataPoint.Strain.Value), out m, out LinearRegression.Point[] measurements, out filteredMeasurements);

            // Unlike the alpha path, a zero slope gives NaN results here instead of an exception.
            if(m == 0)
            {
                Pcritical = double.NaN;
                PcriticalError = double.NaN;
                return;
            }

            // Example: elasticLimit 0.5 and m 0.01 give Pcritical = 2.4 * 0.5 / 0.01 = 120.
            Pcritical = 2.4 * elasticLimit / m;

            double yError = GetStrainRegressionError(measurements);
            // Pressure at the steeper slope m + yError; the error is how far this falls below
            // Pcritical. With yError 0.01 in the example above, 1.2 / 0.02 = 60, giving an error
            // of 60.
            double PCriticalMax = (2.4 * elasticLimit) / (m + yError);
            PcriticalError = Pcritical - PCriticalMax;
        }

        /// <summary>
        /// Returns the correlation coefficient between the fitted line and the measured data.
        /// </summary>
        /// <param name="measurements"></param>
        /// <returns></returns>
        public static double CalculateCorrelationCoefficient_Alpha(DataPoint[] measurements)
        {
            // Pearson correlation taken about the means, not about the through-origin line. An
            // empty array makes Average throw, and constant pressure or Alpha makes the result 0 /
            // 0, which is NaN.
            double averageX = measurements.Average(m => m.WindPressureInPa);
            double averageY = measurements.Average(m => m.Alpha);
            double d1 = 0;
            double d2 = 0;
            double s = 0;
            foreach(var m in measurements)
            {
                var dx = (m.WindPressureInPa - averageX);
                var dy = (m.Alpha - averageY);
                d1 += dx * dx;
                d2 += dy * dy;
                s += dx * dy;
            }

            return s / Math.Sqrt(d1 * d2);
        }

        /// <summary>
        /// Returns the correlation coefficient between the fitted line and the measured data.
        /// </summary>
        /// <param name="dataPoints"></param>
        /// <returns></returns>
        public static double CalculateCorrelationCoefficient_Strain(DataPoint[] dataPoints)
        {
            // Records without strain are skipped. The query is lazy, so both Average calls and the
            // loop each evaluate it again.
            var measurements = dataPoints.Where(m => m.Strain.HasValue);
            double averageX = measurements.Average(m => m.WindPressureInPa);
            double averageY = measurements.Average(m => m.Strain.Value);
            double d1 = 0;
            double d2 = 0;
            double s = 0;
            foreach(var m in measurements)
            {
                var dx = (m.WindPressureInPa - averageX);
                var dy = (m.Strain.Value - averageY);
                d1 += dx * dx;
                d2 += dy * dy;
                s += dx * dy;
            }

            return s / Math.Sqrt(d1 * d2);
        }
    }
}
