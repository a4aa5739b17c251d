/*
 * Builds the trail of X/Y inclinometer points shown on the compass. The trail holds the samples
 * between the red cursor time minus SnakeDuration and the cursor itself, clipped to the yellow
 * selected range and to the data's first and last timestamps. Setting the red cursor, the yellow
 * range or SnakeDuration rebuilds Points in place and raises one change notice for it. Setting the
 * yellow range also recomputes the largest axis value and vector length inside it. Index lookups
 * go through ParentVM, so it must be assigned before any of those setters reach UpdatePoints. Long
 * trails read the culled data set instead of every sample.
 */
using CalvoRa.Model.Common;
using Mechanical3.MVVM;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Windows;

namespace CalvoRa.ViewModels
{
    public class CompassViewModel : PropertyChangedBase
    {
        /// <summary>
        /// Trail length held until the constructor applies the settings value.
        /// </summary>
        public static readonly TimeSpan DefaultSnakeDuration = TimeSpan.FromMinutes(5);

        public CompassViewModel(PlotDataSources allData, SettingsFileViewModel settingsViewModel)
        {
            AllData = allData ?? throw new ArgumentException(nameof(allData));
            SettingsVM = settingsViewModel ?? throw new ArgumentException(nameof(settingsViewModel));

            _points = new List<CompassPoint>();
            Points = new ReadOnlyCollection<CompassPoint>(_points);

            // Goes through the setter, so a settings value of zero or less throws, and a value
            // different from the default rebuilds the points.
            SnakeDuration = SettingsVM.CompassDuration;

            // A null source subscribes to the static event of that name, and the weak manager
            // holds no strong reference to this instance, so the subscription does not keep the
            // view model alive.
            WeakEventManager<OptionsViewModel, EventArgs>.AddHandler(null, nameof(OptionsViewModel.OptionsWindowClosedWithOK), OnOptionsWindowClosedWithOK);
        }

        public PlotDataSources AllData { get; }
        public SettingsFileViewModel SettingsVM { get; }

        public PlotDataSources.InclinometerAxisFormat AxisFormat => AllData.InclinoAxisFormat;

        /// <summary>
        /// Supplies GetVerticalLineRangeEndIndex, which UpdatePoints uses to turn the trail's start
        /// and end times into sample indexes.
        /// </summary>
        internal PlotViewModelBase ParentVM { get; set; }

        private TimeSpan _snakeDuration = DefaultSnakeDuration;
        public TimeSpan SnakeDuration
        {
            get => _snakeDuration;
            set
            {
                // Zero or negative durations are rejected, and an unchanged value returns before
                // any notice or rebuild.
                if (value <= TimeSpan.Zero) throw new ArgumentOutOfRangeException();

                if (value == _snakeDuration) return;

                _snakeDuration = value;
                RaisePropertyChanged(nameof(SnakeDuration));

                UpdatePoints();
            }
        }

        /// <summary>
        /// Trails longer than this switch UpdatePoints to the culled data; a trail of 20 minutes or
        /// less reads every filtered sample.
        /// </summary>
        private static readonly TimeSpan CullingThreshold = TimeSpan.FromMinutes(20);

        /// <summary>
        /// Re-reads the duration after the options window closes with OK; the setter ignores an
        /// unchanged value.
        /// </summary>
        private void OnOptionsWindowClosedWithOK(object sender, EventArgs e)
        {
            SnakeDuration = SettingsVM.CompassDuration;
        }

        /// <summary>
        /// Immutable point handed to the view; the constructor refuses NaN and infinite
        /// coordinates, so every stored point is finite.
        /// </summary>
        public readonly struct CompassPoint
        {
            public CompassPoint(float x, float y)
            {
                if (float.IsNaN(x) || float.IsInfinity(x)) throw new ArgumentException($"Invalid X value: {x}!");
                if (float.IsNaN(y) || float.IsInfinity(y)) throw new ArgumentException($"Invalid Y value: {y}!");

                X = x;
                Y = y;
            }

            public float X { get; }
            public float Y { get; }

            public override string ToString() => $"{X}; {Y}";
        }

