/*
 * Holds the project-level settings of a RalriVio project (tree location and species, reference
 * wind speed, window and merge-error spans, a selected time range and an out-of-leaf flag) and
 * converts them to and from one JSON object. OnNew sets the defaults. OnSave writes every setting
 * under format version 3. OnLoad upgrades older versions step by step and then reads each value
 * through the property setters, so loaded data gets the same checks and normalization as user
 * edits. Each setter marks the component changed only when the stored value actually differs.
 * Whether the component can be saved depends on the tree species together with the other
 * components of the owning project.
 */
using System;
using System.Globalization;
using System.Linq;
using Zennorio.Taxonomy2;
using Mechanical3.DataStores;
using Newtonsoft.Json.Linq;

namespace CalvoRa.Model.Common.Project
{
    /// <summary>
    /// RalriVioComponent is a component for <see cref="RalriVioProject"/> that stores inforamtion and settings for the project.
    /// 
    /// Data is deserialized in a special way to keep backward comptability with the given format version.
    /// </summary>
    public class RalriVioComponent : ProjectComponentBase
    {
        #region Constants

        /// <summary>
        /// Written with every save and used as the highest version OnLoad accepts; a stored version
        /// above this value is rejected on load.
        /// </summary>
        private const int FormatVersion = 3;

        private const string TreeLocationKey = "treeLocation";
        private const string TreeSpeciesKey = "treeSpecies";
        private const string ReferenceWindSpeedInKmhKey = "referenceWindSpeedInKmh";
        private const string StatisticalWindowLengthKey = "statisticalWindowLength";
        private const string MaxMergeErrorKey = "maxMergeError";
        private const string IsRalriVioKey = "isRalriVio";

        /// <summary>
        /// Escaped TimeSpan custom format with hours, minutes, seconds and milliseconds and no days
        /// field; 90 seconds is written as 00:01:30.000, and the same format string is used with
        /// ParseExact on load.
        /// </summary>
        private const string MillisecondsTimeFormat = "hh\\:mm\\:ss\\.fff";

        private const string SelectedTimeRangeMinKey = "selectedTimeRangeMin";
        private const string SelectedTimeRangeMaxKey = "selectedTimeRangeMax";
        private const string IsOutOfLeafKey = "outOfLeaf";

        #endregion

        #region Fields

        private string treeLocation; // null means empty or whitespace
        private float referenceWindSpeedInKmh;
        private TimeSpan statisticalWindowLength;
        private TimeSpan maxMergeError;
        private DateTime? selectedTimeRangeMin;
        private DateTime? selectedTimeRangeMax;
        private bool _isOutOfLeaf;
        private int? _treeSpeciesId;

        #endregion

        #region Constructors and Destructors

        /// <summary>
        /// IsRalriVio has a private setter, so only this constructor and OnLoad ever set it.
        /// </summary>
        internal RalriVioComponent(RalriVioProject project, bool isRalriVio)
            : base(project, "ralriVio")
        {
            this.IsRalriVio = isRalriVio;
        }

        #endregion

        #region Properties

        private bool HasTreeSpecies => this.TreeSpeciesId.HasValue;

        private bool IsCompleteCalvoRaProject => !this.HasTreeSpecies
                                               && this.Project.Anemometer.HasRawData
                                               && this.Project.Inclinometer.HasRawData
                                               && !this.Project.Elastometer.CanSave;

        private bool IsCompleteRalriVioProject => this.HasTreeSpecies
                                               && this.Project.Anemometer.HasRawData
                                               && this.Project.Inclinometer.HasRawData
                                               && this.Project.Elastometer.CanSave;

        /// <summary>
        /// Both cases need raw anemometer and inclinometer data, and the tree species and the
        /// elastometer must agree: a species with no saveable elastometer, or a saveable
        /// elastometer with no species, makes this false. RalriVioProject.SaveTo then leaves this
        /// component out of the archive instead of failing, because IsRequiredComponent is false.
        /// </summary>
        public override bool CanSave => this.IsCompleteCalvoRaProject || this.IsCompleteRalriVioProject;

        protected internal override bool IsRequiredComponent => false;

        #endregion

        #region Methods

