/*
 * Holds a project's tree and analysis settings as one component of RalriVioProject: location,
 * species id, reference wind speed, window length, merge error, selected UTC time range and
 * out-of-leaf flag. Each setter validates or normalizes its input and calls MarkAsChanged only
 * when the stored value actually differs, so assigning an equal value leaves the project
 * unchanged. OnNew sets defaults, OnSave writes a JSON object tagged with format version 3, and
 * OnLoad accepts versions 1 to 3, upgrading older objects in place before assigning most fields
 * through the setters. CanSave depends on the owning project's anemometer, inclinometer and
 * elastometer components and on whether a species is set.
 */
using System;
using System.Globalization;
using System.Linq;
using Zennorio.Taxonomy2;
using Newtonsoft.Json.Linq;

namespace CalvoRa.Model.Common.Project
{
  public class RalriVioComponent : ProjectComponentBase
  {
    /// <summary>
    /// OnSave reports this as the component's format version, and OnLoad accepts any version from 1
    /// up to this value.
    /// </summary>
    private const int FormatVersion = 3;
    private const string TreeLocationKey = "treeLocation";
    private const string TreeSpeciesKey = "treeSpecies";
    private const string ReferenceWindSpeedInKmhKey = "referenceWindSpeedInKmh";
    private const string StatisticalWindowLengthKey = "statisticalWindowLength";
    private const string MaxMergeErrorKey = "maxMergeError";
    private const string IsRalriVioKey = "isRalriVio";
    /// <summary>
    /// Custom TimeSpan format with escaped separators; for example, 90.5 seconds is written and
    /// parsed as "00:01:30.500".
    /// </summary>
    private const string MillisecondsTimeFormat = @"hh\:mm\:ss\.fff";
    private const string SelectedTimeRangeMinKey = "selectedTimeRangeMin";
    private const string SelectedTimeRangeMaxKey = "selectedTimeRangeMax";
    private const string IsOutOfLeafKey = "outOfLeaf";

    private string treeLocation;
    private float referenceWindSpeedInKmh;
    private TimeSpan statisticalWindowLength;
    private TimeSpan maxMergeError;
    private DateTime? selectedTimeRangeMin;
    private DateTime? selectedTimeRangeMax;
    private bool _isOutOfLeaf;
    /// <summary>
    /// Null means no species is selected, and it also decides which of the two completeness rules
    /// CanSave checks.
    /// </summary>
    private int? _treeSpeciesId;

    /// <summary>
    /// The flag given here holds until OnLoad replaces it with the stored value.
    /// </summary>
    internal RalriVioComponent(RalriVioProject project, bool isRalriVio)
      : base(project, "ralriVio")
    {
      IsRalriVio = isRalriVio;
    }

    /// <summary>
    /// The private setter is used only by the constructor and OnLoad.
    /// </summary>
    public bool IsRalriVio { get; private set; }

    public string TreeLocation
    {
      get => treeLocation;
      set
      {
        // Trimming happens before the comparison, so "  Oak " and "Oak" count as equal and mark
        // nothing; null stays null. The comparison is ordinal, so a change in case alone does
        // count as a change.
        value = value?.Trim();
        if (!string.Equals(treeLocation, value, StringComparison.Ordinal))
        {
          treeLocation = value;
          MarkAsChanged();
        }
      }
    }

    public float ReferenceWindSpeedInKmh
    {
      get => referenceWindSpeedInKmh;
      set
      {
        // NaN, both infinities, zero and negative speeds are rejected before any comparison, so no
        // such value is ever stored.
        if (float.IsNaN(value) || float.IsInfinity(value) || value <= 0.0f)
          throw new ArgumentOutOfRangeException();
        if (referenceWindSpeedInKmh != value)
        {
          referenceWindSpeedInKmh = value;
          MarkAsChanged();
        }
      }
    }

