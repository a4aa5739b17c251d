/*
 * Holds one open RalriVioProject for a tab: it tracks where the project was last saved, shows a
 * display name with an unsaved-changes marker, and saves the project to disk. The constructor
 * builds the input view model, then wires change notifications, then marks the project unchanged.
 * Disposal unhooks the project, empties its extraction directory, and cleans up the time-range
 * selector.
 */
using Mechanical3.Core;
using CalvoRa.Model.Common.Project;
using System;
using System.IO;

namespace CalvoRa.ViewModels
{
    public class ProjectViewModel : Mechanical3.MVVM.PropertyChangedBase.Disposable
    {
        private readonly MainViewModel mainVM;
        private RalriVioProject project;
        /// <summary>
        /// Keeps the registration that turns InputViewModel.IsValid changes into CanSaveFile
        /// notifications.
        /// </summary>
        private Mechanical3.MVVM.PropertyChangedActions propertyChange;

        public ProjectViewModel(MainViewModel main, RalriVioProject p, string projectFilePath)
        {
			if (main.NullReference())
				throw new ArgumentNullException(nameof(main)).StoreFileLine();
			if (p.NullReference())
				throw new ArgumentNullException(nameof(p)).StoreFileLine();

            mainVM = main;
            project = p;
            // A non-empty path means the project was opened from a file, which is also why
            // WasSaved starts true.
            var isProjectFileOpen = string.IsNullOrEmpty(projectFilePath) == false;
            LastSaveFilePath = projectFilePath;
            this.propertyChange = new Mechanical3.MVVM.PropertyChangedActions();
            // InputViewModel must exist before InitializeProjectFile registers on its IsValid.
            // MarkAsUnchanged runs last, so the tab starts without the "*" marker whatever
            // happened during setup.
            this.InputViewModel = new InputViewModel(this.mainVM, this, isProjectFileOpen);
            this.InitializeProjectFile();
            this.Project.MarkAsUnchanged();
        }


        /// <summary>
        /// Managed cleanup runs only when disposing. The project is released before the time-range
        /// selector, which may still be null.
        /// </summary>
        protected override void OnDispose(bool disposing)
        {
            if (disposing)
            {
                ReleaseProjectFile();

                this.TimeRangeSelectorVM?.CleanUp();
            }

            base.OnDispose(disposing);
        }


        public string LastSaveFilePath { get; private set; } = null;


        private void InitializeProjectFile()
        {
            this.propertyChange.Register(this.InputViewModel, nameof(this.InputViewModel.IsValid), 
                () => this.RaisePropertyChanged(nameof(this.CanSaveFile)));
            this.project.Changed += this.Project_Changed;
        }


        /// <summary>
        /// Any exception from unhooking or cleaning the extraction directory is swallowed. Clearing
        /// the field in finally makes a second call return at once.
        /// </summary>
        private void ReleaseProjectFile()
        {
            if (this.project == null)
                return;

            try
            {
                this.project.Changed -= this.Project_Changed;
                project.Files.CleanExtractionDir(throwIfContentIsFile: true);
            }
            catch
            {
            }
            finally
            {
                this.project = null;
            }
        }


        /// <summary>
        /// The unsaved-changes marker lives in DisplayName, so every project change refreshes it.
        /// </summary>
        private void Project_Changed(object sender, EventArgs e)
        {
            this.RaisePropertyChanged(nameof(this.DisplayName));
        }


        #region Public properties

        /// <summary>
        /// Returns currently loaded <see cref="RalriVioProject"/>.
        /// </summary>
        public RalriVioProject Project
        {
            get 
            {
                this.ThrowIfDisposed();
                return this.project; 
            }
        }

        /// <summary>
        /// Returns true if the input data are valid and project file can be saved
        /// to disk.
        /// </summary>
        public bool CanSaveFile 
        { 
            get 
            { 
                this.ThrowIfDisposed();
                return this.InputViewModel.IsValid; 
            } 
        }

        /// <summary>
        /// Returns the name for display in tabsheet.
        /// </summary>
        public string DisplayName
        {
            get
            {
                // Built as an optional "*" plus the file name without extension, or "unnamed"
                // before the first save. A saved path ending in report.xyz with pending changes
                // gives "*report".
                this.ThrowIfDisposed();
                var str = string.Empty;
                if (this.Project.HasChanged)
                    str = "*";
                string fileName;
                if (string.IsNullOrEmpty(this.LastSaveFilePath))
                    fileName = "unnamed";
                else
                    fileName = Path.GetFileNameWithoutExtension(this.LastSaveFilePath);
                return str + fileName;
            }
        }

        /// <summary>
        /// Returns <c>true</c> if the project was saved.
        /// </summary>
        public bool WasSaved
        {
            get
            {
                this.ThrowIfDisposed();
                return string.IsNullOrEmpty(this.LastSaveFilePath) == false;
            }
        }
        #endregion

        #region Public methods

        /// <summary>
        /// Saves the project to the specified path.
        /// </summary>
        /// <exception cref="ObjectDisposedException">The method was called on disposed object.</exception>
        /// <exception cref="InvalidOperationException">The <see cref="CanSaveFile"/> is false.</exception>
        /// <exception cref="IOException">Saving the project failed.</exception>
        public void Save(string filePath, bool markUnchanged = true)
        {
            // With markUnchanged false, the project is written but the changed flag and
            // LastSaveFilePath stay as they were. Any failure is tagged with StoreFileLine and
            // rethrown unchanged.
            this.ThrowIfDisposed();
            if (this.CanSaveFile == false)
                throw new InvalidOperationException().StoreFileLine();

            try
            {
                this.Project.SaveTo(filePath, null, null);
                if (markUnchanged)
                {
                    this.Project.MarkAsUnchanged();
                    // Stored as a full path so later saves do not depend on the current directory.
                    this.LastSaveFilePath = Path.GetFullPath(filePath);
                }
            }
            catch (Exception e)
            {
                e.StoreFileLine();
                throw;
            }
        }

        /// <summary>
        /// Saves the project to the location it was last opened from or saved to.
        /// </summary>
        /// <exception cref="InvalidOperationException">There is no location to save to.</exception>
        public void SaveToLastLocation()
        {
            // Goes through Save, so CanSaveFile is checked again and the project is marked
            // unchanged.
            if (this.WasSaved == false)
                throw new InvalidOperationException("Project not yet saved!");
            Save(this.LastSaveFilePath);
        }
        #endregion

        public InputViewModel InputViewModel { get; }
        /// <summary>
        /// Assigned by other code in the assembly after construction; it may still be null at
        /// disposal.
        /// </summary>
        public TimeRangeSelectorViewModel TimeRangeSelectorVM { get; internal set; }
    }
}
