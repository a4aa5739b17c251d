/*
 * Builds an error report for an exception by gathering the app version, current project name,
 * language, log files, a copy of the open project, queued extra files and the settings file. It
 * then saves the report to an errorReports folder under the app data directory and can upload it.
 * FromException runs these steps in a fixed order; most failing steps are recorded inside the
 * report instead of aborting, and if building fails anyway it logs and returns null. A static,
 * lock-guarded queue lets other code register files or folders and skip the project copy for the
 * next report; both reset after each report is built.
 */
using CalvoRa.Model.Common.FileFormats;
using CalvoRa.ViewModels;
using Zennorio;
using Zennorio.ErrorReport;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace CalvoRa {
	public partial class RalriVioErrorReport {
		private readonly ErrorReportBuilder errorReportBuilder;
		private string loginEmailAddress = string.Empty;
		/// <summary>
		/// Captured once by the static constructor; if no main window existed then,
		/// ErrorReportsDirPath is null and saving returns false.
		/// </summary>
		private static CalvoRa.Views.MainWindow MainWindow;
		/// <summary>
		/// Null when no main view model or data file system exists; handed to the builder as its
		/// app data directory.
		/// </summary>
		internal static string AppDataDirPath { get { return MainViewModel.TryGetInstance()?.AppDataFileSystem?.ToHostPath(null); } }

		private RalriVioErrorReport(Exception exception) {
			errorReportBuilder = new ErrorReportBuilder("RalriVio", AppVersion, "Desktop", AppDataDirPath, false);
			errorReportBuilder.Info.Exception = exception;
		}

		/// <summary>
		/// AddCurrentProject reads the skip flag before AddFilesWaitingForNextErrorReport resets it
		/// to true, so a skip request affects exactly one report. Because isFatalError is a plain
		/// bool, the fatal flag is always written into the custom info.
		/// </summary>
		public static RalriVioErrorReport FromException(Exception exception, string loginEmail, bool isFatalError) {
			if(exception == null) { throw new ArgumentNullException(nameof(exception)); }

			try {
				var report = new RalriVioErrorReport(exception);
				report.LoginEmailAddress = loginEmail;
				report.LoadAppInfo();
				report.LoadLogFiles();
				report.AddCurrentProject();
				report.AddFilesWaitingForNextErrorReport();
				report.AddAppSettings();
				report.IsFatalError = isFatalError;
				if(report.IsFatalError.HasValue) {
					report.errorReportBuilder.Info.AddCustom("Other", "Fatal error", report.IsFatalError.Value.ToString());
				}
				return report;
			}
			catch(Exception ex) {
				Mechanical3.Core.Log.Error("Failed to create error report!", ex);
				return null;
			}
		}

		public bool? IsFatalError { get; private set; }

		/// <summary>
		/// Stored trimmed in the report info, with null turned into an empty string, so a value
		/// with surrounding spaces is stored without them.
		/// </summary>
		public string LoginEmailAddress {
			get { return errorReportBuilder.Info.Email; }
			private set {
				var cleaned = (value?.Trim() ?? string.Empty);
				errorReportBuilder.Info.Email = cleaned;
			}
		}

		/// <summary>
		/// Only the first call takes effect; later calls leave the recorded choice unchanged.
		/// </summary>
		internal void TrySetUserClickedSend(bool newValue) {
			if(errorReportBuilder.Info.UserClickedSend.HasValue) { return; }
			errorReportBuilder.Info.UserClickedSend = newValue;
		}

		internal bool IsSilentReport {
			get { return errorReportBuilder.Info.IsSilentReport; }
			set { errorReportBuilder.Info.IsSilentReport = value; }
		}

		/// <summary>
		/// Falls back to version 0.0 when the version string can't be parsed, so report creation
		/// never fails here.
		/// </summary>
		private static Version AppVersion {
			get {
				Version version = new Version();
				try {
					version = Version.Parse(MainViewModel.AppVersionNumber);
				}
				catch {
					// ignore
				}
				return version;
			}
		}

		/// <summary>
		/// Each part has its own try, so a failing project-name lookup still lets the language be
		/// recorded; failures are stored in the report under a step key.
		/// </summary>
		private void LoadAppInfo() {
			try {
				ProjectViewModel projVm = CurrentProjectVM;
				var displayName = projVm?.DisplayName;
				errorReportBuilder.Info.AddCustom("Application", "Current project", displayName);
			}
			catch(Exception e) {
				errorReportBuilder.Info.SetErrorReportInternalException("LoadAppInfo_CurrentProjectName", e);
			}
			try {
				errorReportBuilder.Info.AppLanguage = Zennorio.Translation2.Translation.Current.Language;
			}
			catch(Exception e) {
				errorReportBuilder.Info.SetErrorReportInternalException("LoadAppInfo_AppLanguage", e);
			}
		}

		private static ProjectViewModel CurrentProjectVM { get { return MainViewModel.TryGetInstance()?.CurrentProjectViewModel; } }

		/// <summary>
		/// Each log file is added under "logs/" by its file name; a failing file is recorded and
		/// skipped without stopping the rest.
		/// </summary>
		private void LoadLogFiles() {
			try {
				var logFilePaths = MainWindow?.ListLogFilePaths();
				foreach(var logFile in logFilePaths) {
					try {
						var pathPrefix = "logs/";
						var internalFilePath = pathPrefix + Path.GetFileName(logFile);
						errorReportBuilder.AddFile(logFile, internalFilePath);
					}
					catch(Exception e) {
						errorReportBuilder.Info.SetErrorReportInternalException("LoadLogFiles", e);
					}
				}
			}
			catch(Exception e) {
				errorReportBuilder.Info.SetErrorReportInternalException("LoadLogFiles", e);
			}
		}

		/// <summary>
		/// Saves the open project as a copy under a random .fdr name in the temp folder and
		/// attaches it under its last saved file name, or project.fdr if it was never saved. If
		/// saving or attaching throws, the temp file is deleted and the extracted files folder is
		/// attached instead. Other failures here are swallowed without a record.
		/// </summary>
		private void AddCurrentProject() {
			try {
				if(AddCurrentProjectToNextErrorReport == false) { return; }

				var mainViewModel = MainViewModel.TryGetInstance();
				ProjectViewModel projVm = mainViewModel?.CurrentProjectViewModel;
				if(projVm == null) { return; }

				var tmpDir = mainViewModel?.AppTmpDirPath;
				var tempFilePath = Path.Combine(tmpDir, Guid.NewGuid().ToString("N") + ".fdr");
				var internalFilePath = "project.fdr";
				if(!string.IsNullOrEmpty(projVm.LastSaveFilePath)) {
					internalFilePath = Path.GetFileName(projVm.LastSaveFilePath);
				}

				bool wasSuccess = false;
				try {
					projVm.Save(tempFilePath, false); // Save as copy.
					errorReportBuilder.AddFile(tempFilePath, internalFilePath);
					wasSuccess = true;
				}
				catch {
					TryDeleteFile(tempFilePath);
				}

				if(wasSuccess == false) {
					// If we could not save the file, we can try to at least attatch the project's local files.
					errorReportBuilder.AddFilesFromDirectory(projVm.Project.Files.ExtractedFilesDir, "extracted_files/");
				}
			}
			catch { }
		}

		/// <summary>
		/// Read-only is cleared first because File.Delete throws on read-only files; every error
		/// here is swallowed.
		/// </summary>
		private static void TryDeleteFile(string filePath) {
			try {
				if(File.Exists(filePath) == false) { return; }
				RemoveReadOnlyAttribute(filePath);
				File.Delete(filePath);
			}
			catch { }
		}

		private static void RemoveReadOnlyAttribute(string filePath) {
			try {
				if(!File.Exists(filePath)) { return; }
				FileAttributes originalAttributes = File.GetAttributes(filePath);
				if((originalAttributes & FileAttributes.ReadOnly) == FileAttributes.ReadOnly) {
					File.SetAttributes(filePath, originalAttributes & ~FileAttributes.ReadOnly);
				}
			}
			catch { }
		}

		/// <summary>
		/// settings.json goes to the archive root, and only if it exists.
		/// </summary>
		private void AddAppSettings() {
			try {
				var mainViewModel = MainViewModel.TryGetInstance();
				var appDataDir = mainViewModel?.AppDataFileSystem?.ToHostPath(null);
				var settingsFilePath = Path.Combine(appDataDir, "settings.json");
				if(File.Exists(settingsFilePath)) {
					errorReportBuilder.AddFileToRoot(settingsFilePath);
				}
			}
			catch(Exception e) {
				errorReportBuilder.Info.SetErrorReportInternalException("AddAppSettings", e);
			}
		}

		/// <summary>
		/// Returns false without throwing when no report folder is known or on any exception, which
		/// is logged; an exception returned by the helper is logged, but its success flag still
		/// decides the result.
		/// </summary>
		public async Task<bool> TrySaveAndSendAsync(CancellationToken cancellationToken, IProgress<UploadProgressInfo> progress = null) {
			try {
				var errorReportsDirPath = ErrorReportsDirPath;
				if(string.IsNullOrEmpty(errorReportsDirPath)) { return false; }

				var (success, e) = await ErrorReportDirectory.TrySaveAndSendAsync(errorReportBuilder, errorReportsDirPath, cancellationToken, progress);
				if(e != null) {
					Mechanical3.Core.Log.Error("ErrorReportDirectory.TrySaveAndSendAsync returned an exception!", e);
				}
				return success;
			}
			catch(Exception e) {
				Mechanical3.Core.Log.Error("Failed to send error report", e);
				return false;
			}
		}

		/// <summary>
		/// Saves to disk only, with the same false-on-failure contract as TrySaveAndSendAsync.
		/// </summary>
		public bool TrySave() {
			try {
				var errorReportsDirPath = ErrorReportsDirPath;
				if(string.IsNullOrEmpty(errorReportsDirPath)) { return false; }

				bool success = ErrorReportDirectory.TrySave(errorReportBuilder, errorReportsDirPath, out string saveFilePath, out Exception e);
				if(e != null) {
					Mechanical3.Core.Log.Error("ErrorReportDirectory.TrySave returned an exception!", e);
				}
				return success;
			}
			catch(Exception e) {
				Mechanical3.Core.Log.Error("Failed to save error report", e);
				return false;
			}
		}

		/// <summary>
		/// Null when the main window is missing or reports no app data path.
		/// </summary>
		public static string ErrorReportsDirPath {
			get {
				var appDataDirPath = MainWindow?.GetAppDataDirPath();
				if(String.IsNullOrEmpty(appDataDirPath)) { return null; }
				var errorReportsDirPath = Path.Combine(appDataDirPath, "errorReports");
				return errorReportsDirPath;
			}
		}

		/// <summary>
		/// The folder passed on may be null when the main window is missing.
		/// </summary>
		public static void BeginSendUnsentReports() {
			ErrorReportDirectory.BeginSendUnsentReports(ErrorReportsDirPath);
		}

		/// <summary>
		/// Runs once before the type is first used, so MainWindow reflects the view model's state
		/// at that moment; it also installs EnhancedStackTrace as the builder's stack trace
		/// formatter.
		/// </summary>
		static RalriVioErrorReport() {
			MainWindow = MainViewModel.TryGetInstance()?.MainWindow as CalvoRa.Views.MainWindow;
			ErrorReportBuilder.InfoBuilder.DemystifyStackTraceCallback =
				exception => new EnhancedStackTrace(exception).ToString();
		}

		public static string Print(Exception ex) {
			return ErrorReportBuilder.Print(ex);
		}

		/// <summary>
		/// Files or folders queued for the next report, paired with their folder names inside the
		/// archive; the list also serves as the lock for the skip flag.
		/// </summary>
		private static readonly List<(string dirname, string fileOrDirPath)> nextErrorReportFiles = new List<(string dirname, string fileOrDirPath)>();
		private static bool _addCurrentProjectToNextErrorReport = true;
		public static bool AddCurrentProjectToNextErrorReport {
			get { lock(nextErrorReportFiles) { return _addCurrentProjectToNextErrorReport; } }
			set { lock(nextErrorReportFiles) { _addCurrentProjectToNextErrorReport = value; } }
		}

		/// <summary>
		/// Callable from any thread; entries stay queued until the next report is built.
		/// </summary>
		public static void AddToNextErrorReport(string dirname, string fileOrDirPath) {
			lock(nextErrorReportFiles) {
				nextErrorReportFiles.Add((dirname, fileOrDirPath));
			}
		}

		/// <summary>
		/// Folder names get a trailing "/" if missing, so "data" becomes "data/"; an empty or null
		/// name throws and is recorded like other failures. Paths that exist as neither file nor
		/// folder are dropped silently. The queue is cleared and the project flag reset even when
		/// entries failed.
		/// </summary>
		private void AddFilesWaitingForNextErrorReport() {
			lock(nextErrorReportFiles) {
				foreach(var tuple in nextErrorReportFiles) {
					try {
						var dirname = tuple.dirname;
						if(dirname[dirname.Length - 1] != '/') { dirname = dirname + '/'; }
						if(File.Exists(tuple.fileOrDirPath)) {
							var internalFilePath = dirname + Path.GetFileName(tuple.fileOrDirPath);
							errorReportBuilder.AddFile(tuple.fileOrDirPath, internalFilePath);
						} else if(Directory.Exists(tuple.fileOrDirPath)) {
							errorReportBuilder.AddFilesFromDirectory(tuple.fileOrDirPath, dirname);
						}
					} catch(Exception e) {
						errorReportBuilder.Info.SetErrorReportInternalException("AddFilesWaitingForNextErrorReport", e);
					}
				}
				nextErrorReportFiles.Clear();
				AddCurrentProjectToNextErrorReport = true;
			}
		}

		/// <summary>
		/// Returns the text of the collected report info.
		/// </summary>
		public override string ToString() { return errorReportBuilder.Info.ToString(); }
	}
}
