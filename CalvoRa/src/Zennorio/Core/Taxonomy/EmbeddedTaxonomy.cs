/*
 * Builds a TaxonomyDatabase from a CSV resource embedded in this assembly. It rejects a database
 * that has errors or is already full, then fills and sorts the sparse data before returning it.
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
            const string GzippedResource = "Zennorio.Core.sparse_taxonomy.csv";

            var type = typeof(EmbeddedTaxonomy);
            var ti = type.GetTypeInfo();
            var assembly = ti.Assembly;
            var gzippedStream = assembly.GetManifestResourceStream(GzippedResource);
            var reader = new StreamReader(gzippedStream);

            // A database with errors is rejected first; only then is one that is not sparse
            // rejected.
            var db = TaxonomyDatabase.LoadFrom(csvFactory, reader);

            if (db.HasError)
            {
                throw new FormatException("The embedded taxonomy database has errors!");
            }
            else if (db.IsFull)
            {
                throw new FormatException("The embedded taxonomy database was expected to be sparse!");
            }

            // Filling runs before sorting, so the entries added by the fill are sorted too.
            db.FillDataBase();
            db.Sort();

            return db;
        }
    }
}
