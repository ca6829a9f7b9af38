/*
 * Describes sorting the children under each parent at a named level, stored as a cupsort element
 * that holds the level and a dir variable. Unlike the tuple-based sets, ReadXml reads no
 * attributes and has no tuple to parse.
 */
using System;
using MDX = TalmeVio.Data.ReportDefinition;
using TalmeVio.Xml.Serialization;
using System.Xml;

namespace TalmeVio.Model.DataModel
{
    public class ChildrenUnderParentSorting : ClientSetBase, IChildrenUnderParentClientSet, IClientSorting
    {
        /// <summary>
        /// Not initialised; it stays null until a dir variable is read or the caller assigns one.
        /// </summary>
        public IVariable<SortingDirection> Direction { get; set; }
        public string Level { get; set; }

        public override void WriteXml(XmlWriter writer)
        {
            writer.WriteStartElement("cupsort");
            this.WriteXmlElements(writer, (IChildrenUnderParentClientSet)this);
            this.WriteXmlElements(writer, (IClientSorting)this);
            writer.WriteEndElement();
        }

        public override void ReadXml(XmlReader reader)
        {
            if (reader.LocalName != "cupsort")
            {
                throw new Exception("Unexpected Node");
            }
            // Tested directly because no attribute loop has moved the reader off the element node.
            if (reader.IsEmptyElement)
            {
                reader.Read();
                return;
            }
            reader.Read();
            // Exits only on the closing cupsort tag; level is read as string content, and every
            // other element goes through ReadUnknownElement.
            while (true)
            {
                switch (reader.LocalName)
                {
                    case "cupsort":
                        reader.Read();
                        return;

                    case "level":
                        this.Level = reader.ReadElementContentAsString();
                        continue;

                    default:
                        if (ReadUnknownElement(reader) is IVariable uevar)
                        {
                            switch (uevar.Name)
                            {
                                case "dir":
                                    this.Direction = uevar as IVariable<SortingDirection>;
                                    // Variables with any other name are consumed and dropped.
                                    break;
                            }
                        }
                        continue;
                }
            }
        }
    }
}
