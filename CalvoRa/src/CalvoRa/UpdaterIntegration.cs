/*
 * Adapts the updater's IUpdaterIntegration hooks to this program, forwarding warnings and errors
 * to Log and reporting the language currently selected in Translation.
 */
using System;
using System.Globalization;
using Zennorio.Translation2;
using Zennorio.Updater2.WPF;
using Mechanical3.Core;

namespace CalvoRa
{
    public class UpdaterIntegration : IUpdaterIntegration
    {
        /// <summary>
        /// A shared instance; the class holds no state.
        /// </summary>
        public static readonly UpdaterIntegration Default = new UpdaterIntegration();

        public void LogWarning(string message, Exception exception)
        {
            Log.Warn(message, exception);
        }

        public void LogError(string message, Exception exception)
        {
            Log.Error(message, exception);
        }

        public CultureInfo CurrentLanguage => Translation.Current.Language;
    }
}
