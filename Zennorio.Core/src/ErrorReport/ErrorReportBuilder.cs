using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using Newtonsoft.Json.Linq;
using Zennorio.Core;
using Zennorio.Core.ErrorReport;
using Zennorio.Utils;

namespace Zennorio.ErrorReport
{
	/// <summary>
	/// Collects an error report: the info (exception, email, user choice, custom values) and the
	/// attached files. Files are read into memory when they are added, so a report can still be
	/// saved after the originals changed or were deleted. <see cref="ErrorReportDirectory"/> saves
	/// it as an <see cref="ErrorReportProject"/> archive.
	/// </summary>
	public class ErrorReportBuilder
	{
		internal const string InfoFileName = "report_info.json";

		private readonly string appName;
		private readonly Version appVersion;
		private readonly string platform;
		private readonly bool isCrash;
		private readonly string deviceId;
		private readonly string os;
		private readonly DateTime timestamp = DateTime.UtcNow;
		private readonly List<KeyValuePair<string, byte[]>> files = new List<KeyValuePair<string, byte[]>>();

		/// <param name="appDataDirPath">May be null; where the device id is kept if the system has none (<see cref="ZennorioUtils.TryGetSystemUUID"/>).</param>
		public ErrorReportBuilder(string appName, Version appVersion, string platform, string appDataDirPath, bool isCrash)
		{
			if (string.IsNullOrWhiteSpace(appName))
				throw new ArgumentException("Invalid app name!", nameof(appName));

			this.appName = appName;
			this.appVersion = appVersion ?? throw new ArgumentNullException(nameof(appVersion));
			this.platform = string.IsNullOrWhiteSpace(platform) ? "Unknown" : platform;
			this.isCrash = isCrash;
			deviceId = ZennorioUtils.TryGetSystemUUID(appDataDirPath) ?? "Unknown";
			os = ZennorioUtils.TryGetOSFriendlyVersion() ?? RuntimeInformation.OSDescription;
			Info = new InfoBuilder(this);
		}

		public InfoBuilder Info { get; }

		/// <summary>
		/// Where <see cref="ErrorReportDirectory.TrySave"/> saved this report; a report is saved once.
		/// </summary>
		internal string SavedFilePath { get; set; }

