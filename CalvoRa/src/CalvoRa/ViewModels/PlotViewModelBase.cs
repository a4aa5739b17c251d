/*
 * Maps sample timestamps onto a shared chart X axis measured in seconds, and keeps each plot's
 * visible range, highlighted range, vertical cursor line and cursor readout in sync with the view.
 * SetFullXAxis must run first, because every timestamp-to-X conversion adds the XOffset it sets.
 * After that, SetCurrentXAxis, SetHorizontalRange and SetVerticalLine turn times into chart X
 * values and raise change notifications. SetVerticalLine also asks the concrete sensor class for a
 * formatted value. To build that value, a subclass reads the samples within a few pixels of the
 * line: the pixel width sets the time window, and the samples are found by index in the plot data.
 * A translation subscription refreshes the title and readout bindings when the language changes.
 */
using CalvoRa.Model.Common;
using Zennorio.Translation2;
using Mechanical3.MVVM;
using System;
using System.ComponentModel;

namespace CalvoRa.ViewModels
{
    public abstract class PlotViewModelBase : PropertyChangedBase, ITranslationChangeHandler
    {
        #region Fields/Consts
        /// <summary>
        /// Parts of Title: a translation catalog and key, looked up again on every read, plus a
        /// fixed suffix.
        /// </summary>
        private readonly string titleCatalog;
        private readonly string titleKey;
        private readonly string titleSuffix;
        
        private bool isLastPlot;
        private string currentValue;

        /// <summary>
        /// Width of the drawing area in pixels; it is never negative, NaN or infinite.
        /// </summary>
        private double plotWorkingAreaWidth;


        /// <summary>
        /// Shared event-args instances, reused on every notification of these properties instead of
        /// allocating new ones.
        /// </summary>
        private static readonly PropertyChangedEventArgs HeightChangedArgs = new PropertyChangedEventArgs(nameof(Height));
        private static readonly PropertyChangedEventArgs CurrentXAxisChangedArgs = new PropertyChangedEventArgs(nameof(CurrentXAxis));
        private static readonly PropertyChangedEventArgs HorizontalRangeChangedArgs = new PropertyChangedEventArgs(nameof(HorizontalRange));
        private static readonly PropertyChangedEventArgs VerticalLineXChangedArgs = new PropertyChangedEventArgs(nameof(VerticalLineX));
        private static readonly PropertyChangedEventArgs CurrentVerticalLineValueChangedArgs = new PropertyChangedEventArgs(nameof(CurrentVerticalLineValue));
        #endregion


        /// <summary>
        /// A missing data source is rejected at once. The optional compass gets this plot as its
        /// parent. The subscription to Translation.Current is what makes AfterLanguageChange get
        /// called.
        /// </summary>
        protected PlotViewModelBase(StaticPlotData data,
            string titleTranslationCatalog, string titleTranslationKey, string titleSuffix = "", CompassViewModel compassVM = null)
        {
            this.Data = data ?? throw new ArgumentNullException(nameof(data));
            this.titleCatalog = titleTranslationCatalog;
            this.titleKey = titleTranslationKey;
            this.titleSuffix = titleSuffix;
            this.CompassVM = compassVM;
            if (this.CompassVM != null)
                this.CompassVM.ParentVM = this;
            Translation.Current.Subscribe(this);
        }



        /// <summary>
        /// Computed on every read, so the text follows the current language. For example, with
        /// suffix " 2" and unit "°", it yields the translated text followed by " 2 [°]".
        /// </summary>
        public string Title => Translation.Current.Get(this.titleCatalog, this.titleKey) + this.titleSuffix + " [" + this.DisplayUnit + "]";
        public abstract string DisplayUnit { get; }

        void ITranslationChangeHandler.BeforeLanguageChange() { }
        /// <summary>
        /// Title and CurrentVerticalLineValue are notified so that bindings read them again after a
        /// language switch.
        /// </summary>
        void ITranslationChangeHandler.AfterLanguageChange() 
        {
            this.RaisePropertyChanged(nameof(this.Title));
            this.RaisePropertyChanged(CurrentVerticalLineValueChangedArgs);
        }



