using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using System.Globalization;

namespace TalmeVio.Xml.Serialization
{
    /// <summary>
    /// For convienience and monkey-see-monkey-do we embed XmlReader and XmlWriter extension methods here. These are
    /// used a lot so moved to our own namespace. Main reason really.
    /// </summary>
    public static class Extensions
    {
        /// <summary>
        /// Identity converter so the string overloads can reuse the generic stringifier and
        /// destringifier overloads unchanged.
        /// </summary>
        private static string StringToString(string s) { return s; }

        /// <summary>
        /// WriteXml extension for a list of strings.
        /// </summary>
        /// <param name="list">List being written.</param>
        /// <param name="writer">The Xml stream writer.</param>
        /// <param name="collectionname">The name of the collection. i.e. The location of the list.</param>
        /// <param name="itemname">The name of each item in the list.</param>
        /// <param name="writeIfEmpty">Flag to say whether to write the xmlNode if there are no items in the list to write.</param>
        public static void WriteXml(this ICollection<string> list, XmlWriter writer, string collectionname, string itemname, bool writeIfEmpty = false)
        {
            list.WriteXml(writer, collectionname, itemname, StringToString, writeIfEmpty);
        }

        /// <summary>
        /// ReadXml extension for a list of strings.
        /// </summary>
        /// <param name="list">List being populated.</param>
        /// <param name="reader">The XmlReader.</param>
        /// <param name="collectionname">The name of the objects Xml collection node.</param>
        /// <param name="itemname">The name of th item nodes.</param>
        public static void ReadXml(this ICollection<string> list, XmlReader reader, string collectionname, string itemname)
        {
            list.ReadXml(reader, collectionname, itemname, StringToString);
        }
        
        /// <summary>
        /// WriteXml extension for a list of any object type with a ToString() and provided stringify function to convert contents to string for storage.
        /// </summary>
        /// <typeparam name="T">The item type being written</typeparam>
        /// <param name="list">The list of T items</param>
        /// <param name="writer">The xml stream writer.</param>
        /// <param name="collectionname">The location of the list collection</param>
        /// <param name="itemname">The name of each item element</param>
        /// <param name="stringifier">Function to convert the T list item node contents into string for storage.</param>
        /// <param name="writeIfEmpty">Flag to say whether to write the list when it contains no items.</param>
        public static void WriteXml<T> (this ICollection<T> list, XmlWriter writer, string collectionname, string itemname, Func<T, string> stringifier, bool writeIfEmpty = false)
        {
            // An empty collection writes nothing unless writeIfEmpty is set, so a reader must cope
            // with the collection element being absent altogether.
            if (list.Count == 0 && !writeIfEmpty)
                return;

            writer.WriteStartElement(collectionname);
            foreach (var element in list)
            {
                // Each item becomes a text element, so the stringifier must not return a value the
                // writer rejects; a null result writes an empty element and reads back as an empty
                // string, not null.
                writer.WriteElementString(itemname, stringifier(element));
            }
            writer.WriteEndElement();
        }

        /// <summary>
        /// ReadXml extension for a list of any object type with a ToString() and provided stringify function to convert contents to string for storage.
        /// </summary>
        /// <typeparam name="T">The item type being read</typeparam>
        /// <param name="list">The list of T items</param>
        /// <param name="reader">The xml stream reader.</param>
        /// <param name="collectionname">The location of the list collection</param>
        /// <param name="itemname">The name of each item element</param>
        /// <param name="destringifier">Function to convert the string in the node back into a T type.</param>
        public static void ReadXml<T>(this ICollection<T> list, XmlReader reader, string collectionname, string itemname, Func<string, T> destringifier)
        {
            // The reader must be positioned on the collection's start element before the call; any
            // other node throws rather than being skipped.
            if (reader.LocalName != collectionname)
                throw new Exception("Unexpected Node");

            // The target is cleared before reading, so existing items are replaced, never merged.
            list.Clear();
            // A self-closing collection element has no end tag, so one Read moves past it and the
            // loop below must not run, or it would look for an end tag that never comes.
            if (reader.IsEmptyElement)
            {
                reader.Read();
                return;
            }

            reader.Read();
            // The loop stops on any node named like the collection, which is normally its end tag;
            // an item or child element sharing the collection's name would end the read early.
            while (reader.LocalName != collectionname)
            {
                if (reader.LocalName == itemname)
                {
                    // ReadElementContentAsString leaves the reader on the node after the item, so
                    // the loop advances without an extra Read.
                    var v = reader.ReadElementContentAsString();
                    var val = destringifier(v);
                    list.Add(val);
                }
                else
                    reader.Skip();
            }
            // Moves past the collection's end tag so the caller resumes on the following sibling.
            reader.Read();
        }

