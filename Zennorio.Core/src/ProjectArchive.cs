using System;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Linq;
using System.Globalization;

namespace Zennorio.Core
{
	public class ProjectArchive : IDisposable
	{
		#region "Local" functions

		/// <summary>
		/// The format has whole-second precision, so fractional seconds are dropped when writing. K
		/// writes the offset, which is 'Z' for UTC values.
		/// </summary>
		private const string IsoDateTimeSecondsFormat = @"yyyy-MM-dd'T'HH:mm:ssK";

		#endregion

		#region Project FILE API
		public class FileHelper
		{
			private readonly ProjectArchive parent;
			private readonly IZipFactory zipFactory;
			private readonly IPlatformStorage tmpStorage;
			private readonly IStoragePath tmpStorageDirPath;
			private readonly IStoragePath tmpProjectCopyFilePath;

			private IPlatformStorage saveStorage;
			private IStoragePath projectFilePath;

			private readonly object temporaryFileAccessLock = new object();

			//Note: this constructor is internal, because API users won't be allowed to initialize this type without calling it as part of the project constructor.
			internal FileHelper(ProjectArchive project, IZipFactory factory, IPlatformStorage temporaryStorage, IStoragePath tmpStorageDirectoryPath)
			{
				parent = project ?? throw new ArgumentNullException(nameof(project));

				zipFactory = factory ?? throw new ArgumentNullException(nameof(factory));
				tmpStorage = temporaryStorage ?? throw new ArgumentNullException(nameof(temporaryStorage));
				tmpStorageDirPath = tmpStorageDirectoryPath ?? throw new ArgumentNullException(nameof(tmpStorageDirectoryPath));

				// One temporary copy path is chosen per project instance and reused for every load
				// and save.
				tmpProjectCopyFilePath = CreateTemporaryProjectFilePath();
			}

			private IStoragePath CreateTemporaryProjectFilePath()
			{
				lock (temporaryFileAccessLock)
				{
					IStoragePath result;

					// New random names are drawn until one does not exist yet in the temporary
					// storage.
					do
					{
						result = tmpStorageDirPath.Combine($"projectCopy_{Guid.NewGuid():N}.tmp");
					}
					while (tmpStorage.Exists(result));

					return result;
				}
			}

			private void DeleteTemporaryProjectCopy()
			{
				lock (temporaryFileAccessLock)
				{
					if (tmpStorage.Exists(tmpProjectCopyFilePath))
						tmpStorage.Delete(tmpProjectCopyFilePath);
				}
			}

			/// <exception cref="FileNotFoundException">Storage or project file path was not specified; or the project file does not exist.</exception>
			private void OverwriteTemporaryCopyWithProjectFile()
			{
				if (Path == null)
					throw new FileNotFoundException("Project file not specified!");

				// A missing storage is reported the same way as a missing file.
				if (!(saveStorage?.Exists(Path) ?? false))
					throw new FileNotFoundException("Project file not found!");

				lock (temporaryFileAccessLock)
				{
					using (var projectReadStream = saveStorage.OpenRead(Path))
					{
						tmpStorage.CreateDirectory(tmpProjectCopyFilePath.ParentDirectory);

						using (var projectCopyWriteStream = tmpStorage.OpenWrite(tmpProjectCopyFilePath))
							projectReadStream.CopyTo(projectCopyWriteStream);
					}
				}
			}

			/// <exception cref="FileNotFoundException">No storage has been specified; no project file has been specified; or the temporary project file does not exist.</exception>
			private void OverwriteProjectFileWithTemporaryCopy()
			{
				// Both checks happen before the lock. The copy itself must already exist, which
				// means a load or save has run before.
				if (Storage == null || Path == null)
					throw new FileNotFoundException("Project file not specified!");

				lock (temporaryFileAccessLock)
				{
					if (!tmpStorage.Exists(tmpProjectCopyFilePath))
						throw new FileNotFoundException("Temporary project file does not exist!");

					saveStorage.CreateDirectory(Path.ParentDirectory);

					using (var projectWriteStream = saveStorage.OpenWrite(Path))
					using (var projectCopyReadStream = tmpStorage.OpenRead(tmpProjectCopyFilePath))
						projectCopyReadStream.CopyTo(projectWriteStream);
				}
			}

			internal void ReleaseResources() // Called by the parent ProjectArchive class
			{
				DeleteTemporaryProjectCopy();

				// Clearing the path means a project that has been disposed cannot point at a
				// project file any more.
				projectFilePath = null;
			}

