/*
 * A node of a taxonomy tree that links to its parent and children and holds a Latin name,
 * per-culture translations and numeric constants. Path, depth and subtree size are computed again
 * on each access by walking up parents or down children.
 */
using System;
using System.Collections.ObjectModel;
using System.Collections.Generic;
using System.Text;

namespace Zennorio.Core.Taxonomy {
	/// <summary>
	/// Represents a taxonomy node (i.e. an entry in the taxonomy file).
	/// </summary>
	public sealed partial class TaxonomyGraphNode {
		internal TaxonomyGraphNode(int id, TaxonomyGraphNode parent, string latin, string[] translations, double[] constants) {
			this.ID = id;
			this.Parent = parent;
			this.children = new List<TaxonomyGraphNode>();
			this.Latin = latin;
			this.translations = translations;
			this.constants = constants;

			// The read-only views wrap the same list and arrays without copying, so any later
			// change to them shows through these properties.
			this.Children = new ReadOnlyCollection<TaxonomyGraphNode>(this.children);
			this.Translations = new ReadOnlyCollection<string>(this.translations);
			this.Constants = new ReadOnlyCollection<double>(this.constants);
		}

		public int ID { get; }
		public TaxonomyGraphNode Parent { get; }
		public ReadOnlyCollection<TaxonomyGraphNode> Children { get; }
		public string Latin { get; }
		public ReadOnlyCollection<string> Translations { get; }
		public ReadOnlyCollection<double> Constants { get; }
		/// <summary>
		/// Walks up to the root, inserting each name at the front with a slash between, e.g. a node
		/// "C" under "B" under root "A" gives "A/B/C".
		/// </summary>
		public string LatinPath {
			get {
				StringBuilder path = new StringBuilder();
				TaxonomyGraphNode node = this;
				
				while (node != null) {
					if (path.Length != 0) path.Insert(0, '/');
					path.Insert(0, node.Latin);
					node = node.Parent;
				}
				
				return path.ToString();
			}
		}
		/// <summary>
		/// Returns the number of nodes represented by the subtree that is rooted at this node.
		/// </summary>
		/// <returns>(num. nodes)</returns>
		public int NumSubtreeNodes {
			// Recursive count that includes this node, e.g. a node with two childless children
			// gives 1 + 1 + 1 = 3.
			get {
				int result = 1;
				for (int I = 0; I < this.Children.Count; I++) result += this.Children[I].NumSubtreeNodes;
				return result;
			}
		}
		public int Depth {
			get {
				return Parent == null ? 0 : (Parent.Depth + 1);
			}
		}
		/// <summary>
		/// The index must lie within Translations; a null entry falls back to the Latin name.
		/// </summary>
		public string GetTranslation(int cultureIndex) {
			if (cultureIndex < 0 || cultureIndex >= this.Translations.Count) throw new ArgumentOutOfRangeException("cultureIndex");
			return this.Translations[cultureIndex] ?? this.Latin;
		}


		internal readonly string[] translations;
		internal readonly double[] constants;
	}
}
