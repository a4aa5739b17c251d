/*
 * Hosts a scrollable list of plots and a popup, and tells the TimeRangeSelectorViewModel how much
 * vertical space the viewport has. The height is pushed at once when the scroll viewer loads, and
 * one second after a size change through a delayed delegate.
 */
using CalvoRa.ViewModels;
using Zennorio.Core;
using System;
using System.CodeDom.Compiler;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace CalvoRa.Views
{
    public partial class TimeRangeSelectorView
    {
        private readonly DelayedDelegate updateTotalAreaDelegate;

        public TimeRangeSelectorView()
        {
            InitializeComponent();

            updateTotalAreaDelegate = new DelayedDelegate(UpdateTotalAvailablePlotArea);
        }

        private void ScrollViewer_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
        {
            if (sender is ScrollViewer scrollViewer)
            {
                // The offset moves opposite to Delta: a wheel-up of 120 lowers the offset by 120.
                // Marking the event handled stops the default scroll step.
                scrollViewer.ScrollToVerticalOffset(scrollViewer.VerticalOffset - e.Delta);

                e.Handled = true;
            }
        }

        private void popupButton_Click(object sender, RoutedEventArgs e)
        {
            popup.IsOpen = !popup.IsOpen;
        }

        /// <summary>
        /// Resizing before load is ignored, because scrollViewer_Loaded sends the first height.
        /// </summary>
        private void ScrollViewer_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            if (!IsLoaded)
            {
                return;
            }

            updateTotalAreaDelegate.InvokeAfter(TimeSpan.FromSeconds(1.0));
        }

        private void scrollViewer_Loaded(object sender, RoutedEventArgs e)
        {
            UpdateTotalAvailablePlotArea();
        }

        private void UpdateTotalAvailablePlotArea()
        {
            // Queued on the application dispatcher so it can be called from the delayed callback
            // whatever thread that uses. A DataContext of another type does nothing.
            Application.Current.Dispatcher.BeginInvoke(new Action(() =>
            {
                TimeRangeSelectorViewModel vm = scrollViewer.DataContext as TimeRangeSelectorViewModel;
                vm?.UpdatePlotHeights(scrollViewer.ViewportHeight);
            }));
        }

        private void popup_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
        {
            if (!IsLoaded)
            {
                //! EXIT condition: when the control has not been loaded completely yet
                return;
            }

            // Wheel events over the popup scroll the list behind it. The event is not marked
            // handled.
            scrollViewer.ScrollToVerticalOffset(scrollViewer.VerticalOffset - e.Delta);
        }
    }
}
