// Stand-in for ScottPlot.Renderable.Axis (ScottPlot 4): tick visibility and tick label format of one axis.
using System;

namespace ScottPlot
{
	public class Axis
	{
		internal bool TicksVisible { get; private set; } = true;

		internal Func<double, string> LabelFormatter { get; private set; }

		/// <summary>Shows or hides the tick marks, labels and grid lines of this axis.</summary>
		public void Ticks(bool enable)
		{
			TicksVisible = enable;
		}

		/// <summary>Tick labels are made by this function instead of the culture's number format.</summary>
		public void TickLabelFormat(Func<double, string> tickFormatter)
		{
			LabelFormatter = tickFormatter;
		}
	}
}
