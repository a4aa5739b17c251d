using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;

using CsvHelper;
using CsvHelper.Configuration;
using CsvHelper.TypeConversion;


namespace Zennorio.Translation2
{
	public static class CsvTranslations
	{
		/// <summary>
		/// Loads and returns an array of translation catalogs from the specified embedded resource identifier
		/// string; (see: <seealso cref="Assembly.GetEntryAssembly"/>).
		/// </summary>
		/// <exception cref="InvalidCastException"></exception>
		/// <exception cref="FormatException"></exception>
		public static ITranslator[] LoadFromEmbeddedResource(string resourceName, Assembly? assembly = null)
		{
			if (assembly == null)
				assembly = Assembly.GetEntryAssembly();
			// GetEntryAssembly can be null when there is no managed entry point, and
			// GetManifestResourceStream returns null for an unknown name; either way this fails.
			return LoadFrom(assembly!.GetManifestResourceStream(resourceName));
		}

		/// <summary>
		/// Loads and returns an array of translation catalogs from the specified CSV stream.
		/// </summary>
		/// <exception cref="InvalidCastException"></exception>
		/// <exception cref="FormatException"></exception>
		public static ITranslator[] LoadFrom(Stream stream)
		{
			// InvariantCulture fixes the CSV parsing rules so they do not depend on the machine's
			// locale.
			var cfg = new CsvConfiguration(CultureInfo.InvariantCulture)
			{
				DetectColumnCountChanges = true,
				IgnoreBlankLines = false, // enable validation of "should be" 2.5.2.1 in the RFC 4180
				LeaveOpen = false, // will close the file stream on dispose
			};

			// Disposing the reader closes the caller's stream as well.
			using (var csv = new CsvReader(new StreamReader(stream), cfg))
			{
				// unpack header
				if (!csv.Read())
					throw new EndOfStreamException("First row not found!");
				// Two fixed columns plus at least one language column are required.
				if (csv.ColumnCount < 3)
					throw new FormatException("Too few columns!");
				if (!String.Equals(csv.GetField<string>(0), "Catalog", StringComparison.OrdinalIgnoreCase)
					|| !String.Equals(csv.GetField<string>(1), "Key", StringComparison.OrdinalIgnoreCase))
					throw new FormatException("Bad (leading) column headers!");

				// setup language columns
				var languages = new CultureInfo[csv.ColumnCount - 2];
				for (var i = 2; i < csv.ColumnCount; i++)
					languages[i-2] = GetLanguage(csv.GetField<string>(i));
				// Duplicates are compared by culture Name, so "en-US" listed twice is rejected.
				var asSet = new HashSet<CultureInfo>(languages, Translation.LanguageComparer);
				if (asSet.Count != languages.Length)
					throw new FormatException("Languages must be unique!");

				// read strings
				var translation = new Dictionary<string, Dictionary<string, string>>[languages.Length];
				// Row counts from 1 for the header, so messages give the 1-based CSV line of the
				// failing record.
				var row = 1;
				while (csv.Read()) // fill translations dictionary
				{
					row++;
					// A blank line gives a different column count, so blank lines are rejected
					// here instead of skipped.
					if (csv.ColumnCount != languages.Length + 2)
						throw new FormatException($"Invalid number of cells in (CSV) row {row}!");

					var catalog = csv.GetField<string>(0);
					var key = csv.GetField<string>(1);
					for (var i = 0; i < languages.Length; i++)
					{
						// Per-language dictionaries are created lazily; with no data rows they
						// stay null and the Select below throws.
						var catalogs = translation[i];
						if (catalogs == null)
						{
							catalogs = new Dictionary<string, Dictionary<string, string>>(Translation.Comparer);
							translation[i] = catalogs;
						}

						Dictionary<string, string> strings;
						// Each catalog is created for every language, even one where all of its
						// cells are empty.
						if (!catalogs.TryGetValue(catalog, out strings!))
						{
							strings = new Dictionary<string, string>(Translation.Comparer);
							catalogs.Add(catalog, strings);
						}

						var str = csv.GetField<string>(i+2);
						// Empty cells are treated as missing, so Get falls back to English; a
						// repeated catalog/key pair with text throws from Add.
						if (!string.IsNullOrEmpty(str))
							strings.Add(key, str);
					}
				}

				// translations
				var translators = new ITranslator[languages.Length];
				// Catalog and key names are checked by IsValidName only when the ReadOnlyCatalog
				// is built, not while reading rows.
				for (var i = 0; i < languages.Length; i++)
					translators[i] = new ReadOnlyTranslator(
						languages[i],
						translation[i]
							.Select(pair => pair.Value != null && pair.Value.Count > 0 ? // ignore empty catalogs
								new ReadOnlyCatalog(pair.Key, languages[i], pair.Value.ToArray()) : null)
							.Where(catalog => catalog != null) // ignore empty catalogs
							.ToArray()
					);
				return translators;
			}
		}

		/// <summary>
		/// Gets a <see cref="CultureInfo"/> instance representing the specified language identifier string;
		/// (see <seealso cref="CultureInfo.GetCultureInfo(string,string)"/>).
		/// </summary>
		private static CultureInfo GetLanguage(string str)
		{
			try
			{
				// new CultureInfo accepts any name Windows or .NET knows, so the valid header
				// values depend on the platform.
				return new CultureInfo(str);
			}
			catch (Exception e)
			{
				throw new FormatException($"Unknown language identifier: \"{str}\"!", e);
			}
		}
	} // class CsvTranslations
} // namespace Zennorio.Translation2
