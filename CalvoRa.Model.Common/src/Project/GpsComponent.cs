/*
 * Holds the project's GPS file-format choice, persisted as JSON version 1, and offers a static
 * parse entry point. It imports no raw files of its own; InclinometerComponent.ReParseRawData
 * calls ParseData on GPS content detected in the inclinometer folder.
 */
using System;
using Zennorio.Core;
using CalvoRa.Model.Common.FileFormats;
using Newtonsoft.Json.Linq;

namespace CalvoRa.Model.Common.Project
{
    public class GpsComponent : ProjectComponentBase
    {
        internal GpsComponent(RalriVioProject project) : base(project, "gps")
        {
        }

        /// <summary>
        /// Saveability depends on a chosen format, not on HasRawData as in the anemometer and
        /// inclinometer components.
        /// </summary>
        public override bool CanSave => !string.IsNullOrEmpty(RawFileFormat);

        protected internal override bool IsRequiredComponent => false;

        protected internal override void OnNew()
        {
            rawFileFormat = null;
        }

        protected internal override JObject OnSave(out int formatVersion)
        {
            formatVersion = FormatVersion;
            var json = new JObject(
                new JProperty("rawFileFormat", rawFileFormat)
            );
            return json;
        }

        protected internal override void OnLoad(JObject json, int versionFound)
        {
            if (versionFound != FormatVersion)
                throw new FormatException(string.Format("Unexpected format! (expected: {0}; found: {1})",
                    FormatVersion, versionFound));
            rawFileFormat = (string)json["rawFileFormat"];
        }

        private const int FormatVersion = 1;

        private string rawFileFormat;

        public string RawFileFormat => rawFileFormat;

        /// <summary>
        /// Any string, null included, is accepted without validation, and the project is marked
        /// changed even if the value is the same.
        /// </summary>
        public void SetFileFormat(string fileFormat)
        {
            rawFileFormat = fileFormat;
            MarkAsChanged();
        }

        internal static GpsCoordinate[] ParseData(IPlatformStorage storage, IStoragePath directoryPath,
            string rawFileFormat, out ParsingErrorCollection parsingErrors)
        {
            // A null path and a non-directory path both raise ArgumentException.
            if ((object)directoryPath == null || !directoryPath.IsDirectory)
                throw new ArgumentException("Invalid directory!");

            // An unusable format name yields null data and null errors instead of throwing.
            if (ParserFactory.IsInvalidFileFormat(rawFileFormat))
            {
                parsingErrors = null;
                return null;
            }

            var parser = ParserFactory.GetGpsParser(rawFileFormat);
            // GPS parsing always receives TimeSpan.Zero as its offset.
            var output = parser.ParseDirectory(storage, directoryPath, TimeSpan.Zero, out parsingErrors);

            return output;
        }
    }
}
