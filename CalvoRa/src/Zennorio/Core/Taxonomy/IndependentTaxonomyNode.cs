/*
 * Holds one taxonomy entry as an immutable object that no longer depends on a database: an integer
 * ID, a Latin name, names per culture and named numeric constants. It can be built from raw pairs,
 * which are checked, or from a graph node whose translation and constant arrays line up by index
 * with the database's culture and constant-name lists. ToJSON writes this shape and Parse reads it
 * back through the checking constructor.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace Zennorio.Core.Taxonomy {
	public sealed class IndependentTaxonomyNode {
		public IndependentTaxonomyNode(Int32 id, String latin, IEnumerable<KeyValuePair<CultureInfo, String>> translations, IEnumerable<KeyValuePair<String, Double>> constants) {
			// Any failure here, including a duplicate key rejected by Dictionary.Add, gets the id
			// and Latin name attached to the exception's Data, and the bare throw keeps the
			// original stack trace.
			try {
				if (String.IsNullOrWhiteSpace(latin)) {
					throw new ArgumentException("Invalid latin name!");
				}

				if (translations == null) {
					throw new ArgumentException("Invalid translations!");
				}

				// An empty constants sequence is rejected, but an empty translations sequence is
				// allowed.
				if (constants == null || constants.Count() == 0) {
					throw new ArgumentException("No constants!");
				}

				ID = id;
				Latin = latin;

				Dictionary<CultureInfo, String> t = new Dictionary<CultureInfo, String>();
				foreach (KeyValuePair<CultureInfo, String> pair in translations) {
					t.Add(pair.Key, pair.Value);
				}
				Translations = new ReadOnlyDictionary<CultureInfo, String>(t);

				// Constant names are matched ignoring case, so "Mass" and "mass" count as the same
				// key and the second one throws.
				Dictionary<String, Double> c = new Dictionary<String, Double>(StringComparer.OrdinalIgnoreCase);
				foreach (KeyValuePair<String, Double> pair in constants) {
					c.Add(pair.Key, pair.Value);
				}
				Constants = new ReadOnlyDictionary<String, Double>(c);
			} catch (Exception ex) {
				ex.Data.Add(Keys.ID, id.ToString(CultureInfo.InvariantCulture));
				ex.Data.Add(Keys.Latin, latin);
				throw;
			}
		}

		public IndependentTaxonomyNode(TaxonomyGraphNode graphNode, TaxonomyDatabase db) {
			if (db == null) {
				throw new ArgumentNullException("db");
			}
			if (graphNode == null) {
				throw new ArgumentNullException("graphNode");
			}

			ID = graphNode.ID;
			Latin = graphNode.Latin;

			Dictionary<CultureInfo, String> t = new Dictionary<CultureInfo, String>();
			// Index i of graphNode.Translations belongs to the culture at db.Translations[i]; a
			// null or empty entry is left out, so GetTranslation returns Latin for that culture.
			for (Int32 i = 0; i < db.Translations.Count; i++) {
				if (String.IsNullOrEmpty(graphNode.Translations[i])) {
					continue;
				}
				t.Add(db.Translations[i], graphNode.Translations[i]);
			}
			Translations = new ReadOnlyDictionary<CultureInfo, String>(t);

			Dictionary<String, Double> c = new Dictionary<String, Double>();
			// Each database constant name takes the value at the same position in
			// graphNode.Constants.
			for (Int32 i = 0; i < db.ConstantNames.Count; i++) {
				c.Add(db.ConstantNames[i], graphNode.Constants[i]);
			}
			Constants = new ReadOnlyDictionary<String, Double>(c);
		}

		public Int32 ID { get; }

		public String Latin { get; }

		public ReadOnlyDictionary<CultureInfo, String> Translations { get; }

		public ReadOnlyDictionary<String, Double> Constants { get; }

		public String GetTranslation(CultureInfo culture) {
			if (culture == null) {
				throw new ArgumentNullException("culture");
			}

			// The lookup needs an exact CultureInfo match; if only "de" is stored, asking for
			// "de-AT" returns Latin.
			if (Translations.TryGetValue(culture, out String translation)) {
				return translation;
			}

			return Latin;
		}


		private static class Keys {
			internal const String ID = "id";
			internal const String Latin = "latin";
			internal const String Translations = "translations";
			internal const String Constants = "constants";
			internal const String Language = "language";
			internal const String Translation = "translation";
			internal const String Name = "name";
			internal const String Value = "value";
		}

		/// <summary>
		/// Translations become an array of objects holding the language (the culture's Name) and
		/// the translation, while constants become one object keyed by constant name.
		/// </summary>
		public JObject ToJSON() {
			return new JObject(
				new JProperty(Keys.ID, ID),
				new JProperty(Keys.Latin, Latin),
				new JProperty(Keys.Translations, new JArray(Translations.Select(pair => new JObject(
					new JProperty(Keys.Language, pair.Key.Name),
					new JProperty(Keys.Translation, pair.Value)
				)).ToArray())),
				new JProperty(Keys.Constants, new JObject(Constants.Select(pair =>
					new JProperty(pair.Key, pair.Value)
				).ToArray()))
			);
		}

		public static IndependentTaxonomyNode Parse(JObject obj) {
			if (obj == null) {
				throw new ArgumentNullException("obj");
			}

			// A missing or wrongly typed key makes these casts, or the enumeration after them,
			// throw before the constructor runs.
			KeyValuePair<CultureInfo, String>[] translations = ((JArray) obj[Keys.Translations]).Cast<JObject>().Select(o => new KeyValuePair<CultureInfo, String>(
				new CultureInfo((String) o[Keys.Language]),
				(String) o[Keys.Translation]
			)).ToArray();

			KeyValuePair<String, Double>[] constants = ((JObject) obj[Keys.Constants]).Cast<JProperty>().Select(p =>
				new KeyValuePair<String, Double>(p.Name, (Double) p.Value)
			).ToArray();

			// The constructor then applies its own checks and attaches the id and Latin name to
			// any exception it throws.
			return new IndependentTaxonomyNode((Int32) obj[Keys.ID], (String) obj[Keys.Latin], translations, constants);
		}
	}
}
