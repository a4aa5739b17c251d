using System;

namespace Zennorio.Core
{
  /// <summary>
  /// Used to unify the path types across the different platforms. Also, if needed, storage platform -specific handles can be made to implement this interface.
  /// </summary>
  public interface IStoragePath : IEquatable<IStoragePath>
  {
    /// <summary>Returns the name of this file or directory. For example, if the path is for 'Foo.txt', 'Foo.txt' will be returned.</summary>
    string Name { get; }
    /// <summary>
    /// A path is tested as a file or a directory through these flags; CopyFile.FromDirectory relies
    /// on IsFile to skip directories.
    /// </summary>
    bool IsDirectory { get; }
    bool IsFile { get; }

    /// <summary>
    /// Returns this path's parent directory path or <c>null</c>. For example, for the path 'Path/To/Foo.txt', 'Path/To' is returned. If this
    /// path is the root, there is no parent directory and <c>null</c> is returned.
    /// </summary>
    IStoragePath ParentDirectory { get; }

    /// <param name="name">The name of the file or directory relative to this path.</param>
    IStoragePath Combine(string name, bool isDirectory = false);
  }
}
