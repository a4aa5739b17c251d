// Stand-in for MahApps.Metro.Controls.TransitionType: how TransitioningContentControl swaps its content.
namespace MahApps.Metro.Controls
{
	public enum TransitionType
	{
		/// <summary>The new content replaces the old one at once.</summary>
		Default,

		/// <summary>The old content slides out to the left while the new one slides in from the right.</summary>
		LeftReplace,

		/// <summary>The old content slides out to the right while the new one slides in from the left.</summary>
		RightReplace,
	}
}