        #region Height
        /// <summary>
        /// Initial height used until the view sets another value.
        /// </summary>
        private double height = 150;
        public double Height
        {
            get { return this.height; }
            set
            {
                if (this.height == value)
                    return;
                this.height = value;
                this.RaisePropertyChanged(HeightChangedArgs);
            }
        }
        #endregion

        #region PlotChanged event
        /// <summary>
        /// Raised by SetCurrentXAxis when the caller asks for a redraw, or when the range had to be
        /// widened.
        /// </summary>
        public event EventHandler PlotChanged;
        #endregion

        #region Data

        /// <summary>
        /// Returns the data source.
        /// </summary>
        public StaticPlotData Data { get; }
    
        #endregion

        #region IsLastPlot

        /// <summary>
        /// Returns <see langword="true"/> if this plot is bottom-most.
        /// </summary>
        public bool IsLastPlot
        {
            get => this.isLastPlot;
            internal set
            {
                if (this.isLastPlot == value)
                    return;
                this.isLastPlot = value;
                this.RaisePropertyChanged(nameof(this.IsLastPlot));
            }
        }

        #endregion

        #region XOffset
        /// <summary>
        /// Returns the X offset: all plots must share the same length of data,
        /// but the starting timestamp may vary. X offset represents the number
        /// of seconds between start of global data (first data of all plots)
        /// and the start of this plot.
        /// </summary>
        public double XOffset { get; private set; } = 0;
        #endregion



        #region SetFullXAxis
        /// <summary>
        /// X of the first and the last sample of this plot, both shifted by XOffset.
        /// </summary>
        public (double Min, double Max) FullXAxis { get; private set; }
        /// <summary>
        /// XOffset becomes the seconds between the global earliest timestamp and this plot's first
        /// sample; ToXOffset throws if this plot starts earlier. For example, a plot starting 30 s
        /// after the global minimum, sampled at 10 Hz with 100 samples, gets XOffset 30 and
        /// FullXAxis (30, 39.9).
        /// </summary>
        internal void SetFullXAxis(DateTime globalMinTimestamp)
        {
            var globalTimeOffset = this.Data.FirstDataTimestamp - globalMinTimestamp;
            this.XOffset = this.ToXOffset(globalTimeOffset);
            this.FullXAxis = (this.GetX(0), this.GetX(this.Data.Count - 1));
        }
        #endregion

        #region SetCurrentXAxis
        public (double Min, double Max) CurrentXAxis { get; private set; }
        /// <summary>
        /// A range narrower than one second is widened evenly on both sides and always forces a
        /// redraw. For example, (10, 10.4) has delta 0.6 and becomes (9.7, 10.7). The property
        /// notification is raised on every call.
        /// </summary>
        internal void SetCurrentXAxis(double minX, double maxX, bool updatePlot)
        {
            // set minimal range to 1s to prevent infinity glitches
            var currentIntervalRange = maxX - minX;
            if (currentIntervalRange < 1)
            {
                var delta = 1 - currentIntervalRange;
                minX -= delta / 2;
                maxX += delta / 2;
                updatePlot = true;
            }

            this.CurrentXAxis = (minX, maxX);
            if (updatePlot)
                this.PlotChanged?.Invoke(this, EventArgs.Empty);
            this.RaisePropertyChanged(CurrentXAxisChangedArgs);
        }
        #endregion

        #region HorizontalRange
        public (double Min, double Max)? HorizontalRange { get; private set; }
        /// <summary>
        /// Both times are clamped into this plot's X span. The range is null unless the clamped min
        /// is strictly less than the clamped max. For example, two times both before the first
        /// sample clamp to the same X, so the result is null. The notification is raised only when
        /// the value actually changes.
        /// </summary>
        internal void SetHorizontalRange(DateTime minTime, DateTime maxTime)
        {
            double? minX = this.GetClampedX(minTime);
            double? maxX = this.GetClampedX(maxTime);

            (double, double)? range = (minX != null && maxX != null && minX < maxX) ? (minX.Value, maxX.Value) : ((double, double)?)null;

            if (this.HorizontalRange != range)
            {
                this.HorizontalRange = range;
                this.RaisePropertyChanged(HorizontalRangeChangedArgs);
            }
        }
        #endregion

