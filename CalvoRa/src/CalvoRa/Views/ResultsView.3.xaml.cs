using System;
using System.Windows;
using System.Windows.Controls;
using WinForms = System.Windows.Forms;
using Mechanical3.Core;
using OxyPlot;
using OxyPlot.Axes;
using OxyPlot.Series;

namespace CalvoRa.Views {
    public partial class ResultsView : UserControl {

        #region Constructors
        
        public ResultsView() {
            InitializeComponent();          
        }

        #endregion


        
        /// <summary>
        /// SizeChanged can fire before Loaded, when ChangeLayout still does nothing, so the layout
        /// is applied here once the control is loaded.
        /// </summary>
        private void UserControl_Loaded(object sender, RoutedEventArgs e) {
            var size = new Size(this.ActualWidth, this.ActualHeight);
            var portrait = IsPortrait(size);
            ChangeLayout(portrait);
        }
        /// <summary>
        /// Helper to figure if view should be in portrait mode
        /// </summary>
        private static bool IsPortrait(Size size) {
            //portrait when height of content area > width of content area, or content area narrower than 1024
            return size.Height > size.Width || size.Width < 1024;
        }

        /// <summary>
        /// Relayout only when the mode flips; for example, growing from 900 to 1000 wide stays
        /// portrait and leaves the grid alone.
        /// </summary>
        private void UserControl_SizeChanged(object sender, SizeChangedEventArgs e) {
            var oldPortrait = IsPortrait(e.PreviousSize);
            var newPortrait = IsPortrait(e.NewSize);
            if (oldPortrait != newPortrait)
            {
                ChangeLayout(newPortrait);
            }
        }

        /// <summary>
        /// Portrait keeps two equal columns with the chart spanning both on row 1; landscape uses
        /// widths 1:1:2, so the chart takes half the width.
        /// </summary>
        private void ChangeLayout(bool portrait) {
            if (!this.IsLoaded) return; //parent view content and control not yet possible to modify

            //portrait mode, more rows than columns
            if (portrait)
            {
                //remove the third column used for landscape mode
                while (this.contentGrid.ColumnDefinitions.Count > 2)
                    this.contentGrid.ColumnDefinitions.RemoveAt(2);

                //set column proportions
                this.contentGrid.ColumnDefinitions[0].Width = new GridLength(1, GridUnitType.Star);
                this.contentGrid.ColumnDefinitions[1].Width = new GridLength(1, GridUnitType.Star);
                
                //maintain references to controls rather than relying on order - less risk of not updating correctly
                df(treeAnemometerView, 0, 0);
                df(inclinometerCombinedView, 0, 1);
                // The chart spans both columns on the second row; its top margin separates it from
                // the row above.
                df(plotSafetyFactorView, 1, 0, 2);

                plotSafetyFactorView.Margin = new Thickness(0, 16, 0, 0);

                // Return here so the landscape steps below never run in portrait mode.
                return;
            }

            //landscape, more columns than rows
            while (this.contentGrid.ColumnDefinitions.Count < 3)
                this.contentGrid.ColumnDefinitions.Add(new ColumnDefinition());

            this.contentGrid.ColumnDefinitions[0].Width = new GridLength(1, GridUnitType.Star);
            this.contentGrid.ColumnDefinitions[1].Width = new GridLength(1, GridUnitType.Star);
            // Row 0 holds all three views in landscape, and row 1 is Auto height, so it collapses
            // when empty.
            this.contentGrid.ColumnDefinitions[2].Width = new GridLength(2, GridUnitType.Star);

            //maintain references to controls rather than relying on order - less risk of not updating correctly
            df(treeAnemometerView, 0, 0);
            df(inclinometerCombinedView, 0, 1);
            df(plotSafetyFactorView, 0, 2);

            // The left margin replaces the portrait top margin, so the chart is spaced from the
            // column beside it.
            plotSafetyFactorView.Margin = new Thickness(16, 0, 0, 0);
        }

        /// <summary>
        /// The span is always set, resetting a span of 2 left from portrait back to 1.
        /// </summary>
        internal static void df(UIElement element, int row, int col, int columnSpan = 1) {
            Grid.SetRow(element, row);
            Grid.SetColumn(element, col);

            Grid.SetColumnSpan(element, columnSpan);
        }
    }
}