    public TimeSpan StatisticalWindowLength
    {
      get => statisticalWindowLength;
      set
      {
        if (value <= TimeSpan.Zero)
          throw new ArgumentOutOfRangeException();
        // Precision is reduced only after the positivity check, and the comparison below uses the
        // reduced value.
        value = InclinometerComponent.DiscardPrecision(value);
        if (statisticalWindowLength != value)
        {
          statisticalWindowLength = value;
          MarkAsChanged();
        }
      }
    }

    public TimeSpan MaxMergeError
    {
      get => maxMergeError;
      set
      {
        if (value <= TimeSpan.Zero)
          throw new ArgumentOutOfRangeException();
        // Same validation and precision handling as StatisticalWindowLength.
        value = InclinometerComponent.DiscardPrecision(value);
        if (maxMergeError != value)
        {
          maxMergeError = value;
          MarkAsChanged();
        }
      }
    }

    public DateTime? SelectedTimeRangeMin
    {
      get => selectedTimeRangeMin;
      set
      {
        // Null passes as if it were Utc. Unspecified is rejected because ToUniversalTime would
        // treat it as local time.
        if ((value.HasValue ? value.GetValueOrDefault().Kind : DateTimeKind.Utc) == DateTimeKind.Unspecified)
          throw new ArgumentException("DateTimeKind.Unspecified");
        if (value.HasValue)
        {
          var valueOrDefault = value.GetValueOrDefault();
          // Local values are converted here, so the stored bound is always UTC.
          value = valueOrDefault.ToUniversalTime();
        }
        var nullable = selectedTimeRangeMin;
        var selectedTimeRangeMax = value;
        // Equal when both are null or both hold the same ticks; in that case the method returns
        // without calling MarkAsChanged.
        if (nullable.HasValue == selectedTimeRangeMax.HasValue && (!nullable.HasValue || (nullable.GetValueOrDefault() == selectedTimeRangeMax.GetValueOrDefault())))
          return;
        this.selectedTimeRangeMin = value;
        MarkAsChanged();
      }
    }

    public DateTime? SelectedTimeRangeMax
    {
      get => selectedTimeRangeMax;
      set
      {
        // Same Kind check and UTC conversion as SelectedTimeRangeMin.
        if ((value.HasValue ? value.GetValueOrDefault().Kind : DateTimeKind.Utc) == DateTimeKind.Unspecified)
          throw new ArgumentException("DateTimeKind.Unspecified");
        if (value.HasValue)
        {
          var valueOrDefault = value.GetValueOrDefault();
          value = valueOrDefault.ToUniversalTime();
        }
        var nullable = selectedTimeRangeMax;
        var nullable2 = value;
        if (nullable.HasValue == nullable2.HasValue && (!nullable.HasValue || (nullable.GetValueOrDefault() == nullable2.GetValueOrDefault())))
          return;
        selectedTimeRangeMax = value;
        MarkAsChanged();
      }
    }

    public bool IsOutOfLeaf
    {
      get => _isOutOfLeaf;
      set
      {
        if (_isOutOfLeaf == value)
          return;
        _isOutOfLeaf = value;
        MarkAsChanged();
      }
    }

    public int? TreeSpeciesId
    {
      get => _treeSpeciesId;
      set
      {
        var treeSpeciesId = _treeSpeciesId;
        var nullable = value;
        // GetValueOrDefault alone would make null and 0 look equal, so the HasValue check keeps
        // them apart.
        if ((treeSpeciesId.GetValueOrDefault() == nullable.GetValueOrDefault()) && (treeSpeciesId.HasValue == nullable.HasValue))
          return;
        _treeSpeciesId = value;
        MarkAsChanged();
      }
    }

    private bool HasTreeSpecies => TreeSpeciesId.HasValue;

