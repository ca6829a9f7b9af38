using System;
using System.Collections.Generic;
using System.Xml;
using System.Xml.Schema;
using System.Xml.Serialization;
using TalmeVio.Xml.Serialization;

namespace TalmeVio
{
    /// <summary>
    /// Abstract variable class.
    /// Provides basic abstraction for holding any type of variable
    /// This can be converted to an XML description, which will allow the variable to be persisted.
    /// </summary>
    public abstract class Variable<T> : SerialisableObject, IVariable<T>
    {
        /// <summary>
        /// The generic string name of the type, used to create the XML.
        /// </summary>
        protected abstract string TypeString { get; }

        /// <summary>
        /// Read the body of the variable from the xml.
        /// </summary>
        /// <param name="reader">The XmlReader at the value node.</param>
        protected abstract void ReadValue(XmlReader reader);

        protected abstract void WriteValue(XmlWriter writer);

        private T _value;

        /// <summary>
        /// Create a new variable with no default value.
        /// </summary>
        public Variable() { }

        /// <summary>
        /// Create a new variable with the given value.
        /// </summary>
        /// <param name="value">The default value of the variable.</param>
        public Variable(T value) { Value = value; }

        /// <summary>
        /// Defined in IVariable.
        /// </summary>
        public string Name { get; set; }

        /// A typed definition of the current value.
        public T Value
        {
            get { return _value; }
            set
            {
                _value = value;
            }
        }

        /// <summary>
        /// Defined in IVariable
        /// </summary>
        public object BoxedValue { get { return Value; } }

        /// <summary>
        /// Defined in IVariable
        /// </summary>
        public object UnderlyingValue { get { return Value; } }

        /// <summary>
        /// Defined in IVariable
        /// </summary>
        public string FormattedValue { get { return this.GetFormattedValue(); } }

        /// <summary>
        /// Create an XML node representation of this variable.
        /// </summary>
        /// <param name="writer">The XmlWriter to write the variable to.</param>
        public override void WriteXml(XmlWriter writer)
        {
            WriteXml(writer, Name);
        }

        public void WriteXml(XmlWriter writer, string VariableName)
        {
            writer.WriteStartElement("variable");

            // ReadXml reads back only the name. The type attribute is not checked there.
            writer.WriteAttributeString("type", TypeString);
            writer.WriteAttributeString("name", VariableName);

            WriteValue(writer);

            writer.WriteEndElement();
        }

        /// <summary>
        /// Read the variable from the Xml.
        /// </summary>
        /// <param name="reader">The reader passed to us by the serialisation framework at the start of the node.</param>
        public override void ReadXml(XmlReader reader)
        {
            if (reader.LocalName != "variable")
                throw new Exception("Unexpected Node");

            // Must be captured before moving onto the attributes, because IsEmptyElement is false
            // while positioned on an attribute.
            var isempty = reader.IsEmptyElement;
            while (reader.MoveToNextAttribute())
            {
                switch (reader.Name)
                {
                    case "name": Name = reader.Value; break;
                }
            }

            // A self-closing variable has no value element, so Value keeps whatever it held
            // before.
            if (isempty)
            {
                reader.Read();
                return;
            }

            // Moves from the attributes to the first child node.
            reader.Read();

            // The loop leaves only on the closing variable tag. ReadValue must move the reader
            // past its value element, or that element is read again.
            while (true)
            {
                switch (reader.LocalName)
                {
                    case "variable":
                        // Consumes the end tag so the caller's reader sits on the following node.
                        reader.Read();
                        return;
                    case "value":
                        ReadValue(reader);
                        break;
                    default:
                        reader.Skip();
                        break;
                }
            }
        }
        public override string ToString()
        {
            return (null != Value) ? Value.ToString() : null;
        }

    }

    /// <summary>
    /// A value, represented by an array of nested objects.
    /// </summary>
    public abstract class VariableArray<T> : Variable<T[]>
    {
        protected abstract string ToString(T t);
        protected abstract T FromString(string s);

        public VariableArray() { }

        public VariableArray(T[] value) : base(value) { }

        protected override void ReadValue(XmlReader reader)
        {
            if (reader.LocalName != "value")
                throw new Exception("Unexpected Node");

            List<T> vals = new List<T>();
            vals.ReadXml(reader, "value", "val", FromString);
            Value = vals.ToArray();
        }