			internal void OpenTemporaryFileForReading(Action<IZipReader> read)
			{
				if (read == null)
					throw new ArgumentNullException(nameof(read));

				lock (temporaryFileAccessLock)
				{
					// The copy exists only after Load or SaveToTemporaryFile, so reading before
					// either of them throws.
					if (!tmpStorage.Exists(tmpProjectCopyFilePath))
						throw new InvalidOperationException("Temporary project file does not exist! You must call Save or SaveToTemporaryFile at least once to read it.");

					using (var readStream = tmpStorage.OpenRead(tmpProjectCopyFilePath))
					using (var zipReader = zipFactory.ReadFrom(readStream))
						read(zipReader);
				}
			}

			public IPlatformStorage Storage
			{
				get
				{
					lock (parent.syncLock)
					{
						parent.ThrowIfDisposed();

						return saveStorage;
					}
				}
				set
				{
					lock (parent.syncLock)
					{
						parent.ThrowIfDisposed();

						// A path belongs to one storage, so changing the storage clears it.
						// Assigning the same storage keeps the path.
						if (saveStorage != value)
						{
							saveStorage = value;

							projectFilePath = null;
						}
					}
				}
			}

			public IStoragePath Path
			{
				get
				{
					lock (parent.syncLock)
					{
						parent.ThrowIfDisposed();

						return projectFilePath;
					}
				}
				set
				{
					// Null is allowed and clears the path. A non-null path requires a storage to
					// be set first and must not be a directory.
					if (value != null)
					{
						if (Storage == null)
							throw new InvalidOperationException("Please specify the storage that this path is for first!");

						if (value.IsDirectory)
							throw new ArgumentException("Path is not a file!");
					}

					lock (parent.syncLock)
					{
						parent.ThrowIfDisposed();

						projectFilePath = value;
					}
				}
			}

			public bool CanSave
			{
				get
				{
					lock (parent.syncLock)
					{
						parent.ThrowIfDisposed();

						return parent.components.CanSave;
					}
				}
			}

			/// <exception cref="FileNotFoundException">No storage has been specified; no project file has been specified; or the project file does not exist.</exception>
			/// <exception cref="FormatException">Invalid or corrupt project file or component state found.</exception>
			public void Load()
			{
				lock (parent.syncLock)
				{
					parent.ThrowIfDisposed();

					// Update temporary copy file
					OverwriteTemporaryCopyWithProjectFile();

					bool temporarySaveRequired;

					// Set file list
					using (Stream projectReadStream = saveStorage.OpenRead(Path))
					using (var zipReader = zipFactory.ReadFrom(projectReadStream))
						parent.archive.LoadFileList(zipReader);

					// Load components and set changes flag
					parent.components.Load(out temporarySaveRequired);

					// Notify components loaded
					parent.OnComponentsLoaded();

					if (temporarySaveRequired)
					{
						// At least one component wasn't able to complete the loading process.
						// As a result, we must create a new temporary project file containing the latest values.
						// If we didn't do this, the components that finished their loading process would end up
						// with a different data set next time the project is loaded!
						SaveToTemporaryFile();
					}
				}
			}

