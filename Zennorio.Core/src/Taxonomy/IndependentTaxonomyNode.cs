/*
 * Holds a self-contained taxonomy node with an ID, a Latin name, translations keyed by culture,
 * and named numeric constants, all in read-only dictionaries. One constructor validates explicit
 * pairs, and Parse feeds it. The other copies from a graph node, using the database's translation
 * and constant lists to name each position. ToJSON and Parse convert to and from one JSON object,
 * and GetTranslation falls back to the Latin name.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;

namespace Zennorio.Core.Taxonomy
{
    public sealed class IndependentTaxonomyNode
    {
        /// <summary>
        /// Requires a non-blank Latin name, a translations sequence and at least one constant. A
        /// duplicate culture or constant name makes Dictionary.Add throw.
        /// </summary>
        public IndependentTaxonomyNode(int id, string latin, IEnumerable<KeyValuePair<CultureInfo, string>> translations, IEnumerable<KeyValuePair<string, double>> constants)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(latin))
                    throw new ArgumentException("Invalid latin name!");

                if (translations == null)
                    throw new ArgumentException("Invalid translations!");

                // Count() enumerates the constants once here, and the copy loop enumerates them
                // again.
                if (constants == null || constants.Count() == 0)
                    throw new ArgumentException("No constants!");

                ID = id;
                Latin = latin;

                var dictionary = new Dictionary<CultureInfo, string>();

                foreach (var translation in translations)
                    dictionary.Add(translation.Key, translation.Value);

                Translations = new ReadOnlyDictionary<CultureInfo, string>(dictionary);

                // Constant names are compared ignoring case, so "Weight" and "weight" are the same
                // key, and supplying both throws.
                var constantsDictionary = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);

                foreach (var constant in constants)
                    constantsDictionary.Add(constant.Key, constant.Value);

                Constants = new ReadOnlyDictionary<string, double>(constantsDictionary);
            }
            catch (Exception e)
            {
                // Any failure gets the ID and Latin name attached to its Data, and the bare throw
                // rethrows it with its original stack trace.
                e.Data.Add("id", id.ToString(CultureInfo.InvariantCulture));
                e.Data.Add("latin", latin);
                throw;
            }
        }

        public IndependentTaxonomyNode(TaxonomyGraphNode graphNode, TaxonomyDatabase db)
        {
            if (db == null)
                throw new ArgumentNullException("db");

            if (graphNode == null)
                throw new ArgumentNullException("graphNode");

            ID = graphNode.ID;
            Latin = graphNode.Latin;

            Dictionary<CultureInfo, string> dicTranslations = new Dictionary<CultureInfo, string>();

            // No null in dictionary
            for (int i = 0; i < db.Translations.Count; i++)
            {
                if (!string.IsNullOrEmpty(graphNode.Translations[i]))
                    dicTranslations.Add(db.Translations[i], graphNode.Translations[i]);
            }

            Translations = new ReadOnlyDictionary<CultureInfo, string>(dicTranslations);

            Dictionary<string, double> dicConstants = new Dictionary<string, double>();
            // Every constant is copied, and position i is named by db.ConstantNames[i].
            for (int i = 0; i < db.ConstantNames.Count; i++)
                dicConstants.Add(db.ConstantNames[i], graphNode.Constants[i]);

            Constants = new ReadOnlyDictionary<string, double>(dicConstants);
        }

        public int ID { get; }
        public string Latin { get; }
        public ReadOnlyDictionary<CultureInfo, string> Translations { get; }
        public ReadOnlyDictionary<string, double> Constants { get; }

        public string GetTranslation(CultureInfo culture)
        {
            if (culture == null)
                throw new ArgumentNullException("culture");

            string translation;

            // A culture without a stored translation gets the Latin name, so the result is never
            // missing.
            if (Translations.TryGetValue(culture, out translation))
                return translation;
            else
                return Latin;
        }

        #region JSON

        private static class Keys
        {
            internal const string ID = "id";
            internal const string Latin = "latin";
            internal const string Translations = "translations";
            internal const string Constants = "constants";

            internal const string Language = "language";
            internal const string Translation = "translation";

            internal const string Name = "name";
            internal const string Value = "value";
        }

        /// <summary>
        /// Produces a shape like
        /// {"id":7,"latin":"X","translations":[{"language":"de","translation":"Y"}],"constants":{"k":1.5}},
        /// storing each culture by its Name.
        /// </summary>
        public JObject ToJSON() =>
            new JObject(
                new JProperty(Keys.ID, ID),
                new JProperty(Keys.Latin, Latin),
                new JProperty(Keys.Translations, new JArray(Translations.Select(pair =>
                    new JObject(
                        new JProperty(Keys.Language, pair.Key.Name),
                        new JProperty(Keys.Translation, pair.Value))).ToArray())),
                new JProperty(Keys.Constants, new JObject(Constants.Select(pair =>
                    new JProperty(pair.Key, pair.Value)).ToArray()))
            );

        public static IndependentTaxonomyNode Parse(JObject obj)
        {
            if (obj == null)
                throw new ArgumentNullException("obj");

            // Rebuilds each culture from its stored name. Missing keys or values of the wrong type
            // make the casts throw, and the result still passes through the validating
            // constructor, so a blank Latin name or empty constants are rejected.
            var translations = ((JArray)obj[Keys.Translations]).Cast<JObject>().
                Select(o => new KeyValuePair<CultureInfo, string>(new CultureInfo((string)o[Keys.Language]), (string)o[Keys.Translation])).
                ToArray();

            var constants = ((JObject)obj[Keys.Constants]).Cast<JProperty>().
                Select(p => new KeyValuePair<string, double>(p.Name, (double)p.Value)).
                ToArray();

            return new IndependentTaxonomyNode((int)obj[Keys.ID], (string)obj[Keys.Latin], translations, constants);
        }

        #endregion
    }
}