        /// <summary>
        /// Resets every setting to its default; RalriVioProject calls this through Clean before
        /// filling a new project or loading a stored one. Fields are written directly, so no change
        /// is marked. The span defaults come from LegacyCalvoRaProject.
        /// </summary>
        protected internal override void OnNew()
        {
            this.treeLocation = null;
            this._treeSpeciesId = null;
            this.referenceWindSpeedInKmh = 120f;
            this.statisticalWindowLength = LegacyCalvoRaProject.DefaultStatisticalWindowLength;
            this.maxMergeError = LegacyCalvoRaProject.DefaultMaxMergeError;
            this.selectedTimeRangeMin = null;
            this.selectedTimeRangeMax = null;
            this._isOutOfLeaf = false;
        }

        /// <summary>
        /// A null TreeLocation and a missing range bound are written as JSON null. The species
        /// becomes the nested object built by ToJson, the spans use MillisecondsTimeFormat, and the
        /// range bounds go through ISO8601Converter.SecondsPrecision.
        /// </summary>
        protected internal override JObject OnSave(out int formatVersion)
        {
            formatVersion = FormatVersion;
            return new JObject
            {
                new JProperty(IsRalriVioKey, this.IsRalriVio),
                new JProperty(TreeLocationKey, this.TreeLocation),
                new JProperty(TreeSpeciesKey, ToJson(this.TreeSpeciesId)),
                new JProperty(ReferenceWindSpeedInKmhKey, this.ReferenceWindSpeedInKmh),
                new JProperty(StatisticalWindowLengthKey, this.StatisticalWindowLength.ToString(MillisecondsTimeFormat, CultureInfo.InvariantCulture)),
                new JProperty(MaxMergeErrorKey, this.MaxMergeError.ToString(MillisecondsTimeFormat, CultureInfo.InvariantCulture)),
                new JProperty(SelectedTimeRangeMinKey, this.SelectedTimeRangeMin.HasValue ? ISO8601Converter.SecondsPrecision.ToString(this.SelectedTimeRangeMin.Value) : null),
                new JProperty(SelectedTimeRangeMaxKey, this.SelectedTimeRangeMax.HasValue ? ISO8601Converter.SecondsPrecision.ToString(this.SelectedTimeRangeMax.Value) : null),
                new JProperty(IsOutOfLeafKey, this.IsOutOfLeaf),
            };
        }

        protected internal override void OnLoad(JObject json, int versionFound)
        {
            // Only versions 1 through 3 are accepted; 0, a negative value or a newer file throws
            // before any field is touched.
            if (versionFound < 1 || versionFound > FormatVersion)
            {
                throw new FormatException($"Unexpected format! (expected: {FormatVersion}; found: {versionFound})");
            }

            // Version 1 had no isRalriVio flag; it is inferred from whether a tree species was
            // stored. The version is then raised so the version 2 upgrade below also runs.
            if (versionFound == 1)
            {
                json[IsRalriVioKey] = !IsNull(json[TreeSpeciesKey]);
                versionFound++;
            }

            // Version 2 had no selected time range, so both bounds are set to null and read below
            // as no selection; a version 1 file also reaches this step after the increment above.
            if (versionFound == 2)
            {
                json[SelectedTimeRangeMinKey] = null;
                json[SelectedTimeRangeMaxKey] = null;
            }

            // Each value goes through its property setter, so a stored value that breaks a setter
            // rule throws (for example a zero or negative wind speed), and each value that differs
            // from the defaults marks the component changed.
            this.IsRalriVio = (bool)json[IsRalriVioKey];
            this.TreeLocation = (string)json[TreeLocationKey];
            this.TreeSpeciesId = ParseTreeSpeciesId(json[TreeSpeciesKey]);
            this.ReferenceWindSpeedInKmh = (float)json[ReferenceWindSpeedInKmhKey];
            // A missing key casts to a null string, and ParseExact then throws, as it does for any
            // string that does not exactly match MillisecondsTimeFormat.
            this.StatisticalWindowLength = TimeSpan.ParseExact((string)json[StatisticalWindowLengthKey], MillisecondsTimeFormat, CultureInfo.InvariantCulture);
            this.MaxMergeError = TimeSpan.ParseExact((string)json[MaxMergeErrorKey], MillisecondsTimeFormat, CultureInfo.InvariantCulture);

            // A null or missing bound means no selection; a present string must parse, or loading
            // fails with the offending text in the message.
            string range = (string)json[SelectedTimeRangeMinKey];
            if (range == null)
            {
                this.SelectedTimeRangeMin = null;
            }
            else if (ISO8601Converter.SecondsPrecision.TryParse((string)json[SelectedTimeRangeMinKey], out DateTime rangeMin))
            {
                this.SelectedTimeRangeMin = rangeMin;
            }
            else
            {
                throw new FormatException($"Invalid {nameof(DateTime)} format: \"{range}\"!");
            }

            range = (string)json[SelectedTimeRangeMaxKey];
            if (range == null)
            {
                this.SelectedTimeRangeMax = null;
            }
            else if (ISO8601Converter.SecondsPrecision.TryParse((string)json[SelectedTimeRangeMaxKey], out DateTime rangeMax))
            {
                this.SelectedTimeRangeMax = rangeMax;
            }
            else
            {
                throw new FormatException($"Invalid {nameof(DateTime)} format: \"{range}\"!");
            }

            // Files without this key keep the value already present, which is false after OnNew;
            // the field is written directly, so loading this flag never marks a change.
            if (json.ContainsKey(IsOutOfLeafKey))
            {
                this._isOutOfLeaf = (bool)json[IsOutOfLeafKey];
            }
        }

