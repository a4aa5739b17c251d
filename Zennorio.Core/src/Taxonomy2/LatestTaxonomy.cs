using Zennorio.Core;
using Zennorio.Core.Taxonomy;

namespace Zennorio.Taxonomy2
{
	/// <summary>
	/// Holds the taxonomy database the program works with, loaded from the table embedded in
	/// Zennorio.Core.
	/// </summary>
	public static class LatestTaxonomy
	{
		private static readonly object loadLock = new object();
		private static volatile TaxonomyDatabase current;

		/// <summary>
		/// Loads the embedded table and makes it the current database. Throws if the table has
		/// errors; the previous database then stays current.
		/// </summary>
		public static void LoadEmbedded()
		{
			lock(loadLock)
				current = LoadEmbeddedCore();
		}

		/// <summary>
		/// Returns the current database. While <see cref="LoadEmbedded"/> runs on another thread this
		/// waits for it; if nothing was loaded yet, the embedded table is loaded here.
		/// </summary>
		public static TaxonomyDatabase GetOrWaitForDB()
		{
			var db = current;
			if(db != null)
				return db;

			lock(loadLock)
			{
				if(current == null)
					current = LoadEmbeddedCore();
				return current;
			}
		}

		private static TaxonomyDatabase LoadEmbeddedCore()
		{
			return new TaxonomyDatabase(EmbeddedTaxonomy.Load(CsvHelperFactory.Default));
		}
	}
}
