/*
 * Represents one filter of a display object: a tabular column paired with a variable holding its
 * value. It is serialised as a powerbifilter element with column and value children.
 * FilterCollection wraps a list of them under a filters element.
 */
using System;
using System.Linq;
using System.Xml;
using TalmeVio.Xml.Serialization;

namespace TalmeVio.Model.PowerBI
{
    public class Filter : SerialisableObject
    {
        public TalmeVio.Data.TabularDefinition.Column Column { get; set; }
        public IVariable Value { get; set; }

        #region Xml 
        public override void WriteXml(XmlWriter writer)
        {
            writer.WriteStartElement("powerbifilter");

            writer.WriteStartElement("column");
            // Column and Value are written without null checks, so both must be set before
            // writing.
            this.Column.WriteXml(writer);
            writer.WriteEndElement();

            writer.WriteStartElement("value");
            this.Value.WriteXml(writer);
            writer.WriteEndElement();
            writer.WriteEndElement();
        }

        public override void ReadXml(XmlReader reader)
        {
            if (reader.LocalName != "powerbifilter")
                throw new Exception("Unexpected Node");

            bool isEmpty = reader.IsEmptyElement;

            if (isEmpty)
                reader.Read(); // Skip to next node
            else
            {
                reader.Read();

                bool finished = false;
                while (!finished)
                {
                    switch (reader.LocalName)
                    {
                        // The closing powerbifilter tag ends the loop and is consumed.
                        case "powerbifilter":
                            finished = true;
                            reader.Read();
                            break;

                        case "column":
                            reader.Read();
                            // The reader first moves inside the column wrapper. A column of the
                            // matching kind is then created from the current node and reads
                            // itself, and the last Read steps over the closing column tag.
                            this.Column = Data.TabularDefinition.ColumnCollection.CreateNewColumn(reader);
                            this.Column.ReadXml(reader);
                            reader.Read();
                            break;

                        case "value":
                            reader.Read();
                            // The base class resolves the variable type from the element. A result
                            // that is not an IVariable leaves Value null because of the as cast.
                            this.Value = base.ReadUnknownElement(reader) as IVariable;
                            reader.Read();
                            break;

                        default:
                            reader.Skip();
                            break;
                    }
                }
            }
        }
        #endregion
    }

    public class FilterCollection : SerialisableObjectCollection<Filter>
    {
        public FilterCollection() : base("filters") { }
    }
}
