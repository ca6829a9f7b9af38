/*
 * Extends Dictionary with Xml reading and writing through the ISerialisableObject members.
 * WriteXml writes the suppressed keys first, then one item element per entry, choosing the value's
 * form by its runtime type. ReadXml clears the entries and reads suppressedKeys and item children
 * in any order, skipping other elements. Keys and plain values go through TypeDescriptor
 * converters with the invariant culture, so the text reads back the same under any locale.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Xml;
using System.Xml.Schema;
using TalmeVio.Xml.Serialization;

namespace TalmeVio.Collections
{
    /// <summary>
    /// A dictionary written as &lt;tag&gt;&lt;item key="..." val="..."/&gt;...&lt;/tag&gt;. A value that is an
    /// ISerialisableObject (e.g. a variable) is written as the item's child element and a list of values as
    /// &lt;val&gt; children; other keys and values as invariant text.
    /// </summary>
    public class SerialisableDictionary<TKey, TValue> : Dictionary<TKey, TValue>, ISerialisableDictionary<TKey, TValue>
    {
        private readonly string _tag;

        public SerialisableDictionary(string tag) : this(null, tag) { }

        public SerialisableDictionary(IEqualityComparer<TKey> comparer, string tag) : base(comparer)
        {
            _tag = tag;
            // Built with the dictionary's own comparer, so a suppressed key matches entries the
            // way lookups do, e.g. ignoring case.
            NonPersistedKeys = new HashSet<TKey>(Comparer);
        }

        public ICollection<TKey> NonPersistedKeys { get; }

        private static string ToText<T>(T value) => TypeDescriptor.GetConverter(typeof(T)).ConvertToInvariantString(value);

        private static object FromText(Type type, string text) => TypeDescriptor.GetConverter(type).ConvertFromInvariantString(text);

        public void WriteNonPersistedKeys(XmlWriter writer, Func<TKey, string> toString)
        {
            if (NonPersistedKeys.Count == 0)
                return;
            writer.WriteStartElement("suppressedKeys");
            foreach (var key in NonPersistedKeys)
                writer.WriteElementString("key", toString(key));
            writer.WriteEndElement();
        }

        public void ReadNonPersistedKeys(XmlReader reader, Func<string, TKey> parse)
        {
            NonPersistedKeys.Clear();
            // An empty element has no end tag, so one Read moves past it; otherwise the loop stops
            // on the end tag, which the last Read consumes.
            if (reader.IsEmptyElement)
            {
                reader.Read();
                return;
            }
            reader.Read();
            while (reader.NodeType != XmlNodeType.EndElement)
            {
                if (reader.NodeType == XmlNodeType.Element && reader.LocalName == "key")
                    NonPersistedKeys.Add(parse(reader.ReadElementContentAsString()));
                else
                    reader.Skip();
            }
            reader.Read();
        }

        public void WriteXml(XmlWriter writer)
        {
            writer.WriteStartElement(_tag);
            // The suppressed keys are written whether or not persisting is on; the check below
            // decides only whether their items are left out.
            WriteNonPersistedKeys(writer, ToText);
            foreach (var pair in this)
            {
                if (SerialisableObject.Persisting && NonPersistedKeys.Contains(pair.Key))
                    continue;
                writer.WriteStartElement("item");
                writer.WriteAttributeString("key", ToText(pair.Key));
                // Case order matters: string comes before IEnumerable, since a string is a
                // sequence of chars and would otherwise become one val child per char; IVariable
                // comes before ISerialisableObject so it wins for a value that is both.
                switch ((object)pair.Value)
                {
                    case null:
                        // A null value writes an item with only its key, which reads back as
                        // default.
                        break;
                    case IVariable variable:
                        variable.WriteXml(writer, "value");
                        break;
                    case ISerialisableObject so:
                        so.WriteXml(writer);
                        break;
                    case string s:
                        writer.WriteAttributeString("val", s);
                        break;
                    case IEnumerable list:
                        foreach (var item in list)
                            writer.WriteElementString("val", TypeDescriptor.GetConverter(item).ConvertToInvariantString(item));
                        break;
                    default:
                        writer.WriteAttributeString("val", ToText(pair.Value));
                        break;
                }
                writer.WriteEndElement();
            }
            writer.WriteEndElement();
        }

        public void ReadXml(XmlReader reader)
        {
            // The reader must be positioned on this dictionary's own start tag.
            if (reader.LocalName != _tag)
                throw new Exception("Unexpected Node");
            // Clears only the entries; NonPersistedKeys changes only when a suppressedKeys element
            // is read.
            Clear();
            if (reader.IsEmptyElement)
            {
                reader.Read();
                return;
            }
            reader.Read();
            while (reader.LocalName != _tag)
            {
                if (reader.LocalName == "suppressedKeys")
                    ReadNonPersistedKeys(reader, s => (TKey)FromText(typeof(TKey), s));
                else if (reader.LocalName == "item")
                    ReadItem(reader);
                else
                    reader.Skip();
            }
            reader.Read();
        }

        private void ReadItem(XmlReader reader)
        {
            var key = (TKey)FromText(typeof(TKey), reader.GetAttribute("key"));
            var val = reader.GetAttribute("val");
            if (reader.IsEmptyElement)
            {
                reader.Read();
                // Example: <item key="3" val="12"/> with int keys and values stores 12 under 3. An
                // empty list is written with no children, so it reads back as default rather than
                // an empty list.
                this[key] = val == null ? default : (TValue)FromText(typeof(TValue), val);
                return;
            }
            reader.Read();
            // A list value: its items are the val children.
            var itemType = typeof(TValue).IsGenericType && typeof(System.Collections.IList).IsAssignableFrom(typeof(TValue)) ? typeof(TValue).GetGenericArguments()[0] : null;
            var list = itemType != null ? (System.Collections.IList)Activator.CreateInstance(typeof(TValue)) : null;
            object value = list;
            while (reader.NodeType != XmlNodeType.EndElement)
            {
                // Text and whitespace nodes are stepped over; any other child element goes to
                // ReadUnknownElement, and its result becomes the value in place of the list.
                if (reader.NodeType != XmlNodeType.Element)
                    reader.Read();
                else if (list != null && reader.LocalName == "val")
                    list.Add(FromText(itemType, reader.ReadElementContentAsString()));
                else
                    value = SerialisableObject.ReadUnknownElement(this, reader);
            }
            reader.Read();
            this[key] = (TValue)value;
        }

        public string Xml
        {
            get => SerialisableObject.GetXml(this);
            set => SerialisableObject.SetXml(this, value);
        }

        public void LoadXml(string Path) => SerialisableObject.LoadXml(this, Path);

        public void SaveXml(string Path) => SerialisableObject.SaveXml(this, Path);

        public XmlSchema GetSchema() => null;
    }
}
