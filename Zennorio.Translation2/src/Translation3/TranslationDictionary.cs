using System.Globalization;

using Zennorio.Translation2;


namespace Zennorio.Translation3
{
	/// <summary>
	/// The translations of one language, with English as fallback.
	/// </summary>
	public class TranslationDictionary
	{
		private readonly ITranslator translator;
		private readonly ITranslator english;

		internal TranslationDictionary(ITranslator translator, ITranslator english)
		{
			this.translator = translator;
			this.english = english;
		}

		public CultureInfo Language => translator.Language;

		/// <summary>
		/// Gets the translation of <paramref name="key"/> in <paramref name="category"/>; on a miss, the
		/// English text if <paramref name="fallback"/> is set, otherwise <see langword="null"/>.
		/// </summary>
		public string? this[string category, string key, bool fallback]
		{
			get
			{
				if (category == null || key == null)
					return null;
				var translation = translator[category, key];
				if (translation != null || !fallback)
					return translation;
				return english[category, key];
			}
		}
	} // class TranslationDictionary
} // namespace Zennorio.Translation3
