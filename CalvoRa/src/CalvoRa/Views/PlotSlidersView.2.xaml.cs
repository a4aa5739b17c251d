/*
 * Slider panel that turns mouse-wheel input into timestamp changes on its PlotSlidersViewModel and
 * keeps a timestamp label above the current slider's thumb. Wheel over the current slider steps
 * the current timestamp by one second. Wheel over the range slider moves whichever thumb reported
 * it. Value or size changes queue a deferred re-position that publishes the label's left offset as
 * CurrentTimestampTextLocationX.
 */
using CalvoRa.Controls;
using CalvoRa.ViewModels;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;

namespace CalvoRa.Views
{
    public partial class PlotSlidersView : UserControl
    {
        /// <summary>
        /// Left offset for the current-timestamp label, written only by
        /// UpdateCurrentTimestampLocation.
        /// </summary>
        public static readonly DependencyProperty CurrentTimestampTextLocationXProperty = DependencyProperty.Register("CurrentTimestampTextLocationX", typeof(double), typeof(PlotSlidersView));
        public double CurrentTimestampTextLocationX
        {
            get { return (double)GetValue(CurrentTimestampTextLocationXProperty); }
            set { SetValue(CurrentTimestampTextLocationXProperty, value); }
        }

        public PlotSlidersView()
        {
            InitializeComponent();

            // The range slider reports wheel input through its own event, carrying which thumb and
            // a DeltaTime.
            rangeSlider.MouseWheel += RangeSlider_MouseWheel;
        }

        private void Slider_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
        {
            if (!IsLoaded)
                return;

            if (!(DataContext is PlotSlidersViewModel vm))
                return;

            // Only the sign of Delta counts, so deltas of -120 and -240 both step back exactly one
            // second.
            TimeSpan delta = TimeSpan.FromSeconds(e.Delta < 0 ? -1 : 1);
            vm.UpdateCurrent(vm.CurrentTimestamp + delta, true);
            // Handling the preview event stops the wheel from also reaching the slider's own
            // handling.
            e.Handled = true;
        }

        private void RangeSlider_MouseWheel(RangeSlider.MouseWheelParams e)
        {
            if (!IsLoaded)
                return;

            if (!(DataContext is PlotSlidersViewModel vm))
                return;

            // The left thumb shifts the range minimum and the other thumb shifts the maximum, each
            // by DeltaTime.
            if (e.IsLeftSliderThumb)
                vm.RangeMinTimestamp += e.DeltaTime;
            else
                vm.RangeMaxTimestamp += e.DeltaTime;
        }

        private void currentSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            ScheduleUpdateCurrentTimestampLocation();
        }

        private void currentTimestampGrid_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            ScheduleUpdateCurrentTimestampLocation();
        }

        private void UserControl_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            ScheduleUpdateCurrentTimestampLocation();
        }

        private void ScheduleUpdateCurrentTimestampLocation()
        {
            // ContextIdle runs after layout and render, so ActualWidth and the thumb location
            // already reflect the new value or size.
            Dispatcher.BeginInvoke(DispatcherPriority.ContextIdle, new Action(() =>
            {
                UpdateCurrentTimestampLocation();
            }));
        }

        private void UpdateCurrentTimestampLocation()
        {
            Point? thumbLocation = currentSlider.CurrentThumbLocation;
            // With no thumb location, the label keeps its previous offset.
            if (thumbLocation == null)
                return;

            double textWidth = currentTimestampGrid.ActualWidth;
            double sliderWidth = currentSlider.ActualWidth;

            double newLocation = thumbLocation.Value.X - textWidth / 2;
            // The label is centered on the thumb but kept inside the slider. With thumb X 300,
            // text 80 and slider 320, 260 clamps to 240. With thumb X 20, -20 clamps to 0.
            newLocation = Math.Max(0, Math.Min(sliderWidth - textWidth, newLocation));

            CurrentTimestampTextLocationX = newLocation;
        }
    }
}
