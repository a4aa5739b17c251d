/*
 * Pairs each inclinometer sample with an elastometer sample that may be absent, and takes its
 * timestamp from the inclinometer reading alone. Combine walks both arrays at the same time as in
 * a merge. It pairs two samples when they are at most 50 ms apart; otherwise it moves past the
 * earlier one, so matches are only found when both inputs are ordered by time.
 */
using CalvoRa.Model.Common;
using System;
using System.Collections.Generic;
using System.Linq;

namespace CalvoRa.Model.Server
{
	public struct InclinometerElastometerData : ITimestampedData
	{
		private readonly InclinometerData inclinometer;
		/// <summary>
		/// Holds null when the one-argument constructor is used, so callers must check Elastometer
		/// before reading its value.
		/// </summary>
		private readonly ElastometerData? elastometer;

		public InclinometerElastometerData(InclinometerData inclinometerData)
		{
			this.inclinometer = inclinometerData;
			this.elastometer = null;
		}

		public InclinometerElastometerData(InclinometerData inclinometerData, ElastometerData elastometerData)
		{
			this.inclinometer = inclinometerData;
			this.elastometer = elastometerData;
		}

		public DateTime Timestamp
		{
			get
			{
				return this.Inclinometer.Timestamp;
			}
		}

		public InclinometerData Inclinometer
		{
			get
			{
				return this.inclinometer;
			}
		}

		public ElastometerData? Elastometer
		{
			get
			{
				return this.elastometer;
			}
		}

		public static InclinometerElastometerData[] Combine(InclinometerData[] inclinometerData
			, ElastometerData[] elastometerData)
		{
			if(inclinometerData == null || inclinometerData.Length == 0)
			{
				throw new ArgumentException("No inclinometer data!");
			}

			if(elastometerData == null || elastometerData.Length == 0)
			{
				throw new ArgumentException("No elastometer data!");
			}

			// Each match uses one sample from each array, so the result can never be longer than
			// the shorter input.
			var list = new List<InclinometerElastometerData>(Math.Min(inclinometerData.Length, elastometerData.Length));
			int inclinoIndex = 0, elastoIndex = 0;
			while(inclinoIndex < inclinometerData.Length && elastoIndex < elastometerData.Length)
			{
				var inclinoValue = inclinometerData[inclinoIndex];
				var elastoValue = elastometerData[elastoIndex];
				// The window is inclusive: samples 50 ms apart are paired and samples 51 ms apart
				// are not.
				if(Math.Abs((elastoValue.Timestamp - inclinoValue.Timestamp).TotalMilliseconds) <= 50)
				{
					list.Add(new InclinometerElastometerData(inclinoValue, elastoValue));
					inclinoIndex++;
					elastoIndex++;
				}
				else if(inclinoValue.Timestamp < elastoValue.Timestamp)
				{
					inclinoIndex++;
				}
				else
				{
					elastoIndex++;
				}
			}

			return list.ToArray();
		}
	}
}