        /// <summary>
        /// WriteXml extension for a list of SerialisableObject derived items.
        /// </summary>
        /// <typeparam name="T">SerialisableObject derived class</typeparam>
        /// <param name="list">List being written.</param>
        /// <param name="writer">The Xml stream writer.</param>
        /// <param name="collectionname">The name of the objects Xml node.</param>
        /// <param name="writeIfEmpty">Flag to say whether to still write the Xml when there are no items.</param>
        public static void WriteXml<T> (this ICollection<T> list, XmlWriter writer, string collectionname, bool writeIfEmpty = false)
            where T : ISerialisableObject
        {
            if (list.Count == 0 && !writeIfEmpty)
                return;

            writer.WriteStartElement(collectionname);
            foreach (var element in list)
            {
                // Each item writes its own element, so the item element name comes from the item
                // and not from this method.
                element.WriteXml(writer);
            }
            writer.WriteEndElement();
        }

        /// <summary>
        /// ReadXml extension for a list of SerialisableObject derived items.
        /// </summary>
        /// <typeparam name="T">SerialisableObject derived class</typeparam>
        /// <param name="list">List being populated.</param>
        /// <param name="reader">The XmlReader.</param>
        /// <param name="collectionname">The name of the objects Xml collection node.</param>
        /// <param name="itemname">The name of th item nodes.</param>
        public static void ReadXml<T>(this ICollection<T> list, XmlReader reader, string collectionname, string itemname)
            where T : ISerialisableObject, new()
        {
            if (reader.LocalName != collectionname)
                throw new Exception("Unexpected Node");

            list.Clear();
            if (reader.IsEmptyElement)
            {
                reader.Read();
                return;
            }

            reader.Read();
            while (reader.LocalName != collectionname)
            {
                if (reader.LocalName == itemname)
                {
                    // A new T is created for every item element; T.ReadXml must consume its whole
                    // element, including the end tag, or the loop will see the same node again.
                    var serialisableObject = new T();
                    serialisableObject.ReadXml(reader);
                    list.Add(serialisableObject);
                }
                else
                    reader.Skip();
            }
            reader.Read();
        }

        /// <summary>
        /// WriteXml extension for a dictionary of SerialisableObject derived class.
        /// </summary>
        /// <typeparam name="TKey">Dictionary key type.</typeparam>
        /// <typeparam name="TValue">Dictionary item type.</typeparam>
        /// <param name="dict">Dictionary being written.</param>
        /// <param name="writer">The Xml stream writer.</param>
        /// <param name="collectionname">The name of the objects Xml node.</param>
        /// <param name="writeIfEmpty">Flag to say whether to still write the Xml when there are no items.</param>
        public static void WriteXml<TKey, TValue> (this IDictionary<TKey, TValue> dict, XmlWriter writer, string collectionname, bool writeIfEmpty = false)
            where TValue : SerialisableObject
        {
            if (dict.Count == 0 && !writeIfEmpty)
                return;

            writer.WriteStartElement(collectionname);
            // Only the values are written; keys are not stored and must be rebuilt on read from
            // the value itself.
            foreach (var element in dict.Values)
            {
                element.WriteXml(writer);
            }
            writer.WriteEndElement();
        }


