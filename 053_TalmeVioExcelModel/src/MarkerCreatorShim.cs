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
        public class MarkerCreatorShim : SerialisableObject, IMarkerCreator
        {
            public MarkerCreatorShim() { }

            public MarkerCreatorShim(String type)
            {
                Type = type;
            }

            /// <summary>
            /// Same reading pattern as InfoWindowShim: only the type attribute is kept and children
            /// are discarded.
            /// </summary>
            public override void ReadXml(XmlReader reader)
            {

                // If we are not on the correct node, Xml is junk from user - fail now.
                if (reader.LocalName != "markercreator")
                    throw new Exception("Unexpected Node");

                // Captured before attribute navigation, since afterwards the reader reports on the
                // attribute, not the element.
                var isEmpty = reader.IsEmptyElement;
                while (reader.MoveToNextAttribute())
                {
                    switch (reader.Name)
                    {
                        case "type": Type = reader.Value; break;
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

                // Advances past child nodes until the markercreator end tag and leaves the reader
                // on the following node.
                while (true)
                {
                    if (reader.LocalName == "markercreator")
                    {
                        reader.Read();
                        return;
                    }
                    reader.Skip();
                }
            }

            public override void WriteXml(XmlWriter writer)
            {
                writer.WriteStartElement("markercreator");
                writer.WriteAttributeString("type", Type);
                writer.WriteEndElement();
            }

            public String Type { get; set; }
        }
    }
}
