/*
 * Holds a table column's header name and the kind of values under it, and round-trips both as a
 * field element whose name and datatype attributes carry the name and the enum member's name.
 */
using System;
using System.Diagnostics;
using System.Xml;
using TalmeVio.Xml.Serialization;

namespace TalmeVio.Model.CubeDefinition
{
    /// <summary>
    /// A column of a worksheet table that a cube is built from: its header name and the kind of
    /// values found under it.
    /// </summary>
    [DebuggerDisplay("{Name}")]
    public class Field : SerialisableObject
    {
        public enum DataTypes
        {
            Text,
            Number,
            Percent,
            Date,
            Time,
            YearMonth,
            Int64,
            Double
        }

        public string Name { get; set; }
        public DataTypes DataType { get; set; }

        public override void WriteXml(XmlWriter writer)
        {
            writer.WriteStartElement("field");
            writer.WriteAttributeString("name", Name);
            writer.WriteAttributeString("datatype", DataType.ToString());
            writer.WriteEndElement();
        }

        public override void ReadXml(XmlReader reader)
        {
            if (reader.LocalName != "field") throw new Exception("Unexpected Node");

            // Read before moving onto the attributes, because on an attribute node IsEmptyElement
            // no longer describes the element.
            bool isEmpty = reader.IsEmptyElement;
            while (reader.MoveToNextAttribute())
                switch (reader.Name)
                {
                    case "name":
                        Name = reader.Value;
                        break;
                    case "datatype":
                        DataType = reader.Value.ParseEnum<DataTypes>();
                        break;
                }
            // Reading on from the attributes moves past the start tag, so a self-closing element
            // is fully consumed here.
            reader.Read();
            if (isEmpty) return;

            while (reader.LocalName != "field") reader.Skip();
            reader.Read();
        }
    }
}
