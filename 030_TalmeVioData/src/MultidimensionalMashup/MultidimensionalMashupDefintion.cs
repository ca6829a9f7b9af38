/*
 * Writes and reads a definition holding a collection of sources as an "mdmashdef" XML element,
 * passing the sources to the collection's own WriteXml and ReadXml. Reading clears any existing
 * sources, then walks the child nodes, hands each "sources" element to the collection and skips
 * the rest until it reaches the closing "mdmashdef" tag.
 */
using System;
using System.Xml;
using TalmeVio.Xml.Serialization;

namespace TalmeVio.Data.MultidimensionalMashup
{
  public class MultidimensionalMashupDefintion : SerialisableObject
  {
    public MultidimensionalMashupDefintion()
    {
      Sources = new MultidimensionalMashupSourceCollection();
    }
        
    #region Properties

    public MultidimensionalMashupSourceCollection Sources { get; private set; }

    #endregion

    #region Methods

    ////--------------------------------------------------------------------------------------------

    public override void WriteXml(XmlWriter writer)
    {
      writer.WriteStartElement("mdmashdef");
      Sources.WriteXml(writer);
      writer.WriteEndElement();
    }

    ////--------------------------------------------------------------------------------------------

    public override void ReadXml(XmlReader reader)
    {
      if (reader.LocalName != "mdmashdef")
      {
        throw new Exception("Unexpected Node");
      }

      // Clearing first means a read replaces the current sources instead of adding to them.
      Sources.Clear();

      if (reader.IsEmptyElement)
      {
        reader.Read();
        return;
      }

      reader.Read();

      // The loop ends only on a node named "mdmashdef", which is the end tag here.
      while (true)
      {
        switch (reader.LocalName)
        {
          case "mdmashdef":
            reader.Read();
            return;
          case "sources":
            Sources.ReadXml(reader);
            break;
          default:
            // Skip moves past an unknown node together with its whole subtree.
            reader.Skip();
            break;
        }
      }
    }

    #endregion
  }
}
