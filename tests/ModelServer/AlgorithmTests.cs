using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using CalvoRa.Model.Common;
using CalvoRa.Model.Common.Project;
using CalvoRa.Model.Server;
using Xunit;

namespace CalvoRa.Tests.ModelServer
{
	/// <summary>
	/// Evaluation through Algorithm.CalculateFrom with made data: per statistical window one calm
	/// sample (7 km/h, tilt and strain 0) at its start and one peak sample at its middle, plus a
	/// 2 km/h sample (below 2 Pa) that never pairs. Expected values follow the formulas of the evaluation pipeline.
	/// </summary>
	[Collection(CalvoRa.Tests.ModelCommon.ModelTestFolder.SharedElastometerParsers)]
	public class AlgorithmTests : IDisposable
	{
		private static readonly DateTime T0 = new DateTime(2024, 5, 1, 10, 0, 0, DateTimeKind.Utc);
		private static readonly float[] RisingWind = { 20, 30, 40, 50, 60 };
		private const double TiltPerPa = 0.001; // degrees per Pa
		private const double StrainPerPa = 2e-6;
		private const int Beech = 3; // Fagus sylvatica, elastic limit 0.19 %

		private readonly string dir = Path.Combine(Path.GetTempPath(), "calvora-server-" + Guid.NewGuid().ToString("N"));
		private readonly RalriVioProject project;

		public AlgorithmTests()
		{
			project = RalriVioProject.CreateNew(true, dir);
		}

		public void Dispose()
		{
			if (Directory.Exists(dir))
				Directory.Delete(dir, true);
		}

		private static double Q(float kmh) => 0.5 * 1.25 * (kmh / 3.6) * (kmh / 3.6);

		private static float[] Tilts(float[] speeds, params double[] factors)
			=> speeds.Select((v, k) => (float)(TiltPerPa * Q(v) * factors[k])).ToArray();

		private ModelResult Evaluate(float[] speeds, float[] tilts, float[] strains = null, TimeSpan? inclinometerShift = null,
			float calmKmh = 7, float strain2Ratio = 0.5f)
		{
			TimeSpan w = project.RalriVio.StatisticalWindowLength;
			var anem = new List<AnemometerData>();
			var incl = new List<InclinometerData>();
			var elas = new List<ElastometerData>();
			for (int k = 0; k < speeds.Length; k++) {
				DateTime calm = T0 + TimeSpan.FromTicks(w.Ticks * k), peak = calm + TimeSpan.FromTicks(w.Ticks / 2);
				anem.Add(new AnemometerData(calm, 270, calmKmh, true));
				anem.Add(new AnemometerData(calm + TimeSpan.FromTicks(w.Ticks / 4), 270, 2, true));
				anem.Add(new AnemometerData(peak, 270, speeds[k], true));
				DateTime shift = inclinometerShift.HasValue ? calm + inclinometerShift.Value : calm;
				incl.Add(new InclinometerData(shift, 0, 0));
				incl.Add(new InclinometerData(shift + (peak - calm), tilts[k], 0));
				if (strains != null) {
					elas.Add(ElastometerData.FromRelativeStrain(calm, 0, 0));
					elas.Add(ElastometerData.FromRelativeStrain(peak, strains[k], strains[k] * strain2Ratio));
				}
			}
			return Algorithm.CalculateFrom(project, anem.ToArray(), incl.ToArray(), strains == null ? null : elas.ToArray(),
				null, anem[0].Timestamp, anem[anem.Count - 1].Timestamp);
		}

		// Least squares through the origin: slope, Sr2 = Σ(y − m·x)²/(n − 1), Σx².
		private static (double m, double sr2, double sxx) Fit(IList<(double x, double y)> p)
		{
			double sxx = p.Sum(t => t.x * t.x), m = p.Sum(t => t.x * t.y) / sxx;
			return (m, p.Sum(t => (t.y - m * t.x) * (t.y - m * t.x)) / (p.Count - 1), sxx);
		}

		private static double Pearson(IList<(double x, double y)> p)
		{
			double ax = p.Average(t => t.x), ay = p.Average(t => t.y);
			return p.Sum(t => (t.x - ax) * (t.y - ay)) / Math.Sqrt(p.Sum(t => (t.x - ax) * (t.x - ax)) * p.Sum(t => (t.y - ay) * (t.y - ay)));
		}

		private static void Near(double expected, double actual)
			=> Assert.True(Math.Abs(expected - actual) <= 1e-9 * Math.Max(1, Math.Abs(expected)), $"expected {expected:R}, got {actual:R}");