		/// <summary>
		/// Reads the file now (also while another process writes it) and stores it in the report
		/// at <paramref name="internalFilePath"/> ('/' separated). Throws if the file can not be read.
		/// </summary>
		public void AddFile(string filePath, string internalFilePath)
		{
			if (!ZipPath.IsFilePath(internalFilePath) || ProjectArchive.ArchiveHelper.ZipPathComparer.Equals(internalFilePath, InfoFileName))
				throw new ArgumentException("Invalid report file path! (" + internalFilePath + ")", nameof(internalFilePath));

			byte[] bytes;
			using (var stream = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
			using (var memory = new MemoryStream())
			{
				stream.CopyTo(memory);
				bytes = memory.ToArray();
			}
			files.Add(new KeyValuePair<string, byte[]>(internalFilePath, bytes));
		}

		public void AddFileToRoot(string filePath)
		{
			AddFile(filePath, Path.GetFileName(filePath));
		}

		/// <summary>
		/// Adds every file under the directory (subdirectories included), keeping their relative
		/// paths below <paramref name="internalDirectoryPath"/> (e.g. "extracted_files/").
		/// </summary>
		public void AddFilesFromDirectory(string directoryPath, string internalDirectoryPath)
		{
			if (!ZipPath.IsDirectoryPath(internalDirectoryPath))
				throw new ArgumentException("Invalid report directory path! (" + internalDirectoryPath + ")", nameof(internalDirectoryPath));

			var root = Path.GetFullPath(directoryPath);
			foreach (var file in Directory.GetFiles(root, "*", SearchOption.AllDirectories).OrderBy(f => f, StringComparer.Ordinal))
			{
				var relativePath = file.Substring(root.Length).TrimStart(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
				AddFile(file, ZipPath.Combine(internalDirectoryPath, relativePath.Replace(Path.DirectorySeparatorChar, ZipPath.PathSeparator)));
			}
		}

		/// <summary>
		/// The exception with its data, stack trace (through
		/// <see cref="InfoBuilder.DemystifyStackTraceCallback"/> when set) and inner exceptions.
		/// </summary>
		public static string Print(Exception exception)
		{
			if (exception == null)
				return string.Empty;

			var sb = new StringBuilder();
			Print(sb, exception, string.Empty);
			return sb.ToString();
		}

		private static void Print(StringBuilder sb, Exception exception, string indentation)
		{
			sb.Append(indentation).Append(exception.GetType().FullName).Append(": ").AppendLine(exception.Message);
			foreach (System.Collections.DictionaryEntry pair in exception.Data)
				sb.Append(indentation).Append("  Data: ").Append(pair.Key).Append(" = ").AppendLine(pair.Value?.ToString());

			string stackTrace;
			try
			{
				stackTrace = InfoBuilder.DemystifyStackTraceCallback?.Invoke(exception) ?? exception.StackTrace;
			}
			catch
			{
				stackTrace = exception.StackTrace;
			}
			if (!string.IsNullOrEmpty(stackTrace))
			{
				using (var reader = new StringReader(stackTrace))
				{
					string line;
					while ((line = reader.ReadLine()) != null)
						sb.Append(indentation).Append("  ").AppendLine(line.Trim());
				}
			}

			var inner = exception is AggregateException aggregate ? aggregate.InnerExceptions.ToArray()
				: exception.InnerException != null ? new[] { exception.InnerException } : new Exception[0];
			foreach (var innerException in inner)
			{
				sb.Append(indentation).AppendLine("Inner exception:");
				Print(sb, innerException, indentation + "    ");
			}
		}

		/// <summary>
		/// Writes the report into a new archive at <paramref name="filePath"/> of <paramref name="storage"/>.
		/// </summary>
		internal void SaveTo(IPlatformStorage storage, IStoragePath filePath)
		{
			var memory = new MemoryStorage();
			try
			{
				using (var project = new ErrorReportProject(SharpZipLibFactory.Default, memory, memory.RootDirectory))
				{
					var exception = Info.Exception;
					var label = exception == null ? "Error report" : exception.GetType().Name + ": " + exception.Message;
					project.Report.SetError(Info.Email, platform + " (" + RuntimeInformation.OSArchitecture + ")", deviceId,
						os, appName, appVersion.ToString(), timestamp, label, Info.ToString(), isCrash);

					project.Report.AttachFile(ErrorReportAttachedFileType.PlatformInfoFile, Info.ToJson(), InfoFileName);
					for (int i = 0; i < files.Count; i++)
					{
						var memoryPath = memory.RootDirectory.Combine("file" + i.ToString(CultureInfo.InvariantCulture));
						using (var stream = memory.OpenWrite(memoryPath))
							stream.Write(files[i].Value, 0, files[i].Value.Length);
						project.Report.AttachFile(ErrorReportAttachedFileType.UserProjectFile, memory, memoryPath, files[i].Key);
					}

					project.File.Storage = storage;
					project.File.Path = filePath;
					project.File.Save();
				}
			}
			finally
			{
				memory.Dispose();
			}
		}

		/// <summary>
		/// The report's info: shown to the user (<see cref="ToString"/>) and saved as the report's
		/// description and as <c>report_info.json</c>.
		/// </summary>
		public class InfoBuilder
		{
			private readonly ErrorReportBuilder parent;
			private readonly List<KeyValuePair<string, Dictionary<string, string>>> customGroups = new List<KeyValuePair<string, Dictionary<string, string>>>();
			private readonly List<KeyValuePair<string, Exception>> internalExceptions = new List<KeyValuePair<string, Exception>>();

			internal InfoBuilder(ErrorReportBuilder parent)
			{
				this.parent = parent;
			}

			/// <summary>
			/// Turns an exception into its stack trace text (e.g. a demystified one). Null, or a
			/// callback that throws, gives <see cref="Exception.StackTrace"/>.
			/// </summary>
			public static Func<Exception, string> DemystifyStackTraceCallback { get; set; }

			public Exception Exception { get; set; }
			public string Email { get; set; }
			public bool? UserClickedSend { get; set; }
			public bool IsSilentReport { get; set; }
			public CultureInfo AppLanguage { get; set; }

			/// <summary>
			/// Sets a value in a group; groups and keys keep the order they were first added in.
			/// </summary>
			public void AddCustom(string group, string key, string value)
			{
				if (group == null)
					throw new ArgumentNullException(nameof(group));
				if (key == null)
					throw new ArgumentNullException(nameof(key));

				var index = customGroups.FindIndex(g => g.Key == group);
				if (index == -1)
				{
					customGroups.Add(new KeyValuePair<string, Dictionary<string, string>>(group, new Dictionary<string, string>()));
					index = customGroups.Count - 1;
				}
				customGroups[index].Value[key] = value;
			}

			/// <summary>
			/// Records a failure that happened while the report was being built.
			/// </summary>
			public void SetErrorReportInternalException(string key, Exception exception)
			{
				internalExceptions.Add(new KeyValuePair<string, Exception>(key, exception));
			}

			internal JObject ToJson()
			{
				return new JObject(
					new JProperty("appName", parent.appName),
					new JProperty("appVersion", parent.appVersion.ToString()),
					new JProperty("platform", parent.platform),
					new JProperty("timestamp", ProjectArchive.ToUtcDateTimeSecondsString(parent.timestamp)),
					new JProperty("email", Email),
					new JProperty("userClickedSend", UserClickedSend),
					new JProperty("isSilentReport", IsSilentReport),
					new JProperty("appLanguage", AppLanguage?.Name),
					new JProperty("exception", Exception == null ? null : Print(Exception)),
					new JProperty("custom", new JObject(customGroups.Select(g => new JProperty(g.Key, new JObject(g.Value.Select(p => new JProperty(p.Key, p.Value))))))),
					new JProperty("internalExceptions", new JArray(internalExceptions.Select(p => new JObject(
						new JProperty("key", p.Key),
						new JProperty("exception", Print(p.Value)))))));
			}

			public override string ToString()
			{
				var sb = new StringBuilder();
				sb.Append(parent.appName).Append(' ').Append(parent.appVersion).Append(" (").Append(parent.platform).AppendLine(")");
				sb.Append("Time (UTC): ").AppendLine(ProjectArchive.ToUtcDateTimeSecondsString(parent.timestamp));
				sb.Append("OS: ").AppendLine(parent.os);
				if (!string.IsNullOrEmpty(Email))
					sb.Append("Email: ").AppendLine(Email);
				if (AppLanguage != null)
					sb.Append("Language: ").AppendLine(AppLanguage.Name);
				if (UserClickedSend.HasValue)
					sb.Append("User clicked send: ").AppendLine(UserClickedSend.Value.ToString());
				if (IsSilentReport)
					sb.AppendLine("Silent report");

				foreach (var group in customGroups)
				{
					sb.AppendLine().Append('[').Append(group.Key).AppendLine("]");
					foreach (var pair in group.Value)
						sb.Append(pair.Key).Append(": ").AppendLine(pair.Value);
				}

				if (Exception != null)
					sb.AppendLine().AppendLine("Exception:").Append(Print(Exception));

				foreach (var pair in internalExceptions)
					sb.AppendLine().Append("Error report internal exception (").Append(pair.Key).AppendLine("):").Append(Print(pair.Value));

				return sb.ToString();
			}
		}
	}
}