			public void SaveToTemporaryFile()
			{
				lock (parent.syncLock)
				{
					parent.ThrowIfDisposed();

					// Generate a random filename suitable for the temporary storage and select a path for it
					IStoragePath randomTemporaryProjectFilePath = CreateTemporaryProjectFilePath();

					// The new archive is built under a random name first, and the shared copy is
					// overwritten only after it is complete. If any step throws, the previous
					// temporary copy stays as it was, and the finally block removes the partial
					// file.
					try
					{
						// Migrate changes into the copy and create a random file (read/write) to receive the updated data
						lock (temporaryFileAccessLock)
						{
							// Create directory for copy file, because it didn't exist before reading the first time
							tmpStorage.CreateDirectory(randomTemporaryProjectFilePath.ParentDirectory);

							// Handle case where there hasn't been a first 'save' yet (no current copy file)
							ProjectComponentBase[] componentsSaved;

							if (tmpStorage.Exists(tmpProjectCopyFilePath))
							{
								using (var outputZipReadStream = tmpStorage.OpenRead(tmpProjectCopyFilePath))
								using (var outputZipReader = zipFactory.ReadFrom(outputZipReadStream))
								using (var outputZipWriteStream = tmpStorage.OpenWrite(randomTemporaryProjectFilePath))
								using (var outputZipWriter = zipFactory.WriteTo(outputZipWriteStream))
								{
									// Passing the reader carries forward every entry of the
									// previous copy that this save does not rewrite, such as state
									// of components that cannot save right now.
									componentsSaved = parent.components.SaveTo(outputZipReader, outputZipWriter);
								}
							}
							else // No backup copy; write the changes to a new archive
							{
								using (var outputZipWriteStream = tmpStorage.OpenWrite(randomTemporaryProjectFilePath))
								using (var outputZipWriter = zipFactory.WriteTo(outputZipWriteStream))
								{
									// Copy the current components into the new backup file
									componentsSaved = parent.components.SaveTo(null, outputZipWriter);
								}
							}

							// Update the file list in the archive helper
							using (Stream tempZipFileStream = tmpStorage.OpenRead(randomTemporaryProjectFilePath))
							using (var zipReader = zipFactory.ReadFrom(tempZipFileStream))
								parent.archive.LoadFileList(zipReader);

							// Write a copy to the temporary project file
							using (var readStreamZip = tmpStorage.OpenRead(randomTemporaryProjectFilePath))
							{
								tmpStorage.CreateDirectory(tmpProjectCopyFilePath.ParentDirectory);

								using (var writeStreamBackup = tmpStorage.OpenWrite(tmpProjectCopyFilePath))
									readStreamZip.CopyTo(writeStreamBackup);
							}

							// Temporary project file has been updated successfully.

							// Notify components that the project has been saved to the temporary project file
							parent.components.AfterProjectSaved(componentsSaved);
						}
					}
					finally
					{
						// Remove file if it exists
						if (tmpStorage.Exists(randomTemporaryProjectFilePath))
							tmpStorage.Delete(randomTemporaryProjectFilePath);
					}
				}
			}

			/// <exception cref="InvalidOperationException">No project file path specified; or at least one component could not be saved.</exception>
			public void Save()
			{
				lock (parent.syncLock)
				{
					parent.ThrowIfDisposed();

					if (Path == null)
						throw new InvalidOperationException("Project file path unspecified!");

					// This check runs before anything is written, so a refused save leaves both
					// the temporary copy and the project file unchanged.
					if (!parent.components.CanSave)
						throw new InvalidOperationException("At least one component can not (currently) be saved! (nothing was saved)");

					// Save to temporary project file
					SaveToTemporaryFile();

					// Save temporary file to project file
					OverwriteProjectFileWithTemporaryCopy();

					// Components are marked unchanged only after the project file itself has been
					// overwritten.
					parent.Components.MarkAllAsUnchanged();
				}
			}
		}
		#endregion

		#region Project zip FILE API

		public class ArchiveHelper
		{
			/// <summary>
			/// Zip entry paths are compared ignoring case, while component names and types are
			/// compared case-sensitively.
			/// </summary>
			public static StringComparer ZipPathComparer = StringComparer.OrdinalIgnoreCase;

			private readonly ProjectArchive parent;
			private string[] zipFilePaths;

			internal ArchiveHelper(ProjectArchive project) // Note: Private for the user (constructed by project ctor)
			{
				parent = project ?? throw new ArgumentNullException(nameof(project));
				zipFilePaths = new string[0];
			}

			internal void LoadFileList(IZipReader zipReader) // Note: Private for the user
			{
				var resultList = new List<string>();

				// The reader passed in is disposed here, so callers must not use it after this
				// call.
				using (zipReader)
				{
					while (zipReader.Read())
						resultList.Add(zipReader.Path);
				}

				zipFilePaths = resultList.ToArray();
			}

			/// <param name="componentType">A value retrieved from a component's ComponentType property.</param>
			/// <param name="componentName">A value retrieved from a component's ComponentName property.</param>
			internal static string GetComponentDirectoryPath(string componentType, string componentName)
			{
				// The directory depends only on the component name, so each name maps to one
				// folder whatever its type. For example, name "Map" with type "Grid" gives
				// "Map/Grid.json" when the separator is '/'.
				return componentName + "/";
			}

			/// <param name="componentType">A value retrieved from a component's ComponentType property.</param>
			/// <param name="componentName">A value retrieved from a component's ComponentName property.</param>
			internal static string GetComponentJsonFilePath(string componentType, string componentName)
			{
				return ZipPath.Combine(GetComponentDirectoryPath(componentType, componentName), componentType + ".json");
			}

