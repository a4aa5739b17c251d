using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;


namespace Zennorio.Translation2
{
	public static partial class Translation
	{
		/// <summary>
		/// Provides access to the current language translation and convenience properties/methods.
		/// </summary>
		public static class Current
		{
			#region Events

			/// <summary>
			/// Subscribe to this event to be notified when the value of <see cref="SupportedLanguages"/> has changed.
			/// </summary>
			public static event EventHandler? SupportedLanguagesChanged;

			/// <summary>
			/// Subscribe to this event to be notified when the value of <see cref="Language"/> has changed.
			/// </summary>
			public static event EventHandler? LanguageChanged;

			#endregion

			#region Static fields

			/// <summary>
			/// Synchronization object that should be used when modifying translators-related members.
			/// </summary>
			private static readonly object translatorsLock = new object();

			/// <summary>
			/// Synchronization object that should be used when modifying weak-ref events-related members.
			/// </summary>
			private static readonly object weakEventsLock = new object();

			/// <summary>
			/// Our weak event handlers.
			/// </summary>
			private static readonly WeakRefCollection<ITranslationChangeHandler> weakHandlers =
				new WeakRefCollection<ITranslationChangeHandler>();

			/// <summary>
			/// All known language translators.
			/// </summary>
			private static
				Dictionary<CultureInfo, ITranslator> translators = null!; // init via SetTranslations()

			/// <summary>
			/// Translator for the current language in <see cref="translators"/>.
			/// </summary>
			private static
				ITranslator currentTranslator = null!; // init via SetTranslations()

			/// <summary>
			/// Translator for <see cref="Translation.EnglishLanguage"/>.
			/// </summary>
			private static
				ITranslator englishTranslator = null!; // init via SetTranslations()

			#endregion

			#region Static properties

			/// <summary>
			/// Gets an untranslated array of languages supported by the translations in <see cref="translators"/>.
			/// </summary>
			public static CultureInfo[] SupportedLanguages
			{
				get
				{
					lock (translatorsLock)
					{
						// currentTranslator is only assigned by SetTranslations, so null here
						// means nothing was loaded.
						if (currentTranslator == null)
							throw new InvalidOperationException("No translations have been specified yet! (see: SetTranslations)");

						// A copy is returned so callers cannot change the dictionary's key set.
						return translators.Keys.ToArray();
					}
				}
			}

			/// <summary>
			/// Gets or sets the current language.
			/// </summary>
			/// <exception cref="ArgumentNullException">
			/// If <paramref name="value"/> is <see langword="null"/>.
			/// </exception>
			/// <exception cref="ArgumentException">
			/// If there are no translations in the specified language.
			/// </exception>
			public static CultureInfo Language
			{
				get 
				{
					lock (translatorsLock)
					{
						if (currentTranslator == null)
							throw new InvalidOperationException("No translations have been specified yet! (see: SetTranslations)");

						return currentTranslator.Language;
					}
				}
				set 
				{
					// LanguageComparer returns true when both are null, so this catches a null
					// value without calling value.Name.
					if (LanguageComparer.Equals(value, null))
						throw new ArgumentNullException(nameof(value));

					lock (translatorsLock)
					{
						// This dereferences currentTranslator without a null check, so setting the
						// language before SetTranslations throws NullReferenceException rather
						// than InvalidOperationException.
						if (LanguageComparer.Equals(currentTranslator.Language, value))
							return; // no change

						ITranslator? newTranslator;
						// Lookup uses LanguageComparer, so any CultureInfo with the same Name
						// matches, not just the loaded instance.
						if (!translators.TryGetValue(value, out newTranslator))
							throw new ArgumentException($"No translations exist for the specified language! ({value.Name})");

						// Handlers see the old language in BeforeLanguageChange and the new one in
						// AfterLanguageChange; both run inside translatorsLock, so a handler on
						// another thread that needs the lock would block.
						BeforeLanguageChange();
						currentTranslator = newTranslator;
						AfterLanguageChange();
					}
				}
			}

			/// <summary>
			/// Gets an appropriate <see cref="CultureInfo"/> for formatting numbers in a local-compatible way.
			/// </summary>
			/// <remarks>
			/// See: <seealso cref="CultureInfo.CurrentCulture"/>.
			/// </remarks>
			public static CultureInfo NumberCulture => CultureInfo.CurrentCulture;

			#endregion

			#region Static indexers

			/// <summary>
			/// Gets an alphabetically sorted (non-duplicate) array of all <see cref="ICatalog"/> names accross all
			/// catalogs of translations in <see cref="translators"/>.
			/// </summary>
			public static string[] CatalogNames
			{
				get
				{
					lock (translatorsLock)
					{
						// The HashSet merges catalogs of the same name that appear in several
						// languages into one entry.
						var names = new HashSet<String>(Comparer);
						foreach (var translator in translators.Values)
						foreach (var catalog in translator.Catalogs)
							names.Add(catalog.Name);
						var sorted = names.ToArray();
						// Sorting uses ordinal order, so uppercase sorts before lowercase: "Zeta"
						// comes before "alpha".
						Array.Sort(sorted, Comparer);
						return sorted;
					}
				}
			}

			#endregion

			#region Static methods

			/// <summary>
			/// Gets an alphabetically sorted (non-duplicate) array of all keys of the catalogs named
			/// <paramref name="catalogName"/> accross all translations in <see cref="translators"/>.
			/// </summary>
			public static string[] GetKeys(string catalogName)
			{
				lock (translatorsLock)
				{
					var names = new HashSet<String>(Comparer);
					// Keys are gathered from every language, so a key present only in one
					// translation still appears.
					foreach (var translator in translators.Values)
					foreach (var catalog in translator.Catalogs)
					if (Comparer.Equals(catalog.Name, catalogName))
					foreach (var key in catalog.Keys)
						names.Add(key);
					var sorted = names.ToArray();
					Array.Sort(sorted, Comparer);
					return sorted;
				}
			}

