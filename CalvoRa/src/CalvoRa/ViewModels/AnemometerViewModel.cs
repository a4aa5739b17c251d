namespace CalvoRa.ViewModels
{
	using System;
	using System.ComponentModel;
	using System.IO;
	using System.Threading.Tasks;
	using Zennorio.Core;
	using Zennorio.DDAR.DataTypes;
	using Zennorio.DDAR;
	using Model.Common;
	using Model.Common.FileFormats;
	using Model.Common.Project;
	using Mechanical3.Core;
	using Mechanical3.MVVM;
	using Zennorio.Translation2;
	using Zennorio.Translation2.WPF;
	using static CalvoRa.Controls.TimeSpanEditor;


	/// <summary>
	/// Very similar to <see cref="InclinometerViewModel"/>.
	/// </summary>
	public class AnemometerViewModel : ParserViewModel<AnemometerData>
	{
		#region Fields
		private readonly MainViewModel mainVM;
		private readonly ProjectViewModel projectVM;
		private readonly PropertyChangedActions propertyChanged;
		private ComboBoxItem selectedDevice;
		private TimeSpan initialEnabledUtcOffset;
		private Controls.TimeSpanEditor.ViewModel enabledUtcVM;
		private Controls.TimeSpanEditor.ViewModel disabledUtcVM;
		#endregion


		#region Constructor

		public AnemometerViewModel(MainViewModel main, ProjectViewModel proj, bool projectLoadedFromFile)
			: base(main, proj, projectLoadedFromFile)
		{
			if (proj.NullReference())  { throw new ArgumentNullException(nameof(proj)).StoreFileLine(); }


			this.mainVM = main;
			this.projectVM = proj;
			this.propertyChanged = new PropertyChangedActions();

			// Whether raw data already exists decides both whether selecting the default device
			// may clear measurements and whether the device and offset come from the project.
			bool hasAnemometerData = this.projectVM.Project.Anemometer.HasRawData;
			InitializeSelectedDevice(discardMeasurements: !hasAnemometerData);

			// The editors must exist before SetUtcOffsetFromProject and IsValid read
			// UtcOffsetViewModel.
			InitializeUtcOffset();

			if (hasAnemometerData)
			{
				// The device stored in the project overrides the one taken from settings, without
				// discarding the loaded data.
				SelectDeviceOfProjectBeingLoaded();
				if (this.UsesLocalTime)
				{
					SetUtcOffsetFromProject();
				}
			}
			RaisePropertyChanged("UtcOffsetViewModel");

			// This blocks synchronously on the asynchronous check, because a constructor cannot
			// await.
			this.UpdateIsValidAsync().GetAwaiter().GetResult();
		}
		#endregion


		#region Properties
		#nullable disable
		public InclinometerViewModel InclinometerViewModel
		{ get; set; }
		#nullable restore


		protected override bool
		HasFilesAddedToProject()
		{
			try
			{
				return this.projectVM.Project.Anemometer.HasRawData;
			}
			catch (ObjectDisposedException)
			{
				return false;
			}
		}
		#endregion


		#region ClearMeasurementFiles
		protected override void
		ClearMeasurementFiles()
		{
			try
			{
				this.projectVM.Project.Anemometer.Clear();
			}
			catch (ObjectDisposedException)
			{}
		}
		#endregion


		#region AddMeasurementFiles
		protected override async Task<FileAddResult>
		AddMeasurementFiles(IPlatformStorage storage, IStoragePath fileOrDirectoryPath)
		{
			if (this.projectVM.IsDisposed)
			{
				return FileAddResult.ViewModelDiscarded;
			}

			var parserFormatName = this.SelectedDevice.ParserFormatName;
			var expectedCsvFormatName = AnemometerComponent.GetExpectedCsvFormatName(parserFormatName);
			DirectoryContentDetector.ContentInfoCollection contentInfos;
			try
			{
				contentInfos = DirectoryContentDetector.DetectAnemometer(storage, fileOrDirectoryPath, expectedCsvFormatName);
			}
			catch (DirectoryContentDetector.UnknownFileFormatException)
			{
				return FileAddResult.NotFound;
			}

			if (!contentInfos.Contains(DirectoryContentDetector.ContentType.Anemometer))
			{
				return FileAddResult.NotFound;
			}

			var contentInfo = contentInfos.Get(DirectoryContentDetector.ContentType.Anemometer);

			var fileFormatName = contentInfo.FileFormatName;
			// The DS2 and TX20_2023 names reported by detection are mapped to the names the device
			// list uses, so an equivalent format does not count as a device change. The same
			// mapping is done in TrySelectFileFormat.
			if (ParserFactory.FileFormatNameComparer.Equals(fileFormatName, DdarParser.DS2.FormatName))
			{
				fileFormatName = DS2AnemometerParser.FormatName;
			}
			if (ParserFactory.FileFormatNameComparer.Equals(fileFormatName, DdarParser.TX20_2023.FormatName))
			{
				fileFormatName = TX20AnemometerParser.FormatName;
			}

			if (!ParserFactory.FileFormatNameComparer.Equals(parserFormatName, fileFormatName))
			{
				// The combobox follows the detected format; measurements are not discarded because
				// the new file is added right below.
				this.TrySelectFileFormat(fileFormatName, discardMeasurements: false);
			}

			// The selected time range is dropped before the data is replaced, since it was chosen
			// against the previous readings. The raw data is stored with the detected format name
			// and the current UTC offset.
			this.projectVM.Project.RalriVio.DiscardSelectedTimeRange();
			this.projectVM.Project.Anemometer.Clear();
			this.projectVM.Project.Anemometer.AddRawData(contentInfo.FileOrDirPath, contentInfo.FileFormatName, this.UtcOffsetViewModel.Value);

			var anemometers = this.projectVM.Project.Anemometer.ReParseRawData(out _, out PakFile.EntryStats pakFileEntryStats, out bool usable);
			if ((anemometers == null) || (anemometers.Length == 0))
			{
				// The whole file could not be parsed. This can happen because of user error; e.g. wrong format.
				// If we've actually been able to parse anything from this file, then we can go ahead and use it.
				return FileAddResult.NotFound;
			}

			var projectFileName = Path.GetFileName(contentInfo.FileOrDirPath);
			// A corrupt-data warning can appear even when parsing partly succeeded; the usable
			// flag then decides whether the add counts as a failure.
			await MessageBoxFactory.ShowCorruptDataWarning_IfNecessaryAsync(
				projectFileName,
				pakFileEntryStats,
				showMsgBox: this.mainVM.SettingsFileViewModel.ShowCorruptFileWarningMessageBox);

			if (usable == false)
			{
				return FileAddResult.CorruptMsgPack;
			}

			return FileAddResult.Success;
		}
		#endregion


		#region CheckMeasurementFilesAsync
		internal override async Task<MeasurementDataStatus>
		CheckMeasurementFilesAsync()
		{
			try
			{
				var projectFileName = Path.GetFileName(this.projectVM.LastSaveFilePath) ?? "unnamed";

				var usable = false;
				PakFile.EntryStats? pakFileEntryStats = null;

				// If there is no raw data, usable stays false and the warning helper is still
				// called, with null stats.
				AnemometerData[] anemometerData =
					this.projectVM.Project.Anemometer.HasRawData ?
					this.projectVM.Project.Anemometer
						.ReParseRawData(out _, out pakFileEntryStats, out usable) :
					null;
				if (!usable)
				{
					await MessageBoxFactory.ShowCorruptDataWarning_IfNecessaryAsync(
						projectFileName + "/anemometer",
						pakFileEntryStats,
						showMsgBox: this.mainVM.SettingsFileViewModel.ShowCorruptFileWarningMessageBox);
				}

				InclinometerData[] inclinometerData = null;
				// The flags are reset so the inclinometer check does not inherit the anemometer
				// result.
				usable = false;
				pakFileEntryStats = null;

				if (this.projectVM.Project.Inclinometer.HasRawData)
				{
					(inclinometerData, _, _) = this.projectVM.Project.Inclinometer
						.ReParseRawData(out _, out pakFileEntryStats, out usable, out _, out _);
				}
				if (!usable)
				{
					await MessageBoxFactory.ShowCorruptDataWarning_IfNecessaryAsync(
						projectFileName + "/inclinometer",
						pakFileEntryStats,
						showMsgBox: this.mainVM.SettingsFileViewModel.ShowCorruptFileWarningMessageBox);
				}

				// An overlap check is made even when one side is null; its result for missing data
				// is decided by InclinometerViewModel.
				if (!InclinometerViewModel.IsDataOverlapping(anemometerData, inclinometerData))
				{
					return MeasurementDataStatus.NoOverlap;
				}

				return MeasurementDataStatus.OK;
			}
			catch (ObjectDisposedException)
			{
				return MeasurementDataStatus.Unusable;
			}
		}
		#endregion


		#region OnFinishedLoadingFilesAsync
		protected override async Task 
		OnFinishedLoadingFilesAsync()
		{
			try
			{
				/*
				 * It's important that we check the IsValid property of the Inclinometer.
				 * Because that's how the InclinometerViewModel checks the anemometer's validity.
				 * If we don't then during certain sequences of operations the inclinometer could
				 * enable the [OK] button when both devices are actually not ready. Example:
				 * 
				 *    1. Load Project.
				 *    2. Change device type to DS2; [OK] button in parent Window disabled.
				 *    3. Choose DS2 file.
				 *      a. Load DS2. Anemometer VM triggers checking Inclinometer validity.
				 *      b. This will enable the [OK]. Good!
				 *      c. HOWEVER: What if we did not trigger this check here? Then...
				 *      d. Load INK file.
				 *      e. Inclinometer viewmodel would enable the [OK], bad!
				 *         since... the heading report is still impossible as the Anemometer data has not been loaded yet.
				 */
				await this.InclinometerViewModel.UpdateIsValidAsync();
			}
			catch (ObjectDisposedException)
			{}
		}
		#endregion


		#region IsValid
		public override bool
		IsValid
		{
			get
			{
				// An offset that cannot be parsed makes the whole anemometer input invalid.
				var valid = base.IsValid && this.UtcOffsetViewModel.IsValid;
				return valid;
			}
		}
		#endregion


		#region Device selection
		/// <summary>
		/// Initialized the list of, and selection inside, the combobox that lets the user 
		/// choose the anemometer device type.
		/// </summary>
		private void
		InitializeSelectedDevice(bool discardMeasurements)
		{
			/*
			 * The strings in the comboboxes need to be constants, not variables of external text.
			 * That's because they are also tied to the actual file format definitions that get written
			 * to the PakFile. If a file format definition changes its meaning (as happened with DS2
			 * after we fixed the parser) then we'll have two occurrences of the same file format text
			 * but with different translations in those different languages.
			 *
			 * So if we need translations we still need to request the resource by ID string
			 * (see Zennorio.Translation2.WPF.TranslationSource).
			 */
			this.DeviceTypes = new ComboBoxItem[]
			{
				new(
					catalogName: "InputView",
					translationKey: "AnemometerDevice_FA4_Ultrasonic",
					parserFormatName: FA4AnemometerParser.FormatName,
					imagePath: "pack://application:,,,/RalriVio;component/Images/anemometer_fa4.png" ),
				new(
					text: "LCJ Capteurs",
					parserFormatName: DdarParser.LCJ.FormatName,
					imagePath: "pack://application:,,,/RalriVio;component/Images/anemometer_lcj.png" ),
				new(
					text: "Nuova Ceva ANTC",
					parserFormatName: DdarParser.ANT.FormatName,
					imagePath: "pack://application:,,,/RalriVio;component/Images/anemometer_ant.png" ),
				new(
					catalogName: "InputView",
					translationKey: "AnemometerDevice_Lutron",
					parserFormatName: LutronAnemometerParser.FormatName,
					imagePath: "pack://application:,,,/RalriVio;component/Images/anemometer_lutron.png" ),
				new(
					catalogName: "InputView",
					translationKey: "AnemometerDevice_TX20",
					parserFormatName: TX20AnemometerParser.FormatName,
					imagePath: "pack://application:,,,/RalriVio;component/Images/anemometer_tx20.png" ),
				new(
					catalogName: "InputView",
					translationKey: "AnemometerDevice_DS2",
					parserFormatName: DS2AnemometerParser.FormatName,
					imagePath: "pack://application:,,,/RalriVio;component/Images/anemometer_ds2.png"),
				new(
					text: "Single-file mechanical anemometer",
					parserFormatName: MechanicalAnemometerParser.FormatName,
					imagePath: null ),
			};

			// The last device used, stored in the settings, is preselected; if it is unknown, the
			// selection is left empty.
			if (!TrySelectFileFormat(this.mainVM.SettingsFileViewModel.AnemometerDevice, discardMeasurements))
			{
				SetSelectedDevice(null, discardMeasurements);
			}

			this.propertyChanged.Register(
				this, 
				nameof(IsFolderParser), 
				() =>
				{
					RaisePropertyChanged("FileOrFolderLabel");
				});
		}
		#nullable disable


		public ComboBoxItem[] DeviceTypes
		{ get; private set; }


		public ComboBoxItem
		SelectedDevice
		{
			get { return this.selectedDevice; }
			set { SetSelectedDevice(value, discardMeasurements: true); }
		}


		private void
		SetSelectedDevice(ComboBoxItem newSelection, bool discardMeasurements)
		{
			if (this.projectVM.IsDisposed)  { return; }

			if (this.selectedDevice != newSelection)
			{
				// A null selection clears the choice but keeps the parser, the settings and any
				// loaded data as they are.
				if (newSelection.NullReference())
				{
					this.selectedDevice = null;
					RaisePropertyChanged("SelectedDevice");
					return;
				}

				#region Check if this is a valid selection
				bool found = false;
				// Items are compared by reference, so only instances from DeviceTypes are
				// accepted; an equal-looking new item is rejected.
				foreach (var item in this.DeviceTypes)
				{
					if (newSelection == item)
					{
						found = true;
						break;
					}
				}

				if (found == false)
				{
					throw new ArgumentOutOfRangeException()
								.Store($"{nameof(newSelection)}", newSelection);
				}
				#endregion


				#region Change the internally remembered properties
				this.selectedDevice = newSelection;
				RaisePropertyChanged("SelectedDevice");


				var parserFormatName = this.SelectedDevice.ParserFormatName;
				// The chosen device becomes the parser and also the default stored in settings for
				// the next project.
				this.Parser = ParserFactory.GetAnemometerParser(parserFormatName);
				this.mainVM.SettingsFileViewModel.AnemometerDevice = parserFormatName;
				#endregion


				#region Discard any loaded data files
				if (discardMeasurements)
				{
					ClearMeasurementFiles();

					// This blocks synchronously on the asynchronous check so IsValid is current
					// before the setter returns.
					this.UpdateIsValidAsync().GetAwaiter().GetResult();
				}
				#endregion
			}
		}


		/// <summary>
		/// This is used when loading an existing project from file. In this case we need to
		/// update the GUI and select the type of anemometer device for reading the file of
		/// that device type.
		/// </summary>
		private void
		SelectDeviceOfProjectBeingLoaded()
		{
			// Data loaded from file is kept, so discardMeasurements is false here.
			if (!TrySelectFileFormat(this.projectVM.Project.Anemometer.RawFileFormat, discardMeasurements: false))
			{
				// Backwards incompatibility.
				/*
				 * Just noticed on 2020-02-21 in RalriVio v 0.2.9.
				 * Prevously the DdarParser registered itself in the ParserFactory
				 * as parser for the file format "Ultrasonic Anemometer" which
				 * was the intended name of the FA4 device type.
				 *
				 * However the English AnemometerDeviceNames translation file
				 * defines: "AnemometerDevice_FA4_Ultrasonic": "Ultrasonic Anemometer",
				 * so the name of the device type was "Ultrasonic Anemometer".
				 *
				 * This means that the ParserFactory had registered the anemometer file
				 * format for DdarParserwhich as faulty since DDAR is actually a brand.
				 * There are various types of DDAR such as LCJ and ANT but there is
				 * no actual device type called "DDAR" with a generic format.
				 */
				if (ParserFactory.FileFormatNameComparer.Equals(this.projectVM.Project.Anemometer.RawFileFormat, "Ultrasonic Anemometer"))
				{
					throw new FormatException("The old ultrasonic anemometer format is no longer supported!").StoreFileLine();
				}

				throw new Exception("Could not find anemometer device for project!")
							.Store("AnemometerFileFormat", this.projectVM.Project.Anemometer.RawFileFormat);
			}
		}


		private bool
		TrySelectFileFormat(string fileFormat, bool discardMeasurements)
		{
			// Old format names are mapped the same way as in AddMeasurementFiles, so projects
			// saved with them still find their device.
			if (ParserFactory.FileFormatNameComparer.Equals(fileFormat, DdarParser.DS2.FormatName))
			{ fileFormat = DS2AnemometerParser.FormatName; }

			if (ParserFactory.FileFormatNameComparer.Equals(fileFormat, DdarParser.TX20_2023.FormatName))
			{ fileFormat = TX20AnemometerParser.FormatName; }


			foreach (var deviceType in this.DeviceTypes)
			{
				if (ParserFactory.FileFormatNameComparer.Equals(deviceType.ParserFormatName, fileFormat))
				{
					SetSelectedDevice(deviceType, discardMeasurements);
					return true;
				}
			}
			return false;
		}

		public string 
		FileOrFolderLabel
		{
			get
			{
				if (this.IsFolderParser)
				{
					return Translation.Current.Get("InputView", "FolderLabel");
				}
				else
				{
					return Translation.Current.Get("InputView", "FileLabel");
				}
			}
		}


		/// <summary>
		/// Helper class to populate the devices combobox.
		/// </summary>
		public class ComboBoxItem : INotifyPropertyChanged
		{
			public ComboBoxItem(
				string catalogName,
				string translationKey,
				string parserFormatName,
				string imagePath)
			{
				// The handler forwards language changes so the combobox text refreshes; items made
				// with the plain-text constructor never raise PropertyChanged.
				this.translationSource = new TranslationSource(catalogName, translationKey);
				this.translationSource.PropertyChanged += this.TranslationSource_PropertyChanged;

				this.untranslatedText = null;
				this.ImagePath = imagePath;
				this.ParserFormatName = parserFormatName;
			}


			public ComboBoxItem(
				string text,
				string parserFormatName,
				string imagePath)
			{
				this.translationSource = null;
				this.untranslatedText = text;
				this.ImagePath = imagePath;
				this.ParserFormatName = parserFormatName;
			}


			public string
			ImagePath
			{ get; private set; }


			public string
			ParserFormatName
			{ get; private set; }


			public event PropertyChangedEventHandler PropertyChanged;
			private void
			TranslationSource_PropertyChanged(object sender, PropertyChangedEventArgs e)
			{
				if (string.Equals(e.PropertyName, "Translation", StringComparison.Ordinal))
				{
					PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("Translation"));
				}
			}

			public string
			Translation
			{
				get
				{
					// The plain-text constructor gives a fixed label that is never translated.
					return this.translationSource?.Translation ?? this.untranslatedText;
				}
			}


			private readonly TranslationSource translationSource;
			private readonly string untranslatedText;
		}
		#endregion



		#region UtcOffset

		public Controls.TimeSpanEditor.ViewModel 
		UtcOffsetViewModel
		{
			get
			{
				// With local time off, a fixed editor at zero is returned, so the data is treated
				// as already being in UTC.
				if (this.UsesLocalTime)
				{
					/*
					 * If the user does not input a valid time offset, e.g. because
					 * they enter some letters into the field, then we need to reset the UI back to
					 * the initial value, which is the UTC offset of TimeZone.CurrentTimeZone.
					 */
					if(!this.enabledUtcVM.IsValid)
					{
						this.enabledUtcVM.Value = initialEnabledUtcOffset;
					}
					return this.enabledUtcVM;
				}
				return this.disabledUtcVM;
			}
		}


		private void
		InitializeUtcOffset()
		{
			var formatErrorMsg = Translation.Current.Get("Units", "InvalidTimeFormatError");
			// The offset is the one in effect now, not at the time of the measurement. For
			// example, readings taken in winter but loaded in summer in a zone with daylight
			// saving would get the summer offset, such as +02:00 in place of +01:00.
			var initialUtc = TimeZone.CurrentTimeZone.GetUtcOffset(DateTime.Now);

			this.enabledUtcVM = new Controls.TimeSpanEditor.ViewModel(
				Format.HoursMinutes,
				formatErrorMsg);
			this.enabledUtcVM.Value = initialUtc;
			this.initialEnabledUtcOffset = initialUtc;

			
			this.disabledUtcVM = new Controls.TimeSpanEditor.ViewModel(
				Format.HoursMinutes,
				formatErrorMsg);
			this.disabledUtcVM.Value = TimeSpan.Zero;

			this.propertyChanged.Register(
				this, 
				nameof(this.UsesLocalTime),
				() =>
				{
					RaisePropertyChanged("UtcOffsetViewModel");
				});
			// Switching between the two editors changes which validity IsValid reports, so IsValid
			// is raised again.
			this.propertyChanged.Register(
				this,
				new string[] { nameof(UtcOffsetViewModel), nameof(IsValid) },
				() =>
				{
					RaisePropertyChanged(nameof(IsValid));
				});
		}


		private void
		SetUtcOffsetFromProject()
		{
			// This runs only when UsesLocalTime is true, so the value goes into the enabled
			// editor.
			this.UtcOffsetViewModel.Value = this.projectVM.Project.Anemometer.UtcOffset;
		}
		#endregion
	}
}
