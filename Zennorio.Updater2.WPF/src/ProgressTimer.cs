/*
 * Throttles download progress for the UI: callers store the newest DownloadProgress from any
 * thread with SetLastProgress, and on each tick a dispatcher timer takes and clears it and hands
 * it to the updater action through WpfUtils. Values stored between ticks overwrite each other, so
 * only the latest is shown. Ticks happen only after Start.
 */
namespace Zennorio.Updater2.WPF.View
{
	using System;
	using System.Windows;
	using System.Windows.Threading;

	using Zennorio.WPF.Utils;

	internal class ProgressTimer
	{
		private readonly DispatcherTimer timer;
		private readonly Window parent;

		private readonly Action<DownloadProgress> updater;
		/// <summary>
		/// Null means no new progress has been stored since the last tick.
		/// </summary>
		private DownloadProgress? lastProgress = null;

		private readonly object syncLock = new object();

		internal ProgressTimer(Window window, Action<DownloadProgress> action, DispatcherPriority priority = DispatcherPriority.Background)
		{
			this.timer = new DispatcherTimer(priority, Application.Current.Dispatcher);
			this.timer.Tick += this.Timer_Tick;
			this.parent = window ?? throw new ArgumentNullException(nameof(window));
			this.updater = action ?? throw new ArgumentNullException(nameof(action));
		}

		internal TimeSpan Interval
		{
			get => this.timer.Interval;
			set => this.timer.Interval = value;
		}

		public void SetLastProgress(DownloadProgress progress)
		{
			lock (this.syncLock)
			{
				this.lastProgress = progress;
			}
		}

		private void Timer_Tick(object sender, EventArgs e)
		{
			// If the parent window is not loaded, the timer stops itself and needs Start again.
			if (!this.parent.IsLoaded)
			{
				this.timer.Stop();
				return;
			}

			DownloadProgress? progress;

			lock (this.syncLock)
			{
				progress = this.lastProgress;
				// Clearing the value makes later ticks do nothing until new progress arrives.
				this.lastProgress = null;
			}

			if (!progress.HasValue)
			{
				return;
			}

			void action() => this.updater(progress.Value);

			WpfUtils.TryBeginInvokeIfRequired(action, DispatcherPriority.Background);
		}

		public void Start() => this.timer.Start();

		public void Stop() => this.timer.Stop();
	}
}