			/// <summary>Files currently in the project for a specified component (excluding its JSON file).</summary>
			/// <param name="componentType">A value retrieved from a component's ComponentType property.</param>
			/// <param name="componentName">A value retrieved from a component's ComponentName property.</param>
			/// <returns>A string array containing all the file paths corresponding to the data files of the specified component. The array will be empty if the component is not found or has no data files in this project.</returns>
			internal string[] GetComponentDataFilePaths(string componentType, string componentName)
			{
				string componentJsonFilePath = GetComponentJsonFilePath(componentType, componentName);
				string componentDirectoryPath = GetComponentDirectoryPath(componentType, componentName);

				// A data file is any entry whose root directory is the component's folder, except
				// that component's JSON file.
				return
					zipFilePaths
					.Where(zp => ComponentsHelper.NameAndTypeComparer.Equals(componentDirectoryPath, ZipPath.GetRootDirectoryPath(zp)) && !ComponentsHelper.NameAndTypeComparer.Equals(componentJsonFilePath, zp))
					.ToArray();
			}

			/// <param name="fullZipFilePath">Path Starting at zip root (directory separator character: '/').</param>
			/// <exception cref="ObjectDisposedException">Project has been closed (disposed).</exception>
			/// <returns>True if the specified file exists in the current project (runtime state), including pending changes. If a temporary copy of it exists, that's where it searches.</returns>
			public bool FileExists(string fullZipFilePath)
			{
				lock (parent.syncLock)
				{
					parent.ThrowIfDisposed();

					foreach (var info in zipFilePaths)
						if (ZipPathComparer.Equals(info, fullZipFilePath))
							return true;

					return false;
				}
			}

			/// <param name="read">Read delegate to execute using the temporary zip file stream, with the specified file being current (path = zip file path)</param>
			/// <param name="fullZipPath">Path Starting at zip root (directory separator character: <see cref="ZipPath.Sep"/>).</param>
			/// <exception cref="ArgumentException">Invalid zip file path specified.</exception>
			/// <exception cref="FileNotFoundException">File not found in this project (nothing happened).</exception>
			/// <exception cref="ObjectDisposedException">Project has been disposed (closed).</exception>
			public void ExtractFile(string fullZipPath, Action<Stream> read)
			{
				// The path and delegate are checked before taking the lock or checking disposal.
				if (!ZipPath.IsFilePath(fullZipPath))
					throw new ArgumentException("The specified string is not a valid .ZIP file path! (" + fullZipPath + ")");

				if (read == null)
					throw new ArgumentNullException(nameof(read));

				lock (parent.syncLock)
				{
					parent.ThrowIfDisposed();

					if (!FileExists(fullZipPath))
						throw new FileNotFoundException("Could not find .ZIP file: \"" + fullZipPath + "\"!");

					//find and use tmp fileMode
					parent.File.OpenTemporaryFileForReading(zipReader =>
					{
						while (zipReader.Read())
						{
							if (ZipPathComparer.Equals(zipReader.Path, fullZipPath))
							{
								using (Stream unzipped = zipReader.OpenFile())
									read(unzipped);

								// Only the first entry that matches (ignoring case) is handed to
								// the delegate.
								break;
							}
						}
					});
				}
			}

			/// <param name="fullZipFilePath">Path Starting at zip root (directory separator character: '/').</param>
			/// <exception cref="ArgumentException">Invalid zip file path specified (not a path of a file).</exception>
			/// <exception cref="FileNotFoundException">File not found in this project.</exception>
			/// <exception cref="ObjectDisposedException">Project has been disposed (closed).</exception>
			/// <exception cref="IOException">Could not find tmp zip stream (tmp is closed).</exception>
			public JToken ParseJsonFile(string fullZipFilePath)
			{
				lock (parent.syncLock)
				{
					JToken result = null;

					ExtractFile(fullZipFilePath, stream =>
					{
						// DateParseHandling.None keeps date-like strings as plain strings. This
						// lets creationDate reach ParseExact as its raw text.
						using (var jsonReader = new JsonTextReader(new StreamReader(stream)) { DateParseHandling = DateParseHandling.None })
							result = JToken.Load(jsonReader);
					});

					return result;
				}
			}
		}
		#endregion

		#region Component API
		public struct ComponentInfo
		{
			internal ComponentInfo(string componentType, string componentName, int formatVersion)
			{
				ComponentType = componentType;
				ComponentName = componentName;
				FormatVersion = formatVersion;
			}

			public string ComponentType { get; }
			public string ComponentName { get; }

			internal int FormatVersion { get; }
		}

		public class ComponentsHelper
		{
			internal static readonly StringComparer NameAndTypeComparer = StringComparer.Ordinal; // Case sensitive

