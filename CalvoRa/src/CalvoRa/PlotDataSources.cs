/*
 * Loads a project's anemometer and inclinometer recordings once and turns them into the read-only
 * arrays and plot series the UI shows. LoadFrom re-parses both sensors, shifts their timestamps
 * onto a common time range, and builds wind and inclination plots. It builds elastometer plots
 * only when there are enough samples, reduces the GPS samples to one position and merges both
 * parsers' errors. It then drops its references to the large intermediate arrays, forces a
 * compacting collection and hands everything to the private constructor, which checks the required
 * parts before storing them.
 */
using CalvoRa.Model.Common;
using CalvoRa.Model.Common.FileFormats;
using CalvoRa.Model.Common.Project;
using Zennorio.DDAR;
using Zennorio.DDAR.DataTypes;
using Mechanical3.Core;
using System;
using System.IO.Compression;
using System.Linq;
using System.Runtime;
using System.Windows.Controls;
using System.Windows.Forms;

namespace CalvoRa {
	/// <summary>
	/// The constructor demands elastometer plots only when elastometer data is given; LoadFrom
	/// leaves all elastometer members null otherwise.
	/// </summary>
	public class PlotDataSources {
		/// <summary>
		/// Inclinometer axis format, chosen by GetInclinoAxis from the PAK entry kind or the parser
		/// format name.
		/// </summary>
		public enum InclinometerAxisFormat {
			Meas = 0,
			FI = 1
		}

		private PlotDataSources(AnemometerData[] rawAnemometerData, StaticPlotData windSpeedPlot, StaticPlotData windDirectionPlot,
								InclinometerData[] filteredInclinometerData, StaticPlotData inclinoXPlot, StaticPlotData inclinoYPlot, StaticPlotData inclinoTotalPlot, InclinometerAxisFormat inclinoAxisFormat, InclinometerData[] culledInclinoData,
								ElastometerData[] filteredElastometerData, StaticPlotData elasto1Plot, StaticPlotData elasto2Plot, StaticPlotData elastoTotalPlot, bool hasTooShortElastometerDuration, TimeSpan? invalidElastometerDuration,
								 GpsCoordinate? gpsData,
								ParsingErrorCollection combinedParsingErrors) {
			// Anemometer data and both inclinometer arrays must be non-empty; the enum check also
			// rejects values cast from integers outside Meas and FI.
			if(rawAnemometerData == null || rawAnemometerData.Length == 0) { throw new ArgumentException("No anemometer data!"); }
			RawAnemometerData = rawAnemometerData;

			WindSpeedPlot = windSpeedPlot ?? throw new ArgumentNullException(nameof(windSpeedPlot));
			WindDirectionPlot = windDirectionPlot ?? throw new ArgumentNullException(nameof(windDirectionPlot));

			if(filteredInclinometerData == null || filteredInclinometerData.Length == 0) { throw new ArgumentException("No filtered inclinometer data!"); }
			if(!Enum.IsDefined(typeof(InclinometerAxisFormat), inclinoAxisFormat)) { throw new ArgumentException($"Unknown inclinometer axis format: {inclinoAxisFormat}!"); }
			if(culledInclinoData == null || culledInclinoData.Length == 0) { throw new ArgumentException("No culled inclinometer data!"); }
			FilteredInclinometerData = filteredInclinometerData;
			InclinometerXPlot = inclinoXPlot ?? throw new ArgumentNullException(nameof(inclinoXPlot));
			InclinometerYPlot = inclinoYPlot ?? throw new ArgumentNullException(nameof(inclinoYPlot));
			InclinometerTotalPlot = inclinoTotalPlot ?? throw new ArgumentNullException(nameof(inclinoTotalPlot));
			InclinoAxisFormat = inclinoAxisFormat;
			CulledInclinometerData = culledInclinoData;

			// Elastometer data is optional: with a null array every elastometer argument may be
			// null, but a given array must be non-empty and come with all three plots.
			if(filteredElastometerData != null) {
				if(filteredElastometerData == null || filteredElastometerData.Length == 0) { throw new ArgumentException("No filtered elastometer data!"); }
				if(elasto1Plot == null) { throw new ArgumentNullException(nameof(elasto1Plot)); }
				if(elasto2Plot == null) { throw new ArgumentNullException(nameof(elasto2Plot)); }
				if(elastoTotalPlot == null) { throw new ArgumentNullException(nameof(elastoTotalPlot)); }
			}
			FilteredElastometerData = filteredElastometerData;
			ElastometerStrain1Plot = elasto1Plot;
			ElastometerStrain2Plot = elasto2Plot;
			ElastometerTotalPlot = elastoTotalPlot;
			HasTooShortElastometerDuration = hasTooShortElastometerDuration;
			InvalidElastometerDuration = invalidElastometerDuration;

			GpsData = gpsData;

			CombinedParsingErrors = combinedParsingErrors ?? throw new ArgumentNullException(nameof(combinedParsingErrors));
		}

