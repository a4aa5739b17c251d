/*
 * Builds a project from five components, creates new projects, loads archives, imports the older
 * legacy format, and saves archives with a project.json index. The components array sets one order
 * that is used for resetting, loading and saving. Every creation and load path starts with Clean,
 * so each component holds its OnNew defaults before anything is read. Loading reads project.json
 * first, checks its version, and then hands each listed component its own JSON and version. Saving
 * writes each saveable component's JSON and a matching index entry before the extracted files are
 * zipped. Components that cannot save are left out of both the index and the archive, and loading
 * then skips them.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Zennorio.Core;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace CalvoRa.Model.Common.Project
{
    /// <summary>
    /// RalriVioProject is a wrapper class for <see cref="ProjectFiles"/> that adds functionality for loading and saving complete RalriVio project.
    /// 
    /// RalriVioProject adds abstractions to data in the project.
    /// 
    /// Project is an archive of files and folders, including JSON files and other archives.
    /// </summary>
    public class RalriVioProject
    {
        #region Fields

        /// <summary>
        /// Clean, LoadFrom, CanSave and SaveTo all walk this array, so components are reset, loaded
        /// and saved in this sequence.
        /// </summary>
        private readonly ProjectComponentBase[] components;

        private bool hasChanged;

        #endregion

        #region Constructors and Destructors

        /// <summary>
        /// Creates a new <see cref="RalriVioProject"/> by referencing the <paramref name="files"/>.
        /// </summary>
        /// <param name="files">The project files.</param>
        /// <exception cref="ArgumentNullException">files is null</exception>
        private RalriVioProject(bool isRalriVio, ProjectFiles files)
        {
            this.Files = files ?? throw new ArgumentNullException(nameof(files));
            // Set to the current time for new projects; LoadFrom replaces it when the archive
            // stores a date, and legacy import always replaces it.
            this.CreationDate = DateTime.UtcNow;

            this.Anemometer = new AnemometerComponent(this);
            this.Inclinometer = new InclinometerComponent(this);
            this.Elastometer = new ElastometerComponent(this);
            this.GPS = new GpsComponent(this);
            this.RalriVio = new RalriVioComponent(this, isRalriVio);

            this.components = [this.Anemometer, this.Inclinometer, this.Elastometer, this.GPS, this.RalriVio];
        }

        #endregion

        #region Public Methods and Operators

        /// <summary>
        /// Clean runs CleanExtractionDir on the directory and resets every component to its
        /// defaults before the project is returned.
        /// </summary>
        public static RalriVioProject CreateNew(bool isRalriVio, string extractionDirPath)
        {
            ProjectFiles projectFiles = new(extractionDirPath, createMissingDirectories: true);
            RalriVioProject project = new(isRalriVio, projectFiles);

            project.Clean();

            return project;
        }

        public static RalriVioProject LoadFrom(string projectFilePath, string extractionDirPath)
        {
            // The extraction directory is cleaned first; the loaded project's IsRalriVio comes
            // from the loaded JSON, or stays false for legacy imports.
            RalriVioProject project = CreateNew(false, extractionDirPath);

            // A ProjectVersion of 1 in project.json selects the legacy import; any other readable
            // version goes to the archive loader, which accepts only version 2.
            if (IsLegacyProjectFormat(projectFilePath))
            {
                using (FileStream legacyProjectFileStream = File.OpenRead(projectFilePath))
                {
                    project.ImportLegacyProjectFormat(legacyProjectFileStream);
                }
            }
            else
            {
                project.LoadFrom(projectFilePath);
            }

            return project;
        }

        /// <summary>
        /// Scans the zip entries in order until project.json is found and reads only that entry;
        /// DateParseHandling.None keeps date strings as plain strings. A missing entry, or a
        /// version that cannot be read as an int, throws FormatException before the archive is
        /// extracted.
        /// </summary>
        private static bool IsLegacyProjectFormat(string filePath)
        {
            SharpZipLibFactory fileFactory = SharpZipLibFactory.Default;
            DotNetStorage storage = new(Path.GetDirectoryName(filePath));
            IStoragePath sourcePath = storage.RootDirectory.Combine(Path.GetFileName(filePath), false);
            using Stream zipFileStream = storage.OpenRead(sourcePath);
            using IZipReader zipReader = fileFactory.ReadFrom(zipFileStream);
            while (zipReader.Read())
            {
                if (ZipPath.Comparer.Equals("project.json", zipReader.Path))
                {
                    using Stream indexFileStream = zipReader.OpenFile();
                    using JsonTextReader reader = new(new StreamReader(indexFileStream))
                    {
                        DateParseHandling = DateParseHandling.None
                    };
                    JToken json = JToken.Load(reader);
                    try
                    {
                        int projectVersion = (int)json["ProjectVersion"];
                        return projectVersion == 1;
                    }
                    catch (Exception ex)
                    {
                        throw new FormatException("Version number could not be parsed!", ex);
                    }
                }
            }
            throw new FormatException("Invalid file format: project.json not found!");
        }

        /// <summary>
        /// Copies the settings through the RalriVio setters, so legacy values get the same
        /// validation and normalization as edits; IsRalriVio and the tree species keep their
        /// defaults.
        /// </summary>
        private void ImportLegacyProjectFormat(Stream legacyProjectFileStream)
        {
            using LegacyCalvoRaProject legacyProject = LegacyCalvoRaProject.LoadFrom(legacyProjectFileStream);

            // all the relevant data is manually copied to the new project
            this.CreationDate = legacyProject.CreationDate;

            this.RalriVio.TreeLocation = legacyProject.TreeLocation;
            this.RalriVio.ReferenceWindSpeedInKmh = legacyProject.ReferenceWindSpeedInKmh;
            this.RalriVio.StatisticalWindowLength = legacyProject.StatisticalWindowLength;
            this.RalriVio.MaxMergeError = legacyProject.MaxMergeError;

            // copy raw data to a temp folder so that the project components can add it from there
            string tmpFolder = Path.Combine(this.Files.ExtractedFilesDir, "tmp_legacy_raw_data");
            try
            {
                // Raw files pass through a folder inside the extraction directory because the
                // components add raw data from a directory path rather than from the legacy
                // archive.
                Directory.CreateDirectory(tmpFolder);
                DotNetStorage clearingHouse = new(tmpFolder);

                legacyProject.GetRawAnemometerFiles(clearingHouse, clearingHouse.RootDirectory);
                this.Anemometer.AddRawData(tmpFolder, legacyProject.AnemometerFileFormat, legacyProject.AnemometerUtcOffset);

                // The folder is emptied between the two imports so the inclinometer import does
                // not pick up the anemometer files from the first step.
                if (Directory.Exists(tmpFolder))
                {
                    Directory.Delete(tmpFolder, recursive: true);
                    Directory.CreateDirectory(tmpFolder);
                }

                legacyProject.GetRawInclinometerOrGpsFiles(clearingHouse, clearingHouse.RootDirectory);
                this.Inclinometer.AddRawData(tmpFolder, legacyProject.InclinometerFileFormat, legacyProject.InclinometerUtcOffset);
                // Only the file format is set on the GPS component here; no raw data is added to
                // it directly.
                this.GPS.SetFileFormat(legacyProject.GpsFileFormat);
            }
            finally
            {
                try
                {
                    // this doesn't really need to happen imidiatly, but we might load a lot of
                    // legacy projects in one session and then the temp folder might grow too big
                    if (Directory.Exists(tmpFolder))
                    {
                        Directory.Delete(tmpFolder, recursive: true);
                    }
                }
                catch { }
            }
        }

        #endregion

        #region Newly added methods

        private void Clean()
        {
            // Cleans the extraction directory first and then resets the components in array order;
            // CreateNew calls this, and LoadFrom calls it again before extracting.
            this.Files.CleanExtractionDir(alsoDelete: false);

            foreach (ProjectComponentBase component in this.components)
            {
                component.OnNew();
            }
        }

        private void LoadFrom(string filePath)
        {
            // Cleaning first means that components missing from the index keep their OnNew
            // defaults instead of values from an earlier project.
            this.Clean();
            this.Files.ExtractFrom(filePath);

            // Load the project format version
            JObject json = this.Files.ReadJsonFrom("project.json");
            int version = (int)json["ProjectVersion"];
            // Only version 2, the value SaveTo writes, is accepted; version 1 archives are routed
            // to ImportLegacyProjectFormat by the static LoadFrom.
            if (version != 2)
            {
                throw new FormatException($"Unknown project format version! ({version})");
            }

            // Keep the stored creation date; files without one keep the current time
            string storedCreationDate = (string)json["creationDate"];
            if (storedCreationDate != null)
            {
                this.CreationDate = ProjectArchive.ParseUtcDateTimeSecondsString(storedCreationDate);
            }

            // Load all components that are inside project.json
            JArray projectComponentsJsonArray = (JArray)json["components"];

            // Each component is matched to its index entry by name using ordinal comparison; a
            // component with no entry, such as one that could not save, is skipped and keeps its
            // defaults.
            foreach (ProjectComponentBase component in this.components)
            {
                // Check that the format is available in the project
                JToken componentInfoJson = projectComponentsJsonArray.FirstOrDefault(
                    obj => string.Equals((string)obj["name"], component.Name, StringComparison.Ordinal));
                if (componentInfoJson == null)
                {
                    continue;
                }

                // Load the file format version
                version = (int)componentInfoJson["version"];

                // Load the format from JSON and format version
                json = this.Files.ReadJsonFrom(component.RelativeComponentJsonPath);
                // A null result from ReadJsonFrom for a listed component fails the whole load,
                // naming the missing path.
                if (json == null)
                {
                    throw new FormatException("File missing from project archive! (" + component.RelativeComponentJsonPath + ")");
                }
                component.OnLoad(json, version);
            }
        }

        public ProjectFiles Files { get; }

        public bool HasChanged
        {
            get => this.hasChanged;
            // Raises Changed only on a real transition, so setting the same value twice fires the
            // event once.
            internal set
            {
                if (this.hasChanged == value)
                {
                    return;
                }
                this.hasChanged = value;
                this.Changed?.Invoke(this, EventArgs.Empty);
            }
        }

        public event EventHandler Changed;

        public void MarkAsUnchanged()
        {
            this.HasChanged = false;
        }

        public DateTime CreationDate { get; private set; }

        /// <summary>
        /// Calvora specific information
        /// </summary>
        public RalriVioComponent RalriVio { get; }

        /// <summary>
        /// Raw anemometer data
        /// </summary>
        public AnemometerComponent Anemometer { get; }

        /// <summary>
        /// Raw inclinometer data
        /// </summary>
        public InclinometerComponent Inclinometer { get; }

        /// <summary>
        /// Raw elastometer data
        /// </summary>
        public ElastometerComponent Elastometer { get; }

        /// <summary>
        /// Raw GPS data
        /// </summary>
        public GpsComponent GPS { get; }

        /// <summary>
        /// Only required components can block saving; RalriVioComponent reports IsRequiredComponent
        /// as false, so an incomplete RalriVio part never makes this false.
        /// </summary>
        public bool CanSave
        {
            get
            {
                foreach (ProjectComponentBase component in this.components)
                {
                    if (!component.CanSave && component.IsRequiredComponent)
                    {
                        return false;
                    }
                }
                return true;
            }
        }

        /// <summary>
        /// Each component file is written into the extraction directory before zipping. Blacklist
        /// entries are added to the exclusions, and the whitelist is passed through unchanged to
        /// ProjectFiles.SaveTo.
        /// </summary>
        public void SaveTo(string filePath, string[] blacklist = null, string[] whitelist = null)
        {
            if (string.IsNullOrEmpty(filePath))
            {
                throw new ArgumentException("Invalid file path!");
            }
            if (!this.CanSave)
            {
                throw new InvalidOperationException("Project is not in a saveable state!");
            }

            // save all components and their metadata into a project.json file that will introduce project's format to file readers

            JArray componentsJsonArray = new();
            List<string> excludedPaths = new();

            foreach (ProjectComponentBase component in this.components)
            {
                if (!component.CanSave)
                {
                    // The trailing slash makes the component's folder a path prefix, so none of
                    // its files are zipped; with no index entry, the loader skips it.
                    excludedPaths.Add(component.Name + "/");
                    continue;
                }
                JObject componentJson = component.OnSave(out int formatVersion);
                this.Files.WriteJsonTo(component.RelativeComponentJsonPath, componentJson);

                // Type and name both hold the component name; LoadFrom reads only name and
                // version.
                componentsJsonArray.Add(new JObject {
                    new JProperty("type", component.Name),
                    new JProperty("name", component.Name),
                    new JProperty("version", formatVersion),
                });
            }

            // ProjectVersion 2 matches the only version LoadFrom accepts, and the creation date is
            // stored so that a reload keeps it.
            JObject projectJson = new()
            {
                new JProperty("ProjectVersion", 2),
                new JProperty("creationDate", ProjectArchive.ToUtcDateTimeSecondsString(this.CreationDate)),
                new JProperty("components", componentsJsonArray),
            };

            this.Files.WriteJsonTo("project.json", projectJson);

            if (blacklist != null)
            {
                excludedPaths.AddRange(blacklist);
            }

            // zip it
            this.Files.SaveTo(filePath, excludedPaths.ToArray(), whitelist);
        }

        /// <summary>
        /// Saves a copy without any raw or parsed data to the temp folder and returns its path, or
        /// returns null when the project cannot be saved. The file name uses UTC time with
        /// underscores in place of colons, and the K specifier adds the UTC designator.
        /// </summary>
        public string SaveLeanProjectCopy()
        {
            if (!this.CanSave)
            {
                return null;
            }

            string filePath = Path.Combine(Path.GetTempPath(), DateTime.UtcNow.ToString("yyyy-MM-ddTHH_mm_ssK", CultureInfo.InvariantCulture) + ".leanfdr");

            try
            {
                // Hashes of the anemometer and inclinometer raw data folders go into
                // dirhashes.json, so the excluded data can still be compared later against this
                // lean copy.
                string anemometerHash = this.Anemometer.GetDirectoryHash(out _);
                string inclinometerHash = this.Inclinometer.GetDirectoryHash(out _);
                JObject dirHashesJson = new()
                {
                    new JProperty("anemometer/raw_data/", anemometerHash),
                    new JProperty("inclinometer/raw_data/", inclinometerHash),
                };

                // save these hashes to the lean project archive for the tool to compare them
                this.Files.WriteJsonTo("dirhashes.json", dirHashesJson);

                // blacklist all raw data components but keep the project file entrypoint (project.json)
                this.SaveTo(filePath, new[] {
                    "anemometer/raw_data/",
                    "anemometer/parsed_data.msgpack",
                    "inclinometer/raw_data/",
                    "inclinometer/parsed_data.msgpack",
                    "elastometer/raw_data/",
                    "elastometer/parsed_data.msgpack",
                    "gps/raw_data/",
                    "gps/parsed_data.msgpack",
                }, whitelist: null);

                return filePath;
            }
            catch
            {
                // A partial archive is deleted so a failed save leaves no file in the temp folder;
                // delete errors are ignored, and the original exception is rethrown.
                try
                {
                    if (File.Exists(filePath))
                    {
                        File.Delete(filePath);
                    }
                }
                catch { }
                throw;
            }
            finally
            {
                // Runs after both success and failure, so dirhashes.json is removed from the
                // extraction directory and is not zipped into a later full save.
                try
                {
                    // remove the dirhashes.json to keep raw data consistent
                    string jsonFilePath = Path.Combine(this.Files.ExtractedFilesDir, "dirhashes.json");

                    if (File.Exists(jsonFilePath))
                    {
                        File.Delete(jsonFilePath);
                    }

                }
                catch { }
            }
        }
        #endregion
    }
}
