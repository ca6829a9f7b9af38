/*
 * Stores named properties, each as a display text paired with the raw object value, in an ordered
 * dictionary that can be reached by key or by position. The IDictionary<string, string> view, its
 * enumerator and the int indexer show only the text, while GetValue, GetValueAndText and the
 * object overload of TryGetValue reach the raw value. The constructor that takes an object
 * dictionary builds each text with PropValToString. Pair-based ICollection members throw
 * NotSupportedException, so entries are added and removed by key.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using TalmeVio.Collections;

namespace TalmeVio.Data.Access
{
	[DebuggerDisplay("Count = {Count}")]
	public class PropertyCollection : IEnumerable<KeyValuePair<string, string>>, IEnumerable, IDictionary<string, string>, ICollection<KeyValuePair<string, string>>
	{
		/// <summary>
		/// Item1 is the text seen through the string dictionary interface and Item2 is the raw
		/// value.
		/// </summary>
		private readonly OrderedDictionary<string, Tuple<string, object>> _dict = new OrderedDictionary<string, Tuple<string, object>>();

		public PropertyCollection()
		{
		}

		public PropertyCollection(IDictionary<string, object> properties)
			: this()
		{
			foreach (var kvp in properties)
			{
				var text = PropValToString(kvp.Value);
				this.Add(kvp.Key, text, kvp.Value);
			}
		}

		/// <summary>
		/// IFormattable values get the general format (null format string) in the given culture,
		/// which defaults to invariant, so 1.5 becomes "1.5" whatever the current culture is; other
		/// values use ToString, and null gives null.
		/// </summary>
		public static string PropValToString(object value, CultureInfo ci = null)
		{
			if (ci == null) ci = CultureInfo.InvariantCulture;
			var formattable = value as IFormattable;
			if (formattable == null)
				return value?.ToString();
			return formattable.ToString(null, ci);
		}

		/// <summary>
		/// Adds a property to the collection.
		/// </summary>
		/// <param name="key">The key (name) of the property.</param>
		/// <param name="text">The text representation of the property value.</param>
		/// <param name="value">The property value.</param>
		public void Add(string key, string text, object value)
		{
			_dict.Add(key, Tuple.Create(text, value));
		}

		public void Insert(int index, string key, string text, object value)
		{
			_dict.Insert(index, key, Tuple.Create(text, value));
		}

		/// <summary>
		/// Positional lookup returns the text only; use GetValue(int) for the raw value.
		/// </summary>
		public string this[int index]
		{
			get { return _dict[index].Item1; }
		}

		/// <summary>
		/// The out parameter's type selects this overload, which returns the raw value; the string
		/// overload below returns the text.
		/// </summary>
		public bool TryGetValue(string key, out object value)
		{
			if (_dict.TryGetValue(key, out Tuple<string, object> t))
			{
				value = t.Item2;
				return true;
			}
			else
			{
				value = null;
				return false;
			}
		}

		public object GetValue(string key)
		{
			return _dict[key].Item2;
		}

		public object GetValue(int index)
		{
			return _dict[index].Item2;
		}

		public void SetAt(int index, string text, object value)
		{
			_dict[index] = new Tuple<string, object>(text, value);
		}

		public void Set(string key, string text, object value)
		{
			_dict[key] = Tuple.Create(text, value);
		}

		public (object value, string text) GetValueAndText(string key)
		{
			var t = _dict[key];
			return (t.Item2, t.Item1);
		}

		public (object value, string text) GetValueAndText(int index)
		{
			var t = _dict[index];
			return (t.Item2, t.Item1);
		}

		public bool TryGetValueAndText(string key, out object value, out string text)
		{
			if (_dict.TryGetValue(key, out Tuple<string, object> t))
			{
				value = t.Item2;
				text = t.Item1;
				return true;
			}
			else
			{
				value = null;
				text = null;
				return false;
			}
		}

		public IEnumerator<KeyValuePair<string, string>> GetEnumerator()
		{
			// Only the key and text are yielded; GetUnderlyingEnumerable exposes the raw values
			// too.
			foreach (var kvp in _dict)
				yield return new KeyValuePair<string, string>(kvp.Key, kvp.Value.Item1);
		}

		IEnumerator IEnumerable.GetEnumerator()
		{
			return GetEnumerator();
		}

		#region IDictionary<string, string> Members

		public void Add(string key, string value)
		{
			// The same string is stored as both text and value, so GetValue returns that string.
			Add(key, value, value);
		}

		public bool ContainsKey(string key)
		{
			return _dict.ContainsKey(key);
		}

		public ICollection<string> Keys
		{
			get { return _dict.Keys; }
		}

		public bool Remove(string key)
		{
			return _dict.Remove(key);
		}

		public bool TryGetValue(string key, out string value)
		{
			if (_dict.TryGetValue(key, out Tuple<string, object> t))
			{
				value = t.Item1;
				return true;
			}
			else
			{
				value = null;
				return false;
			}
		}

		public ICollection<string> Values
		{
			// A new list is built on every call, so changing it leaves the collection untouched.
			get { return _dict.Values.Select(v => v.Item1).ToList(); }
		}

		public string this[string key]
		{
			get
			{
				return _dict[key].Item1;
			}
			set
			{
				// Overwriting an existing key replaces both parts with the string, which drops any
				// non-string raw value set before.
				if (ContainsKey(key))
					_dict[key] = Tuple.Create(value, (object)value);
				else
					Add(key, value);
			}
		}

		#endregion

		#region ICollection<KeyValuePair<string,string>> Members

		public void Add(KeyValuePair<string, string> item)
		{
			// Pair-based add, contains, copy and remove throw even though IsReadOnly is false.
			throw new NotSupportedException();
		}

		public void Clear()
		{
			_dict.Clear();
		}

		public bool Contains(KeyValuePair<string, string> item)
		{
			throw new NotSupportedException();
		}

		public void CopyTo(KeyValuePair<string, string>[] array, int arrayIndex)
		{
			throw new NotSupportedException();
		}

		public int Count
		{
			get { return _dict.Count; }
		}

		public bool IsReadOnly
		{
			get { return false; }
		}

		public bool Remove(KeyValuePair<string, string> item)
		{
			throw new NotSupportedException();
		}

		#endregion

		/// <summary>
		/// Provides access to the underlying dictionary keys and values.
		/// </summary>
		public IEnumerable<KeyValuePair<string, Tuple<string, object>>> GetUnderlyingEnumerable()
		{
			// Iterated lazily, yielding each key with its full (text, value) tuple.
			foreach (var kvp in _dict)
				yield return kvp;
		}
	}
}
