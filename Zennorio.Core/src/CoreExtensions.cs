using System;
using System.Threading;

namespace Zennorio.Core
{
    public static class CoreExtensions
    {
        public static void Wait(this IUIThreadHandler uiHandler)
        {
            // Calling from the UI thread would deadlock, since the queued Set could never run
            // while this thread waits.
            if (uiHandler.IsOnUIThread)
                throw new InvalidOperationException("This method may not be called from the UI thread!");
            using (var resetEvent = new ManualResetEventSlim())
            {
                uiHandler.BeginInvoke(() => resetEvent.Set());
                // Blocks until the UI thread has run everything queued before this call, because
                // BeginInvoke work runs in order and the Set is queued last.
                resetEvent.Wait();
            }
        }
    }
}
