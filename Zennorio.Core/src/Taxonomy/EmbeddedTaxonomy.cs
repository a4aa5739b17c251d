/*
 * Loads the taxonomy database shipped as an embedded CSV resource and rejects it if it reports
 * errors or is already full.
 */
using System;
using System.IO;
using System.Reflection;

namespace Zennorio.Core.Taxonomy
{
    public static class EmbeddedTaxonomy
    {
        public static TaxonomyDatabase Load(ICsvFactory csvFactory)
        {
            // Make sure to tag as embedded resource

            var stream = typeof(EmbeddedTaxonomy).GetTypeInfo().Assembly.GetManifestResourceStream("Zennorio.Core.sparse_taxonomy.csv");

            TaxonomyDatabase db = TaxonomyDatabase.LoadFrom(csvFactory, new StreamReader(stream));

            if (db.HasError)
                throw new FormatException("The embedded taxonomy database has errors!");

            if (db.IsFull)
                throw new FormatException("The embedded taxonomy database was expected to be sparse!");

            // Filling and sorting run only after both checks pass, so they always start from an
            // error-free sparse database.
            db.FillDataBase();
            db.Sort();

            return db;
        }
    }
}
