using System;
using System.Diagnostics;
using System.Linq;
using System.Threading;

namespace Zennorio.Core
{
	/// <summary>
	/// Helper class for only allowing one instance of a process to be
	/// running, by holding a <see cref="Mutex"/> for its global identifier.
	/// The mutex is owned as long as this object lives, and is properly
	/// released via <see cref="Dispose"/>.
	/// </summary>
	public class SingleAppInstanceMutex : IDisposable
	{
		private readonly bool noOtherInstanceDetected;
		private Mutex mutex;

		public SingleAppInstanceMutex(string id)
		{
			if (string.IsNullOrEmpty(id))
			{
				throw new ArgumentException("Invalid id!");
			}

			// Mutexes with the same name are shared by all processes in the session, so the id
			// identifies the application.
			this.mutex = new Mutex(initiallyOwned: false, name: id);
			// A zero timeout checks ownership without waiting; true means this instance got the
			// mutex first.
			try
			{
				this.noOtherInstanceDetected = this.mutex.WaitOne(timeout: TimeSpan.Zero, exitContext: true); // (true!)
			}
			catch (AbandonedMutexException)
			{
				// The previous owner exited without releasing the mutex; this instance now owns it.
				this.noOtherInstanceDetected = true;
			}
		}

		public void Dispose()
		{
			var mutex = Interlocked.Exchange(ref this.mutex, null);
			if (mutex != null)
			{
				// ReleaseMutex is called only when the mutex is held; calling it without ownership
				// throws.
				if (this.noOtherInstanceDetected)
				{
					mutex.ReleaseMutex();
				}
				mutex.Dispose();
			}
		}

		private void ThrowIfDisposed()
		{
			if (Interlocked.CompareExchange(ref this.mutex, null, null) == null)
			{
				throw new ObjectDisposedException(null);
			}
		}

		public bool IsOtherInstanceRunning
		{
			get
			{
				this.ThrowIfDisposed();
				return !this.noOtherInstanceDetected;
			}
		}

		public Process GetOtherProcess()
		{
			this.ThrowIfDisposed();
			if (this.noOtherInstanceDetected)
			{
				return null;
			}

			// Another instance is found by process name, so it may not be the instance holding the
			// mutex.
			var currentProcess = Process.GetCurrentProcess();
			return Process.GetProcessesByName(currentProcess.ProcessName)
				.Where((p) => p.Id != currentProcess.Id).FirstOrDefault();
		}
	}
}
