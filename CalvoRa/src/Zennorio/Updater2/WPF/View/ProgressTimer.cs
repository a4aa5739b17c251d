/*
 * Throttles download-progress updates to the UI. Any thread stores the newest progress with
 * SetLastProgress, and each tick of a dispatcher timer takes that value, clears it and hands it to
 * the update action on the dispatcher. Progress reported between two ticks collapses to the last
 * value, and ticks with nothing new do nothing.
 */
using System;
using System.Windows;
using System.Windows.Threading;
using Zennorio.WPF.Utils;

namespace Zennorio.Updater2.WPF.View
{
    internal class ProgressTimer
    {
        private readonly DispatcherTimer timer;
        private readonly Window parent;
        private readonly Action<DownloadProgress> updater;
        
        private DownloadProgress? lastProgress;
        private readonly object syncLock = new object();

        internal ProgressTimer(Window window, Action<DownloadProgress> action,
            DispatcherPriority priority = DispatcherPriority.Background)
        {
            // The timer runs on the application's dispatcher, so Timer_Tick runs on the UI thread
            // while SetLastProgress may be called from any thread.
            timer = new DispatcherTimer(priority, Application.Current.Dispatcher);
            timer.Tick += Timer_Tick;

            parent = window ?? throw new ArgumentNullException(nameof(window));
            updater = action ?? throw new ArgumentNullException(nameof(action));
        }

        internal TimeSpan Interval { get => timer.Interval; set => timer.Interval = value; }

        public void SetLastProgress(DownloadProgress progress)
        {
            lock (syncLock)
            {
                lastProgress = progress;
            }
        }

        private void Timer_Tick(object sender, System.EventArgs e)
        {
            // The timer stops itself once the window is not loaded, which also happens on a tick
            // before the window has finished loading. A stopped timer stays stopped until Start is
            // called again.
            if (!parent.IsLoaded)
            {
                timer.Stop();
                return;
            }

            DownloadProgress? progress;

            lock (syncLock)
            {
                progress = lastProgress;
                lastProgress = null;
            }

            if (progress == null)
            {
                return;
            }

            WpfUtils.TryBeginInvokeIfRequired(() => updater(progress.Value), DispatcherPriority.Background);
        }

        public void Start()
        {
            timer.Start();
        }

        public void Stop()
        {
            timer.Stop();
        }
    }
}