			private const int FormatVersion = 2;

			private readonly ProjectArchive parent;

			private readonly List<ComponentInfo> serializedStateInfos;
			private readonly List<ProjectComponentBase> components;

			/// <param name="project">The project instance that this helper will be part of. Must not be null.</param>
			internal ComponentsHelper(ProjectArchive project) // Note: Private for the user (constructed by project ctor)
			{
				parent = project ?? throw new ArgumentNullException(nameof(project));

				serializedStateInfos = new List<ComponentInfo>();
				components = new List<ProjectComponentBase>();

				// New projects start with the current UTC time until a load replaces it.
				CreationDate = DateTime.UtcNow;
			}

			private int FindSerializedStateInfoIndexByName(string name)
			{
				for (int i = 0; i < serializedStateInfos.Count; i++)
					if (NameAndTypeComparer.Equals(serializedStateInfos[i].ComponentName, name))
						return i;

				return -1;
			}

			private ProjectComponentBase FindComponentByName(string name)
			{
				foreach (var c in components)
					if (NameAndTypeComparer.Equals(c.ComponentName, name))
						return c;

				return null;
			}

			private void LoadComponent(ProjectComponentBase c)
			{
				try
				{
					int siIndex = FindSerializedStateInfoIndexByName(c.ComponentName);

					// A component with no saved state is reset rather than loaded, and it still
					// ends up marked unchanged.
					if (siIndex == -1)
						c.OnReset();
					else
					{
						ComponentInfo si = serializedStateInfos[siIndex];
						JObject state = (JObject)parent.Archive.ParseJsonFile(ArchiveHelper.GetComponentJsonFilePath(si.ComponentType, si.ComponentName));

						c.OnLoading(si.FormatVersion, state);
					}

					// Loading is not a change, so the flag is cleared even when OnLoading or
					// OnReset modified the component.
					c.HasChanged = false;
				}
				catch (Exception ex)
				{
					// Every failure while loading, including a state that is not a JSON object,
					// surfaces as FormatException with the component's type and name.
					throw new FormatException("Failed to load component! (type: " + c.ComponentType + "; name: " + c.ComponentName + ")", ex);
				}
			}

			/// <summary>
			/// An ID starts with an ASCII letter or '_', followed by ASCII letters, digits or '_'.
			/// For example, "_a1" passes, while "1a", "a-b", null and empty all fail.
			/// </summary>
			internal static bool IsValidComponentID(string id)
			{
				bool isAsciiLetter(char ch)
				{
					return 'a' <= ch && ch <= 'z' || 'A' <= ch && ch <= 'Z';
				}

				bool isAsciiDigit(char ch)
				{
					return '0' <= ch && ch <= '9';
				}

				if (string.IsNullOrEmpty(id))
					return false;

				if (!isAsciiLetter(id[0]) && id[0] != '_')
					return false;

				for (int i = 1; i < id.Length; i++)
				{
					if (!isAsciiLetter(id[i]) && !isAsciiDigit(id[i]) && id[i] != '_')
						return false;
				}

				return true;
			}

			internal void Load(out bool temporarySaveRequired)
			{
				temporarySaveRequired = false;

				JToken projectInfo = parent.Archive.ParseJsonFile(@"project.json");
				int ProjVersion = (int)projectInfo["ProjectVersion"];

				// Only the current format version is accepted. Any other value throws before any
				// component state is touched.
				if (ProjVersion == FormatVersion)
				{
					// The creation date stored in the archive replaces the one set when this
					// helper was constructed.
					parent.components.CreationDate = ParseUtcDateTimeSecondsString((string)projectInfo["creationDate"]);

					// The saved state list is rebuilt from project.json before the components
					// load, because LoadComponent looks states up in it.
					serializedStateInfos.Clear();

					{
						foreach (JObject item in (IEnumerable<JToken>)projectInfo["components"])
							serializedStateInfos.Add(new ComponentInfo((string)item["type"], (string)item["name"], (int)item["version"]));
					}
				}
				else
					throw new FormatException(string.Format("Unknown project version found: {0}! Expected version: {1}.", ProjVersion, FormatVersion));

				foreach (ProjectComponentBase c in components)
				{
					LoadComponent(c);

					// A component that has pending file changes right after loading and is able to
					// save makes Load write a fresh temporary copy.
					if (c.DataFiles.HasPendingChanges && c.CanSave)
						temporarySaveRequired = true;
				}
			}

