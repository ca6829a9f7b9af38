/*
 * Holds a key and a value that notify bindings whenever either one is assigned, and can optionally
 * be seeded from a KeyValuePair.
 */
using System.Windows.Input;
using System.Collections.Generic;

namespace TalmeVio.ViewModel.BaseClasses
{
    public class KeyValueViewModel<TKey, TValue> : NotifyPropertyChangedBase
    {
        private TKey _key;
        private TValue _value;

        public TKey Key
        {
            get => _key;
            set
            {
                _key = value;
                // Raised on every assignment, even when the new value equals the old one.
                OnPropertyChanged();
            }
        }

        public TValue Value
        {
            get => _value;
            set
            {
                _value = value;
                OnPropertyChanged();
            }
        }

        public KeyValueViewModel()
        {
        }

        /// <summary>
        /// Writes the fields directly, so seeding from the pair raises no change notifications.
        /// </summary>
        public KeyValueViewModel(KeyValuePair<TKey, TValue> kv)
        {
            _key = kv.Key;
            _value = kv.Value;
        }
    }
}
