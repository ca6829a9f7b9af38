/*
 * A named variable setting saved as a "dbvariable" element. It holds an include flag, a comparison
 * operator, up to two values and a flag for using the current database value. A new instance
 * starts included, with EqualTo and no values. The plain settings are text children, and the
 * variable-valued ones are read back by their variable name. Clone shares every variable object
 * with the original.
 */
using System;
using System.Xml;
using TalmeVio.Xml.Serialization;

namespace TalmeVio.Data.ReportDefinition
{
    public class Variable : SerialisableObject
    {
        public Variable()
        {
            Include = new BoolVariable(true);
            Comparison = new ComparisonOperatorVariable(ComparisonOperators.EqualTo);
        }

        public string Name { get; set; }
        public IVariable<bool> Include { get; set; }
        public IVariable<ComparisonOperators> Comparison { get; set; }
        public IVariable Value { get; set; }

        public IVariable Value2 { get; set; }

        public bool UseCurrentDatabaseValue { get; set; }

        /// <summary>
        /// A value counts as defined only when its variable is non-null. The parameter name shadows
        /// the property of the same name.
        /// </summary>
        private static bool IsValueDefined(IVariable Value)
        {
            return (Value != null);
        }

        public bool ValueDefined => IsValueDefined(Value);

        /// <summary>
        /// Null when no value is set, rather than an empty array.
        /// </summary>
        public Array ValueArray => Value?.GetValuesArray();

        public bool Value2Defined => IsValueDefined(Value2);

        public Array Value2Array => Value2?.GetValuesArray();

        public override void WriteXml(XmlWriter writer)
        {
            writer.WriteStartElement("dbvariable");

            writer.WriteElementString("name", Name);
            // Written with BoolToString and read back with IsTrue.
            writer.WriteElementString("usecurrdbval", BoolToString(UseCurrentDatabaseValue));

            Include.WriteXml(writer, "include");
            Comparison.WriteXml(writer, "comparison");
            // Null values are omitted, so on a fresh instance they read back as null.
            Value?.WriteXml(writer, "value");
            Value2?.WriteXml(writer, "value2");

            writer.WriteEndElement();
        }

        /// <summary>
        /// Expects the reader on the dbvariable start tag and consumes through its end tag. Include
        /// and Comparison keep their constructor defaults if their elements are absent. A variable
        /// of the wrong type becomes null through the as cast.
        /// </summary>
        public override void ReadXml(XmlReader reader)
        {
            if (reader.LocalName != "dbvariable")
                throw new Exception("Unexpected Node");

            if (reader.IsEmptyElement)
            {
                reader.Read();
                return;
            }
            reader.Read();
            while (true)
            {
                switch (reader.LocalName)
                {
                    case "dbvariable":
                        reader.Read();
                        return;

                    case "name":
                        Name = reader.ReadElementContentAsString();
                        break;

                    case "usecurrdbval":
                        UseCurrentDatabaseValue = IsTrue(reader.ReadElementContentAsString());
                        break;

                    default:
                        {
                            if (ReadUnknownElement(reader) is IVariable v)
                            {
                                switch (v.Name)
                                {
                                    case "include":
                                        Include = v as IVariable<bool>;
                                        break;

                                    case "comparison":
                                        Comparison = v as IVariable<ComparisonOperators>;
                                        break;

                                    case "value":
                                        Value = v;
                                        break;

                                    case "value2":
                                        Value2 = v;
                                        break;
                                }
                            }
                        }
                        break;
                }
            }
        }

        /// <summary>
        /// The clone refers to the same variable objects, so a change made inside one of them is
        /// seen by both.
        /// </summary>
        public Variable Clone()
        {
            return new Variable
            {
                Name = Name,
                Include = Include,
                Comparison = Comparison,
                Value = Value,
                Value2 = Value2,
                UseCurrentDatabaseValue = UseCurrentDatabaseValue,
            };
        }
    }
}
