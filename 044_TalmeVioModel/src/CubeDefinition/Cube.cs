/*
 * Top level of a cube definition: a connection plus dimension, measure and calculated-measure
 * collections, identified by a Guid. WriteXml nests the connection and the three collection
 * elements inside a cube element in that fixed order. ReadXml accepts those children in any order
 * and hands each one to its own ReadXml, which must leave the reader after that child's end tag so
 * this loop can carry on.
 */
using System;
using System.Diagnostics;
using System.Xml;
using TalmeVio.Data;
using TalmeVio.Xml.Serialization;

namespace TalmeVio.Model.CubeDefinition
{
    [DebuggerDisplay("{Connection.Cube}")]
    public class Cube : SerialisableObject
    {
        public Cube()
        {
            // Each instance generates a fresh Guid; ReadXml replaces it only when a guid attribute
            // is present, so a cube element without one keeps the newly generated value.
            this.Guid = System.Guid.NewGuid();
            this.Dimensions = new DimensionCollection();
            this.Measures = new MeasureCollection();
            this.CalculatedMeasures = new CalculatedMeasureCollection();
        }

        public Guid Guid { get; private set; }
        public Connection Connection { get; set; }
        public DimensionCollection Dimensions { get; private set; }
        public MeasureCollection Measures { get; private set; }
        public CalculatedMeasureCollection CalculatedMeasures { get; private set; }

        public override void WriteXml(XmlWriter writer)
        {
            writer.WriteStartElement("cube");
            writer.WriteAttributeString("guid", Guid.ToString());
            // Connection is not null-checked, so it must be set before writing.
            this.Connection.WriteXml(writer);
            this.Dimensions.WriteXml(writer);
            this.Measures.WriteXml(writer);
            this.CalculatedMeasures.WriteXml(writer);
            writer.WriteEndElement();
        }

        public override void ReadXml(XmlReader reader)
        {
            if (reader.LocalName != "cube") throw new Exception("Unexpected Node");

            bool isEmpty = reader.IsEmptyElement;
            while (reader.MoveToNextAttribute())
                switch (reader.Name)
                {
                    // new Guid throws FormatException if the attribute is not a valid Guid string.
                    case "guid": this.Guid = new Guid(reader.Value); break;
                }
            if (isEmpty)
            {
                reader.Read();
                return;
            }
            reader.Read();

            while (true)
            {
                switch (reader.LocalName)
                {
                    case "cube":
                        reader.Read();
                        return;

                    case "connection":
                        // Each connection element replaces Connection with a new instance, so if
                        // there are several, the last one read wins.
                        this.Connection = new Connection();
                        this.Connection.ReadXml(reader);
                        break;

                    case "dimensions":
                        this.Dimensions.ReadXml(reader);
                        break;

                    case "measures":
                        this.Measures.ReadXml(reader);
                        break;

                    case "calculatedmeasures":
                        this.CalculatedMeasures.ReadXml(reader);
                        break;

                    default:
                        reader.Skip();
                        break;
                }
            }
        }
    }
}
