// Stand-in for ScottPlot.Control.Configuration and ScottPlot.Control.QualityMode (ScottPlot 4):
// the mouse and render settings WpfPlot follows.
namespace ScottPlot.Control
{
	public enum QualityMode
	{
		/// <summary>Every render is anti-aliased and density-shaded.</summary>
		High,

		/// <summary>Renders made while a mouse drag is going on are fast and aliased.</summary>
		LowWhileDragging,
	}

	public class Configuration
	{
		/// <summary>Renders are queued on the dispatcher, so several requests draw once.</summary>
		public bool UseRenderQueue { get; set; }

		public QualityMode Quality { get; set; } = QualityMode.High;

		/// <summary>A double click toggles a render-time read-out.</summary>
		public bool DoubleClickBenchmark { get; set; } = true;

		/// <summary>Pan and zoom change only the horizontal axis.</summary>
		public bool LockVerticalAxis { get; set; }

		/// <summary>While dragging, a render request is dropped when one is still queued.</summary>
		public bool AllowDroppedFramesWhileDragging { get; set; }
	}
}
