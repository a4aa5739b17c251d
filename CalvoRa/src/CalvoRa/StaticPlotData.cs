using System;
using System.Linq;
using CalvoRa.Model.Common;
using static CalvoRa.Model.Server.WindDirection;

namespace CalvoRa
{
    /// <summary>
    /// Data and metadata for static time-series plots.
    /// </summary>
    public class StaticPlotData
    {
        /// <summary>
        /// Rolling median window size used for wind speed, wind direction, etc. calculations.
        /// This number is used to calculate the time span covered by individual windows.
        /// </summary>
        public const int RollingMedianWindowSize = 3001;

        /// <summary>
        /// Initializes a new instance of the <see cref="StaticPlotData"/> class.
        /// </summary>
        /// <param name="y">The y values to plot.</param>
        /// <param name="count">Number of valid items in the array.</param>
        /// <param name="firstTimestamp">The timestamp of the first item.</param>
        /// <param name="lastTimestamp">The timestamp of the last item.</param>
        /// <param name="sampleRateInHz">The sample rate in hertz.</param>
        /// <param name="yTickFormatter">The formatter to use for plot Y ticks, if any.</param>
        public StaticPlotData(float[] y, int count, DateTime firstTimestamp, DateTime lastTimestamp, double sampleRateInHz, Func<double, string> yTickFormatter = null)
        {
            // The first four checks run before the count check, so an empty array reports "null or
            // empty" rather than a count error.
            if (y == null || y.Length == 0)
            {
                throw new ArgumentException($"Array \"{nameof(y)}\" is null or empty!");
            }

            // Count may be smaller than the array; only the first count items are scanned for the
            // axis range.
            if (count < 0 || count > y.Length)
            {
                throw new ArgumentException($"{count} items expected, but the array is too small! ({nameof(y)}: {y})");
            }

            // Unspecified kinds are rejected because ToUniversalTime would otherwise treat them as
            // local time and shift them silently.
            if (firstTimestamp.Kind == DateTimeKind.Unspecified
             || lastTimestamp.Kind == DateTimeKind.Unspecified)
            {
                throw new ArgumentException("DateTimeKind.Unspecified is not supported!");
            }

            // Equal timestamps would give a zero duration and an infinite sample rate in
            // GetSampleRateInHz.
            if (firstTimestamp >= lastTimestamp)
            {
                throw new ArgumentException("Invalid timestamps!");
            }

            if (double.IsNaN(sampleRateInHz) || double.IsInfinity(sampleRateInHz) || sampleRateInHz <= 0)
            {
                throw new ArgumentOutOfRangeException(nameof(sampleRateInHz));
            }

            // Zero items is rejected here, so the zero-count branch in FindMinMax is never reached
            // from this constructor.
            if (count == 0)
            {
                throw new ArgumentException("Data count must be positive!");
            }

            Y = y;
            Count = count;
            SampleRateInHz = sampleRateInHz;
            // Both timestamps are stored in UTC, so callers may pass local or UTC values.
            FirstDataTimestamp = firstTimestamp.ToUniversalTime();
            LastDataTimestamp = lastTimestamp.ToUniversalTime();
            FindMinMax(y, count, out float min, out float max);
            FullYAxis = ((double)min, (double)max);
            YTickFormatter = yTickFormatter;
        }

        /// <summary>
        /// Gets the y values.
        /// </summary>
        public float[] Y { get; }

        /// <summary>
        /// Gets the count of the valid items in <see cref="Y"/>.
        /// </summary>
        public int Count { get; }

        /// <summary>
        /// Gets the timestamp of the first item.
        /// </summary>
        public DateTime FirstDataTimestamp { get; }

        /// <summary>
        /// Gets the timestamp of the last item.
        /// </summary>
        public DateTime LastDataTimestamp { get; }

        /// <summary>
        /// Gets the sample rate in hertz.
        /// </summary>
        public double SampleRateInHz { get; }

        /// <summary>
        /// Gets the full Y axis range.
        /// </summary>
        public (double min, double max) FullYAxis { get; }

