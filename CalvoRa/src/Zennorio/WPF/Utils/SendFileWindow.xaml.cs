using System;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using Zennorio.Utils;

namespace Zennorio.WPF.Utils
{
	/// <summary>
	/// Interaction logic for SendFileWindow.xaml
	/// </summary>
	public partial class SendFileWindow: Window
	{
		/// <summary>
		/// CompareExchange with equal values is an atomic read that never changes the flag, because
		/// the flag is set on the UI thread and read after an await that may resume elsewhere.
		/// </summary>
		private bool IsWorkDone => Interlocked.CompareExchange(ref _isWorkDone, 0, 0) != 0;
		private void MarkWorkDone() {
			Interlocked.Exchange(ref _isWorkDone, 1);
		}

		public SendFileWindow()
		{
			progressLock = new object();
			this.InitializeComponent();
			// Progress<T> captures the synchronization context at construction; this runs on the
			// UI thread inside CreateForm_CallFromUI, so reports are posted there.
			this.progress = new Progress<int>(this.UpdateProgressBar);
			this.cts = new CancellationTokenSource();
		}

		/// <summary> Runs an asynchronous work and displays a progress bar with a status message while doing it. </summary>
		/// <param name="work"> The work to perform. The passed <see cref="CancellationToken"/> and <see cref="IProgress{T}"/> objects will become active on the current <see cref="SendFileWindow"/> instance. </param>
		/// <param name="parentWindow">
		/// The parent window for which this window should be considered to be a child window.<br/>
		/// If null, then <c>Application.Current.MainWindow</c> will be used.
		/// </param>
		/// <returns> True if the work completed successfully (the progress bar got filled), false if it was aborted (or the UI couldn't be created). </returns>
		public static async Task<bool> ShowAsync( Func<CancellationToken,IProgress<int>,Task> work, Window parentWindow )
		{
			if( work is null ) throw new ArgumentNullException( nameof(work) );

			try
			{
				if( parentWindow is null ) parentWindow = Application.Current?.MainWindow;

				SendFileWindow sendWindow = null;
				WpfUtils.TryInvoke( () =>
				{
					sendWindow = CreateForm_CallFromUI(); // CreateForm_CallFromUI runs on the UI thread (WpfUtils.TryInvoke waits until this action ends).
				}, DispatcherPriority.Background );
				if( sendWindow is null ) return false; // UI could not be created.

				// Why not simply use sendWindow.ShowDialog()? If we did, we would be blocked on the UI message loop and our work would never happen. We need to block the current thread until our work is done.
				var tcs = new TaskCompletionSource<object>();
				var mw = parentWindow;
				// BeginInvoke does not wait, because ShowDialog below blocks until the window
				// closes and the work must start meanwhile.
				WpfUtils.TryBeginInvoke( () =>
				{
					try
					{
						sendWindow.Owner = mw;

						sendWindow.ShowDialog(); // blocks on the UI thread until closed
					}
					catch( Exception ex )
					{
						ZennorioUtils.RaiseSilentErrorLog( "Unhandled exception caught while sending file! (ShowDialog)", ex );
					}
					finally
					{
						// Completing in finally keeps the await on tcs.Task from hanging when
						// ShowDialog throws.
						tcs.TrySetResult( null );
					}
				}, DispatcherPriority.Background );

				// Run the async work on the thread pool and wait for it.
				await Task.Run( async () =>
				{
					try
					{
						// Exceptions from the work are logged and swallowed, so the completion
						// step below still runs.
						await work( sendWindow.cts.Token, sendWindow.progress );
					}
					catch( Exception ex )
					{
						ZennorioUtils.RaiseSilentErrorLog( "Unhandled exception caught while sending file! (work)", ex );
						// A failed work is treated as aborted: the completion step closes the window.
						sendWindow.cts.Cancel();
					}
				} );

				// The work ended sucessfully (or was aborted).
				WpfUtils.TryBeginInvokeIfRequired( () => // Does not block on the UI thread (but it should execute almost instantly due to the priority setting - could even execute before ShowDialog() returns).
				{
					sendWindow.OnWorkComplete_CallFromUI();
				}, DispatcherPriority.Background );

				// Returns only after the user closes the window, by OK, Cancel or the title bar.
				await tcs.Task;

				return sendWindow.IsWorkDone;
			}
			catch( Exception ex )
			{
				ZennorioUtils.RaiseSilentErrorLog( "Unhandled exception caught while sending file!", ex );
				return false;
			}
		}

		/// <summary> Creates a new <see cref="SendFileWindow"/> form, initializes its texts, and returns it. (May return null if the form could not be created.) </summary>
		private static SendFileWindow CreateForm_CallFromUI()
		{
			try
			{
				var frm = new SendFileWindow();
				var tl = WpfUtils.Translations.CurrentAssemblyTranslations;
				frm.Title = tl["SendFileForm","FormTitle"];
				frm.statusLabel.Text = $"{tl["SendFileForm","StatusLabel_Sending"]}...";
				frm.button.Content = tl["Common","Cancel"];
				return frm;
			}
			catch( Exception ex )
			{
				ZennorioUtils.RaiseSilentErrorLog( "Unhandled exception caught while sending file!", ex );
				return null;

			}
		}

		private void OnWorkComplete_CallFromUI()
		{
			try
			{
				// A window already closed, for example from the title bar, needs no update.
				if( isWindowClosed ) return;

				if( cts.IsCancellationRequested )
				{
					// Work was aborted and Close() was clicked, im-mediately close the window:
					Close();
					return;
				}

				var tl = WpfUtils.Translations.CurrentAssemblyTranslations;
				statusLabel.Text = tl["SendFileForm", "StatusLabel_Complete"];
				statusLabel.FontWeight = FontWeights.Bold;
				progressBar.Value = 100;
				button.Content = tl["Common", "OK"];
				button.IsEnabled = true;

				// Set last, so if any earlier step throws, the flag stays clear and ShowAsync
				// returns false.
				MarkWorkDone();
			}
			catch( Exception ex )
			{
				ZennorioUtils.RaiseSilentErrorLog( "Unhandled exception caught while sending file!", ex );
			}
		}

		private void button_Click(object sender,RoutedEventArgs e)
		{
			try
			{
				if( isWindowClosed ) return;

				// Before completion the button cancels; afterwards it closes.
				if( IsWorkDone )
				{
					Close();
				}
				else
				{
					cts.Cancel();
				}

				// Stays disabled after Cancel until OnWorkComplete_CallFromUI closes the window,
				// so Cancel cannot be clicked twice.
				button.IsEnabled = false;
			}
			catch( Exception ex )
			{
				ZennorioUtils.RaiseSilentErrorLog( "Unhandled exception caught while sending file!", ex );
			}
		}

		private void UpdateProgressBar( int newValue )
		{
			if( isWindowClosed ) return;

			// Make sure we never DECREASE the value (this could happen due to C#'s async implementation (this method is running in "fire and forget" mode to free the app from having to wait for the progress bar to update).
			lock( progressLock )
			{
				// Equal values are ignored too; reports 10, 30, 20 show 10 then 30.
				if( newValue <= lastProgressValue ) return; // Ignore this request.
				this.lastProgressValue = newValue;
			}

			WpfUtils.TryBeginInvokeIfRequired( () =>
			{
				progressBar.Value = newValue;
			}, DispatcherPriority.Background );
		}

		private void Window_Closed( object sender,System.EventArgs e )
		{
			// Any later progress or completion callback becomes a no-op.
			this.isWindowClosed = true;
			// Closing the window cancels work that is still running.
			this.cts.Cancel();
		}

	}
}