    /// <summary>
    /// A CalvoRa project is complete without a species and with no savable strain data; the
    /// species and strain data must be present or absent together.
    /// </summary>
    private bool IsCompleteCalvoRaProject => !HasTreeSpecies && Project.Anemometer.HasRawData && Project.Inclinometer.HasRawData && !Project.Elastometer.CanSave;

    /// <summary>
    /// A RalriVio project needs a species and savable strain data on top of wind and tilt raw data.
    /// </summary>
    private bool IsCompleteRalriVioProject => HasTreeSpecies && Project.Anemometer.HasRawData && Project.Inclinometer.HasRawData && Project.Elastometer.CanSave;

    /// <summary>
    /// The component can save in either of two shapes. For example, wind and tilt raw data with
    /// species 5 but no savable strain data matches neither, so CanSave is false.
    /// </summary>
    public override bool CanSave => IsCompleteCalvoRaProject || IsCompleteRalriVioProject;

    /// <summary>
    /// Because the component is not required, project-level CanSave ignores it; SaveTo instead
    /// leaves it out of the archive when CanSave is false.
    /// </summary>
    protected internal override bool IsRequiredComponent => false;

    private static JObject ToJson(int? treeSpeciesId)
    {
      // The id is looked up in the taxonomy database. An unknown id yields null, so the species is
      // saved as JSON null.
      var taxonomyNode = treeSpeciesId.HasValue ? LatestTaxonomy.GetOrWaitForDB().FindNode(treeSpeciesId.GetValueOrDefault()) : null;
      if (taxonomyNode == null)
        return null;
      return new JObject(
        new JProperty("id", taxonomyNode.Id),
        new JProperty("latin", taxonomyNode.FirstLatin),
        new JProperty("translations", new JArray(taxonomyNode.Translations.Where(pair => pair.Value?.Count > 0).Select(pair => new JObject(
          new JProperty("language", pair.Key.Name),
          new JProperty("translation", pair.Value.First()))).ToArray())),
        new JProperty("constants", new JObject(taxonomyNode.Constants.Select(pair => new JProperty(pair.Key, pair.Value)).ToArray())));
    }

    private static int? ParseTreeSpeciesId(JToken token)
    {
      // A missing token and a JSON null both mean no species. Otherwise only "id" is read back,
      // and the rest of the saved taxonomy node is ignored.
      if (token == null || IsNull(token))
        return null;
      var json = (JObject) token;
      int? nullable = json["id"].Value<int?>();
      return nullable;
    }

    /// <summary>
    /// Fields are set directly, bypassing the setters, so resetting marks nothing as changed. The
    /// reference wind speed defaults to 120 km/h.
    /// </summary>
    protected internal override void OnNew()
    {
      treeLocation = null;
      _treeSpeciesId = null;
      referenceWindSpeedInKmh = 120f;
      statisticalWindowLength = LegacyCalvoRaProject.DefaultStatisticalWindowLength;
      maxMergeError = LegacyCalvoRaProject.DefaultMaxMergeError;
      selectedTimeRangeMin = null;
      selectedTimeRangeMax = null;
      _isOutOfLeaf = false;
    }

    /// <summary>
    /// Time spans are stored as text in MillisecondsTimeFormat, and range bounds as ISO 8601
    /// strings through the seconds-precision converter; a null bound is written as JSON null.
    /// </summary>
    protected internal override JObject OnSave(out int formatVersion)
    {
      formatVersion = FormatVersion;
      return new JObject(
          new JProperty(IsRalriVioKey, IsRalriVio),
          new JProperty(TreeLocationKey, TreeLocation),
          new JProperty(TreeSpeciesKey, ToJson(TreeSpeciesId)),
          new JProperty(ReferenceWindSpeedInKmhKey, ReferenceWindSpeedInKmh),
          new JProperty(StatisticalWindowLengthKey, StatisticalWindowLength.ToString(MillisecondsTimeFormat, CultureInfo.InvariantCulture)),
          new JProperty(MaxMergeErrorKey, MaxMergeError.ToString(MillisecondsTimeFormat, CultureInfo.InvariantCulture)),
          new JProperty(SelectedTimeRangeMinKey, selectedTimeRangeMin.HasValue ? Mechanical3.DataStores.ISO8601Converter.SecondsPrecision.ToString(selectedTimeRangeMin.Value) : null),
          new JProperty(SelectedTimeRangeMaxKey, selectedTimeRangeMax.HasValue ? Mechanical3.DataStores.ISO8601Converter.SecondsPrecision.ToString(selectedTimeRangeMax.Value) : null),
          new JProperty(IsOutOfLeafKey, IsOutOfLeaf));
    }

