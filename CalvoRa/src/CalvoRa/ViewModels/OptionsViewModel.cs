/*
 * Lets the user edit a working copy of settings in an options dialog. The constructor copies
 * language, project type, the two calibration coefficients, the corrupt-file warning flag and the
 * compass duration from the settings view model into its own properties. The dialog binds to those
 * copies, and only OKCommand writes them back, applies the language, saves and closes the window.
 * CancelCommand just sets the dialog result to false, so edits made in the dialog are dropped.
 */
namespace CalvoRa.ViewModels
{
	using System;
	using System.Diagnostics;
	using System.Globalization;
	using System.IO;
	using System.Windows;
	using Mechanical3.Core;
	using Zennorio.Translation2;
	using Mechanical3.MVVM;
	using static CalvoRa.Model.Common.FileFormats.InclinometerElastometerBin;


	public class OptionsViewModel : PropertyChangedBase
	{
		#region Fields
		/// <summary>
		/// Index 1 is the one IsRalriVio maps to, so the order of these two names must stay as it
		/// is.
		/// </summary>
		private readonly string[] projectTypes = { "CalvoRa", "RalriVio" };
		private CultureInfo selectedLanguage;

		private int selectedIndex;
		private double ralriVioC1;
		private double ralriVioC2;
		#endregion


		#region Constructor
		/// <summary>
		/// optionsWindow may be null; then both OK and Cancel report that they cannot execute, so
		/// the settings are never written back through this instance.
		/// </summary>
		public OptionsViewModel(Window optionsWindow, SettingsFileViewModel settingsVM, string logsFolderPath)
		{
			if (settingsVM.NullReference()) { throw new ArgumentNullException(nameof(settingsVM)).StoreFileLine(); }


			this.Languages = Translation.Current.SupportedLanguages;
			this.SelectedLanguage = Translation.Current.Language;

			// Assigning IsRalriVio goes through SelectedProjectTypeIndex, so it is range-checked
			// and raises the change notifications.
			this.IsRalriVio = settingsVM.IsRalriVio;
			// Both setters throw ArgumentException for a coefficient the parser rejects, so an
			// invalid stored value makes the constructor throw.
			this.RalriVioC1 = settingsVM.RalriVioC1;
			this.RalriVioC2 = settingsVM.RalriVioC2;

			this.ShowCorruptFileWarningMsgBox = settingsVM.ShowCorruptFileWarningMessageBox;
			// The duration is edited as a double of minutes; for example, 1 h 30 min becomes 90.0,
			// and OK turns it back with TimeSpan.FromMinutes.
			this.CompassDurationMinutes = settingsVM.CompassDuration.TotalMinutes;


			this.OKCommand = new DelegateCommand(
				() =>
				{
					// The language is applied before the settings are saved and the dialog closes.
					Translation.Current.Language = this.SelectedLanguage;

					settingsVM.IsRalriVio = this.IsRalriVio;
					settingsVM.RalriVioC1 = this.RalriVioC1;
					settingsVM.RalriVioC2 = this.RalriVioC2;

					settingsVM.ShowCorruptFileWarningMessageBox = this.ShowCorruptFileWarningMsgBox;
					settingsVM.CompassDuration = TimeSpan.FromMinutes(this.CompassDurationMinutes);

					settingsVM.Save();

					if (optionsWindow.NotNullReference())
					{
						optionsWindow.DialogResult = true;
						// This is raised only when a window exists, after its DialogResult is set.
						RaiseOptionsWindowClosedWithOK();
					}
				},
				() =>
				{
					return optionsWindow.NotNullReference();
				});


			this.CancelCommand = new DelegateCommand(
				() =>
				{
					if (optionsWindow.NotNullReference())  { optionsWindow.DialogResult = false; }
				},
				() =>
				{
					return optionsWindow.NotNullReference();
				});


			this.ShowLogsFolderCommand = new DelegateCommand(
				() =>
				{
					try
					{
						// A missing folder silently does nothing, and any failure to open it is
						// swallowed.
						if (Directory.Exists(logsFolderPath))
						{
							Process.Start(logsFolderPath);
						}
					}
					catch
					{
						// we do not care
					}
				});
		}
		#endregion


