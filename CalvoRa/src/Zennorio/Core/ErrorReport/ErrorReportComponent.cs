/*
 * Holds one error report (user, device, app, time, label, description, crash flag) and a map from
 * attached ZIP paths to their file types, and writes or reads it as JSON in a project archive.
 * SetError fills every field through validating private setters and only then marks data as
 * present; every public getter throws until that happens. The exception overload turns the
 * exception and all its inner exceptions into indented text through Append before calling the
 * plain overload. Files are queued through DataFiles and recorded by path in the map; OnSaving
 * writes the fields and map, and OnLoading resets the state and rebuilds both.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace Zennorio.Core.ErrorReport {
	public partial class ErrorReportComponent : ProjectComponentBase {
		/// <summary />
		public ErrorReportComponent(string componentName = "errorReport") : base(ComponentTypeName, componentName) {
			// Keys use the archive's ZIP path comparer, so paths it treats as equal share one
			// entry and attaching again under such a path replaces the recorded type.
			this.attachedFiles = new Dictionary<string, ErrorReportAttachedFileType>(ProjectArchive.ArchiveHelper.ZipPathComparer);
		}

		/// <summary>
		/// Output is a type line, then message, data pairs and stack trace on new lines at this
		/// indentation, then each inner exception after three line breaks, one SingleIndentation
		/// deeper per level; no line break follows the last line written.
		/// </summary>
		static void Append(StringBuilder sb, Exception exception, string indentation) {
			sb.Append(indentation);
			sb.Append("Type: ");
			sb.Append(exception.GetType().FullName);

			string message = exception.Message;
			if (!string.IsNullOrWhiteSpace(message)) {
				sb.AppendLine();
				AppendWithForcedIndentation(sb, "Message: " + message, indentation);
			}

			// Materialized so the Data header is only written when at least one entry with a
			// non-null key exists.
			var dataEntities = GetDataPairs(exception.Data).ToArray();
			if (dataEntities.Length > 0) {
				sb.AppendLine();
				sb.Append(indentation);
				sb.Append("Data:");
				foreach (KeyValuePair<string, string> pair in dataEntities) {
					sb.AppendLine();
					AppendWithForcedIndentation(sb, pair.Key + " = " + pair.Value, indentation + SingleIndentation);
				}
			}

			string stackTrace = exception.StackTrace;
			if (!string.IsNullOrEmpty(stackTrace)) {
				sb.AppendLine();
				sb.Append(indentation);
				sb.AppendLine("StackTrace:");
				AppendWithForcedIndentation(sb, stackTrace, indentation + SingleIndentation);
			}

			// A single inner exception gets the label InnerException:, while an AggregateException
			// with several gets InnerExceptions[0]:, InnerExceptions[1]: and so on, each rendered
			// by the same recursion.
			Exception[] innerExceptions = GetInnerExceptions(exception);
			if (innerExceptions?.Length > 0) {
				if (innerExceptions.Length == 1) {
					sb.AppendLine();
					sb.AppendLine();
					sb.AppendLine();
					sb.Append(indentation);
					sb.AppendLine("InnerException:");
					Append(sb, innerExceptions[0], indentation + SingleIndentation);

				} else {
					for (int I = 0; I < innerExceptions.Length; I++) {
						sb.AppendLine();
						sb.AppendLine();
						sb.AppendLine();
						sb.Append(indentation);
						sb.Append("InnerExceptions[");
						sb.Append(I.ToString("D", CultureInfo.InvariantCulture));
						sb.AppendLine("]:");
						Append(sb, innerExceptions[I], indentation + SingleIndentation);
					}
				}
			}
		}
		/// <summary>
		/// Entries whose key renders as null are skipped; a null value is kept, and the
		/// concatenation in Append then writes it as "key = " with nothing after.
		/// </summary>
		static IEnumerable<KeyValuePair<string, string>> GetDataPairs(IDictionary dictionary) {
			foreach (DictionaryEntry dictionaryEntry in dictionary) {
				string key = dictionaryEntry.Key?.ToString();
				if (key != null) {
					string value = dictionaryEntry.Value?.ToString();
					yield return new KeyValuePair<string, string>(key, value);
				}
			}
		}
		/// <summary>
		/// Every line of the input is trimmed and prefixed with the indentation, so indentation
		/// already in a stack trace is replaced; lines are joined with AppendLine but none is added
		/// at the end, and an empty string writes nothing.
		/// </summary>
		static void AppendWithForcedIndentation(StringBuilder sb, string str, string indentation) {
			using (StringReader reader = new StringReader(str)) {
				bool first = true;
				string line;
				while ((line = reader.ReadLine()) != null) {
					if (first) {
						first = false;
					} else {
						sb.AppendLine();
					}

					sb.Append(indentation);
					sb.Append(line.Trim());
				}
			}
		}
		/// <summary>
		/// Returns null rather than an empty array when there is no inner exception; for an
		/// AggregateException all of its inner exceptions are returned, not only the first.
		/// </summary>
		static Exception[] GetInnerExceptions(Exception exception) {
			if (exception.InnerException == null) return null;
			if (exception is AggregateException) return ((AggregateException)exception).InnerExceptions.ToArray();
			return new Exception[] { exception.InnerException };
		}
		
		/// <summary>
		/// Called by every public getter, so reads before SetError or after OnReset throw instead
		/// of returning default field values.
		/// </summary>
		void ThrowIfErrorUnset() {
			if (!this.hasData) {
				throw new InvalidOperationException("No error data available!");
			}
		}
		//Provides easy access to error data values. Releases the parent object from the burden of null checks.
		public string UserEmail {
			get {
				this.ThrowIfErrorUnset();
				return this.userEmail;
			}
			// The email is the only optional field: whitespace-only input becomes null and
			// anything else is stored trimmed.
			private set {
				if (value != null && string.IsNullOrWhiteSpace(value)) {
					value = null;
				}

				this.userEmail = value?.Trim();
			}
		}
		public string Hardware {
			get {
				this.ThrowIfErrorUnset();
				return this.hardware;
			}
			// This and the other required string setters reject null, empty or whitespace-only
			// input with ArgumentException and store the value trimmed.
			private set {
				if (string.IsNullOrWhiteSpace(value)) {
					throw new ArgumentException();
				}

				this.hardware = value.Trim();
			}
		}
		public string DeviceID {
			get {
				this.ThrowIfErrorUnset();
				return this.deviceID;
			}
			private set {
				if (string.IsNullOrWhiteSpace(value)) {
					throw new ArgumentException();
				}

				this.deviceID = value.Trim();
			}
		}
		public string OS {
			get {
				this.ThrowIfErrorUnset();
				return this.os;
			}
			private set {
				if (string.IsNullOrWhiteSpace(value)) {
					throw new ArgumentException();
				}

				this.os = value.Trim();
			}
		}
		public string AppName {
			get {
				this.ThrowIfErrorUnset();
				return this.appName;
			}
			private set {
				if (string.IsNullOrWhiteSpace(value)) {
					throw new ArgumentException();
				}

				this.appName = value.Trim();
			}
		}
		public string AppVersion {
			get {
				this.ThrowIfErrorUnset();
				return this.appVersion;
			}
			private set {
				if (string.IsNullOrWhiteSpace(value)) {
					throw new ArgumentException();
				}

				this.appVersion = value.Trim();
			}
		}
		public DateTime Timestamp {
			get {
				this.ThrowIfErrorUnset();
				return this.timestamp;

			}
			// Local and Utc values are stored as UTC; Unspecified is refused because
			// ToUniversalTime would treat it as local time.
			private set {
				if (value.Kind == DateTimeKind.Unspecified) throw new ArgumentException("DateTimeKind.Unspecified is not supported!");
				this.timestamp = value.ToUniversalTime();
			}
		}
		public string Label {
			get {
				this.ThrowIfErrorUnset();
				return this.label;
			}
			private set {
				if (string.IsNullOrWhiteSpace(value)) {
					throw new ArgumentException();
				}

				this.label = value.Trim();
			}
		}
		public string Description {
			get {
				this.ThrowIfErrorUnset();
				return this.description;
			}
			private set {
				if (string.IsNullOrWhiteSpace(value)) {
					throw new ArgumentException();
				}

				this.description = value.Trim();
			}
		}
		public bool IsCrash {
			get {
				this.ThrowIfErrorUnset();
				return this.isCrash;
			}
			private set {
				this.isCrash = value;
			}
		}

		/// <summary>
		/// hasData is set only after every setter has succeeded; if one throws, the fields assigned
		/// before it are already replaced while hasData keeps its previous value.
		/// </summary>
		public void SetError(string userEmail, string hardware, string deviceID, string os, string appName, string appVersion, DateTime timestamp, string label, string description, bool isCrash) {
			this.UserEmail = userEmail;
			this.Hardware = hardware;
			this.DeviceID = deviceID;
			this.OS = os;
			this.AppName = appName;
			this.AppVersion = appVersion;
			this.Timestamp = timestamp;
			this.Label = label;
			this.Description = description;
			this.IsCrash = isCrash;
			this.hasData = true;
		}
		/// <summary>
		/// Populates the error report using the specified <see cref="Exception"/>. 
		/// </summary>
		public void SetError(string userEmail, string hardware, string deviceID, string os, string appName, string appVersion, Exception exception, bool isCrash) {
			if (exception == null) {
				throw new ArgumentNullException("exception");
			}

			// The description is the full rendered exception tree, the label is the short type
			// name plus message, e.g. "InvalidOperationException: No error data available!", and
			// the timestamp is the current UTC time.
			StringBuilder sb = new StringBuilder();
			Append(sb, exception, string.Empty);

			SetError(userEmail, hardware, deviceID, os, appName, appVersion, DateTime.UtcNow, exception.GetType().Name + ": " + exception.Message, sb.ToString(), isCrash);
		}

		/// <summary>
		/// Prepares an added file to be attached. The file is not copied or moved immediately. The operation succeeds only when the project is saved.
		/// </summary>
		/// <param name="fileType">the <see cref="ErrorReportAttachedFileType"/> of the file</param>
		/// <param name="storage">the source storage of the file</param>
		/// <param name="sourceFilePath">the source path of the file; must not be null</param>
		/// <param name="attachedFilePath">optional; the path of the attached file, relative to the ZIP archive root; if null, the file name of <paramref name="sourceFilePath"/> is used; possibly empty</param>
		public void AttachFile(ErrorReportAttachedFileType fileType, IPlatformStorage storage, IStoragePath sourceFilePath, string attachedFilePath = null) {
			if (!Enum.IsDefined(typeof(ErrorReportAttachedFileType), fileType)) {
				throw new ArgumentException("Invalid file type!");
			}
            // Without an explicit path the source file name is used, so a null sourceFilePath
            // gives a null path as well.
            if (attachedFilePath == null)
            {
                attachedFilePath = sourceFilePath?.Name;
            }

            // The file is only queued here, but its type is recorded at once; GetAttachedFiles
            // decides later whether the entry is reported.
            DataFiles.PrepareAddFile(storage, sourceFilePath, attachedFilePath, deleteOriginal: true);
			this.attachedFiles[attachedFilePath] = fileType;
		}
		/// <summary>
		/// Prepares an added file to be attached. The file is not copied or moved immediately. The operation succeeds only when the project is saved.
		/// </summary>
		/// <param name="fileType">the <see cref="ErrorReportAttachedFileType"/> of the file</param>
		/// <param name="json">the <see cref="JToken"/> to store in the file, must not be null</param>
		/// <param name="attachedFilePath">the path of the attached file, relative to the ZIP archive root; possibly empty</param>
		public void AttachFile(ErrorReportAttachedFileType fileType, JToken json, string attachedFilePath) {
			if (!Enum.IsDefined(typeof(ErrorReportAttachedFileType), fileType)) {
				throw new ArgumentException("Invalid file type!");
			}
			// This overload checks the path before queuing anything, so an invalid path fails
			// without touching DataFiles or the map.
			if (!ZipPath.IsFilePath(attachedFilePath)) {
				throw new ArgumentException("Invalid ZIP file path! (" + attachedFilePath + ")");
			}

			DataFiles.PrepareAddJsonFile(json, attachedFilePath, deleteOriginal: true);
			this.attachedFiles[attachedFilePath] = fileType;
		}
		/// <summary>
		/// Keeps only map entries whose path DataFiles reports, processed paths always and raw ones
		/// when includePending is true, compared with the same ZIP comparer; the array is a
		/// snapshot the caller can keep.
		/// </summary>
		public KeyValuePair<string, ErrorReportAttachedFileType>[] GetAttachedFiles(bool includePending) {
			var relativePaths = new HashSet<string>(this.DataFiles.GetRelativePaths(processed: true, raw: includePending), ProjectArchive.ArchiveHelper.ZipPathComparer);
			return this.attachedFiles.Where(pair => relativePaths.Contains(pair.Key)).ToArray(); //Make a useable copy.
		}

		/// <summary>
		/// Tied to hasData, which also guarantees the getters called by OnSaving do not throw.
		/// </summary>
		public override bool CanSave {
			get { return this.hasData; }
		}
		/// <summary>
		/// File types are written by enum name, and OnLoading reads them back with Enum.Parse, so
		/// renaming a member of ErrorReportAttachedFileType makes earlier saved reports fail to
		/// load.
		/// </summary>
		protected internal override void OnSaving(out int componentFormatVersion, out JObject json) {
			componentFormatVersion = FormatVersion;

			JArray filesJson = new JArray();
			foreach (var pair in this.attachedFiles) {
				string filePath = pair.Key;
				ErrorReportAttachedFileType fileType = pair.Value;

				filesJson.Add(new JObject(new JProperty("filePath", filePath), new JProperty("fileType", Enum.GetName(typeof(ErrorReportAttachedFileType), fileType))));
			}

			json = new JObject(
				new JProperty("userEmail", this.UserEmail),
				new JProperty("hardware", this.Hardware),
				new JProperty("deviceID", this.DeviceID),
				new JProperty("os", this.OS),
				new JProperty("appName", this.AppName),
				new JProperty("appVersion", this.AppVersion),
				new JProperty("timestamp", ProjectArchive.ToUtcDateTimeSecondsString(this.Timestamp)),
				new JProperty("label", this.Label),
				new JProperty("description", this.Description),
				new JProperty("isCrash", this.IsCrash),
				new JProperty("files", filesJson)
			);
		}
		protected internal override void OnSaved() {
		}
		/// <summary>
		/// Clearing hasData makes CanSave false and every getter throw until SetError runs again.
		/// </summary>
		protected internal override void OnReset() {
			this.attachedFiles.Clear();
			this.hasData = false;
		}
		/// <summary>
		/// Any format version other than FormatVersion throws before the state is touched; after
		/// that the state is reset so file entries from before do not mix in, and SetError
		/// validates every loaded field again, so a saved blank required value throws.
		/// </summary>
		protected internal override void OnLoading(int componentFormatVersionFound, JObject json) {
			if (componentFormatVersionFound != FormatVersion) {
				throw new FormatException(string.Format("Unknown format version! (expected: {0}; found: {1})", FormatVersion, componentFormatVersionFound));
			}

			this.OnReset();

			this.SetError((string)json["userEmail"], (string)json["hardware"], (string)json["deviceID"], (string)json["os"], (string)json["appName"], (string)json["appVersion"], ProjectArchive.ParseUtcDateTimeSecondsString((string)json["timestamp"]), (string)json["label"], (string)json["description"], (bool)json["isCrash"]);

			foreach (JToken fileJSON in (JArray)json["files"]) {
				string filePath = (string)fileJSON["filePath"];
				ErrorReportAttachedFileType fileType = (ErrorReportAttachedFileType)Enum.Parse(typeof(ErrorReportAttachedFileType), (string)fileJSON["fileType"]);

				// Add, unlike the indexer used by AttachFile, throws when the saved list repeats a
				// path under the ZIP comparer.
				this.attachedFiles.Add(filePath, fileType);
			}
		}

		/// <summary>
		/// Added once per nesting level in the rendered exception text.
		/// </summary>
		private const string SingleIndentation = "  ";
		private const string ComponentTypeName = "errorReport";
		/// <summary>
		/// Written on save and required to match exactly on load.
		/// </summary>
		private const int FormatVersion = 1;

		private bool hasData;
		private string userEmail; //[nullable]
		private string hardware;
		private string deviceID;
		private string os;
		private string appName;
		private string appVersion;
		private DateTime timestamp;
		private string label;
		private string description;
		private bool isCrash;
	}
}