        #region VerticalLine
        public double? VerticalLineX { get; private set; }

        /// <summary>
        /// Adjusts the current chart-space X coordinate of vertical line, according to the
        /// date of for sample.
        /// </summary>
        /// <param name="time"></param>
        internal void SetVerticalLine(DateTime time)
        {
            var x = this.GetClampedX(time);
            var oldX = this.VerticalLineX;
            if (oldX == x)
                return;

            this.VerticalLineX = x;
            this.RaisePropertyChanged(VerticalLineXChangedArgs);
            this.CurrentVerticalLineValue = this.GetVerticalLineValue(time);
        }
        #endregion

        #region CurrentVerticalLineValue
        /// <summary>
        /// Null when no value could be read. The ordinal comparison skips notifications for
        /// identical text.
        /// </summary>
        public string CurrentVerticalLineValue
        {
            get => this.currentValue;
            private set
            {
                if (string.Equals(this.currentValue, value, StringComparison.Ordinal))
                    return;
                this.currentValue = value;
                this.RaisePropertyChanged(CurrentVerticalLineValueChangedArgs);
            }
        }

        /// <summary>
        /// Subclasses return the formatted readout for the given time, or null when no sample value
        /// is found.
        /// </summary>
        protected abstract string GetVerticalLineValue(DateTime time);
        #endregion

        #region PlotWorkingAreaWidthPx
        /// <summary>
        /// Invalid widths are stored as 0. VerticalLineX and HorizontalRange are also notified,
        /// though their chart values are unchanged, so anything bound to them reads them again
        /// against the new width.
        /// </summary>
        public double PlotWorkingAreaWidthPx
        {
            get => this.plotWorkingAreaWidth;
            set
            {
                if (double.IsNaN(value) || double.IsInfinity(value) || value < 0)
                    value = 0;

                if (this.plotWorkingAreaWidth == value)
                    return;

                this.plotWorkingAreaWidth = value;
                this.RaisePropertyChanged(VerticalLineXChangedArgs);
                this.RaisePropertyChanged(HorizontalRangeChangedArgs);
            }
        }
        #endregion

        #region GetVerticalLineTimeDuration

        /// <summary>
        /// Returns the time span covered by two pixels of the plot working area,
        /// based on the currently visible X axis range.
        /// </summary>
        protected TimeSpan GetVerticalLineTimeDuration()
        {
            // Seconds per pixel are found by dividing the visible X range by the pixel width. For
            // example, 60 s over 600 px gives 0.1 s per pixel, so the window is 0.2 s. A zero or
            // negative range or width gives TimeSpan.Zero.
            var AxisVisualRange = this.CurrentXAxis.Max - this.CurrentXAxis.Min;
            var AxisVisualRangeWidth = this.PlotWorkingAreaWidthPx;
            if (AxisVisualRange <= 0 || AxisVisualRangeWidth <= 0)
                return TimeSpan.Zero;

            double OnePixelTime = AxisVisualRange / AxisVisualRangeWidth;
            double timeArroundClickInSec = OnePixelTime * 2;
            return TimeSpan.FromSeconds(timeArroundClickInSec);
        }
        #endregion

        #region GetAbsMaxValueFromVerticalLine
        /// <summary>
        /// The segment indices are found in the timestamped array but used to read this.Data.Y, so
        /// the two must line up sample for sample. The loop keeps the signed value with the largest
        /// magnitude: 2, -5, 3 yields -5. NaN means an empty segment.
        /// </summary>
        protected double GetAbsMaxValueFromVerticalLine<TData>(TData[] data, DateTime verticalLineTimestamp)
            where TData : ITimestampedData
        {
            this.GetVerticalLineSegment(data, verticalLineTimestamp, out var startIndex, out var count);
            if (count == 0)
                return double.NaN;

            var points = this.Data.Y;
            var value = points[startIndex];
            for (int i = startIndex + 1; i < startIndex + count; i++)
            {
                if (Math.Abs(value) < Math.Abs(points[i]))
                    value = points[i];
            }
            return value;
        }
        #endregion

