/*
 * Turns mouse-wheel input into changes of the view model's timestamps. A wheel over the current
 * slider moves the current time by one second per event. A wheel on the range slider shifts
 * whichever bound's thumb is under it. It also keeps the current-timestamp label centred over the
 * slider thumb, recomputing its offset after value or size changes once layout has settled.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using CalvoRa.ViewModels;

namespace CalvoRa.Views
{
    /// <summary>
    /// Interaction logic for PlotSlidersView.xaml
    /// </summary>
    public partial class PlotSlidersView : UserControl
    {
        public PlotSlidersView()
        {
            InitializeComponent();

            this.rangeSlider.MouseWheel += RangeSlider_MouseWheel;
        }

        private void Slider_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
        {
            // The event is left unhandled before load or when no PlotSlidersViewModel is bound.
            if (!this.IsLoaded) { return; }

            var vm = this.DataContext as PlotSlidersViewModel;
            if (vm == null) { return; }

            // Only the sign of Delta counts: +120 and +360 both move forward by one second, and
            // -120 moves back by one.
            var delta = TimeSpan.FromSeconds(e.Delta < 0 ? -1 : +1);
            vm.UpdateCurrent(vm.CurrentTimestamp + delta, updateSlider: true);
            e.Handled = true;
        }

        private void RangeSlider_MouseWheel(Controls.RangeSlider.MouseWheelParams e)
        {
            if (!this.IsLoaded) { return; }

            var vm = this.DataContext as PlotSlidersViewModel;
            if (vm == null) { return; }

            if (e.IsLeftSliderThumb)
            {
                // The left thumb changes the range minimum and any other thumb changes the
                // maximum, each by the DeltaTime the slider supplies.
                vm.RangeMinTimestamp += e.DeltaTime;
            }
            else
            {
                vm.RangeMaxTimestamp += e.DeltaTime;
            }
        }

        public double CurrentTimestampTextLocationX
        {
            get { return (double)this.GetValue(CurrentTimestampTextLocationXProperty); }
            set { this.SetValue(CurrentTimestampTextLocationXProperty, value); }
        }

        /// <summary>
        /// A dependency property, so the label's horizontal offset can be bound from XAML.
        /// </summary>
        public static readonly DependencyProperty CurrentTimestampTextLocationXProperty =
            DependencyProperty.Register("CurrentTimestampTextLocationX", typeof(double), typeof(PlotSlidersView));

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
            // Deferring to ContextIdle lets layout finish first, so ActualWidth and the thumb
            // location reflect the latest change; each event queues its own update.
            this.Dispatcher.BeginInvoke(new Action(() =>
            {
                this.UpdateCurrentTimestampLocation();
            }), DispatcherPriority.ContextIdle);
        }

        private void UpdateCurrentTimestampLocation()
        {
            var pt = this.currentSlider.CurrentThumbLocation;
            // Without a thumb location there is nothing to align to, so the previous offset stays.
            if (pt == null) { return; }

            var textwidth = this.currentTimestampGrid.ActualWidth;
            var sliderwidth = this.currentSlider.ActualWidth;

            // Example: with the thumb at 50, text width 80 and slider width 300, x is 10; a thumb
            // at 290 gives 250, clamped to 220; a thumb at 10 gives -30, clamped to 0.
            var x = pt.Value.X - (textwidth / 2.0);
            x = Math.Max(0, Math.Min(sliderwidth - textwidth, x));

            this.CurrentTimestampTextLocationX = x;
        }
    }
}
