// Stand-in for Mechanical3 (outside library, not served): Mechanical3.MVVM.WpfHelper.
using System;
using System.ComponentModel;
using System.Windows;
using Mechanical3.Core;
using Mechanical3.Events;
using Mechanical3.IO.FileSystems;

namespace Mechanical3.MVVM
{
    /// <summary>
    /// Wiring of a WPF application to the log and the event queue.
    /// </summary>
    public static class WpfHelper
    {
        /// <summary>
        /// Logs exceptions that reach the app domain unhandled (the process ends after those).
        /// </summary>
        public static void LogAppDomainExceptions()
        {
            AppDomain.CurrentDomain.UnhandledException += (sender, e) =>
            {
                var exception = e.ExceptionObject as Exception ?? new Exception("Non-exception object thrown: " + e.ExceptionObject);
                Log.Error(e.IsTerminating ? "Unhandled app domain exception (terminating)!" : "Unhandled app domain exception!", exception);
            };
        }

        /// <summary>
        /// Exceptions left unhandled on the dispatcher of <paramref name="application"/> are marked as
        /// handled and passed to <see cref="MechanicalApp.EnqueueException"/>.
        /// </summary>
        public static void EnqueueDispatcherExceptionsFrom(Application application)
        {
            if (application == null)
                throw new ArgumentNullException(nameof(application)).StoreFileLine();

            application.DispatcherUnhandledException += (sender, e) =>
            {
                e.Handled = true;
                MechanicalApp.EnqueueException(e.Exception);
            };
        }

        /// <summary>
        /// Closing <paramref name="window"/> asks <paramref name="eventQueue"/> to close instead
        /// (<see cref="IEventQueue.RequestClose"/>); once the queue has closed, the window closes and
        /// the application shuts down.
        /// </summary>
        public static void BindWindowCloseToEventQueueClose(Window window, IEventQueue eventQueue)
        {
            if (window == null)
                throw new ArgumentNullException(nameof(window)).StoreFileLine();
            if (eventQueue == null)
                throw new ArgumentNullException(nameof(eventQueue)).StoreFileLine();

            window.Closing += (object sender, CancelEventArgs e) =>
            {
                if (!eventQueue.IsClosed)
                {
                    e.Cancel = true;
                    eventQueue.RequestClose();
                }
            };

            eventQueue.Closed += (sender, e) =>
            {
                window.Dispatcher.InvokeAsync(() =>
                {
                    window.Close();
                    Application.Current?.Shutdown();
                });
            };
        }

        /// <summary>
        /// Creates a new JSON log file in <paramref name="logsDirectory"/> of
        /// <paramref name="fileSystem"/> (deleting the oldest ones there, so that at most
        /// <paramref name="maxLogFileCount"/> remain) and sends <see cref="Log"/> entries to it.
        /// </summary>
        public static void CreateAndUseNewJsonLogFile(IFileSystem fileSystem, int maxLogFileCount, FilePath logsDirectory)
        {
            Log.UseLogFile(JsonLogFile.CreateNew(fileSystem, maxLogFileCount, logsDirectory));
        }
    }
}
