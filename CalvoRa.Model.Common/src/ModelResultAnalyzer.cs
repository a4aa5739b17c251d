/*
 * Extension methods that judge a ModelResult's data quality against fixed limits. They check the
 * correlation coefficient, peak and average wind, merged duration and elastometer duration. Wind
 * values are taken as pressures from AllDataPoints and turned into km/h with AnemometerData. Most
 * checks return false instead of throwing when there is nothing to measure.
 */
using CalvoRa.Model.Common.Project;
using System;
using System.Linq;

namespace CalvoRa.Model.Common
{
  public static class ModelResultAnalyzer
  {
    /// <summary>
    /// Throws for NaN, infinity or negatives; otherwise 0.49 gives true and 0.5 gives false.
    /// </summary>
    public static bool IsLowCorrelationCoefficient(this double correlationCoefficient)
    {
      if (double.IsNaN(correlationCoefficient) || double.IsInfinity(correlationCoefficient) || correlationCoefficient < 0.0)
        throw new ArgumentOutOfRangeException($"Invalid value: {correlationCoefficient}");

      return (correlationCoefficient < 0.5);
    }

    private static double GetMaxWindPressureInPa(ModelResult modelResult)
    {
      if ((modelResult?.AllDataPoints?.Length ?? 0) == 0)
        return double.NaN;

      return modelResult.AllDataPoints.Select(pt => pt.WindPressureInPa).Max();
    }

    private static double GetAverageWindPressureInPa(ModelResult modelResult)
    {
      if ((modelResult?.AllDataPoints?.Length ?? 0) == 0)
        return double.NaN;

      return modelResult.AllDataPoints.Select(pt => pt.WindPressureInPa).Average();
    }

    /// <summary>
    /// The peak is tested as a speed, below 25 km/h, and the pressure reported through the out
    /// value is converted back from that speed. A null modelResult throws inside
    /// GetMaxWindSpeedInKmh rather than giving false.
    /// </summary>
    public static bool HasLowMaxWindPressure(this ModelResult modelResult, out double maxWindPressureInPa)
    {
      double maxWindSpeedInKmh = GetMaxWindSpeedInKmh(modelResult);
      if (Double.IsNaN(maxWindSpeedInKmh))
      {
        maxWindPressureInPa = Double.NaN;
        return false;
      }

      maxWindPressureInPa = AnemometerData.GetWindPressureInPa(maxWindSpeedInKmh);

      return maxWindSpeedInKmh < 25.0;
    }

    /// <summary>
    /// The pressures are averaged before converting to speed, so the result is the speed of the
    /// mean pressure, not the mean of the speeds. A null or empty result gives false with NaN.
    /// </summary>
    public static bool HasLowAvgWindSpeed(this ModelResult modelResult, out double averageWindSpeedInKmh)
    {
      double averageWindPressureInPa = GetAverageWindPressureInPa(modelResult);
      if (Double.IsNaN(averageWindPressureInPa))
      {
        averageWindSpeedInKmh = Double.NaN;
        return false;
      }

      averageWindSpeedInKmh = AnemometerData.GetWindSpeedInKmh(averageWindPressureInPa);

      return averageWindSpeedInKmh < 12.5;
    }

    public static bool HasWindSpeedNearLowerLimit(this ModelResult modelResult)
    {
      double maxWindSpeedInKmh = GetMaxWindSpeedInKmh(modelResult);
      if (Double.IsNaN(maxWindSpeedInKmh))
        return false;

      // The range is half-open: 25 km/h gives true, 34.9 gives true, and 35 gives false.
      bool has = (25.0 <= maxWindSpeedInKmh && maxWindSpeedInKmh < 35.0);
      return has;
    }

    public static bool HasTooShortMergedDuration(this ModelResult modelResult)
    {
      // A null result counts as not too short.
      if (modelResult == null)
        return false;

      return modelResult.MergedDuration < TimeSpan.FromHours(1.0);
    }

    /// <summary>
    /// Gives false with a null duration unless the project has an elastometer whose CanSave is
    /// true.
    /// </summary>
    public static bool CalculateHasTooShortElastometerDuration(CalvoRa.Model.Common.Project.RalriVioProject project,
        out TimeSpan? invalidElastometerDuration)
    {
      var canSave = project?.Elastometer?.CanSave;
      if (!canSave.GetValueOrDefault())
      {
        invalidElastometerDuration = null;
        return false;
      }

      // Only the second item of the re-parsed inclinometer result is used; the five out values are
      // discarded.
      var inclelRes = project.Inclinometer.ReParseRawData(out var _, out var _, out var _, out var _, out var _);
      var incellList = inclelRes.Item2;
      ElastometerData.HasValidDataDuration(incellList, TimeSpan.FromHours(1.0), out invalidElastometerDuration);
      // True only when a duration was reported and it is below one hour.
      if (invalidElastometerDuration.HasValue && invalidElastometerDuration.Value < TimeSpan.FromHours(1.0))
        return true;

      return false;
    }

    /// <summary>
    /// Throws for a null result but not for an empty array. A result from the ModelResult
    /// constructor always has at least one point.
    /// </summary>
    public static double GetMaxWindSpeedInKmh(this ModelResult modelResult)
    {
      if (modelResult == null)
        throw new ArgumentNullException(nameof(modelResult));

      double maxWindPressureInPa = modelResult.AllDataPoints.Max(p => p.WindPressureInPa);
      double maxWindSpeedInKmh = AnemometerData.GetWindSpeedInKmh(maxWindPressureInPa);

      return maxWindSpeedInKmh;
    }
  }
}