    protected internal override void OnLoad(JObject json, int versionFound)
    {
      // A version of 0 or below, or above 3, throws before the JSON is touched.
      if (versionFound < 1 || versionFound > FormatVersion)
        throw new FormatException($"Unexpected format! (expected: {FormatVersion}; found: {versionFound})");
      // Version 1 had no RalriVio flag, so it is derived from whether a species was stored.
      if (versionFound == 1)
      {
        json[IsRalriVioKey] = !IsNull(json[TreeSpeciesKey]);
        // The version is bumped so that a version 1 object also goes through the version 2 step
        // below.
        ++versionFound;
      }
      if (versionFound == 2)
      {
        // Versions before 3 had no selected range. Explicit nulls make the reads below produce
        // null instead of failing.
        json[SelectedTimeRangeMinKey] = null;
        json[SelectedTimeRangeMaxKey] = null;
      }

      // These assignments go through the setters, so an invalid stored value throws and a
      // differing value marks the project as changed.
      IsRalriVio = (bool) json[IsRalriVioKey];
      TreeLocation = (string) json[TreeLocationKey];
      TreeSpeciesId = ParseTreeSpeciesId(json[TreeSpeciesKey]);
      ReferenceWindSpeedInKmh = (float) json[ReferenceWindSpeedInKmhKey];
      StatisticalWindowLength = TimeSpan.ParseExact((string) json[StatisticalWindowLengthKey], MillisecondsTimeFormat, CultureInfo.InvariantCulture);
      MaxMergeError = TimeSpan.ParseExact((string) json[MaxMergeErrorKey], MillisecondsTimeFormat, CultureInfo.InvariantCulture);
      // The range bounds are assigned directly to the fields, so the setters' Kind check and UTC
      // conversion are skipped here.
      string text = (string) json[SelectedTimeRangeMinKey];
      if (text == null)
        selectedTimeRangeMin = null;
      else if (!Mechanical3.DataStores.ISO8601Converter.SecondsPrecision.TryParse(text, out var result))
        throw new FormatException("Invalid DateTime format: \"" + text + "\"!");
      else
        selectedTimeRangeMin = result;
      text = (string) json[SelectedTimeRangeMaxKey];
      if (text == null)
        selectedTimeRangeMax = null;
      else if (!Mechanical3.DataStores.ISO8601Converter.SecondsPrecision.TryParse(text, out var result))
        throw new FormatException("Invalid DateTime format: \"" + text + "\"!");
      else
        selectedTimeRangeMax = result;
      // Objects without this key keep the false default set by OnNew.
      if (!json.ContainsKey(IsOutOfLeafKey))
        return;
      _isOutOfLeaf = (bool) json[IsOutOfLeafKey];
    }

    /// <summary>
    /// Only an explicit JSON null counts. A missing token maps to None and returns false, so
    /// callers check for null separately.
    /// </summary>
    private static bool IsNull(JToken token) => (token?.Type ?? JTokenType.None) == JTokenType.Null;

    /// <summary>
    /// Goes through the setters, so the project is marked as changed only if a bound was set.
    /// </summary>
    public void DiscardSelectedTimeRange()
    {
      SelectedTimeRangeMin = null;
      SelectedTimeRangeMax = null;
    }
  }
}
