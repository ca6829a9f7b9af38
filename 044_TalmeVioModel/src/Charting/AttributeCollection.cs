using System;
using System.Collections;
using System.Collections.Generic;
using System.Xml;
using TalmeVio.Xml.Serialization;

namespace TalmeVio.Model.Charting
{
	/// <summary>
	/// A string-to-string map of extra series settings. It is saved as an attrs element with one
	/// attr child per entry.
	/// </summary>
	public class AttributeCollection : SerialisableObject, IDictionary<string,string> 
	{
		#region IDictionary<string,string> interface

		private Dictionary<string, string> _custAttrs;

		/// <summary>Constructor</summary>
		public AttributeCollection()
		{
			_custAttrs = new Dictionary<string, string>();
		}

		/// <summary>Number of elements</summary>
		public int Count
		{
			get
			{
				return _custAttrs.Count;
			}
		}

		/// <summary>Keys collection</summary>
		public ICollection<string> Keys
		{
			get
			{
				return ((IDictionary<string, string>)_custAttrs).Keys;
			}
		}

		/// <summary>Values collection</summary>
		public ICollection<string> Values
		{
			get
			{
				return ((IDictionary<string, string>)_custAttrs).Values;
			}
		}

		/// <summary>Is readonly property</summary>
		public bool IsReadOnly
		{
			get
			{
				return ((IDictionary<string, string>)_custAttrs).IsReadOnly;
			}
		}

		/// <summary>Indexer</summary>
		public string this[string name]
		{
			get
			{
				// A missing key gives null instead of throwing. The setter adds a new entry or
				// overwrites an existing one.
				string val;
				_custAttrs.TryGetValue(name, out val);
				return val;
			}
			set
			{
				_custAttrs[name] = value;
			}
		}

		#endregion

		#region Load/Save


		/// <summary>
		/// Write xml
		/// </summary>
		/// <param name="writer">XML output writer</param>
		public override void WriteXml(XmlWriter writer)
		{
			// An empty collection writes no element at all, so on reload ReadXml is never reached
			// and the collection keeps whatever it already held.
			if (_custAttrs.Count == 0)
				return;
			writer.WriteStartElement("attrs");
			foreach (var item in this)
			{
				writer.WriteStartElement("attr");
				writer.WriteAttributeString("key", item.Key);
				writer.WriteAttributeString("val", item.Value);
				writer.WriteEndElement();
			}
			writer.WriteEndElement(); //attrs
		}

		/// <summary>
		/// Read Xml
		/// </summary>
		public override void ReadXml(XmlReader reader)
		{
			if (reader.LocalName != "attrs")
			{
				throw new Exception("Unexpected Node");
			}
			// Entries are cleared first, so the loaded set replaces the current one instead of
			// merging with it.
			_custAttrs.Clear();
			if (reader.IsEmptyElement)
			{
				reader.Read();
				return;
			}
			reader.Read();
			do
			{
				switch (reader.LocalName)
				{
					case "attrs":
						reader.Read();
						return;
					case "attr":
						// If a key appears twice, the later value wins. An attr element with no
						// key attribute gives a null key, which the underlying Dictionary rejects.
						var attKey = reader.GetAttribute("key");
						var attVal = reader.GetAttribute("val");
						this[attKey] = attVal;
						// attr elements are written self-closing, so one Read moves to the next
						// sibling.
						reader.Read();
						break;
					default:
						//Unknown template node
						reader.Skip(); //Skip entire node
						break;
				}
			}
			while (true);
		}

		#endregion

		/// <summary>GetEnumerator</summary>
		public IEnumerator<KeyValuePair<string, string>> GetEnumerator()
		{
			return _custAttrs.GetEnumerator();
		}

		/// <summary>GetEnumerator</summary>
		IEnumerator IEnumerable.GetEnumerator()
		{
			return GetEnumerator();
		}

		#region IDictionary<string,string> interface implementation

		/// <summary>Checks if key is in collection</summary>
		/// <param name="key">key</param>
		public bool ContainsKey(string key)
		{
			return ((IDictionary<string, string>)_custAttrs).ContainsKey(key);
		}


		/// <summary>Adds new element into collection</summary>
		/// <param name="key">key</param>
		/// <param name="value">value</param>
		public void Add(string key, string value)
		{
			((IDictionary<string, string>)_custAttrs).Add(key, value);
		}


		/// <summary>Removes element from collection</summary>
		/// <param name="key">key</param>
		public bool Remove(string key)
		{
			return ((IDictionary<string, string>)_custAttrs).Remove(key);
		}


		/// <summary>Gets value by key</summary>
		/// <param name="key">key</param>
		/// <param name="value">value</param>
		public bool TryGetValue(string key, out string value)
		{
			return ((IDictionary<string, string>)_custAttrs).TryGetValue(key, out value);
		}

		#endregion

		#region ICollection<KeyValuePair<string,string>> interface implementation

		/// <summary>Adds new element into collection</summary>
		/// <param name="item">new element</param>
		public void Add(KeyValuePair<string, string> item)
		{
			((ICollection<KeyValuePair<string, string>>)_custAttrs).Add(item);
		}


		/// <summary>Removes all elements from collection</summary>
		public void Clear()
		{
			((ICollection<KeyValuePair<string, string>>)_custAttrs).Clear();
		}


		/// <summary>Checks if a value with provided key contained in collection</summary>
		/// <param name="item">Key value pair</param>
		public bool Contains(KeyValuePair<string, string> item)
		{
			return ((ICollection<KeyValuePair<string, string>>)_custAttrs).Contains(item);
		}


		/// <summary>Copies values from this colelction to array</summary>
		/// <param name="array">Array where to copy data</param>
		/// <param name="arrayIndex">Array index</param>
		public void CopyTo(KeyValuePair<string, string>[] array, int arrayIndex)
		{
			((ICollection<KeyValuePair<string, string>>)_custAttrs).CopyTo(array, arrayIndex);
		}


		/// <summary>Removes element from collection</summary>
		/// <param name="item">Key/Value pair</param>
		public bool Remove(KeyValuePair<string, string> item)
		{
			return ((ICollection<KeyValuePair<string, string>>)_custAttrs).Remove(item);
		}
		#endregion

	}

}
