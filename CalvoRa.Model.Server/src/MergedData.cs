/*
 * Pairs each inclinometer/elastometer sample with the anemometer sample nearest in time, and keeps
 * the pair only if the gap is within a tolerance. Both arrays are expected to be sorted by time.
 * The anemometer index only moves forward, so the whole merge is one linear pass, and a single
 * anemometer sample may be paired with several inclinometer samples.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Mechanical3.Core;
using CalvoRa.Model.Common;

namespace CalvoRa.Model.Server
{
	public struct MergedData
	{
		public readonly AnemometerData Anemometer;
		public readonly InclinometerElastometerData InclinoElastometer;

		public DateTime Timestamp
		{
			get
			{
				return this.InclinoElastometer.Timestamp;
			}
		}

		public MergedData(AnemometerData adata, InclinometerElastometerData iedata)
		{
			Anemometer = adata;
			InclinoElastometer = iedata;
		}

		public static MergedData[] MergeSortedData(AnemometerData[] anem, InclinometerElastometerData[] incl, TimeSpan maxTimeDiff)
		{
			if(anem.NullReference())
				throw new ArgumentNullException(nameof(anem)).StoreFileLine();

			if(incl.NullReference())
				throw new ArgumentNullException(nameof(incl)).StoreFileLine();

			if(maxTimeDiff < TimeSpan.Zero)
				throw new ArgumentOutOfRangeException().Store(nameof(maxTimeDiff), maxTimeDiff);

			// After the null checks above, only empty inputs can reach this, and they give an
			// empty result.
			if(anem == null || anem.Length == 0 || incl == null || incl.Length == 0)
				return Array.Empty<MergedData>();

			List<MergedData> resultList = new List<MergedData>();

			int anemIndex = 0;
			for(int inclIndex = 0; inclIndex < incl.Length; ++inclIndex)
			{
				long timeDiff = GetTimeDiff(incl[inclIndex], anem[anemIndex]);
				// The index moves forward while the next anemometer sample is as close or closer.
				// On a tie it moves forward, and it stops at the first sample that is farther
				// away.
				while(anemIndex + 1 < anem.Length)
				{
					long tdn = GetTimeDiff(incl[inclIndex], anem[anemIndex + 1]);
					if(tdn > timeDiff)
						break;

					timeDiff = tdn;
					++anemIndex;
				}

				// The comparison is in ticks and inclusive. Inclinometer samples with no
				// anemometer sample close enough are left out.
				if(timeDiff <= maxTimeDiff.Ticks)
					resultList.Add(new MergedData(anem[anemIndex], incl[inclIndex]));
			}

			return resultList.ToArray();
		}

		private static long GetTimeDiff(InclinometerElastometerData ie, AnemometerData a)
		{
			return Math.Abs(ie.Timestamp.Ticks - a.Timestamp.Ticks);
		}
	}


}