        /// <summary>
        /// Read-only view over _points. UpdatePoints clears and refills that same list, so the
        /// collection instance never changes and listeners rely on the Points change notice to
        /// redraw.
        /// </summary>
        public ReadOnlyCollection<CompassPoint> Points { get; }
        private readonly List<CompassPoint> _points;
        private static readonly PropertyChangedEventArgs PointsChangedArgs = new PropertyChangedEventArgs(nameof(Points));
        private void UpdatePoints()
        {
            var data = AllData.FilteredInclinometerData;
            var firstRecordTimestamp = data.First().Timestamp.Ticks;

            var timestamps = CurrentYellowSelectedTimeRange;

            // The window starts at the later of the first record and the yellow start, and ends at
            // the earlier of the last record and the yellow end. If the yellow range lies outside
            // the data, the start is pulled back to the end so the window never inverts.
            var beginTimestamp = new DateTime(Math.Max(firstRecordTimestamp, timestamps.start.Ticks), DateTimeKind.Utc);
            var lastRecordTimestamp = data.Last().Timestamp.Ticks;
            var chartEndTimestamp = new DateTime(Math.Min(lastRecordTimestamp, timestamps.end.Ticks), DateTimeKind.Utc);
            if (beginTimestamp > chartEndTimestamp)
            {
                beginTimestamp = chartEndTimestamp;
            }

            // The cursor is capped at the window end so the trail never reaches past the data or
            // the yellow range.
            var redLine = CurrentRedVerticalLineTimestamp;

            if (redLine > chartEndTimestamp)
            {
                redLine = chartEndTimestamp;
            }

            // Year 1 marks a cursor that was never set (default DateTime), in which case the trail
            // starts from tick 0 and is then raised to the window start. Example: cursor 12:10
            // with duration 5 min gives 12:05, which a yellow start of 12:07 raises to 12:07.
            var begin = (CurrentRedVerticalLineTimestamp.Year > 1) ?
                CurrentRedVerticalLineTimestamp - SnakeDuration :
                new DateTime(0, DateTimeKind.Utc);

            if (begin < beginTimestamp)
            {
                begin = beginTimestamp;
            }

            // Any of these leaves an empty trail: a window of zero or negative length, fewer than
            // two samples, or data lying entirely after the cursor or before the trail start.
            // Listeners are still notified so a previous trail is erased.
            if (begin >= redLine || data.Length < 2 ||
                data.First().Timestamp > redLine ||
                data.Last().Timestamp < begin)
            {
                _points.Clear();
                RaisePropertyChanged(PointsChangedArgs);
                return;
            }

            // Both ends are converted with the same lookup on the filtered data, and the resulting
            // range includes both indexes.
            var redEndIndex = ParentVM.GetVerticalLineRangeEndIndex(data, redLine);
            var beginIndex = ParentVM.GetVerticalLineRangeEndIndex(data, begin);

            bool cullingMode = SnakeDuration > CullingThreshold;
            _points.Clear();

            if (!cullingMode)
            {
                // Inclusive count, so indexes 40 to 45 give 6 points; a non-positive count leaves
                // the list empty but still notifies.
                var count = redEndIndex - beginIndex + 1;
                if (count > 0)
                {
                    _points.AddRange(Enumerable.Range(beginIndex, count).Select(idx =>
                    {
                        // With Meas the sample X and Y are drawn as they are; with FI the two axes
                        // are swapped.
                        if (AxisFormat == PlotDataSources.InclinometerAxisFormat.Meas)
                        {
                            return new CompassPoint(data[idx].X, data[idx].Y);
                        }

                        if (AxisFormat == PlotDataSources.InclinometerAxisFormat.FI)
                        {
                            return new CompassPoint(data[idx].Y, data[idx].X);
                        }

                        throw new Exception($"Unknown axis format: {AxisFormat}!");
                    }));
                }

                RaisePropertyChanged(PointsChangedArgs);
                return;
            }

            var culledData = AllData.CulledInclinometerData;

            // Filtered indexes are divided by 10 with integer truncation to index the culled
            // array; e.g. 1234 and 1999 become 123 and 199, giving 77 points. Both ends are then
            // capped at the last culled index.
            var redEndIndexInCulledData = redEndIndex / 10;
            var beginIndexInCulledData = beginIndex / 10;

            var redEndWithClamping = Math.Min(culledData.Length - 1, redEndIndexInCulledData);
            var beginWithClamping = Math.Min(culledData.Length - 1, beginIndexInCulledData);

            var countInCulledData = redEndWithClamping - beginWithClamping + 1;

            _points.Clear();
            // An empty culled array or an inverted range leaves the trail empty.
            if (culledData.Length == 0 || countInCulledData <= 0)
            {
                RaisePropertyChanged(PointsChangedArgs);
                return;
            }

            _points.AddRange(Enumerable.Range(beginWithClamping, countInCulledData).Select(idx =>
            {
                // Same axis mapping as the full-resolution path: Meas keeps X and Y, FI swaps
                // them, and any other format throws while the list is being filled.
                if (AxisFormat == PlotDataSources.InclinometerAxisFormat.Meas)
                {
                    return new CompassPoint(culledData[idx].X, culledData[idx].Y);
                }

                if (AxisFormat == PlotDataSources.InclinometerAxisFormat.FI)
                {
                    return new CompassPoint(culledData[idx].Y, culledData[idx].X);
                }

                throw new Exception($"Unknown axis format: {AxisFormat}!");
            }));

            RaisePropertyChanged(PointsChangedArgs);
        }