        /// <summary>
        /// Reads items written by the dictionary WriteXml above and rebuilds each key with
        /// keygetter from the loaded value. Two items that give the same key make Add throw.
        /// </summary>
        public static void ReadXml<TKey, TValue>(this IDictionary<TKey, TValue> dict, XmlReader reader, string collectionname, string itemname, Func<TValue, TKey> keygetter)
            where TValue : SerialisableObject, new()
        {
            if (reader.LocalName != collectionname)
                throw new Exception("Unexpected Node");

            dict.Clear();
            if (reader.IsEmptyElement)
            {
                reader.Read();
                return;
            }

            reader.Read();
            while (reader.LocalName != collectionname)
            {
                if (reader.LocalName == itemname)
                {
                    var serialisableObject = new TValue();
                    serialisableObject.ReadXml(reader);
                    var key = keygetter(serialisableObject);
                    // Add, not the indexer, so a duplicate key throws instead of silently keeping
                    // the last item.
                    dict.Add(key, serialisableObject);
                }
                else
                    reader.Skip();
            }
            reader.Read();
        }

        

        /// <summary>
        /// WriteXml extension for a dictionary of strings.
        /// </summary>
        /// <param name="dict">The dictionary being written</param>
        /// <param name="writer">The Xml stream writer.</param>
        /// <param name="collectionname">the name of the objects dictionary Xml node</param>
        /// <param name="itemname">The name of each item node</param>
        /// <param name="writeIfEmpty">Flag to say whether to still write the Xml when there are no items.</param>
        public static void WriteXml(this IDictionary<string, string> dict, XmlWriter writer, string collectionname, string itemname, bool writeIfEmpty = false)
        {
            dict.WriteXml(writer, collectionname, itemname, StringToString, StringToString, writeIfEmpty);
        }

        /// <summary>
        /// WriteXml extension for a dictionary of T items where T has a ToString().
        /// </summary>
        /// <typeparam name="TKey">Dictionary key type.</typeparam>
        /// <typeparam name="TValue">Dictionary item type.</typeparam>
        /// <param name="dict">The dictionary being written</param>
        /// <param name="writer">The Xml stream writer.</param>
        /// <param name="collectionname">the name of the objects dictionary Xml node</param>
        /// <param name="itemname">The name of each item node</param>
        /// <param name="keystringifier">Function to convert the key to a string for storage.</param>
        /// <param name="valuestringifier">Function to convert the value to a string for storage.</param>
        /// <param name="writeIfEmpty">Flag to say whether to still write the Xml when there are no items.</param>
        public static void WriteXml<TKey, TValue>(this IDictionary<TKey, TValue> dict, XmlWriter writer, string collectionname, string itemname, Func<TKey,string> keystringifier, Func<TValue, string> valuestringifier, bool writeIfEmpty = false)
        {
            if (dict.Count == 0 && !writeIfEmpty)
                return;

            writer.WriteStartElement(collectionname);
            foreach (var element in dict)
            {
                writer.WriteStartElement(itemname);
                // Key and value go in the attributes "key" and "val" of an otherwise empty
                // element, one element per entry.
                writer.WriteAttributeString("key", keystringifier(element.Key));
                writer.WriteAttributeString("val", valuestringifier(element.Value));
                writer.WriteEndElement();
            }
            writer.WriteEndElement();
        }


        /// <summary>
        /// ReadXml extension for a dictionary of strings with strings for key and value.
        /// </summary>
        /// <param name="dict">The dictionary being populated.</param>
        /// <param name="reader">The Xml stream reader.</param>
        /// <param name="collectionname">The name of the objects Xml dictionary node.</param>
        /// <param name="itemname">The node name for each item</param>
        public static void ReadXml(this IDictionary<string, string> dict, XmlReader reader, string collectionname, string itemname)
        {
            dict.ReadXml(reader, collectionname, itemname, StringToString, StringToString);
        }