        /// <summary>
        /// Gets the formatter to use for plot Y ticks, if any.
        /// </summary>
        public Func<double, string> YTickFormatter { get; }

        /// <summary>
        /// Scans only the first count items; with count 0 both outputs are 0 instead of the
        /// MaxValue/MinValue sentinels.
        /// </summary>
        private static void FindMinMax(float[] array, int count, out float min, out float max)
        {
            if (count == 0)
            {
                min = max = 0;
                return;
            }

            min = float.MaxValue;
            max = float.MinValue;

            for (int i = 0; i < count; i++)
            {
                if (array[i] > max)
                {
                    max = array[i];
                }

                if (array[i] < min)
                {
                    min = array[i];
                }
            }
        }

        /// <summary>
        /// Creates a new instance of <see cref="StaticPlotData"/> containing wind speed values.
        /// </summary>
        /// <param name="data">Anemometer data.</param>
        /// <returns>A new instance of <see cref="StaticPlotData"/> containing wind speed values.</returns>
        public static StaticPlotData FromWindSpeed(AnemometerData[] data)
        {
            // One sample gives no time span, and the constructor would reject equal timestamps, so
            // at least two are required.
            if ((data?.Length ?? 0) <= 1)
            {
                throw new RollingMedian.InputTooShortException();
            }

            float[] plotData = data.Select(d => d.SpeedInKmh).ToArray();
            DateTime minTimestamp = data[0].Timestamp;
            DateTime maxTimestamp = data[data.Length - 1].Timestamp;
            // The rate divides sample count by the span, not by the interval count: 11 samples
            // over 10 s give 1.1 Hz, not 1 Hz.
            double sampleRateInHz = GetSampleRateInHz(minTimestamp, maxTimestamp, data.Length);
            return new StaticPlotData(plotData, plotData.Length, minTimestamp, maxTimestamp, sampleRateInHz);
        }

        /// <summary>
        /// Creates a new instance of <see cref="StaticPlotData"/> containing wind direction values.
        /// </summary>
        /// <param name="data">Anemometer data.</param>
        /// <returns>A new instance of <see cref="StaticPlotData"/> containing wind direction values.</returns>
        public static StaticPlotData FromWindDirection(AnemometerData[] data)
        {
            if ((data?.Length ?? 0) <= 1)
            {
                throw new RollingMedian.InputTooShortException();
            }

            // Each plotted point is one window, so the output has data.Length - window.Size + 1
            // values, one for the first window and one per advance.
            SlidingWindow window = SlidingWindow.CreateFirstWindow(data);
            float[] plotData = new float[data.Length - window.Size + 1];
            plotData[0] = (float)window.DirectionInDegrees;
            double prev = plotData[0];
            DateTime minTimestamp = window.Timestamp;
            int plotIndex = 1;

            while (window.AdvanceWindow())
            {
                double curr = window.DirectionInDegrees;
                // Crossings of the 0/360 boundary are unwrapped against the previous plotted
                // value, so the line continues above 360 or below 0 instead of jumping across the
                // plot.
                double newPrev = SmoothOutAngleChanges(prev, curr);
                // A zero result keeps the previous value, so an exact 0° reading repeats the last
                // point.
                if (newPrev != 0)
                {
                    prev = newPrev;
                }

                plotData[plotIndex++] = (float)prev;
            }

            DateTime maxTimestamp = window.Timestamp;
            double sampleRateInHz = GetSampleRateInHz(minTimestamp, maxTimestamp, plotData.Length);
            return new StaticPlotData(plotData, plotData.Length, minTimestamp, maxTimestamp, sampleRateInHz);
        }

        /// <summary>
        /// Example: prev 355, curr 5 gives 365; prev 5, curr 355 gives -5. Outside those bands curr
        /// is returned unchanged, so a plotted value that has drifted past the bands is not
        /// unwrapped further.
        /// </summary>
        private static double SmoothOutAngleChanges(double prev, double curr)
        {
            if (prev >= 350 && curr <= 100)
            {
                curr += 360;
            }
            else if (prev <= 10 && curr >= 260)
            {
                curr -= 360;
            }

            return curr;
        }

