/*
 * Reads and writes an xl3setproperty element. Its row, column, formula, object type, object ID and
 * property values are all held as attributes. On reading, any child content is skipped, and on
 * writing, none is produced.
 */
using System;
using System.Linq;
using System.Xml;
using TalmeVio.Xml.Serialization;

namespace TalmeVio.Web.Mvc.Model
{
    public class XL3SetPropertyFunction : Function
    {
        public String ObjectType { get; set; }

        public String ObjectID { get; set; }

        public String Property { get; set; }

        #region ISerialisable Members

        public override void ReadXml(System.Xml.XmlReader reader)
        {
            if (reader.LocalName != "xl3setproperty")
            {
                throw new Exception("Unexpected Node");
            }

            // IsEmptyElement must be read before the attribute loop. Once the reader sits on an
            // attribute, IsEmptyElement reports false, and the empty case would be missed.
            var isEmpty = reader.IsEmptyElement;

           while (reader.MoveToNextAttribute())
            {
                // Unknown attribute names match no case and are ignored. Row and col go through
                // Convert.ToInt32, so a non-numeric value throws FormatException.
                switch (reader.Name)
                {
                    case "row":
                        this.Row = Convert.ToInt32(reader.Value);
                        break;

                    case "col":
                        this.Column = Convert.ToInt32(reader.Value);
                        break;

                    case "formula":
                        this.Formula = reader.Value;
                        break;

                    case "objecttype":
                        this.ObjectType = reader.Value;
                        break;

                    case "objectid":
                        this.ObjectID = reader.Value;
                        break;

                    case "property":
                        this.Property = reader.Value;
                        break;
                }
            }

           // The reader is still on an attribute at this point. Calling Read moves it to the node
           // after the element, so an empty element is fully consumed.
           if (isEmpty)
           {
               reader.Read();
               return;
           }

           reader.Read();

           // Every child node is skipped until the reader reaches the closing xl3setproperty tag.
           // The final Read then moves past that tag.
           while (!(reader.LocalName == "xl3setproperty"))
           {
               reader.Skip();
           }

           reader.Read();
        }

        public override void WriteXml(System.Xml.XmlWriter writer)
        {
            // Only attributes are written, so the element is always empty, and reading it takes
            // the isEmpty path.
            writer.WriteStartElement("xl3setproperty");
            writer.WriteAttributeString("row", this.Row.ToString());
            writer.WriteAttributeString("col", this.Column.ToString());
            writer.WriteAttributeString("formula", this.Formula);
            writer.WriteAttributeString("objecttype", this.ObjectType);
            writer.WriteAttributeString("objectid", this.ObjectID);
            writer.WriteAttributeString("property", this.Property);
            writer.WriteEndElement();
        }

        #endregion
    }
}
