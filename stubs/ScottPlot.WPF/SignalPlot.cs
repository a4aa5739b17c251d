// Stand-in for ScottPlot.Plottable.SignalPlot (ScottPlot 4): evenly spaced samples, x = OffsetX + index / SampleRate.
namespace ScottPlot.Plottable
{
	public class SignalPlot
	{
		internal SignalPlot(float[] ys, double sampleRate)
		{
			Ys = ys;
			SampleRate = sampleRate;
			MaxRenderIndex = ys.Length - 1;
		}

		internal float[] Ys { get; }

		internal double SampleRate { get; }

		/// <summary>Samples after this index are not drawn.</summary>
		public int MaxRenderIndex { get; set; }

		/// <summary>Added to the X position of every sample.</summary>
		public double OffsetX { get; set; }

		/// <summary>
		/// Where several samples fall on one pixel column, the pixels are shaded by how many
		/// samples hit them, from the first color (few) to the last (many). Null draws plain lines.
		/// </summary>
		public System.Drawing.Color[] DensityColors { get; set; }

		/// <summary>Index range that is drawn, or (0, -1) when empty.</summary>
		internal (int first, int last) RenderRange
		{
			get
			{
				int last = System.Math.Min(MaxRenderIndex, Ys.Length - 1);
				return (0, last);
			}
		}

		internal double GetX(int index) => OffsetX + (index / SampleRate);
	}
}
