/*
 * Models a calculated member given by a plain DAX string and caption, and round-trips it as a
 * calcmember XML element. WriteXml writes the caption attribute, a dax child and the base column
 * element. ReadXml clears state, takes the caption attribute, then reads dax, column and
 * sortColumn children until its own end tag, skipping any other child whole.
 */
using System;
using System.Linq;
using System.Xml;

namespace TalmeVio.Data.TabularDefinition
{
    public class CalculatedMember : MemberColumn
    {
        public string Dax { get; set; }
        internal CalculatedMember() : base()
        {
        }
        /// <summary>
        /// Both table and column names are null; unlike CalculatedMeasure, the DAX is stored as a
        /// string, not a variable.
        /// </summary>
        public CalculatedMember(string dax, string caption) : base(null, null)
        {
            Dax = dax;
            Caption = caption;
        }

        public override void Clear()
        {
            base.Clear();

            Dax = null;
            Caption = null;
        }

        public override void WriteXml(XmlWriter writer)
        {
            writer.WriteStartElement("calcmember");
            writer.WriteAttributeString("caption", Caption);
            writer.WriteElementString("dax", Dax);
            base.WriteXml(writer);
            writer.WriteEndElement();
        }

        public override void ReadXml(XmlReader reader)
        {
            if (reader.LocalName != "calcmember")
                throw new System.Exception("Unexpected Node");

            Clear();

            // Captured before moving to the attributes, since on an attribute node IsEmptyElement
            // is false.
            var isEmptyElement = reader.IsEmptyElement;

            while (reader.MoveToNextAttribute())
            {
                switch (reader.Name)
                {
                    case "caption":
                        Caption = reader.Value;
                        break;
                }
            }

            if (isEmptyElement)
            {
                reader.Read();
                return;
            }

            reader.Read();
            while (true)
            {
                switch (reader.LocalName)
                {
                    case "calcmember":
                        reader.Read();
                        //END OF NODE, finish
                        return;
                    case "dax":
                        Dax = reader.ReadElementContentAsString();
                        continue;
                    case "column":
                        base.ReadXml(reader); //read the remaining properties in the base class
                        continue;
                    // sortColumn is read by the inherited ReadSortColumn. Like the other cases, it
                    // must leave the reader past that element for the loop to move on.
                    case "sortColumn":
                        ReadSortColumn(reader);
                        continue;
                    default:
                        reader.Skip();
                        break;
                }
            }
        }
    }
}