			internal bool CanSave
			{
				get
				{
					// Only required components block saving. Optional components that cannot save
					// are skipped by SaveTo, and their old entries are carried over.
					foreach (ProjectComponentBase c in components)
						if (c.IsRequiredComponent && !c.CanSave)
							return false;

					return true;
				}
			}

			internal ProjectComponentBase[] SaveTo(IZipReader tmpZipReader, IZipWriter zipWriter)
			{
				var allFileChanges = new List<ProjectFileChange.IFileChange>();

				bool fileChangeFound(string zipPath)
				{
					return allFileChanges.FirstOrDefault(dx => ArchiveHelper.ZipPathComparer.Equals(zipPath, dx.FullZipFilePath)) != null;
				}

				// The keys use the case-insensitive zip path comparer, so two components whose
				// JSON paths differ only by case make Add throw.
				var jsonDataToWrite = new Dictionary<string, Tuple<ProjectComponentBase, int, JObject>>(ArchiveHelper.ZipPathComparer);
				var componentsSaved = new List<ProjectComponentBase>();

				try
				{
					foreach (ProjectComponentBase c in components)
					{
						if (c.CanSave)
						{
							int dataFormatVersion;
							JObject savedState;

							c.OnSaving(out dataFormatVersion, out savedState);

							// A null state aborts the whole save before anything is written to the
							// zip.
							if (savedState == null)
								throw new FormatException("Invalid json state! (null)");

							string jsonZipFilePath = ArchiveHelper.GetComponentJsonFilePath(c.ComponentType, c.ComponentName);

							jsonDataToWrite.Add(jsonZipFilePath, Tuple.Create(c, dataFormatVersion, savedState));

							// Add file changes of this component
							var fileChanges = c.DataFiles.GetAndRemovePendingChanges();

							if (fileChanges != null)
							{
								allFileChanges.AddRange(fileChanges);

								// Check if there's any file change that's prohibited from overwriting
								foreach (var fileChange in fileChanges)
								{
									// This check uses the file list from the last load or save,
									// not files created earlier in the same batch.
									if (fileChange.Create && !fileChange.CanOverwrite)
										if (parent.Archive.FileExists(fileChange.FullZipFilePath))
											throw new IOException("ZIP file entry already exists! Overwrite flag is unset. (" + fileChange.FullZipFilePath + ")");
								}
							}

							componentsSaved.Add(c);
						}
					}

					// Copy existing zip entries, excluding project.json, entries that will be overwritten and entries that have been changed
					if (tmpZipReader != null)
					{
						while (tmpZipReader.Read())
						{
							// Entries that will be written again below are skipped: component JSON
							// files, changed data files and project.json. This keeps a path from
							// appearing twice in the new archive.
							if (!jsonDataToWrite.ContainsKey(tmpZipReader.Path) && !fileChangeFound(tmpZipReader.Path) && !ArchiveHelper.ZipPathComparer.Equals(tmpZipReader.Path, "project.json"))
							{
								using (var inputStream = tmpZipReader.OpenFile())
									zipWriter.WriteFile(tmpZipReader.Path, inputStream.Length, outputStream => inputStream.CopyTo(outputStream));
							}
						}
					}

					// Update and write new zip entries
					foreach (ProjectFileChange.IFileChange fileChange in allFileChanges)
					{
						if (fileChange.Create)
							zipWriter.WriteFile(fileChange.FullZipFilePath, fileChange.UpdatedFileSize, fileChange.WriteTo);
					}
				}
				finally
				{
					// The changes are disposed whether or not writing succeeded. They were already
					// taken out of each component by GetAndRemovePendingChanges.
					foreach (ProjectFileChange.IFileChange fileChange in allFileChanges)
						(fileChange as IDisposable)?.Dispose(); // Clean up data copies, etc.
				}

				// Write json files
				foreach (var item in jsonDataToWrite)
				{
					JObject json = item.Value.Item3;
					var jsonFileChange = new ProjectFileChange.WriteJsonFile(item.Key, json, overwrite: true);

					zipWriter.WriteFile(jsonFileChange.FullZipFilePath, jsonFileChange.UpdatedFileSize, jsonFileChange.WriteTo);

					// Write json files to state list

					var component = item.Value.Item1;
					var formatVersion = item.Value.Item2;

					var item_Info = new ComponentInfo(component.ComponentType, component.ComponentName, formatVersion);

					// An existing entry is replaced in place, which keeps the order of the
					// components list in project.json. New components are appended.
					int siIndex = FindSerializedStateInfoIndexByName(item_Info.ComponentName);

					if (siIndex == -1)
						serializedStateInfos.Add(item_Info);
					else
						serializedStateInfos[siIndex] = item_Info;
				}

				// Write project.json
				JProperty[] projectInfoChildren;

				{
					// The list includes every known state, not only the components saved in this
					// call, so state carried over from the old archive stays listed.
					JObject[] serializedStateInfosJson =
						serializedStateInfos
						.Select(info => new JObject(
							new JProperty("type", info.ComponentType),
							new JProperty("name", info.ComponentName),
							new JProperty("version", info.FormatVersion)
						)).ToArray();

					projectInfoChildren = new JProperty[3];
					projectInfoChildren[0] = new JProperty("ProjectVersion", FormatVersion);
					projectInfoChildren[1] = new JProperty("creationDate", ToUtcDateTimeSecondsString(CreationDate));
					projectInfoChildren[2] = new JProperty("components", new JArray(serializedStateInfosJson));
				}

				var projectInfo = new JObject(projectInfoChildren);
				var projectInfoChange = new ProjectFileChange.WriteJsonFile("project.json", projectInfo, overwrite: true);

				// project.json is written last, after its old entry was excluded above, so the
				// archive holds exactly one copy that lists all component states.
				zipWriter.WriteFile(projectInfoChange.FullZipFilePath, projectInfoChange.UpdatedFileSize, projectInfoChange.WriteTo);

				return componentsSaved.ToArray();
			}

