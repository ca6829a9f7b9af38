/*
 * Represents one output of a display object: a tabular column and a range. It is serialised as an
 * output element with a column child and an outputrange element. OutputCollection wraps a list of
 * them under an outputs element.
 */
using System;
using System.Linq;
using System.Xml;
using TalmeVio.Xml.Serialization;

namespace TalmeVio.Model.PowerBI
{
    public class Output : SerialisableObject
    {
        public Data.TabularDefinition.Column Column { get; set; }
        public Range Range { get; set; }

        #region Xml
        public override void WriteXml(XmlWriter writer)
        {
            writer.WriteStartElement("output");

            writer.WriteStartElement("column");
            this.Column.WriteXml(writer);
            writer.WriteEndElement();

            // The range goes through the workbook helper under the name outputrange, which is the
            // name ReadXml matches.
            Workbook.WriteRangeElementWithName(writer, this.Range, "outputrange");

            writer.WriteEndElement();
        }
        public override void ReadXml(XmlReader reader)
        {
            if (reader.LocalName != "output")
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
                        case "output":
                            finished = true;
                            reader.Read();
                            break;

                        case "column":
                            reader.Read();
                            // Same pattern as Filter: step into the column wrapper, create and
                            // read the column, then step past the closing column tag.
                            this.Column = Data.TabularDefinition.ColumnCollection.CreateNewColumn(reader);
                            this.Column.ReadXml(reader);
                            reader.Read();
                            break;

                        case "outputrange":
                            // No Read follows here, so the loop depends on the workbook helper
                            // leaving the reader past the outputrange element. ReadUnknownElement
                            // is passed in for the helper to use.
                            Range = Workbook.ReadRangeElementWithName(reader, "outputrange", ReadUnknownElement);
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

    public class OutputCollection : SerialisableObjectCollection<Output>
    {
        public OutputCollection() : base("outputs") { }
    }
}
