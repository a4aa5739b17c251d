/*
 * Implements the storage interface on the local file system. Paths are DotNetPath objects that
 * hold a native path, a parent and a file-or-directory flag set by whoever created them. Every
 * operation first checks that it was given such a path of the right kind, then calls the matching
 * System.IO method. New paths come from RootDirectory through Combine or from GetEntries.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;

namespace Zennorio.Core
{
	/// <summary>
	/// <see cref="IPlatformStorage"/> implementation based on the .NET runtime
	/// libraries (e.g. Mono, .NET Core, or Microsoft's .NET Framework).
	/// </summary>
	public class DotNetStorage : IPlatformStorage
	{
		public DotNetStorage(string rootDirectoryPath)
		{
			if (string.IsNullOrEmpty(rootDirectoryPath))
			{
				throw new ArgumentException();
			}
			// The root has no parent and is always treated as a directory; the path is kept as
			// given, not resolved.
			this.RootDirectory = new DotNetPath(null, rootDirectoryPath, true);
		}

		public IStoragePath RootDirectory { get; }

		#region Public interface

		public bool Exists(IStoragePath path)
		{
			if (path == null)
			{
				throw new ArgumentNullException(nameof(path));
			}

			// Paths from another storage implementation are rejected.
			var fsPath = path as DotNetPath;
			if (fsPath == null)
			{
				throw new ArgumentException();
			}

			// The stored flag picks the check, so a file path that names an existing directory
			// reports false.
			if (fsPath.IsFile)
			{
				return System.IO.File.Exists(fsPath.NativePath);
			}
			else
			{
				return Directory.Exists(fsPath.NativePath);
			}
		}

		public IStoragePath[] GetEntries(IStoragePath directoryPath, bool topDirectoryOnly)
		{
			if (directoryPath == null)
			{
				throw new ArgumentNullException(nameof(directoryPath));
			}

			var dir = directoryPath as DotNetPath;
			if (dir == null || directoryPath.IsFile)
			{
				throw new ArgumentException();
			}

			// Files come first in the result, then directories. With recursion, every entry,
			// nested ones included, gets this directory as its parent.
			var searchOpt = topDirectoryOnly ? SearchOption.TopDirectoryOnly : SearchOption.AllDirectories;
			var files = Directory.GetFiles(dir.NativePath, "*", searchOpt);
			var dirs = Directory.GetDirectories(dir.NativePath, "*", searchOpt);
			var entries = files.Select((nativePath) => new DotNetPath(dir, nativePath, false))
				.Concat(dirs.Select((nativePath) => new DotNetPath(dir, nativePath, true))).ToArray();
			return entries;
		}

		public Stream OpenRead(IStoragePath filePath)
		{
			if (filePath == null)
			{
				throw new ArgumentNullException(nameof(filePath));
			}

			var file = filePath as DotNetPath;
			if (!(filePath is DotNetPath) || filePath.IsDirectory)
			{
				throw new ArgumentException();
			}

			// FileShare.Read lets other readers open the file at the same time but blocks writers.
			return new FileStream(file.NativePath, FileMode.Open, FileAccess.Read, FileShare.Read);
		}

		public Stream OpenWrite(IStoragePath filePath)
		{
			if (filePath == null)
			{
				throw new ArgumentNullException(nameof(filePath));
			}

			var file = filePath as DotNetPath;
			if (!(filePath is DotNetPath) || filePath.IsDirectory)
			{
				throw new ArgumentException();
			}

			// FileMode.Create truncates an existing file or creates a new one; the directory must
			// already exist.
			return new FileStream(file.NativePath, FileMode.Create, FileAccess.Write, FileShare.Read);
		}

		public void CopyFile(IStoragePath sourceFilePath, IStoragePath destinationFilePath, bool overwrite)
		{
			if (sourceFilePath == null)
			{
				throw new ArgumentNullException(nameof(sourceFilePath));
			}
			if (destinationFilePath == null)
			{
				throw new ArgumentNullException(nameof(destinationFilePath));
			}

			var sourceFile = sourceFilePath as DotNetPath;
			if (!(sourceFilePath is DotNetPath) || sourceFilePath.IsDirectory)
			{
				throw new ArgumentException();
			}
			var destFile = destinationFilePath as DotNetPath;
			if (destFile == null || destinationFilePath.IsDirectory)
			{
				throw new ArgumentException();
			}

			System.IO.File.Copy(sourceFile.NativePath, destFile.NativePath, overwrite);
		}

		public void Delete(IStoragePath path, bool recursive = false)
		{
			if (path == null)
			{
				throw new ArgumentNullException(nameof(path));
			}

			var fsPath = path as DotNetPath;
			if (fsPath == null)
			{
				throw new ArgumentException();
			}

			// A missing file raises FileNotFoundException here. For directories, Directory.Delete
			// fails on a missing folder and, without recursive, on a non-empty one.
			if (path.IsFile)
			{
				if (System.IO.File.Exists(fsPath.NativePath))
				{
					System.IO.File.Delete(fsPath.NativePath);
				}
				else
				{
					throw new FileNotFoundException("Could not delete missing file: " + fsPath.NativePath + "!", fsPath.NativePath);
				}
			}
			else
			{
				Directory.Delete(fsPath.NativePath, recursive);
			}
		}

		public void CreateDirectory(IStoragePath directoryPath)
		{
			if (directoryPath == null)
			{
				throw new ArgumentNullException(nameof(directoryPath));
			}

			var dir = directoryPath as DotNetPath;
			if (!(directoryPath is DotNetPath) || directoryPath.IsFile)
			{
				throw new ArgumentException();
			}

			Directory.CreateDirectory(dir.NativePath);
		}

		public string GetNativePath(IStoragePath storagePath)
		{
			var dotNetStoragePath = storagePath as DotNetPath;
			// Returns null for any path not created by this storage, including null.
			return (dotNetStoragePath != null) ? dotNetStoragePath.NativePath : null;
		}

		#endregion

		// ==========================================================

		private class DotNetPath : IStoragePath, IEquatable<IStoragePath>
		{
			private string name;

			/// <summary>
			/// Only directories can be parents.
			/// </summary>
			internal DotNetPath(DotNetPath parent, string nativePath, bool isDirectory)
			{
				if (parent?.IsFile == true)
				{
					throw new ArgumentException();
				}

				this.ParentDirectory = parent;
				this.NativePath = nativePath;
				this.IsDirectory = isDirectory;
			}

			#region IStoragePath implementation

			public string Name
			{
				get
				{
					// Computed lazily; if two threads race, the first value stored wins and both
					// return it.
					if (this.name == null)
					{
						var value = Path.GetFileName(this.NativePath);
						Interlocked.CompareExchange(ref this.name, value, null);
					}
					return this.name;
				}
			}
			public bool IsDirectory { get; }
			public bool IsFile => !this.IsDirectory;
			public IStoragePath ParentDirectory { get; }

			public IStoragePath Combine(string name, bool isDirectory)
			{
				if (this.IsFile)
				{
					throw new InvalidOperationException();
				}
				if (string.IsNullOrEmpty(name))
				{
					throw new ArgumentException();
				}
				// The new path is not checked against the disk; isDirectory only records what the
				// caller claims.
				return new DotNetPath(this, Path.Combine(this.NativePath, name), isDirectory);
			}

			/// <summary>
			/// Native paths compare case-sensitively, and a file and a directory with the same path
			/// are not equal.
			/// </summary>
			public bool Equals(IStoragePath other)
				=> (other is DotNetPath onDisk)
				&& string.Equals(this.NativePath, onDisk.NativePath, StringComparison.Ordinal)
				&& (this.IsDirectory == onDisk.IsDirectory);

			#endregion

			internal string NativePath { get; }

			/// <summary>
			/// Uses the same two values as Equals, so equal paths hash alike.
			/// </summary>
			public override int GetHashCode()
				=> this.NativePath.GetHashCode() ^ this.IsDirectory.GetHashCode();

			public override string ToString() => this.NativePath;
		}
	}
}