		// Root: m1 over the points kept by the boxplot step, refit over the points on or above m1's line.
		private static (double m, double p, double err, double r, int[] outliers) Root(IList<(double x, double y)> pts, params int[] dropped)
		{
			double m1 = Fit(pts.Where((t, i) => !dropped.Contains(i)).ToList()).m;
			var kept = pts.Where(t => t.y >= m1 * t.x).ToList();
			var (m, sr2, sxx) = Fit(kept);
			double p = 1.6249153689911986 / m;
			double err = 1.959964 * 2 * (Math.Sqrt(sr2 * sxx) / sxx) / m * p;
			return (m, p, err, Pearson(kept), Enumerable.Range(0, pts.Count).Where(i => !kept.Contains(pts[i])).ToArray());
		}

		[Fact]
		public void RisingWindGivesCriticalPressureErrorCorrelationAndSafetyFactor()
		{
			float[] tilts = Tilts(RisingWind, 1.00, 1.06, 0.95, 1.03, 0.98);

			ModelResult r = Evaluate(RisingWind, tilts);

			// One data point per window (max tilt distance, q of the peak speed), then the origin.
			var pts = RisingWind.Select((v, k) => ((double)Q(v), (double)tilts[k])).Append((0d, 0d)).ToList();
			Assert.Equal(pts.Count, r.AllDataPoints.Length);
			for (int i = 0; i < pts.Count; i++) {
				Near(pts[i].Item1, r.AllDataPoints[i].WindPressureInPa);
				Near(pts[i].Item2, r.AllDataPoints[i].Alpha);
				Assert.Null(r.AllDataPoints[i].Strain);
			}
			var e = Root(pts);
			Assert.NotEmpty(e.outliers); // the points below the first line
			Assert.Equal(e.outliers, r.RootOutlierIndexes);
			Near(e.m, r.RootLineSlope);
			Near(e.p, r.RootCriticalWindPressureInPa);
			Near(e.err, r.RootCriticalWindPressureError);
			Near(e.r, r.RootCorrelationCoefficient);
			double sf = (e.p - e.err) / Q(120);
			Near(sf, r.RootSafetyFactor);
			Assert.Equal(SafetyFactorRisk.Low, r.RootSafetyFactorRisk); // sf ≈ 2.3
			// Without elastometer the trunk stays NaN, its risk High.
			Assert.True(double.IsNaN(r.TrunkCriticalWindPressureInPa) && double.IsNaN(r.TrunkSafetyFactor));
			Assert.Equal(SafetyFactorRisk.High, r.TrunkSafetyFactorRisk);
			Assert.Empty(r.TrunkOutlierIndexes);
			// One 2 km/h sample of three per window is removed; durations and direction.
			Near(100.0 / 3, r.NearZeroWindPercentage);
			Assert.Equal(TimeSpan.FromMinutes(4 * 5 + 2.5), r.MergedDuration);
			Assert.Equal(TimeSpan.FromMinutes(4 * 5 + 2.5), r.SelectedTimeRangeDuration);
			Assert.Equal(270, r.AverageWindDirectionInDegrees, 3);
		}

		[Fact]
		public void StrainGivesTrunkCriticalPressureFromSpeciesElasticLimit()
		{
			project.RalriVio.TreeSpeciesId = Beech;
			float[] strains = RisingWind.Select((v, k) => (float)(StrainPerPa * Q(v) * new[] { 1.0, 0.97, 1.04, 0.99, 1.01 }[k])).ToArray();

			ModelResult r = Evaluate(RisingWind, Tilts(RisingWind, 1, 1, 1, 1, 1), strains);

			var pts = RisingWind.Select((v, k) => ((double)Q(v), Math.Sqrt((double)strains[k] * strains[k] + (double)(strains[k] / 2) * (strains[k] / 2))))
				.Append((0d, 0d)).ToList();
			for (int i = 0; i < pts.Count; i++)
				Near(pts[i].Item2, r.AllDataPoints[i].Strain.Value);
			var (m, sr2, sxx) = Fit(pts); // one fit, no line filter
			double limit = 2.4 * 0.19 / 100, p = limit / m;
			double err = p - limit / (m + 1.959964 * Math.Sqrt(sr2 * sxx) / sxx);
			Near(m, r.TrunkLineSlope);
			Near(p, r.TrunkCriticalWindPressureInPa);
			Near(err, r.TrunkCriticalWindPressureError);
			Near(Pearson(pts), r.TrunkCorrelationCoefficient);
			Near((p - err) / Q(120), r.TrunkSafetyFactor);
			Assert.Empty(r.TrunkOutlierIndexes);
			// Inclinometer and elastometer samples pair only within 50 ms.
			Near(p, Evaluate(RisingWind, Tilts(RisingWind, 1, 1, 1, 1, 1), strains, TimeSpan.FromMilliseconds(40)).TrunkCriticalWindPressureInPa);
			Assert.Throws<FormatException>(() => Evaluate(RisingWind, Tilts(RisingWind, 1, 1, 1, 1, 1), strains, TimeSpan.FromMilliseconds(60)));

			// Strain is ignored unless some sample has both strains nonzero.
			ModelResult noStrain2 = Evaluate(RisingWind, Tilts(RisingWind, 1, 1, 1, 1, 1), strains, strain2Ratio: 0);
			Assert.True(double.IsNaN(noStrain2.TrunkSafetyFactor));
			Assert.Null(noStrain2.AllDataPoints[0].Strain);

			// A species missing from the taxonomy (or none) cannot give an elastic limit.
			project.RalriVio.TreeSpeciesId = 999;
			Assert.Throws<FormatException>(() => Evaluate(RisingWind, Tilts(RisingWind, 1, 1, 1, 1, 1), strains));
			project.RalriVio.TreeSpeciesId = null;
			Assert.Throws<FormatException>(() => Evaluate(RisingWind, Tilts(RisingWind, 1, 1, 1, 1, 1), strains));
		}

