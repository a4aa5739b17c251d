/*
 * Edits the tree details stored in the current project's RalriVio data: location, out-of-leaf flag
 * and tree species. It also reports a status box that is an error only when a RalriVio project has
 * no species. The species is kept in the project as a taxonomy id, and its display name is
 * resolved through the taxonomy database in the current language when the species is set.
 * SetStatus notifies Status, StatusMessage and IsValid together, and UpdateStatus runs after every
 * species change and once in the constructor.
 */
using CalvoRa.Controls;
using CalvoRa.Views;
using Zennorio.Core;
using Zennorio.Taxonomy2;
using Zennorio.Translation2;
using Mechanical3.Core;
using Mechanical3.MVVM;
using System;
using System.Windows;

namespace CalvoRa.ViewModels
{
    public class TreeInputViewModel : Mechanical3.MVVM.PropertyChangedBase
    {
        private readonly MainViewModel mainVM;
        private readonly ProjectViewModel projectVM;

        /// <summary>
        /// False once the project is disposed, whatever the last status was.
        /// </summary>
        public bool IsValid
        {
            get { return false == this.projectVM.IsDisposed && Status == CalvoRa.Controls.BoxStatus.OK; }
        }

        public string Location
        {
            get
            {
                // Returns null after the project is disposed, and the setter ignores writes in
                // that state.
                if (this.projectVM.IsDisposed)
                {
                    return null;
                }
                return this.projectVM.Project.RalriVio.TreeLocation;
            }
            set
            {
                if (this.projectVM.IsDisposed)
                {
                    return;
                }

                // The stored value is read back after writing, so the notification fires only when
                // what the project holds actually changed.
                var before = this.Location;
                this.projectVM.Project.RalriVio.TreeLocation = value;
                var after = this.Location;

                if (false == string.Equals(before, after, StringComparison.Ordinal))
                {
                    RaisePropertyChanged(nameof(Location));
                }
            }
        }

        public string TreeSpeciesName { get; private set; }

        /// <summary>
        /// Returns null when no species id is stored; otherwise the node for that id is looked up
        /// in the taxonomy database.
        /// </summary>
        private TaxonomyNode GetTreeSpecies()
        {
            var id = this.projectVM.Project.RalriVio.TreeSpeciesId;
            if (id == null) { return null; }
            return LatestTaxonomy.GetOrWaitForDB().FindNode(id.Value);
        }
        /// <summary>
        /// The name is translated once here, using the language current at that moment.
        /// </summary>
        private void SetTreeSpecies(TaxonomyNode species)
        {
            this.TreeSpeciesName = species.GetDisplayName(Translation.Current.Language);
            RaisePropertyChanged(nameof(TreeSpeciesName));
            this.projectVM.Project.RalriVio.TreeSpeciesId = species?.Id;
            this.UpdateStatus();
        }

        public DelegateCommand SetTreeSpeciesCommand { get; }
        public bool IsProjectRalriVio
        {
            get
            {
                // Treated as not a RalriVio project once the project has been disposed.
                try
                {
                    return this.projectVM.Project.RalriVio.IsRalriVio;
                }
                catch (ObjectDisposedException)
                {
                    return false;
                }
            }
        }

        public BoxStatus Status { get; private set; }
        public string StatusMessage { get; private set; }
        private void SetStatus(BoxStatus status, string message)
        {
            this.Status = status;
            this.StatusMessage = message;

            RaisePropertyChanged(nameof(Status));
            RaisePropertyChanged(nameof(StatusMessage));
            RaisePropertyChanged(nameof(IsValid));
        }
        /// <summary>
        /// A species is required only for RalriVio projects; all other projects are always OK.
        /// </summary>
        private void UpdateStatus()
        {
            if (this.IsProjectRalriVio)
            {
                var taxNode = this.GetTreeSpecies();
                if (taxNode == null)
                {
                    this.SetStatus(BoxStatus.Error, Translation.Current.Get("InputView", "MissingTreeSpecies", null));
                }
                else
                {
                    this.SetStatus(BoxStatus.OK, null);
                }
            }
            else
            {
                this.SetStatus(BoxStatus.OK, null);
            }
        }
        /// <summary>
        /// Passes straight through to the project data and raises no change notification.
        /// </summary>
        public bool IsOutOfLeaf
        {
            get { return this.projectVM.Project.RalriVio.IsOutOfLeaf; }
            set { this.projectVM.Project.RalriVio.IsOutOfLeaf = value; }
        }

        public TreeInputViewModel(MainViewModel main, ProjectViewModel proj)
        {
            this.mainVM = main ?? throw new ArgumentNullException(nameof(main)).Store();
            this.projectVM = proj ?? throw new ArgumentNullException("CurrentProjectViewModel").Store();

            this.SetTreeSpeciesCommand = new DelegateCommand(() =>
            {
                var ownProj = proj;
                // Species can only be chosen for RalriVio projects; for all other projects the
                // command does nothing.
                if (ownProj.Project.RalriVio.IsRalriVio == false) { return; }

                var window = new TreeSpeciesWindow();
                window.Owner = mainVM.MainWindow;
                var viewModel = new TreeSpeciesViewModel(window);
                window.DataContext = viewModel;
                // Only a dialog that closes with true applies a choice; the selected result may be
                // absent, and then null is passed on.
                if (window.ShowDialog() == true)
                {
                    this.SetTreeSpecies(viewModel.SelectedSearchResult?.Node);
                }
            });

            // A species already stored in the project is resolved so its name shows at once.
            // UpdateStatus runs afterwards in every case, because SetTreeSpecies is skipped when
            // no species is found.
            var treeSpecies = this.GetTreeSpecies();
            if (treeSpecies != null) { this.SetTreeSpecies(treeSpecies); }
            this.UpdateStatus();
        }
    }
}