        /// <summary>
        /// True only for an explicit JSON null. A missing key gives a null token, and the method
        /// returns false for it, so a version 1 file with no species key at all is inferred to be a
        /// RalriVio project.
        /// </summary>
        private static bool IsNull(JToken token)
        {
            return token?.Type == JTokenType.Null;
        }

        #endregion

        #region Newly added methods

        public bool IsRalriVio { get; private set; }

        public string TreeLocation
        {
            get => this.treeLocation;
            // Trims before the empty check, so "  Park  " is stored as "Park" and "   " as null;
            // the comparison is ordinal and so case-sensitive.
            set
            {
                // empty or whitespace is treated as null.
                value = value?.Trim();
                if (string.IsNullOrEmpty(value))
                {
                    value = null;
                }

                if (!string.Equals(this.treeLocation, value, StringComparison.Ordinal))
                {
                    this.treeLocation = value;
                    this.MarkAsChanged();
                }
            }
        }

        public float ReferenceWindSpeedInKmh
        {
            get => this.referenceWindSpeedInKmh;
            set
            {
                // Accepts only finite values above zero: 0, -5, NaN or infinity throw, while 0.1
                // is stored.
                if (float.IsNaN(value) || float.IsInfinity(value) || (value <= 0))
                {
                    throw new ArgumentOutOfRangeException();
                }
                if (this.referenceWindSpeedInKmh != value)
                {
                    this.referenceWindSpeedInKmh = value;
                    this.MarkAsChanged();
                }
            }
        }

        public TimeSpan StatisticalWindowLength
        {
            get => this.statisticalWindowLength;
            set
            {
                // The check uses the reduced value, so a span that reduces to zero is rejected
                // just like zero or a negative span.
                if (InclinometerComponent.DiscardPrecision(value, TimeSpan.TicksPerMillisecond) <= TimeSpan.Zero)
                {
                    throw new ArgumentOutOfRangeException();
                }
                // Rounds the span down to whole milliseconds before comparing, so values differing
                // only below that precision do not mark a change and stay consistent with the
                // millisecond save format.
                value = InclinometerComponent.DiscardPrecision(value, TimeSpan.TicksPerMillisecond);
                if (this.statisticalWindowLength != value)
                {
                    this.statisticalWindowLength = value;
                    this.MarkAsChanged();
                }
            }
        }