        /// <summary>
        /// ReadXml extension for a dictionary whose keys and values are stored as strings.
        /// </summary>
        /// <param name="dict">The dictionary being populated.</param>
        /// <param name="reader">The Xml stream reader.</param>
        /// <param name="collectionname">The name of the objects Xml dictionary node.</param>
        /// <param name="itemname">The node name for each item</param>
        /// <param name="keydestringifier">Function to convert string back into the key type.</param>
        /// <param name="valuedestringifier">Function to convert string back into the value type.</param>
        public static void ReadXml<TKey, TValue>(this IDictionary<TKey, TValue> dict, XmlReader reader, string collectionname, string itemname, Func<string, TKey> keydestringifier, Func<string, TValue> valuedestringifier)
        {
            if (reader.LocalName != collectionname)
                throw new Exception("Unexpected Node");

            dict.Clear();
            if (reader.IsEmptyElement)
            {
                reader.Read();
                return;
            }

            reader.Read();
            while (reader.LocalName != collectionname)
            {
                if (reader.LocalName == itemname)
                {
                    // A missing attribute gives null to the destringifier, so a custom
                    // destringifier has to accept null.
                    var key = keydestringifier(reader.GetAttribute("key"));
                    var value = valuedestringifier(reader.GetAttribute("val"));
                    // Duplicate keys in the file make Add throw.
                    dict.Add(key, value);
                    // Only attributes are read, so a single Read moves past the item; an item with
                    // child content would leave the reader inside it and the next pass would skip
                    // those children one by one.
                    reader.Read();
                }
                else
                    reader.Skip();
            }
            reader.Read();
        }


        /// <summary>
        /// WriteXml extension for a dictionary of type object.
        /// </summary>
        /// <param name="dict">The dictionary to write</param>
        /// <param name="writer">The Xml stream writer.</param>
        /// <param name="collectionname">The name of the objects Xml dictionary node.</param>
        public static void WriteObjectsXml(this IDictionary<string, object> dict, XmlWriter writer, string collectionname)
        {
            // Keys and values are copied out first so the callback below can pair each written
            // element with its key by position.
            var keys = dict.Keys.ToArray();
            var objs = keys.Select(key => dict[key]).ToArray();
            int keyIdx = 0;
            // The callback runs once per element, in the same order as objs, so keyIdx follows the
            // element being written. The key attribute has to be written right after the element
            // is opened, before any text content.
            objs.WriteObjectsXml(writer, collectionname, () => { writer.WriteAttributeString("key", keys[keyIdx++]); });
        }


        /// <summary>
        /// ReadXml extension for a dictionary of type object.
        /// </summary>
        /// <param name="dict">The dictionary to read into</param>
        /// <param name="reader">The stream reader</param>
        /// <param name="collectionname">The location of the object collection</param>
        public static void ReadObjectsXml(this IDictionary<string, object> dict, XmlReader reader, string collectionname)
        {
            var keys = new List<string>();
            var objs = new List<object>();
            // The callback runs on each "o" element before its content is read, while the reader
            // is still on the start tag and its attributes can be read; keys and objs therefore
            // stay in step by index.
            objs.ReadObjectsXml(reader, collectionname, () => { keys.Add(reader.GetAttribute("key")); });
            dict.Clear();
            for (int i = 0; i < keys.Count; i++)
            {
                // Add throws if the file holds the same key twice.
                dict.Add(keys[i], objs[i]);
            }
        }

