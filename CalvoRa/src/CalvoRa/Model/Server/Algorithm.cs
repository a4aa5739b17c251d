/*
 * Computes a tree stability result from anemometer, inclinometer and optional elastometer
 * readings. CalculateFrom validates the inputs, drops wind samples outside a usable pressure range
 * and merges the remaining wind data with tilt data by timestamp. It then windows the merged data
 * into data points and derives critical wind pressure, correlation and safety factor from them. A
 * second, strain-based set is added when elastometer data is present. GetOutlierIndexes reports
 * which data points the calculations left out.
 */
using System;
using System.Linq;

using CalvoRa.Model.Common;
using CalvoRa.Model.Common.FileFormats;
using CalvoRa.Model.Common.Project;
using Zennorio.Taxonomy2;
using Mechanical3.Core;

namespace CalvoRa.Model.Server
{
	public static class Algorithm
	{
		public static ModelResult CalculateFrom(
			RalriVioProject project, AnemometerData[] anemometerData, InclinometerData[] inclinometerData, ElastometerData[] elastometerData,
			GpsCoordinate? gpsData, DateTime selectionMinTimestamp, DateTime selectionMaxTimestamp)
		{
			if (project.NullReference()) {
				throw new ArgumentNullException(nameof(project)).StoreFileLine();
			}
			ParsingErrorCollection errors = new ParsingErrorCollection();
			if (errors.NotNullReference() && errors.HasErrors) {
				throw new FormatException("Parsing errors occurred!").StoreFileLine();
			}
			if (inclinometerData == null || inclinometerData.Length == 0) {
				throw new FormatException("Inclinometer data not found! (directory may be empty)").StoreFileLine();
			}
			if (anemometerData == null || anemometerData.Length == 0) {
				throw new FormatException("Anemometer data not found! (file or directory may be empty)").StoreFileLine();
			}
			// Elastometer data is used only if at least one record has both strains nonzero.
			// Otherwise the tilt readings are wrapped alone and every strain result stays NaN.
			bool hasElastometerData = (
				elastometerData != null
				&& elastometerData.Length > 0
				&& elastometerData.Any(d => d.Strain1 != 0 && d.Strain2 != 0));

			InclinometerElastometerData[] data;
			if (!hasElastometerData) {
				data = inclinometerData.Select(i => new InclinometerElastometerData(i)).ToArray();
			} else {
				data = InclinometerElastometerData.Combine(inclinometerData, elastometerData);
			}

			var measurementTime = selectionMaxTimestamp - selectionMinTimestamp;

			// The maximum is taken before filtering so the exception can report the highest speed
			// even when every sample is discarded.
			float windSpeedBeforeLowPressureRemoval = anemometerData.Max(d => d.SpeedInKmh);
			AnemometerData[] anemometerDataFiltered = anemometerData
				.Where(a => {
					double w = AnemometerData.GetWindPressureInPa(a.SpeedInKmh);
					return 2 <= w && w < 2000;
				})
				.ToArray();
			if (anemometerDataFiltered.Length == 0) {
				throw new LowWindPressureException(windSpeedBeforeLowPressureRemoval);
			}

			// Share of wind samples removed by the pressure filter; for example, keeping 750 of
			// 1000 gives 25.
			double percentageOfRemovedValues = 100 * (1 - (double) anemometerDataFiltered.Length / anemometerData.Length);

			// Merging uses only the filtered wind samples, and an empty result is reported as
			// non-overlapping times.
			MergedData[] mergedData = MergedData.MergeSortedData(anemometerDataFiltered, data, project.RalriVio.MaxMergeError);
			if (mergedData == null || mergedData.Length == 0) {
				throw new FormatException(
					"The inclinometer and anemometer times do not overlap! " +
					"(Either the wrong file and folder were selected, or the time zone offset was specified badly)").StoreFileLine();
			}

			var mergeMinTimestamp = mergedData.Select(m => m.Timestamp).Min();
			var mergeMaxTimestamp = mergedData.Select(m => m.Timestamp).Max();
			var mergeTime = mergeMaxTimestamp - mergeMinTimestamp;
			// The average direction comes from all filtered wind samples, not only the merged
			// ones.
			float avgWindDirInDegrees = (float) WindDirection.GetAverageDirectionInDegrees(anemometerDataFiltered);

			DataPoint[] dataPoints = Windowing.From(mergedData, project.RalriVio.StatisticalWindowLength);
			CriticalWindPressure.CalculateCriticalWindPressure(
				dataPoints, out DataPoint[] dataPointsWithoutOutliers1, out double criticalWindPressure, out double avgAzimuthAngle,
				out double avgElevationAngle);
			double correlationCoefficient = CriticalWindPressure.CalculateCorrelationCoefficient_Alpha(dataPointsWithoutOutliers1);
			correlationCoefficient = Math.Max(correlationCoefficient, 0);

			double safetyFactor = SafetyFactor.GetSafetyFactor(avgAzimuthAngle, avgElevationAngle, project.RalriVio.ReferenceWindSpeedInKmh);

			DataPoint[] dataPointsWithoutOutliers2 = null;
			double criticalWindPressure2 = double.NaN, criticalMaxStrain = double.NaN, criticalMaxWind = double.NaN;
			double correlationCoefficient2 = double.NaN;
			double safetyFactor2 = double.NaN;
			if (hasElastometerData) {
				int? treeSpeciesId = project.RalriVio.TreeSpeciesId;
				TaxonomyNode treeSpeciesNode = (treeSpeciesId == null)
					? null
					: LatestTaxonomy.GetOrWaitForDB().FindNode(treeSpeciesId.Value);
				// A missing species id or taxonomy node stops the calculation, because the strain
				// step needs the node's elastic limit, divided by 100 here.
				if (treeSpeciesNode == null) {
					throw new FormatException("Tree species not found!");
				}
				double elasticLimit = treeSpeciesNode.ElasticLimit / 100d;
				CriticalWindPressure.CalculateStrain(
					dataPoints, elasticLimit, out dataPointsWithoutOutliers2, out criticalWindPressure2,
					out criticalMaxStrain, out criticalMaxWind);
				correlationCoefficient2 = CriticalWindPressure.CalculateCorrelationCoefficient_Strain(dataPointsWithoutOutliers2);
				correlationCoefficient2 = Math.Max(correlationCoefficient2, 0);
				safetyFactor2 = SafetyFactor.GetSafetyFactor(criticalMaxStrain, criticalMaxWind, project.RalriVio.ReferenceWindSpeedInKmh);
			}

			// Negative safety factors are clamped to 0. NaN is left as it is and survives the
			// division below, so without elastometer data safetyFactor2 stays NaN and its risk is
			// reported as High.
			if (!double.IsNaN(safetyFactor)) {
				safetyFactor = Math.Max(0, safetyFactor);
			}
			if (!double.IsNaN(safetyFactor2)) {
				safetyFactor2 = Math.Max(0, safetyFactor2);
			}
			// Out-of-leaf trees get a third of the computed factor.
			if (project.RalriVio.IsOutOfLeaf) {
				safetyFactor /= 3;
				safetyFactor2 /= 3;
			}

			var modelResult = new ModelResult(
				DateTime.UtcNow,
				gpsData,
				mergeTime,
				measurementTime,
				percentageOfRemovedValues,
				avgWindDirInDegrees,
				dataPoints,
				GetOutlierIndexes(dataPoints, dataPointsWithoutOutliers1),
				hasElastometerData ? GetOutlierIndexes(dataPoints, dataPointsWithoutOutliers2) : new int[0],
				criticalWindPressure,
				criticalWindPressure2,
				avgAzimuthAngle,
				avgElevationAngle,
				criticalMaxStrain,
				criticalMaxWind,
				correlationCoefficient,
				correlationCoefficient2,
				safetyFactor,
				SafetyFactor.GetRisk(safetyFactor),
				safetyFactor2,
				double.IsNaN(safetyFactor2) ? SafetyFactorRisk.High : SafetyFactor.GetRisk(safetyFactor2)
			);
			return modelResult;
		}