        public TimeSpan MaxMergeError
        {
            get => this.maxMergeError;
            set
            {
                // Same validation and millisecond reduction as StatisticalWindowLength.
                if (InclinometerComponent.DiscardPrecision(value, TimeSpan.TicksPerMillisecond) <= TimeSpan.Zero)
                {
                    throw new ArgumentOutOfRangeException();
                }
                value = InclinometerComponent.DiscardPrecision(value, TimeSpan.TicksPerMillisecond);
                if (this.maxMergeError != value)
                {
                    this.maxMergeError = value;
                    this.MarkAsChanged();
                }
            }
        }

        public DateTime? SelectedTimeRangeMin
        {
            get => this.selectedTimeRangeMin;
            set
            {
                // Unspecified kind is rejected because ToUniversalTime would treat it as local
                // time; Local values are converted, so the stored bound is always UTC or null.
                if (value != null && value.Value.Kind == DateTimeKind.Unspecified)
                {
                    throw new ArgumentException("DateTimeKind.Unspecified");
                }

                // this should always be UTC
                if (value != null)
                {
                    value = value.Value.ToUniversalTime();
                }

                if (this.selectedTimeRangeMin != value)
                {
                    this.selectedTimeRangeMin = value;
                    this.MarkAsChanged();
                }
            }
        }

        public DateTime? SelectedTimeRangeMax
        {
            get => this.selectedTimeRangeMax;
            set
            {
                // Same kind check and UTC conversion as SelectedTimeRangeMin; the two bounds are
                // set independently of each other.
                if (value != null && value.Value.Kind == DateTimeKind.Unspecified)
                {
                    throw new ArgumentException("DateTimeKind.Unspecified");
                }

                // this should always be UTC
                if (value != null)
                {
                    value = value.Value.ToUniversalTime();
                }

                if (this.selectedTimeRangeMax != value)
                {
                    this.selectedTimeRangeMax = value;
                    this.MarkAsChanged();
                }
            }
        }

        /// <summary>
        /// Goes through both setters, so a change is marked only if at least one bound was set.
        /// </summary>
        public void DiscardSelectedTimeRange()
        {
            this.SelectedTimeRangeMin = null;
            this.SelectedTimeRangeMax = null;
        }

        public bool IsOutOfLeaf
        {
            get => this._isOutOfLeaf;
            set
            {
                if (this._isOutOfLeaf == value)
                {
                    return;
                }
                this._isOutOfLeaf = value;
                this.MarkAsChanged();
            }
        }

        public int? TreeSpeciesId
        {
            get => this._treeSpeciesId;
            // Only the id is stored here; the species name, translations and constants are looked
            // up from the taxonomy when saving.
            set
            {
                if (this._treeSpeciesId == value)
                {
                    return;
                }

                this._treeSpeciesId = value;
                this.MarkAsChanged();
            }
        }

        private static JObject ToJson(int? treeSpeciesId)
        {
            // If the id is null or the taxonomy returns no node for it, JSON null is written, and
            // ParseTreeSpeciesId reads that null back as no species.
            TaxonomyNode treeSpecies = treeSpeciesId.HasValue ? LatestTaxonomy.GetOrWaitForDB().FindNode(treeSpeciesId.Value) : null;
            if (treeSpecies == null)
            {
                // no taxonomy selected
                return null;
            }

            return new JObject
            {
                new JProperty("id", treeSpecies.Id),
                new JProperty("latin", treeSpecies.FirstLatin),
                new JProperty("translations", new JArray(
                    treeSpecies.Translations
                        .Where(pair => pair.Value?.Count > 0)
                        .Select(pair => new JObject
                            {
                                new JProperty("language", pair.Key.Name),
                                new JProperty("translation", pair.Value.First()),
                            }))),
                new JProperty("constants", new JObject(treeSpecies.Constants.Select(pair => new JProperty(pair.Key, pair.Value)))),
            };
        }


        /// <summary>
        /// Returns null for a missing key or an explicit JSON null. Otherwise the token must be an
        /// object with an integer id, as written by ToJson, or the casts throw. Only the id is read
        /// back; the stored name, translations and constants are ignored.
        /// </summary>
        private static int? ParseTreeSpeciesId(JToken token)
        {
            if (token == null)
            {
                return default;
            }

            if (IsNull(token))
            {
                return default;
            }

            JObject obj = (JObject)token;
            int id = (int)obj["id"];
            return id;
        }

        #endregion
    }
}
