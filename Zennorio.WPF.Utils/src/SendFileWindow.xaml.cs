/*
 * Shows a modal progress dialog while a caller-supplied asynchronous job runs on the thread pool,
 * and reports whether the job reached its completed state. ShowAsync builds the window on the UI
 * thread, queues ShowDialog without waiting for it, and runs the job with the window's
 * cancellation token and progress reporter. It then posts OnWorkComplete_CallFromUI and waits for
 * the dialog to close. Cancellation comes from the button before completion, from closing the
 * window, or from an exception in the job, and in each of these cases the work is never marked
 * done. The button acts as Cancel while the job runs and as OK afterwards.
 */
using Zennorio.Translation3;
using Zennorio.Utils;
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;

namespace Zennorio.WPF.Utils
{
    public partial class SendFileWindow : Window
    {
        /// <summary>
        /// Guards lastProgressValue, because progress reports may arrive on whichever thread
        /// Progress&lt;int&gt; uses to invoke its callback.
        /// </summary>
        private readonly object progressLock = new object();
        private readonly Progress<int> progress;
        private readonly CancellationTokenSource cts;

        /// <summary>
        /// Stored as an int so Interlocked can read and set it across threads; 0 means not done, 1
        /// means done, and it is only ever set to 1.
        /// </summary>
        private int _isWorkDone = 0;
        /// <summary>
        /// CompareExchange with equal comparand and value leaves the field unchanged and serves as
        /// an atomic read.
        /// </summary>
        private bool IsWorkDone => Interlocked.CompareExchange(ref _isWorkDone, 0, 0) != 0;

        private void MarkWorkDone() => Interlocked.Exchange(ref _isWorkDone, 1);

        /// <summary>
        /// Highest value shown so far; it starts at 0, so reports of 0 or below never move the bar.
        /// </summary>
        private int lastProgressValue;
        /// <summary>
        /// Set by Window_Closed so that later progress updates, completion handling and clicks do
        /// nothing.
        /// </summary>
        private bool isWindowClosed = false;

        public SendFileWindow()
        {
            InitializeComponent();

            // Progress<int> captures the synchronization context current at construction; the
            // window is built in CreateForm_CallFromUI on the UI thread, so reports are delivered
            // through that thread's context.
            progress = new Progress<int>(UpdateProgressBar);
            cts = new CancellationTokenSource();
        }

        /// <summary>
        /// Returns true only when OnWorkComplete_CallFromUI marked the work done before the dialog
        /// closed; failures in any step are logged and yield false, and only a null work throws.
        /// </summary>
        public static async Task<bool> ShowAsync(Func<CancellationToken, IProgress<int>, Task> work, Window parentWindow)
        {
            if (work == null)
                throw new ArgumentNullException(nameof(work));

            try
            {
                if (parentWindow == null)
                {
                    parentWindow = Application.Current?.MainWindow;
                }

                SendFileWindow sendWindow = null;
                // TryInvoke runs the factory synchronously, inline on the UI thread or by blocking
                // on the dispatcher, so sendWindow is assigned before the null check; it stays
                // null when there is no Application.Current or the factory failed.
                WpfUtils.TryInvoke(() => sendWindow = CreateForm_CallFromUI(), DispatcherPriority.Background);

                if (sendWindow == null)
                {
                    return false;
                }

                TaskCompletionSource<object> tcs = new TaskCompletionSource<object>();

                // Queued rather than invoked so the nested message loop of ShowDialog does not
                // block this method; the finally completes tcs whether the dialog closes normally
                // or throws.
                WpfUtils.TryBeginInvoke(() =>
                {
                    try
                    {
                        sendWindow.Owner = parentWindow;
                        sendWindow.ShowDialog();
                    }
                    catch (Exception e3)
                    {
                        ZennorioUtils.RaiseSilentErrorLog("Unhandled exception caught while sending file! (ShowDialog)", e3);
                    }
                    finally
                    {
                        tcs.TrySetResult(null);
                    }
                }, DispatcherPriority.Background);

                // Runs the job off the UI thread; a thrown exception is logged and turned into
                // cancellation, so the completion step closes the dialog instead of showing
                // success.
                await Task.Run(async () =>
                {
                    try
                    {
                        await work(sendWindow.cts.Token, sendWindow.progress);
                    }
                    catch (Exception e4)
                    {
                        ZennorioUtils.RaiseSilentErrorLog("Unhandled exception caught while sending file! (work)", e4);
                        sendWindow.cts.Cancel();
                    }
                });

                // Posted once the job has ended, whatever its outcome; the handler closes the
                // dialog when cancelled, does nothing when already closed, or switches to the
                // completed state.
                WpfUtils.TryBeginInvokeIfRequired(() => sendWindow.OnWorkComplete_CallFromUI(), DispatcherPriority.Background);

                // Waits until the dialog has closed, which after success takes the user pressing
                // OK or closing the window.
                await tcs.Task;

                return sendWindow.IsWorkDone;
            }
            catch (Exception e2)
            {
                ZennorioUtils.RaiseSilentErrorLog("Unhandled exception caught while sending file!", e2);
                return false;
            }
        }

