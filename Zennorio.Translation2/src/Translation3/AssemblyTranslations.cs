using System;
using System.Globalization;
using System.IO;
using System.Reflection;

using Zennorio.Translation2;


namespace Zennorio.Translation3
{
	/// <summary>
	/// The translations a library embeds, and the language it currently shows.
	/// </summary>
	public class AssemblyTranslations
	{
		private readonly object syncLock = new object();
		private readonly TranslationDictList allTranslations;
		private readonly Action<TranslationDictionary>? onLanguageChanged;
		private TranslationDictionary currentTranslations;

		private AssemblyTranslations(TranslationDictList allTranslations, Action<TranslationDictionary>? onLanguageChanged)
		{
			this.allTranslations = allTranslations;
			this.onLanguageChanged = onLanguageChanged;
			currentTranslations = allTranslations.GetDict(allTranslations.GetDefaultLanguageForCurrentSystem(), true)!;
		}

		/// <summary>
		/// Loads the translation CSV embedded in <paramref name="assembly"/> as <paramref name="resourceName"/>;
		/// <paramref name="onLanguageChanged"/> is called whenever <see cref="SetAppLanguage"/> switches
		/// to another language.
		/// </summary>
		/// <exception cref="FileNotFoundException">If there is no such resource.</exception>
		/// <exception cref="FormatException"></exception>
		public static AssemblyTranslations FromEmbeddedTranslations(Assembly assembly, string resourceName, Action<TranslationDictionary>? onLanguageChanged)
		{
			if (assembly == null)
				throw new ArgumentNullException(nameof(assembly));
			var stream = assembly.GetManifestResourceStream(resourceName)
				?? throw new FileNotFoundException($"Embedded resource \"{resourceName}\" not found in {assembly.GetName().Name}!");
			return new AssemblyTranslations(TranslationDictList.LoadFromCSV(stream), onLanguageChanged);
		}

		public CultureInfo CurrentAssemblyLanguage
		{
			get { lock (syncLock) return currentTranslations.Language; }
		}

		public TranslationDictionary CurrentAssemblyTranslations
		{
			get { lock (syncLock) return currentTranslations; }
		}

		/// <summary>
		/// Switches to the supported language closest to <paramref name="language"/> (English if none is).
		/// </summary>
		public void SetAppLanguage(CultureInfo language)
		{
			var translations = allTranslations.GetDict(language, true)!;
			lock (syncLock)
			{
				if (Translation.LanguageComparer.Equals(currentTranslations.Language, translations.Language))
					return;
				currentTranslations = translations;
			}
			onLanguageChanged?.Invoke(translations);
		}
	} // class AssemblyTranslations
} // namespace Zennorio.Translation3
