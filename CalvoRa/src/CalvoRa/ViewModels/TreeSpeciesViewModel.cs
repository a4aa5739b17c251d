/*
 * Searches a taxonomy database for nodes matching typed text and lets the user pick one in a
 * dialog window. Setting StringToSearchFor runs the search on the calling thread and wraps each
 * hit in a NodeViewModel. If exactly one hit comes back, it is selected automatically. OK is
 * enabled only while a result is selected, and both commands end the dialog by setting the
 * window's DialogResult.
 */
using Zennorio.Taxonomy2;
using Mechanical3.Core;
using Mechanical3.MVVM;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;

namespace CalvoRa.ViewModels
{
	public class TreeSpeciesViewModel : PropertyChangedBase
	{
		public TreeSpeciesViewModel( Window treeSpeciesWindow )
		{
			OKCommand = new
				DelegateCommand( () =>
					{
						// This re-checks the enable condition; if nothing is selected,
						// DialogResult stays unset and the window stays open.
						if( SelectedSearchResult != null )
							treeSpeciesWindow.DialogResult = true;
					},
					() => SelectedSearchResult != null );

			CancelCommand = new
				DelegateCommand( () =>
					{
						treeSpeciesWindow.DialogResult = false;
					},
					null );
		}

		private void UpdateSearchResults()
		{
			TaxonomyDatabase taxonomy = LatestTaxonomy.GetOrWaitForDB();

			var results = taxonomy.FindNodesMatching( StringToSearchFor, Zennorio.Translation2.Translation.Current.Language, CompareOptions.IgnoreCase );

			SearchResults =
				results
					.Select( s => new NodeViewModel( s ) )
					.ToArray();

			// A single match becomes the selection, which also enables OK. With zero or several
			// matches, the earlier selection is kept.
			if( ( SearchResults?.Length ?? 0 ) == 1 )
				SelectedSearchResult = SearchResults[ 0 ];
		}

		private string search;
		public string StringToSearchFor
		{
			get => search;
			set
			{
				// The ordinal comparison means a change of letter case alone still reruns the
				// search, even though the search itself ignores case.
				if( !String.Equals( search, value, StringComparison.Ordinal ) )
				{
					search = value;
					RaisePropertyChanged();
					UpdateSearchResults();
				}
			}
		}

		private NodeViewModel[] results;
		public NodeViewModel[] SearchResults
		{
			get => results;
			private set
			{
				if( results != value )
				{
					results = value;
					RaisePropertyChanged();
				}
			}
		}

		private NodeViewModel selectedResult;
		public NodeViewModel SelectedSearchResult
		{
			get => selectedResult;
			set
			{
				if( selectedResult != value )
				{
					selectedResult = value;
					RaisePropertyChanged();
					// OK's enabled state depends on the selection, so it is re-queried on every
					// change.
					OKCommand.RaiseCanExecuteChanged();
				}
			}
		}

		public class NodeViewModel
		{
			internal NodeViewModel( TaxonomyDatabase.SearchResult searchResult )
			{
				// Rejecting a null node here means Node is never null in bindings.
				if( searchResult.Node == null )
					throw new ArgumentException("Node is null!");
					
				SearchResult = searchResult;
			}

			public TaxonomyDatabase.SearchResult SearchResult { get; }

			public TaxonomyNode Node => SearchResult.Node;

			public string DisplayName
			{
				get
				{
					// For example, "Quercus robur" and "English oak" give "Quercus robur (English
					// oak)". If only one string is non-empty, that one is shown alone.
					string matchedLatinName = SearchResult.GetDisplayString( null, true, true );
					string matchedCommonName = SearchResult.GetDisplayString( Zennorio.Translation2.Translation.Current.Language, true, true );

					if( !String.IsNullOrEmpty( matchedLatinName ) && !String.IsNullOrEmpty( matchedCommonName ) )
						return matchedLatinName + " (" + matchedCommonName + ")";

					if( !String.IsNullOrEmpty( matchedCommonName ) )
						return matchedCommonName;

					return matchedLatinName;
				}
			}
		}

		public DelegateCommand OKCommand { get; }
		public DelegateCommand CancelCommand { get; }

		private class CompareInfoComparer : IComparer<string>
		{
			readonly CompareInfo compareInfo;

			internal CompareInfoComparer( CompareInfo info )
			{
				compareInfo = info ?? throw new ArgumentNullException( nameof( info ) ).StoreFileLine();
			}

			/// <summary>
			/// StringSort orders hyphens and apostrophes together with the other non-alphanumeric
			/// characters.
			/// </summary>
			public int Compare( string x, string y )
				=> compareInfo.Compare( x, y, CompareOptions.IgnoreCase | CompareOptions.StringSort );
		}
	}
}