        #region GetVerticalLineRangeEndIndex
        /// <summary>
        /// Index of the last sample in the window around the line, or -1 when the window is empty.
        /// </summary>
        internal int GetVerticalLineRangeEndIndex<TData>(TData[] data, DateTime verticalLineTimestamp)
            where TData : ITimestampedData
        {
            this.GetVerticalLineSegment(data, verticalLineTimestamp, out var startIndex, out var count);
            return (count == 0) ? -1 : startIndex + count - 1;
        }
        #endregion

        #region GetVerticalLineSegment

        /// <summary>
        /// Determines the range of data samples whose timestamps are close
        /// to the vertical line.
        /// </summary>
        protected void GetVerticalLineSegment<TData>(TData[] data, DateTime verticalLineTimestamp, out int startIndex, out int count)
            where TData : ITimestampedData
        {
            // ToIndex gives the nearest sample of Data, and that index is used into the given
            // array. The window is measured from that sample's own timestamp, not from
            // verticalLineTimestamp.
            var index = this.ToIndex(verticalLineTimestamp);
            var d = data[index];

            // read a bit more data than visible
            var range = this.GetVerticalLineTimeDuration();
            // Half the window goes on each side of the anchor sample. For example, a 0.2 s window
            // with samples every 0.05 s around index 100 gives end 102 (index 103 is 0.15 s away)
            // and start 98, so count is 5. A zero window keeps only samples whose timestamp equals
            // the anchor's.
            var halfRange = new TimeSpan(range.Ticks / 2L);

            int endIndex = data.Length - 1;
            for (int i = index; i < data.Length; i++)
            {
                var d2 = data[i];
                if (d2.Timestamp - d.Timestamp > halfRange)
                {
                    endIndex = i - 1;
                    break;
                }
            }

            int startIndex2 = 0;
            for (int i = index; i >= 0; i--)
            {
                var d2 = data[i];
                if (d.Timestamp - d2.Timestamp > halfRange)
                {
                    startIndex2 = i + 1;
                    break;
                }
            }

            startIndex = startIndex2;
            count = endIndex - startIndex2 + 1;
        }
        #endregion

        /// <summary>
        /// A negative offset means the plot starts before the global minimum and is rejected.
        /// </summary>
        private double ToXOffset(TimeSpan offset)
        {
            if (offset < TimeSpan.Zero)
                throw new ArgumentOutOfRangeException(nameof(offset));
            return offset.TotalSeconds;
        }

        #region GetX
        /// <summary>
        /// Linear mapping from index to X: at 10 Hz with XOffset 30, index 5 gives 30.5.
        /// </summary>
        private double GetX(int index)
        {
            var oneSampleTime = 1.0 / (double)this.Data.SampleRateInHz;
            return oneSampleTime * index + this.XOffset;
        }
        #endregion

        #region GetIndex
        /// <summary>
        /// Inverse of GetX, rounded to the nearest index. Math.Round defaults to rounding midpoints
        /// to even, so 2.5 samples becomes 2.
        /// </summary>
        private int GetIndex(double x)
        {
            var oneSampleTime = 1.0 / (double)this.Data.SampleRateInHz;
            return (int)Math.Round((x - this.XOffset) / oneSampleTime);
        }
        #endregion

