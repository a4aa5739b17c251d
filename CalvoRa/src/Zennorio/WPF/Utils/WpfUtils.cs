/*
 * Holds WPF helpers shared by the library. These are the library's own translations; a
 * language-changed notice sent to event subscribers and to weakly registered handlers; an
 * UnhandledException event fed by callers; and helpers that run actions on the application's
 * dispatcher. The static constructor loads the embedded translation table and applies the current
 * culture. Each language change reported by the translations runs LanguageChanged first and then
 * every live weak handler, and any exception is rerouted to UnhandledException.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Threading;

namespace Zennorio.WPF.Utils
{
    public static class WpfUtils
    {
        /// <summary>
        /// Weak references, so registering alone does not keep a handler such as Translate alive.
        /// Dead entries are pruned during notification.
        /// </summary>
        private static readonly List<WeakReference<IWeakLanguageChangedHandler>> weakLanguageChangedHandlers;

        /// <summary>
        /// Background priority places queued UI work behind input and rendering.
        /// </summary>
        private const DispatcherPriority DefaultPriority = DispatcherPriority.Background;

        static WpfUtils()
        {
            weakLanguageChangedHandlers = new List<WeakReference<IWeakLanguageChangedHandler>>();
            Translations = Zennorio.Translation3.AssemblyTranslations.FromEmbeddedTranslations(typeof(WpfUtils).Assembly, "Zennorio.WPF.Utils.translations.csv", OnLanguageChanged);
            Translations.SetAppLanguage(CultureInfo.CurrentCulture);
        }

        public static Zennorio.Translation3.AssemblyTranslations Translations { get; }

        internal static CultureInfo CurrentLanguage => Translations.CurrentAssemblyLanguage;

        private static void OnLanguageChanged(Zennorio.Translation3.TranslationDictionary translations)
        {
            // A throwing handler stops the remaining handlers, and its exception goes to
            // UnhandledException instead of propagating back into the translations code.
            try
            {
                LanguageChanged?.Invoke();
                InvokeWeakLanguageChangedHandlers();
            }
            catch (Exception ex) { RaiseUnhandledException(ex); }
        }

        /// <summary>Meant to be used in almost all cases, e. g. for calculations, "echoing" user input, UI, etc.
        /// <para>The <see cref="DateTime.ToString"/> (and <see cref="double.ToString"/>, <see cref="decimal.ToString"/>, etc) overload without arguments uses this. It's generally recommended to use it instead of the argument-less ToString() overload or <see cref="CultureInfo.CurrentCulture"/>!</para></summary>
        public static CultureInfo NumberCulture => CultureInfo.CurrentCulture;

        public static event Action LanguageChanged;

        public interface IWeakLanguageChangedHandler { void OnLanguageChanged(); }

        public static void Register(IWeakLanguageChangedHandler handler)
        {
            if (handler == null) throw new ArgumentNullException(nameof(handler));
            lock (weakLanguageChangedHandlers) { weakLanguageChangedHandlers.Add(new WeakReference<IWeakLanguageChangedHandler>(handler)); }
        }

        private static void InvokeWeakLanguageChangedHandlers()
        {
            // Handlers run while the lock is held. Count is reread on each pass, so an entry added
            // by a handler on the same thread is reached in the same pass.
            lock (weakLanguageChangedHandlers)
                for (int i = 0; i < weakLanguageChangedHandlers.Count;)
                {
                    WeakReference<IWeakLanguageChangedHandler> weakHandler = weakLanguageChangedHandlers[i];
                    if (!weakHandler.TryGetTarget(out IWeakLanguageChangedHandler handler))
                    {
                        // No i++ after a removal, because the next entry has shifted into index i.
                        weakLanguageChangedHandlers.RemoveAt(i);
                        continue;
                    }
                    handler.OnLanguageChanged();
                    i++;
                }
        }

        public static event Action<(Exception Exception, string file, string member, int line)> UnhandledException;

        /// <summary>
        /// The caller-info defaults record where the exception was reported. If a subscriber
        /// throws, an attached debugger breaks and the failure is logged silently, and the
        /// subscriber's exception is not rethrown.
        /// </summary>
        internal static void RaiseUnhandledException(Exception exception, [CallerFilePath] string file = "", [CallerMemberName] string member = "", [CallerLineNumber] int line = 0)
        {
            if (exception == null) return;
            try { UnhandledException?.Invoke((exception, file, member, line)); }
            catch (Exception e2)
            {
                if (Debugger.IsAttached) Debugger.Break();
                Zennorio.Utils.ZennorioUtils.RaiseSilentErrorLog("Failed to raise UnhandledException event!", e2);
            }
        }

        /// <summary>
        /// Queues the action even when called on the UI thread. Does nothing when there is no
        /// current Application.
        /// </summary>
        public static void TryBeginInvoke(Action guiAction, DispatcherPriority beginInvokePriority = DefaultPriority)
        {
            if (guiAction == null) return;
            Application app = Application.Current;
            if (app == null) return;
            app.Dispatcher?.BeginInvoke(guiAction, beginInvokePriority);
        }

        public static void TryInvoke(Action guiAction, DispatcherPriority invokePriority = DefaultPriority)
        {
            if (guiAction == null) return;
            Application app = Application.Current;
            if (app == null) return;
            // Runs the action inline when already on the UI thread; otherwise Invoke blocks the
            // caller until the dispatcher has run it.
            if (app.CheckAccess()) { guiAction(); return; }
            app.Dispatcher?.Invoke(guiAction, invokePriority);
        }

        public static void TryBeginInvokeIfRequired(Action guiAction, DispatcherPriority beginInvokePriority = DefaultPriority)
        {
            if (guiAction == null) return;
            Application app = Application.Current;
            if (app == null) return;
            // Same inline case as TryInvoke, but from other threads the action is queued and the
            // caller does not wait.
            if (app.CheckAccess()) { guiAction(); return; }
            app.Dispatcher?.BeginInvoke(guiAction, beginInvokePriority);
        }
    }
}
