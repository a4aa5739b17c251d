using System.IO;

namespace Zennorio.Core
{
  /// <summary>
  /// Paths passed to these methods come from this same storage object.
  /// </summary>
  public interface IPlatformStorage
  {
    /// <summary>
    /// Gets the root directory of the platform's storage. On Android, a directory might live in a separate storage medium (like an SD-card or USB disk),
    /// so there may be multiple "root" directories. A lack of write access to the root does not imply a lack of write access to a subdirectory.
    /// </summary>
    IStoragePath RootDirectory { get; }

    /// <param name="path">The path must have been obtained by calling the <see cref="GetEntries(IStoragePath,bool)"/> method.</param>
    bool Exists(IStoragePath path);

    /// <summary>
    /// Gets the file or subdirectory entries in the specified directory. The paths aren't necessarily ordered lexicographically.
    /// </summary>
    /// <param name="topDirectoryOnly">If the <paramref name="directoryPath"/> parameter contains subdirectories and this parameter is
    /// <c>false</c>, entries in all those subdirectories and their sub-subdirectories are also included in the returned list.</param>
    /// <returns>Returns an empty array if the directory has no entries or does not exist.</returns>
    /// <exception cref="IOException">The method gets an exception message from the underlying platform. The message may be useful
    /// for debugging, but providing users with any details on a complex exception other than
    /// a simple "a problem occurred while finding all the package files" message is probably
    /// not a good idea.</exception>
    /// <exception cref="System.NotSupportedException">An entry matched from the search criteria isn't a valid
    /// entry, for instance, the path syntax of the file system is invalid.</exception>
    IStoragePath[] GetEntries(IStoragePath directoryPath, bool topDirectoryOnly);

    /// <summary>
    /// Opens the specified file for reading with a <see cref="FileStream"/> argument created using the <see cref="FileAccess.Read"/>,
    /// <see cref="FileMode.Open"/>, and FileShare.Delete | FileShare.Read enumerations.
    /// </summary>
    Stream OpenRead(IStoragePath filePath);

    /// <summary>
    /// Creates or opens the specified file for writing with a <see cref="FileStream"/> argument created using the <see cref="FileAccess.Write"/>,
    /// FileMode.Truncate | FileMode.Create, and <see cref="FileShare.ReadWrite"/> enumerations.
    /// </summary>
    Stream OpenWrite(IStoragePath filePath);

    /// <summary>
    /// Copies the source file to a new location. Specifies whether to overwrite an existing file. If the destination directory does not
    /// exist, it is created.
    /// </summary>
    /// <param name="overwrite">If the destination file path is already used and overwrite is <c>false</c>, nothing happens.</param>
    void CopyFile(IStoragePath sourceFilePath, IStoragePath destinationFilePath, bool overwrite);

    /// <summary>
    /// Recursively deletes the specified directory and its contents, or deletes the specified file. If the directory or file doesn't exist,
    /// the method does nothing.
    /// </summary>
    /// <param name="recursive">If the <paramref name="path"/> parameter refers to a directory and this parameter is <c>false</c>, the method will
    /// only delete the contents of the directory, not any sub-directories.</param>
    void Delete(IStoragePath path, bool recursive = false);

    /// <summary>
    /// Creates all directories and subdirectories as specified by the <paramref name="directoryPath"/> parameter.
    /// If the directory already exists, this method does not create a new directory (but just does nothing).
    /// </summary>
    void CreateDirectory(IStoragePath directoryPath);
  }
}