        #region GetClampedX
        /// <summary>
        /// Unspecified kinds are rejected and local times converted to UTC. DateTime comparison
        /// ignores Kind, so the data timestamps are treated as UTC. Times outside the data snap to
        /// the first or last sample's X. Times inside are interpolated by ticks between those two:
        /// with data from T to T+10 s over X 30 to 39.9, T+5 s gives 34.95.
        /// </summary>
        private double GetClampedX(DateTime timestamp)
        {
            if (timestamp.Kind == DateTimeKind.Unspecified)
                throw new ArgumentException("DateTimeKind.Unspecified is not supported!");

            if (timestamp.Kind != DateTimeKind.Utc)
                timestamp = timestamp.ToUniversalTime();

            if (timestamp < this.Data.FirstDataTimestamp)
                return this.GetX(0);
            else if (timestamp > this.Data.LastDataTimestamp)
                return this.GetX(this.Data.Count - 1);

            var firstX = this.GetX(0);
            var difX = this.GetX(this.Data.Count - 1) - firstX;

            var totalDif = this.Data.LastDataTimestamp - this.Data.FirstDataTimestamp;
            var currentDif = timestamp - this.Data.FirstDataTimestamp;
            var xDif = (double)currentDif.Ticks / (double)totalDif.Ticks * difX;

            return firstX + xDif;
        }
        #endregion

        #region ToIndex
        /// <summary>
        /// Converts the time to clamped X, rounds it to an index, and clamps the result to 0
        /// through Count-1.
        /// </summary>
        public int ToIndex(DateTime timestamp)
        {
            var x = this.GetClampedX(timestamp);
            var index = this.GetIndex(x);

            if (index < 0)
                return 0;
            else if (this.Data.Count <= index)
                return this.Data.Count - 1;

            return index;
        }
        #endregion



        #region CompassVM
        /// <summary>
        /// Only set when a subclass passes a compass; in this file that is Inclinometer with the
        /// Total source.
        /// </summary>
        public CompassViewModel CompassVM { get; }
        #endregion


        /// <summary>
        /// Choose which prepared plot series a sensor subclass displays.
        /// </summary>
        public enum AnemometerSource
        {
            WindSpeed,
            WindDirection
        }
        public enum InclinometerSource
        {
            X,
            Y,
            Total,
        }
        public enum ElastometerSource
        {
            Strain1,
            Strain2,
            Total,
        }

        /// <summary>
        /// Wind plot. The plot series comes from the source, and the raw anemometer samples are
        /// kept for reading values at the vertical line.
        /// </summary>
        public class Anemometer : PlotViewModelBase
        {
            private readonly AnemometerData[] data;
            public Anemometer(PlotDataSources dataSources, AnemometerSource source,
                string titleTranslationCatalog, string titleTranslationKey, string titleSuffix = "")
                : base(SelectPlot(dataSources, source), titleTranslationCatalog ,titleTranslationKey, titleSuffix)
            {
                this.data = dataSources?.RawAnemometerData ?? throw new ArgumentNullException(nameof(dataSources));
                this.Source = source;
            }

            public AnemometerSource Source { get; }

            public override string DisplayUnit => this.Source == AnemometerSource.WindSpeed ? "km/h" : "°";
            private static StaticPlotData SelectPlot(PlotDataSources dataSources, AnemometerSource source)
            {
                if (dataSources == null)
                    throw new ArgumentNullException(nameof(dataSources));

                switch (source)
                {
                    case AnemometerSource.WindSpeed:
                        return dataSources.WindSpeedPlot;
                    case AnemometerSource.WindDirection:
                        return dataSources.WindDirectionPlot;
                    default:
                        throw new ArgumentException($"Unknown source: {source}!");
                }
            }

