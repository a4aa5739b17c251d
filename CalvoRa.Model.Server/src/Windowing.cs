/*
 * Splits merged samples into fixed-length time windows counted from the first timestamp. Each
 * window with more than one sample becomes a DataPoint holding the largest tilt spread, the wind
 * pressure and the strain range. Windows whose spread is zero are dropped, and an origin point is
 * appended last.
 */
using CalvoRa.Model.Common;
using Mechanical3.Core;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;

namespace CalvoRa.Model.Server
{
	public static partial class Windowing
	{
		public static DataPoint[] From(MergedData[] data, TimeSpan windowLength)
		{
			if(data == null || data.Length == 0)
				throw new ArgumentException("No data!");

			var startTimestamp = data[0].Timestamp;

			// The key is the window number: a sample 25 s after the start with 10 s windows falls
			// in window 2.
			var groups = data.GroupBy(v => (v.Timestamp - startTimestamp).Ticks / windowLength.Ticks);

			var list = groups.Where(currentWindow => currentWindow.Count() > 1)
							.Select((IGrouping<long, MergedData> group) =>
							{
								var window = group.ToList();
								return new DataPoint(GetAlpha(window), GetWindPressureInPa(window), GetStrain(window));
							})
							.Where(dp => dp.Alpha > 0)
							.ToList();

			// The origin point's strain is 0 when elastometer data exists and null otherwise,
			// judged from the first sample alone.
			list.Add(new DataPoint(0, 0, data[0].InclinoElastometer.Elastometer == null ? (double?)null : (double?)0));
			return list.ToArray();
		}

		private static double GetAlpha(List<MergedData> data)
		{
			var inclinoTuples = data.Select(v => (v.InclinoElastometer.Inclinometer.X, v.InclinoElastometer.Inclinometer.Y)).ToArray();
			var inclinoSet = new HashSet<(float, float)>(inclinoTuples);

			// Alpha is the largest distance between any two distinct inclinometer readings in the
			// window. The set removes duplicates before the quadratic pairwise search.
			var maxAlpha = inclinoSet.Select(t1 => inclinoSet.Select(t2 => Distance(t1, t2)).Max()).Max();
			return maxAlpha;
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		private static double Distance((float xA, float yA) a, (float xB, float yB) b)
		{
			var xd = a.xA - b.xB;
			var yd = a.yA - b.yB;
			return InclinometerData.GetTotal(xd, yd);
		}

		private static double? GetStrain(List<MergedData> data)
		{
			// Whether elastometer data exists is decided from the first sample; later samples are
			// read with .Value directly.
			if(data[0].InclinoElastometer.Elastometer == null)
				return null;

			var ed = data[0].InclinoElastometer.Elastometer.Value;
			double min1 = ed.Strain1;
			double max1 = ed.Strain1;
			double min2 = ed.Strain2;
			double max2 = ed.Strain2;

			for(int i = 1; i < data.Count; ++i)
			{
				ed = data[i].InclinoElastometer.Elastometer.Value;
				if(ed.Strain1 < min1)
					min1 = ed.Strain1;
				else if(ed.Strain1 > max1)
					max1 = ed.Strain1;

				if(ed.Strain2 < min2)
					min2 = ed.Strain2;
				else if(ed.Strain2 > max2)
					max2 = ed.Strain2;
			}

			// The ranges of the two strain channels are combined as a vector length: ranges of 3
			// and 4 give 5.
			double s1 = max1 - min1;
			double s2 = max2 - min2;
			return Math.Sqrt(s1 * s1 + s2 * s2);
		}
	}
}
