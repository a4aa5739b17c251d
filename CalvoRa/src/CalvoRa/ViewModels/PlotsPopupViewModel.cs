/*
 * Holds the on/off state of each sensor plot in the plots popup and turns every change into an
 * insert or remove on the parent TimeRangeSelectorViewModel. Each setter builds a fresh plot view
 * model for its source. It also passes the position that plot should take, found by counting the
 * shown plots earlier in the fixed order: wind speed, wind direction, inclinometer X, Y, total,
 * then elastometer strain 1, strain 2, total. The parent then resets its sliders and plots unless
 * ResetAfterCheckedChange is false. The reset command uses that to batch several changes into one
 * reset.
 */
using CalvoRa.Model.Common;
using Mechanical3.MVVM;
using System;

namespace CalvoRa.ViewModels
{
    public class PlotsPopupViewModel : PropertyChangedBase
    {
        /// <summary>
        /// Owner that receives every visibility change and supplies the data sources and settings
        /// the new plot view models are built from.
        /// </summary>
        private readonly TimeRangeSelectorViewModel parentVM;
        /// <summary>
        /// When true, each visibility change makes the parent reset its plots and time range. The
        /// reset command clears it while changing several flags, so the parent resets once rather
        /// than per flag.
        /// </summary>
        private bool ResetAfterCheckedChange { get; set; } = true;

        public PlotsPopupViewModel(TimeRangeSelectorViewModel vm)
        {
            parentVM = vm ?? throw new ArgumentNullException(nameof(vm));

            // Puts the selection back to its defaults; wind direction is not touched here and
            // keeps its current state.
            ResetCommand = new DelegateCommand(() =>
            {
                ResetAfterCheckedChange = false;

                ShowAnemometerWindSpeed = true;

                ShowInclinometerX = false;
                ShowInclinometerY = false;
                ShowInclinometerTotal = false;

                // Refreshed from the current data sources before it decides whether the
                // elastometer total plot is shown.
                HasElastometer = parentVM.DataSources.HasElastometer;
                ShowElastometerStrain1 = false;
                ShowElastometerStrain2 = false;
                ShowElastometerTotal = HasElastometer;

                // Inclinometer total was set false above, so setting it true here is always a real
                // change. With resetting re-enabled, this last change triggers the single reset
                // for the whole batch.
                ResetAfterCheckedChange = true;
                ShowInclinometerTotal = true;
            });
        }

        private bool _showAnemometerWindSpeed;
        public bool ShowAnemometerWindSpeed
        {
            get => _showAnemometerWindSpeed;
            set
            {
                // Equal values return early, so the parent never gets a duplicate insert or remove
                // for a plot already in the wanted state.
                if (_showAnemometerWindSpeed == value) { return; }
                _showAnemometerWindSpeed = value;
                RaisePropertyChanged(nameof(ShowAnemometerWindSpeed));
                // Wind speed is first in the order, so its insert index is always 0.
                parentVM.ChangePlotVisibility(
                    new PlotViewModelBase.Anemometer(parentVM.DataSources,
                        PlotViewModelBase.AnemometerSource.WindSpeed, 
                        "TimeRangeSelectorView", "WindSpeed_PlotTitle", ""),
                    ToIndex(), _showAnemometerWindSpeed, ResetAfterCheckedChange);
            }
        }

        private bool _showAnemometerWindDirection;
        public bool ShowAnemometerWindDirection
        {
            get => _showAnemometerWindDirection;
            set
            {
                if (_showAnemometerWindDirection == value) { return; }
                _showAnemometerWindDirection = value;
                RaisePropertyChanged(nameof(ShowAnemometerWindDirection));
                // The index counts the shown plots that come before this one: with wind speed
                // shown, direction goes to index 1; with it hidden, to index 0.
                parentVM.ChangePlotVisibility(
                    new PlotViewModelBase.Anemometer(parentVM.DataSources,
                        PlotViewModelBase.AnemometerSource.WindDirection,
                        "TimeRangeSelectorView", "WindDirection_PlotTitle", ""),
                    ToIndex(ShowAnemometerWindSpeed), _showAnemometerWindDirection, ResetAfterCheckedChange);
            }
        }

        private bool showInclinometerX;
        public bool ShowInclinometerX
        {
            get => showInclinometerX;
            set
            {
                if (showInclinometerX == value) { return; }
                showInclinometerX = value;
                RaisePropertyChanged(nameof(ShowInclinometerX));
                parentVM.ChangePlotVisibility(
                    new PlotViewModelBase.Inclinometer(parentVM.DataSources, parentVM.SettingsVM,
                        PlotViewModelBase.InclinometerSource.X, "InputView", "InclinometerGroup", " X"),
                    ToIndex(ShowAnemometerWindSpeed, ShowAnemometerWindDirection),
                    showInclinometerX, ResetAfterCheckedChange);
            }
        }

