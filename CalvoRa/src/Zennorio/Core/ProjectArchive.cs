/*
 * Keeps a project as a ZIP archive of named components, each stored as a JSON state file plus data
 * files in a folder named after it, with a project.json that lists every saved component.
 * FileHelper copies the project file into a private temporary copy on Load, and ArchiveHelper
 * reads every entry from that copy while caching the list of entry paths for existence checks.
 * Saving goes through ComponentsHelper.SaveTo, which writes a new ZIP that merges component JSON,
 * pending file changes and untouched entries of the old copy. That result replaces the temporary
 * copy, and in Save it also replaces the project file. Most public members lock the shared
 * syncLock and throw ObjectDisposedException after Dispose. A component added before Load is reset
 * when it is added and loaded again by Load, while one added after Load gets its saved state
 * straight away.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using static Zennorio.Core.ProjectArchive.ArchiveHelper;

namespace Zennorio.Core
{
    public partial class ProjectArchive : IDisposable
    {
        /// <summary>
        /// Creation dates are stored to the second, and K writes "Z" for a UTC value; fractional
        /// seconds are dropped, so a reloaded date can differ from the in-memory one by less than a
        /// second.
        /// </summary>
        private const string IsoDateTimeSecondsFormat = "yyyy-MM-dd'T'HH:mm:ssK";

        /// <summary>
        /// Reads entries from the temporary project copy and keeps a cached list of entry paths,
        /// which FileExists and GetComponentDataFilePaths search instead of reopening the archive.
        /// </summary>
        public class ArchiveHelper
        {
            /// <summary>
            /// Entry paths compare case-insensitively, so "Comp/a.bin" and "comp/A.BIN" count as
            /// the same entry for existence checks, copying and overwrite detection.
            /// </summary>
            internal static readonly StringComparer ZipPathComparer = StringComparer.OrdinalIgnoreCase;

            private readonly ProjectArchive parent;

            /// <summary>
            /// Stays empty until LoadFileList runs after a Load or a temporary save, and is
            /// replaced as a whole each time.
            /// </summary>
            private string[] zipFilePaths;

            internal ArchiveHelper(ProjectArchive project)
            {
                parent = project ?? throw new ArgumentNullException(nameof(project));

                zipFilePaths = Array.Empty<string>();
            }

            /// <summary>
            /// Replaces the cached list with every path the reader yields, in archive order, and
            /// disposes the reader when done, so the caller must not use it afterwards.
            /// </summary>
            internal void LoadFileList(IZipReader zipReader)
            {
                var list = new List<string>();

                using (zipReader)
                {
                    while (zipReader.Read())
                    {
                        list.Add(zipReader.Path);
                    }
                }

                zipFilePaths = list.ToArray();
            }

            /// <summary>
            /// Returns the name followed by a slash, e.g. name "Map" gives "Map/".
            /// </summary>
            internal static string GetComponentDirectoryPath(string componentType, string componentName)
            {
                // type not needed
                return $"{componentName}/";
            }

            /// <summary>
            /// Builds the JSON state path from the folder and "&lt;type&gt;.json", e.g. type
            /// "Layer" and name "Map" combine "Map/" with "Layer.json" through ZipPath.Combine.
            /// </summary>
            internal static string GetComponentJsonFilePath(string componentType, string componentName)
            {
                return ZipPath.Combine($"{componentName}/", $"{componentType}.json");
            }

            /// <summary>
            /// Lists cached entries whose root directory is the component's folder and leaves out
            /// its JSON state file. Matching here uses the ordinal comparer, so case must agree
            /// exactly. The result is empty while the list has not been loaded.
            /// </summary>
            internal string[] GetComponentDataFilePaths(string componentType, string componentName)
            {
                var jsonFilePath = GetComponentJsonFilePath(componentType, componentName);
                var componentDirectoryPath = $"{componentName}/";
                
                return zipFilePaths.Where(zp =>
                    ComponentsHelper.NameAndTypeComparer.Equals(componentDirectoryPath, ZipPath.GetRootDirectoryPath(zp)) &&
                    !ComponentsHelper.NameAndTypeComparer.Equals(jsonFilePath, zp))
                    .ToArray();
            }

            /// <summary>
            /// Answers from the cached list rather than the archive, so the result reflects the
            /// last LoadFileList call.
            /// </summary>
            public bool FileExists(string fullZipFilePath)
            {
                lock (parent.syncLock)
                {
                    parent.ThrowIfDisposed();

                    foreach (var zipFilePath in zipFilePaths)
                    {
                        if (ArchiveHelper.ZipPathComparer.Equals(zipFilePath, fullZipFilePath))
                        {
                            return true;
                        }
                    }

                    return false;
                }
            }

            /// <summary>
            /// Streams one entry of the temporary copy to the callback; the stream is disposed once
            /// the callback returns, so read must be done with it inside the call.
            /// </summary>
            public void ExtractFile(string fullZipPath, Action<Stream> read)
            {
                // Validity is left to ZipPath.IsFilePath; a rejected path throws before any lock
                // is taken.
                if (!ZipPath.IsFilePath(fullZipPath))
                {
                    throw new ArgumentException($"The specified string is not a valid .ZIP file path! ({fullZipPath})");
                }

                if (read == null)
                {
                    throw new ArgumentNullException(nameof(read));
                }

                lock (parent.syncLock)
                {
                    parent.ThrowIfDisposed();

                    // The cached list is checked first, so a missing entry raises
                    // FileNotFoundException without opening the temporary copy; syncLock is
                    // reentrant, so the nested lock in FileExists does not block.
                    if (!FileExists(fullZipPath))
                    {
                        throw new FileNotFoundException($"Could not find .ZIP file: \"{fullZipPath}\"!");
                    }

                    // Reads the temporary copy, not the saved project file, and throws
                    // InvalidOperationException if no copy exists yet. The scan is linear and
                    // stops at the first case-insensitive match; if nothing matches, read is never
                    // called.
                    parent.file.OpenTemporaryFileForReading(zipReader =>
                    {
                        while (zipReader.Read())
                        {
                            if (ArchiveHelper.ZipPathComparer.Equals(zipReader.Path, fullZipPath))
                            {
                                using (var stream = zipReader.OpenFile())
                                {
                                    read(stream);
                                }

                                break;
                            }
                        }
                    });
                }
            }

            /// <summary>
            /// Returns null if the entry was listed but not met while scanning the copy, since the
            /// callback then never runs.
            /// </summary>
            public JToken ParseJsonFile(string fullZipFilePath)
            {
                lock (parent.syncLock)
                {
                    JToken token = null;

                    ExtractFile(fullZipFilePath, stream =>
                    {
                        using (var textReader = new JsonTextReader(new StreamReader(stream)))
                        {
                            // Date-like strings stay plain strings, so creationDate reaches
                            // ParseUtcDateTimeSecondsString as text rather than as a DateTime made
                            // by the reader.
                            textReader.DateParseHandling = DateParseHandling.None;
                            token = JToken.Load(textReader);
                        }
                    });
                    
                    return token;
                }
            }
        }

        /// <summary>
        /// Describes one saved or registered component: its type, its name and the format version
        /// its JSON was written with.
        /// </summary>
        public struct ComponentInfo
        {
            private readonly string componentType;
            private readonly string componentName;
            private readonly int formatVersion;

            internal ComponentInfo(string componentType, string componentName, int formatVersion)
            {
                this.componentType = componentType;
                this.componentName = componentName;
                this.formatVersion = formatVersion;
            }

            public string ComponentType => componentType;
            public string ComponentName => componentName;

            /// <summary>
            /// GetComponentInfos sets this to int.MinValue for added components that have no saved
            /// entry.
            /// </summary>
            internal int FormatVersion => formatVersion;
        }

        public partial class ComponentsHelper
        {
            /// <summary>
            /// Names and types compare ordinally and case-sensitively, while the zip paths built
            /// from them compare case-insensitively under ZipPathComparer.
            /// </summary>
            internal static readonly StringComparer NameAndTypeComparer = StringComparer.Ordinal;
            
            /// <summary>
            /// Load accepts only a project.json whose ProjectVersion is 2, and SaveTo always writes
            /// 2.
            /// </summary>
            private const int FormatVersion = 2;

            private readonly ProjectArchive parent;

            /// <summary>
            /// Starts with no saved state and a creation date of the current UTC time, so a project
            /// that is never loaded keeps the time of construction.
            /// </summary>
            internal ComponentsHelper(ProjectArchive project)
            {
                parent = project ?? throw new ArgumentNullException(nameof(project));

                serializedStateInfos = new List<ComponentInfo>();
                components = new List<ProjectComponentBase>();
                CreationDate = DateTime.UtcNow;
            }

            /// <summary>
            /// Linear search by name; -1 means no saved entry exists.
            /// </summary>
            private int FindSerializedStateInfoIndexByName(string name)
            {
                for (int i = 0; i < serializedStateInfos.Count; i++)
                {
                    if (NameAndTypeComparer.Equals(serializedStateInfos[i].ComponentName, name))
                    {
                        return i;
                    }
                }

                return -1;
            }

            private ProjectComponentBase FindComponentByName(string name)
            {
                foreach (var c in components)
                {
                    if (NameAndTypeComparer.Equals(c.ComponentName, name))
                    {
                        return c;
                    }
                }

                return null;
            }

            /// <summary>
            /// Resets a component that has no saved entry, or passes it the parsed JSON and saved
            /// format version otherwise. Its change flag is then cleared so that loading does not
            /// count as an edit.
            /// </summary>
            private void LoadComponent(ProjectComponentBase c)
            {
                try
                {
                    var infoIndex = FindSerializedStateInfoIndexByName(c.ComponentName);
                    if (infoIndex == -1)
                    {
                        // new
                        c.OnReset();
                    }
                    else
                    {
                        var info = serializedStateInfos[infoIndex];
                        // The cast needs the state file to hold a JSON object; any other token
                        // throws InvalidCastException, which the catch below wraps.
                        var json = (JObject)parent.Archive.ParseJsonFile(
                            GetComponentJsonFilePath(info.ComponentType, info.ComponentName));

                        c.OnLoading(info.FormatVersion, json);
                    }

                    c.HasChanged = false;
                }
                catch (Exception ex)
                {
                    // Every failure, including a missing entry or a bad cast, surfaces as
                    // FormatException naming the type and name, with the original error as inner
                    // exception.
                    throw new FormatException($"Failed to load component! (type: {c.ComponentType}; name: {c.ComponentName})", ex);
                }
            }

            /// <summary>
            /// Accepts an ASCII letter or underscore first, then letters, digits or underscores,
            /// e.g. "_a1" and "Map2" pass while null, "", "2Map" and "a-b" fail.
            /// </summary>
            internal static bool IsValidComponentID(string id)
            {
                bool isAsciiLetter(char ch) => ('a' <= ch && ch <= 'z') || ('A' <= ch && ch <= 'Z');
                bool isAsciiDigit(char ch) => '0' <= ch && ch <= '9';

                if (string.IsNullOrEmpty(id))
                {
                    return false;
                }

                if (!isAsciiLetter(id[0]) && id[0] != '_')
                {
                    return false;
                }

                for (int i = 1; i < id.Length; i++)
                {
                    if (!isAsciiLetter(id[i]) && !isAsciiDigit(id[i]) && id[i] != '_')
                    {
                        return false;
                    }
                }

                return true;
            }

            /// <summary>
            /// Reads project.json from the temporary copy, so FileHelper.Load must have copied the
            /// project file there first.
            /// </summary>
            internal void Load(out bool temporarySaveRequired)
            {
                temporarySaveRequired = false;
                
                var root = parent.Archive.ParseJsonFile("project.json");
                // The cast throws if ProjectVersion is missing or not numeric, before any state is
                // replaced.
                var projectVersion = (int)root["ProjectVersion"];
                if (projectVersion == FormatVersion)
                {
                    CreationDate = ParseUtcDateTimeSecondsString((string)root["creationDate"]);

                    // The saved infos are cleared only after the version check passes, so a
                    // rejected file leaves the previous list as it was.
                    serializedStateInfos.Clear();
                    // Each element must be an object with type, name and version; any other
                    // element throws InvalidCastException.
                    foreach (JObject component in root["components"])
                    {
                        serializedStateInfos.Add(new ComponentInfo(
                            (string)component["type"],
                            (string)component["name"],
                            (int)component["version"]));
                    }
                }
                else
                {
                    throw new FormatException(string.Format(
                        "Unknown project version found: {0}! Expected version: {1}.",
                        projectVersion, FormatVersion));
                }

                // Reloads every component registered so far, including those that were reset when
                // they were added before this Load.
                foreach (var c in components)
                {
                    LoadComponent(c);

                    if (c.DataFiles.HasPendingChanges && c.CanSave)
                    {
                        // the component has marked a change in one of its data files that has not been saved yet
                        temporarySaveRequired = true;
                    }
                }
            }

            /// <summary>
            /// Only required components block saving; an optional component that cannot save is
            /// skipped by SaveTo, and its earlier state is copied forward from the old archive.
            /// </summary>
            internal bool CanSave
            {
                get
                {
                    foreach (var c in components)
                    {
                        if (c.IsRequiredComponent && !c.CanSave)
                        {
                            return false;
                        }
                    }

                    return true;
                }
            }

            /// <summary>
            /// Writes a complete new archive into zipWriter: entries from tmpZipReader that nothing
            /// replaces, created file changes, each saving component's JSON state, and a new
            /// project.json last. Returns the components whose state was written, so the caller can
            /// notify them once the new file is in place.
            /// </summary>
            internal ProjectComponentBase[] SaveTo(IZipReader tmpZipReader, IZipWriter zipWriter)
            {
                var allFileChanges = new List<ProjectFileChange.IFileChange>(); // move outside of try to dispose
                // True when any pending change targets the path, whether it creates the entry or
                // not; such entries are never copied from the old archive.
                bool fileChangeFound(string zipPath) => allFileChanges.FirstOrDefault(
                    f => ArchiveHelper.ZipPathComparer.Equals(zipPath, f.FullZipFilePath)) != null;

                // Keyed by JSON path with the case-insensitive comparer, so the copy loop below
                // can test temporary entries against it directly.
                var jsonData = new Dictionary<string, Tuple<ProjectComponentBase, int, JObject>>(ArchiveHelper.ZipPathComparer);
                var componentsToSave = new List<ProjectComponentBase>();

                try
                {
                    foreach (var c in components)
                    {
                        if (c.CanSave)
                        {
                            // OnSaving may also alter the component's pending data files, which
                            // are collected right after.
                            c.OnSaving(out int formatVersion, out JObject json);
                            // A null state aborts the whole save before anything from the old
                            // archive is copied.
                            if (json == null)
                            {
                                throw new FormatException("Invalid json state! (null)");
                            }

                            // write component .json data
                            var zipJsonFilePath = GetComponentJsonFilePath(c.ComponentType, c.ComponentName);
                            jsonData.Add(zipJsonFilePath, Tuple.Create(c, formatVersion, json));

                            // gather component file changes
                            var fileChanges = c.DataFiles.GetAndRemovePendingChanges();
                            if (fileChanges != null)
                            {
                                allFileChanges.AddRange(fileChanges);

                                foreach (var f in fileChanges)
                                {
                                    // A create without overwrite permission fails when the cached
                                    // list already holds that path, e.g. a second save creating
                                    // "Map/tiles.bin" again without allowing overwrite.
                                    if (f.Create && !f.CanOverwrite && parent.Archive.FileExists(f.FullZipFilePath))
                                    {
                                        throw new IOException($"ZIP file entry already exists! Overwrite flag is unset. ({f.FullZipFilePath})");
                                    }
                                }
                            }

                            // include in new .json component list
                            componentsToSave.Add(c);
                        }
                    }
                    
                    // Null on the first temporary save, when no earlier copy exists.
                    if (tmpZipReader != null)
                    {
                        // Copies every entry nothing replaces; an entry whose pending change has
                        // Create unset is neither copied here nor written below, so that change
                        // leaves it out of the new archive.
                        while (tmpZipReader.Read())
                        {
                            // ignore files from temporary zip file if we're writing new files for it or it is the .json file
                            if (!jsonData.ContainsKey(tmpZipReader.Path) &&
                                !fileChangeFound(tmpZipReader.Path) &&
                                !ArchiveHelper.ZipPathComparer.Equals(tmpZipReader.Path, "project.json"))
                            {
                                // copy file contents from temporary zip file
                                using (var inputStream = tmpZipReader.OpenFile())
                                {
                                    // Each kept entry is rewritten with its size taken from the
                                    // entry stream's Length before copying.
                                    zipWriter.WriteFile(tmpZipReader.Path, inputStream.Length, outputStream => inputStream.CopyTo(outputStream));
                                }
                            }
                        }
                    }

                    // Only changes with Create set produce an entry, each sized by UpdatedFileSize
                    // and filled by its own WriteTo.
                    foreach (var fileChange in allFileChanges)
                    {
                        // write file modification contents to zip file
                        if (fileChange.Create)
                        {
                            zipWriter.WriteFile(fileChange.FullZipFilePath, fileChange.UpdatedFileSize, fileChange.WriteTo);
                        }
                    }
                }
                finally
                {
                    // Runs on success and on failure, so file changes taken from components are
                    // released either way.
                    foreach (var f in allFileChanges)
                    {
                        if (f is IDisposable d)
                        {
                            d.Dispose();
                        }
                    }
                }
                
                // JSON states are written once the data files are done; each saving component's
                // info then replaces or extends serializedStateInfos with the version it just
                // reported.
                foreach (var kvp in jsonData)
                {
                    var json = kvp.Value.Item3;
                    var jsonFileChange = new ProjectFileChange.WriteJsonFile(kvp.Key, json, true);
                    zipWriter.WriteFile(jsonFileChange.FullZipFilePath, jsonFileChange.UpdatedFileSize, jsonFileChange.WriteTo);

                    var component = kvp.Value.Item1;
                    var formatVersion = kvp.Value.Item2;
                    var componentInfo = new ComponentInfo(component.ComponentType, component.ComponentName, formatVersion);
                    var scInfoIndex = FindSerializedStateInfoIndexByName(componentInfo.ComponentName);

                    if (scInfoIndex == -1)
                    {
                        serializedStateInfos.Add(componentInfo);
                    }
                    else
                    {
                        serializedStateInfos[scInfoIndex] = componentInfo;
                    }
                }

                // write component list to project file

                var jsonComponents = serializedStateInfos.Select(info =>
                    new JObject(
                        new JProperty("type", info.ComponentType),
                        new JProperty("name", info.ComponentName),
                        new JProperty("version", info.FormatVersion))).ToArray();

                // The list holds every known info, including saved states whose component was
                // never added, whose JSON files were copied unchanged above, so those states
                // survive a save.
                var jsonRoot = new JObject(
                    new JProperty("ProjectVersion", FormatVersion),
                    new JProperty("creationDate", ToUtcDateTimeSecondsString(CreationDate)),
                    new JProperty("components", new JArray(jsonComponents)));

                // project.json is rebuilt from serializedStateInfos and CreationDate; the old one
                // was excluded from the copy.
                var jsonRootFile = new ProjectFileChange.WriteJsonFile("project.json", jsonRoot, true);
                zipWriter.WriteFile(jsonRootFile.FullZipFilePath, jsonRootFile.UpdatedFileSize, jsonRootFile.WriteTo);

                return componentsToSave.ToArray();
            }
            
            /// <summary>
            /// Called only after the new archive has replaced the temporary copy, so OnSaved runs
            /// just for components whose state reached it.
            /// </summary>
            internal void AfterProjectSaved(ProjectComponentBase[] componentsSaved)
            {
                foreach (var c in componentsSaved)
                {
                    c.OnSaved();
                }
            }

            /// <summary>
            /// Called from Dispose: pending file changes that no save collected are disposed first,
            /// then each component that implements IDisposable.
            /// </summary>
            internal void ReleaseComponents()
            {
                foreach (var c in components)
                {
                    // dispose file changes that didn't get saved
                    var fileChanges = c.DataFiles.GetAndRemovePendingChanges();
                    if (fileChanges != null)
                    {
                        foreach (var fileChange in fileChanges)
                        {
                            if (fileChange is IDisposable d)
                            {
                                d.Dispose();
                            }
                        }
                    }

                    // component itself
                    if (c is IDisposable d2)
                    {
                        d2.Dispose();
                    }
                }
            }
            
            /// <summary>
            /// Written to and read from project.json; ProjectArchive.CreationDate stores it in UTC.
            /// </summary>
            internal DateTime CreationDate { get; set; }

            /// <summary>
            /// Registers a component and loads its state at once. Its name must be unused among
            /// added components, and a saved state under that name must have the same type.
            /// </summary>
            public void Add(ProjectComponentBase component)
            {
                if (component == null)
                {
                    throw new ArgumentNullException(nameof(component));
                }

                lock (parent.syncLock)
                {
                    parent.ThrowIfDisposed();

                    // check if another component with the name exists
                    if (FindComponentByName(component.ComponentName) != null)
                    {
                        throw new ArgumentException(
                            $"The component name is already in use! ({component.ComponentName})");
                    }

                    // A name that has a saved state can only be reused with the saved type, e.g.
                    // saved type "Layer" and a new component of type "Grid" under that name
                    // throws.
                    var scInfoIndex = FindSerializedStateInfoIndexByName(component.ComponentName);
                    if (scInfoIndex != -1)
                    {
                        // we're changing - or confirming - the component type for this ID

                        if (!NameAndTypeComparer.Equals(component.ComponentType, serializedStateInfos[scInfoIndex].ComponentType))
                        {
                            throw new ArgumentException(
                                $"Component could not be registered: a saved state was found with the same name " +
                                $"({component.ComponentName}), but a different type! (saved type: {serializedStateInfos[scInfoIndex].ComponentType}; " +
                                $"component type: {component.ComponentType})");
                        }
                    }

                    // The component is given its owning project before it is listed and loaded.
                    component.OnAddedToProject(parent);

                    // register component
                    components.Add(component);

                    // load component state
                    LoadComponent(component);
                }
            }
            
            /// <summary>
            /// Merges saved infos with added components: an added component whose name is already
            /// in the list keeps the saved entry, and the others appear with FormatVersion
            /// int.MinValue. With both flags false the result is empty.
            /// </summary>
            public ComponentInfo[] GetComponentInfos(bool saved, bool added)
            {
                lock (parent.syncLock)
                {
                    parent.ThrowIfDisposed();

                    var list = new List<ProjectArchive.ComponentInfo>();
                    bool contains(string name)
                    {
                        foreach (var accepted in list)
                        {
                            if (NameAndTypeComparer.Equals(accepted.ComponentName, name))
                            {
                                return true;
                            }
                        }

                        return false;
                    }

                    lock (parent.syncLock)
                    {
                        if (saved)
                        {
                            // Saved infos come first and are all kept, so the name check below
                            // only filters added components.
                            list.AddRange(serializedStateInfos);
                        }

                        if (added)
                        {
                            foreach (var addedComponent in components)
                            {
                                if (!contains(addedComponent.ComponentName))
                                {
                                    list.Add(new ComponentInfo(
                                        addedComponent.ComponentType,
                                        addedComponent.ComponentName,
                                        int.MinValue));
                                }
                            }
                        }
                    }
                    
                    return list.ToArray();
                }
            }
            
            /// <summary>
            /// A malformed name throws ArgumentException rather than returning false, e.g. "2Map"
            /// throws while an unknown but valid name returns false.
            /// </summary>
            public bool HasSerializedState(string componentName)
            {
                if (!IsValidComponentID(componentName))
                {
                    throw new ArgumentException($"Invalid component name: \"" + componentName + "\"!");
                }

                lock (parent.syncLock)
                {
                    parent.ThrowIfDisposed();

                    return FindSerializedStateInfoIndexByName(componentName) != -1;
                }
            }

            /// <summary>
            /// True when any added component reports a change; saved states without an added
            /// component never count.
            /// </summary>
            public bool HaveChanged
            {
                get
                {
                    foreach (var component in components)
                    {
                        if (component.HasChanged)
                        {
                            return true;
                        }
                    }

                    return false;
                }
            }

            public void MarkAllAsUnchanged()
            {
                // A component that cannot save was skipped by SaveTo, so it keeps its changes.
                foreach (var c in components)
                {
                    if (c.CanSave)
                    {
                        c.HasChanged = false;
                    }
                }
            }
        }

        /// <summary>
        /// Moves bytes between the user's project file and a private temporary copy in temporary
        /// storage. Every archive read goes to that copy, and each save builds a new archive beside
        /// it before replacing it.
        /// </summary>
        public class FileHelper
        {
            private readonly ProjectArchive parent;
            private readonly IZipFactory zipFactory;
            private readonly IPlatformStorage tmpStorage;
            private readonly IStoragePath tmpStorageDirPath;
            /// <summary>
            /// Chosen once at construction and deleted on Dispose; the file exists only after a
            /// Load or a temporary save.
            /// </summary>
            private readonly IStoragePath tmpProjectCopyFilePath;
            /// <summary>
            /// Guards the temporary files; callers that also hold syncLock take syncLock first and
            /// this lock second.
            /// </summary>
            private readonly object temporaryFileAccessLock = new object();
            private IPlatformStorage saveStorage = null; // storage that the path is a part of
            private IStoragePath projectFilePath = null; // inside storage

            internal FileHelper(ProjectArchive project, IZipFactory factory, IPlatformStorage temporaryStorage, IStoragePath tmpStorageDirectoryPath)
            {
                parent = project ?? throw new ArgumentNullException(nameof(project));
                zipFactory = factory ?? throw new ArgumentNullException(nameof(factory));
                tmpStorage = temporaryStorage ?? throw new ArgumentNullException(nameof(temporaryStorage));
                tmpStorageDirPath = tmpStorageDirectoryPath ?? throw new ArgumentNullException(nameof(tmpStorageDirectoryPath));
                tmpProjectCopyFilePath = CreateTemporaryProjectFilePath();
            }

            /// <summary>
            /// Picks a random file name in the temporary folder and retries until storage reports
            /// it free; the file itself is not created here.
            /// </summary>
            private IStoragePath CreateTemporaryProjectFilePath()
            {
                lock (temporaryFileAccessLock)
                {
                    string fileName;
                    IStoragePath tempPath;

                    do
                    {
                        fileName = $"projectCopy_{Guid.NewGuid():N}.tmp";
                        tempPath = tmpStorageDirPath.Combine(fileName, false);
                    }
                    while (tmpStorage.Exists(tempPath));

                    return tempPath;
                }
            }

            /// <summary>
            /// Deletes only when the file is present, so Dispose also works when no copy was ever
            /// made.
            /// </summary>
            private void DeleteTemporaryProjectCopy()
            {
                lock (temporaryFileAccessLock)
                {
                    if (tmpStorage.Exists(tmpProjectCopyFilePath))
                    {
                        tmpStorage.Delete(tmpProjectCopyFilePath, false);
                    }
                }
            }

            /// <summary>
            /// Throws FileNotFoundException when no path is set, or when saveStorage is null or
            /// reports the file missing, before the temporary copy is touched.
            /// </summary>
            private void OverwriteTemporaryCopyWithProjectFile()
            {
                if (Path == null)
                {
                    throw new FileNotFoundException("Project file not specified!");
                }

                if (!(saveStorage?.Exists(Path) ?? false))
                {
                    throw new FileNotFoundException("Project file not found!");
                }

                lock (temporaryFileAccessLock)
                {
                    using (var stream = saveStorage.OpenRead(Path))
                    {
                        // The temporary folder is created on demand, since it may not exist yet.
                        tmpStorage.CreateDirectory(tmpProjectCopyFilePath.ParentDirectory);

                        using (var fileCopy = tmpStorage.OpenWrite(tmpProjectCopyFilePath))
                        {
                            stream.CopyTo(fileCopy);
                        }
                    }
                }
            }
            
            /// <summary>
            /// Writes the temporary copy over the project file and creates the parent folder first;
            /// a missing copy throws before the project file is opened.
            /// </summary>
            private void OverwriteProjectFileWithTemporaryCopy()
            {
                if (Storage == null || Path == null)
                {
                    throw new FileNotFoundException("Project file not specified!");
                }

                lock (temporaryFileAccessLock)
                {
                    if (!tmpStorage.Exists(tmpProjectCopyFilePath))
                    {
                        throw new FileNotFoundException("Temporary project file does not exist!");
                    }

                    saveStorage.CreateDirectory(Path.ParentDirectory);

                    using (var stream = saveStorage.OpenWrite(Path))
                    {
                        using (var fileCopy = tmpStorage.OpenRead(tmpProjectCopyFilePath))
                        {
                            fileCopy.CopyTo(stream);
                        }
                    }
                }
            }

            /// <summary>
            /// Deletes the temporary copy and clears the path, while Storage keeps its value.
            /// </summary>
            internal void ReleaseResources()
            {
                DeleteTemporaryProjectCopy();
                projectFilePath = null;
            }
            
            /// <summary>
            /// Hands the callback a reader on the temporary copy and disposes reader and stream
            /// when it returns; the temporary-file lock is held throughout, so no save replaces the
            /// copy mid-read.
            /// </summary>
            internal void OpenTemporaryFileForReading(Action<IZipReader> read)
            {
                if (read == null)
                {
                    throw new ArgumentNullException(nameof(read));
                }

                lock (temporaryFileAccessLock)
                {
                    if (!tmpStorage.Exists(tmpProjectCopyFilePath))
                    {
                        // we need to save to temp first; saves automatically
                        throw new InvalidOperationException(
                            "Temporary project file does not exist! You must call Save or SaveToTemporaryFile at least once to read it.");
                    }

                    using (var stream = tmpStorage.OpenRead(tmpProjectCopyFilePath))
                    using (var zipReader = zipFactory.ReadFrom(stream))
                    {
                        read(zipReader);
                    }
                }
            }

            /// <summary>
            /// Retrieves the platform storage that the project file is a part of.
            /// 
            /// This property returns an <see langword="IPlatformStorage" /> object.
            /// </summary>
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

                        // A change of storage clears the path, as the path is only meaningful
                        // within its storage; setting the same instance keeps it.
                        if (saveStorage != value)
                        {
                            saveStorage = value;
                            projectFilePath = null;
                        }
                    }
                }
            }

            /// <summary>
            /// Allows access to the file path that the project should be saved to.
            /// 
            /// This property returns an <see langword="IStoragePath" /> object.
            /// </summary>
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
                    // These checks run before the lock and read Storage, which takes the lock
                    // itself; null clears the path without any check.
                    if (value != null)
                    {
                        if (Storage == null)
                        {
                            throw new InvalidOperationException("Please specify the storage that this path is for first!");
                        }

                        if (value.IsDirectory)
                        {
                            throw new ArgumentException("Path is not a file!");
                        }
                    }
                    
                    lock (parent.syncLock)
                    {
                        parent.ThrowIfDisposed();

                        projectFilePath = value;
                    }
                }
            }

            /// <summary>
            /// Reports ComponentsHelper.CanSave under the lock.
            /// </summary>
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

            /// <summary>
            /// Needs Storage and Path to name an existing file. Copies it into the temporary copy,
            /// caches its entry list, loads every added component and calls OnComponentsLoaded; a
            /// component that can save but still holds unsaved data-file changes triggers a
            /// temporary save straight away.
            /// </summary>
            public void Load()
            {
                lock (parent.syncLock)
                {
                    parent.ThrowIfDisposed();
                    
                    OverwriteTemporaryCopyWithProjectFile(); // implements error checks
                    
                    bool temporarySaveRequired;

                    // The entry list is read from the project file itself, which at this point has
                    // the same contents as the fresh copy.
                    using (var stream = saveStorage.OpenRead(Path))
                    using (var zipReader = zipFactory.ReadFrom(stream))
                    {
                        parent.archive.LoadFileList(zipReader);
                    }
                    
                    parent.components.Load(out temporarySaveRequired);
                    parent.OnComponentsLoaded();

                    if (temporarySaveRequired)
                    {
                        SaveToTemporaryFile();
                    }
                }
            }

            /// <summary>
            /// Builds the new archive in a second temporary file, since the current copy is being
            /// read during the write, then refreshes the cached entry list and copies the new file
            /// over the copy. The project file is not touched, and change flags are left as they
            /// are.
            /// </summary>
            public void SaveToTemporaryFile()
            {
                lock (parent.syncLock)
                {
                    parent.ThrowIfDisposed();
                    
                    var tempFilePath = CreateTemporaryProjectFilePath();

                    try
                    {
                        lock (temporaryFileAccessLock)
                        {
                            tmpStorage.CreateDirectory(tempFilePath.ParentDirectory);
                            
                            ProjectComponentBase[] saved;

                            // When a copy exists its untouched entries are carried over; otherwise
                            // the new archive holds only what components write now.
                            if (tmpStorage.Exists(tmpProjectCopyFilePath))
                            {
                                // overwrite resources and delete from the copy as they get overwritten
                                using (var tmpZipReader = parent.file.zipFactory.ReadFrom(tmpStorage.OpenRead(tmpProjectCopyFilePath)))
                                using (var zipWriter = parent.file.zipFactory.WriteTo(tmpStorage.OpenWrite(tempFilePath)))
                                {
                                    saved = parent.components.SaveTo(tmpZipReader, zipWriter);
                                }
                            }
                            else
                            {
                                using (var zipWriter = parent.file.zipFactory.WriteTo(tmpStorage.OpenWrite(tempFilePath)))
                                {
                                    saved = parent.components.SaveTo(null, zipWriter);
                                }
                            }

                            // The entry list is refreshed from the newly written archive before it
                            // replaces the copy, so FileExists matches the new contents.
                            using (var stream = tmpStorage.OpenRead(tempFilePath))
                            using (var zipReader = parent.file.zipFactory.ReadFrom(stream))
                            {
                                parent.archive.LoadFileList(zipReader);
                            }
                            
                            using (var stream = tmpStorage.OpenRead(tempFilePath))
                            {
                                tmpStorage.CreateDirectory(parent.file.tmpProjectCopyFilePath.ParentDirectory);

                                using (var tmpCopy = tmpStorage.OpenWrite(parent.file.tmpProjectCopyFilePath))
                                {
                                    stream.CopyTo(tmpCopy);
                                }
                            }

                            // If any earlier step throws, this is skipped and no component is told
                            // it was saved.
                            parent.components.AfterProjectSaved(saved);
                        }
                    }
                    finally
                    {
                        // The scratch file is removed whether or not the save succeeded; the copy
                        // at tmpProjectCopyFilePath is kept.
                        if (tmpStorage.Exists(tempFilePath))
                        {
                            tmpStorage.Delete(tempFilePath, false);
                        }
                    }
                }
            }

            /// <summary>
            /// Checks that a path is set and that every required component can save before anything
            /// is written. It then saves to the temporary copy, writes that copy over the project
            /// file and clears the change flags.
            /// </summary>
            public void Save()
            {
                lock (parent.syncLock)
                {
                    parent.ThrowIfDisposed();

                    if (Path == null)
                    {
                        throw new InvalidOperationException("Project file path unspecified!");
                    }

                    if (!parent.components.CanSave)
                    {
                        throw new InvalidOperationException("At least one component can not (currently) be saved! (nothing was saved)");
                    }

                    SaveToTemporaryFile();
                    OverwriteProjectFileWithTemporaryCopy();
                    parent.Components.MarkAllAsUnchanged();
                }
            }
        }

        private readonly ProjectArchive.FileHelper file;
        private readonly ProjectArchive.ArchiveHelper archive;
        private readonly ProjectArchive.ComponentsHelper components;
        private bool isDisposed;
        /// <summary>
        /// Shared by all three helpers; the lock is reentrant, so members that call each other
        /// while holding it do not deadlock.
        /// </summary>
        private readonly object syncLock = new object();

        /// <summary>
        /// Each helper keeps a reference back to this object and reaches the other helpers through
        /// it.
        /// </summary>
        public ProjectArchive(IZipFactory factory, IPlatformStorage temporaryStorage, IStoragePath tmpStorageDirectoryPath)
        {
            file = new FileHelper(this, factory, temporaryStorage, tmpStorageDirectoryPath);
            archive = new ArchiveHelper(this);
            components = new ComponentsHelper(this);
        }

        public bool IsDisposed
        {
            get
            {
                lock (syncLock)
                {
                    return isDisposed;
                }
            }
        }

        /// <summary>
        /// Repeated calls do nothing. Components are released before the temporary copy is deleted,
        /// and the flag is set only after both steps succeed.
        /// </summary>
        public void Dispose()
        {
            lock (syncLock)
            {
                if (!isDisposed)
                {
                    components.ReleaseComponents();
                    file.ReleaseResources();

                    isDisposed = true;
                }
            }
        }

        /// <summary>
        /// Throws ObjectDisposedException with a null object name.
        /// </summary>
        protected void ThrowIfDisposed()
        {
            lock (syncLock)
            {
                if (isDisposed)
                {
                    throw new ObjectDisposedException(null);
                }
            }
        }

        /// <summary>
        /// Hook that File.Load calls after every added component has loaded and before any
        /// automatic temporary save.
        /// </summary>
        protected virtual void OnComponentsLoaded()
        {
        }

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

        /// <summary>
        /// Stored in UTC; a value of Unspecified kind throws and a Local value is converted, e.g. a
        /// local time at UTC+2 is stored two hours earlier.
        /// </summary>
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
                {
                    throw new ArgumentException("DateTimeKind.Unspecified is not supported!");
                }

                lock (syncLock)
                {
                    ThrowIfDisposed();

                    Components.CreationDate = value.ToUniversalTime();
                }
            }
        }

        /// <summary>
        /// Converts to UTC first, so the output always ends in "Z" whatever the input kind;
        /// Unspecified is rejected because its offset is unknown.
        /// </summary>
        public static string ToUtcDateTimeSecondsString(DateTime dateTime)
        {
            if (dateTime.Kind == DateTimeKind.Unspecified)
            {
                throw new ArgumentException($"Unspecified {nameof(DateTimeKind)} is not supported!");
            }

            return dateTime.ToUniversalTime().ToString(
                IsoDateTimeSecondsFormat,
                CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// A string without an offset is read as UTC and one with an offset is converted, so the
        /// result always has Kind Utc; extra whitespace is allowed, and any other mismatch with the
        /// format throws FormatException.
        /// </summary>
        public static DateTime ParseUtcDateTimeSecondsString(string dateTimeString)
        {
            return DateTime.ParseExact(
                dateTimeString,
                IsoDateTimeSecondsFormat,
                CultureInfo.InvariantCulture,
                DateTimeStyles.AllowLeadingWhite | DateTimeStyles.AllowTrailingWhite |
                DateTimeStyles.AllowInnerWhite | DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal);
        }
    }
}
