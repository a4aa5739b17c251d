/*
 * Holds a project's elastometer settings (the raw file format name, two calibration coefficients
 * and a UTC offset) and stores them as a versioned JSON object. SetFileFormat validates and sets
 * the coefficients, and CanSave allows saving only once a format name is set and both coefficients
 * pass the binary parser's validity check. OnLoad accepts only format version 1. The static helper
 * sets up the binary or the Pak elastometer parser with the coefficients and parses a whole
 * directory.
 */
using System;
using System.Globalization;
using CalvoRa.Model.Common.FileFormats;
using static CalvoRa.Model.Common.FileFormats.InclinometerElastometerPak;
using Zennorio.Core;
using Newtonsoft.Json.Linq;

namespace CalvoRa.Model.Common.Project
{
	public class ElastometerComponent : ProjectComponentBase
	{
		private const int FormatVersion = 1;
		private const string CalibrationCoefficient1Key = "calibrationCoefficient1";
		private const string CalibrationCoefficient2Key = "calibrationCoefficient2";
		private string rawFileFormat;
		private TimeSpan utcOffset = TimeSpan.Zero;
		/// <summary>
		/// NaN marks coefficients not yet set by SetFileFormat or OnLoad, and OnNew restores that
		/// state.
		/// </summary>
		private double c1 = Double.NaN;
		private double c2 = Double.NaN;

		internal ElastometerComponent(RalriVioProject project) : base(project, "elastometer")
		{
		}

		// pode gravar o arquivo de projeto somente quando páginas que adicionam elementos são configuradas corretamente
		public override bool CanSave => !String.IsNullOrEmpty(RawFileFormat) &&
										FileFormats.InclinometerElastometerBin.ElastometerParser.IsValidCalibrationCoefficient(C1) &&
										FileFormats.InclinometerElastometerBin.ElastometerParser.IsValidCalibrationCoefficient(C2);

		protected internal override bool IsRequiredComponent => false;

		protected internal override void OnNew()
		{
			rawFileFormat = null;
			utcOffset = TimeSpan.Zero;
			c1 = Double.NaN;
			c2 = Double.NaN;
		}

		protected internal override JObject OnSave(out int formatVersion)
		{
			formatVersion = FormatVersion;
			// The offset is written as two-digit hours and minutes, so 1 h 30 min becomes "01:30",
			// and OnLoad parses back the same pattern.
			return new JObject(
				new JProperty("rawFileFormat", RawFileFormat),
				new JProperty("utcOffset", UtcOffset.ToString("hh\\:mm", CultureInfo.InvariantCulture)),
				new JProperty(ElastometerComponent.CalibrationCoefficient1Key, C1),
				new JProperty(ElastometerComponent.CalibrationCoefficient2Key, C2)
			);
		}

		protected internal override void OnLoad(JObject json, int versionFound)
		{
			// Any other version stops the load before fields change, naming both the expected and
			// the found version.
			if (versionFound != FormatVersion)
			{
				throw new FormatException(String.Format("Unexpected format! (expected: {0}; found: {1})", FormatVersion, versionFound));
			}

			rawFileFormat = (string)json["rawFileFormat"];
			utcOffset = TimeSpan.ParseExact((string)json["utcOffset"], "hh\\:mm", CultureInfo.InvariantCulture, TimeSpanStyles.None);
			c1 = (double)json[ElastometerComponent.CalibrationCoefficient1Key];
			c2 = (double)json[ElastometerComponent.CalibrationCoefficient2Key];
		}

		public string RawFileFormat => rawFileFormat;

		public TimeSpan UtcOffset => utcOffset;

		public double C1 => c1;

		public double C2 => c2;

		public void SetFileFormat(double c1, double c2, string fileFormat)
		{
			// Both coefficients are checked before any field is assigned, so a rejected c2 leaves
			// the earlier c1 unchanged.
			if (!FileFormats.InclinometerElastometerBin.ElastometerParser.IsValidCalibrationCoefficient(c1))
			{
				throw new ArgumentException($"Invalid value: {c1.ToString("R", CultureInfo.InvariantCulture)}");
			}
			if (!FileFormats.InclinometerElastometerBin.ElastometerParser.IsValidCalibrationCoefficient(c2))
			{
				throw new ArgumentException($"Invalid value: {c2.ToString("R", CultureInfo.InvariantCulture)}");
			}

			this.c1 = c1;
			this.c2 = c2;
			rawFileFormat = fileFormat;
			// Any loaded offset is replaced by DiscardPrecision applied to a zero offset with a
			// 10-minute step (TicksPerMinute * 10).
			utcOffset = InclinometerComponent.DiscardPrecision(TimeSpan.Zero, TimeSpan.TicksPerMinute * 10);
			// Called only after all four fields are updated.
			MarkAsChanged();
		}

		internal static ElastometerData[] ParseCombinedInclinometerElastometerData(IPlatformStorage storage,
			IStoragePath directoryPath, out ParsingErrorCollection parsingErrors, double c1, double c2,
			string formatName)
		{
			if (directoryPath == null || !directoryPath.IsDirectory)
			{
				throw new ArgumentException("Invalid directory!");
			}

			// The directory is always parsed with a zero UTC offset, not the component's stored
			// offset.
			var utcOffset = TimeSpan.Zero;

			MultiFileParserBase<ElastometerData> parser;

			// Only a name equal to the binary format under the factory's comparer picks the binary
			// parser, and every other name falls to the Pak branch.
			if (ParserFactory.FileFormatNameComparer.Equals(formatName,
				FileFormats.InclinometerElastometerBin.ElastometerParser.FormatName))
			{
				var parserBin = (FileFormats.InclinometerElastometerBin.ElastometerParser) ParserFactory.GetElastometerParser(formatName);
				parserBin.C1 = c1;
				parserBin.C2 = c2;
				parser = parserBin;
			}
			else // Parser Pak
			{
				// ElastometerParser here is the Pak type brought in by the static using of
				// InclinometerElastometerPak.
				var parserPak = (ElastometerParser) ParserFactory.GetElastometerParser(formatName);
				parserPak.C1 = c1;
				parserPak.C2 = c2;
				parser = parserPak;
			}

			return parser.ParseDirectory(storage, directoryPath, utcOffset, out parsingErrors);
		}
	}
}