			/// <summary>
			/// Gets the translation for the specified <paramref name="key"/> in the specified
			/// <paramref name="catalog"/>, in the specified <paramref name="language"/>; if <paramref name="fallback"/>
			/// is specified, and no translation is available in the requested (or current) language, then the
			/// translation in <see cref="Translation.EnglishLanguage"/> will be returned as fallback.
			/// </summary>
			/// <exception cref="InvalidOperationException">
			/// If no translations have been loaded (see: <see cref="SetTranslations"/>).
			/// </exception>
			public static string? Get(
				string catalog, string key, CultureInfo? language = null, bool fallback = true
			)
			{
				lock (translatorsLock)
				{
					if (currentTranslator == null)
						throw new InvalidOperationException(
							"No translations have been specified yet! (see: SetTranslations)"
						);

					var translator = currentTranslator;
					// When language is given, the out parameter overwrites translator; on failure
					// the exception is thrown before that value is used.
					if (language != null && !translators.TryGetValue(language, out translator)) // optional lookup
						throw new ArgumentException($"Unknown language: {language.Name}!");

					// A missing catalog and a missing key both yield null from the translator
					// indexer.
					var translation = translator[catalog, key];
					if (translation != null)
						return translation;
					// English fallback also returns null if English lacks the key; when the
					// requested language is English, the same lookup simply runs twice.
					if (fallback)
						return englishTranslator[catalog, key];
					return null;
				}
			}

			/// <summary>
			/// Registers the specified <paramref name="translations"/> as the <see cref="ITranslator"/> catalog used
			/// internally.
			/// </summary>
			/// <param name="translations">
			/// An array of <see cref="ITranslator"/> instances, at least one of which must have <see cref="ITranslator.Language"/>
			/// equal to <see cref="EnglishLanguage"/>.
			/// </param>
			/// <exception cref="ArgumentNullException">
			/// When <paramref name="translations"/> is <see langword="null"/>.
			/// </exception>
			/// <exception cref="ArgumentException">
			/// When <paramref name="translations"/> is empty, or if none of the <paramref name="translations"/> is in
			/// english.
			/// </exception>
			/// <exception cref="ArgumentNullException">
			/// When even one of <paramref name="translations"/> is <see langword="null"/>.
			/// </exception>
			public static void SetTranslations(ITranslator[]? translations)
			{
				if (translations == null)
					throw new ArgumentNullException(nameof(translations));

				if (translations.Length == 0)
					throw new ArgumentException("At least one language must be specified!");

				// If several translators are English, the last one wins because the loop keeps
				// overwriting the index.
				int englishIndex = -1;
				for (var i = 0; i < translations.Length; i++)
				{
					// All validation runs before the lock, so bad input leaves the previous state
					// untouched.
					if (translations[i] == null)
						throw new ArgumentNullException("Translators may not be null!");
					if (LanguageComparer.Equals(translations[i].Language, EnglishLanguage))
						englishIndex = i;
				}
					
				if (englishIndex == -1)
					throw new ArgumentException("No english translations found!");

				lock (translatorsLock)
				{
					// Before handlers run while the old translators are still current.
					BeforeLanguageChange();
					translators = new Dictionary<CultureInfo, ITranslator>(LanguageComparer);
					// The first array element becomes the current language, not necessarily
					// English.
					currentTranslator = translations[0];
					for (var i = 0; i < translations.Length; i++)
					{
						// Dictionary.Add throws on a duplicate language, but by then the new
						// dictionary and currentTranslator are already assigned, and
						// AfterLanguageChange never runs.
						translators.Add(translations[i].Language, translations[i]);
						if (i == englishIndex)
							englishTranslator = translations[i];
					}
					AfterLanguageChange();
				}
			}

			#endregion

			#region Events

			/// <summary>
			/// Invoked when either <see cref="SupportedLanguages"/> or <see cref="Language"/> are about to change.
			/// </summary>
			private static void BeforeLanguageChange()
			{
				lock (weakEventsLock)
					weakHandlers.ForEach(handler => handler.BeforeLanguageChange());
			}

			/// <summary>
			/// Invoked after either <see cref="SupportedLanguages"/> or <see cref="Language"/> have changed.
			/// </summary>
			private static void AfterLanguageChange()
			{
				// These events fire on every change, including a language switch where the
				// supported set stays the same.
				SupportedLanguagesChanged?.Invoke(null, EventArgs.Empty);
				LanguageChanged?.Invoke(null, EventArgs.Empty);

				// Weak handlers run after the ordinary events; ForEach also drops handlers that
				// were collected.
				lock (weakEventsLock)
					weakHandlers.ForEach(handler => handler.AfterLanguageChange());
			}

			/// <summary>
			/// Subscribes the specified <see cref="ITranslationChangeHandler"/> until it's normally garbage collected
			/// or explicitly <see cref="Unsubscribe"/>d.
			/// </summary>
			public static void Subscribe(ITranslationChangeHandler handler)
			{
				lock (weakEventsLock)
					weakHandlers.Add(handler);
			}

			/// <summary>
			/// Unsubscribes the specified <see cref="ITranslationChangeHandler"/> if it were subscribed; returns
			/// <see langword="true"/> for success, otherwise <see langword="false"/> if it wasn't subscribed.
			/// </summary>
			public static bool Unsubscribe(ITranslationChangeHandler handler)
			{
				lock (weakEventsLock)
					return weakHandlers.RemoveFirst(handler);
			}

			#endregion
		} // public static class Current
	} // partial class Translation
} // namespace Zennorio.Translation2
