/*
 * Holds the updater window's outcome and close permission behind one lock, so background code and
 * the UI thread can share them. TrySetDialogResult records a result only once. CloseWindow marks
 * closing as allowed, then closes the window on its dispatcher, and the two Convert methods map
 * between UpdateResult and WPF's nullable dialog result.
 */
using System;
using System.Windows;
using System.Windows.Threading;
using Zennorio.WPF.Utils;

namespace Zennorio.Updater2.WPF.View
{
    internal class UpdaterWindowState
    {
        private readonly Window window;

        private readonly object syncLock = new object();

        private bool _hasResult;
        private bool? _dialogResult;

        private bool _allowWindowClose;

        internal UpdaterWindowState(Window wnd)
        {
            window = wnd ?? throw new ArgumentNullException(nameof(wnd));
        }

        public bool HasResult
        {
            get { lock (syncLock)
            {
                return _hasResult;
            }}
            private set { lock (syncLock)
            {
                _hasResult = value;
            }}
        }

        public bool? DialogResult
        {
            get { lock (syncLock)
            {
                return _dialogResult;
            }}
            set { lock (syncLock)
            {
                _dialogResult = value;
                // The lock is reentrant, so setting HasResult while already holding syncLock is
                // fine. Unlike TrySetDialogResult, this setter overwrites any earlier result.
                HasResult = true;
            }}
        }

        /// <summary>
        /// The check and the set happen under one lock, so the first caller wins; later calls
        /// return false and leave the stored result unchanged.
        /// </summary>
        public bool TrySetDialogResult(bool? result)
        {
            lock (syncLock)
            {
                if (HasResult)
                {
                    return false;
                }

                DialogResult = result;
                return true;
            }
        }

        public bool AllowWindowClose
        {
            get { lock (syncLock)
            {
                return _allowWindowClose;
            }}
            private set { lock (syncLock)
            {
                _allowWindowClose = value;
            }}
        }

        public void CloseWindow()
        {
            // Set before the close is queued, so code checking AllowWindowClose while the window
            // closes already sees true.
            AllowWindowClose = true;
            WpfUtils.TryBeginInvokeIfRequired(() =>
            {
                // Read when the queued action runs, not when CloseWindow was called. Setting WPF's
                // DialogResult closes a window shown with ShowDialog, but a null result cannot
                // close it that way, so Close is used instead.
                var result = DialogResult;
                if (result == null)
                {
                    window.Close();
                }
                else
                {
                    window.DialogResult = result;
                }
            }, DispatcherPriority.Background);
        }

        /// <summary>
        /// Error maps to null, cancel to false and a started setup to true, and the other Convert
        /// reverses this. Any other value throws.
        /// </summary>
        internal static bool? Convert(UpdateResult result)
        {
            switch (result)
            {
                case UpdateResult.Error:
                    return null;
                case UpdateResult.UserCancelled:
                    return false;
                case UpdateResult.SetupDownloadedAndStarted:
                    return true;
                default:
                    throw new ArgumentOutOfRangeException();
            }
        }

        internal static UpdateResult Convert(bool? wpfDialogResult)
        {
            return wpfDialogResult == null
                ? UpdateResult.Error
                : wpfDialogResult.Value
                    ? UpdateResult.SetupDownloadedAndStarted
                    : UpdateResult.UserCancelled;
        }
    }
}
