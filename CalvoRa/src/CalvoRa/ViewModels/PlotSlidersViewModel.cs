/*
 * Maps the positions of three sliders on a fixed 0..1000 scale to Local timestamps. Two range
 * sliders pick a sub-range of the global span set by SetGlobalTimestamps, and the current slider
 * positions a cursor inside that sub-range. RangeMinTimestamp and RangeMaxTimestamp are therefore
 * computed from slider positions rather than stored. Moving a range slider keeps the two range
 * sliders at least one increment apart and then re-aligns the cursor. The updateSlider and
 * updateVerticalLine flags let the slider-to-time and time-to-slider updates call each other once
 * without looping.
 */
using Zennorio.Translation2;
using Mechanical3.MVVM;
using System;
using System.ComponentModel;

namespace CalvoRa.ViewModels
{
    /// <summary>
    /// Sliders and timestamps to control time ranges of vertical and X axes.
    /// </summary>
    public class PlotSlidersViewModel : PropertyChangedBase
    {
        /// <summary>
        /// SetGlobalTimestamps rejects a global span shorter than this.
        /// </summary>
        private static readonly TimeSpan MinGlobalRangeDuration = TimeSpan.FromMinutes(1);
        private static readonly TimeSpan MinSliderRangeDuration = TimeSpan.FromHours(1) + TimeSpan.FromMinutes(5);

        public double SliderMinimum => 0;
        public double SliderMaximum => 1000; // must be divisible by SliderIncrement
        public double SliderIncrement => 1; // must be > 0

        public DateTime GlobalMinTimestamp { get; private set; }
        public DateTime GlobalMaxTimestamp { get; private set; }
        /// <summary>
        /// Stores both ends in Local time after rejecting Unspecified kinds. The range timestamps
        /// are derived from unchanged slider positions, so any change to either end shifts them.
        /// Both range notices are therefore raised, and the cursor timestamp is recomputed from its
        /// slider while the slider itself stays put.
        /// </summary>
        public void SetGlobalTimestamps(DateTime min, DateTime max)
        {
            if (min.Kind == DateTimeKind.Unspecified || max.Kind == DateTimeKind.Unspecified) throw new ArgumentException("DateTimeKind.Unspecified is not supported!");

            var minLocal = min.ToLocalTime();
            var maxLocal = max.ToLocalTime();

            // For example, 10:00 and 10:00:30 are refused, while 10:00 and 10:01 are accepted.
            if (minLocal + MinGlobalRangeDuration > maxLocal)
            {
                throw new ArgumentException($"{nameof(min)} > {nameof(max)}; or they are too close!");
            }

            var minChanged = GlobalMinTimestamp != minLocal;
            if (minChanged)
            {
                GlobalMinTimestamp = minLocal;
                RaisePropertyChanged(nameof(GlobalMinTimestamp));
            }

            bool maxChanged = GlobalMaxTimestamp != maxLocal;
            if (maxChanged)
            {
                GlobalMaxTimestamp = maxLocal;
                RaisePropertyChanged(nameof(GlobalMaxTimestamp));
            }

            if (minChanged || maxChanged)
            {
                RaisePropertyChanged(RangeMinTimestampChangedArgs);
                RaisePropertyChanged(RangeMaxTimestampChangedArgs);

                UpdateCurrentTimestamp_FromCurrentSlider(false);
            }
        }

        #region Slider/Time conversions

        private static double Clamp(double value, double min, double max)
        {
            if (value < min) return min;
            if (value > max) return max;
            return value;
        }

        private static DateTime Clamp(DateTime value, DateTime min, DateTime max)
        {
            if (value < min) return min;
            if (value > max) return max;
            return value;
        }

        /// <summary>
        /// Converts between Utc and Local only: equal kinds pass through, a Local value goes to
        /// UTC, and a UTC value goes to Local.
        /// </summary>
        private static DateTime ToDateTimeKind(DateTime dt, DateTimeKind dateTimeKind)
        {
            if (dt.Kind == DateTimeKind.Unspecified || dateTimeKind == DateTimeKind.Unspecified) throw new ArgumentException("DateTimeKind.Unspecified is not supported!");

            if (dt.Kind == dateTimeKind) return dt;
            if (dt.Kind != DateTimeKind.Utc) return dt.ToUniversalTime();
            return dt.ToLocalTime();
        }

