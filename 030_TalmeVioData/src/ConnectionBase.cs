/*
 * Reads and writes connection property dictionaries as XML in two forms. In props, each prop child
 * carries name and value attributes; in propvars, each prop child has a name attribute and a child
 * variable named value. ReadProperties picks the form from the current element's name and drives
 * one shared reading loop with the matching per-entry reader. WriteProperties picks the form by
 * overload and drives one shared writer. The reader empties the dictionary first, and the writer
 * leaves out non-persisted keys while persisting.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using TalmeVio.Collections;
using TalmeVio.Xml.Serialization;

namespace TalmeVio.Data
{
    /// <summary>
    /// Derived connection types call these from their own ReadXml and WriteXml, passing in the
    /// dictionary to fill or write.
    /// </summary>
    public abstract class ConnectionBase : SerialisableObject
    {
        protected void ReadProperties(ISerialisableDictionary<string, string> props, XmlReader reader)
        {
            // The reader has to be on a props or propvars element. The propvars form casts the
            // dictionary to ConnectionProperties, because its entries are variables.
            if (reader.LocalName == "propvars")
            {
                this.ReadPropertiesVariable((ConnectionProperties)props, reader);
            }
            else if (reader.LocalName == "props")
            {
                this.ReadPropertiesFixed(props, reader);
            }
            else
            {
                throw new Exception("Unexpected Node");
            }
        }

        private void ReadPropertiesVariable(ConnectionProperties props, XmlReader reader)
        {
            ReadProperties<IVariable<string>>(props, reader, "propvars", this.ReadPropertyVariable);
        }

        private void ReadPropertiesFixed(ISerialisableDictionary<string, string> props, XmlReader reader)
        {
            ReadProperties<string>(props, reader, "props", ReadPropertyFixed);
        }

        /// <summary>
        /// Clears props before checking the element name, so even a rejected call leaves the
        /// dictionary empty. It reads until an end tag named props or propvars and stores each pair
        /// whose key and value are both set, a later duplicate overwriting an earlier one. A
        /// suppressedKeys element fills the non-persisted keys, and any other element is skipped.
        /// </summary>
        private static void ReadProperties<TValue>(ISerialisableDictionary<string, TValue> props, XmlReader reader, string tagName, Func<XmlReader, KeyValuePair<string, TValue>> readValue)
        {
            props.Clear();

            if (reader.LocalName != tagName)
            {
                throw new Exception("Unexpected Node");
            }

            // An empty element leaves the dictionary empty and steps past it.
            if (reader.IsEmptyElement)
            {
                reader.Read();
                return;
            }

            reader.Read();

            while (true)
            {
                string name = reader.LocalName;

                switch (name)
                {
                    case "props":
                    case "propvars":
                        reader.Read();
                        return;

                    case "suppressedKeys":
                        props.ReadNonPersistedKeys(reader, s => s);
                        break;

                    case "prop":
                        KeyValuePair<string, TValue> pair = readValue(reader);

                        if (pair.Key != null && pair.Value != null)
                        {
                            props[pair.Key] = pair.Value;
                        }

                        break;                    

                    default:
                        reader.Skip();
                        break;
                }
            }
        }

        /// <summary>
        /// Takes the name and value from the prop element's attributes, ignores any others, then
        /// moves on with one Read. A missing attribute gives a null, and the caller drops that
        /// pair.
        /// </summary>
        private static KeyValuePair<string, string> ReadPropertyFixed(XmlReader reader)
        {
            string name = null;
            string value = null;
            while (reader.MoveToNextAttribute())
            {
                switch (reader.Name)
                {
                    case "name":
                        name = reader.Value;
                        break;
                    case "value":
                        value = reader.Value;
                        break;
                }
            }

            reader.Read();

            return new KeyValuePair<string, string>(name, value);
        }

        /// <summary>
        /// A self-closing prop gives a default pair, whose null key the caller drops. Otherwise
        /// each child is read as a variable until the prop end tag. Only a variable named value is
        /// kept, and a later one replaces an earlier one.
        /// </summary>
        private KeyValuePair<string, IVariable<string>> ReadPropertyVariable(XmlReader reader)
        {
            string name = null;
            IVariable<string> value = null;

            bool isEmpty = reader.IsEmptyElement;
            while (reader.MoveToNextAttribute())
            {
                if (reader.Name == "name")
                {
                    name = reader.Value;
                }
            }

            if (isEmpty)
            {
                reader.Read();
                return new KeyValuePair<string, IVariable<string>>();
            }

            reader.Read();

            while (true)
            {
                if (reader.LocalName == "prop")
                {
                    reader.Read();
                    return new KeyValuePair<string, IVariable<string>>(name, value);
                }

                var variable = this.ReadUnknownElement(reader) as IVariable;
                if (variable.Name == "value")
                {
                    value = variable as IVariable<string>;
                }
            }
        }

        protected void WriteProperties(ConnectionProperties props, XmlWriter writer)
        {
            WriteProperties<IVariable<string>>(props, writer, "propvars", WriteProperty);
        }

        protected void WriteProperties(ISerialisableDictionary<string, string> props, XmlWriter writer)
        {
            WriteProperties<string>(props, writer, "props", WriteProperty);
        }

        /// <summary>
        /// Writes nothing when the dictionary is empty. Otherwise the non-persisted key list goes
        /// first, then each entry. While Persisting is set, entries whose keys are in that list are
        /// left out, but the list itself is still written.
        /// </summary>
        private static void WriteProperties<TValue>(ISerialisableDictionary<string,TValue> props, XmlWriter writer, string tagName, Action<KeyValuePair<string, TValue>, XmlWriter> writeValue)
        {
            if (props.Count > 0)
            {
                writer.WriteStartElement(tagName);
                props.WriteNonPersistedKeys(writer, s => s);

                foreach (KeyValuePair<string, TValue> pair in props)
                {
                    if (!Persisting || props.NonPersistedKeys == null || !props.NonPersistedKeys.Contains(pair.Key))
                    {
                        writeValue(pair, writer);
                    };
                }

                writer.WriteEndElement();
            }
        }

        /// <summary>
        /// The value variable writes its own element under the name value, which is the name
        /// ReadPropertyVariable keeps.
        /// </summary>
        private static void WriteProperty(KeyValuePair<string, IVariable<string>> pair, XmlWriter writer)
        {
            writer.WriteStartElement("prop");
            writer.WriteAttributeString("name", pair.Key);
            pair.Value.WriteXml(writer, "value");
            writer.WriteEndElement();
        }

        /// <summary>
        /// Plain form: name and value are both attributes of an empty prop element, as
        /// ReadPropertyFixed expects.
        /// </summary>
        private static void WriteProperty(KeyValuePair<string, string> pair, XmlWriter writer)
        {
            writer.WriteStartElement("prop");
            writer.WriteAttributeString("name", pair.Key);            
            writer.WriteAttributeString("value", pair.Value);
            writer.WriteEndElement();
        }
    }
}