		[Theory]
		[InlineData(0.99, SafetyFactorRisk.High)]
		[InlineData(1.01, SafetyFactorRisk.Moderate)]
		[InlineData(1.49, SafetyFactorRisk.Moderate)]
		[InlineData(1.51, SafetyFactorRisk.Low)]
		public void RiskFollowsSafetyFactorThresholds(double target, SafetyFactorRisk risk)
		{
			float[] tilts = Tilts(RisingWind, 1.00, 1.06, 0.95, 1.03, 0.98);
			ModelResult first = Evaluate(RisingWind, tilts);
			double bearable = first.RootCriticalWindPressureInPa - first.RootCriticalWindPressureError;
			project.RalriVio.ReferenceWindSpeedInKmh = (float)AnemometerData.GetWindSpeedInKmh(bearable / target);

			ModelResult r = Evaluate(RisingWind, tilts);

			Assert.Equal(target, r.RootSafetyFactor, 3);
			Assert.Equal(risk, r.RootSafetyFactorRisk);
		}

		[Fact]
		public void OutOfLeafDividesSafetyFactorsByThree()
		{
			project.RalriVio.TreeSpeciesId = Beech;
			float[] tilts = Tilts(RisingWind, 1.00, 1.06, 0.95, 1.03, 0.98);
			float[] strains = RisingWind.Select(v => (float)(StrainPerPa * Q(v) * 0.8)).ToArray();
			strains[2] *= 1.05f;
			ModelResult inLeaf = Evaluate(RisingWind, tilts, strains);
			Assert.Equal(SafetyFactorRisk.Low, inLeaf.RootSafetyFactorRisk);

			project.RalriVio.IsOutOfLeaf = true;
			ModelResult outOfLeaf = Evaluate(RisingWind, tilts, strains);

			Near(inLeaf.RootSafetyFactor / 3, outOfLeaf.RootSafetyFactor);
			Near(inLeaf.TrunkSafetyFactor / 3, outOfLeaf.TrunkSafetyFactor);
			Assert.Equal(inLeaf.RootCriticalWindPressureInPa, outOfLeaf.RootCriticalWindPressureInPa);
			Assert.Equal(SafetyFactorRisk.High, outOfLeaf.RootSafetyFactorRisk);
		}

		[Fact]
		public void OutlierFarBelowTheLineIsDroppedBeforeTheLineFilter()
		{
			// 12 windows + origin: round(5 % of 13) = 1 below-line outlier may be dropped.
			float[] speeds = Enumerable.Range(0, 12).Select(k => 20f + 5 * k).ToArray();
			double[] factors = { 1.02, 0.98, 1.01, 0.99, 1.03, 0.97, 0.4, 1.00, 0.985, 1.015, 0.995, 1.005 };
			float[] tilts = Tilts(speeds, factors);

			ModelResult r = Evaluate(speeds, tilts);

			var pts = speeds.Select((v, k) => ((double)Q(v), (double)tilts[k])).Append((0d, 0d)).ToList();
			var e = Root(pts, 6);
			Assert.Contains(6, r.RootOutlierIndexes);
			Assert.Equal(e.outliers, r.RootOutlierIndexes);
			Near(e.p, r.RootCriticalWindPressureInPa);
			Near(e.err, r.RootCriticalWindPressureError);
			// Kept in the first fit, the outlier would lower the line and let more points through.
			Assert.NotEqual(e.outliers, Root(pts).outliers);
		}