			internal void AfterProjectSaved(ProjectComponentBase[] componentsSaved)
			{
				foreach (var c in componentsSaved)
					c.OnSaved();
			}

			internal void ReleaseComponents()
			{
				foreach (ProjectComponentBase c in components)
				{
					var changes = c.DataFiles.GetAndRemovePendingChanges();

					if (changes != null)
						foreach (var item in changes)
							(item as IDisposable)?.Dispose();

					(c as IDisposable)?.Dispose();
				}
			}

			public void Add(ProjectComponentBase component)
			{
				if (component == null)
					throw new ArgumentNullException(nameof(component));

				lock (parent.syncLock)
				{
					parent.ThrowIfDisposed();

					if (FindComponentByName(component.ComponentName) != null)
						throw new ArgumentException("The component name is already in use! (" + component.ComponentName + ")");

					{
						int i = FindSerializedStateInfoIndexByName(component.ComponentName);

						if (i != -1)
						{
							// A saved state with the same name but a different type is refused,
							// because both would share one folder and JSON state.
							if (!NameAndTypeComparer.Equals(component.ComponentType, serializedStateInfos[i].ComponentType))
								throw new ArgumentException("Component could not be registered: a saved state was found with the same name (" + component.ComponentName + "), but a different type! (saved type: " + serializedStateInfos[i].ComponentType + "; component type: " + component.ComponentType + ")");
						}
					}

					// Prepare component state
					component.OnAddedToProject(parent);

					{
						components.Add(component);

						// Load saved state
						LoadComponent(component);
					}
				}
			}

			public ComponentInfo[] GetComponentInfos(bool saved, bool added)
			{
				lock (parent.syncLock)
				{
					parent.ThrowIfDisposed();

					var items = new List<ComponentInfo>();

					bool contains(string name)
					{
						foreach (var item in items)
							if (NameAndTypeComparer.Equals(item.ComponentName, name))
								return true;

						return false;
					}

					lock (parent.syncLock)
					{
						// Saved entries come first, so a component that is also added keeps its
						// saved format version. An added-only component gets int.MinValue as its
						// version.
						if (saved)
							items.AddRange(serializedStateInfos);

						if (added)
						{
							foreach (var item in components)
								if (!contains(item.ComponentName))
									items.Add(new ComponentInfo(item.ComponentType, item.ComponentName, int.MinValue));
						}

						return items.ToArray();
					}
				}
			}

			/// <param name="componentName">A value retrieved from a component's <see cref="ProjectComponentBase.ComponentName"/> property.</param>
			/// <exception cref="ObjectDisposedException">Project has been disposed (closed).</exception>
			/// <exception cref="ArgumentException">Component does not exist in this project, was never added, or the component name is invalid.</exception>
			public bool HasSerializedState(string componentName)
			{
				if (!IsValidComponentID(componentName))
					throw new ArgumentException("Invalid component name: \"" + componentName + "\"!");

				lock (parent.syncLock)
				{
					parent.ThrowIfDisposed();

					return FindSerializedStateInfoIndexByName(componentName) != -1;
				}
			}