        /// <summary>
        /// Binary search over the record timestamps. It returns the index of an exact match,
        /// otherwise the index where the range shrinks to one element, and null once L passes R
        /// (always the case for an empty array). Example with timestamps 10, 20, 30 and target 25:
        /// mid 1 holds 20, so L becomes 2, L equals R and 2 is returned.
        /// </summary>
        private static int? IndexOfClosestTimestamp(InclinometerData[] array, DateTime timestamp)
        {
            // Array must be sorted ascending! (by default)

            int L = 0; // the first index (inclusive) in the current range
            int R = array.Length - 1; // the last index (inclusive) in the current range

            while (L <= R)
            {
                if (L == R)
                {
                    // Range is down to a single element
                    return L;
                }

                var mid = (L + R) / 2;

                var midTimestamp = array[mid].Timestamp;

                if (midTimestamp == timestamp)
                {
                    return mid;
                }

                if (timestamp < midTimestamp)
                {
                    // desired idx is in left half
                    R = mid - 1;
                }
                else
                {
                    // desired idx is in right half
                    L = mid + 1;
                }
            }

            return null; // array is empty
        }

        /// <summary>
        /// Largest absolute X or Y within the yellow range, as set by UpdateSelectedRangeMax; the
        /// setter notifies only on change.
        /// </summary>
        public double SelectedRangeMax
        {
            get => _selectedRangeMax;
            private set
            {
                if (_selectedRangeMax == value) return;
                _selectedRangeMax = value;
                RaisePropertyChanged(SelectedRangeMaxChangedArgs);
            }
        }

        /// <summary>
        /// Largest vector length within the yellow range, computed with GetLength.
        /// </summary>
        public double SelectedRangeMaxLength
        {
            get => _selectedRangeMaxLength;
            private set
            {
                if (_selectedRangeMaxLength == value) return;
                _selectedRangeMaxLength = value;
                RaisePropertyChanged(SelectedRangeMaxLengthChangedArgs);
            }
        }

