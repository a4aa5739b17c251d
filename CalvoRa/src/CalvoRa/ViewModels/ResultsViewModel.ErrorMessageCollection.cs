/*
 * Keeps the error messages for suggestions view mode as an observable collection that matches
 * items by reference and rejects nulls and duplicates. After each insert, removal or replacement
 * it raises a change notification for Status, so bindings recompute the OK/Error box state.
 */
using System.Linq;
using System.Collections.ObjectModel;
using System.ComponentModel;

using CalvoRa.Controls;

using Zennorio.Utils;
using Zennorio.Translation2;
using Zennorio.WPF.Utils;

using Mechanical3.Core;
using Mechanical3.MVVM;

namespace CalvoRa.ViewModels
{
	public partial class ResultsViewModel: PropertyChangedBase, ITranslationChangeHandler
	{
		#region Suggestions view mode

		public class ErrorMessageCollection: ObservableCollection<ErrorMessageViewModel>
		{
			/// <summary>
			/// Hides the base IndexOf so that lookups use reference identity instead of Equals. It
			/// returns -1 when the instance is absent, which Contains, Add and Remove test for.
			/// </summary>
			public new int IndexOf(ErrorMessageViewModel vm)
			{
				for (int n = 0; n < this.Count; ++n)
				{
					if (object.ReferenceEquals(this[n], vm)) return n;
				}
				return -1;
			}

			public new bool Contains(ErrorMessageViewModel vm)
			{
				return IndexOf(vm) != -1;
			}

			/// <summary>
			/// Returns false without inserting for null or for an instance already present, so each
			/// view model appears at most once; true means the item was appended.
			/// </summary>
			public new bool Add(ErrorMessageViewModel vm)
			{
				if (vm == null) return false;
				int index = IndexOf(vm);
				if (index != -1) return false;

				base.Add(vm);
				return true;
			}

			public new bool Remove(ErrorMessageViewModel vm)
			{
				if (vm == null) return false;
				int index = IndexOf(vm);
				if (index == -1) return false;

				this.RemoveAt(index);
				return true;
			}

			private static readonly PropertyChangedEventArgs StatusChangedArgs = new PropertyChangedEventArgs(nameof(Status));
			/// <summary>
			/// OK when no item has Error level, including when the collection is empty; a single
			/// Error item among several warnings makes the whole collection Error.
			/// </summary>
			public BoxStatus Status => (this.Count == 0 || this.All(item => item.Level != ErrorMessageViewModel.Severity.Error)) ? BoxStatus.OK : BoxStatus.Error;

			/// <summary>
			/// Insert, RemoveAt and the indexer setter pass through these overrides, so each of
			/// them refreshes Status.
			/// </summary>
			protected override void InsertItem(int index, ErrorMessageViewModel item)
			{
				base.InsertItem(index, item);
				OnPropertyChanged(StatusChangedArgs);
			}

			protected override void RemoveItem(int index)
			{
				base.RemoveItem(index);
				OnPropertyChanged(StatusChangedArgs);
			}

			protected override void SetItem(int index, ErrorMessageViewModel item)
			{
				base.SetItem(index, item);
				OnPropertyChanged(StatusChangedArgs);
			}
		}
		#endregion
	}
}
