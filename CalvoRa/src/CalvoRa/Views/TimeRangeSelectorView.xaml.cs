/*
 * Hands the scroll viewer's viewport height to TimeRangeSelectorViewModel.UpdatePlotHeights: once
 * on load, and one second after the size changes. It also scrolls that viewer by mouse wheel,
 * including wheel input over the popup.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using CalvoRa.ViewModels;
using Zennorio.Core;

namespace CalvoRa.Views
{
	public partial class TimeRangeSelectorView : UserControl
	{
		private readonly DelayedDelegate updateTotalAreaDelegate;

		public TimeRangeSelectorView()
		{
			InitializeComponent();

			// Size changes go through this delegate, so the height is sent one second after a
			// resize instead of at once.
			updateTotalAreaDelegate = new DelayedDelegate(UpdateTotalAvailablePlotArea);
		}

		private void ScrollViewer_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
		{
			if (sender is ScrollViewer scrollviewer)
			{
				// Scrolls by the raw wheel delta, so one notch of 120 moves the view 120 units.
				// Handling the preview event keeps elements inside the viewer from also receiving
				// the wheel.
				scrollviewer.ScrollToVerticalOffset(scrollviewer.VerticalOffset - e.Delta);
				e.Handled = true;
			}
		}

		private void popupButton_Click(object sender, RoutedEventArgs e)
		{
			popup.IsOpen = !popup.IsOpen;
		}

		private void ScrollViewer_SizeChanged(object sender, SizeChangedEventArgs e)
		{
			// Size changes before Loaded are ignored; scrollViewer_Loaded sends the first height.
			if (!IsLoaded)
				return;

			updateTotalAreaDelegate.InvokeAfter(TimeSpan.FromSeconds(1));
		}
		
		private void scrollViewer_Loaded(object sender, RoutedEventArgs e)
		{
			UpdateTotalAvailablePlotArea();
		}

		private void UpdateTotalAvailablePlotArea()
		{
			// Queued on the application dispatcher, so the ScrollViewer is read on the UI thread
			// even when the delegate calls this from another thread. A DataContext of another type
			// is skipped.
			Application.Current.Dispatcher.BeginInvoke(new Action(() =>
			{
				var vm = scrollViewer.DataContext as TimeRangeSelectorViewModel;
				vm?.UpdatePlotHeights(scrollViewer.ViewportHeight);
			}));
		}

		private void popup_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
		{
			if(!IsLoaded)
				return;

			// Wheel input over the popup scrolls the main viewer; the event is not marked handled.
			scrollViewer.ScrollToVerticalOffset(scrollViewer.VerticalOffset - e.Delta);
		}
	}
}