		[Fact]
		public void TooLittleWindOrNoOverlapThrows()
		{
			float[] calm = { 3, 4, 5, 6 };
			var low = Assert.Throws<Algorithm.LowWindPressureException>(() => Evaluate(calm, Tilts(calm, 1, 1, 1, 1), calmKmh: 2));
			Assert.Equal(6f, low.MaxWindSpeedInKmh); // all below 6.44 km/h (2 Pa)

			var ex = Assert.Throws<FormatException>(() => Evaluate(RisingWind, Tilts(RisingWind, 1, 1, 1, 1, 1), null, TimeSpan.FromHours(2)));
			Assert.Contains("do not overlap", ex.Message);
		}

		[Theory]
		[InlineData(new float[] { 20, 30, 40, 50, 60 }, false, false, false)]
		[InlineData(new float[] { 10, 20, 30, 34 }, false, false, true)]
		[InlineData(new float[] { 8, 10, 12, 14 }, true, true, false)]
		public void AnalyzerWarnsAboutLowWind(float[] speeds, bool lowMax, bool lowAvg, bool nearLimit)
		{
			ModelResult r = Evaluate(speeds, Tilts(speeds, speeds.Select(_ => 1.0).ToArray()));

			Assert.Equal(lowMax, r.HasLowMaxWindPressure(out double maxPa));
			Near(Q(speeds.Max()), maxPa);
			Assert.Equal(lowAvg, r.HasLowAvgWindSpeed(out double avgKmh));
			Near(AnemometerData.GetWindSpeedInKmh(speeds.Select(Q).Sum() / (speeds.Length + 1)), avgKmh);
			Assert.Equal(nearLimit, r.HasWindSpeedNearLowerLimit());
		}

		[Fact]
		public void AnalyzerWarnsAboutLowCorrelationAndShortDuration()
		{
			float[] good = Tilts(RisingWind, 1.00, 1.06, 0.95, 1.03, 0.98);
			ModelResult r = Evaluate(RisingWind, good);
			Assert.False(r.RootCorrelationCoefficient.IsLowCorrelationCoefficient());
			Assert.True(r.HasTooShortMergedDuration()); // 22.5 min

			// Tilt falling while the wind rises: the fit is poor and the safety factor clamps to 0.
			r = Evaluate(RisingWind, new[] { 0.5f, 0.4f, 0.3f, 0.2f, 0.1f });
			Assert.True(r.RootCorrelationCoefficient.IsLowCorrelationCoefficient());
			Assert.Equal(0, r.RootSafetyFactor);
			Assert.Equal(SafetyFactorRisk.High, r.RootSafetyFactorRisk);

			project.RalriVio.StatisticalWindowLength = TimeSpan.FromMinutes(15);
			Assert.False(Evaluate(RisingWind, good).HasTooShortMergedDuration()); // 67.5 min
		}

		[Fact]
		public void AnalyzerWarnsAboutShortElastometerRecording()
		{
			Assert.False(ModelResultAnalyzer.CalculateHasTooShortElastometerDuration(project, out TimeSpan? none));
			Assert.Null(none);

			// 70 minutes of BIN records at 10 Hz: FA 0C 44, X and Y 0.000, N, N1, N2 (u16le), byte sum
			// of 0-13. Strain only in the first 25 minutes, zero after it.
			string raw = Path.Combine(dir + "-raw", "bin");
			Directory.CreateDirectory(raw);
			try {
				var bytes = new List<byte>();
				for (int i = 0; i < 42000; i++) {
					byte lo = (byte)(i < 15000 ? i : 0), hi = (byte)(i < 15000 ? 1 : 0);
					var rec = new byte[] { 0xFA, 0x0C, 0x44, 0, 0, 0, 0, 0, 0, 0, lo, hi, lo, hi };
					int sum = rec.Sum(b => b);
					bytes.AddRange(rec.Concat(new[] { (byte)sum, (byte)(sum >> 8) }));
				}
				File.WriteAllBytes(Path.Combine(raw, "2024-05-01 10_00_00.bin"), bytes.ToArray());
				project.Inclinometer.AddRawData(raw, "Zennorio Inclino-Elastometer / Inclinometer", TimeSpan.Zero);
				project.Elastometer.SetFileFormat(1, 1, "Zennorio Inclino-Elastometer / Elastometer");

				Assert.True(ModelResultAnalyzer.CalculateHasTooShortElastometerDuration(project, out TimeSpan? span));
				Assert.Equal(TimeSpan.FromSeconds(1499.9), span);
			}
			finally {
				Directory.Delete(dir + "-raw", true);
			}
		}
	}
}
