using System;
using System.Xml;
using System.Xml.Schema;
using System.Xml.Serialization;
using TalmeVio.Xml.Serialization;
using static TalmeVio.Model.Map;

namespace TalmeVio.Excel.Model
{
    public partial class Map
    {
        public Map() { }

        public class InfoWindowShim : SerialisableObject, IInfoWindow
        {
            public InfoWindowShim() { }

            public InfoWindowShim(String type, String name)
            {
                Type = type;
                Name = name;
            }

            /// <summary>
            /// Reads only the type and name attributes; any child content is skipped and discarded.
            /// </summary>
            public override void ReadXml(XmlReader reader)
            {
                // If we are not on the correct node, Xml is junk from user - fail now.
                if (reader.LocalName != "infowindow")
                    throw new Exception("Unexpected Node");

                // Must be captured before moving onto attributes, because IsEmptyElement is no
                // longer valid for the element once the reader sits on an attribute.
                var isEmpty = reader.IsEmptyElement;
                while (reader.MoveToNextAttribute())
                {
                    switch (reader.Name)
                    {
                        case "type": Type = reader.Value; break;
                        case "name": Name = reader.Value; break;
                    }
                }

                // If only the one element, its been read, and also, MoveToNextAttribute has chewed up our node.
                if (isEmpty)
                {
                    reader.Read();
                    return;
                }

                // Now read the element
                reader.Read();

                // Skips children until the closing infowindow tag, then moves past it; malformed
                // XML without that end tag would let Skip run to end of input.
                while (true)
                {
                    if (reader.LocalName == "infowindow")
                    {
                        reader.Read();
                        return;
                    }
                    reader.Skip();
                }
            }

            /// <summary>
            /// Writes an empty element with both attributes, which ReadXml accepts through its
            /// empty-element path.
            /// </summary>
            public override void WriteXml(XmlWriter writer)
            {
                writer.WriteStartElement("infowindow");
                writer.WriteAttributeString("type", Type);
                writer.WriteAttributeString("name", Name);
                writer.WriteEndElement();
            }

            public String Type { get; set; }
            public String Name { get; set; }
        }
    }
}