        /// <summary>
        /// Converts a slider value to the respective timestamp.
        /// The timestamp's timezone is Local.
        /// </summary>
        private DateTime FromSliderToTime(double slider, DateTime minTime, DateTime maxTime)
        {
            // Example: range 00:00 to 10:00 and slider 250 give 2.5 hours after the minimum, which
            // is 02:30. Slider values outside 0..1000 are clamped first, so the result never
            // leaves the range.
            if (minTime.Kind == DateTimeKind.Unspecified || maxTime.Kind == DateTimeKind.Unspecified) throw new ArgumentException("DateTimeKind.Unspecified is not supported!");

            if (minTime.Kind != maxTime.Kind) throw new ArgumentException("Both timestamps must have the same DateTimeKind!");

            // number of ticks between min and max timestamp
            long timeDelta = maxTime.Ticks - minTime.Ticks;

            // number of slider steps between slider min and max value
            var sliderDelta = SliderMaximum - SliderMinimum;

            // clamped
            double newSliderValue = Clamp(slider, SliderMinimum, SliderMaximum);

            // value normalized to slider min
            var sliderNorm = newSliderValue - SliderMinimum;

            // time delta is scaled proportionally
            // x : timeDelta = sliderNorm : sliderDelta
            // x = timeDelta * sliderNorm / sliderDelta
            // x = (timeDelta / sliderDelta) * sliderNorm
            // x = timeDelta * (sliderNorm / sliderDelta)

            var deltaNorm = (long)Math.Round(timeDelta / sliderDelta * sliderNorm);

            // same as DateTime kind as minTime
            var normTime = new DateTime(minTime.Ticks + deltaNorm, minTime.Kind).ToLocalTime();

            return normTime;
        }

        /// <summary>
        /// Converts a timestamp to slider value.
        /// </summary>
        private double FromTimeToSlider(DateTime time, DateTime minTime, DateTime maxTime)
        {
            if (minTime.Kind == DateTimeKind.Unspecified || maxTime.Kind == DateTimeKind.Unspecified || time.Kind == DateTimeKind.Unspecified)
                throw new ArgumentException("DateTimeKind.Unspecified is not supported!");

            if (minTime.Kind != maxTime.Kind) throw new ArgumentException("Both timestamps must have the same DateTimeKind!");

            // number of ticks between min and max timestamp
            long timeDelta = maxTime.Ticks - minTime.Ticks;

            // A zero-length range maps every time to slider 0 and avoids dividing by zero.
            if (timeDelta == 0)
            {
                return 0;
            }

            // same as DateTime kind as minTime
            var clampedTime = Clamp(ToDateTimeKind(time, minTime.Kind), minTime, maxTime);

            // number of ticks between min timestamp and the input timestamp
            long clampedDelta = clampedTime.Ticks - minTime.Ticks;

            // Ticks per slider step. Over 10 hours each of the 1000 steps is 36 seconds, so 07:30
            // gives 27,000 s / 36 s = 750. Times outside the range were clamped to its ends and so
            // give 0 or 1000, and the result is not snapped to SliderIncrement.
            var timeDeltaFraction = (double)timeDelta / (SliderMaximum - SliderMinimum);

            var sliderDelta = clampedDelta / timeDeltaFraction;

            var sliderValue = SliderMinimum + Clamp(sliderDelta, 0, SliderMaximum - SliderMinimum);

            return sliderValue;
        }

        #endregion

        private double _rangeMinSlider;
        private double _rangeMaxSlider;

        private bool _isRangeTooShortWarning;
        private bool _isRangeTooShortError;

        public double RangeMinSlider
        {
            get => _rangeMinSlider;

            set
            {
                // Capped one increment below the maximum so room is left for RangeMaxSlider above
                // it.
                var clampedValue = Clamp(value, SliderMinimum, SliderMaximum - SliderIncrement);
                var changed = _rangeMinSlider != clampedValue;
                if (changed)
                {
                    _rangeMinSlider = clampedValue;
                }

                if (changed)
                {
                    RaisePropertyChanged(RangeMinSliderChangedArgs);
                    RaisePropertyChanged(RangeMinTimestampChangedArgs);
                }

                // Pushes the max slider up to keep the one-increment gap; e.g. moving min to 600
                // while max is 550 makes max 601. That nested setter finds the gap satisfied and
                // does not push back.
                if (changed && RangeMaxSlider < _rangeMinSlider + SliderIncrement)
                {
                    RangeMaxSlider = _rangeMinSlider + SliderIncrement;
                }

                if (changed)
                {
                    // if the current cursor is within the limits of the new min-max time range then
                    // update the global current timestamp here
                    // else update the current slider here (and the timestamp afterwards)
                    //
                    bool currentTimestampIsAboveMin = RangeMinTimestamp <= CurrentTimestamp;
                    bool currentTimestampIsBelowMax = CurrentTimestamp <= RangeMaxTimestamp;
                    bool shouldUpdateCurrentSlider = !(currentTimestampIsAboveMin && currentTimestampIsBelowMax);
                    // Outside the new range the cursor slider lands on 0 or 1000, and the edge
                    // case in UpdateCurrent then moves the timestamp to that range end. Inside it,
                    // only the slider is repositioned and the timestamp stays.
                    UpdateCurrentSlider_FromCurrentTimestamp(shouldUpdateCurrentSlider);

                    RaisePropertyChanged(RangeDurationStringChangedArgs);
                }
            }
        }

