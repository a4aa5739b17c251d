/*
 * Defines the abstract base for a named project component, along with a per-component staging area
 * for the component's data files. The constructor validates the type and name. A thread-safe
 * changed flag tracks edits. File work becomes possible only after OnAddedToProject binds a
 * DataFilesCollection to the owning project. The collection maps component-relative paths to full
 * ZIP paths under the component's directory and queues at most one pending create or delete per
 * path, without writing to the archive. Reads and existence checks lay these pending changes over
 * the archive contents, with the pending change winning. The project later drains the queue
 * through GetAndRemovePendingChanges.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;

namespace Zennorio.Core
{
    /// <summary>
    /// Subclasses pass the component type and instance name to the constructor, and together these
    /// select the component's directory inside the archive once the DataFilesCollection is built.
    /// </summary>
    public abstract class ProjectComponentBase
    {
        private const int FALSE = 0;
        private const int TRUE = 1;
        /// <summary>
        /// Stays null until OnAddedToProject assigns it, and it is assigned at most once.
        /// </summary>
        private DataFilesCollection dataFiles;
        /// <summary>
        /// Holds FALSE or TRUE as an int because Interlocked has no bool overloads, and only the
        /// HasChanged setter writes it.
        /// </summary>
        private int hasChanged;

        /// <summary>
        /// In these subclass hooks, OnLoading receives the format version found alongside the
        /// component's JSON, and OnSaving hands back the version and JSON it produces through out
        /// parameters.
        /// </summary>
        protected internal abstract void OnReset();
        protected internal abstract void OnLoading(int componentFormatVersionFound, JObject json);
        protected internal abstract void OnSaving(out int componentFormatVersion, out JObject json);
        protected internal abstract void OnSaved();

        protected ProjectComponentBase(string componentType, string componentName)
        {

            // An invalid type or name fails construction with ArgumentException, so no component
            // object exists with an ID that could not form a directory path.
            if (!ProjectArchive.ComponentsHelper.IsValidComponentID(componentType))
                throw new ArgumentException("Invalid component type: \"" + componentType + "\"!");

            if (!ProjectArchive.ComponentsHelper.IsValidComponentID(componentName))
                throw new ArgumentException("Invalid component name: \"" + componentName + "\"!");

            ComponentType = componentType;
            ComponentName = componentName;
        }

        public string ComponentType { get; }
        public string ComponentName { get; }

        /// <summary>
        /// Throws until OnAddedToProject has run, so a subclass cannot stage file changes before
        /// its directory in the archive is known.
        /// </summary>
        protected internal DataFilesCollection DataFiles => (dataFiles ?? throw new InvalidOperationException("Property only accessible, after the component was added to a project!"));

        public bool HasChanged
        {
            // The comparand int.MinValue never matches the stored 0 or 1, so nothing is swapped
            // and the call works as an atomic read: a stored 1 returns TRUE and gives true, while
            // a stored 0 gives false.
            get { return Interlocked.CompareExchange(ref hasChanged, TRUE, int.MinValue) == TRUE; }
            internal set { Interlocked.Exchange(ref hasChanged, value ? TRUE : FALSE); }
        }

        protected void MarkAsChanged() => HasChanged = true;

        public abstract bool CanSave { get; }

        /// <summary>
        /// Defaults to true, and a subclass overrides this to report that it is optional.
        /// </summary>
        protected internal virtual bool IsRequiredComponent => true;

        internal void OnAddedToProject(ProjectArchive project)
        {
            // Any second call throws, even for the same project, so a component stays bound to its
            // first collection.
            if (dataFiles != null)
                throw new InvalidOperationException("The component is already part of a different project");

            dataFiles = new DataFilesCollection(this, project);
        }

        #region Custom types

        /// <summary>
        /// Holds a snapshot, taken by GetFileInfo, of whether the file exists in the archive and
        /// whether a change is queued for it; later edits to the queue are not reflected in it.
        /// </summary>
        private struct DataFileInfo
        {
            private bool pendingCreate;

            internal DataFileInfo(string relativeZipPath, string fullZipPath, bool isArchiveFile, bool hasPendingChange, bool pendingCreate)
            {
                RelativeZipPath = relativeZipPath;
                FullZipPath = fullZipPath;
                IsPresentInArchive = isArchiveFile;
                HasPendingChange = hasPendingChange;
                this.pendingCreate = pendingCreate;
            }

            public string RelativeZipPath { get; }
            public string FullZipPath { get; }
            public bool IsPresentInArchive { get; }

            public bool HasPendingChange { get; }
            /// <summary>
            /// Throws when no change is pending, and PendingDelete inherits that behavior, so
            /// callers test HasPendingChange first, as FileExists does with a short-circuit
            /// &amp;&amp;.
            /// </summary>
            public bool PendingCreate
            {
                get
                {
                    if (!HasPendingChange)
                        throw new InvalidOperationException("File has no changes pending!");

                    return pendingCreate;
                }
            }
            public bool PendingDelete => !PendingCreate;
        }

        /// <summary>
        /// This class acts as a mediator between the component and the project archive.
        /// File operations are always done via .File(), .Directory(), or directly through the methods of the DataFilesCollection
        /// 
        /// File paths are local relative to the current component, using '/' as the directory separator character.
        /// For example "Sub/Directory/FileName.txt" refers to the zip path "Samples/SampleName/Sub/Directory/FileName.txt"
        ///     (with samples the specified component, and SampleName its instance name).
        /// 
        /// Working with data files in a component's directory allows to apply changes and revert them,
        /// without changing the underlying archive.
        /// This allows to discard files and changes efficiently regardless of the
        /// compression algorithm and its efficiency.
        /// Because of this, files added to the component are never actually written to disk, but kept in memory.
        /// This implies that even adding a large video results in significant memory consumption at runtime.
        /// (the same is true for reading the files already present in a stored archive)
        /// </summary>
        public class DataFilesCollection
        {
            private readonly ProjectComponentBase parent;
            private readonly ProjectArchive project;

            /// <summary>
            /// Ends in '/', because ToFullZipPath passes it to ZipPath.Combine, which accepts only
            /// directory paths; its length is also the prefix that ToRelativeZipPath strips.
            /// </summary>
            private readonly string fullComponentDirectoryPath;
            private readonly string fullComponentJsonFilePath;
            private readonly string relativeComponentJsonFilePath;

            /// <summary>
            /// Several methods take this lock and then call GetFileInfo or RemovePendingChange,
            /// which lock it again; a C# lock is re-entrant on the same thread, so this nesting
            /// does not deadlock.
            /// </summary>
            private readonly object fileChangesLock = new object();
            /// <summary>
            /// Holds at most one pending change per relative path, with keys compared by
            /// ZipPathComparer, and every read or write of it happens under fileChangesLock.
            /// </summary>
            private readonly Dictionary<string, ProjectFileChange.IFileChange> changesByRelativePath;

            internal DataFilesCollection(ProjectComponentBase parent, ProjectArchive project)
            {
                this.parent = parent ?? throw new ArgumentNullException("parent");
                this.project = project ?? throw new ArgumentNullException("project");

                fullComponentDirectoryPath = ProjectArchive.ArchiveHelper.GetComponentDirectoryPath(this.parent.ComponentType, this.parent.ComponentName);
                fullComponentJsonFilePath = ProjectArchive.ArchiveHelper.GetComponentJsonFilePath(this.parent.ComponentType, this.parent.ComponentName);
                // Derived through ToRelativeZipPath, so construction throws if the JSON file path
                // does not lie under the component directory.
                relativeComponentJsonFilePath = ToRelativeZipPath(fullComponentJsonFilePath);

                changesByRelativePath = new Dictionary<string, ProjectFileChange.IFileChange>(ProjectArchive.ArchiveHelper.ZipPathComparer);
            }

            private string ToRelativeZipPath(string fullZipPath)
            {
                if (!ZipPath.IsFilePath(fullZipPath))
                    throw new ArgumentException("The specified path is not a valid ZIP file path! (" + fullZipPath + ")");

                // For example, with the directory "Plots/P1/" and the full path
                // "Plots/P1/img/a.png", the first 9 characters match and "img/a.png" is returned.
                if (!ProjectArchive.ArchiveHelper.ZipPathComparer.Equals(fullComponentDirectoryPath, fullZipPath.Substring(0, fullComponentDirectoryPath.Length)))
                    throw new InvalidOperationException("The full ZIP path specified is not a data file of this component! (component dir: \"" + fullComponentDirectoryPath + "\"; file path: \"" + fullZipPath + "\")");

                return fullZipPath.Substring(fullComponentDirectoryPath.Length);
            }

            private string ToFullZipPath(string relativeZipPath)
            {
                if (!ZipPath.IsFilePath(relativeZipPath))
                    throw new ArgumentException("The specified path is not a valid ZIP file path! (" + relativeZipPath + ")");

                // Combine validates both parts and then concatenates them: "Plots/P1/" plus
                // "img/a.png" gives "Plots/P1/img/a.png".
                return ZipPath.Combine(fullComponentDirectoryPath, relativeZipPath);
            }

            /// <summary>
            /// Convert a lot of full zip path strings to relative ones
            /// </summary>
            /// <param name="includeArchive">Weather to add paths already present in the archive to the result</param>
            /// <param name="includePending">Weather to consider pending changes</param>
            private HashSet<string> GetRelativePathsSet(bool includeArchive, bool includePending)
            {
                // ZipPathComparer makes an archive entry and a pending entry for the same path
                // collapse into one member.
                HashSet<string> set = new HashSet<string>(ProjectArchive.ArchiveHelper.ZipPathComparer);

                if (includeArchive)
                {
                    foreach (var fullZipPath in project.Archive.GetComponentDataFilePaths(parent.ComponentType, parent.ComponentName))
                        set.Add(ToRelativeZipPath(fullZipPath));
                }

                // Pending changes are applied over the archive list. With archive {a, b}, a
                // pending create of c and a pending delete of b, the result is {a, c}. Without the
                // archive, the delete has nothing to remove and the result is {c}.
                if (includePending)
                {
                    lock (fileChangesLock)
                    {
                        foreach (var kvp in changesByRelativePath)
                        {
                            var relativePath = kvp.Key;

                            if (kvp.Value.Create)
                                set.Add(relativePath);
                            else
                                set.Remove(relativePath);
                        }
                    }
                }

                return set;
            }

            /// <summary>
            /// The component's JSON file is rejected here, so every caller that goes through this
            /// method refuses it. The archive is queried outside the lock, so callers that need a
            /// consistent view hold fileChangesLock themselves.
            /// </summary>
            private DataFileInfo GetFileInfo(string relativeZipFilePath)
            {
                if (ProjectArchive.ArchiveHelper.ZipPathComparer.Equals(relativeZipFilePath, relativeComponentJsonFilePath))
                    throw new ArgumentException("The component's JSON serialization file can not be directly accessed!");

                string fullZipPath = ToFullZipPath(relativeZipFilePath);
                bool isArchiveFile = project.Archive.FileExists(fullZipPath);

                bool hasPendingChange, pendingCreate;
                lock (fileChangesLock)
                {
                    if (changesByRelativePath.TryGetValue(relativeZipFilePath, out ProjectFileChange.IFileChange change))
                    {
                        hasPendingChange = true;
                        pendingCreate = change.Create;
                    }
                    else
                    {
                        hasPendingChange = false;
                        pendingCreate = false;
                    }
                }

                return new DataFileInfo(relativeZipFilePath, fullZipPath, isArchiveFile, hasPendingChange, pendingCreate);
            }

            /// <summary>
            /// With overwrite false, even a queued delete blocks the write. With overwrite true,
            /// this method never throws.
            /// </summary>
            private static void ThrowIfNotWritable(DataFileInfo info, bool overwrite)
            {
                if (!overwrite)
                {
                    if (info.IsPresentInArchive || info.HasPendingChange)
                        throw new IOException("Existing file or pending change found. Unable to overwrite without explicit permission. (" + info.RelativeZipPath + ")");
                }
            }

            internal bool HasPendingChanges
            {
                get
                {
                    lock (fileChangesLock)
                        return changesByRelativePath.Count != 0;
                }
            }

            /// <summary>
            /// This method is not meant to be used by components in general.
            /// Only the project archive should use it. Because of this, there are no sanity checks performed
            /// when the component is added to a project.
            /// If a component no longer belongs to a project, it is in an invalid state and should not be used anymore.
            /// </summary>
            internal ProjectFileChange.IFileChange[] GetAndRemovePendingChanges()
            {
                // Returns null rather than an empty array when nothing is queued. The removed
                // changes are not disposed here, so they pass to the caller along with
                // responsibility for them.
                lock (fileChangesLock)
                {
                    if (changesByRelativePath.Count == 0)
                        return null;

                    var changes = changesByRelativePath.Values.ToArray();
                    changesByRelativePath.Clear();

                    return changes;
                }
            }

            public string[] GetRelativePaths(bool includeArchive, bool includePending)
            {
                lock (fileChangesLock)
                    return GetRelativePathsSet(includeArchive, includePending).ToArray();
            }

            public bool FileExists(string relativeZipFilePath, bool includeArchive, bool includePending)
            {
                // An invalid path raises FormatException here, whereas GetFileInfo would raise
                // ArgumentException, and the component's JSON file reports false instead of
                // throwing.
                if (!ZipPath.IsFilePath(relativeZipFilePath))
                    throw new FormatException("Invalid ZIP file path: \"" + relativeZipFilePath + "\"!");

                if (ProjectArchive.ArchiveHelper.ZipPathComparer.Equals(relativeZipFilePath, relativeComponentJsonFilePath))
                    return false;

                if (!includeArchive && !includePending)
                    return false;

                DataFileInfo info = GetFileInfo(relativeZipFilePath);

                // A pending change overrides the archive only when both sources are included. For
                // example, an archived file with a queued delete gives true for archive only,
                // false for pending only, and false for both.
                if (includeArchive && !includePending)
                    return info.IsPresentInArchive;
                else if (!includeArchive && includePending)
                    return info.HasPendingChange && info.PendingCreate;
                else
                    return info.HasPendingChange ? info.PendingCreate : info.IsPresentInArchive;
            }

            public bool HasPendingChange(string relativeZipFilePath, out bool create)
            {
                // The JSON file answers "no change" here instead of throwing as GetFileInfo would.
                if (ProjectArchive.ArchiveHelper.ZipPathComparer.Equals(relativeZipFilePath, relativeComponentJsonFilePath))
                {
                    create = false;
                    return false;
                }

                var info = GetFileInfo(relativeZipFilePath);

                if (info.HasPendingChange)
                {
                    create = info.PendingCreate;
                    return true;
                }
                else
                {
                    create = false;
                    return false;
                }
            }

            public bool RemovePendingChange(string relativeZipFilePath)
            {
                // Removing a change disposes it when it is IDisposable, releasing whatever it
                // holds. The method returns false when nothing was queued and leaves the archive
                // as it is.
                if (ProjectArchive.ArchiveHelper.ZipPathComparer.Equals(relativeZipFilePath, relativeComponentJsonFilePath))
                    throw new ArgumentException("The component's JSON serialization file can not be directly accessed!");

                lock (fileChangesLock)
                {
                    if (changesByRelativePath.TryGetValue(relativeZipFilePath, out ProjectFileChange.IFileChange change))
                    {
                        changesByRelativePath.Remove(relativeZipFilePath);
                        if (change is IDisposable d)
                            d.Dispose();
                        return true;
                    }
                    else
                    {
                        return false;
                    }
                }
            }

            /// <summary>
            /// This method takes a delegate, instead of simply returning a stream,
            /// so that the function can dispose of the stream in a timely manner.
            /// </summary>
            public void ReadFile(string relativeZipFilePath, Action<Stream> read)
            {
                if (read == null)
                    throw new ArgumentNullException("read");

                // The lock is held across the whole callback, so the queued change cannot be
                // replaced or disposed mid-read; other threads using this collection wait until
                // read returns, while the same thread may call back in.
                lock (fileChangesLock)
                {
                    DataFileInfo info = GetFileInfo(relativeZipFilePath);

                    if (info.HasPendingChange)
                    {
                        if (info.PendingDelete)
                            throw new FileNotFoundException("File not found! (pending delete operation)", relativeZipFilePath);
                        else
                        {
                            ProjectFileChange.IFileChange change = changesByRelativePath[relativeZipFilePath];

                            // The pending content is materialized into a fresh MemoryStream and
                            // rewound to position 0, and that stream is disposed when read
                            // returns, so the callback must not keep a reference to it.
                            using (MemoryStream stream = new MemoryStream())
                            {
                                change.WriteTo(stream);

                                stream.Position = 0;

                                read(stream);
                            }
                        }
                    }
                    else
                    {
                        if (!info.IsPresentInArchive)
                            throw new FileNotFoundException("File not found! (not in the archive, and no pending operations)", relativeZipFilePath);

                        // Archive-backed files are handed straight to the archive's extraction,
                        // which passes its own stream to the same callback.
                        project.Archive.ExtractFile(info.FullZipPath, read);
                    }
                }
            }

            public JToken ParseJsonFile(string relativeZipFilePath)
            {
                JToken token = null;

                ReadFile(relativeZipFilePath, stream =>
                {
                    using (var jsonReader = new JsonTextReader(new StreamReader(stream)))
                    {
                        // With date parsing turned off, date-like strings stay string values
                        // instead of being converted to DateTime.
                        jsonReader.DateParseHandling = DateParseHandling.None;
                        token = JToken.Load(jsonReader);
                    }
                });

                return token;
            }

            public void PrepareDeleteFile(string relativeZipFilePath)
            {
                // The path is validated before the lock is taken, and the component's JSON file is
                // rejected through RemovePendingChange.
                string fullZipFilePath = ToFullZipPath(relativeZipFilePath);

                lock (fileChangesLock)
                {
                    // Any queued change is dropped first, and a delete is queued only when the
                    // archive holds the file. For example, a file that exists only as a pending
                    // create ends with no entry at all, while an archived file with a queued
                    // overwrite ends with a queued delete.
                    RemovePendingChange(relativeZipFilePath);

                    if (project.Archive.FileExists(fullZipFilePath))
                    {
                        var deleteFile = new ProjectFileChange.DeleteFile(fullZipFilePath);
                        changesByRelativePath.Add(relativeZipFilePath, deleteFile);
                    }
                }
            }

            public void PrepareAddFile(MemoryStream sourceStream, string destinationRelativeZipPath, bool overwrite = true)
            {
                lock (fileChangesLock)
                {
                    DataFileInfo info = GetFileInfo(destinationRelativeZipPath);

                    ThrowIfNotWritable(info, overwrite);

                    // The existing change has to be removed first because Dictionary.Add throws on
                    // a duplicate key, and removing it also disposes it.
                    if (info.HasPendingChange)
                        RemovePendingChange(info.RelativeZipPath);

                    var memoryFile = new ProjectFileChange.WriteMemoryFile(info.FullZipPath, sourceStream, overwrite);
                    changesByRelativePath.Add(info.RelativeZipPath, memoryFile);
                }
            }

            public void PrepareAddFile(IPlatformStorage platformStorage, IStoragePath sourceFilePath, string destinationRelativeZipPath = null, bool overwrite = true)
            {
                // Without a destination, the source's name places the file at the component root:
                // a source named "photo.jpg" becomes "photo.jpg".
                if (destinationRelativeZipPath == null)
                    destinationRelativeZipPath = sourceFilePath?.Name; // Copy file to the root of this component

                lock (fileChangesLock)
                {
                    DataFileInfo info = GetFileInfo(destinationRelativeZipPath);

                    ThrowIfNotWritable(info, overwrite);

                    if (info.HasPendingChange)
                        RemovePendingChange(info.RelativeZipPath);

                    var copyFile = new ProjectFileChange.CopyFile(platformStorage, sourceFilePath, info.FullZipPath, overwrite);
                    changesByRelativePath.Add(info.RelativeZipPath, copyFile);
                }
            }

            public void PrepareAddDirectoryFiles(IPlatformStorage platformStorage, IStoragePath sourceDirectoryPath, bool topDirectoryOnly, string destinationRelativeZipDirPath = null, bool overwrite = true)
            {
                lock (fileChangesLock)
                {
                    string destinationFullZipDirPath;
                    // A null destination means the component root. Otherwise the destination must
                    // end in '/': "img/" becomes "Plots/P1/img/".
                    if (destinationRelativeZipDirPath == null)
                        destinationFullZipDirPath = fullComponentDirectoryPath; // Copy contents of the directory to the root of this component
                    else
                    {
                        if (!ZipPath.IsDirectoryPath(destinationRelativeZipDirPath))
                            throw new ArgumentException("Invalid ZIP directory path! (" + destinationRelativeZipDirPath + ")");

                        destinationFullZipDirPath = ZipPath.Combine(fullComponentDirectoryPath, destinationRelativeZipDirPath);
                    }

                    var changes = ProjectFileChange.CopyFile.FromDirectory(platformStorage, sourceDirectoryPath, topDirectoryOnly, destinationFullZipDirPath, overwrite);
                    // Each created change's full path is mapped back to a relative path so its
                    // current state can be checked before anything is queued.
                    var changedInfos = changes.Select(c => GetFileInfo(ToRelativeZipPath(c.FullZipFilePath))).ToArray();

                    try
                    {
                        // Every target is checked before the dictionary is modified. If any one
                        // fails, every created change is disposed and the exception is rethrown,
                        // leaving the pending state as it was.
                        for (int i = 0; i < changedInfos.Length; i++)
                            ThrowIfNotWritable(changedInfos[i], overwrite);
                    }
                    catch
                    {
                        // No changes yet
                        foreach (var file in changes)
                            file.Dispose();
                        throw;
                    }

                    // The changes and their infos share indexes, so each file's old change is
                    // dropped (a no-op when none exists) and its new change is queued under the
                    // same key.
                    for (int i = 0; i < changes.Length; i++)
                    {
                        RemovePendingChange(changedInfos[i].RelativeZipPath);
                        changesByRelativePath.Add(changedInfos[i].RelativeZipPath, changes[i]);
                    }
                }
            }

            public void PrepareAddJsonFile(JToken json, string destinationRelativeZipPath, bool overwrite = true)
            {
                lock (fileChangesLock)
                {
                    // Follows the same steps as the other add methods: check writability, drop and
                    // dispose any queued change, then queue the JSON under the caller's path
                    // string.
                    DataFileInfo info = GetFileInfo(destinationRelativeZipPath);

                    ThrowIfNotWritable(info, overwrite);

                    if (info.HasPendingChange)
                        RemovePendingChange(info.RelativeZipPath);

                    var writeJson = new ProjectFileChange.WriteJsonFile(ToFullZipPath(destinationRelativeZipPath), json, overwrite);
                    changesByRelativePath.Add(destinationRelativeZipPath, writeJson);
                }
            }
        }
        #endregion
    }
}