            /// <summary>
            /// Wind speed shows the largest-magnitude value near the line with two decimals. Wind
            /// direction shows the nearest sample rounded to whole degrees.
            /// </summary>
            protected override string GetVerticalLineValue(DateTime time)
            {
                if (this.Source == AnemometerSource.WindSpeed)
                {
                    var value = this.GetAbsMaxValueFromVerticalLine(this.data, time);
                    if (double.IsNaN(value))
                        return null;

                    return value.ToString("0.00", Translation.Current.NumberCulture) + " km/h";
                }
                else
                {
                    var y = this.Data.Y;
                    var index = this.ToIndex(time);
                    return (Math.Round(y[index])).ToString("F0", Translation.Current.NumberCulture) + "°";
                }
            }
        }
        /// <summary>
        /// Inclinometer plot over the filtered samples. Only the Total source gets a compass, which
        /// the base constructor links back to this plot.
        /// </summary>
        public class Inclinometer : PlotViewModelBase
        {
            private readonly InclinometerData[] data;
            public Inclinometer(PlotDataSources dataSources, SettingsFileViewModel settingsVM, InclinometerSource source,
                string titleTranslationCatalog, string titleTranslationKey, string titleSuffix = "")
                : base(SelectPlot(dataSources, source), titleTranslationCatalog, titleTranslationKey, titleSuffix,
                      GetCompass(dataSources, settingsVM, source))
            {
                this.data = dataSources.FilteredInclinometerData;
                this.Source = source;
            }

            public InclinometerSource Source { get; }

            public override string DisplayUnit => "°";

            private static StaticPlotData SelectPlot(PlotDataSources dataSources, InclinometerSource source)
            {
                if (dataSources == null)
                    throw new ArgumentNullException(nameof(dataSources));

                switch (source)
                {
                    case InclinometerSource.X:
                        return dataSources.InclinometerXPlot;
                    case InclinometerSource.Y:
                        return dataSources.InclinometerYPlot;
                    case InclinometerSource.Total:
                        return dataSources.InclinometerTotalPlot;
                    default:
                        throw new ArgumentException($"Unknown source: {source}!");
                }
            }

            private static CompassViewModel GetCompass(PlotDataSources dataSources, SettingsFileViewModel settingsVM, InclinometerSource source)
            {
                if (dataSources == null)
                    throw new ArgumentNullException(nameof(dataSources));

                if (source == InclinometerSource.Total)
                    return new CompassViewModel(dataSources, settingsVM);

                return null;
            }

            /// <summary>
            /// Readout is the largest-magnitude value near the line, with three decimals, in
            /// degrees.
            /// </summary>
            protected override string GetVerticalLineValue(DateTime time)
            {
                var value = this.GetAbsMaxValueFromVerticalLine(this.data, time);
                if (double.IsNaN(value))
                    return null;

                return value.ToString("0.000", Translation.Current.NumberCulture) + "°";
            }
        }
        /// <summary>
        /// Strain plot over the filtered elastometer samples, shown in per mille.
        /// </summary>
        public class Elastometer : PlotViewModelBase
        {
            private readonly ElastometerData[] data;
            public Elastometer(PlotDataSources dataSources, ElastometerSource source,
                string titleTranslationCatalog, string titleTranslationKey, string titleSuffix = "")
                : base(SelectPlot(dataSources, source), titleTranslationCatalog, titleTranslationKey, titleSuffix)
            {
                this.data = dataSources.FilteredElastometerData;
                this.Source = source;
            }

            public ElastometerSource Source { get; }

            public override string DisplayUnit => "‰";

            private static StaticPlotData SelectPlot(PlotDataSources dataSources, ElastometerSource source)
            {
                if (dataSources == null)
                    throw new ArgumentNullException(nameof(dataSources));

                switch (source)
                {
                    case ElastometerSource.Strain1:
                        return dataSources.ElastometerStrain1Plot;
                    case ElastometerSource.Strain2:
                        return dataSources.ElastometerStrain2Plot;
                    case ElastometerSource.Total:
                        return dataSources.ElastometerTotalPlot;
                    default:
                        throw new ArgumentException($"Unknown source: {source}!");
                }
            }

            protected override string GetVerticalLineValue(DateTime time)
            {
                var value = this.GetAbsMaxValueFromVerticalLine(this.data, time);
                if (double.IsNaN(value))
                    return null;

                // Scaled by 1000 for per mille: 0.00125 becomes "1.25 ‰".
                return (value * 1000).ToString("0.00", Translation.Current.NumberCulture) + " ‰";
            }
        }
    }
}