		/// <summary>
		/// Timestamps are shifted before any plot is built, so all plots share the aligned time
		/// axis, and the raw cache is cleared only after every derived array exists. Throws for a
		/// null project, when the axis format can't be determined, or when GPS samples exist but
		/// give no position.
		/// </summary>
		public static PlotDataSources LoadFrom(RalriVioProject project) {
			if(project == null) { throw new ArgumentNullException(nameof(project)); }

			// --------------------------------------------------------------------------------------------------- Load data:

			AnemometerData[] rawAnemometerData = project.Anemometer.ReParseRawData(
					out ParsingErrorCollection anemmometerParseErrors, out PakFile.EntryStats pakFileEntryStats, out bool _);

			(InclinometerData[] filteredInclinoData, ElastometerData[] filteredElastoData, GpsCoordinate[] averageGpsData) = project.Inclinometer.ReParseRawData(
				    out ParsingErrorCollection inclinoParseErrors, out PakFile.EntryStats _, out bool _,
					out string parserFormat, out ParsedDataKind? pakEntryKind);

			// Calculate the time range and adapt the sensor times to match, if the units do not have the same date.
			var incliTimeRange = (filteredInclinoData.Min(d => d.Timestamp), filteredInclinoData.Max(d => d.Timestamp));
			// Min and Max throw on an empty array, so both sensors must deliver at least one
			// sample here; each range is a (first, last) timestamp tuple.
			var windTimeRange = (rawAnemometerData.Min(d => d.Timestamp), rawAnemometerData.Max(d => d.Timestamp));
			GpsRollover.AreTimeRangesOverlapping(incliTimeRange, windTimeRange,
				out TimeSpan incliTimeOffset, out TimeSpan anemomtereTimeOffset);
			rawAnemometerData = GpsRollover.CloneUsingTimestampOffset(rawAnemometerData, anemomtereTimeOffset);
			filteredInclinoData = GpsRollover.CloneUsingTimestampOffset(filteredInclinoData, incliTimeOffset);
			// The elastometer samples get the inclinometer's offset because they come from the
			// same ReParseRawData call as the inclinometer samples.
			filteredElastoData = GpsRollover.CloneUsingTimestampOffset(filteredElastoData, incliTimeOffset);

			// Convert the loaded data into plot data for the UI:

			StaticPlotData windSpeedPlot = StaticPlotData.FromWindSpeed(rawAnemometerData);
			StaticPlotData windDirectionPlot = StaticPlotData.FromWindDirection(rawAnemometerData);
			// FromInclinometer yields both the plot-ready samples, later stored as
			// FilteredInclinometerData, and a culled set, stored as CulledInclinometerData.
			StaticPlotData.FromInclinometer(filteredInclinoData, out InclinometerData[] plotInclinoData, out StaticPlotData inclinoXPlot, out StaticPlotData inclinoYPlot, out StaticPlotData inclinoTotalPlot, out InclinometerData[] culledInclinoData);
			InclinometerAxisFormat inclinoAxisFormat = GetInclinoAxis(parserFormat, pakEntryKind);

			ElastometerData[] culledElastoData = null;
			StaticPlotData elasto1Plot = null, elasto2Plot = null, elastoTotalPlot = null;
			bool hasTooShortElastoDuration = false;
			TimeSpan? invalidElastoDuration = null;
			// A null array makes the lifted comparison false, so it takes the else branch like any
			// array of 3001 samples or fewer; that leaves culledElastoData and all three plots
			// null, so HasElastometer ends up false. The culled output, not this input, is what
			// the constructor stores as FilteredElastometerData.
			if(filteredElastoData?.Length > 3001) {
				StaticPlotData.FromElastometer(filteredElastoData, out culledElastoData, out elasto1Plot, out elasto2Plot, out elastoTotalPlot);
				hasTooShortElastoDuration = ModelResultAnalyzer.CalculateHasTooShortElastometerDuration(project, out invalidElastoDuration);
			} else {
				filteredElastoData = null;
			}

			GpsCoordinate? gpsData;
			// Null or empty GPS input gives a null GpsData; non-empty input that GetPosition can't
			// reduce to a coordinate throws instead.
			if(averageGpsData != null && averageGpsData.Length > 0) {
				var gpsNullable = GpsTxtParser.GetPosition(averageGpsData);
				if(gpsNullable == null) { throw new ArgumentException("Average GPS data is missing!"); }
				gpsData = gpsNullable.Value;
			} else {
				gpsData = null;
			}

			// Anemometer errors are added first, then inclinometer errors.
			var combinedErrors = new ParsingErrorCollection();
			combinedErrors.Add(anemmometerParseErrors);
			combinedErrors.Add(inclinoParseErrors);

			// --------------------------------------------------------------------------------------------------- Free memory as much as possible from 'raw data' arrays:
			project.Inclinometer.ClearCachedRawData();
			// Dropping these locals and the project's raw cache lets the collection below reclaim
			// the big arrays; CompactOnce makes the next full blocking collection also compact the
			// large object heap, after which the setting returns to Default.
			filteredInclinoData = null;
			filteredElastoData = null;
			averageGpsData = null;
			GCSettings.LargeObjectHeapCompactionMode = GCLargeObjectHeapCompactionMode.CompactOnce;
			GC.Collect();
			// ---------------------------------------------------------------------------------------------------

			return new PlotDataSources(rawAnemometerData, windSpeedPlot, windDirectionPlot,
										plotInclinoData, inclinoXPlot, inclinoYPlot, inclinoTotalPlot, inclinoAxisFormat, culledInclinoData,
										culledElastoData, elasto1Plot, elasto2Plot, elastoTotalPlot, hasTooShortElastoDuration, invalidElastoDuration,
										gpsData,
										combinedErrors);
		}

