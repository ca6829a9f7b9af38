/*
 * Wraps a dictionary with two fixed keys, so that a binding can read one entry as the value and
 * another entry as the display text.
 */
using System.Collections.Generic;

namespace TalmeVio.ViewModel.BaseClasses
{
    public class DictionaryViewModel<TKey, TValue>
    {
        private readonly TKey _valueKey;
        private readonly TKey _displayKey;

        public Dictionary<TKey, TValue> Dictionary { get; private set; }

        public DictionaryViewModel(Dictionary<TKey, TValue> dict, TKey valueKey, TKey displayKey)
        {
            _valueKey = valueKey;
            _displayKey = displayKey;
            Dictionary = dict;
        }

        /// <summary>
        /// Both this and Text look up their key on every read, so a key missing from the dictionary
        /// throws KeyNotFoundException.
        /// </summary>
        public TValue Value => Dictionary[_valueKey];

        public TValue Text => Dictionary[_displayKey];
    }
}
