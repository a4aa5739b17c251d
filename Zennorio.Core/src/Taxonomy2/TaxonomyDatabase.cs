using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;

namespace Zennorio.Taxonomy2
{
	/// <summary>
	/// Searchable view of a loaded <see cref="Zennorio.Core.Taxonomy.TaxonomyDatabase"/>.
	/// </summary>
	public sealed class TaxonomyDatabase
	{
		// Depth-first, in the order of the sorted tree.
		private readonly TaxonomyNode[] nodes;
		private readonly Dictionary<int, TaxonomyNode> nodesById;

		internal TaxonomyDatabase(Zennorio.Core.Taxonomy.TaxonomyDatabase db)
		{
			if(db == null)
				throw new ArgumentNullException(nameof(db));

			var list = new List<TaxonomyNode>();
			db.ForEachNode((graphNode, depth) => list.Add(new TaxonomyNode(graphNode, db)));
			nodes = list.ToArray();

			nodesById = new Dictionary<int, TaxonomyNode>();
			foreach(TaxonomyNode node in nodes)
			{
				// Like FindByID, the first node in depth-first order wins.
				if(!nodesById.ContainsKey(node.Id))
					nodesById.Add(node.Id, node);
			}
		}

		/// <summary>
		/// Returns null for an unknown id.
		/// </summary>
		public TaxonomyNode FindNode(int id)
		{
			TaxonomyNode node;
			return nodesById.TryGetValue(id, out node) ? node : null;
		}

		/// <summary>
		/// Finds every node whose Latin name, or common name in the given language, contains the
		/// text. A blank text finds nothing.
		/// </summary>
		public IEnumerable<SearchResult> FindNodesMatching(string text, CultureInfo culture, CompareOptions options)
		{
			var results = new List<SearchResult>();
			if(string.IsNullOrWhiteSpace(text))
				return results;

			text = text.Trim();
			CompareInfo compareInfo = (culture ?? CultureInfo.InvariantCulture).CompareInfo;
			foreach(TaxonomyNode node in nodes)
			{
				int latinIndex = IndexOfMatch(node.LatinNames, text, compareInfo, options);
				int commonIndex = IndexOfMatch(node.GetNames(culture), text, compareInfo, options);
				if(latinIndex >= 0 || commonIndex >= 0)
					results.Add(new SearchResult(node, culture, latinIndex, commonIndex));
			}
			return results;
		}

		private static int IndexOfMatch(ReadOnlyCollection<string> names, string text, CompareInfo compareInfo, CompareOptions options)
		{
			for(int i = 0; i < names.Count; i++)
			{
				if(compareInfo.IndexOf(names[i], text, options) >= 0)
					return i;
			}
			return -1;
		}

		public sealed class SearchResult
		{
			private readonly CultureInfo searchCulture;
			private readonly int latinIndex;
			private readonly int commonIndex;

			internal SearchResult(TaxonomyNode node, CultureInfo searchCulture, int latinIndex, int commonIndex)
			{
				Node = node;
				this.searchCulture = searchCulture;
				this.latinIndex = latinIndex;
				this.commonIndex = commonIndex;
			}

			public TaxonomyNode Node { get; }

			/// <summary>
			/// A name of the node: Latin for a null culture, else the common name in that language.
			/// With <paramref name="preferMatchedName"/> the name the search matched is returned if
			/// it is in that language; otherwise, with <paramref name="fallbackToFirstName"/>, the
			/// first name. Null if neither applies.
			/// </summary>
			public string GetDisplayString(CultureInfo culture, bool preferMatchedName, bool fallbackToFirstName)
			{
				ReadOnlyCollection<string> names;
				int matchedIndex;
				if(culture == null)
				{
					names = Node.LatinNames;
					matchedIndex = latinIndex;
				}
				else
				{
					names = Node.GetNames(culture);
					matchedIndex = ReferenceEquals(names, Node.GetNames(searchCulture)) ? commonIndex : -1;
				}

				if(preferMatchedName && matchedIndex >= 0)
					return names[matchedIndex];
				if(fallbackToFirstName && names.Count > 0)
					return names[0];
				return null;
			}
		}
	}
}
