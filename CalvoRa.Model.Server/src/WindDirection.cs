/*
 * Averages wind direction by summing speed-weighted unit vectors rather than angles, so readings
 * of 350° and 10° give 0° instead of 180°. SlidingWindow keeps the same two vector sums over a
 * fixed number of samples, spanning just under a minute at the start. Each step subtracts the
 * oldest sample and adds the next one instead of summing again. It must be built through
 * CreateFirstWindow, and AdvanceWindow returns false once the array is used up.
 */
using Mechanical3.Core;
using System;
using CalvoRa.Model.Common;

namespace CalvoRa.Model.Server
{
	public static class WindDirection
	{
		public static double GetAverageDirectionInDegrees(AnemometerData[] data)
		{
			return GetAverageDirectionInDegrees(data, 0, data.Length);
		}

		public static double GetAverageDirectionInDegrees(AnemometerData[] data, int startIndex, int count)
		{
			if(data.NullReference() || data.Length == 0)
				throw new ArgumentException().Store(nameof(data.Length), data?.Length);
			if(startIndex < 0 || count < 0 || (startIndex + count) > data.Length)
				throw new ArgumentException($"Invalid array segment! (start: {startIndex}; count: {count})");

			double sumX = 0, sumY = 0;
			for(int i = startIndex; i < (startIndex + count); ++i)
			{
				var d = data[i];
				// A sample becomes a vector whose length is its speed; for example, 10 km/h at 90°
				// gives (0, 10). Calm samples add nothing.
				double AngleInRad = ToRadians(d.DirectionInDegrees);
				double x = d.SpeedInKmh * Math.Cos(AngleInRad);
				double y = d.SpeedInKmh * Math.Sin(AngleInRad);
				sumX += x;
				sumY += y;
			}

			// Atan2 returns −180° to 180°, which is shifted into 0° to 360°: −90° becomes 270°.
			// With zero sums, Atan2(0, 0) gives 0°.
			var avgDeg = ToDegrees(Math.Atan2(sumY, sumX));
			if(avgDeg < 0)
				avgDeg += 360;
			return avgDeg;
		}

		private static double ToRadians(double degrees)
		{
			return degrees * Math.PI / 180;
		}

		private static double ToDegrees(double radians)
		{
			return radians * 180 / Math.PI;
		}

		public class SlidingWindow
		{
			private readonly AnemometerData[] array;
			private int firstIndex, centerIndex, lastIndex;
			private double sumX, sumY;
			private static readonly TimeSpan WindowDuration = TimeSpan.FromMinutes(1.0);
			private readonly double epsilon;

			private SlidingWindow(AnemometerData[] data, int wndSize)
			{
				this.array = data;
				this.Size = wndSize;
				this.firstIndex = 0;
				// The window covers firstIndex to lastIndex inclusive, and its timestamp is taken
				// from the middle sample.
				this.lastIndex = wndSize - 1;
				this.centerIndex = wndSize / 2;
				
				sumX = 0d;
				sumY = 0d;
				for(int i = 0; i < this.Size; ++i)
				{
					GetXY(in array[i], out double x, out double y);
					sumX += x;
					sumY += y;
				}

				// The tolerance grows with the window size because every add and subtract can
				// leave rounding error. Sums inside it are snapped to zero in AdvanceWindow.
				this.epsilon = 1e-12;
				this.epsilon *= this.Size * 2;
			}

			public static SlidingWindow CreateFirstWindow(AnemometerData[] data)
			{
				if(data == null || data.Length == 0)
					throw new ArgumentException("Empty array!");

				int wndSize = 0;
				// The size is the index of the first sample at least one minute after sample 0.
				// With a sample every 10 s, sample 6 is at 60 s, so the window holds samples 0–5
				// and its centre is index 3.
				for(int i = 1; i < data.Length; ++i)
				{
					TimeSpan delta = data[i].Timestamp - data[0].Timestamp;
					if(delta >= WindowDuration)
					{
						wndSize = i;
						break;
					}
				}

				// No sample reached one minute after the first, so no full window exists.
				if(wndSize == 0)
					throw new ArgumentException("The measurement is too short!");

				return new SlidingWindow(data, wndSize);
			}

			public int Size { get; }
			public DateTime Timestamp { get { return this.array[this.centerIndex].Timestamp; } }

			public double DirectionInDegrees
			{
				get
				{
					double dir = WindDirection.ToDegrees(Math.Atan2(this.sumY, this.sumX));
					if(dir < 0)
						dir += 360;
					return dir;
				}
			}

			public bool AdvanceWindow()
			{
				// The window slides by one sample and keeps its sample count, so its span in time
				// can drift if the sampling is uneven.
				int next = this.lastIndex + 1;
				if(next >= this.array.Length)
					return false;

				GetXY(in this.array[this.firstIndex], out double xo, out double yo);
				GetXY(in this.array[next], out double xn, out double yn);

				this.sumX -= xo;
				this.sumX += xn;

				this.sumY -= yo;
				this.sumY += yn;

				if(this.sumX < this.epsilon && this.sumX > -this.epsilon)
					this.sumX = 0;
				if(this.sumY < this.epsilon && this.sumY > -this.epsilon)
					this.sumY = 0;

				++this.firstIndex;
				++centerIndex;
				++this.lastIndex;

				return true;
			}

			private static void GetXY(in AnemometerData d, out double x, out double y)
			{
				double AngleInRad = WindDirection.ToRadians(d.DirectionInDegrees);
				x = d.SpeedInKmh * Math.Cos(AngleInRad);
				y = d.SpeedInKmh * Math.Sin(AngleInRad);
			}
		}
	}
}