			public bool HaveChanged
			{
				get
				{
					foreach (ProjectComponentBase c in components)
						if (c.HasChanged)
							return true;

					return false;
				}
			}

			public void MarkAllAsUnchanged()
			{
				// A component that cannot save was skipped by SaveTo, so it keeps its changes.
				foreach (ProjectComponentBase c in components)
					if (c.CanSave)
						c.HasChanged = false;
			}

			internal DateTime CreationDate { get; set; }
		}
		#endregion

		#region "Virtual project API"

		public static string ToUtcDateTimeSecondsString(DateTime dateTime)
		{
			// An Unspecified kind is refused because ToUniversalTime would treat it as local time.
			if (dateTime.Kind == DateTimeKind.Unspecified)
				throw new ArgumentException("Unspecified DateTimeKind is not supported!");

			string format = ProjectArchive.IsoDateTimeSecondsFormat;

			// ### CONVERT TO UTC ###
			string dateTimeToString(DateTime refDateTime)
			{
				return refDateTime.ToUniversalTime().ToString(format, CultureInfo.InvariantCulture);
			}

			return dateTimeToString(dateTime);
		}

		public static DateTime ParseUtcDateTimeSecondsString(string dateTimeString)
		{
			return
				DateTime.ParseExact(dateTimeString,
				IsoDateTimeSecondsFormat,
				CultureInfo.InvariantCulture,
				DateTimeStyles.AdjustToUniversal |
				DateTimeStyles.AllowInnerWhite |
				DateTimeStyles.AllowLeadingWhite |
				DateTimeStyles.AllowTrailingWhite |
				DateTimeStyles.AssumeUniversal //UTC  ## NOTICE ##
				);
		}


		///<summary> Provides access to this project archive's file interface.</summary>
		public FileHelper File
		{
			get
			{
				lock (syncLock)
				{
					ThrowIfDisposed();

					return file;
				}
			}
		}

		///<summary> Provides access to this project's ZIP file (project archive) interface.</summary>
		public ArchiveHelper Archive
		{
			get
			{
				lock (syncLock)
				{
					ThrowIfDisposed();

					return archive;
				}
			}
		}

		///<summary> Provides access to this project archive's component interface.</summary>
		public ComponentsHelper Components
		{
			get
			{
				lock (syncLock)
				{
					ThrowIfDisposed();

					return components;
				}
			}
		}

		/// <exception cref="ArgumentException">Unspecified DateTimeKind specified.</exception>
		/// <exception cref="ObjectDisposedException">This project has been released (disposed).</exception>
		public DateTime CreationDate
		{
			get
			{
				lock (syncLock)
				{
					ThrowIfDisposed();

					return Components.CreationDate;
				}
			}
			set
			{
				if (value.Kind == DateTimeKind.Unspecified)
					throw new ArgumentException($"{nameof(DateTimeKind)}.{nameof(DateTimeKind.Unspecified)} is not supported!");

				lock (syncLock)
				{
					ThrowIfDisposed();
					// The value is stored as UTC, so the getter always returns UTC.
					Components.CreationDate = value.ToUniversalTime();
				}
			}
		}
		#endregion

		#region ENABLE USING STATEMENT
		public bool IsDisposed { get { lock (syncLock) return isDisposed; } }
		private bool isDisposed = false;
		private readonly object syncLock = new object();

		/// <exception cref="ObjectDisposedException">Storage has been disposed.</exception>
		protected void ThrowIfDisposed()
		{
			lock (syncLock)
			{
				if (isDisposed)
					throw new ObjectDisposedException(null);
			}
		}

		public void Dispose()
		{
			lock (syncLock)
			{
				if (!isDisposed)
				{
					// Components and their pending changes are released first, and then the
					// temporary copy is deleted.
					components.ReleaseComponents();
					file.ReleaseResources();

					isDisposed = true;
				}
			}
		}
		#endregion

		#region Private Members
		protected virtual void OnComponentsLoaded() { }

		private ProjectArchive.FileHelper file;
		private ProjectArchive.ArchiveHelper archive;
		private ProjectArchive.ComponentsHelper components;

		#endregion

		#region Constructors
		public ProjectArchive(IZipFactory factory, IPlatformStorage temporaryStorage, IStoragePath tmpStorageDirectoryPath)
		{
			file = new FileHelper(this, factory, temporaryStorage, tmpStorageDirectoryPath);
			archive = new ArchiveHelper(this);
			components = new ComponentsHelper(this);
		}
		#endregion
	}
}
