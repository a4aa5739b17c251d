using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;

namespace Zennorio.Core.Taxonomy {
	/// <summary>
	/// Stores a list of the most recently used taxonomy nodes.
	/// </summary>
	public sealed class TaxonomyRecentList : ReadOnlyCollection<IndependentTaxonomyNode> {
		private const int MaxNodeCount = 10; //Number of most recently used taxonomy nodes to store.

		/// <summary />
		public static TaxonomyRecentList CreateEmpty() {
			return new TaxonomyRecentList(new List<IndependentTaxonomyNode>(MaxNodeCount));
		}
		private TaxonomyRecentList(List<IndependentTaxonomyNode> list) : base(list) { }

		/// <summary>
		/// Entries are matched by ID only, so two nodes with the same ID count as one entry.
		/// </summary>
		private int IndexOf(int id) {
			int index = -1;
			for (int I = 0; I < this.Items.Count; I++) {
				if (this.Items[I].ID == id) {
					index = I;
					break;
				}
			}

			return index;
		}
		private IndependentTaxonomyNode MoveToFront(int index) {
			IndependentTaxonomyNode node = this.Items[index];

			this.Items.RemoveAt(index);
			this.Items.Insert(0, node);

			return node;
		}
		private IndependentTaxonomyNode AddNewNode(IndependentTaxonomyNode node) {
			// Dropping the last item before inserting keeps the count at MaxNodeCount; with a full
			// list of 10, the 10th entry is evicted.
			if (this.Items.Count == MaxNodeCount) this.Items.RemoveAt(this.Items.Count - 1);
			this.Items.Insert(0, node);

			return node;
		}

		/// <summary>
		/// Either moves the specified graph node to the front of the list as an <see cref="IndependentTaxonomyNode"/>, if it is already in the list. Otherwise, adds it to the front of the list.
		/// </summary>
		/// <param name="graphNode"></param>
		/// <param name="db"></param>
		/// <returns>the independent node</returns>
		public IndependentTaxonomyNode Add(TaxonomyGraphNode graphNode, TaxonomyDatabase db) {
			if (graphNode == null) throw new ArgumentNullException("graphNode");
			if (db == null) throw new ArgumentNullException("db");

			// An existing entry is moved, not replaced, so the stored independent node is returned
			// rather than a fresh copy built from graphNode and db.
			int index = this.IndexOf(graphNode.ID);
			if (index != -1) {
				return this.MoveToFront(index);

			} else {
				IndependentTaxonomyNode node = new IndependentTaxonomyNode(graphNode, db);
				return this.AddNewNode(node);
			}
		}
		/// <summary>
		/// Either moves the specified independent node to the front of the list, if it is already in the list. Otherwise, adds it to the front of the list.
		/// </summary>
		public IndependentTaxonomyNode Add(IndependentTaxonomyNode independentNode) {
			if (independentNode == null) throw new ArgumentNullException("independentNode");

			int index = this.IndexOf(independentNode.ID);
			if (index != -1) {
				return this.MoveToFront(index);

			} else {
				// The passed instance itself is stored, so the caller and the list share it.
				return this.AddNewNode(independentNode);
			}
		}
		/// <summary>
		/// Converts this list object to an <see cref="Newtonsoft.Json.Linq.JArray"/> instance.
		/// </summary>
		public JArray ToJSON() {
			return new JArray(this.Select(node => node.ToJSON()).ToArray());
		}
		/// <summary>
		/// Parses an <see cref="Newtonsoft.Json.Linq.JArray"/> instance and creates a <see cref="TaxonomyRecentList"/> instance.
		/// </summary>
		/// <param name="arr">the array</param>
		/// <returns>a new instance</returns>
		public static TaxonomyRecentList Parse(JArray arr) {
			if (arr == null) throw new ArgumentNullException("arr");
			TaxonomyRecentList instance = CreateEmpty();

			// Items are added in array order with no limit or duplicate check, so a stored array
			// longer than MaxNodeCount is kept whole until later adds evict from the end.
			for (int I = 0; I < arr.Count; I++) {
				JObject jsonNode = arr[I] as JObject;
				if (jsonNode == null) {
					string message = string.Format("Unexpected token at array index {0}! (expected: {1}; actual: {2})", I, JTokenType.Object, arr[I]?.Type ?? JTokenType.Null);
					throw new FormatException(message);
				}
				IndependentTaxonomyNode node = IndependentTaxonomyNode.Parse(jsonNode);

				instance.Items.Add(node);
			}

			return instance;
		}
	}
}