        private static SendFileWindow CreateForm_CallFromUI()
        {
            try
            {
                SendFileWindow wnd = new SendFileWindow();
                TranslationDictionary translations = WpfUtils.Translations.CurrentAssemblyTranslations;
                wnd.Title = translations["SendFileForm", "FormTitle", true];
                wnd.statusLabel.Text = translations["SendFileForm", "StatusLabel_Sending", true] + "...";
                wnd.button.Content = translations["Common", "Cancel", true];
                return wnd;
            }
            catch (Exception e1)
            {
                ZennorioUtils.RaiseSilentErrorLog("Unhandled exception caught while sending file!", e1);
                return null;
            }
        }

        private void OnWorkComplete_CallFromUI()
        {
            try
            {
                if (isWindowClosed)
                {
                    return;
                }

                // A Cancel click only disables the button; the window is closed here once the job
                // has returned.
                if (cts.IsCancellationRequested)
                {
                    Close();
                    return;
                }

                TranslationDictionary translations = WpfUtils.Translations.CurrentAssemblyTranslations;
                statusLabel.Text = translations["SendFileForm", "StatusLabel_Complete", true];
                statusLabel.FontWeight = FontWeights.Bold;
                progressBar.Value = 100d;
                button.Content = translations["Common", "OK", true];
                button.IsEnabled = true;
                // Marked last, so a failure while updating the controls leaves the result false.
                MarkWorkDone();
            }
            catch (Exception e)
            {
                ZennorioUtils.RaiseSilentErrorLog("Unhandled exception caught while sending file!", e);
            }
        }

        private void button_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (isWindowClosed)
                {
                    return;
                }

                // Before completion the click requests cancellation and disables the button so it
                // cannot be pressed twice; the dialog stays open until the job returns.
                if (!IsWorkDone)
                {
                    cts.Cancel();
                }
                else
                {
                    Close();
                }
                button.IsEnabled = false;
            }
            catch (Exception e2)
            {
                ZennorioUtils.RaiseSilentErrorLog("Unhandled exception caught while sending file!", e2);
            }
        }

        private void UpdateProgressBar(int newValue)
        {
            if (isWindowClosed)
            {
                return;
            }

            lock (progressLock)
            {
                // Out-of-order or repeated reports are dropped: reports 10, 40, 30 show 10, then
                // 40, and 30 is ignored.
                if (newValue <= lastProgressValue)
                {
                    return;
                }

                lastProgressValue = newValue;
            }

            // Set outside the lock; on the UI thread the bar changes immediately, otherwise the
            // change is posted.
            WpfUtils.TryBeginInvokeIfRequired(() => progressBar.Value = newValue, DispatcherPriority.Background);
        }

        private void Window_Closed(object sender, EventArgs e)
        {
            // Cancelling lets a running job stop early; OnWorkComplete_CallFromUI then returns
            // without marking done, so ShowAsync returns false unless the work was already marked
            // done.
            isWindowClosed = true;
            cts.Cancel();
        }
    }
}