        /// <summary>
        /// Creates three instances of <see cref="StaticPlotData"/> containing inclinometer values.
        /// </summary>
        /// <param name="rawData">Raw inclinometer data.</param>
        /// <param name="filteredData">Filtered inclinometer data.</param>
        /// <param name="xPlot">The X plot data.</param>
        /// <param name="yPlot">The Y plot data.</param>
        /// <param name="totalPlot">The total plot data.</param>
        /// <param name="culledData">10x smaller sample of the filtered data.</param>
        public static void FromInclinometer(InclinometerData[] rawData, out InclinometerData[] filteredData, out StaticPlotData xPlot, out StaticPlotData yPlot, out StaticPlotData totalPlot, out InclinometerData[] culledData)
        {
            if (rawData == null || rawData.Length == 0)
            {
                throw new ArgumentException();
            }

            // One filter instance serves both axes; it holds only the window size, so reuse
            // between calls is safe.
            RollingMedian.BaselineDriftCorrection filter = new RollingMedian.BaselineDriftCorrection(RollingMedianWindowSize);
            float[] xArray = GetArray(rawData, d => d.X, filter);
            float[] yArray = GetArray(rawData, d => d.Y, filter);

            filteredData = new InclinometerData[xArray.Length];
            // Filtered item i lines up with raw item i + windowSize/2, the centre of its window;
            // with 3001 that offset is 1500.
            filter.GetArrayParameters(rawData.Length, out int rawDataOutputCount, out int rawDataFirstPassIndex);
            for (int i = 0; i < filteredData.Length; i++)
            {
                InclinometerData raw = rawData[rawDataFirstPassIndex + i];
                filteredData[i] = new InclinometerData(raw.Timestamp, xArray[i], yArray[i]);
            }

            float[] totalArray = new float[xArray.Length];

            // Integer division drops a final partial group of fewer than 10 points.
            culledData = new InclinometerData[xArray.Length / 10];
            float maxTotal = float.MinValue;
            int maxTotalIndex = -1;
            int culledIndex = 0;

            for (int i = 0; i < totalArray.Length; i++)
            {
                totalArray[i] = InclinometerData.GetTotal(xArray[i], yArray[i]);
                // Using >= means the last of several equal peaks in a group is the one kept.
                if (totalArray[i] >= maxTotal)
                {
                    maxTotal = totalArray[i];
                    maxTotalIndex = i;
                }

                // After every 10th point the group's peak total is kept and the tracking resets;
                // maxTotalIndex is always set by then because the first comparison with MinValue
                // succeeds unless the total is NaN.
                if ((i + 1) % 10 == 0)
                {
                    DateTime timestamp = rawData[rawDataFirstPassIndex + maxTotalIndex].Timestamp;
                    culledData[culledIndex++] = new InclinometerData(timestamp, xArray[maxTotalIndex], yArray[maxTotalIndex]);
                    maxTotal = float.MinValue;
                    maxTotalIndex = -1;
                }
            }

            DateTime minTimestamp = rawData[rawDataFirstPassIndex].Timestamp;
            // The plot spans the centres of the first and last windows, not the whole raw record.
            DateTime maxTimestamp = rawData[rawDataFirstPassIndex + yArray.Length - 1].Timestamp;
            double sampleRateInHz = GetSampleRateInHz(minTimestamp, maxTimestamp, yArray.Length);
            xPlot = new StaticPlotData(xArray, xArray.Length, minTimestamp, maxTimestamp, sampleRateInHz);
            yPlot = new StaticPlotData(yArray, yArray.Length, minTimestamp, maxTimestamp, sampleRateInHz);
            totalPlot = new StaticPlotData(totalArray, totalArray.Length, minTimestamp, maxTimestamp, sampleRateInHz);
        }

