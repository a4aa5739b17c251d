/*
 * Owns five components that share one ProjectFiles extraction directory and packs them into a
 * project archive. CreateNew and LoadFrom are the only public ways to build a project; both clean
 * the directory and reset every component through OnNew before any loading. LoadFrom reads
 * ProjectVersion from project.json inside the zip. Version 1 goes through a legacy import that
 * copies settings and raw files, while other versions are extracted so that each component reads
 * its own JSON. SaveTo writes each savable component's JSON and an index in project.json, then
 * packs the directory without the folders of components that cannot save. HasChanged raises
 * Changed only when its value flips.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using Zennorio.Core;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace CalvoRa.Model.Common.Project
{
  public class RalriVioProject
  {
    /// <summary>
    /// Fixed order used by Clean, LoadFrom, CanSave and SaveTo; it also sets the order of the index
    /// entries in project.json.
    /// </summary>
    private readonly ProjectComponentBase[] components;
    private bool hasChanged;

    public event EventHandler Changed;

    /// <summary>
    /// CreationDate starts at the current UTC time, and loading may overwrite it.
    /// </summary>
    private RalriVioProject(bool isRalriVio, ProjectFiles files)
    {
      Files = files ?? throw new ArgumentNullException(nameof(files));
      CreationDate = DateTime.UtcNow;
      Anemometer = new AnemometerComponent(this);
      Inclinometer = new InclinometerComponent(this);
      Elastometer = new ElastometerComponent(this);
      GPS = new GpsComponent(this);
      RalriVio = new RalriVioComponent(this, isRalriVio);
      // Built after all component properties, so the array holds the same instances the properties
      // expose.
      components = new ProjectComponentBase[] { Anemometer, Inclinometer, Elastometer, GPS, RalriVio };
    }

    public static RalriVioProject CreateNew(bool isRalriVio, string extractionDirPath)
    {
      var files = new ProjectFiles(extractionDirPath);
      var project = new RalriVioProject(isRalriVio, files);
      project.Clean();
      return project;
    }

    public static RalriVioProject LoadFrom(string projectFilePath, string extractionDirPath)
    {
      // Starts from a clean CalvoRa project; the RalriVio flag comes from the loaded archive, and
      // a legacy import keeps it false.
      var project = CreateNew(false, extractionDirPath);
      if (IsLegacyProjectFormat(projectFilePath))
      {
        using (var fileStream = File.OpenRead(projectFilePath))
          project.ImportLegacyProjectFormat(fileStream);
      }
      else
      {
        // The instance LoadFrom cleans again before extracting, so a second reset follows the one
        // done by CreateNew.
        project.LoadFrom(projectFilePath);
      }
      return project;
    }

    private static bool IsLegacyProjectFormat(string filePath)
    {
      // Scans the zip entries and stops at the first entry whose path matches project.json.
      var sharpZipLibFactory = SharpZipLibFactory.Default;
      var dotNetStorage = new DotNetStorage(Path.GetDirectoryName(filePath));
      var zipFilePath = dotNetStorage.RootDirectory.Combine(Path.GetFileName(filePath));
      using (var zipFileStream = dotNetStorage.OpenRead(zipFilePath))
      using (var zipReader = sharpZipLibFactory.ReadFrom(zipFileStream))
      {
        while (zipReader.Read())
        {
          if (ZipPath.Comparer.Equals("project.json", zipReader.Path))
          {
            using (var projectFileStream = zipReader.OpenFile())
            using (var jsonReader = new JsonTextReader(new StreamReader(projectFileStream)))
            {
              // With DateParseHandling.None, date-like strings stay as plain strings while the
              // token is loaded.
              jsonReader.DateParseHandling = DateParseHandling.None;
              var json = JToken.Load(jsonReader);
              try
              {
                // The cast sits inside the try, so a missing or non-integer version becomes a
                // FormatException that keeps the cause as its inner exception. Only 1 returns
                // true; any other number goes to LoadFrom, which accepts only 2.
                int projectVersion = (int) json["ProjectVersion"];
                return projectVersion == 1;
              }
              catch (Exception ex)
              {
                throw new FormatException("Version number could not be parsed!", ex);
              }
            }
          }
        }
      }
      // Reached when the archive has no project.json entry.
      throw new FormatException("Invalid file format: project.json not found!");
    }

    private void ImportLegacyProjectFormat(Stream legacyProjectFileStream)
    {
      using (var legacyProject = LegacyCalvoRaProject.LoadFrom(legacyProjectFileStream))
      {
        CreationDate = legacyProject.CreationDate;
        // Values are copied through the setters, so they are validated, and an invalid legacy
        // value throws and aborts the import.
        RalriVio.TreeLocation = legacyProject.TreeLocation;
        RalriVio.ReferenceWindSpeedInKmh = legacyProject.ReferenceWindSpeedInKmh;
        RalriVio.StatisticalWindowLength = legacyProject.StatisticalWindowLength;
        RalriVio.MaxMergeError = legacyProject.MaxMergeError;
        // One scratch folder inside the extraction directory is reused for both kinds of sensor
        // files.
        string tempDirectory = Path.Combine(Files.ExtractedFilesDir, "tmp_legacy_raw_data");
        try
        {
          Directory.CreateDirectory(tempDirectory);
          var tempStorage = new DotNetStorage(tempDirectory);
          legacyProject.GetRawAnemometerFiles(tempStorage, tempStorage.RootDirectory);
          Anemometer.AddRawData(tempDirectory, legacyProject.AnemometerFileFormat, legacyProject.AnemometerUtcOffset);
          // The folder is emptied between the two copies, so the second AddRawData sees only the
          // inclinometer or GPS files written afterwards.
          if (Directory.Exists(tempDirectory))
          {
            Directory.Delete(tempDirectory, true);
            Directory.CreateDirectory(tempDirectory);
          }
          legacyProject.GetRawInclinometerOrGpsFiles(tempStorage, tempStorage.RootDirectory);
          Inclinometer.AddRawData(tempDirectory, legacyProject.InclinometerFileFormat, legacyProject.InclinometerUtcOffset);
          GPS.SetFileFormat(legacyProject.GpsFileFormat);
        }
        finally
        {
          // Cleanup errors are swallowed so they cannot replace an exception thrown by the import
          // itself.
          try
          {
            if (Directory.Exists(tempDirectory))
              Directory.Delete(tempDirectory, true);
          }
          catch
          {
            // Ignored
          }
        }
      }
    }

    private void Clean()
    {
      Files.CleanExtractionDir(false);
      foreach (var component in components)
        component.OnNew();
    }

    private void LoadFrom(string filePath)
    {
      Clean();
      Files.ExtractFrom(filePath);
      var projectJson = Files.ReadJsonFrom("project.json");
      // Only version 2 is accepted; version 1 archives reach ImportLegacyProjectFormat instead.
      int format = (int) projectJson["ProjectVersion"];
      if (format != 2)
        throw new FormatException($"Unknown project format version! ({format})");
      // The stored creation date is kept; a file without one keeps the current time.
      var creationDate = (DateTime?) projectJson["creationDate"];
      if (creationDate.HasValue)
        CreationDate = creationDate.Value.ToUniversalTime();
      var componentsJson = (JArray) projectJson["components"];
      foreach (var component in components)
      {
        // Components are matched to index entries by "name". A component with no entry keeps its
        // OnNew defaults.
        var jsonToken = componentsJson.FirstOrDefault(obj => string.Equals((string) obj["name"], component.Name, StringComparison.Ordinal));
        if (jsonToken != null)
        {
          format = (int) jsonToken["version"];
          // The variable now holds the component's own JSON; a null result is treated as a file
          // missing from the archive.
          projectJson = Files.ReadJsonFrom(component.RelativeComponentJsonPath);
          if (projectJson == null)
            throw new FormatException($"File missing from project archive! ({component.RelativeComponentJsonPath})");
          component.OnLoad(projectJson, format);
        }
      }
    }

    public ProjectFiles Files { get; }

    public bool HasChanged
    {
      get => hasChanged;
      // Setting the same value again does nothing, so setting true twice raises Changed only once.
      internal set
      {
        if (hasChanged == value)
          return;
        hasChanged = value;
        Changed?.Invoke(this, EventArgs.Empty);
      }
    }
    public DateTime CreationDate { get; private set; }
    public RalriVioComponent RalriVio { get; }
    public AnemometerComponent Anemometer { get; }
    public InclinometerComponent Inclinometer { get; }
    public ElastometerComponent Elastometer { get; }
    public GpsComponent GPS { get; }

    /// <summary>
    /// Only required components can block saving; non-required ones are left out of the archive by
    /// SaveTo.
    /// </summary>
    public bool CanSave
    {
      get
      {
        foreach (var component in components)
        {
          if (!component.CanSave && component.IsRequiredComponent)
            return false;
        }
        return true;
      }
    }

    public void MarkAsUnchanged() => HasChanged = false;

    public void SaveTo(string filePath, string[] blacklist = null, string[] whitelist = null)
    {
      if (string.IsNullOrEmpty(filePath))
        throw new ArgumentException("Invalid file path!");
      if (!CanSave)
        throw new InvalidOperationException("Project is not in a saveable state!");
      JArray array = new JArray();
      JObject projectJson;
      // An entry such as "gps/" excludes that component's whole folder; the caller's blacklist is
      // appended later.
      var blacklist2 = new System.Collections.Generic.List<string>();
      foreach (var component in this.components)
      {
        if (!component.CanSave)
        {
          blacklist2.Add(component.Name + "/");
          continue;
        }

        int version;
        projectJson = component.OnSave(out version);
        Files.WriteJsonTo(component.RelativeComponentJsonPath, projectJson);
        // Both "type" and "name" get the component's Name, and LoadFrom matches on "name".
        array.Add(new JObject(
          new JProperty("type", component.Name),
          new JProperty("name", component.Name),
          new JProperty("version", version)));
      }
      projectJson = new JObject(
        new JProperty("ProjectVersion", 2),
        new JProperty("creationDate", ProjectArchive.ToUtcDateTimeSecondsString(CreationDate)),
        new JProperty("components", array));
      Files.WriteJsonTo("project.json", projectJson);
      if (blacklist != null)
        blacklist2.AddRange(blacklist);
      // HasChanged is left untouched here; callers reset it with MarkAsUnchanged.
      Files.SaveTo(filePath, blacklist2.ToArray(), whitelist);
    }

    /// <summary>
    /// Returns null when the project cannot save. Otherwise it returns the path of a temp file
    /// named after the current UTC time, with colons replaced by underscores and ending in the K
    /// zone designator.
    /// </summary>
    public string SaveLeanProjectCopy()
    {
      if (!CanSave)
        return null;
      var fileName = DateTime.UtcNow.ToString("yyyy-MM-ddTHH_mm_ssK", CultureInfo.InvariantCulture) + ".leanfdr";
      var tempFilePath = Path.Combine(Path.GetTempPath(), fileName);
      try
      {
        string anemometerHash, inclinometerHash;
        JObject projectJson;
        bool hashMismatch;
        // Records hashes of the raw data folders that the blacklist below leaves out of the lean
        // copy.
        anemometerHash = Anemometer.GetDirectoryHash(out hashMismatch);
        inclinometerHash = Inclinometer.GetDirectoryHash(out hashMismatch);
        projectJson = new JObject(
          new JProperty("anemometer/raw_data/", anemometerHash),
          new JProperty("inclinometer/raw_data/", inclinometerHash));
        Files.WriteJsonTo("dirhashes.json", projectJson);
        SaveTo(
          filePath: tempFilePath,
          blacklist: new[] {
              "anemometer/raw_data/",
              "anemometer/parsed_data.msgpack",
              "inclinometer/raw_data/",
              "inclinometer/parsed_data.msgpack",
              "elastometer/raw_data/",
              "elastometer/parsed_data.msgpack",
              "gps/raw_data/",
              "gps/parsed_data.msgpack"});        
        return tempFilePath;
      }
      catch
      {
        // On failure the partial temp file is removed and the original exception is rethrown.
        try
        {
          if (File.Exists(tempFilePath))
            File.Delete(tempFilePath);
        }
        catch
        {
          // Ignored
        }
        throw;
      }
      finally
      {
        try
        {
          // dirhashes.json is deleted from the extraction directory in every case, so it does not
          // stay in later full saves.
          var dirhashesPath = Path.Combine(Files.ExtractedFilesDir, "dirhashes.json");
          if (File.Exists(dirhashesPath))
            File.Delete(dirhashesPath);
        }
        catch
        {
          // Ignored.
        }
      }
    }

  }
}
