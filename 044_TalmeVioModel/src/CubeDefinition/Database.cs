/*
 * Ties a cube definition to the data source it is built from, an optional writeback source and a
 * server version, and stores them as one database element. Both sources are written inside
 * datasource and writebacksource wrapper elements through IXmlSerializable. On reading, the only
 * child recognised inside a wrapper is worksheettable, which becomes a WorksheetTable; the cube
 * element is passed to a new Cube.
 */
using System;
using System.IO.Packaging;
using System.Xml;
using System.Xml.Serialization;
using TalmeVio.Data;
using TalmeVio.Xml.Serialization;

namespace TalmeVio.Model.CubeDefinition
{
    public class Database : SerialisableObject
    {
        public Cube Cube { get; set; }

        public IDataSource DataSource { get; set; }

        public IDataSource WritebackSource { get; set; }
        public Version ServerVersion { get; set; }

        public override void WriteXml(XmlWriter writer)
        {
            writer.WriteStartElement("database");
            // ServerVersion, Cube and DataSource are used without null checks, so all three must
            // be set before writing; WritebackSource is optional and its wrapper is omitted when
            // it is null.
            writer.WriteAttributeString("servertype", this.ServerVersion.ToString());
            this.Cube.WriteXml(writer);
            writer.WriteStartElement("datasource");
            ((IXmlSerializable)this.DataSource).WriteXml(writer);
            writer.WriteEndElement();
            if (this.WritebackSource != null)
            {
                writer.WriteStartElement("writebacksource");
                ((IXmlSerializable)this.WritebackSource).WriteXml(writer);
                writer.WriteEndElement();
            }
            writer.WriteEndElement();
        }

        public override void ReadXml(XmlReader reader)
        {
            if (reader.LocalName != "database") throw new Exception("Unexpected Node");

            bool isEmpty = reader.IsEmptyElement;
            while (reader.MoveToNextAttribute())
                switch (reader.Name)
                {
                    case "servertype":
                        // Version parses dotted numbers such as "15.0" (Major 15, Minor 0) and
                        // throws on text that is not in that form.
                        this.ServerVersion = new Version(reader.Value);
                        break;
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
                    case "database":
                        reader.Read();
                        return;
                    case "cube":
                        this.Cube = new Cube();
                        this.Cube.ReadXml(reader);
                        break;
                    case "datasource":
                        // Steps from the wrapper's start tag onto its first child; the branches
                        // below assume that child is the only one.
                        reader.Read();
                        if (reader.LocalName == "worksheettable")
                        {
                            this.DataSource = new WorksheetTable();
                            ((IXmlSerializable)this.DataSource).ReadXml(reader);

                            // WorksheetTable.ReadXml leaves the reader on the wrapper's end tag,
                            // and this Read moves past it.
                            reader.Read();
                        }
                        else
                        {
                            // Any other child leaves DataSource unchanged: Skip passes the child
                            // and Read passes the wrapper's end tag.
                            reader.Skip();
                            reader.Read();
                        }
                        break;

                    case "writebacksource":
                        reader.Read();
                        if (reader.LocalName == "worksheettable")
                        {
                            this.WritebackSource = new WorksheetTable();
                            ((IXmlSerializable)this.WritebackSource).ReadXml(reader);

                            reader.Read();
                        }
                        else
                        {
                            reader.Skip();
                            reader.Read();
                        }
                        break;

                    default:
                        reader.Skip();
                        break;
                }
            }
        }
    }
}