		#nullable disable
		#region Languages
		public CultureInfo[]
		Languages
		{ get; }


		public CultureInfo
		SelectedLanguage
		{
			get
			{
				return this.selectedLanguage;
			}
			set
			{
				// Cultures are compared with the translation library's comparer; an equal culture
				// raises no notification.
				if (!Translation.LanguageComparer.Equals(this.selectedLanguage, value))
				{
					this.selectedLanguage = value;
					RaisePropertyChanged("SelectedLanguage");
				}
			}
		}
		#endregion


		#region ProjectTypes
		public string[]
		ProjectTypes
		{
			get { return this.projectTypes; }
		}


		public int
		SelectedProjectTypeIndex
		{
			get { return this.selectedIndex; }
			set
			{
				// With the two project types, only 0 and 1 pass; for example, 2 or -1 throws
				// before any state changes.
				if ((value < 0) || (value >= this.ProjectTypes.Length))
				{
					throw new ArgumentOutOfRangeException($"Invalid project type index: {value}!");
				}

				if (this.selectedIndex != value)
				{
					this.selectedIndex = value;
					RaisePropertyChanged("SelectedProjectTypeIndex");
					// IsRalriVio is derived from the index, so bindings to it must be notified
					// too.
					RaisePropertyChanged("IsRalriVio");
				}
			}
		}


		public bool
		IsRalriVio
		{
			get { return this.SelectedProjectTypeIndex == 1; }
			set { this.SelectedProjectTypeIndex = value? 1 : 0; }
		}
		#endregion


		#region RalriVioC1, RalriVioC2
		public double
		RalriVioC1
		{
			get
			{
				return this.ralriVioC1;
			}
			set
			{
				// Validation runs before the equality check, so an invalid value throws even if it
				// matches the current one.
				if (!ElastometerParser.IsValidCalibrationCoefficient(value))
				{
					throw new ArgumentException($"Invalid value: {value:R}!");
				}

				if (this.ralriVioC1 != value)
				{
					this.ralriVioC1 = value;
					RaisePropertyChanged("RalriVioC1");
				}
			}
		}


		public double
		RalriVioC2
		{
			get
			{
				return this.ralriVioC2;
			}
			set
			{
				if (!ElastometerParser.IsValidCalibrationCoefficient(value))
				{
					throw new ArgumentException($"Invalid value: {value:R}!");
				}

				if (this.ralriVioC2 != value)
				{
					this.ralriVioC2 = value;
					RaisePropertyChanged("RalriVioC2");
				}
			}
		}
		#endregion


		#region ShowCorruptFileWarningMsgBox
		/// <summary>
		/// This and CompassDurationMinutes are plain auto-properties and raise no change
		/// notifications.
		/// </summary>
		public bool
		ShowCorruptFileWarningMsgBox
		{ get; set; }
		#endregion


		#region CompassDuration
		public double
		CompassDurationMinutes
		{ get; set; }
		#endregion


		#region Commands
		public DelegateCommand
		OKCommand
		{ get; }

		public DelegateCommand
		CancelCommand
		{ get; }

		public DelegateCommand
		ShowLogsFolderCommand
		{ get; }
		#endregion
		#nullable restore


		#region OptionsWindowClosedWithOK
		/// <summary>
		/// Static, so handlers are shared across all instances and receive null as sender.
		/// </summary>
		public static event EventHandler OptionsWindowClosedWithOK;


		private static void RaiseOptionsWindowClosedWithOK()
		{
			OptionsWindowClosedWithOK?.Invoke(null, EventArgs.Empty);
		}
		#endregion
	}
}
