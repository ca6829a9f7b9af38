/*
 * Presents a dictionary as an observable list of KeyValueViewModel items and keeps the dictionary
 * in step with that list. The list is the source of truth: each collection change and each
 * PropertyChanged from a hooked item clears the dictionary and refills it from the items in list
 * order. The indexer, Add, Delete and Remove all edit the list, and the rebuild then writes the
 * result back into the caller's dictionary object in place. TryGetValue and ContainsKey read
 * straight from that dictionary.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Linq;
using System.ComponentModel;

namespace TalmeVio.ViewModel.BaseClasses
{
	public class SyncedDictionaryCollection<TKey, TValue>
		: ObservableCollection<KeyValueViewModel<TKey, TValue>>
	{
		/// <summary>
		/// Holds the dictionary passed to the constructor, not a copy, so RebuildDictionary's clear
		/// and refill change the caller's own object.
		/// </summary>
		private IDictionary<TKey, TValue> _dictionary;

		public SyncedDictionaryCollection(IDictionary<TKey, TValue> dictionary)
			: base(dictionary.Select(kv => new KeyValueViewModel<TKey, TValue>(kv)))
		{
			this._dictionary = dictionary;

			// The base constructor fills the list without raising CollectionChanged, so
			// OnCollectionChanged never hooks these first items; this loop hooks them instead.
			foreach (var kvp in this)
			{
				kvp.PropertyChanged += new PropertyChangedEventHandler(I_PropertyChanged);
			}
		}


		/// <summary>
		/// Reading a missing key returns default(TValue), for example null for a string value,
		/// rather than throwing.
		/// </summary>
		public TValue this[TKey key]
		{
			get
			{
				if (this._dictionary.ContainsKey(key))
				{
					return this._dictionary[key];
				}
				else
				{
					return default(TValue);
				}
			}

			set
			{
				this._dictionary[key] = value;
				// Only the first item with an equal key is replaced, and the new item goes to the
				// end of the list. The Remove and the Add each trigger a full rebuild, so the
				// dictionary ends up redone from the list anyway.
				var oldKvp = this.FirstOrDefault(kvp => object.Equals(kvp.Key, key));
				if (oldKvp != null)
				{
					base.Remove(oldKvp);
				}
				base.Add(new KeyValueViewModel<TKey, TValue>(new KeyValuePair<TKey, TValue>(key, value)));
			}
		}


		/// <summary>
		/// A change to any property of any hooked item, whatever the property's name, triggers a
		/// full rebuild.
		/// </summary>
		private void I_PropertyChanged(object sender, PropertyChangedEventArgs e)
		{
			this.RebuildDictionary();
		}

		protected override void OnCollectionChanged(NotifyCollectionChangedEventArgs e)
		{
			// CollectionChanged handlers run before the rebuild below, so a handler that reads the
			// dictionary does not yet see it refreshed from this change.
			base.OnCollectionChanged(e);

			if (e.OldItems != null)
			{
				// Unhooking removed items stops them from triggering rebuilds once they are out of
				// the list.
				foreach (KeyValueViewModel<TKey, TValue> kvp in e.OldItems.OfType<KeyValueViewModel<TKey, TValue>>())
				{
					kvp.PropertyChanged -= I_PropertyChanged;
				}
			}

			if (e.NewItems != null)
			{
				foreach (KeyValueViewModel<TKey, TValue> kvp in e.NewItems.OfType<KeyValueViewModel<TKey, TValue>>())
				{
					kvp.PropertyChanged += I_PropertyChanged;
				}
			}

			RebuildDictionary();
		}


		/// <summary>
		/// Removes only the first item whose key equals key; a key that is not found changes
		/// nothing.
		/// </summary>
		internal void Delete(TKey key)
		{
			var itemToRemove = this.FirstOrDefault(v => object.Equals(v.Key, key));
			if (itemToRemove != null)
			{
				this.Remove(itemToRemove);
			}
		}

		internal void Add(TKey key, TValue value)
		{
			var item = this.FirstOrDefault(v => object.Equals(v.Key, key));
			if (item != null)
			{
				// An existing item is updated in place and keeps its position. The dictionary
				// follows only if this assignment raises PropertyChanged, which I_PropertyChanged
				// turns into a rebuild.
				item.Value = value;
			}
			else
			{
				base.Add(new KeyValueViewModel<TKey, TValue>(new KeyValuePair<TKey, TValue>(key, value)));
			}
		}

		/// <summary>
		/// Clears the dictionary and refills it in list order, skipping null keys. With duplicate
		/// keys the first item wins, so items (A,1) then (A,2) give {A:1}.
		/// </summary>
		private void RebuildDictionary()
		{
			this._dictionary.Clear();
			foreach (var kvp in this)
			{
				if (kvp.Key != null && !this._dictionary.ContainsKey(kvp.Key))
				{
					this._dictionary.Add(kvp.Key, kvp.Value);
				}
			}
		}

		/// <summary>
		/// Reads go to the dictionary, so they reflect the list as of its last rebuild.
		/// </summary>
		public bool TryGetValue(TKey key, out TValue value)
		{
			return this._dictionary.TryGetValue(key, out value);
		}

		public bool ContainsKey(TKey key)
		{
			return this._dictionary.ContainsKey(key);
		}

		/// <summary>
		/// Deletes by key through Delete; this is separate from the inherited Remove that takes an
		/// item.
		/// </summary>
		public void Remove(TKey key)
		{
			this.Delete(key);
		}
	}
}
