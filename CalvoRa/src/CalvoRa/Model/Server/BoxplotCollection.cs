using Mechanical3.Core;
using MathNet.Numerics.Statistics;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;

namespace CalvoRa.Model.Server
{
    /// <summary>
    /// Represents a collection of data pairs for use with <see href="https://en.wikipedia.org/wiki/Box_plot">Boxplots</see>, <see href="http://www.atlas.par.uhasselt.be/UserGuide/statistics/robust.htm#tukey">Tukey boxplots</see> and <see href="http://www.atlas.par.uhasselt.be/UserGuide/statistics/robust.htm#adjusted-boxplot">Adjusted boxplot</see>.
    /// </summary>
    /// <remarks>This boxplot implementation is based on ideas from the following two publications:<br />1) <see href="http://vita.had.co.nz/papers/boxplots.pdf">Hadley Wickham and Lisha Stryjewski. 40 years of boxplots. Technical report, Rice University and University of Wisconsin - Madison, 2012.</see><br />2)<see href="http://wis.kuleuven.be/stat/robust/papers/2008/adjboxplot-revision.pdf">M. Hubert , and E. Vandervieren, Computational Statistics and Data Analysis 52 (2008) 5186â€“5201</see></remarks>
    public class BoxplotCollection<T>
        : IReadOnlyCollection<KeyValuePair<double, T>>
    {
        /// <summary>
        ///     The default iqr multiplier.
        /// </summary>
        public const double DefaultIqrMultiplier = 1.5;

        /// <summary>
        /// Represents the underlying collection.
        /// </summary>
        private readonly List<KeyValuePair<double, T>> list;

        /// <summary>
        ///     The iqr multiplier.
        /// </summary>
        private readonly double iqrMultiplier;

        /// <summary>
        ///     The median.
        /// </summary>
        private double median;

        /// <summary>
        ///     The lower quartile.
        /// </summary>
        private double lowerQuartile;

        /// <summary>
        ///     The upper quartile.
        /// </summary>
        private double upperQuartile;

        /// <summary>
        ///     The inter quartile range.
        /// </summary>
        private double iqr;

        /// <summary>
        ///     The lower whisker.
        /// </summary>
        private double lowerWhisker;

        /// <summary>
        ///     The upper whisker.
        /// </summary>
        private double upperWhisker;

        /// <summary>
        ///     True if adjusted.
        /// </summary>
        private bool isAdjusted;

        /// <summary>
        ///     The medcouple.
        /// </summary>
        private double medcouple;

        /// <summary>
        ///     Initializes a new instance of the <see cref="BoxplotCollection{T}"/> class.
        /// </summary>
        /// <param name="iqr_mul">IQR Multiplier.</param>
        /// <exception cref="ArgumentOutOfRangeException">Invalid IQR multiplier!</exception>
        public BoxplotCollection(double iqr_mul = DefaultIqrMultiplier)
        {
            // NaN fails every comparison, so NaN and infinity have to be rejected explicitly; a
            // zero or negative multiplier would put the whiskers inside the box or make them
            // cross.
            if (double.IsNaN(iqr_mul) || double.IsInfinity(iqr_mul)
                || iqr_mul <= 0)
                throw new ArgumentOutOfRangeException(
                    nameof(iqr_mul),
                    iqr_mul,
                    $"Invalid IQR multiplier! ({iqr_mul:R})");

            this.list = new List<KeyValuePair<double, T>>();
            this.iqrMultiplier = iqr_mul;
            this.IsReady = false;
        }

        /// <summary>
        ///     Gets a value indicating whether this run is ready.
        /// </summary>
        /// <value>
        ///     True if this run is ready, false if not.
        /// </value>
        public bool IsReady { get; private set; }

        /// <summary>
        ///     Gets a value indicating whether this run is adjusted.
        /// </summary>
        /// <value>
        ///     True if this run is adjusted, false if not.
        /// </value>
        /// <exception cref="InvalidOperationException">Boxplot data not availabe! Make sure to call Calculate() first!</exception>
        public bool IsAdjusted
        {
            get
            {
                this.ThrowIfNotReady();
                return this.isAdjusted;
            }
        }

        /// <summary>
        ///     Gets the median.
        /// </summary>
        /// <value>
        ///     The median.
        /// </value>
        /// <exception cref="InvalidOperationException">Boxplot data not availabe! Make sure to call Calculate() first!</exception>
        public double Median
        {
            get
            {
                this.ThrowIfNotReady();
                return this.median;
            }
        }

        /// <summary>
        ///     Gets the lower quartile.
        /// </summary>
        /// <value>
        ///     The lower quartile.
        /// </value>
        /// <exception cref="InvalidOperationException">Boxplot data not availabe! Make sure to call Calculate() first!</exception>
        public double LowerQuartile
        {
            get
            {
                this.ThrowIfNotReady();
                return this.lowerQuartile;
            }
        }

        /// <summary>
        ///     Gets the upper quartile.
        /// </summary>
        /// <value>
        ///     The upper quartile.
        /// </value>
        /// <exception cref="InvalidOperationException">Boxplot data not availabe! Make sure to call Calculate() first!</exception>
        public double UpperQuartile
        {
            get
            {
                this.ThrowIfNotReady();
                return this.upperQuartile;
            }
        }

        /// <summary>
        ///     Gets the lower whisker.
        /// </summary>
        /// <value>
        ///     The lower whisker.
        /// </value>
        /// <exception cref="InvalidOperationException">Boxplot data not availabe! Make sure to call Calculate() first!</exception>
        public double LowerWhisker
        {
            get
            {
                this.ThrowIfNotReady();
                return this.lowerWhisker;
            }
        }

        /// <summary>
        ///     Gets the upper whisker.
        /// </summary>
        /// <value>
        ///     The upper whisker.
        /// </value>
        /// <exception cref="InvalidOperationException">Boxplot data not availabe! Make sure to call Calculate() first!</exception>
        public double UpperWhisker
        {
            get
            {
                this.ThrowIfNotReady();
                return this.upperWhisker;
            }
        }

        /// <summary>
        ///     Gets the iqr.
        /// </summary>
        /// <value>
        ///     The iqr.
        /// </value>
        /// <exception cref="InvalidOperationException">Boxplot data not availabe! Make sure to call Calculate() first!</exception>
        public double IQR
        {
            get
            {
                this.ThrowIfNotReady();
                return this.iqr;
            }
        }

        /// <summary>
        ///     Gets the medcouple.
        /// </summary>
        /// <value>
        ///     The medcouple.
        /// </value>
        /// <exception cref="InvalidOperationException">This property is only valid for adjusted boxplots!</exception>
        public double Medcouple => this.IsAdjusted
                                        ? this.medcouple
                                        : throw new InvalidOperationException(
                                              "This property is only valid for adjusted boxplots!");

        /// <summary>
        ///     Calculates the boxplot.
        /// </summary>
        /// <param name="adjusted">If true calculates an adjusted boxplot (using the medcouple) else calculates a Tukey boxplot (using 1.5*IQR).</param>
        /// <exception cref="InvalidOperationException">Can not create boxplot from empty collection!</exception>
        public void Calculate(bool adjusted)
        {
            if(this.list.Count == 0)
                throw new InvalidOperationException("Can not create boxplot from empty collection!");
            // Results stay cached until Add clears IsReady or a different adjusted flag is
            // requested.
            if(this.IsReady && this.isAdjusted == adjusted)
                return;

            // Sorting the stored pairs in place is required because the SortedArrayStatistics
            // methods assume ascending input; as a side effect, enumeration order becomes
            // ascending by value.
            this.list.Sort((x, y) => x.Key.CompareTo(y.Key));

            double[] sortedData = this.list.Select(pair => pair.Key).ToArray();
            this.median = SortedArrayStatistics.Median(sortedData);
            this.upperQuartile = SortedArrayStatistics.UpperQuartile(sortedData);
            this.lowerQuartile = SortedArrayStatistics.LowerQuartile(sortedData);
            this.iqr = SortedArrayStatistics.InterquartileRange(sortedData);
            this.isAdjusted = adjusted;

            double upper, lower;
            if(!adjusted)
            {
                this.medcouple = double.NaN;
                // With no skew correction both fences are the same distance from the box, for
                // example 1.5 · IQR.
                upper = lower = this.iqrMultiplier * this.iqr;
            }
            else
            {
                // A fresh array is passed because the medcouple routine reorders and overwrites
                // its input, and the sorted list must stay intact.
                this.medcouple = CalculateMedcouple_AltersInput(this.list.Select(pair => pair.Key).ToArray());
                // The adjusted boxplot skews the fences with the medcouple: for a right-skewed
                // sample the upper fence grows by exp(3·MC) and the lower one shrinks by
                // exp(-4·MC). For example, with MC = 0.1, IQR = 2 and a multiplier of 1.5, upper =
                // 3·e^0.3 ≈ 4.05 and lower = 3·e^-0.4 ≈ 2.01.
                if(this.medcouple >= 0)
                {
                    upper = this.iqrMultiplier * this.iqr * Math.Exp(3 * this.medcouple);
                    lower = this.iqrMultiplier * this.iqr * Math.Exp(-4 * this.medcouple);
                }
                else
                {
                    upper = this.iqrMultiplier * this.iqr *Math.Exp(4 * this.medcouple);
                    lower = this.iqrMultiplier * this.iqr * Math.Exp(-3 * this.medcouple);
                }
            }
            // Whiskers are fence positions measured from the quartiles, not data values, so they
            // can lie beyond the smallest or largest sample.
            this.upperWhisker = this.upperQuartile + upper;
            this.lowerWhisker = this.lowerQuartile - lower;
            this.IsReady = true;
        }

        /// <summary>
        ///     Removes all outliers.
        /// </summary>
        public void RemoveOutliers()
        {
            this.ThrowIfNotReady();
            // The index only advances when nothing was removed, because RemoveAt shifts the next
            // element into slot i. IsReady stays true, so the statistics still describe the data
            // as it was before removal.
            for(int i = 0; i < this.list.Count; )
            {
                var value = this.list[i].Key;
                if(value < this.lowerWhisker || value > this.upperWhisker)
                    this.list.RemoveAt(i);
                else
                    i++;
            }
        }

        private void ThrowIfNotReady([CallerFilePath] string file = "",
            [CallerMemberName] string member = "",
            [CallerLineNumber] int line = 0)
        {
            if(!this.IsReady)
                throw new InvalidOperationException(
                    "Boxplot data not availabe! Make sure to call Calculate() first!");
        }

        /// <summary>
        ///     Converts this object to a string representation.
        /// </summary>
        /// <returns>
        ///     A string that represents the current object.
        /// </returns>
        public override string ToString()
        {
            // Picks the number of decimals to show from the magnitude: values of 10 or more show
            // none, values from 1 to 10 show one, and smaller values show as many as their leading
            // zeros need. For example, 0.004 gives log10 ≈ -2.4, so 3 decimals. Zero yields
            // negative infinity and gets 0.
            int GetDecimalCount(double number)
            {
                double log = Math.Log10(Math.Abs(number));
                if(double.IsNaN(log) || double.IsInfinity(log))
                    return 0;
                if(log >= 1)
                    return 0;
                if(log >= 0)
                    return 1;
                return (int)Math.Ceiling(Math.Abs(log));
            }

            string GetFormat(double number)
            {
                // The '#' places are optional digits capped at four, so trailing zeros are dropped
                // and tiny values can round to 0.
                return "0." + new string('#', Math.Min(GetDecimalCount(number), 4));
            }

            // An empty string stands in for "not calculated" so that ToString never throws.
            if(!this.IsReady)
                return string.Empty;
            return string.Format(
                CultureInfo.InvariantCulture,
                "L={0:" + GetFormat(this.LowerWhisker)
                + "}; Q1={1:" + GetFormat(this.LowerQuartile)
                + "}; Q2={2:" + GetFormat(this.Median)
                + "}; IQR={3:" + GetFormat(this.IQR)
                + "}; Q3={4:" + GetFormat(this.UpperQuartile)
                + "}; U={5:" + GetFormat(this.UpperWhisker)
                + "}",
                this.LowerWhisker,
                this.LowerQuartile,
                this.Median,
                this.IQR,
                this.UpperQuartile,
                this.UpperWhisker);
        }

        /// <summary>
        ///     Calculates the medcouple as described in
        ///     <see href="http://wis.kuleuven.be/stat/robust/papers/2008/adjboxplot-revision.pdf">
        ///     M. Hubert , and E. Vandervieren, Computational Statistics and Data Analysis 52
        ///     (2008) 5186â€“5201
        ///     </see>
        /// </summary>
        /// <param name="X">
        ///     A non-empty collection of values. Multiple equal values are not a problem.
        ///     The array is reordered.
        /// </param>
        /// <returns>
        ///     The medcouple.
        /// </returns>
        private static double CalculateMedcouple_AltersInput(double[] X)
        {
            if(X == null || X.Length == 0)
                throw new ArgumentException();

            // MedianInplace may reorder X; the array is re-sorted right after, so that reordering
            // does not matter.
            double xm = ArrayStatistics.MedianInplace(X);
            // Sorting descending makes Xp list the values at or above the median, largest first,
            // and Xq the values at or below it; the tie rule below relies on this order.
            Array.Sort(X, (x, y) => y.CompareTo(x));
            double[] Xp = X.Where(xi => xi >= xm).ToArray(); // with tied values
            double[] Xq = X.Where(xi => xi <= xm).ToArray(); // with tied values

            int np = Xp.Length; // = index of xm + 1
            int nq = Xq.Length; // = (length of X) - index of xm

            // Dividing by twice the largest magnitude scales the values into [-0.5, 0.5] before
            // the kernel ratios are formed. An all-zero input gives max = 0, and the division then
            // yields NaN.
            double max = 2 * X.Select(value => Math.Abs(value)).Max();

            // These alias Xp and Xq, so the scaling overwrites them in place; no separate copies
            // are made.
            double[] Alx = Xp;
            double[] Arx = Xq;
            for(int i = 0; i < Xp.Length; i++)
                Alx[i] = (Xp[i] - xm) / max;
            for(int i = 0; i < Xq.Length; i++)
                Arx[i] = (Xq[i] - xm) / max;

            // The array holds np·nq kernel values, so memory grows quadratically with the number
            // of samples near the median, e.g. 10,000 samples need about 25 million doubles.
            double[] Af = new double[np * nq];
            for(int i = 0; i < np; i++)
            {
                double alx = Alx[i];
                for(int j = 0; j < nq; j++)
                {
                    double arx = Arx[j];
                    int index = i * nq + j;
                    // Both values equal the median here, so the kernel ratio would be 0/0; the
                    // sign of (np-1-i-j) assigns -1, 0 or +1 by position instead, as the
                    // adjusted-boxplot definition does for ties.
                    if(alx == arx)
                        Af[index] = Math.Sign(np - 1 - i - j);
                    else
                        Af[index] = (alx + arx) / (alx - arx);
                }
            }

            // The medcouple is the median of all kernel values and lies in [-1, 1].
            return ArrayStatistics.MedianInplace(Af);
        }

        /// <summary>
        ///     Returns an enumerator that iterates through the collection.
        /// </summary>
        /// <returns>
        ///     An enumerator that can be used to iterate through the collection.
        /// </returns>
        public IEnumerator<KeyValuePair<double, T>> GetEnumerator()
        {
            return this.list.GetEnumerator();
        }

        /// <summary>
        ///     Returns an enumerator that iterates through the collection.
        /// </summary>
        /// <returns>
        ///     An enumerator that can be used to iterate through the collection.
        /// </returns>
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            return this.GetEnumerator();
        }

