/*
 * Checks whether two past time ranges overlap, either as given or after shifting each range
 * forward by zero, one or two multiples of 7168 days. The public overload returns the first offset
 * pair that produces an overlap. The clone methods rebuild sensor sample arrays with every
 * timestamp moved by one such offset.
 */
using System;

namespace CalvoRa.Model.Common {
	public static class GpsRollover {
		/// <summary>
		/// The out offsets are zero when the ranges overlap unshifted or when no pair matches, so a
		/// false result always leaves both at zero.
		/// </summary>
		public static bool AreTimeRangesOverlapping((DateTime Start, DateTime End) range1, (DateTime Start, DateTime End) range2, out TimeSpan range1Offset, out TimeSpan range2Offset) {
			range1Offset = TimeSpan.Zero;
			range2Offset = TimeSpan.Zero;
			// try without rollover offset first
			if (AreTimeRangesOverlapping(range1, range2, range1Offset, range2Offset)) {
				return true;
			}
			// try with different rollover offsets
			for (int i = 0; i <= 2; i++) {
				for (int j = 0; j <= 2; j++) {
					range1Offset = GetGpsRolloverOffset(i);
					range2Offset = GetGpsRolloverOffset(j);
					if (AreTimeRangesOverlapping(range1, range2, range1Offset, range2Offset)) {
						return true;
					}
				}
			}
			// if nothing fits, reset offsets and return false
			range1Offset = TimeSpan.Zero;
			range2Offset = TimeSpan.Zero;
			return false;
		}

		/// <summary>
		/// Checks for overlaps between time range 1 and 2.
		/// Optionally uses offsets for the time ranges.
		/// DateTimeKind must either be Local or Utc. DateTimeKind.Unspecified is not supported!
		/// Note: if an end time of a range is set to the future (=now +x days), no overlap is being reported.
		/// </summary>
		private static bool AreTimeRangesOverlapping((DateTime Start, DateTime End) range1, (DateTime Start, DateTime End) range2, TimeSpan range1Offset, TimeSpan range2Offset) {
			if (range1.Start.Kind == DateTimeKind.Unspecified
				|| range1.End.Kind == DateTimeKind.Unspecified
				|| range2.Start.Kind == DateTimeKind.Unspecified
				|| range2.End.Kind == DateTimeKind.Unspecified) {
				throw new ArgumentException("DateTimeKind.Unspecified is not supported!");
			}

			// Both ends are converted to UTC before the offset is added, so Local and Utc inputs
			// compare on one clock.
			range1 = (range1.Start.ToUniversalTime() + range1Offset, range1.End.ToUniversalTime() + range1Offset);
			range2 = (range2.Start.ToUniversalTime() + range2Offset, range2.End.ToUniversalTime() + range2Offset);
			DateTime now = DateTime.UtcNow;

			// A shift that carries a range's end to or past the current UTC time rejects that
			// offset pair.
			if (range1.End >= now || range2.End >= now) {
				return false;
			}

			// The overlap must be strict: one range ending exactly where the other starts counts
			// as no overlap.
			if (range1.End <= range2.Start || range2.End <= range1.Start) {
				return false;
			}

			return true;
		}

		private static TimeSpan GetGpsRolloverOffset(int numRollovers) {
			// 7168 days is 1024 weeks, so numRollovers 2 gives 14336 days.
			return TimeSpan.FromDays(7168 * numRollovers);
		}

		public static AnemometerData[] CloneUsingTimestampOffset(AnemometerData[] array, TimeSpan offset) {
			// On null, empty or zero offset the input array itself is returned, not a copy, so
			// changes to the result also reach the caller's array.
			if (array == null || array.Length == 0 || offset == TimeSpan.Zero) {
				return array;
			}

			AnemometerData[] result = new AnemometerData[array.Length];
			for (int i = 0; i < array.Length; i++) {
				AnemometerData item = array[i];
				result[i] = new AnemometerData(item.Timestamp + offset, item.DirectionInDegrees, item.SpeedInKmh, false);
			}
			return result;
		}

		public static InclinometerData[] CloneUsingTimestampOffset(InclinometerData[] array, TimeSpan offset) {
			if (array == null || array.Length == 0 || offset == TimeSpan.Zero) {
				return array;
			}

			InclinometerData[] result = new InclinometerData[array.Length];
			for (int i = 0; i < array.Length; i++) {
				InclinometerData item = array[i];
				result[i] = new InclinometerData(item.Timestamp + offset, item.X, item.Y);
			}
			return result;
		}

		public static ElastometerData[] CloneUsingTimestampOffset(ElastometerData[] array, TimeSpan offset) {
			if (array == null || array.Length == 0 || offset == TimeSpan.Zero) {
				return array;
			}

			ElastometerData[] result = new ElastometerData[array.Length];
			for (int i = 0; i < array.Length; i++) {
				ElastometerData item = array[i];
				result[i] = ElastometerData.WithTimestamp(item, item.Timestamp + offset);
			}
			return result;
		}
	}
}
