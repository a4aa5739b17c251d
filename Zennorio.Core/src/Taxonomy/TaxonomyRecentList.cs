/*
 * Most-recent-first list of at most ten taxonomy nodes, read-only to callers but reordered
 * internally. Adding an ID that is already present moves the existing entry to the front and
 * returns it. A new ID is inserted at the front, and the oldest entry is dropped when the list is
 * full. ToJSON and Parse convert the list to and from a JSON array of node objects.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace Zennorio.Core.Taxonomy
{
	public sealed class TaxonomyRecentList : ReadOnlyCollection<IndependentTaxonomyNode>
	{
		private const int MaxNodeCount = 10;

		public static TaxonomyRecentList CreateEmpty()
		{
			return new TaxonomyRecentList(new List<IndependentTaxonomyNode>(MaxNodeCount));
		}

		private TaxonomyRecentList(List<IndependentTaxonomyNode> list)
			: base(list)
		{ }

		private int IndexOf(int id)
		{
			var index = -1;

			// Linear scan returning the first matching index, or -1 when the ID is absent.
			for (var i = 0; i < Items.Count; i++)
			{
				if (Items[i].ID == id)
				{
					index = i;
					break;
				}
			}

			return index;
		}

		private IndependentTaxonomyNode MoveToFront(int index)
		{
			var node = Items[index];
			Items.RemoveAt(index);
			Items.Insert(0, node);
			return node;
		}

		private IndependentTaxonomyNode AddNewNode(IndependentTaxonomyNode node)
		{
			// With ten items, the oldest one at index 9 is removed before the new node goes to
			// index 0, so the count stays at ten.
			if (Items.Count == MaxNodeCount)
				Items.RemoveAt(MaxNodeCount - 1);

			Items.Insert(0, node);
			return node;
		}

		public IndependentTaxonomyNode Add(TaxonomyGraphNode graphNode, TaxonomyDatabase db)
		{
			if (graphNode == null)
				throw new ArgumentNullException(nameof(graphNode));
			if (db == null)
				throw new ArgumentNullException(nameof(db));

			// The IndependentTaxonomyNode is built only for a new ID, so an existing entry keeps
			// its earlier data.
			var old = IndexOf(graphNode.ID);
			if (old != -1)
				return MoveToFront(old);

			var independentNode = new IndependentTaxonomyNode(graphNode, db);
			return AddNewNode(independentNode);
		}

		public IndependentTaxonomyNode Add(IndependentTaxonomyNode independentNode)
		{
			if (independentNode == null)
				throw new ArgumentNullException(nameof(independentNode));

			var old = IndexOf(independentNode.ID);
			if (old != -1)
				return MoveToFront(old);

			return AddNewNode(independentNode);
		}

		public JArray ToJSON()
		{
			var array = this.Select(node => node.ToJSON()).ToArray();
			return new JArray(array);
		}

		public static TaxonomyRecentList Parse(JArray arr)
		{
			if (arr == null)
				throw new ArgumentNullException(nameof(arr));

			var result = CreateEmpty();

			// Elements are appended in array order without the move-to-front or limit rules, so
			// duplicates or more than ten entries are kept as given. Any non-object element throws
			// FormatException.
			for (var i = 0; i < arr.Count; i++)
			{
				if (arr[i] is JObject)
					result.Items.Add(IndependentTaxonomyNode.Parse((JObject)arr[i]));
				else
					throw new FormatException($"Unexpected token at array index {i}! (expected: {JTokenType.Object}; actual: {arr[i]?.Type ?? JTokenType.Null})");
			}

			return result;
		}
	}
}
