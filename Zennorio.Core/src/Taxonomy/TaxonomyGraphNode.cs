/*
 * Node of a taxonomy tree with an ID, a Latin name, per-culture translations and numeric
 * constants. Children are kept in an internal list exposed read-only. Path, depth and subtree size
 * are computed on each access by walking parent or child links.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Text;

namespace Zennorio.Core.Taxonomy
{
	public sealed class TaxonomyGraphNode
	{
		/// <summary>
		/// Filled from inside the assembly after construction. Children wraps this same list, so
		/// additions show through it.
		/// </summary>
		internal readonly List<TaxonomyGraphNode> children;
		internal readonly string[] translations;
		internal readonly double[] constants;

		internal TaxonomyGraphNode(int id, TaxonomyGraphNode parent, string latin, string[] translations, double[] constants)
		{
			ID = id;
			Parent = parent;
			children = new List<TaxonomyGraphNode>();
			Latin = latin;
			this.translations = translations;
			this.constants = constants;
			Children = new ReadOnlyCollection<TaxonomyGraphNode>(children);
			Translations = new ReadOnlyCollection<string>(this.translations);
			Constants = new ReadOnlyCollection<double>(this.constants);
		}

		public int ID { get; }

		public TaxonomyGraphNode Parent { get; }

		public ReadOnlyCollection<TaxonomyGraphNode> Children { get; }

		public string Latin { get; }

		public ReadOnlyCollection<string> Translations { get; }

		public ReadOnlyCollection<double> Constants { get; }

		/// <summary>
		/// Walks up to the root, prepending each name. Node "C" under "B" under root "A" yields
		/// "A/B/C".
		/// </summary>
		public string LatinPath
		{
			get
			{
				var sb = new StringBuilder();
				for (var node = this; node != null; node = node.Parent)
				{
					if (sb.Length > 0)
						sb.Insert(0, '/');
					sb.Insert(0, node.Latin);
				}

				return sb.ToString();
			}
		}

		/// <summary>
		/// Counts this node plus all descendants recursively, so a leaf gives 1.
		/// </summary>
		public int NumSubtreeNodes
		{
			get
			{
				var n = 1;

				for (var i = 0; i < Children.Count; i++)
					n += Children[i].NumSubtreeNodes;

				return n;
			}
		}

		public int Depth => Parent == null ? 0 : Parent.Depth + 1;

		/// <summary>
		/// A null translation falls back to the Latin name.
		/// </summary>
		public string GetTranslation(int cultureIndex)
		{
			if (cultureIndex < 0 || cultureIndex >= Translations.Count)
				throw new ArgumentOutOfRangeException(nameof(cultureIndex));

			return Translations[cultureIndex] ?? Latin;
		}
	}
}