        /// <summary>
        /// WriteXml extension for object enumerable.
        /// </summary>
        /// <param name="objs">The collection of objects to write.</param>
        /// <param name="writer">The stream writer</param>
        /// <param name="collectionname">The name of the objects Xml collection node.</param>
        /// <param name="onElement">Function to call on each element</param>
        public static void WriteObjectsXml(this IEnumerable<object> objs, XmlWriter writer, string collectionname, Action onElement = null)
        {
            writer.WriteStartElement(collectionname);
            foreach (var obj in objs)
            {
                var val = GetObjectString(obj, out var type);
                writer.WriteStartElement("o");

                // Runs after the start tag and before any content, so the callback can still add
                // attributes to this element.
                onElement?.Invoke();

                // The type code is always written, so a null object round-trips as "n" with no
                // text.
                writer.WriteAttributeString("t", type);
                if (val != null)
                    writer.WriteString(val);
                writer.WriteEndElement();
            }
            writer.WriteEndElement();
        }
        /// <summary>
        /// ReadXml extension for a list of type object.
        /// </summary>
        /// <param name="objs">List of objects</param>
        /// <param name="reader">The Xml stream reader.</param>
        /// <param name="collectionname">The name of the objects Xml collection node.</param>
        /// <param name="onElement">Function called for every read element.</param>
        public static void ReadObjectsXml(this ICollection<object> objs, XmlReader reader, string collectionname, Action onElement = null)
        {
            if (reader.LocalName != collectionname)
                throw new Exception("Unexpected Node");

            objs.Clear();
            if (reader.IsEmptyElement)
            {
                reader.Read();
                return;
            }

            reader.Read();
            while (reader.LocalName != collectionname)
            {
                if (reader.LocalName == "o")
                {
                    onElement?.Invoke();

                    var type = reader.GetAttribute("t");
                    // The type attribute is read before ReadElementContentAsString because that
                    // call moves the reader past the element.
                    var val = GetObject(reader.ReadElementContentAsString(), type);
                    objs.Add(val);
                }
                else
                    reader.Skip();
            }
            reader.Read();
        }

        /// <summary>
        /// Converts the object to a string based upon the rules below. Will throw if the type is not a recognised type.
        /// </summary>
        /// <param name="obj">The object to convert</param>
        /// <param name="type">The coded type to indicate what the resulting string was</param>
        /// <returns></returns>
        public static string GetObjectString(this object obj, out string type)
        {
            if (obj == null)
            {
                type = "n";
                return null;
            }
            if (obj is string s)
            {
                type = "s";
                return s;
            }
            // Integer types are tested separately so each round-trips as its own type, not
            // widened.
            if (obj is short sh)
            {
                type = "sh";
                return sh.ToString(CultureInfo.InvariantCulture);
            }
            if (obj is int i)
            {
                type = "i";
                return i.ToString(CultureInfo.InvariantCulture);
            }
            if (obj is long l)
            {
                type = "l";
                return l.ToString(CultureInfo.InvariantCulture);
            }
            if (obj is float f)
            {
                type = "f";
                return f.ToString(CultureInfo.InvariantCulture);
            }
            if (obj is double d)
            {
                type = "d";
                return d.ToString(CultureInfo.InvariantCulture);
            }
            if (obj is decimal dec)
            {
                type = "dec";
                return dec.ToString(CultureInfo.InvariantCulture);
            }
            if (obj is bool b)
            {
                type = "b";
                return b.ToString(CultureInfo.InvariantCulture);
            }
            if (obj is DateTime date)
            {
                type = "dt";
                // Uses the invariant general format; any fraction of a second below whole seconds
                // and the DateTimeKind are not written, so they do not round-trip.
                return date.ToString(CultureInfo.InvariantCulture);
            }
            throw new NotImplementedException($"'{obj.GetType().FullName}' is not a recognised Type.");
        }

        /// <summary>
        /// Converts the string back into the object type using the type string coded into the type paramater.
        /// </summary>
        /// <param name="val">The string version of the object</param>
        /// <param name="type">The coded object type.</param>
        /// <returns></returns>
        public static object GetObject(this string val, string type)
        {
            switch (type)
            {
                // For null the text is ignored.
                case "n": return null;
                case "s": return val;
                case "sh":return short.Parse(val, CultureInfo.InvariantCulture);
                case "i": return int.Parse(val, CultureInfo.InvariantCulture);
                case "l": return long.Parse(val, CultureInfo.InvariantCulture);
                case "f": return float.Parse(val, CultureInfo.InvariantCulture);
                case "d": return double.Parse(val, CultureInfo.InvariantCulture);
                case "dec": return decimal.Parse(val, CultureInfo.InvariantCulture);
                case "dt": return DateTime.Parse(val, CultureInfo.InvariantCulture);
                // bool.Parse accepts "True" and "False" in any letter case, which covers what
                // GetObjectString writes.
                case "b": return bool.Parse(val);
            }
            throw new NotImplementedException($"'{type}' is not a recognised type.");
        }

