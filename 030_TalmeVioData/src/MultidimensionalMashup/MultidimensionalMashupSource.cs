/*
 * Holds one source's connection and the master and dependent join property names, and writes them
 * as a "source" element. The element has two attributes for the join names and a child element for
 * the connection. ReadXml takes the attributes first, then walks the children, builds a fresh
 * Connection for each "connection" element and skips other nodes until the closing "source" tag.
 */
using System;
using System.Xml;
using System.Xml.Serialization;
using TalmeVio.Xml.Serialization;

namespace TalmeVio.Data.MultidimensionalMashup
{
  public class MultidimensionalMashupSource : SerialisableObject
  {
    public Connection Connection { get; set; }

    public string MasterJoinProperty { get; set; }

    public string DependentJoinProperty { get; set; }

    public override void WriteXml(XmlWriter writer)
    {
      writer.WriteStartElement("source");
      writer.WriteAttributeString("mastjoinprop", MasterJoinProperty);
      writer.WriteAttributeString("depjoinprop", DependentJoinProperty);
      // Connection must be set before writing, because it is called directly.
      Connection.WriteXml(writer);
      writer.WriteEndElement();
    }

    public override void ReadXml(XmlReader reader)
    {
      if (reader.LocalName != "source")
      {
        throw new Exception("Unexpected Node");
      }

      // The flag is captured before moving onto the attributes, because on an attribute node it no
      // longer describes the element.
      var isEmptyElement = reader.IsEmptyElement;

      // Unknown attributes are ignored, and a missing one leaves the property's previous value
      // unchanged.
      while (reader.MoveToNextAttribute())
      {
        switch (reader.Name)
        {
          case "mastjoinprop":
            MasterJoinProperty = reader.Value;
            break;
          case "depjoinprop":
            DependentJoinProperty = reader.Value;
            break;
        }
      }
      if (isEmptyElement)
      {
        reader.Read();
        return;
      }

      // From an attribute node, Read moves on to the element's first child.
      reader.Read();
      while (true)
      {
        switch (reader.LocalName)
        {
          case "source":
            reader.Read();
            return;
          case "connection":
            Connection = new Connection();
            Connection.ReadXml(reader);
            break;
          default:
            reader.Skip();
            break;
        }
      }
    }
  }
}
