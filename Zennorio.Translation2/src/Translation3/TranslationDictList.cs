using System;
using System.Globalization;
using System.IO;
using System.Linq;

using Zennorio.Translation2;


namespace Zennorio.Translation3
{
	/// <summary>
	/// All languages of one translation CSV (the <see cref="CsvTranslations"/> layout, which must have
	/// an en-US column).
	/// </summary>
	public class TranslationDictList
	{
		private readonly ITranslator[] translators;
		private readonly ITranslator english;

		private TranslationDictList(ITranslator[] translators)
		{
			this.translators = translators;
			english = translators.FirstOrDefault(t => Translation.LanguageComparer.Equals(t.Language, Translation.EnglishLanguage))
				?? throw new FormatException("No english translations found!");
		}

		/// <summary>
		/// Reads the CSV and closes <paramref name="stream"/>.
		/// </summary>
		/// <exception cref="FormatException"></exception>
		public static TranslationDictList LoadFromCSV(Stream stream)
		{
			if (stream == null)
				throw new ArgumentNullException(nameof(stream));
			return new TranslationDictList(CsvTranslations.LoadFrom(stream));
		}

		public CultureInfo[] SupportedLanguages => translators.Select(t => t.Language).ToArray();

		/// <summary>
		/// Gets the translations in <paramref name="language"/>. If there are none and
		/// <paramref name="useSimilarLanguage"/> is set, those of another country with the same
		/// language (de-AT gets de-DE), else English; otherwise <see langword="null"/>.
		/// </summary>
		public TranslationDictionary? GetDict(CultureInfo? language, bool useSimilarLanguage)
		{
			var translator = Find(language, useSimilarLanguage);
			return translator == null ? null : new TranslationDictionary(translator, english);
		}

		/// <summary>
		/// The supported language closest to the user's UI language (English if none is close).
		/// </summary>
		public CultureInfo GetDefaultLanguageForCurrentSystem()
		{
			return Find(CultureInfo.CurrentUICulture, true)!.Language;
		}

		private ITranslator? Find(CultureInfo? language, bool useSimilarLanguage)
		{
			if (language != null)
			{
				var exact = translators.FirstOrDefault(t => Translation.LanguageComparer.Equals(t.Language, language));
				if (exact != null || !useSimilarLanguage)
					return exact;
				var similar = translators.FirstOrDefault(t => t.Language.TwoLetterISOLanguageName == language.TwoLetterISOLanguageName);
				if (similar != null)
					return similar;
			}
			return useSimilarLanguage ? english : null;
		}
	} // class TranslationDictList
} // namespace Zennorio.Translation3
