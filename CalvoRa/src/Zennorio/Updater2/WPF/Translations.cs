/*
 * Loads the embedded translations CSV once, in the static constructor, and answers lookups by
 * category and key in the updater integration's current language. GetTranslation is an extension
 * on IUpdaterIntegration and runs every lookup under one lock. It reads CurrentLanguage at call
 * time, so a language change applies from the next lookup on.
 */
using System.Globalization;
using System.IO;
using System.Reflection;
using Zennorio.Translation3;

namespace Zennorio.Updater2.WPF
{
    internal static class Translations
    {
        private static readonly object syncLock = new object();

        static Translations()
        {
            Assembly thisAssembly = typeof(Translations).Assembly;
            using (Stream manifestResourceStream = thisAssembly.GetManifestResourceStream(
                "Zennorio.Updater2.WPF.translations.csv"))
            {
                AllTranslations = TranslationDictList.LoadFromCSV(manifestResourceStream);
            }
        }

        public static TranslationDictList AllTranslations { get; }

        internal static string GetTranslation(this IUpdaterIntegration updaterIntegration, string category,
            string key)
        {
            lock (syncLock)
            {
                CultureInfo currentLanguage = updaterIntegration.CurrentLanguage;
                TranslationDictionary translationDictionary = AllTranslations.GetDict(currentLanguage, true);
                return translationDictionary[category, key, true];
            }
        }
    }
}
