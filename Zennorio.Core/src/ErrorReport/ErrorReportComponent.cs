/*
 * Holds one error report as a project component: user and device details, app name and version, a
 * label, a description and a crash flag, plus a map of archive paths to attached file types.
 * SetError fills every field through validating setters and only then marks data as present. Until
 * then every getter throws and CanSave is false. The exception overload flattens an exception tree
 * into indented text used as the description. OnSaving writes fields and file list as versioned
 * JSON; OnLoading resets and rebuilds from it.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using Newtonsoft.Json.Linq;

namespace Zennorio.Core.ErrorReport
{
	public class ErrorReportComponent : ProjectComponentBase
	{
		private const string SingleIndentation = "  ";
		private const string ComponentTypeName = "errorReport";
		private const int FormatVersion = 1;
		/// <summary>
		/// Keys are archive paths compared with the ZIP path comparer. The file contents themselves
		/// are staged through DataFiles.
		/// </summary>
		private readonly Dictionary<string, ErrorReportAttachedFileType> attachedFiles;
		/// <summary>
		/// Set last by SetError and cleared by OnReset. It gates every public getter and CanSave.
		/// </summary>
		private bool hasData;
		private string userEmail;
		private string hardware;
		private string deviceID;
		private string os;
		private string appName;
		private string appVersion;
		private DateTime timestamp;
		private string label;
		private string description;
		private bool isCrash;

		public ErrorReportComponent(string componentName = ComponentTypeName)
			: base(ComponentTypeName, componentName)
		{
			attachedFiles = new Dictionary<string, ErrorReportAttachedFileType>(ProjectArchive.ArchiveHelper.ZipPathComparer);
		}

		/// <summary>
		/// Writes one exception as labelled, indented sections: type, message, Data pairs, stack
		/// trace, then inner exceptions recursively, one indentation level deeper per nesting. Each
		/// later section starts with its own line break.
		/// </summary>
		private static void Append(StringBuilder sb, Exception exception, string indentation)
		{
			sb.Append(indentation);
			sb.Append("Type: ");
			sb.Append(exception.GetType().FullName);

			var message = exception.Message;
			if (!string.IsNullOrWhiteSpace(message))
			{
				sb.AppendLine();
				AppendWithForcedIndentation(sb, "Message: " + message, indentation);
			}

			var data = GetDataPairs(exception.Data).ToArray();
			if (data.Length > 0)
			{
				sb.AppendLine();
				sb.Append(indentation);
				sb.Append("Data:");

				foreach (var pair in data)
				{
					sb.AppendLine();
					AppendWithForcedIndentation(sb, pair.Key + " = " + pair.Value, indentation + SingleIndentation);
				}
			}

			var stackTrace = exception.StackTrace;
			if (!string.IsNullOrEmpty(stackTrace))
			{
				sb.AppendLine();
				sb.Append(indentation);
				sb.AppendLine("StackTrace:");
				AppendWithForcedIndentation(sb, stackTrace, indentation + SingleIndentation);
			}

			var innerExceptions = GetInnerExceptions(exception);
			// A single inner exception gets an "InnerException:" header. An AggregateException
			// with several gets numbered headers "InnerExceptions[0]:", "InnerExceptions[1]:" and
			// so on. Each nested block is preceded by three line breaks.
			if ((innerExceptions?.Length ?? 0) > 0)
			{
				if (innerExceptions.Length == 1)
				{
					sb.AppendLine();
					sb.AppendLine();
					sb.AppendLine();
					sb.Append(indentation);
					sb.AppendLine("InnerException:");
					Append(sb, innerExceptions[0], indentation + SingleIndentation);
				}
				else
				{
					for (var i = 0; i < innerExceptions.Length; i++)
					{
						sb.AppendLine();
						sb.AppendLine();
						sb.AppendLine();
						sb.Append(indentation);
						sb.Append("InnerExceptions[");
						sb.Append(i.ToString("D", CultureInfo.InvariantCulture));
						sb.AppendLine("]:");
						Append(sb, innerExceptions[i], indentation + SingleIndentation);
					}
				}
			}
		}

		/// <summary>
		/// Entries whose key is null or renders as null are skipped. A null value stays null and
		/// prints as nothing after "key = ".
		/// </summary>
		private static IEnumerable<KeyValuePair<string, string>> GetDataPairs(IDictionary dictionary)
		{
			foreach (DictionaryEntry pair in dictionary)
			{
				var key = pair.Key?.ToString();
				if (key == null)
					continue;
				var value = pair.Value?.ToString();
				yield return new KeyValuePair<string, string>(key, value);
			}
		}

		/// <summary>
		/// Prefixes each line of str with the indentation and trims it. With indentation "  ", the
		/// text "a\n   b" becomes "  a", a line break, "  b". An empty str appends nothing.
		/// </summary>
		private static void AppendWithForcedIndentation(StringBuilder sb, string str, string indentation)
		{
			using (var sr = new StringReader(str))
			{
				var first = true;
				string line;

				while ((line = sr.ReadLine()) != null)
				{
					if (first)
					{
						first = false;
					}
					else
					{
						sb.AppendLine();
					}

					sb.Append(indentation);
					sb.Append(line.Trim());
				}
			}
		}

		/// <summary>
		/// Returns null when InnerException is null, even for an AggregateException. Otherwise it
		/// returns all of an aggregate's inner exceptions, or just the single one.
		/// </summary>
		private static Exception[] GetInnerExceptions(Exception exception)
		{
			if (exception.InnerException == null)
				return null;

			if (exception is AggregateException)
				return ((AggregateException)exception).InnerExceptions.ToArray();

			return new[] { exception.InnerException };
		}

		private void ThrowIfErrorUnset()
		{
			if (!hasData)
				throw new InvalidOperationException("No error data available!");
		}

		/// <summary>
		/// Optional, unlike the other text fields: null or all-whitespace input is stored as null,
		/// and anything else is trimmed.
		/// </summary>
		public string UserEmail
		{
			get
			{
				ThrowIfErrorUnset();
				return userEmail;
			}
			private set
			{
				if (value != null && string.IsNullOrWhiteSpace(value))
					value = null;

				userEmail = value?.Trim();
			}
		}

		/// <summary>
		/// Required: null or whitespace throws ArgumentException, otherwise the value is stored
		/// trimmed. DeviceID, OS, AppName, AppVersion, Label and Description follow the same rule.
		/// </summary>
		public string Hardware
		{
			get
			{
				ThrowIfErrorUnset();
				return hardware;
			}
			private set
			{
				if (string.IsNullOrWhiteSpace(value))
					throw new ArgumentException();

				hardware = value.Trim();
			}
		}

		public string DeviceID
		{
			get
			{
				ThrowIfErrorUnset();
				return deviceID;
			}
			private set
			{
				if (string.IsNullOrWhiteSpace(value))
					throw new ArgumentException();

				deviceID = value.Trim();
			}
		}

		public string OS
		{
			get
			{
				ThrowIfErrorUnset();
				return os;
			}
			private set
			{
				if (string.IsNullOrWhiteSpace(value))
					throw new ArgumentException();

				os = value.Trim();
			}
		}

		public string AppName
		{
			get
			{
				ThrowIfErrorUnset();
				return appName;
			}
			private set
			{
				if (string.IsNullOrWhiteSpace(value))
					throw new ArgumentException();

				appName = value.Trim();
			}
		}

		public string AppVersion
		{
			get
			{
				ThrowIfErrorUnset();
				return appVersion;
			}
			private set
			{
				if (string.IsNullOrWhiteSpace(value))
					throw new ArgumentException();

				appVersion = value.Trim();
			}
		}

		public DateTime Timestamp
		{
			get
			{
				ThrowIfErrorUnset();
				return timestamp;
			}
			// Local and UTC values are accepted and stored as UTC. Unspecified kind throws.
			private set
			{
				if (value.Kind == DateTimeKind.Unspecified)
					throw new ArgumentException("DateTimeKind.Unspecified is not supported!");

				timestamp = value.ToUniversalTime();
			}
		}

		public string Label
		{
			get
			{
				ThrowIfErrorUnset();
				return label;
			}
			private set
			{
				if (string.IsNullOrWhiteSpace(value))
					throw new ArgumentException();

				label = value.Trim();
			}
		}

		public string Description
		{
			get
			{
				ThrowIfErrorUnset();
				return description;
			}
			private set
			{
				if (string.IsNullOrWhiteSpace(value))
					throw new ArgumentException();

				description = value.Trim();
			}
		}

		public bool IsCrash
		{
			get
			{
				ThrowIfErrorUnset();
				return isCrash;
			}
			private set
			{
				isCrash = value;
			}
		}

		/// <summary>
		/// If a setter throws, fields assigned before it keep their new values and hasData keeps
		/// its previous value.
		/// </summary>
		public void SetError(string userEmail, string hardware, string deviceID, string os, string appName, string appVersion, DateTime timestamp, string label, string description, bool isCrash)
		{
			UserEmail = userEmail;
			Hardware = hardware;
			DeviceID = deviceID;
			OS = os;
			AppName = appName;
			AppVersion = appVersion;
			Timestamp = timestamp;
			Label = label;
			Description = description;
			IsCrash = isCrash;
			hasData = true;
		}

		/// <summary>
		/// The label is the short type name plus message, for example "IOException: Disk full". The
		/// description is the formatted dump, and the timestamp is the current UTC time.
		/// </summary>
		public void SetError(string userEmail, string hardware, string deviceID, string os, string appName, string appVersion, Exception exception, bool isCrash)
		{
			if (exception == null)
				throw new ArgumentNullException(nameof(exception));

			var sb = new StringBuilder();
			Append(sb, exception, string.Empty);
			SetError(userEmail, hardware, deviceID, os, appName, appVersion, DateTime.UtcNow, exception.GetType().Name + ": " + exception.Message, sb.ToString(), isCrash);
		}

		/// <summary>
		/// The archive path defaults to the source file's name. The file is only prepared on
		/// DataFiles. The map entry replaces any earlier type recorded for the same path.
		/// </summary>
		public void AttachFile(ErrorReportAttachedFileType fileType, IPlatformStorage storage, IStoragePath sourceFilePath, string attachedFilePath = null)
		{
			if (!Enum.IsDefined(typeof(ErrorReportAttachedFileType), fileType))
				throw new ArgumentException("Invalid file type!");

			if (attachedFilePath == null)
				attachedFilePath = sourceFilePath?.Name;

			DataFiles.PrepareAddFile(storage, sourceFilePath, attachedFilePath, true);
			attachedFiles[attachedFilePath] = fileType;
		}

		public void AttachFile(ErrorReportAttachedFileType fileType, JToken json, string attachedFilePath)
		{
			if (!Enum.IsDefined(typeof(ErrorReportAttachedFileType), fileType))
				throw new ArgumentException("Invalid file type!");
			if (!ZipPath.IsFilePath(attachedFilePath))
				throw new ArgumentException("Invalid ZIP file path! (" + attachedFilePath + ")");

			DataFiles.PrepareAddJsonFile(json, attachedFilePath, true);
			attachedFiles[attachedFilePath] = fileType;
		}

		/// <summary>
		/// Filters the map to paths that DataFiles reports, so entries without a matching data file
		/// are left out. includePending is passed through to GetRelativePaths.
		/// </summary>
		public KeyValuePair<string, ErrorReportAttachedFileType>[] GetAttachedFiles(bool includePending)
		{
			var relativePaths = new HashSet<string>(DataFiles.GetRelativePaths(true, includePending), ProjectArchive.ArchiveHelper.ZipPathComparer);
			return attachedFiles.Where(pair => relativePaths.Contains(pair.Key)).ToArray();
		}

		public override bool CanSave => hasData;

		/// <summary>
		/// Reads the public getters, which throw when no error is set, so this relies on CanSave
		/// being checked first. The timestamp is written as a UTC seconds string and file types by
		/// enum name.
		/// </summary>
		protected internal override void OnSaving(out int componentFormatVersion, out JObject json)
		{
			componentFormatVersion = FormatVersion;

			var attachedFilesArray = new JArray();

			foreach (var pair in attachedFiles)
			{
				var filePath = pair.Key;
				var fileType = pair.Value;
				attachedFilesArray.Add(new JObject(
					new JProperty("filePath", filePath),
					new JProperty("fileType", Enum.GetName(typeof(ErrorReportAttachedFileType), fileType))));
			}

			json = new JObject(new JProperty("userEmail", UserEmail),
				new JProperty("hardware", Hardware),
				new JProperty("deviceID", DeviceID),
				new JProperty("os", OS),
				new JProperty("appName", AppName),
				new JProperty("appVersion", AppVersion),
				new JProperty("timestamp", ProjectArchive.ToUtcDateTimeSecondsString(Timestamp)),
				new JProperty("label", Label),
				new JProperty("description", Description),
				new JProperty("isCrash", IsCrash),
				new JProperty("files", attachedFilesArray));
		}

		protected internal override void OnSaved()
		{ }

		protected internal override void OnReset()
		{
			attachedFiles.Clear();
			hasData = false;
		}

		/// <summary>
		/// Only format version 1 is accepted. OnReset clears old state first, then SetError
		/// re-validates the loaded values, so a missing required field throws ArgumentException. A
		/// duplicate file path makes attachedFiles.Add throw.
		/// </summary>
		protected internal override void OnLoading(int componentFormatVersionFound, JObject json)
		{
			if (componentFormatVersionFound != FormatVersion)
				throw new FormatException(string.Format("Unknown format version! (expected: {0}; found: {1})", FormatVersion, componentFormatVersionFound));

			OnReset();

			SetError((string)json["userEmail"],
				(string)json["hardware"],
				(string)json["deviceID"],
				(string)json["os"],
				(string)json["appName"],
				(string)json["appVersion"],
				ProjectArchive.ParseUtcDateTimeSecondsString((string)json["timestamp"]),
				(string)json["label"],
				(string)json["description"],
				(bool)json["isCrash"]);

			foreach (var fileJson in (JArray)json["files"])
			{
				var filePath = (string)fileJson["filePath"];
				// Enum.Parse reads back the name written by OnSaving and throws on an unknown
				// name.
				var fileType = (ErrorReportAttachedFileType)Enum.Parse(typeof(ErrorReportAttachedFileType), (string)fileJson["fileType"]);
				attachedFiles.Add(filePath, fileType);
			}
		}
	}
}
