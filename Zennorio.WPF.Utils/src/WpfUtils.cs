/*
 * Static helpers for the WPF library. The static constructor loads the library's embedded
 * translation table, selects the current culture, and passes a callback that fans language changes
 * out to the LanguageChanged event and then to weakly held handlers. Errors are reported through
 * the UnhandledException event with the caller's source location. The dispatcher helpers run
 * actions on the Application's UI thread and do nothing when no Application exists.
 */
using Zennorio.Translation3;
using Zennorio.Utils;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Threading;

namespace Zennorio.WPF.Utils
{
    public static class WpfUtils
    {
        #region WeakLanguageChangedHandler

        static WpfUtils()
        {
            // OnLanguageChanged is handed over as the callback for language changes; exceptions
            // thrown by listeners are caught there.
            Translations = AssemblyTranslations.FromEmbeddedTranslations(typeof(WpfUtils).Assembly,
                "Zennorio.WPF.Utils.translations.csv",
                OnLanguageChanged);

            Translations.SetAppLanguage(CultureInfo.CurrentCulture);
        }

        public interface IWeakLanguageChangedHandler
        {
            void OnLanguageChanged();
        }

        /// <summary>
        /// Weak references so registration does not keep a handler alive; the caller must hold a
        /// strong reference, as Translate does with its static list.
        /// </summary>
        private static readonly List<WeakReference<IWeakLanguageChangedHandler>> weakLanguageChangedHandlers = new List<WeakReference<IWeakLanguageChangedHandler>>();

        public static void Register(IWeakLanguageChangedHandler handler)
        {
            if (handler == null)
            {
                throw new ArgumentNullException(nameof(handler));
            }

            lock (weakLanguageChangedHandlers)
            {
                // Duplicates are not filtered, so a handler registered twice is called twice per
                // change.
                weakLanguageChangedHandlers.Add(new WeakReference<IWeakLanguageChangedHandler>(handler));
            }
        }

        private static void InvokeWeakLanguageChangedHandlers()
        {
            lock (weakLanguageChangedHandlers)
            {
                // The index advances only past kept entries, because RemoveAt shifts the next
                // entry into slot i. Handlers run while the lock is held: Register from another
                // thread waits until the loop ends, while Register from the same thread re-enters
                // the lock and its new entry is visited in this pass, since Count is read again
                // each time.
                for (int i = 0; i < weakLanguageChangedHandlers.Count;)
                {
                    if (!weakLanguageChangedHandlers[i].TryGetTarget(out IWeakLanguageChangedHandler handler))
                    {
                        weakLanguageChangedHandlers.RemoveAt(i);
                        continue;
                    }
                    // An exception here ends the pass and propagates to OnLanguageChanged, so
                    // later handlers miss this change.
                    handler.OnLanguageChanged();
                    i++;
                }
            }
        }

        #endregion WeakLanguageChangedHandler

        public static event Action LanguageChanged;

        public static event Action<(Exception exception, string file, string member, int line)> UnhandledException;

        private static void OnLanguageChanged(TranslationDictionary translations)
        {
            try
            {
                // The public event runs before the weak handlers; if one of its subscribers
                // throws, the weak handlers are skipped for this change.
                LanguageChanged?.Invoke();
                InvokeWeakLanguageChangedHandlers();
            }
            catch (Exception e)
            {
                RaiseUnhandledException(e);
            }
        }

        public static AssemblyTranslations Translations { get; }

        public static CultureInfo NumberCulture => CultureInfo.CurrentCulture;

        internal static CultureInfo CurrentLanguage => Translations.CurrentAssemblyLanguage;

        internal static void RaiseUnhandledException(Exception exception, [CallerFilePath] string file = "", [CallerMemberName] string member = "", [CallerLineNumber] int line = 0)
        {
            if (exception == null)
                return;

            try
            {
                // The event receives the exception together with the file, member and line filled
                // in from the call site.
                UnhandledException?.Invoke((exception, file, member, line));
            }
            catch (Exception e2)
            {
                // A failing subscriber must not throw back into the caller, so the failure is only
                // logged, after breaking into an attached debugger.
                if (Debugger.IsAttached)
                {
                    Debugger.Break();
                }

                ZennorioUtils.RaiseSilentErrorLog("Failed to raise UnhandledException event!", e2);
            }
        }

        private const DispatcherPriority DefaultPriority = DispatcherPriority.Background;

        public static void TryBeginInvoke(Action guiAction,
            DispatcherPriority beginInvokePriority = DefaultPriority)
        {
            if (guiAction == null)
            {
                return;
            }

            Application app = Application.Current;
            if (app == null)
            {
                return;
            }

            // Always queued, even on the UI thread, so the action runs after the caller has moved
            // on.
            app.Dispatcher?.BeginInvoke(guiAction, beginInvokePriority);
        }

        public static void TryInvoke(Action guiAction,
            DispatcherPriority invokePriority = DefaultPriority)
        {
            if (guiAction == null)
            {
                return;
            }

            Application app = Application.Current;
            if (app == null)
            {
                return;
            }

            // Runs inline on the UI thread; from any other thread Dispatcher.Invoke blocks the
            // caller until the action has run.
            if (app.CheckAccess())
            {
                guiAction();
                return;
            }
            app.Dispatcher?.Invoke(guiAction, invokePriority);
        }

        /// <summary>
        /// If we are in the right thread, invoke synchronously. If not, invoke asynchronously.
        /// Never waits, never blocks.
        /// Safe to call from worker threads.
        /// PAY ATTENTION: Execution order may vary depending on the calling thread context.
        /// </summary>
        public static void TryBeginInvokeIfRequired(
            Action guiAction,
            DispatcherPriority beginInvokePriority = DefaultPriority)
        {
            if (guiAction == null)
                return;

            Application app = Application.Current;
            if (app == null)
                return;

            // CheckAccess tests whether the calling thread is the Application's dispatcher thread.
            if (app.CheckAccess())
            {
                guiAction();
                return;
            }

            app.Dispatcher?.BeginInvoke(guiAction, beginInvokePriority);
        }
    }
}