        public double RangeMaxSlider
        {
            get => _rangeMaxSlider;

            set
            {
                // Mirror of RangeMinSlider: held at least one increment above the minimum, pulling
                // the min slider down when needed.
                var clampedValue = Clamp(value, SliderMinimum + SliderIncrement, SliderMaximum);
                var changed = _rangeMaxSlider != clampedValue;
                if (changed)
                {
                    _rangeMaxSlider = clampedValue;
                }

                if (changed)
                {
                    RaisePropertyChanged(RangeMaxSliderChangedArgs);
                    RaisePropertyChanged(RangeMaxTimestampChangedArgs);
                }

                if (changed && RangeMinSlider > _rangeMaxSlider - SliderIncrement)
                {
                    RangeMinSlider = _rangeMaxSlider - SliderIncrement;
                }

                if (changed)
                {
                    // if the current cursor is within the limits of the new min-max time range then
                    // update the global current timestamp here
                    // else update the current slider here (and the timestamp afterwards)
                    //
                    bool currentTimestampIsAboveMin = RangeMinTimestamp <= CurrentTimestamp;
                    bool currentTimestampIsBelowMax = CurrentTimestamp <= RangeMaxTimestamp;
                    bool shouldUpdateCurrentSlider = !(currentTimestampIsAboveMin && currentTimestampIsBelowMax);
                    UpdateCurrentSlider_FromCurrentTimestamp(shouldUpdateCurrentSlider);

                    RaisePropertyChanged(RangeDurationStringChangedArgs);
                }
            }
        }

        private static readonly PropertyChangedEventArgs RangeMinSliderChangedArgs = new PropertyChangedEventArgs(nameof(RangeMinSlider));
        private static readonly PropertyChangedEventArgs RangeMaxSliderChangedArgs = new PropertyChangedEventArgs(nameof(RangeMaxSlider));
        private static readonly PropertyChangedEventArgs RangeMinTimestampChangedArgs = new PropertyChangedEventArgs(nameof(RangeMinTimestamp));
        private static readonly PropertyChangedEventArgs RangeMaxTimestampChangedArgs = new PropertyChangedEventArgs(nameof(RangeMaxTimestamp));
        private static readonly PropertyChangedEventArgs RangeDurationStringChangedArgs = new PropertyChangedEventArgs(nameof(RangeDurationString));

        /// <summary>
        /// Computed on every read from the slider position and the global span, so they move
        /// whenever either changes. Setting one converts the time to a slider value through
        /// FromTimeToSlider.
        /// </summary>
        public DateTime RangeMinTimestamp
        {
            get => FromSliderToTime(RangeMinSlider, GlobalMinTimestamp, GlobalMaxTimestamp);
            set => RangeMinSlider = FromTimeToSlider(value, GlobalMinTimestamp, GlobalMaxTimestamp);
        }

        public DateTime RangeMaxTimestamp
        {
            get => FromSliderToTime(RangeMaxSlider, GlobalMinTimestamp, GlobalMaxTimestamp);
            set => RangeMaxSlider = FromTimeToSlider(value, GlobalMinTimestamp, GlobalMaxTimestamp);
        }

        public bool IsRangeTooShort_Warning
        {
            get => _isRangeTooShortWarning;
            set
            {
                if (_isRangeTooShortWarning == value) return;
                _isRangeTooShortWarning = value;
                RaisePropertyChanged(nameof(IsRangeTooShort_Warning));
            }
        }

        public bool IsRangeTooShort_Error
        {
            get => _isRangeTooShortError;
            set
            {
                if (_isRangeTooShortError == value) return;
                _isRangeTooShortError = value;
                RaisePropertyChanged(nameof(IsRangeTooShort_Error));
            }
        }

        public string RangeDurationString
        {
            get
            {
                var duration = RangeMaxTimestamp - RangeMinTimestamp; // GUI-friendly, seconds are removed

                // Hours are floored and leftover minutes rounded but capped at 59, so 2 h 59 min
                // 40 s shows 02:59 rather than 02:60.
                var hours = (int)Math.Floor(duration.TotalHours);
                var minutes = Math.Min(59, (int)Math.Round((duration - TimeSpan.FromHours(hours)).TotalMinutes));

                return string.Format(Translation.Current.NumberCulture, "{0:00}:{1:00}", hours, minutes);
            }
        }

