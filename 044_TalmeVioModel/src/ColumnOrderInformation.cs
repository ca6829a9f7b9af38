/*
 * Records whether a custom column order is on and which column names are visible, and saves them
 * as a colorderinfo element with an enabled attribute and a nested columns list. The list is
 * created once and filled in place on load. Table reads and writes this object under the
 * colorderinfo name.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using TalmeVio.Xml.Serialization;

namespace TalmeVio.Model
{
    public partial class Table
    {
        public class ColumnOrderInformation : SerialisableObject
        {
            public ColumnOrderInformation()
            {
                Enabled = false;
                // The setter is private, so this list instance lasts as long as the object and
                // ReadXml fills it rather than replacing it.
                VisibleColumns = new List<string>();
            }

            public bool Enabled
            {
                get;
                set;
            }

            public List<string> VisibleColumns
            {
                get;
                private set;
            }

            public override void WriteXml(XmlWriter writer)
            {
                writer.WriteStartElement("colorderinfo");

                writer.WriteAttributeString("enabled", BoolToString(Enabled));

                // The container and item names given here must match those in ReadXml, or the list
                // will not load back.
                VisibleColumns.WriteXml(writer, "columns", "column");
                
                writer.WriteEndElement();
            }

            public override void ReadXml(XmlReader reader)
            {
                if (reader.LocalName != "colorderinfo")
                    throw new Exception("Unexpected Node");

                bool isEmptyElement = reader.IsEmptyElement;

                while (reader.MoveToNextAttribute())
                {
                    switch (reader.Name)
                    {
                        case "enabled":
                            Enabled = IsTrue(reader.Value);
                            break;
                    }
                }

                if (isEmptyElement) reader.Read();
                else
                {
                    // Steps from the attribute into the content. The columns child is read into
                    // VisibleColumns, other children are skipped, and the closing colorderinfo tag
                    // is read past before returning.
                    reader.Read();
                    while (true)
                    {
                        switch (reader.LocalName)
                        {
                            case "columns":
                                VisibleColumns.ReadXml(reader, "columns", "column");
                                break;
                            case "colorderinfo":
                                reader.Read();
                                return;
                            default:
                                reader.Skip();
                                break;
                        }
                    }
                }
            }
        }
    }
}
