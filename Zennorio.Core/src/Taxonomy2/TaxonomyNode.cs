using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using Zennorio.Core.Taxonomy;

namespace Zennorio.Taxonomy2
{
	/// <summary>
	/// One taxon (genus or species) of a <see cref="TaxonomyDatabase"/>, with its names and its
	/// constants after missing values were filled from relatives.
	/// </summary>
	public sealed class TaxonomyNode
	{
		/// <summary>
		/// The column of the taxonomy table read by <see cref="ElasticLimit"/>.
		/// </summary>
		private const string ElasticLimitConstantName = "Elastic Limit %";

		private static readonly ReadOnlyCollection<string> NoNames = new ReadOnlyCollection<string>(new string[0]);

		internal TaxonomyNode(TaxonomyGraphNode graphNode, Zennorio.Core.Taxonomy.TaxonomyDatabase db)
		{
			Id = graphNode.ID;
			LatinNames = new ReadOnlyCollection<string>(new[] { graphNode.Latin });

			// Every culture of the table gets an entry; an empty list means no common name.
			var translations = new Dictionary<CultureInfo, ReadOnlyCollection<string>>();
			for(int i = 0; i < db.Translations.Count; i++)
			{
				string name = graphNode.Translations[i];
				translations.Add(db.Translations[i], string.IsNullOrEmpty(name) ? NoNames : new ReadOnlyCollection<string>(new[] { name }));
			}
			Translations = new ReadOnlyDictionary<CultureInfo, ReadOnlyCollection<string>>(translations);

			var constants = new Dictionary<string, double>(StringComparer.Ordinal);
			for(int i = 0; i < db.ConstantNames.Count; i++)
				constants.Add(db.ConstantNames[i], graphNode.Constants[i]);
			Constants = new ReadOnlyDictionary<string, double>(constants);
		}

		public int Id { get; }

		internal ReadOnlyCollection<string> LatinNames { get; }

		public string FirstLatin => LatinNames[0];

		/// <summary>
		/// Common names per culture of the table, first name first.
		/// </summary>
		public ReadOnlyDictionary<CultureInfo, ReadOnlyCollection<string>> Translations { get; }

		public ReadOnlyDictionary<string, double> Constants { get; }

		/// <summary>
		/// Elastic limit (strain at the limit of proportionality) in percent, e.g. 0.2 for 0.002.
		/// </summary>
		public double ElasticLimit => Constants[ElasticLimitConstantName];

		/// <summary>
		/// The first common name in the given language, or the Latin name if there is none.
		/// </summary>
		public string GetDisplayName(CultureInfo culture)
		{
			var names = GetNames(culture);
			return names.Count > 0 ? names[0] : FirstLatin;
		}

		/// <summary>
		/// Common names for the culture of the same name, else for the first culture of the same
		/// language (de-AT finds de-DE); empty if there is none.
		/// </summary>
		internal ReadOnlyCollection<string> GetNames(CultureInfo culture)
		{
			if(culture == null)
				return NoNames;

			ReadOnlyCollection<string> sameLanguage = null;
			foreach(var pair in Translations)
			{
				if(string.Equals(pair.Key.Name, culture.Name, StringComparison.OrdinalIgnoreCase))
					return pair.Value;
				if(sameLanguage == null && string.Equals(pair.Key.TwoLetterISOLanguageName, culture.TwoLetterISOLanguageName, StringComparison.OrdinalIgnoreCase))
					sameLanguage = pair.Value;
			}
			return sameLanguage ?? NoNames;
		}
	}
}