        /// <summary>
        /// Makes a single pass over the filtered data: samples before the range start are skipped
        /// and the loop stops at the first one after the end, which relies on ascending timestamps.
        /// Both results start at double.MinValue and keep it when no sample lies in the range.
        /// Example: X = 3, Y = -4 gives 4 for the axis maximum and 5 for the length.
        /// </summary>
        private void UpdateSelectedRangeMax()
        {
            var selectedRangeMax = double.MinValue;
            var maxLength = double.MinValue;
            var (begin, end) = CurrentYellowSelectedTimeRange;
            foreach (var data in AllData.FilteredInclinometerData)
            {
                if (data.Timestamp < begin) continue;

                if (data.Timestamp > end) break;

                selectedRangeMax = Math.Max(selectedRangeMax,
                    Math.Max(Math.Abs(data.X), Math.Abs(data.Y)));

                maxLength = Math.Max(maxLength, GetLength(data.X, data.Y));
            }

            SelectedRangeMax = selectedRangeMax;
            SelectedRangeMaxLength = maxLength;
        }

        internal static double GetLength(double x, double y) => Math.Sqrt(x * x + y * y);

        private static readonly PropertyChangedEventArgs SelectedRangeMaxChangedArgs = new PropertyChangedEventArgs(nameof(SelectedRangeMax));
        private static readonly PropertyChangedEventArgs SelectedRangeMaxLengthChangedArgs = new PropertyChangedEventArgs(nameof(SelectedRangeMaxLength));

        private double _selectedRangeMax;
        private double _selectedRangeMaxLength;

        public DateTime CurrentRedVerticalLineTimestamp
        {
            get
            {
                return _currentRedVerticalLineTimestamp;
            }

            set
            {
                // Stored in UTC so it compares directly with the UTC window built in UpdatePoints.
                var newValue = ToUTC(value);

                if (newValue == _currentRedVerticalLineTimestamp) return;

                _currentRedVerticalLineTimestamp = newValue;

                RaisePropertyChanged(CurrentRedVerticalLineTimestampChangedArgs);

                // Moving the cursor rebuilds the trail but leaves the range maxima alone, because
                // those depend only on the yellow range.
                UpdatePoints();
            }
        }

        /// <summary>
        /// Unspecified is refused because ToUniversalTime would treat it as Local; Local values are
        /// converted and UTC values pass through.
        /// </summary>
        private static DateTime ToUTC(DateTime value)
        {
            if (value.Kind == DateTimeKind.Unspecified) throw new ArgumentException("DateTimeKind.Unspecified is not supported!");
            return value.ToUniversalTime();
        }

        private static readonly PropertyChangedEventArgs CurrentRedVerticalLineTimestampChangedArgs = new PropertyChangedEventArgs(nameof(CurrentRedVerticalLineTimestamp));

        private DateTime _currentRedVerticalLineTimestamp;

        public (DateTime start, DateTime end) CurrentYellowSelectedTimeRange
        {
            get
            {
                return _currentYellowSelectedTimeRange;
            }
            set
            {
                var newStart = ToUTC(value.start);
                var newEnd = ToUTC(value.end);

                // Equality is checked after conversion, so the same instants given in Local time
                // do not trigger a rebuild.
                if (newStart == _currentYellowSelectedTimeRange.start && newEnd == _currentYellowSelectedTimeRange.end) return;

                _currentYellowSelectedTimeRange = (newStart, newEnd);

                RaisePropertyChanged(CurrentYellowSelectedTimeRangeChangedArgs);

                // Both the trail and the range maxima depend on the yellow range, so both are
                // recomputed.
                UpdatePoints();
                UpdateSelectedRangeMax();
            }
        }

        private static readonly PropertyChangedEventArgs CurrentYellowSelectedTimeRangeChangedArgs = new PropertyChangedEventArgs(nameof(CurrentYellowSelectedTimeRange));

        private (DateTime start, DateTime end) _currentYellowSelectedTimeRange;
    }
}