        protected override void WriteValue(XmlWriter writer)
        {
            var items = Value;
            // A null array writes no value element, so reading it back never calls ReadValue.
            if (items == null)
                return;

            items.WriteXml(writer, "value", "val", ToString, true);
        }
    }

    /// <summary>
    /// Multidimensional arrays, currently limited to 2, represented by a nested array of values.
    /// </summary>
    public abstract class VariableArray2D<T> : Variable<T[,]>
    {
        protected abstract string ToString(T t);
        protected abstract T FromString(string s);

        public VariableArray2D() { }

        public VariableArray2D(T[,] value) : base(value) { }

        /// <summary>
        /// Expects &lt;value l0="rows" l1="cols"&gt;&lt;arrayvalue&gt; with the val items in
        /// row-major order. A missing l0 or l1 counts as 0.
        /// </summary>
        protected override void ReadValue(XmlReader reader)
        {
            if (reader.LocalName != "value")
                throw new Exception("Unexpected Node");

            // Captured before the attributes are visited, for the same reason as in
            // Variable.ReadXml.
            var isempty = reader.IsEmptyElement;
            int l0 = 0, l1 = 0; ;
            while (reader.MoveToNextAttribute())
            {
                switch (reader.Name)
                {
                    case "l0": l0 = int.Parse(reader.Value, System.Globalization.CultureInfo.InvariantCulture); break;
                    case "l1": l1 = int.Parse(reader.Value, System.Globalization.CultureInfo.InvariantCulture); break;
                }
            }

            if (isempty)
            {
                Value = new T[l0, l1];
                reader.Read();
                return;
            }

            reader.Read();

            while (true)
            {
                switch (reader.LocalName)
                {
                    case "value":
                        reader.Read();
                        return;
                    case "arrayvalue":
                        {
                            if (l0 < 0 || l1 < 0)
                                throw new Exception("Unexpected array dimensions");

                            // Multiplied as long so it cannot wrap. For example, 65536 × 65536 is
                            // 2^32, which would be 0 in int.
                            long total = (long)l0 * l1;
                            List<T> vals = new List<T>();
                            if (total > 0)
                            {
                                vals.ReadXml(reader, "arrayvalue", "val", FromString);
                                // The item count must equal l0 × l1 exactly. A 2 × 3 grid needs 6
                                // vals.
                                if (vals.Count != total)
                                    throw new Exception("Unexpected array dimensions");
                            }
                            else
                            {
                                reader.Skip();
                            }

                            T[,] arrayvals = new T[l0, l1];
                            for (int i = 0; i < vals.Count; i++)
                            {
                                // Row-major unflattening. With l1 = 3, i = 4 goes to [1, 1]. vals
                                // is non-empty only when total > 0, so l1 is never 0 here.
                                arrayvals[i / l1, i % l1] = vals[i];
                            }
                            Value = arrayvals;
                        }
                        break;
                    default:
                        reader.Skip();
                        break;
                }
            }
        }

        /// <summary>
        /// A null grid writes nothing. An empty grid writes l0 and l1 without an arrayvalue, so a 0
        /// × 5 shape survives the round trip.
        /// </summary>
        protected override void WriteValue(XmlWriter writer)
        {
            var items = Value;

            if (items != null)
            {
                var l0 = items.GetLength(0);
                var l1 = items.GetLength(1);

                writer.WriteStartElement("value");
                // Invariant culture matches the int.Parse on the read side.
                writer.WriteAttributeString("l0", l0.ToString(System.Globalization.CultureInfo.InvariantCulture));
                writer.WriteAttributeString("l1", l1.ToString(System.Globalization.CultureInfo.InvariantCulture));

                T[] arrayvals = new T[items.Length];

                if (arrayvals.Length > 0)
                {
                    // Flattens in the same row-major order the reader expects. Length > 0 implies
                    // l1 > 0, so the division is safe. For a 2 × 3 grid, [1, 0] becomes index 3.
                    for (int i = 0; i < arrayvals.Length; i++)
                    {
                        arrayvals[i] = items[i / l1, i % l1];
                    }
                    arrayvals.WriteXml(writer, "arrayvalue", "val", ToString, true);
                }
                writer.WriteEndElement();
            }
        }
    }
}
