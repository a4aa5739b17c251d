using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;


namespace Zennorio.Translation2
{
	/// <summary>
	/// A collection of <see cref="ICatalog"/>s that all share a single <see cref="CultureInfo"/> (aka language).
	/// </summary>
	public interface ITranslator
	{
		/// <summary>
		/// The <see cref="CultureInfo"/> that all <see cref="Catalogs"/> use.
		/// </summary>
		CultureInfo Language { get; }

		/// <summary>
		/// Gets a <seealso cref="IReadOnlyCollection{T}"/> of <see cref="ICatalog"/>s.
		/// </summary>
		IReadOnlyCollection<ICatalog> Catalogs { get; }

		/// <summary>
		/// Gets a translation for the specified <paramref name="catalog"/> and <paramref name="key"/>.
		/// </summary>
		/// <param name="catalog">The catalog to look up</param>
		/// <param name="key">The key within the specified catalog</param>
		string? this[string catalog, string key] { get; }
	} // public interface ITranslator

	/// <summary>
	/// Immutable once built; catalog names must be unique and share the translator's language.
	/// </summary>
	public class ReadOnlyTranslator : ITranslator
	{
		#region Fields

		private readonly Dictionary<string, ICatalog> catalogs;

		#endregion

		#region Constructors

		/// <summary>
		/// At least one catalog is required, so a language with no text cannot be loaded.
		/// </summary>
		public ReadOnlyTranslator(CultureInfo language, ICatalog[] translations)
		{
			if (language == null)
				throw new ArgumentNullException(nameof(language));
			if (translations == null)
				throw new ArgumentNullException(nameof(translations));
			if (translations.Length == 0)
				throw new ArgumentException($"\"{nameof(translations)}\" may not be empty!");

			Language = language;

			// setup unique catalogs
			catalogs = new Dictionary<string, ICatalog>(Translation.Comparer); // catalog name -> catalog object
			foreach (var translation in translations)
			{
				if (translation == null)
					throw new ArgumentNullException("Catalogs may not be null!", (Exception?)null);
				if (!Translation.IsValidName(translation.Name))
					throw new ArgumentException($"Invalid catalog name: \"{translation.Name}\"!");
				// Languages are matched by Name through LanguageComparer, not by reference.
				if (!Translation.LanguageComparer.Equals(language, translation.Language))
					throw new ArgumentException("Invalid catalog language!");
				// A duplicate catalog name throws from Add.
				catalogs.Add(translation.Name, translation);
			}
			Catalogs = new ReadOnlyCollection<ICatalog>(catalogs.Values.ToArray());
		}

		#endregion

		#region ITranslator Members

		/// <inheritdoc />
		public CultureInfo Language { get; }

		/// <inheritdoc />
		public IReadOnlyCollection<ICatalog> Catalogs { get; }

		/// <inheritdoc />
		public string this[string catalog, string key] =>
			catalogs.TryGetValue(catalog, out var c) ? c[key]! : null!;

		#endregion
	} // class ReadOnlyTranslator
} // namespace Zennorio.Translation2