        private bool showInclinometerY;
        public bool ShowInclinometerY
        {
            get => showInclinometerY;
            set
            {
                if (showInclinometerY == value) { return; }
                showInclinometerY = value;
                RaisePropertyChanged(nameof(ShowInclinometerY));
                // Example: speed shown, direction hidden and X shown give ToIndex(true, false,
                // true) = 2, so Y is inserted right after X.
                parentVM.ChangePlotVisibility(
                    new PlotViewModelBase.Inclinometer(parentVM.DataSources, parentVM.SettingsVM,
                        PlotViewModelBase.InclinometerSource.Y, "InputView", "InclinometerGroup", " Y"),
                    ToIndex(ShowAnemometerWindSpeed, ShowAnemometerWindDirection, ShowInclinometerX),
                    showInclinometerY, ResetAfterCheckedChange);
            }
        }

        private bool showInclinometerTotal;
        public bool ShowInclinometerTotal
        {
            get => showInclinometerTotal;
            set
            {
                if (showInclinometerTotal == value) { return; }
                showInclinometerTotal = value;
                RaisePropertyChanged(nameof(ShowInclinometerTotal));
                parentVM.ChangePlotVisibility(
                    new PlotViewModelBase.Inclinometer(parentVM.DataSources, parentVM.SettingsVM,
                        PlotViewModelBase.InclinometerSource.Total, "TimeRangeSelectorView", "InclinometerTotal", ""),
                    ToIndex(ShowAnemometerWindSpeed, ShowAnemometerWindDirection, ShowInclinometerX, ShowInclinometerY), 
                    showInclinometerTotal, ResetAfterCheckedChange);
            }
        }

        private bool showElastometerStrain1;
        public bool ShowElastometerStrain1
        {
            get => showElastometerStrain1;
            set
            {
                if (showElastometerStrain1 == value) { return; }
                showElastometerStrain1 = value;
                RaisePropertyChanged(nameof(ShowElastometerStrain1));
                // Strain 1 counts all five anemometer and inclinometer flags before it, so it
                // lands after whichever of those plots are shown.
                parentVM.ChangePlotVisibility(
                    new PlotViewModelBase.Elastometer(parentVM.DataSources, PlotViewModelBase.ElastometerSource.Strain1, "TimeRangeSelectorView", "Elastometer", " 1"),
                    ToIndex(ShowAnemometerWindSpeed, ShowAnemometerWindDirection, ShowInclinometerX, ShowInclinometerY, ShowInclinometerTotal),
                    showElastometerStrain1, ResetAfterCheckedChange);
            }
        }

        private bool showElastometerStrain2;
        public bool ShowElastometerStrain2
        {
            get => showElastometerStrain2;
            set
            {
                if (showElastometerStrain2 == value) { return; }
                showElastometerStrain2 = value;
                RaisePropertyChanged(nameof(ShowElastometerStrain2));
                parentVM.ChangePlotVisibility(
                    new PlotViewModelBase.Elastometer(parentVM.DataSources, PlotViewModelBase.ElastometerSource.Strain2, "TimeRangeSelectorView", "Elastometer", " 2"),
                    ToIndex(ShowAnemometerWindSpeed, ShowAnemometerWindDirection, ShowInclinometerX, ShowInclinometerY, ShowInclinometerTotal, ShowElastometerStrain1),
                    showElastometerStrain2, ResetAfterCheckedChange);
            }
        }

        private bool showElastometerTotal;
        public bool ShowElastometerTotal
        {
            get => showElastometerTotal;
            set
            {
                if (showElastometerTotal == value) { return; }
                showElastometerTotal = value;
                RaisePropertyChanged(nameof(ShowElastometerTotal));
                parentVM.ChangePlotVisibility(
                    new PlotViewModelBase.Elastometer(parentVM.DataSources, PlotViewModelBase.ElastometerSource.Total, "TimeRangeSelectorView", "ElastometerTotal", ""),
                    ToIndex(ShowAnemometerWindSpeed, ShowAnemometerWindDirection, ShowInclinometerX, ShowInclinometerY, ShowInclinometerTotal, ShowElastometerStrain1, ShowElastometerStrain2),
                    showElastometerTotal, ResetAfterCheckedChange);
            }
        }

        // helper function for adding up a bunch of bools
        private static int ToIndex(params bool[] array)
        {
            // Counts the true values; that count of shown predecessors is the insert position. An
            // empty argument list gives 0.
            int i = 0;
            foreach (bool b in array)
            {
                if (b) { i++; }
            }
            return i;
        }

        /// <summary>
        /// Bound command that restores the default selection; built in the constructor.
        /// </summary>
        public DelegateCommand ResetCommand { get; }

        private bool hasElastometer;
        /// <summary>
        /// Mirrors DataSources.HasElastometer as of the last reset command, the only place it is
        /// refreshed, and raises change notification so bindings update.
        /// </summary>
        public bool HasElastometer
        {
            get => hasElastometer;
            set
            {
                if(hasElastometer == value) { return; }
                hasElastometer = value;
                RaisePropertyChanged(nameof(HasElastometer));
            }
        }
    }
}