        /// <summary>
        /// Creates three instances of <see cref="StaticPlotData"/> containing elastometer values.
        /// </summary>
        /// <param name="rawData">Raw elastometer data.</param>
        /// <param name="filteredData">Filtered elastometer data.</param>
        /// <param name="plot1">The Strain #1 plot data.</param>
        /// <param name="plot2">The Strain #2 plot data.</param>
        /// <param name="totalPlot">The total plot data.</param>
        public static void FromElastometer(ElastometerData[] rawData, out ElastometerData[] filteredData, out StaticPlotData plot1, out StaticPlotData plot2, out StaticPlotData totalPlot)
        {
            if (rawData == null || rawData.Length == 0)
            {
                throw new ArgumentException();
            }

            RollingMedian.BaselineDriftCorrection filter = new RollingMedian.BaselineDriftCorrection(RollingMedianWindowSize);
            float[] elastometer1Array = GetArray(rawData, d => d.Strain1, filter);
            float[] elastometer2Array = GetArray(rawData, d => d.Strain2, filter);

            filteredData = new ElastometerData[elastometer1Array.Length];
            // As with the inclinometer, filtered item i is paired with the raw timestamp at the
            // window centre.
            filter.GetArrayParameters(rawData.Length, out int rawDataOutputCount, out int rawDataFirstPassIndex);
            for (int i = 0; i < filteredData.Length; i++)
            {
                ElastometerData raw = rawData[rawDataFirstPassIndex + i];
                filteredData[i] = ElastometerData.FromBaselineCorrection(raw.Timestamp, elastometer1Array[i], elastometer2Array[i]);
            }

            float[] totalArray = new float[elastometer1Array.Length];
            for (int i = 0; i < totalArray.Length; i++)
            {
                totalArray[i] = ElastometerData.GetTotal(elastometer1Array[i], elastometer2Array[i]);
            }

            DateTime minTimestamp = rawData[rawDataFirstPassIndex].Timestamp;
            DateTime maxTimestamp = rawData[rawDataFirstPassIndex + elastometer2Array.Length - 1].Timestamp;
            double sampleRateInHz = GetSampleRateInHz(minTimestamp, maxTimestamp, elastometer2Array.Length);
            plot1 = new StaticPlotData(elastometer1Array, elastometer1Array.Length, minTimestamp, maxTimestamp, sampleRateInHz, ElastometerYTickFormatter);
            plot2 = new StaticPlotData(elastometer2Array, elastometer2Array.Length, minTimestamp, maxTimestamp, sampleRateInHz, ElastometerYTickFormatter);
            totalPlot = new StaticPlotData(totalArray, totalArray.Length, minTimestamp, maxTimestamp, sampleRateInHz, ElastometerYTickFormatter);
        }

        /// <summary>
        /// Returns count divided by span, so the span must be positive; the constructor rejects
        /// zero or negative spans only after this division has run.
        /// </summary>
        private static double GetSampleRateInHz(DateTime minTimestamp, DateTime maxTimestamp, int dataCount)
        {
            return dataCount / (maxTimestamp - minTimestamp).TotalSeconds;
        }

        private static float[] GetArray<TData>(TData[] data, Func<TData, float> selector, RollingMedian filter)
            where TData : ITimestampedData
        {
            float[] unfiltered = data.Select(selector).ToArray();

            // A null filter returns the raw values unchanged.
            if (filter == null)
            {
                return unfiltered;
            }

            // This throws InputTooShortException when the data holds fewer than windowSize + 2
            // items.
            filter.GetArrayParameters(data.Length, out int outputCount, out int _);
            float[] filtered = new float[outputCount];
            filter.Calculate(unfiltered, unfiltered.Length, filtered);
            return filtered;
        }

        private static string ElastometerYTickFormatter(double tickValue)
        {
            // Ticks are shown multiplied by 1000; rounding to 10 decimals hides float noise such
            // as 0.30000000000000004.
            double rounded = Math.Round(1000 * tickValue, 10);
            // DefaultThreadCurrentCulture may be null, in which case the current culture formats
            // the value.
            return rounded.ToString("G", System.Globalization.CultureInfo.DefaultThreadCurrentCulture);
        }
    }
}
