/*
 * Computes a sliding-window median over a float series with an odd window of at least three. A
 * subclass then subtracts that median from the centred sample to remove baseline drift. Calculate
 * sorts the first window into a DoubleMultisetWindow. For each later position it adds the sample
 * entering on the right, removes the one leaving on the left, and reads the median. The window
 * keeps a lower and an upper Multiset, each a sorted value-to-count histogram, and the lower
 * half's highest value is the median. GetArrayParameters tells callers the output length and which
 * source sample each output lines up with.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace CalvoRa
{
    /// <summary>
    /// Runs a rolling median filter on a time series.
    /// </summary>
    public class RollingMedian
    {
        /// <summary>
        /// Odd and at least 3, as the constructor enforces; output index i covers source[i] to
        /// source[i + windowSize - 1].
        /// </summary>
        private readonly int windowSize;

        /// <summary>
        /// Initializes a new instance of the <see cref="RollingMedian"/> class.
        /// </summary>
        /// <param name="window">Window size.</param>
        public RollingMedian(int window)
        {
            if (window < 3)
            {
                throw new ArgumentOutOfRangeException();
            }

            // An odd size gives a single middle element, which DoubleMultisetWindow also requires.
            if (window % 2 == 0)
            {
                throw new ArgumentException("Window size must be odd!");
            }

            this.windowSize = window;
        }

        /// <summary>
        /// Returns output array size and the index offset of the first calculated element.
        /// This offset resuls from the fact that the central window position (i.e. +-window/2) is
        /// the first position where a full window fits into the array.
        /// </summary>
        /// <param name="inputCount">Source array size.</param>
        /// <param name="outputCount">Destination array size.</param>
        /// <param name="inputOffset">An offset to the first calculated element.</param>
        public void GetArrayParameters(int inputCount, out int outputCount, out int inputOffset)
        {
            // This is the number of full-window positions: for window 5 and 10 inputs, 10 - 5 + 1
            // = 6 outputs, and inputOffset 5 / 2 = 2 maps output 0 to input 2, the centre of the
            // first window.
            outputCount = inputCount - this.windowSize + 1;
            inputOffset = this.windowSize / 2;
            // Both out values are already set when this throws; with window 5, any input shorter
            // than 8 gives at most 2 outputs and is rejected.
            if (outputCount <= 2)
            {
                throw new InputTooShortException();
            }
        }

        /// <summary>
        /// Calculates the rolling median of the provided array.
        /// </summary>
        /// <param name="source">Source float array.</param>
        /// <param name="sourceCount">Count of the valid items in <paramref name="source"/>.</param>
        /// <param name="destination">Destination float array.</param>
        public virtual void Calculate(float[] source, int sourceCount, float[] destination)
        {
            // The checks run in this order: null or empty source, then sourceCount within the
            // array, then at least one full window; GetArrayParameters can still throw
            // InputTooShortException when sourceCount is below windowSize + 2.
            if ((source?.Length ?? 0) == 0)
            {
                throw new ArgumentException("Source array is null or empty!");
            }

            if (sourceCount > source.Length)
            {
                throw new ArgumentException("sourceCount value is invalid!");
            }

            if (this.windowSize > sourceCount)
            {
                throw new ArgumentException($"Source array ({sourceCount}) is smaller than the window size ({windowSize})!");
            }

            this.GetArrayParameters(sourceCount, out int destinationOutputCount, out int _);

            // A null destination counts as length 0, and because the output count is above 2 it is
            // always rejected here.
            if ((destination?.Length ?? 0) < destinationOutputCount)
            {
                throw new ArgumentException($"Destination array ({destination?.Length.ToString() ?? "null"}) is not large enough to hold the required amount of items ({destinationOutputCount})!");
            }

            // Only the first windowSize items seed the window; later samples arrive one at a time
            // through AdvanceWindow.
            var multisetWindow = new DoubleMultisetWindow<float>(source.Take(this.windowSize).ToArray());

            void AdvanceWindow(int windowLeftPosition)
            {
                // Moving from left position p to p + 1 adds source[p + windowSize], the sample
                // just past the right edge, and removes source[p], so the window size stays
                // constant.
                var addRemove = (source[windowLeftPosition + this.windowSize], source[windowLeftPosition]);
                multisetWindow.Update(addRemove.Item1, addRemove.Item2);
            }

            destination[0] = multisetWindow.Median;

            // Output i is the median of source[i] to source[i + windowSize - 1]; the last step, i
            // = outputCount - 1, adds source[sourceCount - 1].
            for (int i = 1; i < destinationOutputCount; i++)
            {
                AdvanceWindow(i - 1);
                destination[i] = multisetWindow.Median;
            }
        }

        /// <summary>
        /// Exception for specifying arrays that are too small for the configured window size.
        /// </summary>
        public class InputTooShortException : Exception
        {
        }

        /// <summary>
        /// Baseline drift correction filter. Each value from the source is deducted with
        /// the current rolling median.
        /// </summary>
        public class BaselineDriftCorrection : RollingMedian
        {
            /// <summary>
            /// Initializes a new instance of the <see cref="BaselineDriftCorrection"/> class.
            /// </summary>
            /// <param name="window">Window size.</param>
            public BaselineDriftCorrection(int window)
                : base(window)
            {
            }

            /// <inheritdoc cref="RollingMedian.Calculate(float[], int, float[])"/>
            public override void Calculate(float[] source, int sourceCount, float[] destination)
            {
                // Fills destination with medians first and then overwrites each one in place, so
                // destination[i] is read before it is replaced.
                base.Calculate(source, sourceCount, destination);
                this.GetArrayParameters(sourceCount, out int outputCount, out int inputOffset);
                for (int i = 0; i < outputCount; i++)
                {
                    // For example, window 3 on [5, 1, 4, 2, 8] gives medians 4, 2, 4 at offset 1,
                    // so the results are 1 - 4 = -3, 4 - 2 = 2 and 2 - 4 = -2.
                    destination[i] = source[i + inputOffset] - destination[i];
                }
            }
        }

        /// <summary>
        /// Counts repeats in a SortedList keyed by value, so distinct values stay ordered and the
        /// lowest and highest values are read by key index.
        /// </summary>
        private class Multiset<T>
            where T : IEquatable<T>
        {
            private readonly SortedList<T, int> multisetHistogram;

            public Multiset(IEnumerable<T> initialElements)
            {
                if ((initialElements == null) || (initialElements.Count() == 0))
                {
                    throw new ArgumentException("Histogram initialElements is null or empty!");
                }

                multisetHistogram = new SortedList<T, int>();

                foreach (T item in initialElements)
                {
                    this.Add(item);
                }
            }

            /// <summary>
            /// Total number of elements including repeats, which can exceed the histogram's key
            /// count.
            /// </summary>
            public int Count { get; private set; }

            /// <summary>
            /// Reading this or HighestValue on an empty multiset throws, because Keys has no
            /// element.
            /// </summary>
            public T LowestValue => multisetHistogram.Keys[0];

            public T HighestValue => multisetHistogram.Keys[multisetHistogram.Keys.Count - 1];

            public void Add(T value)
            {
                this.Count++;

                if (!this.multisetHistogram.TryGetValue(value, out int existingValue))
                {
                    this.multisetHistogram.Add(value, 1);
                }
                else
                {
                    this.multisetHistogram[value] = existingValue + 1;
                }
            }

            /// <summary>
            /// The value must be present, otherwise the indexer throws KeyNotFoundException; when a
            /// count would reach zero the key is deleted, so LowestValue and HighestValue stay
            /// accurate.
            /// </summary>
            public void Remove(T value)
            {
                int existingValue = this.multisetHistogram[value];

                this.Count--;
                this.multisetHistogram[value] = existingValue - 1;

                if (existingValue > 1)
                {
                    this.multisetHistogram[value] = existingValue - 1;
                }
                else
                {
                    this.multisetHistogram.Remove(value);
                }
            }
        }

        /// <summary>
        /// Splits an odd-sized window so that the lower half holds one more element than the upper
        /// and no lower value exceeds any upper value; the lower half's maximum is then the median.
        /// </summary>
        private class DoubleMultisetWindow<T>
            where T : IEquatable<T>, IComparable<T>
        {
            private readonly Multiset<T> lowerHalfMultiset;
            private readonly int lowerHalfExpectedCount;
            private readonly Multiset<T> upperHalfMultiset;
            private readonly int upperHalfExpectedCount;

            public DoubleMultisetWindow(IList<T> initialElements)
            {
                if ((initialElements == null) || (initialElements.Count == 0))
                {
                    throw new ArgumentException("initialElements is null or empty!");
                }

                if (initialElements.Count % 2 != 1)
                {
                    throw new ArgumentException("initialElements.Count must be odd!");
                }

                var sortedElements = initialElements.ToArray();
                Array.Sort(sortedElements);
                // For 5 elements sorted as [1, 3, 4, 7, 9], the lower half gets [1, 3, 4], the
                // upper half gets [7, 9], and Median is 4; a window of at least 3 keeps the upper
                // half non-empty, which Multiset requires.
                this.lowerHalfExpectedCount = (initialElements.Count / 2) + 1;
                this.upperHalfExpectedCount = initialElements.Count / 2;
                this.lowerHalfMultiset = new Multiset<T>(sortedElements.Take(this.lowerHalfExpectedCount));
                this.upperHalfMultiset = new Multiset<T>(sortedElements.Skip(this.lowerHalfExpectedCount));
            }

            public T Median => this.lowerHalfMultiset.HighestValue;

            public void Update(T add, T remove)
            {
                // Adding and removing equal values would leave the contents unchanged, so the
                // update is skipped.
                if (add.Equals(remove))
                {
                    return;
                }

                // After one add and one remove, the half counts are either on target or off by one
                // in opposite directions: adding low and removing high leaves lower one over and
                // upper one under. A single move of the boundary value then rebalances them.
                this.Add(add);
                this.Remove(remove);
                if (this.lowerHalfMultiset.Count < this.lowerHalfExpectedCount)
                {
                    // The upper half's smallest value moves down, so no lower value exceeds any
                    // upper value.
                    T highestValue = this.upperHalfMultiset.LowestValue;
                    this.upperHalfMultiset.Remove(highestValue);
                    this.lowerHalfMultiset.Add(highestValue);
                }
                else if (this.upperHalfMultiset.Count < this.upperHalfExpectedCount)
                {
                    // The lower half's largest value moves up, so the ordering between the halves
                    // holds.
                    T lowestValue = this.lowerHalfMultiset.HighestValue;
                    this.lowerHalfMultiset.Remove(lowestValue);
                    this.upperHalfMultiset.Add(lowestValue);
                }
            }

            private void Add(T value)
            {
                // Values equal to the median go to the lower half; Remove uses the same test, so a
                // value is looked up in the half where an equal value is kept.
                if (value.CompareTo(this.Median) <= 0)
                {
                    this.lowerHalfMultiset.Add(value);
                }
                else
                {
                    this.upperHalfMultiset.Add(value);
                }
            }

            private void Remove(T value)
            {
                if (value.CompareTo(this.Median) <= 0)
                {
                    this.lowerHalfMultiset.Remove(value);
                }
                else
                {
                    this.upperHalfMultiset.Remove(value);
                }
            }
        }
    }
}
