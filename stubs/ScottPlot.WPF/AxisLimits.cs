// Stand-in for ScottPlot.AxisLimits (ScottPlot 4): the visible data range of one X and one Y axis.
namespace ScottPlot
{
	public struct AxisLimits
	{
		public AxisLimits(double xMin, double xMax, double yMin, double yMax)
		{
			XMin = xMin;
			XMax = xMax;
			YMin = yMin;
			YMax = yMax;
		}

		public double XMin { get; }
		public double XMax { get; }
		public double YMin { get; }
		public double YMax { get; }
	}
}
