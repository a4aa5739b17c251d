// Stand-in for Mechanical3 (outside library, not served): Mechanical3.IO.FileSystems.CommonDesktopFileSystems.
using System;
using System.IO;
using Mechanical3.Core;

namespace Mechanical3.IO.FileSystems
{
    /// <summary>
    /// The data folders of a desktop application. <see cref="PersistentAppData"/> is the
    /// application's folder in the per-user application data folder
    /// (%LOCALAPPDATA%\&lt;applicationName&gt; on Windows), unless <c>standardDataDirPath</c> names
    /// another folder.
    /// </summary>
    public class CommonDesktopFileSystems
    {
        private readonly string persistentRootPath;
        private IFileSystem persistentAppData;

        /// <param name="applicationName">The folder name of the application.</param>
        /// <param name="standardDataDirPath">Replaces the default folder of <see cref="PersistentAppData"/>; null for the default.</param>
        /// <param name="migratableDataDirPath">Folder for data to move to a new machine; null for none (this stand-in offers no such file system).</param>
        /// <param name="roamingDataDirPath">Folder for roaming data; null for none (this stand-in offers no such file system).</param>
        public CommonDesktopFileSystems(string applicationName, string standardDataDirPath = null, string migratableDataDirPath = null, string roamingDataDirPath = null)
        {
            if (string.IsNullOrWhiteSpace(applicationName))
                throw new ArgumentNullException(nameof(applicationName)).StoreFileLine();
            if (applicationName.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 || applicationName.Trim() != applicationName)
                throw new ArgumentException("Invalid application name!").Store(nameof(applicationName), applicationName);
            foreach (var dirPath in new[] { standardDataDirPath, migratableDataDirPath, roamingDataDirPath })
            {
                if (dirPath != null && !Path.IsPathRooted(dirPath))
                    throw new ArgumentException("Rooted directory path expected!").Store("dirPath", dirPath);
            }

            if (standardDataDirPath != null)
            {
                persistentRootPath = standardDataDirPath;
            }
            else
            {
                string baseDir = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.DoNotVerify);
                if (string.IsNullOrEmpty(baseDir))
                    throw new InvalidOperationException("The user has no local application data folder!").StoreFileLine();
                persistentRootPath = Path.Combine(baseDir, applicationName);
            }
        }

        /// <summary>
        /// The application's data folder (created on first use).
        /// </summary>
        public IFileSystem PersistentAppData
        {
            get
            {
                if (persistentAppData == null)
                    persistentAppData = new DirectoryFileSystem(persistentRootPath);
                return persistentAppData;
            }
        }
    }
}
