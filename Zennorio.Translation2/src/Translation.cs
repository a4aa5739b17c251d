using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Runtime.CompilerServices;


namespace Zennorio.Translation2
{
	public static partial class Translation
	{
		#region Members

		/// <summary>
		/// The comparer instance used to compare strings for "equality", (internally) used for key lookups.
		/// </summary>
		/// <remarks>
		/// See <seealso cref="StringComparer.Ordinal"/>.
		/// </remarks>
		public static readonly StringComparer Comparer = StringComparer.Ordinal;

		/// <summary>
		/// The "default"/fallback <see cref="CultureInfo"/>.
		/// </summary>
		/// <remarks>
		/// See: <seealso cref="CultureInfo.GetCultureInfo(string, string)"/>,
		/// <seealso cref="CultureInfo.InvariantCulture"/>.
		/// </remarks>
		public static readonly CultureInfo EnglishLanguage = new CultureInfo("en-US");

		/// <summary>
		/// The comparer instance used to compare languages for "equality", (internally) used for language lookups.
		/// </summary>
		public static readonly IEqualityComparer<CultureInfo> LanguageComparer
			= Zennorio.Translation2.LanguageComparer.Default;


		#endregion

		#region Static methods

		/// <summary>
		/// Determines if the specified <seealso cref="char"/> is a valid as the first character of an
		/// <seealso cref="ITranslator"/> name/identifier.
		/// </summary>
		/// <param name="ch">The <seealso cref="char"/> to test</param>
		private static bool IsValidFirstCharacter(Char ch)
		{
			// Only ASCII letters and underscore are accepted; Char.IsLetter is avoided so
			// non-ASCII letters stay invalid names.
			return
				'a' <= ch && ch <= 'z' ||
				'A' <= ch && ch <= 'Z' ||
				ch == '_';
		}

		/// <summary>
		/// Determines if the specified <seealso cref="char"/> is a valid as a non-first character of an
		/// <seealso cref="ITranslator"/> name/identifier.
		/// </summary>
		/// <param name="ch">The <seealso cref="char"/> to test</param>
		private static bool IsValidMiddleCharacter(Char ch)
		{
			// Digits are allowed after the first character only, so "a1" is valid but "1a" is not.
			return IsValidFirstCharacter(ch) || '0' <= ch && ch <= '9';
		}

		/// <summary>
		/// Determines if the specified <see cref="string"/> is a valid name for a <see cref="ICatalog"/> or
		/// translation key.
		/// </summary>
		/// <param name="key">The <see cref="string"/> to test</param>
		public static bool IsValidName(string key)
		{
			// Null and empty both fail here, which also keeps key[0] below from throwing.
			if (String.IsNullOrEmpty(key))
				return false;

			// Lengths 1 to 254 pass; a 255-character name fails even if every character is valid.
			if (key.Length > 254) // somewhat arbitrarily chosen limit
				return false;

			// check first character
			if (!IsValidFirstCharacter(key[0]))
				return false;

			// check middle and last character(s)
			for (var i = 1; i < key.Length; i++)
			if (!IsValidMiddleCharacter(key[i]))
				return false;

			// Reached only when the first character is a letter or underscore and every later one
			// also allows digits.
			return true;
		}

		/// <summary>
		/// Gets the translation for the specified catalog and key in the specified language.
		/// </summary>
		public static string Get(string catalog, string key, CultureInfo? language = null, bool fallback = true)
		{
			// Delegates to Current, so it throws InvalidOperationException until SetTranslations
			// has run.
			return Current.Get(catalog, key, language, fallback);
		}

		#endregion
	} // public static class Translation
} // namespace Zennorio.Translation2
