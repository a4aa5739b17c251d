/*
 * Provides the base for project components identified by a type and a name, with a thread-safe
 * changed flag and, once the component is added to a ProjectArchive, a DataFilesCollection that
 * stages changes to the component's data files inside the ZIP archive. Staged changes are kept in
 * one dictionary keyed by path relative to the component's directory, and every access to it goes
 * through one lock. Listing, existence checks and reads merge that dictionary with what the
 * archive already holds, with a pending change taking precedence over the archive. The archive
 * later takes all staged changes through GetAndRemovePendingChanges, which empties the dictionary.
 * OnAddedToProject must run once before DataFiles can be used.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading;

namespace Zennorio.Core
{
    public abstract partial class ProjectComponentBase
    {
        // Mostly just used as a convention for constant values
        private const int FALSE = 0x0;
        private const int TRUE = 0x1;

        // Initialized when a component is added or loaded into a ProjectArchive instance
        // Note: Mainly used to give the paths of the texture resource files. The ProjectArchive instance does not invidually track each component's resource files
        private DataFilesCollection dataFiles;

        // Alternative value which is used to check whether a change event has occurred for a component
        // Note: 0 if no change has occurred, otherwise, HasChanged is automatically set to "true"
        private int hasChanged;

        /// <summary>
        /// "Resets" the state of the component.
        /// (Sometimes, it does not make sense to keep the state of the component (like a game's state), while if the project was closed without saving.)
        /// Called by the <see cref="ProjectArchive"/> instance to which the component was added.
        /// </summary>
        protected internal abstract void OnReset();

        /// <summary>
        /// Called once after the component is saved to an archive file (after the serializer returns).
        /// Should clean up any temporary resources (as files will be deleted).
        /// Called by the <see cref="ProjectArchive"/> instance to which the component was added.
        /// </summary>
        protected internal abstract void OnSaved();

        /// <summary>
        /// Can this component be saved to an archive file? (<see cref="ProjectArchive"/>, or its subclasses).
        /// </summary>
        public abstract bool CanSave { get; }

        /// <summary>
        /// Both identifiers are validated before anything is assigned, type first, so an invalid
        /// type is reported even if the name is also invalid.
        /// </summary>
        protected ProjectComponentBase(string componentType, string componentName)
        {
            if (!ProjectArchive.ComponentsHelper.IsValidComponentID(componentType))
            {
                throw new ArgumentException("Invalid component type: \"" + componentType + "\"!");
            }
            else if (!ProjectArchive.ComponentsHelper.IsValidComponentID(componentName))
            {
                throw new ArgumentException("Invalid component name: \"" + componentName + "\"!");
            }

            ComponentType = componentType;
            ComponentName = componentName;
        }

        /// <summary>
        /// Throws InvalidOperationException until OnAddedToProject has created the collection.
        /// </summary>
        protected internal DataFilesCollection DataFiles
        {
            get
            {
                return this.dataFiles ?? throw new InvalidOperationException
                        ("Property only accessible, after the component was added to a project!");
            }
        }

        /// <summary>
        /// Reflects whether the component is a required component of a project.
        /// Required components should be handled specially, as the application might not function without it!
        /// </summary>
        protected internal virtual bool IsRequiredComponent
        {
            get
            {
                return true; // Default: Every project requires this kind of component
            }
        }

        /// <summary>
        /// Subclasses call this after changing their state; the flag is written atomically through
        /// the HasChanged setter.
        /// </summary>
        protected void MarkAsChanged()
        {
            HasChanged = true;
        }

        /// <summary>
        /// One-shot attachment: a second call throws whichever project is passed, including the
        /// same one.
        /// </summary>
        internal void OnAddedToProject(ProjectArchive project)
        {
            if (this.dataFiles != null)
            {
                throw new InvalidOperationException("The component is already part of a different project");
            }

            this.dataFiles = new DataFilesCollection(this, project);
        }

        /// <summary>
        /// Gets the string identifier of the component.
        /// May contain only letters (a - z), digits (0 - 9), and underscores.
        /// In addition, in each project, all components must have distinct identifier strings.
        /// </summary>
        public string ComponentType { get; }

        public string ComponentName { get; }

        /// <summary>
        /// Has the component been changed since the last time it was archived or added to a <see cref="ProjectArchive"/> instance.
        /// </summary>
        public bool HasChanged
        {
            get
            {
                // The comparand int.MinValue never equals the stored 0 or 1, so no exchange takes
                // place and the call serves only as an atomic read of the current value.
                return Interlocked.CompareExchange(ref this.hasChanged, TRUE, int.MinValue) == TRUE;
            }

            internal set
            {
                // Writes 1 or 0 atomically so a concurrent reader sees either the old or the new
                // value.
                Interlocked.Exchange(ref this.hasChanged, value ? TRUE : FALSE);
            }
        }

        /// <summary>
        /// Stores immutable information about a data file.
        /// (All data files are assumed to stored as ZIP archive entries, so, most of it should be called in ZIP format terms.)
        /// </summary>
        private struct DataFileInfo
        {
            /// <summary>
            /// Only meaningful when HasPendingChange is true; GetFileInfo stores false otherwise.
            /// </summary>
            private bool pendingCreate;

            /// <summary>
            /// Built by GetFileInfo as a snapshot; later changes to the archive or the pending
            /// dictionary do not update an existing instance.
            /// </summary>
            internal DataFileInfo(string relativeZipPath, string fullZipPath, bool isArchiveFile, bool hasPendingChange, bool pendingCreate)
            {
                this.RelativeZipPath = relativeZipPath;
                this.FullZipPath = fullZipPath;
                this.IsPresentInArchive = isArchiveFile;
                this.HasPendingChange = hasPendingChange;
                this.pendingCreate = pendingCreate;
            }

            /// <summary>
            /// Relative path of the data file inside the archive entry (of the current component).
            /// (Does not begin with a slash.)
            /// </summary>
            public string RelativeZipPath { get; }

            /// <summary>
            /// The component's directory path combined with RelativeZipPath, as returned by
            /// ToFullZipPath.
            /// </summary>
            public string FullZipPath { get; }

            /// <summary>
            /// Does the data file exist in the archive file.
            /// Note that in cases when <see cref="HasPendingChange"/> is true, then this value might be meaningless,
            /// if e.g. the file is being overwritten, and didn't exist before the change.
            /// </summary>
            public bool IsPresentInArchive { get; }

            public bool HasPendingChange { get; }

            /// <summary>
            /// Throws unless HasPendingChange is true, so callers must test HasPendingChange first,
            /// as FileExists does by putting it before the &amp;&amp; operator.
            /// </summary>
            public bool PendingCreate
            {
                get
                {
                    if (!this.HasPendingChange)
                    {
                        throw new InvalidOperationException("File has no changes pending!");
                    }

                    return this.pendingCreate;
                }
            }

            /// <summary>
            /// Defined as the negation of PendingCreate, so it throws in the same case when no
            /// change is pending.
            /// </summary>
            public bool PendingDelete
            {
                get
                {
                    return !this.PendingCreate;
                }
            }
        }

        public partial class DataFilesCollection
        {
            // Synchronizes the fileChanges dictionary
            private readonly object fileChangesLock;

            private readonly ProjectComponentBase parent;

            private readonly ProjectArchive project;

            /// <summary>
            /// Every data file's full path starts with this prefix; ToRelativeZipPath strips it and
            /// ToFullZipPath puts it back.
            /// </summary>
            private readonly string fullComponentDirectoryPath;
            private readonly string fullComponentJsonFilePath;
            /// <summary>
            /// Relative path of the component's own JSON file, which the data-file methods refuse
            /// or report as absent.
            /// </summary>
            private readonly string relativeComponentJsonFilePath;

            /// <summary>
            /// The lock object is created before the argument checks.
            /// </summary>
            internal DataFilesCollection(ProjectComponentBase parent, ProjectArchive project)
            {
                this.fileChangesLock = new object();
                
                if (parent == null)
                {
                    throw new ArgumentNullException(nameof(parent));
                }
                else if (project == null)
                {
                    throw new ArgumentNullException(nameof(project));
                }

                this.parent = parent;
                this.project = project;

                this.fullComponentDirectoryPath = ProjectArchive.ArchiveHelper.GetComponentDirectoryPath(this.parent.ComponentType, this.parent.ComponentName);
                this.fullComponentJsonFilePath = ProjectArchive.ArchiveHelper.GetComponentJsonFilePath(this.parent.ComponentType, this.parent.ComponentName);
                this.relativeComponentJsonFilePath = ToRelativeZipPath(this.fullComponentJsonFilePath);

                // The dictionary uses the archive's ZIP path comparer so that keys match the way
                // the archive itself compares paths.
                this.changesByRelativePath = new Dictionary<string, ProjectFileChange.IFileChange>(ProjectArchive.ArchiveHelper.ZipPathComparer);
            }

            /// <summary>
            /// Strips the component directory prefix; e.g. with a directory of "comp/",
            /// "comp/tex/a.png" becomes "tex/a.png". Paths outside the directory throw
            /// InvalidOperationException.
            /// </summary>
            private string ToRelativeZipPath(string fullZipPath)
            {
                if (!ZipPath.IsFilePath(fullZipPath))
                {
                    throw new ArgumentException("The specified path is not a valid ZIP file path! (" + fullZipPath + ")");
                }

                string prefix = this.fullComponentDirectoryPath;

                if (!ProjectArchive.ArchiveHelper.ZipPathComparer.Equals(prefix, fullZipPath.Substring(0, prefix.Length)))
                {
                    throw new InvalidOperationException("The full ZIP path specified is not a data file of this component! (component dir: \"" + prefix + "\"; file path: \"" + fullZipPath + "\")");
                }

                return fullZipPath.Substring(prefix.Length);
            }

            /// <summary>
            /// ZipPath.Combine only accepts a first argument ending in '/', so the component
            /// directory path must be a directory path for this to succeed.
            /// </summary>
            private string ToFullZipPath(string relativeZipPath)
            {
                if (!ZipPath.IsFilePath(relativeZipPath))
                {
                    throw new ArgumentException("The specified path is not a valid ZIP file path! (" + relativeZipPath + ")");
                }

                return ZipPath.Combine(this.fullComponentDirectoryPath, relativeZipPath);
            }

            /// <summary>
            /// Builds the set from the archive listing first, then applies each pending change on
            /// top: a create adds the path and a delete removes it. For example, archive {a, b}
            /// with a pending create of c and a pending delete of a gives {b, c}.
            /// </summary>
            private HashSet<string> GetRelativePathsSet(bool includeArchive, bool includePending)
            {
                var set = new HashSet<string>(ProjectArchive.ArchiveHelper.ZipPathComparer);

                if (includeArchive)
                {
                    var archiveComponentFiles = this.project.Archive.GetComponentDataFilePaths(this.parent.ComponentType, this.parent.ComponentName);

                    foreach (string fullZipPath in archiveComponentFiles)
                    {
                        set.Add(ToRelativeZipPath(fullZipPath));
                    }
                }

                if (includePending)
                {
                    KeyValuePair<string, ProjectFileChange.IFileChange>[] changeList;

                    lock (this.fileChangesLock)
                    {
                        // Only the copy is taken under the lock; the loop below works on the
                        // snapshot.
                        changeList = this.changesByRelativePath.ToArray();
                    }

                    for (int i = 0; i < changeList.Length; ++i)
                    {
                        string relativeZipPath = changeList[i].Key;
                        if (changeList[i].Value.Create)
                        {
                            // Create or overwrite file
                            set.Add(relativeZipPath);
                        }
                        else
                        {
                            // Delete file
                            set.Remove(relativeZipPath);
                        }
                    }
                }

                return set;
            }

            /// <summary>
            /// Rejects the component's JSON file, then combines an archive existence check, made
            /// outside the lock, with a lookup of the pending change made under it. An invalid
            /// relative path throws ArgumentException from ToFullZipPath.
            /// </summary>
            private DataFileInfo GetFileInfo(string relativeZipFilePath)
            {
                if (ProjectArchive.ArchiveHelper.ZipPathComparer.Equals(relativeZipFilePath, this.relativeComponentJsonFilePath))
                {
                    throw new ArgumentException("The component's JSON serialization file can not be directly accessed!");
                }

                string fullZipFilePath = ToFullZipPath(relativeZipFilePath);

                bool isArchiveFile = this.project.Archive.FileExists(fullZipFilePath);

                bool hasPendingChange, pendingCreate;

                lock (this.fileChangesLock)
                {
                    if (this.changesByRelativePath.TryGetValue(relativeZipFilePath, out var change))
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

                return new DataFileInfo(relativeZipFilePath, fullZipFilePath, isArchiveFile, hasPendingChange, pendingCreate);
            }

            /// <summary>
            /// With overwrite true nothing is checked. With overwrite false, an existing archive
            /// file or any pending change, even a pending delete, blocks the write.
            /// </summary>
            private static void ThrowIfNotWritable(DataFileInfo info, bool overwrite)
            {
                if (!overwrite)
                {
                    if (info.IsPresentInArchive || info.HasPendingChange)
                    {
                        throw new IOException("Existing file or pending change found. Unable to overwrite without explicit permission. (" + info.RelativeZipPath + ")");
                    }
                }
            }

            internal bool HasPendingChanges
            {
                get
                {
                    lock (this.fileChangesLock)
                    {
                        return this.changesByRelativePath.Count != 0;
                    }
                }
            }

            /// <summary>
            /// Returns null rather than an empty array when nothing is pending. Otherwise the
            /// dictionary is cleared, so the collection no longer holds or disposes the returned
            /// changes.
            /// </summary>
            internal ProjectFileChange.IFileChange[] GetAndRemovePendingChanges()
            {
                lock (this.fileChangesLock)
                {
                    if (this.changesByRelativePath.Count == 0)
                    {
                        return null;
                    }

                    var result = this.changesByRelativePath.Values.ToArray();

                    this.changesByRelativePath.Clear();

                    return result;
                }
            }

            /// <summary>
            /// Holding the lock across the whole build keeps other threads' Prepare calls from
            /// running between the archive listing and the snapshot of pending changes; the nested
            /// lock in GetRelativePathsSet is re-entered by the same thread.
            /// </summary>
            public string[] GetRelativePaths(bool includeArchive, bool includePending)
            {
                lock (this.fileChangesLock)
                {
                    return GetRelativePathsSet(includeArchive, includePending).ToArray();
                }
            }

            /// <summary>
            /// Invalid paths throw FormatException here rather than ArgumentException. With only
            /// includeArchive the archive decides; with only includePending a pending create is
            /// required; with both, a pending change overrides the archive. For example, an
            /// archived file with a pending delete gives false with both flags but true with
            /// includeArchive alone.
            /// </summary>
            public bool FileExists(string relativeZipFilePath, bool includeArchive, bool includePending)
            {
                if (!ZipPath.IsFilePath(relativeZipFilePath))
                {
                    throw new FormatException("Invalid ZIP file path: \"" + relativeZipFilePath + "\"!");
                }

                if (ProjectArchive.ArchiveHelper.ZipPathComparer.Equals(relativeZipFilePath, this.relativeComponentJsonFilePath))
                {
                    return false;
                }

                if (!includeArchive && !includePending)
                {
                    return false;
                }

                var info = GetFileInfo(relativeZipFilePath);
                
                if (includeArchive && !includePending)
                {
                    return info.IsPresentInArchive;
                }
                else if (!includeArchive && includePending)
                {
                    return info.HasPendingChange && info.PendingCreate;
                }

                if (info.HasPendingChange)
                {
                    return info.PendingCreate;
                }
                else
                {
                    return info.IsPresentInArchive;
                }
            }

            /// <summary>
            /// Reports the JSON file as having no change instead of throwing, but other invalid
            /// paths still throw from GetFileInfo.
            /// </summary>
            public bool HasPendingChange(string relativeZipFilePath, out bool create)
            {
                if (ProjectArchive.ArchiveHelper.ZipPathComparer.Equals(relativeZipFilePath, this.relativeComponentJsonFilePath))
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

            /// <summary>
            /// A removed change that implements IDisposable is disposed, which closes the stream
            /// held by a WriteMemoryFile or CopyFile; a DeleteFile has nothing to release.
            /// </summary>
            public bool RemovePendingChange(string relativeZipFilePath)
            {
                if (ProjectArchive.ArchiveHelper.ZipPathComparer.Equals(relativeZipFilePath, this.relativeComponentJsonFilePath))
                {
                    throw new ArgumentException("The component's JSON serialization file can not be directly accessed!");
                }

                lock (this.fileChangesLock)
                {
                    if (this.changesByRelativePath.TryGetValue(relativeZipFilePath, out var change))
                    {
                        this.changesByRelativePath.Remove(relativeZipFilePath);

                        if (change is IDisposable disposable)
                        {
                            disposable.Dispose();
                        }

                        return true;
                    }

                    return false;
                }
            }

            /// <summary>
            /// A pending change takes precedence over the archive content. The callback runs while
            /// the lock is held, so other threads' calls into this collection wait until it
            /// returns.
            /// </summary>
            public void ReadFile(string relativeZipFilePath, Action<Stream> read)
            {
                if (read == null)
                {
                    throw new ArgumentNullException(nameof(read));
                }

                lock (this.fileChangesLock)
                {
                    var info = GetFileInfo(relativeZipFilePath);

                    if (info.HasPendingChange)
                    {
                        if (info.PendingDelete)
                        {
                            throw new FileNotFoundException("File not found! (pending delete operation)", relativeZipFilePath);
                        }

                        // The pending content is copied into a fresh MemoryStream, so the callback
                        // cannot move or dispose the change's own stream; the copy is disposed
                        // when the callback returns, so the callback must not keep it.
                        var change = this.changesByRelativePath[relativeZipFilePath];

                        using (var memoryStream = new MemoryStream())
                        {
                            change.WriteTo(memoryStream);

                            // WriteTo leaves the position at the end, so it is rewound before the
                            // callback reads.
                            memoryStream.Position = 0;

                            read(memoryStream);
                        }
                    }
                    else if (info.IsPresentInArchive)
                    {
                        this.project.Archive.ExtractFile(info.FullZipPath, read);
                    }
                    else
                    {
                        throw new FileNotFoundException("File not found! (not in the archive, and no pending operations)", relativeZipFilePath);
                    }
                }
            }

            public JToken ParseJsonFile(string relativeZipFilePath)
            {
                JToken token = null;

                ReadFile(relativeZipFilePath, stream =>
                {
                    using (var reader = new Newtonsoft.Json.JsonTextReader(new StreamReader(stream)))
                    {
                        // Turns off date parsing so that date-like strings stay plain string
                        // tokens instead of being converted to dates.
                        reader.DateParseHandling = Newtonsoft.Json.DateParseHandling.None;
                        token = Newtonsoft.Json.Linq.JToken.Load(reader);
                    }
                });

                return token;
            }

            /// <summary>
            /// Path validation happens before the lock. Any pending change is dropped first, then a
            /// delete is recorded only if the archive actually has the file. For example, a file
            /// that exists only as a pending create is simply discarded, and a path absent
            /// everywhere leaves nothing recorded. The JSON file is rejected by
            /// RemovePendingChange.
            /// </summary>
            public void PrepareDeleteFile(string relativeZipFilePath)
            {
                string fullZipFilePath = ToFullZipPath(relativeZipFilePath);

                lock (this.fileChangesLock)
                {
                    RemovePendingChange(relativeZipFilePath);

                    if (this.project.Archive.FileExists(fullZipFilePath))
                    {
                        var fileChange = new ProjectFileChange.DeleteFile(fullZipFilePath);

                        this.changesByRelativePath.Add(relativeZipFilePath, fileChange);
                    }
                }
            }

            /// <summary>
            /// The stream is handed to WriteMemoryFile, which disposes it when this change is later
            /// replaced or removed.
            /// </summary>
            public void PrepareAddFile(MemoryStream sourceStream, string destinationRelativeZipPath, bool overwrite = true)
            {
                lock (this.fileChangesLock)
                {
                    var info = GetFileInfo(destinationRelativeZipPath);

                    ThrowIfNotWritable(info, overwrite);

                    // The old change must be removed, and thereby disposed, before Add, because
                    // Dictionary.Add throws on a duplicate key.
                    if (info.HasPendingChange)
                    {
                        RemovePendingChange(info.RelativeZipPath);
                    }

                    var fileChange = new ProjectFileChange.WriteMemoryFile(info.FullZipPath, sourceStream, overwrite);

                    this.changesByRelativePath.Add(info.RelativeZipPath, fileChange);
                }
            }

            /// <summary>
            /// Without an explicit destination, the source file's name is used, which places the
            /// file directly in the component's root directory.
            /// </summary>
            public void PrepareAddFile(IPlatformStorage platformStorage, IStoragePath sourceFilePath, string destinationRelativeZipPath = null, bool overwrite = true)
            {
                if (destinationRelativeZipPath == null)
                {
                    destinationRelativeZipPath = sourceFilePath?.Name;
                }

                lock (this.fileChangesLock)
                {
                    var info = GetFileInfo(destinationRelativeZipPath);

                    ThrowIfNotWritable(info, overwrite);

                    if (info.HasPendingChange)
                    {
                        RemovePendingChange(info.RelativeZipPath);
                    }

                    // CopyFile opens the source file now and keeps the stream open until the
                    // change is disposed; its content is only copied when WriteTo runs.
                    var fileChange = new ProjectFileChange.CopyFile(platformStorage, sourceFilePath, info.FullZipPath, overwrite);

                    this.changesByRelativePath.Add(info.RelativeZipPath, fileChange);
                }
            }

            /// <summary>
            /// Applies changes all or nothing: every CopyFile is created and every target is
            /// checked before any change is recorded.
            /// </summary>
            public void PrepareAddDirectoryFiles(IPlatformStorage platformStorage, IStoragePath sourceDirectoryPath, bool topDirectoryOnly, string destinationRelativeZipDirPath = null, bool overwrite = true)
            {
                lock (this.fileChangesLock)
                {
                    string destinationDirectoryZipPath;

                    if (destinationRelativeZipDirPath == null)
                    {
                        destinationDirectoryZipPath = this.fullComponentDirectoryPath; // Copy to the root directory of the component
                    }
                    else
                    {
                        // A destination given here must end in '/' and is taken as relative to the
                        // component directory.
                        if (!ZipPath.IsDirectoryPath(destinationRelativeZipDirPath))
                        {
                            throw new ArgumentException("Invalid ZIP directory path! (" + destinationRelativeZipDirPath + ")");
                        }

                        destinationDirectoryZipPath = ZipPath.Combine(this.fullComponentDirectoryPath, destinationRelativeZipDirPath);
                    }

                    var fileChanges = ProjectFileChange.CopyFile.FromDirectory(platformStorage, sourceDirectoryPath, topDirectoryOnly, destinationDirectoryZipPath, overwrite);

                    // Collects the file info for each target before anything is added, so a single
                    // blocked target can stop the whole batch.
                    var dataFileInfos = fileChanges.Select(c => GetFileInfo(ToRelativeZipPath(c.FullZipFilePath))).ToArray();

                    try
                    {
                        for (int i = 0; i < dataFileInfos.Length; ++i)
                        {
                            ThrowIfNotWritable(dataFileInfos[i], overwrite);
                        }
                    }
                    catch
                    {
                        // On a failed check, every opened source stream is released and the
                        // exception is rethrown with nothing recorded.
                        foreach (var fileChange in fileChanges)
                        {
                            fileChange.Dispose();
                        }

                        throw;
                    }

                    for (int i = 0; i < fileChanges.Length; ++i)
                    {
                        // Any earlier change for the same path is removed and disposed first so
                        // that Add does not hit a duplicate key.
                        RemovePendingChange(dataFileInfos[i].RelativeZipPath);
                        changesByRelativePath.Add(dataFileInfos[i].RelativeZipPath, fileChanges[i]);
                    }
                }
            }

            /// <summary>
            /// The token is serialized right away in the WriteJsonFile constructor, so later edits
            /// to the token do not change the staged file.
            /// </summary>
            public void PrepareAddJsonFile(JToken json, string destinationRelativeZipPath, bool overwrite = true)
            {
                lock (this.fileChangesLock)
                {
                    var info = GetFileInfo(destinationRelativeZipPath);

                    ThrowIfNotWritable(info, overwrite);

                    if (info.HasPendingChange)
                    {
                        RemovePendingChange(info.RelativeZipPath);
                    }

                    string fileZipPath = ToFullZipPath(destinationRelativeZipPath);

                    var fileChange = new ProjectFileChange.WriteJsonFile(fileZipPath, json, overwrite);

                    changesByRelativePath.Add(destinationRelativeZipPath, fileChange);
                }
            }
        }
    }

    internal static partial class ProjectFileChange
    {
        public partial interface IFileChange
        {
            // ZIP-path of the file to be changed
            string FullZipFilePath { get; }

            // Instructs the ProjectArchive to change create or delete the target file? (Mainly used by this.WriteTo method)
            bool Create { get; }

            // True for: Create == true && Overwrite == true
            bool CanOverwrite { get; }

            // Invariant in case (Create == false)
            // Inside the ZIP archive file, uncompressed size of the file
            long UpdatedFileSize { get; }
        }

        /// <summary>
        /// Carries only a path. Create is false, and WriteTo and UpdatedFileSize throw
        /// NotSupportedException, so consumers must check Create before asking for content.
        /// </summary>
        public class DeleteFile : IFileChange
        {
            public DeleteFile(string fullZipPath)
            {
                if (!ZipPath.IsFilePath(fullZipPath))
                {
                    throw new ArgumentException("The specified string is not a valid .ZIP file path! (\"" + fullZipPath + "\")");
                }

                this.FullZipFilePath = fullZipPath;
                this.Create = false;
                this.CanOverwrite = false;
            }

            public string FullZipFilePath { get; }

            public bool Create { get; }

            public bool CanOverwrite { get; }

            // Operation not supported, this change only affects the files inside the archive.
            long IFileChange.UpdatedFileSize => throw new NotSupportedException();

            void IFileChange.WriteTo(Stream stream)
            {
                throw new NotSupportedException();
            }
        }

        public partial class WriteMemoryFile : IFileChange, IDisposable
        {
            /// <summary>
            /// Takes the given stream as its content and disposes it in Dispose.
            /// </summary>
            public WriteMemoryFile(string fullZipPath, MemoryStream stream, bool overwrite = true)
            {
                if (!ZipPath.IsFilePath(fullZipPath))
                {
                    throw new ArgumentException("Invalid zip file path: \"" + fullZipPath + "\"!");
                }

                this.FullZipFilePath = fullZipPath;
                this.Create = true;
                this.CanOverwrite = overwrite;
                this.memoryStream = stream ?? throw new ArgumentNullException(nameof(stream));
            }

            public void Dispose()
            {
                this.memoryStream.Dispose();
            }

            public string FullZipFilePath { get; }

            public bool Create { get; }

            public bool CanOverwrite { get; }

            /// <summary>
            /// The full length of the stream, regardless of its current position.
            /// </summary>
            public long UpdatedFileSize => this.memoryStream.Length;

            /// <summary>
            /// Rewinds before each copy, so the content can be written any number of times.
            /// </summary>
            public void WriteTo(Stream stream)
            {
                this.memoryStream.Position = 0;
                this.memoryStream.CopyTo(stream);
            }
        }

        public class WriteJsonFile : WriteMemoryFile
        {
            /// <summary>
            /// UTF-8 without a byte order mark.
            /// </summary>
            private static readonly System.Text.Encoding JsonEncoding = new System.Text.UTF8Encoding(false);

            public WriteJsonFile(string fullZipPath, JToken token, bool overwrite = true)
                : base(fullZipPath, ToMemoryStream(token), overwrite)
            { }

            /// <summary>
            /// Serializes with indentation and encodes the whole text into a new MemoryStream.
            /// </summary>
            private static MemoryStream ToMemoryStream(JToken token)
            {
                string json = token.ToString(Newtonsoft.Json.Formatting.Indented);
                return new MemoryStream(JsonEncoding.GetBytes(json));
            }
        }

        public partial class CopyFile : IFileChange, IDisposable
        {
            /// <summary>
            /// Checks that the source exists, validates the destination path, then opens the
            /// source. A stream that cannot seek is closed and rejected, because WriteTo rewinds it
            /// and UpdatedFileSize reads its Length.
            /// </summary>
            public CopyFile(IPlatformStorage platformStorage, IStoragePath sourceFilePath, string destinationZipPath, bool overwrite = true)
            {
                if (platformStorage == null)
                {
                    throw new ArgumentNullException(nameof(platformStorage));
                }
                else if (!platformStorage.Exists(sourceFilePath))
                {
                    throw new FileNotFoundException();
                }

                if (!ZipPath.IsFilePath(destinationZipPath))
                {
                    throw new ArgumentException("Invalid zip file path: \"" + destinationZipPath + "\"!");
                }

                this.FullZipFilePath = destinationZipPath;
                this.Create = true;
                this.CanOverwrite = overwrite;


                this.fileStream = platformStorage.OpenRead(sourceFilePath);
                if (!fileStream.CanSeek)
                {
                    fileStream.Dispose();
                    throw new IOException("File must be seekable!");
                }
            }

            /// <summary>
            /// Only file entries are taken; with a null destination, each entry's Name alone
            /// becomes its ZIP path. With recursion, each subdirectory is copied below its own name.
            /// </summary>
            public static CopyFile[] FromDirectory(IPlatformStorage platformStorage, IStoragePath sourceDirectoryPath, bool topDirectoryOnly, string destinationZipDirPath, bool overwrite = true)
            {
                if (platformStorage == null)
                {
                    throw new ArgumentNullException(nameof(platformStorage));
                }
                else if (sourceDirectoryPath == null)
                {
                    throw new ArgumentNullException(nameof(sourceDirectoryPath));
                }
                else if (sourceDirectoryPath.IsFile)
                {
                    throw new ArgumentException("Source can not be a file!");
                }
                else if (destinationZipDirPath != null && !ZipPath.IsDirectoryPath(destinationZipDirPath))
                {
                    throw new ArgumentException("Invalid .ZIP directory path: \"" + destinationZipDirPath + "\"!");
                }

                // The listing is always one level deep; recursion into subdirectories is handled
                // at the end of this method.
                var allEntries = platformStorage.GetEntries(sourceDirectoryPath, topDirectoryOnly: true);
                var entries = allEntries.Where(e => e.IsFile).ToArray();
                var fileChanges = new CopyFile[entries.Length];

                for (int i = 0; i < entries.Length; ++i)
                {
                    string destZipFilePath = destinationZipDirPath == null ? entries[i].Name : ZipPath.Combine(destinationZipDirPath, entries[i].Name);

                    fileChanges[i] = new CopyFile(platformStorage, entries[i], destZipFilePath, overwrite);
                }

                if (topDirectoryOnly)
                {
                    return fileChanges;
                }
                // Each subdirectory is listed by a recursive call with its name plus '/' appended
                // to the destination. For example, a source holding a.png and sub/b.png with
                // destination "tex/" gives "tex/a.png" and "tex/sub/b.png".
                return fileChanges.Concat(allEntries.Where(e => e.IsDirectory).SelectMany(d => FromDirectory(platformStorage, d, false,
                    destinationZipDirPath == null ? d.Name + "/" : ZipPath.Combine(destinationZipDirPath, d.Name + "/"), overwrite))).ToArray();
            }

            /// <summary>
            /// Clearing the field makes a second Dispose do nothing and makes later WriteTo or
            /// UpdatedFileSize calls throw ObjectDisposedException.
            /// </summary>
            public void Dispose()
            {
                if (this.fileStream != null)
                {
                    this.fileStream.Dispose();
                    this.fileStream = null;
                }
            }

            public string FullZipFilePath { get; }

            public bool Create { get; }

            public bool CanOverwrite { get; }

            public long UpdatedFileSize => (this.fileStream ?? throw new ObjectDisposedException(null)).Length;

            public void WriteTo(Stream stream)
            {
                if (this.fileStream == null)
                {
                    throw new ObjectDisposedException(null);
                }
                else if (stream == null)
                {
                    throw new ArgumentNullException(nameof(stream));
                }

                // Rewinding lets each WriteTo copy the whole file, even after an earlier copy left
                // the position at the end.
                this.fileStream.Position = 0;

                // Copy the file
                this.fileStream.CopyTo(stream);
            }
        }
    }
}