        #region CurrentSlider, CurrentTimestamp

        private double _currentSlider;

        /// <summary>
        /// Updates the vertical line between the plots along the current timestamp.
        /// </summary>
        public double CurrentSlider_GuiOnly
        {
            get => _currentSlider;
            set => UpdateCurrent(value, updateVerticalLine: true);
        }

        private static readonly PropertyChangedEventArgs CurrentSliderChangedArg = new PropertyChangedEventArgs(nameof(CurrentSlider_GuiOnly));

        /// <summary>
        /// Local time, clamped into the current range by UpdateCurrent whenever it is set.
        /// </summary>
        public DateTime CurrentTimestamp { get; private set; }

        /// <summary>
        /// Clamps the cursor slider to 0..1000 and, when asked, moves the timestamp to match. A
        /// value at either edge recomputes the timestamp even when the slider did not move, because
        /// the range end it stands for may have moved. The timestamp step passes updateSlider
        /// false, so it does not call back into this method.
        /// </summary>
        internal void UpdateCurrent(double value, bool updateVerticalLine)
        {
            var newCurrentSlider = Clamp(value, SliderMinimum, SliderMaximum);

            bool edgeValue = (newCurrentSlider == SliderMinimum || newCurrentSlider == SliderMaximum);

            var changed = _currentSlider != newCurrentSlider;
            if (changed)
            {
                _currentSlider = newCurrentSlider;
            }

            if (changed)
            {
                RaisePropertyChanged(CurrentSliderChangedArg);
            }

            if ((changed || edgeValue) && updateVerticalLine)
            {
                UpdateCurrentTimestamp_FromCurrentSlider(updateSlider: false);
            }
        }

        private static readonly PropertyChangedEventArgs CurrentTimestampChangedArg = new PropertyChangedEventArgs(nameof(CurrentTimestamp));

        /// <summary>
        /// Converts to Local and clamps into the current range; an unchanged result returns early
        /// without touching the slider. The slider step passes updateVerticalLine false, so the
        /// timestamp is not recomputed from the slider it was just derived from.
        /// </summary>
        internal void UpdateCurrent(DateTime time, bool updateSlider)
        {
            if (time.Kind == DateTimeKind.Unspecified) throw new ArgumentException("DateTimeKind.Unspecified is not supported!");

            var newCurrentTimestamp = Clamp(time.ToLocalTime(), RangeMinTimestamp, RangeMaxTimestamp);

            var changed = CurrentTimestamp != newCurrentTimestamp;
            if (changed)
            {
                CurrentTimestamp = newCurrentTimestamp;
                RaisePropertyChanged(CurrentTimestampChangedArg);
            }
            else
            {
                return;
            }

            if (updateSlider)
            {
                UpdateCurrentSlider_FromCurrentTimestamp(updateVerticalLine: false);
            }
        }

        /// <summary>
        /// Slider-to-time direction; every caller passes false, so the slider is not recomputed
        /// from the timestamp it produced.
        /// </summary>
        private void UpdateCurrentTimestamp_FromCurrentSlider(bool updateSlider)
        {
            var value = FromSliderToTime(CurrentSlider_GuiOnly, RangeMinTimestamp, RangeMaxTimestamp);
            UpdateCurrent(value, updateSlider);
        }

        /// <summary>
        /// Time-to-slider direction. With true, the slider result is sent back to the timestamp,
        /// which is how an out-of-range cursor is pulled to the range edge.
        /// </summary>
        private void UpdateCurrentSlider_FromCurrentTimestamp(bool updateVerticalLine)
        {
            var value = FromTimeToSlider(CurrentTimestamp, RangeMinTimestamp, RangeMaxTimestamp);
            UpdateCurrent(value, updateVerticalLine);
        }

        /// <returns>false if the current timestamp cannot be incremented anymore</returns>
        public bool IncrementCurrentTimestamp(TimeSpan elapsed)
        {
            // Advances the cursor for playback, stopping at the range end, and the slider follows
            // through updateSlider. Example: cursor 10:00, end 10:03 and 5 minutes elapsed give
            // 10:03 and true, and the next call returns false.
            if (elapsed <= TimeSpan.Zero) throw new ArgumentException();

            var currentTimestamp = this.CurrentTimestamp;
            var maxTimestamp = this.RangeMaxTimestamp;

            if (currentTimestamp >= maxTimestamp) return false;

            var newValue = currentTimestamp + elapsed;

            if (newValue > maxTimestamp)
            {
                newValue = maxTimestamp;
            }

            UpdateCurrent(newValue, updateSlider: true);

            return true;
        }

        #endregion
    }
}
