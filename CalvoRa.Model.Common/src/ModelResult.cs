/*
 * An immutable record of one model run, with its wind statistics, data points, the outlier
 * indexes, line fits, critical wind pressures and safety factors for root and trunk. The
 * constructor is the only way to set the values. It rejects input the analyzer and the serializer
 * cannot use: a date of unspecified kind, a negative selected range, no data points, null outlier
 * arrays, or risk values that are not named enum members. All other numbers are stored as given,
 * with no range or NaN checks.
 */
using System;
using CalvoRa.Model.Common.Project;
using Mechanical3.Core;

namespace CalvoRa.Model.Common
{
  public class ModelResult
  {
    /// <summary>
    /// The root and trunk values come in matching pairs, and each pair is checked and stored the
    /// same way.
    /// </summary>
    public ModelResult(DateTime generationDate, GpsCoordinate? gps, TimeSpan mergedDuration, TimeSpan selectedTimeRangeDuration, double nearZeroWindPercentage,
        float averageWindDirectionInDegrees, DataPoint[] allDataPoints, int[] rootOutlierIndexes, int[] trunkOutlierIndexes,
        double rootLineSlope, double trunkLineSlope, double rootCriticalWindPressureInPa, double rootCriticalWindPressureError,
        double trunkCriticalWindPressureInPa, double trunkCriticalWindPressureError, double rootCorrelationCoefficient,
        double trunkCorrelationCoefficient, double rootSafetyFactor, SafetyFactorRisk rootSafetyFactorRisk,
        double trunkSafetyFactor, SafetyFactorRisk trunkSafetyFactorRisk)
    {
      // DateTime.ToUniversalTime treats an Unspecified kind as local time, so such a value would
      // be shifted by the machine's offset. Rejecting it keeps the conversion below unambiguous.
      if (generationDate.Kind == DateTimeKind.Unspecified)
        throw new ArgumentException("DateTimeKind.Unspecified is not supported!").Store("generationDate", generationDate);

      // Only the selected range is checked for sign; mergedDuration is stored even if negative.
      if (selectedTimeRangeDuration < TimeSpan.Zero)
        throw new ArgumentException("Negative time range duration!");

      // A non-empty array lets GetMaxWindSpeedInKmh call Max without hitting an empty sequence.
      if (allDataPoints.NullOrEmpty())
        throw NamedArgumentException.Store("allDataPoints", allDataPoints);

      // Empty outlier arrays are accepted and mean no outliers; only null is refused.
      if (rootOutlierIndexes == null)
        throw new ArgumentNullException(nameof(rootOutlierIndexes)).StoreFileLine();

      if (trunkOutlierIndexes == null)
        throw new ArgumentNullException(nameof(trunkOutlierIndexes)).StoreFileLine();

      // Enum.IsDefined also catches integers cast to SafetyFactorRisk that match no named member,
      // for example (SafetyFactorRisk)99.
      if (!Enum.IsDefined(typeof(SafetyFactorRisk), rootSafetyFactorRisk))
        throw NamedArgumentException.Store(nameof(rootSafetyFactorRisk), rootSafetyFactorRisk);

      if (!Enum.IsDefined(typeof(SafetyFactorRisk), trunkSafetyFactorRisk))
        throw NamedArgumentException.Store(nameof(trunkSafetyFactorRisk), trunkSafetyFactorRisk);

      // Local values are converted using the machine's offset, and Utc values pass through
      // unchanged, so GenerationDate always has Kind Utc.
      this.GenerationDate = generationDate.ToUniversalTime();
      this.GPS = gps;
      this.MergedDuration = mergedDuration;
      this.SelectedTimeRangeDuration = selectedTimeRangeDuration;
      this.NearZeroWindPercentage = nearZeroWindPercentage;
      this.AverageWindDirectionInDegrees = averageWindDirectionInDegrees;
      // The arrays are kept by reference, so later changes the caller makes to them show through
      // these properties.
      this.AllDataPoints = allDataPoints;
      this.RootOutlierIndexes = rootOutlierIndexes;
      this.TrunkOutlierIndexes = trunkOutlierIndexes;
      this.RootLineSlope = rootLineSlope;
      this.TrunkLineSlope = trunkLineSlope;
      this.RootCriticalWindPressureInPa = rootCriticalWindPressureInPa;
      this.RootCriticalWindPressureError = rootCriticalWindPressureError;
      this.TrunkCriticalWindPressureInPa = trunkCriticalWindPressureInPa;
      this.TrunkCriticalWindPressureError = trunkCriticalWindPressureError;
      this.RootCorrelationCoefficient = rootCorrelationCoefficient;
      this.TrunkCorrelationCoefficient = trunkCorrelationCoefficient;
      this.RootSafetyFactor = rootSafetyFactor;
      this.RootSafetyFactorRisk = rootSafetyFactorRisk;
      this.TrunkSafetyFactor = trunkSafetyFactor;
      this.TrunkSafetyFactorRisk = trunkSafetyFactorRisk;
    }

    public DateTime GenerationDate { get; }
    public GpsCoordinate? GPS { get; }
    public TimeSpan MergedDuration { get; }
    public TimeSpan SelectedTimeRangeDuration { get; }
    public double NearZeroWindPercentage { get; }

    public float AverageWindDirectionInDegrees { get; }

    public DataPoint[] AllDataPoints { get; }
    public int[] RootOutlierIndexes { get; }
    public int[] TrunkOutlierIndexes { get; }
    public double RootLineSlope { get; }
    public double TrunkLineSlope { get; }
    public double RootCriticalWindPressureInPa { get; }
    public double RootCriticalWindPressureError { get; }
    public double TrunkCriticalWindPressureInPa { get; }
    public double TrunkCriticalWindPressureError { get; }
    public double RootCorrelationCoefficient { get; }
    public double TrunkCorrelationCoefficient { get; }
    public double RootSafetyFactor { get; }
    public SafetyFactorRisk RootSafetyFactorRisk { get; }
    public double TrunkSafetyFactor { get; }
    public SafetyFactorRisk TrunkSafetyFactorRisk { get; }
  }
}