        /// <summary>
        /// Gets the value of this node as a float whether it has been stored with a '.' or ',' decimal separator.
        /// </summary>
        /// <param name="reader">The xml stream reader</param>
        /// <returns>The found value.</returns>
        public static float ValueAsFloatAnyLocale(this XmlReader reader)
        {
            // Parsed as double and then narrowed, so values outside float range become infinity
            // instead of throwing.
            return (float)ValueAsDoubleAnyLocale(reader);
        }


        /// <summary>
        /// Reads the value of this element as a float whether it has been stored with a '.' or ',' decimal separator.
        /// </summary>
        /// <param name="reader">The xml stream reader</param>
        /// <returns>The found value.</returns>
        public static float ReadElementContentAsFloatAnyLocale(this XmlReader reader)
        {
            return (float)ReadElementContentAsDoubleAnyLocale(reader);
        }

        /// <summary>
        /// Gets the value of this node as a double whether it has been stored with a '.' or ',' decimal separator.
        /// </summary>
        /// <param name="reader">The xml stream reader</param>
        /// <returns>The found value.</returns>
        public static double ValueAsDoubleAnyLocale(this XmlReader reader)
        {
            return DoubleFromStringAnyLocale(reader.Value);
        }

        /// <summary>
        /// Reads the value of this element as a double whether it has been stored with a '.' or ',' decimal separator.
        /// </summary>
        /// <param name="reader">The xml stream reader</param>
        /// <returns>The found value.</returns>
        public static double ReadElementContentAsDoubleAnyLocale(this XmlReader reader)
        {
            return DoubleFromStringAnyLocale(reader.ReadElementContentAsString());
        }

        /// <summary>
        /// Every comma becomes a dot before an invariant parse, so "1,5" and "1.5" both give 1.5. A
        /// value with thousands separators, such as "1,234.5", becomes "1.234.5" and fails to
        /// parse.
        /// </summary>
        private static double DoubleFromStringAnyLocale(string s)
        {
            return Double.Parse(s.Replace(',', '.'), CultureInfo.InvariantCulture);
        }


        /// <summary>
        /// Writes a dictionary of variables where the key might not be same as the name.
        /// </summary>
        /// <param name="writer">The xml stream writer</param>
        /// <param name="dict">The dictionary to write from</param>
        /// <param name="names">Collection name</param>
        public static void WriteVariableDictionary(this XmlWriter writer, IDictionary<string, IVariable> dict, string names)
        {
            writer.WriteStartElement(names);
            foreach (var kvp in dict)
            {
                // The dictionary key is passed as the written name, because a variable's key can
                // differ from its own Name.
                kvp.Value.WriteXml(writer, kvp.Key);
            }
            writer.WriteEndElement();
        }

        /// <summary>
        /// Reads a dictionary of varaibles keyed by the name stored in each Variable.
        /// </summary>
        /// <param name="so">The serializable object that this dictionary relates to</param>
        /// <param name="reader">The xml stream reader</param>
        /// <param name="dict">The dictionary to read data into</param>
        /// <param name="names">Collection name</param>
        public static void ReadVariableDictionary(this SerialisableObject so, XmlReader reader, IDictionary<string, IVariable> dict, string names)
        {
            dict.Clear();
            // Unlike the other readers, this one does not check the element name; the reader must
            // already be on the collection element.
            if (reader.IsEmptyElement)
            {
                reader.Read();
                return;
            }

            reader.Read();
            while (reader.LocalName != names)
            {
                // ReadUnknownElement must advance the reader on every call, or this loop never
                // ends.
                var obj = so.ReadUnknownElement(reader);
                if (obj is IVariable v)
                    dict[v.Name] = v;
            }
            reader.Read();
        }