		public AnemometerData[] RawAnemometerData { get; }
		public StaticPlotData WindSpeedPlot { get; }
		public StaticPlotData WindDirectionPlot { get; }
		public InclinometerData[] FilteredInclinometerData { get; } // "Filtered" equals "not culled at beginning and end" (ie. not "NihHpDecimated");

		public InclinometerData[] CulledInclinometerData { get; }
		public StaticPlotData InclinometerXPlot { get; }
		public StaticPlotData InclinometerYPlot { get; }
		public StaticPlotData InclinometerTotalPlot { get; }
		public InclinometerAxisFormat InclinoAxisFormat { get; }
		/// <summary>
		/// A known PAK entry kind decides first: INC gives Meas, while FI2, FI3 and MI give FI. Any
		/// other or missing kind falls back to the parser format name, compared with the factory's
		/// comparer, where the inclinometer CSV and binary parsers give Meas. For example, no entry
		/// kind plus the CSV format name gives Meas, while an unmatched kind plus any other name
		/// throws.
		/// </summary>
		private static InclinometerAxisFormat GetInclinoAxis(string parserFormat, ParsedDataKind? pakEntryKind) {

			if(pakEntryKind.HasValue) {

				switch(pakEntryKind.Value) {
					case ParsedDataKind.INC:
						return InclinometerAxisFormat.Meas;
					case ParsedDataKind.FI2:
					case ParsedDataKind.FI3:
					case ParsedDataKind.MI:
						return InclinometerAxisFormat.FI;
					default: break; // Nothing, try other sources to determine axis format
				}
			}

			if(ParserFactory.FileFormatNameComparer.Equals(parserFormat, InclinometerCsvParser.FormatName)
				|| ParserFactory.FileFormatNameComparer.Equals(parserFormat, InclinometerElastometerBin.InclinometerParser.FormatName)) {
				return InclinometerAxisFormat.Meas;
			}

			throw new ArgumentException($"Unknown axis format! (PAK entry: \"{pakEntryKind}\"; parser: \"{parserFormat}\")");
		}

		/// <summary>
		/// The elastometer members are only meaningful when this is true.
		/// </summary>
		public bool HasElastometer => FilteredElastometerData != null;
		public ElastometerData[] FilteredElastometerData { get; }  // "Filtered" in the sence of an own NiH-HP filter for GND measurements, but not a own 'filter' that removes anything at beginning or end.


		public StaticPlotData ElastometerStrain1Plot  { get; }
		public StaticPlotData ElastometerStrain2Plot  { get; }
		public StaticPlotData ElastometerTotalPlot { get; }

		// If all elastometer data is equal to 0 at the end, than it is considered invalid.
		public bool HasTooShortElastometerDuration { get; }
		/// <summary>
		/// Filled by ModelResultAnalyzer together with HasTooShortElastometerDuration; stays null
		/// when no elastometer data was processed.
		/// </summary>
		public TimeSpan? InvalidElastometerDuration { get; }

		/// <summary>
		/// Null when the project had no averaged GPS samples.
		/// </summary>
		public GpsCoordinate? GpsData { get; }
		public ParsingErrorCollection CombinedParsingErrors { get; }
		
	}
}
