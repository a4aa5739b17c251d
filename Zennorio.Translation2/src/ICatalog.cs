using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;


namespace Zennorio.Translation2
{
	/// <summary>
	/// A catalog of translations consists of a unique (within a <see cref="ITranslator"/>) name and a list of
	/// key-translation pairs; within each catalog, a translation key maps to exactly 1 translation.
	/// </summary>
	public interface ICatalog
	{
		/// <summary>
		/// This must match the Language of the translator that holds the catalog, or
		/// ReadOnlyTranslator rejects it.
		/// </summary>
		CultureInfo Language { get; }

		/// <summary>
		/// Gets the name of the catalog which is unique within a <seealso cref="ITranslator"/>.
		/// </summary>
		string Name { get; }

		/// <summary>
		/// Gets a <seealso cref="IReadOnlyCollection{T}"/> of string keys.
		/// </summary>
		IReadOnlyCollection<string> Keys { get; }

		/// <summary>
		/// Gets a <seealso cref="string"/> translation
		/// </summary>
		/// <param name="key">The translation key to lookup</param>
		string? this[string key] { get; }
	} // public interface ICatalog

	/// <summary>
	/// Read-only implementation that works with an array of key-translation pairs;
	/// internally converts to a case-sensitive/ordinal dictionary.
	/// </summary>
	public class ReadOnlyCatalog : ICatalog
	{
		#region Fields

		/// <summary>
		/// Ordinal comparison makes keys case-sensitive: "Title" and "title" are different keys.
		/// </summary>
		private readonly Dictionary<string, string> catalog;

		#endregion

		#region Constructors

		public ReadOnlyCatalog(string name, CultureInfo language, KeyValuePair<string, string>[] translations)
		{
			// IsValidName also rejects null, so a null name gets ArgumentException rather than
			// ArgumentNullException.
			if (!Translation.IsValidName(name))
				throw new ArgumentException($"Invalid catalog name: \"{name}\"!");
			if (language == null)
				throw new ArgumentNullException(nameof(language));
			if (translations == null)
				throw new ArgumentNullException(nameof(translations));
			// An empty catalog is an error; callers drop empty ones before building.
			if (translations.Length == 0)
				throw new ArgumentException($"\"{nameof(translations)}\" may not be empty!");

			Name = name;
			Language = language;
			catalog = new Dictionary<string, string>(Translation.Comparer);
			foreach (var t in translations)
			{
				// Validation happens pair by pair, so a bad pair can throw after earlier pairs
				// have been added.
				if (!Translation.IsValidName(t.Key))
					throw new ArgumentException($"Invalid translation key: \"{t.Key}\"!");
				if (t.Value == null)
					throw new ArgumentNullException($"Null translation specified for key: \"{t.Key}\"!", (Exception?)null);
				// A duplicate key throws from Dictionary.Add.
				catalog.Add(t.Key, t.Value);
			}

			// Keys is a snapshot taken once; catalog never changes after construction.
			Keys = new ReadOnlyCollection<string>(catalog.Keys.ToArray());
		}

		#endregion

		#region ICatalog Members

		/// <inheritdoc />
		public CultureInfo Language { get; }

		/// <inheritdoc />
		public string Name { get; }

		/// <inheritdoc />
		public IReadOnlyCollection<string> Keys { get; }

		/// <inheritdoc />
		public string? this[string key] => catalog.TryGetValue(key, out var str) ? str : null;

		#endregion
	} // class ReadOnlyCatalog
} // namespace Zennorio.Translation2
