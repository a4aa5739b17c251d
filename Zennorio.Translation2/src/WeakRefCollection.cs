using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;


namespace Zennorio.Translation2
{
	/// <summary>
	/// Helper class that manages <see cref="ITranslationChangeHandler"/>s; items are held as
	/// <seealso cref="WeakReference"/>s, so that <see cref="ITranslationChangeHandler"/>s that are normally garbage
	/// collected will fall out of the pool without corrupting references.
	/// </summary>
	[SuppressMessage("ReSharper", "ForCanBeConvertedToForeach")]
	internal class WeakRefCollection<T>
		where T : class
	{
		#region Fields

		/// <summary>
		/// Used only by RemoveFirst; ForEach and Add ignore it.
		/// </summary>
		private readonly IEqualityComparer<T> comparer;
		private readonly List<WeakReference<T>> items;

		#endregion

		#region Constructors

		/// <summary>
		/// Constructs a new <see cref="WeakRefCollection{T}"/>.
		/// </summary>
		/// <param name="equalityComparer">
		/// The <see cref="IEqualityComparer{T}"/> to use to compenstate equality between items of <see cref="T"/>;
		/// if not specified, will use the type's default <see cref="EqualityComparer{T}.Default"/>.
		/// </param>
		internal WeakRefCollection(IEqualityComparer<T>? equalityComparer = null)
		{
			// With the default comparer, handlers are matched by their own Equals, which is
			// reference equality unless overridden.
			comparer = equalityComparer != null ?
				equalityComparer :
					EqualityComparer<T>.Default;
			items = new List<WeakReference<T>>();
		}

		#endregion

		#region Properties

		/// <summary>
		/// Gets the number of items in the <see cref="WeakRefCollection{T}"/>, including <see langword="null"/> values.
		/// </summary>
		internal int Count => items.Count;

		#endregion

		#region Methods

		/// <summary>
		/// Runs the specified <see cref="Action{T}"/> on each non-dead <see cref="WeakReference"/> item in the
		/// <see cref="WeakRefCollection{T}"/>; it is advisable to refrain from <see cref="Add(T)"/> or
		/// <see cref="RemoveFirst(T)"/> new items while enumerating.
		/// </summary>
		internal void ForEach(Action<T> action)
		{
			// i advances only for live entries, because RemoveAt shifts the next item into slot i.
			for (var i = 0; i < items.Count; )
			{
				T? item;
				if (items[i].TryGetTarget(out item!))
				{
					// If the action adds or removes items, indices shift and items can be skipped
					// or visited twice.
					action(item);
					i++;
				}
				else
					items.RemoveAt(i);
			}
		}

		/// <summary>
		/// Adds the specified <paramref name="item"/> as a new <see cref="WeakReference{T}"/> member in the
		/// <see cref="WeakRefCollection{T}"/>; it is advisable to refrain from adding new items while enumerating.
		/// </summary>
		internal void Add(T item)
		{
			if (item == null)
				throw new ArgumentNullException(nameof(item));
			// Only a weak reference is kept, so the caller must hold the handler elsewhere or it
			// is dropped.
			items.Add(new WeakReference<T>(item));
		}

		/// <summary>
		/// Removes the first <see cref="WeakReference{T}"/> held in the <see cref="WeakRefCollection{T}"/> containing an
		/// <see cref="Object.Equals(Object)"/> "equal" value to the specified <paramref name="item"/>, compensated for
		/// the specified <see cref="IEqualityComparer{T}"/> (or <see cref="EqualityComparer{T}.Default"/>). Returns
		/// <see langword="true"/> for success, otherwise <see langword="false"/> if no item was removed. It is advisable
		/// to refrain from removing items while enumerating.
		/// </summary>
		internal bool RemoveFirst(T item)
		{
			if (item == null)
				throw new ArgumentNullException(nameof(item));
			// Dead references found before the match are pruned along the way.
			for (var i = 0; i < items.Count; )
			{
				T? member;
				if (items[i].TryGetTarget(out member!))
				{
					if (comparer.Equals(member, item))
					{
						items.RemoveAt(i);
						// Only the first match is removed; a handler added twice stays subscribed
						// once.
						return true;
					}
					++i;
				}
				else
					items.RemoveAt(i);
			}
			// Returned when no live item matched, even if dead references were removed.
			return false;
		}
		#endregion
	} // internal class WeakRefCollection<T>
} // namespace Zennorio.Translation2
