namespace CalvoRa.ViewModels
{
	using System;
	using Model.Common;
	using Mechanical3.Core;
	using Mechanical3.MVVM;


	public class ProjectParamsViewModel : PropertyChangedBase
	{
		#region Fields
		private readonly MainViewModel mainVM;
		private readonly ProjectViewModel projectVM;
		#endregion


		#region Constructor
		public
		ProjectParamsViewModel(MainViewModel main, ProjectViewModel proj, bool isNewProject)
		{
			if (main.NullReference())       { throw new ArgumentNullException(nameof(main)).StoreFileLine(); }
			if (proj.NullReference())        { throw new ArgumentNullException(nameof(proj)).StoreFileLine(); }


			this.mainVM = main;
			this.projectVM = proj;


			if (isNewProject)
			{
				this.projectVM.Project.RalriVio.ReferenceWindSpeedInKmh = this.mainVM.SettingsFileViewModel.ReferenceWindSpeedInKmh;
				this.projectVM.Project.RalriVio.StatisticalWindowLength = this.mainVM.SettingsFileViewModel.StatisticalWindowLength;
				this.projectVM.Project.RalriVio.MaxMergeError = this.mainVM.SettingsFileViewModel.MaxMergeError;
			}
		}
		#endregion


		#region Properties
		public bool
		IsValid
		{
			get { return !this.projectVM.IsDisposed; }
		}


		public double
		ReferenceWindSpeedInKmh
		{
			get
			{
				if (this.projectVM.IsDisposed)  { return 0.0; }

				return this.projectVM.Project.RalriVio.ReferenceWindSpeedInKmh;
			}
			set
			{
				if (this.projectVM.IsDisposed)  { return; }

				this.projectVM.Project.RalriVio.ReferenceWindSpeedInKmh = (float)value;
				this.mainVM.SettingsFileViewModel.ReferenceWindSpeedInKmh = this.projectVM.Project.RalriVio.ReferenceWindSpeedInKmh;
			}
		}


		public bool
		ShowMoreParameters
		{
			get { return this.mainVM.SettingsFileViewModel.ShowAdvancedParameters; }
			set
			{
				if (this.mainVM.SettingsFileViewModel.ShowAdvancedParameters != value)
				{
					this.mainVM.SettingsFileViewModel.ShowAdvancedParameters = value;
					RaisePropertyChanged("ShowMoreParameters");
					RaisePropertyChanged("ShowMoreParametersAndDebugBuild");
				}
			}
		}


		/// <summary>
		/// True if the assembly is a debug version, otherwise false.
		/// </summary>
		public bool IsDebugBuild =>
			#if DEBUG
				true;
			#else
				false;
			#endif


		/// <summary>
		/// True if the user wants to see more parameters and we are in debug mode.
		/// </summary>
		public bool ShowMoreParametersAndDebugBuild =>
			this.ShowMoreParameters && this.IsDebugBuild;


		public double MaxMergeErrorInMilliseconds
		{
			get
			{
				if (this.projectVM.IsDisposed)  { return 0.0; }

				return Math.Round(this.projectVM.Project.RalriVio.MaxMergeError.TotalMilliseconds);
			}
			set
			{
				if (this.projectVM.IsDisposed)  { return; }

				this.projectVM.Project.RalriVio.MaxMergeError = TimeSpan.FromMilliseconds(Math.Round(value));
				this.mainVM.SettingsFileViewModel.MaxMergeError = this.projectVM.Project.RalriVio.MaxMergeError;
			}
		}


		public double WindowLengthInMinutes
		{
			get
			{
				if (this.projectVM.IsDisposed)  { return 0.0; }

				return Math.Round(this.projectVM.Project.RalriVio.StatisticalWindowLength.TotalMinutes);
			}
			set
			{
				if (this.projectVM.IsDisposed)  { return; }

				this.projectVM.Project.RalriVio.StatisticalWindowLength = TimeSpan.FromMinutes(Math.Round(value));
				this.mainVM.SettingsFileViewModel.StatisticalWindowLength = this.projectVM.Project.RalriVio.StatisticalWindowLength;
			}
		}
		#endregion
	}
}
