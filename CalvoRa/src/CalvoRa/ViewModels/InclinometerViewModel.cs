/*
 * Loads tilt recordings into the project through a CSV parser and, on import, detects GPS, tilt
 * and optional strain data in the chosen file or folder. If the detected content does not match
 * the project type, it asks the main view model to switch project type. It then moves anemometer
 * data across and replays the import on the new project's own view model, reporting itself as
 * discarded. Otherwise it clears the tilt store, re-parses it and warns about corrupt entries.
 * Checking measurement files re-parses anemometer and tilt data and reports whether their time
 * ranges overlap. A disposed project is mostly treated as having no files, or as unusable.
 */
using CalvoRa.Model.Common;
using CalvoRa.Model.Common.FileFormats;
using Zennorio.Core;
using Zennorio.DDAR;
using Zennorio.DDAR.DataTypes;
using Mechanical3.Core;
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace CalvoRa.ViewModels {

	/// <summary>
	/// Parser view model for tilt recordings; also loads GPS data and, for RalriVio projects,
	/// strain data found next to the tilt files.
	/// </summary>
	public class InclinometerViewModel : ParserViewModel<InclinometerData> {

		private readonly MainViewModel mainVM;
		private readonly ProjectViewModel projectVM;
		private readonly SettingsFileViewModel settingsVM;

		public InclinometerViewModel(MainViewModel main, ProjectViewModel proj, bool projectLoadedFromFile) : base(main, proj, projectLoadedFromFile) {
			this.mainVM = main ?? throw new ArgumentNullException(nameof(main));
			this.projectVM = proj ?? throw new ArgumentNullException(nameof(proj));
			this.settingsVM = mainVM.SettingsFileViewModel;

			this.Parser = new InclinometerCsvParser();
			// Blocks the constructor synchronously until the first validity check completes.
			this.UpdateIsValidAsync().GetAwaiter().GetResult();
		}

		/// <summary>
		/// Assigned from outside. OnFinishedLoadingFilesAsync dereferences it and catches only
		/// ObjectDisposedException, so it must be set before any load finishes.
		/// </summary>
		public AnemometerViewModel AnemometerViewModel { get; set; }

		protected override bool HasFilesAddedToProject() {
			try {
				// Files count as added only when the stored raw format is not an invalid one. A
				// disposed project reports false rather than throwing.
				return !ParserFactory.IsInvalidFileFormat(projectVM.Project.Inclinometer.RawFileFormat);
			} catch (ObjectDisposedException) {
				return false;
			}
		}

		protected override void ClearMeasurementFiles() {
			try {
				// GPS is cleared with the tilt data because both arrive through the same import.
				projectVM.Project.Inclinometer.Clear();
				projectVM.Project.GPS.Clear();
			} catch (ObjectDisposedException) { }
		}

		protected override async Task<FileAddResult> AddMeasurementFiles(IPlatformStorage storage, IStoragePath fileOrDirectoryPath) {
			if (projectVM.IsDisposed) return FileAddResult.ViewModelDiscarded;

			DirectoryContentDetector.ContentInfoCollection result;
			try {
				result = DirectoryContentDetector.DetectInclinometer(storage, fileOrDirectoryPath);
			} catch (DirectoryContentDetector.UnknownFileFormatException) {
				return FileAddResult.NotFound;
			}

			// Detection can succeed without finding tilt content, for example a folder holding
			// only GPS data, and that import is rejected.
			if (!result.Contains(DirectoryContentDetector.ContentType.Inclinometer)) {
				return FileAddResult.NotFound;
			}

			bool isRalriVio = projectVM.Project.RalriVio.IsRalriVio;

			// Strain data next to the tilt data means the recording fits a RalriVio project; tilt
			// data alone fits a plain project. Either mismatch triggers a switch.
			bool isRalriVioButProjectIsnt = !isRalriVio && result.Contains(DirectoryContentDetector.ContentType.Inclinometer) && result.Contains(DirectoryContentDetector.ContentType.Elastometer);
			bool isNotRalriVioButProjectIs = isRalriVio && result.Contains(DirectoryContentDetector.ContentType.Inclinometer) && !result.Contains(DirectoryContentDetector.ContentType.Elastometer);
			if (isRalriVioButProjectIsnt || isNotRalriVioButProjectIs) {
				// The callback first moves anemometer data to the new project. It then converts
				// the storage path to a native path so the new project's tilt view model can
				// replay this import as if its open dialog had succeeded.
				await mainVM.SwitchToProjectType(newProjectTypeIsRalriVio: !isRalriVio, onProjectChange: async (ProjectViewModel oldProjectVM, ProjectViewModel newProjectVM) => {
					await MigrateAnemometerData(oldProjectVM, newProjectVM);

					DotNetStorage dotNetStorage = (DotNetStorage)storage;
					string absInclinometerDirPath = dotNetStorage.GetNativePath(fileOrDirectoryPath);
					await newProjectVM.InputViewModel.InclinometerViewModel.SimulateOpenDialogSuccess(absInclinometerDirPath, showLoadedFromProject: false);
				});
				// This view model belongs to the replaced project, so the caller is told to stop
				// using it.
				return FileAddResult.ViewModelDiscarded;
			}

			bool isPakFileOnly = result.ContainsFileExtension(".pak");
			bool isRalriVioBinFileImport = result.ContainsFileExtension(".bin");

			// A time range chosen for earlier data is dropped before new data loads.
			projectVM.Project.RalriVio.DiscardSelectedTimeRange();

			bool ok;
			string fileName;
			PakFile.EntryStats entryStats;

			// GPS is reset only when the detector found GPS content; otherwise any earlier GPS
			// setup stays in place.
			AddGpsDataIfPresent();

			// Each branch calls one local helper, and that helper assigns ok, fileName and
			// entryStats before they are read below.
			if (!projectVM.Project.RalriVio.IsRalriVio) {
				DetectInclinometer();
				if (!ok) return FileAddResult.NotFound;
			} else {
				// Strain data is only set up for .bin or .pak imports; other RalriVio imports load
				// tilt data alone.
				if (isRalriVioBinFileImport || isPakFileOnly) {
					DetectInclinometerGpsAndOptionallyElastometer();
				} else {
					DetectInclinometer();
				}
				if (!ok) return FileAddResult.NotFound;
			}

			// A true result from the warning helper turns the import into a CorruptMsgPack result
			// even though data was loaded.
			if (await MessageBoxFactory.ShowCorruptDataWarning_IfNecessaryAsync(fileName, entryStats, settingsVM.ShowCorruptFileWarningMessageBox)) {
				return FileAddResult.CorruptMsgPack;
			}

			return FileAddResult.Success;

			void DetectInclinometer() {
				var info = result.Get(DirectoryContentDetector.ContentType.Inclinometer);

				var offset = TimeSpan.Zero;

				projectVM.Project.Inclinometer.Clear();
				projectVM.Project.Inclinometer.AddRawData(info.FileOrDirPath, info.FileFormatName, offset);
				var data = projectVM.Project.Inclinometer.ReParseRawData(out _, out entryStats, out _, out _, out _).Item1;
				// A null array gives null > 0, which is false, so a parse with no result counts as
				// not found, just like an empty array.
				ok = data?.Length > 0;
				fileName = Path.GetFileName(info.FileOrDirPath);
			}

			void DetectInclinometerGpsAndOptionallyElastometer() {
				var inclinometerInfo = result.Get(DirectoryContentDetector.ContentType.Inclinometer);
				var elastometerInfo = result.Get(DirectoryContentDetector.ContentType.Elastometer);

				var offset = TimeSpan.Zero;

				projectVM.Project.Inclinometer.Clear();
				projectVM.Project.Inclinometer.AddRawData(inclinometerInfo.FileOrDirPath, inclinometerInfo.FileFormatName, offset);

				projectVM.Project.Elastometer.Clear();
				// The strain store only receives its format and the two RalriVio settings values.
				// The strain data itself comes back from the tilt store's re-parse below.
				projectVM.Project.Elastometer.SetFileFormat(settingsVM.RalriVioC1, settingsVM.RalriVioC2, elastometerInfo.FileFormatName);

				var (incl, elast, _) = projectVM.Project.Inclinometer.ReParseRawData(out _, out entryStats, out _, out _, out _);
				ok = incl?.Length > 0;
				fileName = Path.GetFileName(inclinometerInfo.FileOrDirPath);
			}

			void AddGpsDataIfPresent() {
				if (result.TryGet(DirectoryContentDetector.ContentType.GPS, out DirectoryContentDetector.ContentInfo gpsInfo)) {
					projectVM.Project.GPS.Clear();
					projectVM.Project.GPS.SetFileFormat(gpsInfo.FileFormatName);
				}
			}
		}

		internal override async Task<MeasurementDataStatus> CheckMeasurementFilesAsync() {
			try {
				string projectFileName = Path.GetFileName(projectVM.LastSaveFilePath) ?? "unnamed";

				bool anFileCorrupt = false;
				PakFile.EntryStats anEntryStats = null;
				// Without raw anemometer data, anData stays null and anEntryStats stays null.
				var anData = projectVM.Project.Anemometer.HasRawData ? projectVM.Project.Anemometer.ReParseRawData(out _, out anEntryStats, out anFileCorrupt) : null;
				if (!anFileCorrupt) {
					await MessageBoxFactory.ShowCorruptDataWarning_IfNecessaryAsync(projectFileName + "/anemometer", anEntryStats, settingsVM.ShowCorruptFileWarningMessageBox);
				}

				bool inclFileCorrupt = false;
				PakFile.EntryStats inclEntryStats = null;
				InclinometerData[] inclData = null;
				if (projectVM.Project.Inclinometer.HasRawData) {
					(inclData, _, _) = projectVM.Project.Inclinometer.ReParseRawData(out _, out inclEntryStats, out inclFileCorrupt, out _, out _);
				}
				if (!inclFileCorrupt) {
					await MessageBoxFactory.ShowCorruptDataWarning_IfNecessaryAsync(projectFileName + "/inclinometer", inclEntryStats, settingsVM.ShowCorruptFileWarningMessageBox);
				}

				// A null or empty side is treated as overlapping, so only two non-empty recordings
				// can produce NoOverlap.
				if (!IsDataOverlapping(anData, inclData)) {
					return MeasurementDataStatus.NoOverlap;
				}
				return MeasurementDataStatus.OK;
			} catch (ObjectDisposedException) {
				return MeasurementDataStatus.Unusable;
			}
		}

		protected override async Task OnFinishedLoadingFilesAsync() {
			try {
				await this.AnemometerViewModel.UpdateIsValidAsync();
			} catch (ObjectDisposedException) { }
		}

		internal static bool IsDataOverlapping(AnemometerData[]? anemometerData, InclinometerData[]? inclinometerData) {
			// Returning true here lets a project with only one kind of data pass the overlap
			// check.
			if (anemometerData.NullOrEmpty() || inclinometerData.NullOrEmpty()) {
				return true;
			}
			var inclMin = inclinometerData.Select(d => d.Timestamp).Min();
			var inclMax = inclinometerData.Select(d => d.Timestamp).Max();
			var anMin = anemometerData.Select(d => d.Timestamp).Min();
			var anMax = anemometerData.Select(d => d.Timestamp).Max();

			// Passes each recording's earliest and latest timestamp. For example, tilt from 10:00
			// to 11:00 and anemometer from 10:30 to 12:00 go in as two ranges. The GpsRollover
			// helper decides the result.
			bool isOverlapping = GpsRollover.AreTimeRangesOverlapping(
				range1: (inclMin, inclMax),
				range2: (anMin, anMax),
				out _,
				out _
			);
			return isOverlapping;
		}

		private static async Task MigrateAnemometerData(ProjectViewModel oldProjectVM, ProjectViewModel newProjectVM) {
			// With no raw anemometer data there is nothing to move, so the new project keeps its
			// own empty state.
			if (!oldProjectVM.Project.Anemometer.HasRawData) {
				return;
			}

			string anemometerSelectedPath = oldProjectVM.InputViewModel.AnemometerViewModel.SelectedFileOrFolderPath;
			// A selected single file also fails this test, so that case falls through to the
			// extracted raw files directory as well.
			bool selectedPathIsDirectory = Directory.Exists(anemometerSelectedPath);
			if (selectedPathIsDirectory) {
				await newProjectVM.InputViewModel.AnemometerViewModel.SimulateOpenDialogSuccess(anemometerSelectedPath, showLoadedFromProject: false);
			} else {
				// if the folder no longer exists...
				string tempPath = oldProjectVM.Project.Anemometer.ExtractedRawFilesDirPath;
				// Unlike the branch above, this call passes showLoadedFromProject: true.
				await newProjectVM.InputViewModel.AnemometerViewModel.SimulateOpenDialogSuccess(tempPath, showLoadedFromProject: true);
			}
		}

	}

}