        /// <summary>
        ///     Gets the number of elements in the collection.
        /// </summary>
        /// <value>
        ///     The count.
        /// </value>
        public int Count => this.list.Count;

        /// <summary>
        ///     Adds the specified value to the boxplot data.
        /// </summary>
        /// <param name="value">The value used to calculate the boxplot.</param>
        /// <param name="item">The data item associated with the value.</param>
        /// <exception cref="ArgumentOutOfRangeException">value</exception>
        public void Add(double value, T item)
        {
            if(double.IsNaN(value) || double.IsInfinity(value))
                throw new ArgumentOutOfRangeException(nameof(value));
            this.list.Add(new KeyValuePair<double, T>(value, item));
            // Any addition invalidates the cached statistics, so Calculate must be called again
            // before reading them.
            this.IsReady = false;
        }

        /// <summary>
        /// Gets an enumerable containing all data items without considered outliers.
        /// </summary>
        /// <returns>
        /// An <see cref="IEnumerable{T}"/> containing all data items without considered outliers.
        /// </returns>
        public IEnumerable<KeyValuePair<double, T>> GetItemsWithoutOutliers()
        {
            this.ThrowIfNotReady();

            // Fence values themselves count as inliers, which matches the strict comparisons used
            // in GetOutliers and RemoveOutliers.
            foreach(var pair in this.list)
                if(this.lowerWhisker <= pair.Key && pair.Key <= this.upperWhisker)
                    yield return pair;
        }

        /// <summary>
        /// Gets an enumerable containing all outliers.
        /// </summary>
        /// <returns>
        /// An <see cref="IEnumerable{T}"/> containing all considered outliers.
        /// </returns>
        public IEnumerable<KeyValuePair<double, T>> GetOutliers()
        {
            this.ThrowIfNotReady();

            foreach(var pair in this.list)
                if(pair.Key < this.lowerWhisker || this.upperWhisker < pair.Key)
                    yield return pair;
        }
    }
}