        /// <summary>
        /// Writes the list of IVariables with the collection name using the IVariable expection to have its own names
        /// </summary>
        /// <typeparam name="T">The ivariable type</typeparam>
        /// <param name="variables">The list being written</param>
        /// <param name="writer">The xml stream writer</param>
        /// <param name="collectionname">The name of the collections element</param>
        public static void WriteXml<T>(this List<T> variables, XmlWriter writer, string collectionname)
            where T : IVariable
        {
            writer.WriteStartElement(collectionname);
            foreach (var v in variables)
            {
                v.WriteXml(writer);
            }
            writer.WriteEndElement();
        }

        /// <summary>
        /// Reads a collection of ivariables.
        /// </summary>
        /// <typeparam name="T">The ivariable type</typeparam>
        /// <param name="variables">The list being read into</param>
        /// <param name="so">The serializable object that this list relates to</param>
        /// <param name="reader">The xml stream reader</param>
        /// <param name="collectionname">The name of the collections element</param>
        public static void ReadXml<T>(this List<T> variables, SerialisableObject so, XmlReader reader, string collectionname)
            where T : IVariable
        {
            variables.Clear();
            if (reader.IsEmptyElement)
            {
                reader.Read();
                return;
            }

            reader.Read();
            while (reader.LocalName != collectionname)
            {
                var obj = so.ReadUnknownElement(reader);
                // Elements that read back as a type other than T are dropped without error.
                if (obj is T v)
                    variables.Add(v);
            }
            reader.Read();
        }

    }

    /// <summary>
    /// Generic version of our Xml serialiseable object handler base classes. Can be used as an alternative to having to declare the New method.
    /// </summary>
    /// <typeparam name="T">The type this collection is for</typeparam>
    public abstract class SerialisableObjectCollection<T> : SerialisableAbstractObjectCollection<T>
        where T: ISerialisableObject, new()
    {
        /// <summary>
        /// We need to specify the Xml Node name that contains the collcetion.
        /// </summary>
        /// <param name="XmlNodeName">The name of the XML node containing the collection.</param>
        public SerialisableObjectCollection(string XmlNodeName) :  base(XmlNodeName) { }

        /// <summary>
        /// Every item is created with the parameterless constructor; the reader is not consulted to
        /// choose a subtype.
        /// </summary>
        protected override T New(XmlReader reader)
        {
            return new T();
        }

    }


    /// <summary>
    /// An attribute to allow a class or property to denote as being serialisable by the auto serilaisation object ReadXml/WriteXml methods.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Property, AllowMultiple = true)]
    public class SerialisationHelper : Attribute
    {

        /// <summary>
        /// Constructor to setup attribute values.
        /// </summary>
        /// <param name="xmlName">Optional Xml name to use instead of the default i.e. Property Name. If you need a property name that doesn't map to a valid C# name.</param>
        /// <param name="description">Optional description text.</param>
        /// <param name="isAttrbiute">Flag to control whether the property is wriiten as an Xml attribute or Element. Defaults to Element because it's safer.</param>
        /// <param name="dataType">Optional data type.</param>
        public SerialisationHelper(string xmlName = null, string description = null, bool isAttrbiute = false, Type dataType = null)
        {
            XmlName = xmlName;
            Description = description;
            IsAttribute = isAttrbiute;
            DataType = dataType;
        }

        /// <summary>
        /// Optional xml name to use instead of the default i.e. Property Name.
        /// </summary>
        /// <remarks>If you need a property name that doesn't map to a valid C# name.</remarks>
        public string XmlName { get; private set; }

        /// <summary>
        /// Optional description text.
        /// </summary>
        public string Description { get; private set; }

        /// <summary>
        /// Flag to say whether the property is wriiten as an Xml attribute or Element. Defaults to Element because it's safer.
        /// </summary>
        public bool IsAttribute { get; private set; }

        /// <summary>
        /// If you want to type it.
        /// </summary>
        public Type DataType { get; private set; }

    }

}
