/*
 * An observable collection that subscribes to the PropertyChanged event of each non-null item as
 * it arrives and unsubscribes as it leaves. It re-raises those changes through
 * ItemPropertyChanged, with the item itself as sender. The subscriptions are driven by the
 * NewItems and OldItems of each collection change, handled before the base class notifies its
 * listeners. Clear is hidden so that items are unhooked before the base Reset, which carries no
 * old items.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;

namespace TalmeVio.ViewModel
{
    /// <summary>
    /// An ObservableCollection that also reports property changes of the items it holds.
    /// </summary>
    public sealed class ObservableCollectionEx<T> : ObservableCollection<T> where T : INotifyPropertyChanged
    {
        public ObservableCollectionEx()
        {
        }

        /// <summary>
        /// Items go through Add one at a time, so each one is hooked by OnCollectionChanged.
        /// </summary>
        public ObservableCollectionEx(IEnumerable<T> pItems) : this()
        {
            foreach (T item in pItems)
            {
                this.Add(item);
            }
        }

        /// <summary>
        /// Needed because the base Clear raises Reset with no OldItems, leaving HookPropertyChanged
        /// nothing to unsubscribe. Being declared with new, this method runs only when the call is
        /// made through an ObservableCollectionEx reference.
        /// </summary>
        public new void Clear()
        {
            foreach (T item in this.Items)
            {
                if (item != null)
                {
                    item.PropertyChanged -= this.Item_PropertyChanged;
                }
            }
            base.Clear();
        }

        protected override void OnCollectionChanged(NotifyCollectionChangedEventArgs e)
        {
            // Hooking first ensures that new items are already tracked when collection listeners
            // react to the change.
            this.HookPropertyChanged(e);
            base.OnCollectionChanged(e);
        }

        /// <summary>
        /// A Replace unhooks the old item and hooks the new one. A Move lists the same item in both
        /// arrays, so it is subscribed and then unsubscribed, leaving its single earlier
        /// subscription in place.
        /// </summary>
        private void HookPropertyChanged(NotifyCollectionChangedEventArgs e)
        {
            if (e.NewItems != null)
            {
                foreach (object item in e.NewItems)
                {
                    if (item != null)
                    {
                        ((INotifyPropertyChanged)item).PropertyChanged += this.Item_PropertyChanged;
                    }
                }
            }
            if (e.OldItems != null)
            {
                foreach (object item in e.OldItems)
                {
                    if (item != null)
                    {
                        ((INotifyPropertyChanged)item).PropertyChanged -= this.Item_PropertyChanged;
                    }
                }
            }
        }

        public event EventHandler<PropertyChangedEventArgs> ItemPropertyChanged;

        /// <summary>
        /// The sender is the item whose property changed, not this collection.
        /// </summary>
        private void Item_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            this.ItemPropertyChanged?.Invoke(sender, e);
        }
    }
}
