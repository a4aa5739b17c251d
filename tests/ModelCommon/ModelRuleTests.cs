using System;
using CalvoRa.Model.Common;
using Xunit;

namespace CalvoRa.Tests.ModelCommon
{
	public class ModelRuleTests
	{
		private static readonly DateTime Start = new DateTime(2019, 4, 10, 10, 0, 0, DateTimeKind.Utc);
		private static readonly TimeSpan Rollover = TimeSpan.FromDays(7168);

		[Fact]
		public void GpsRolloverFindsTheOffsetThatMakesRangesOverlap()
		{
			// The second recorder lost one GPS week rollover (1024 weeks).
			var wind = (Start, Start.AddHours(2));
			var tilt = (Start.AddHours(1) - Rollover, Start.AddHours(3) - Rollover);

			Assert.True(GpsRollover.AreTimeRangesOverlapping(wind, tilt, out var windOffset, out var tiltOffset));
			Assert.Equal((TimeSpan.Zero, Rollover), (windOffset, tiltOffset));
			Assert.Equal(Start.AddHours(1), GpsRollover.CloneUsingTimestampOffset(new[] { new InclinometerData(tilt.Item1, 1, 2) }, tiltOffset)[0].Timestamp);

			// Ranges that only touch do not overlap, and the offsets are reset.
			Assert.False(GpsRollover.AreTimeRangesOverlapping(wind, (Start.AddHours(2), Start.AddHours(3)), out windOffset, out tiltOffset));
			Assert.Equal((TimeSpan.Zero, TimeSpan.Zero), (windOffset, tiltOffset));
			Assert.Throws<ArgumentException>(() => GpsRollover.AreTimeRangesOverlapping(
				(new DateTime(2019, 1, 1), Start), wind, out _, out _));
		}
	}
}