		/// <summary>
		/// Returns the index of each point in allDataPoints that has no Equals match in the
		/// outlier-free set, checking every point against every kept point. Example: with five
		/// points, of which 0, 1 and 3 are kept, the result is [2, 4]. A null array on either side
		/// gives an empty result.
		/// </summary>
		private static int[] GetOutlierIndexes(DataPoint[] allDataPoints, DataPoint[] dataPointsWithoutOutliers)
		{
			var outlierIndexes = new System.Collections.Generic.List<int>();
			if (allDataPoints.NotNullReference() && dataPointsWithoutOutliers.NotNullReference())
			{
				for (int i = 0; i < allDataPoints.Length; i++)
				{
					bool contains = false;
					foreach (var dataPoint in dataPointsWithoutOutliers)
					{
						if (dataPoint.Equals(allDataPoints[i]))
						{
							contains = true;
							break;
						}
					}
					if (!contains)
					{
						outlierIndexes.Add(i);
					}
				}
			}
			return outlierIndexes.ToArray();
		}

		/// <summary>
		/// Thrown when the pressure filter leaves no wind samples. It carries the highest speed in
		/// km/h seen before filtering.
		/// </summary>
		public class LowWindPressureException : Exception
		{
			internal LowWindPressureException(float maxWindSpeedInKmh)
			{
				MaxWindSpeedInKmh = maxWindSpeedInKmh;
			}

			public float MaxWindSpeedInKmh { get; }
		}
	}
}
